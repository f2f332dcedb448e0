using System;
using System.Collections.Generic;
using System.Linq;

namespace PeonsPeasants.Npcs;

/// One world walker by time: the clock says where on his route he stands, travelling from town to
/// town along the roads and resting in each.
internal sealed class WorldWalkerState
{
    public string Id, AtTown, PrevTown, GoalTown;
    public RoutePath Plan;       // current route, to the goal town
    public float S;              // progress along Plan
    public double RestUntil;     // resting at a town this long
    public double LastAdvance;   // real time already credited
    public bool Synced;          // the stored goal is absorbed

    public const float ArriveWithin = 25f;
    public const float SnapMax = 160f;

    public WorldWalkerState(string id, string atTown) { Id = id; AtTown = atTown; }

    /// Once, the stored goal is taken over. Then the current plan is matched against his position,
    /// and dropped if he has strayed from it.
    public void Sync(RouteBook book, double now, float x, float z, string goalFromZdo, Func<float> rnd)
    {
        // LastAdvance is set on the first Sync, so the first Advance does not credit all the time
        // before it. A stored goal is taken only if it names a town with a centre.
        if (!Synced)
        {
            Synced = true; LastAdvance = now;
            if (!string.IsNullOrEmpty(goalFromZdo) && book.CentreOf(goalFromZdo) >= 0) GoalTown = goalFromZdo;
        }
        if (Plan != null)
        {
            var s = Plan.Project(x, z, S, window: 1500f, out var d);
            // Strays more than 150 from the line drop the plan. S is left as it was.
            if (d > 150f) { Plan = null; return; } // off the line: plan again
            S = s;
        }
    }

    void Choose(RouteBook book, float x, float z, double now, Func<float> rnd)
    {
        Plan = null;
        // A missing or unknown goal is replaced by a random road neighbour. With no neighbours he
        // rests 120 seconds.
        if (GoalTown == null || book.CentreOf(GoalTown) < 0)
        {
            var ns = book.RoadNeighbours(AtTown);
            if (ns.Count == 0) { RestUntil = now + 120; return; }
            // Not straight back the way he came unless there is no other way.
            var pick = ns.FindAll(t => t != PrevTown);
            if (pick.Count == 0) pick = ns;
            // Math.Min guards against rnd() returning 1, which would index one past the end.
            GoalTown = pick[Math.Min(pick.Count - 1, (int)(rnd() * pick.Count))];
        }
        var goal = book.CentreOf(GoalTown);
        // First tries to snap within SnapMax, then falls back to 800 for a walker far from any
        // path.
        if (book.Plan(x, z, goal, null, SnapMax, out var pts) || book.Plan(x, z, goal, null, 800f, out pts))
        {
            Plan = new RoutePath(pts);
            S = 0f;
        }
        else { RestUntil = now + 60; GoalTown = null; }
    }

    void Arrive(double now, float restMin, float restMax, Func<float> rnd)
    {
        // PrevTown only changes when he actually reaches a different town.
        if (GoalTown != null && GoalTown != AtTown) PrevTown = AtTown;
        if (GoalTown != null) AtTown = GoalTown;
        GoalTown = null; Plan = null;
        RestUntil = now + restMin + rnd() * (restMax - restMin);
    }

    /// Move the traveller for the real time since the last call, at most maxSeconds of it. Returns
    /// false while he rests or has nowhere to go.
    public bool Advance(RouteBook book, double now, float speed, float restMin, float restMax,
                        float maxSeconds, Func<float> rnd, ref float x, ref float z, out float yaw)
    {
        yaw = 0f;
        // Credited time is clamped to [0, maxSeconds]: a long gap cannot jump him far, and a clock
        // running backwards credits nothing. LastAdvance moves on even while he rests, so rest
        // time is never spent walking later.
        var t = (float)Math.Max(0.0, Math.Min(maxSeconds, now - LastAdvance));
        LastAdvance = now;
        if (now < RestUntil) return false;
        if (Plan == null)
        {
            Choose(book, x, z, now, rnd);
            if (Plan == null) return false;
        }
        S += speed * t;
        // Within 1 of the end counts as arrived, and he is placed exactly at the end.
        if (S >= Plan.Length - 1f)
        {
            Plan.PointAt(Plan.Length, out x, out z, out yaw);
            Arrive(now, restMin, restMax, rnd);
            return true;
        }
        Plan.PointAt(S, out x, out z, out yaw);
        return true;
    }

    /// The next stretch of road for a walker who is there in body, from where he stands, or how long
    /// to rest first.
    public Chunk Ask(RouteBook book, double now, float x, float z, float maxLen, float restMin, float restMax, Func<float> rnd)
    {
        // A null goal means a stored goal is never absorbed here. Sync may still drop a stale
        // plan.
        Sync(book, now, x, z, null, rnd);
        if (now < RestUntil)
            return new Chunk { Pts = new List<float>(), Final = true, RestAfter = (float)(RestUntil - now) };
        if (Plan == null) Choose(book, x, z, now, rnd);
        if (Plan == null)
            return new Chunk { Pts = new List<float>(), Final = true, RestAfter = (float)Math.Max(10.0, RestUntil - now) };
        var s = Plan.Project(x, z, S, 1500f, out var d);
        if (d > 150f)
        {
            Choose(book, x, z, now, rnd);
            if (Plan == null)
                return new Chunk { Pts = new List<float>(), Final = true, RestAfter = 30f };
            s = 0f;
        }
        S = s;
        // In body he arrives within ArriveWithin (25), a looser limit than the 1 used by Advance.
        if (S >= Plan.Length - ArriveWithin)
        {
            Arrive(now, restMin, restMax, rnd);
            return new Chunk { Pts = new List<float>(), Final = true, RestAfter = (float)(RestUntil - now) };
        }
        var pts = Plan.Slice(S, maxLen);
        // Final when this slice reaches within 1 of the route's end.
        return new Chunk { Pts = pts, Final = S + maxLen >= Plan.Length - 1f, RestAfter = 0f };
    }

    public struct Chunk { public List<float> Pts; public bool Final; public float RestAfter; }
}

/// A townsman's walk about his own town: to one of its nodes some way off, along its own streets.
internal static class TownWander
{
    internal const float MinGo = 40f, MinWalk = 12f, ApproachMax = 600f;

    public static bool Plan(RouteBook book, string town, float x, float z, Func<float> rnd,
                            float restMin, float restMax, out List<float> pts, out float rest)
    {
        pts = null;
        // rest is set even when no walk is found.
        rest = restMin + rnd() * (restMax - restMin);
        var nodes = book.NodesOfTown(town);
        if (nodes.Count < 2) return false;
        // The walk goes at least 0.4 of the town's span, capped at MinGo. A span of 200 gives 40.
        // A span of 25 gives 10, which is below MinWalk, so no walk.
        var span = Math.Min(MinGo, book.TownSpan(town) * 0.4f);
        if (span < MinWalk) return false;

        // Only this town's own streets, never the roads out of it.
        bool own(RouteEdge e) => !e.Road && book.Nodes[e.A].Town == town;
        // Close to the streets he keeps close; from further out he may come a long way in.
        float approach = book.Snap(x, z, own, 160f, out _) ? 160f : ApproachMax;

        var goals = new List<int>();
        foreach (var n in nodes)
            if (RouteBook.Dist(x, z, book.Nodes[n].X, book.Nodes[n].Z) >= span) goals.Add(n);
        while (goals.Count > 0)
        {
            // Goals are tried in random order and each is removed, so each is tried at most once.
            // Math.Min guards against rnd() returning 1.
            var k = Math.Min(goals.Count - 1, (int)(rnd() * goals.Count));
            var goal = goals[k];
            goals.RemoveAt(k);
            // pts.Count >= 4 requires at least two distinct points after close points are dropped.
            if (book.Plan(x, z, goal, own, approach, out pts) && pts.Count >= 4) return true;
        }
        pts = null;
        return false;
    }
}
