using System;
using System.Collections.Generic;
using System.Linq;
using PeonsPeasants.Npcs;
using UnityEngine;
using Xunit;

namespace PeonsPeasants.Tests
{
    // J4, J5, J11 through the loaded plug-in, then the rules of roaming, routes and talk they rest on.
    public class NpcLifeTests
    {
        private static float Flat(Vector3 p, float x, float z) => new Vector2(p.x - x, p.z - z).magnitude;

        private static Vector3 At(string id)
        {
            Assert.True(PeonsNpcs.TryGetPosition(id, out Vector3 p), id);
            return p;
        }

        // Walks up to where the NPC stands now.
        private static string GoTo(TestWorld w, string id)
        {
            Vector3 p = At(id);
            return w.Do(FormattableString.Invariant($"goto {p.x:0.0} {p.z:0.0}"));
        }

        [Fact]
        public void NpcNearThePlayerGreetsTalksAndSaysFarewell()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            string said = GoTo(w, "ashby.crier") + GoTo(w, "ashby.crier") + w.Do("hover", "use");
            Assert.Contains("[npc] Bjorn the crier: " + NpcDialogue.Greeting("ashby.crier"), said);
            Assert.Contains("Bjorn the crier\n[E] Talk", said.Replace("\r", ""));
            Assert.Contains(new[] { "Hear ye, good people, hear ye!", "Travellers are always welcome here.", "Mind the road after dark." },
                l => said.Contains("[npc] Bjorn the crier: " + l));
            Assert.Contains("[npc] Bjorn the crier: " + NpcDialogue.Farewell("ashby.crier"), w.Do("goto 60 60"));
        }

        [Fact]
        public void PacersWanderersAndWorldWalkersMoveAbout()
        {
            using var w = new TestWorld(TestWorld.Npcs, TestWorld.Routes).Start();
            // The pacer leaves its post and keeps within its 6 m; the player at (0, 0) is far off.
            float furthest = 0f;
            for (int i = 0; i < 30; i++)
            {
                w.Do("wait 1");
                float d = Flat(At("ashby.smith"), 24, 18);
                Assert.InRange(d, 0f, 6.1f);
                furthest = Math.Max(furthest, d);
            }
            Assert.True(furthest > 1f, "the pacer stayed at its post");
            // The town wanderer (and the book's generic townsman) got ways from the server and walked them.
            Assert.Contains("ashby.baker is given a way", w.Log.ToString());
            Assert.True(Flat(At("ashby.baker"), 14, 28) > 5f);
            Assert.Contains("Rolf the townsman", w.Do("goto 20 20", "pp_npc list"));
            // Her way may take her past the 30 m that roam lists: walk up to her first.
            GoTo(w, "ashby.baker");
            GoTo(w, "ashby.baker");
            Assert.Matches(@"ashby\.baker .*Town r=.*(on a route|asks again)", w.Do("pp_npc roam"));

            // The world walker sets off in body while the player is by, and the server moves him once the player is gone.
            w.Do("goto -250 30");
            Assert.Contains("brimholt.merchant is given a way", w.Log.ToString());
            w.Do("goto -250 200");
            Assert.True(PeonsNpcs.TryGetZdo("brimholt.merchant", out ZDO z));
            Vector3 before = z.GetPosition();
            Assert.False(z.HasOwner());
            w.Do("wait 30");
            Assert.True(z.GetPosition().x - before.x > 20f, "the server did not move the merchant east along the road");
            Assert.False(z.HasOwner());
            Assert.Matches(@"brimholt\.merchant .*walking to ashby .*nobody owns it", w.Do("pp_npc status"));
        }

        [Fact]
        public void OtherModsListFindAndTakeUseOfTheNpcs()
        {
            using var w = new TestWorld(TestWorld.Npcs).Start();
            var heard = new List<(NpcRef, bool)>();
            Action<NpcRef, bool> listen = (r, alt) => heard.Add((r, alt));
            PeonsNpcs.Interacted += listen;
            PeonsNpcs.InteractHandler = (r, alt) => r.Id == "ashby.crier";
            PeonsNpcs.UseVerb = r => r.Id == "ashby.crier" ? "Ask for news" : null;
            try
            {
                Assert.Equal(6, PeonsNpcs.All().Count);
                Assert.True(PeonsNpcs.TryGet("ashby.smith", out NpcRef smith));
                Assert.Equal("Ulf the smith", smith.DisplayName);
                Assert.False(PeonsNpcs.TryGet("nobody", out _));
                // Unseeded: the table's post; seeded: where its ZDO is; unknown: none.
                Assert.Equal(-262f, At("brimholt.tanner").x);
                Assert.True(PeonsNpcs.TryGetZdo("ashby.crier", out ZDO crier));
                Assert.Equal(crier.GetPosition(), At("ashby.crier"));
                Assert.False(PeonsNpcs.TryGetPosition("nobody", out _));

                GoTo(w, "ashby.crier");
                GoTo(w, "ashby.crier");
                var near = PeonsNpcs.Near(Player.m_localPlayer.transform.position, 40f);
                Assert.Equal("ashby.crier", near[0].Id);
                Assert.Equal(new[] { "ashby.baker", "ashby.crier", "ashby.smith" }, near.Select(r => r.Id).OrderBy(s => s));
                Assert.Empty(PeonsNpcs.Near(Vector3.zero, -1f));

                // The handler takes the use: the event is raised, and the NPC says no line of its own.
                string said = w.Do("hover", "use");
                Assert.Contains("[E] Ask for news", said);
                Assert.DoesNotContain("Travellers", said);
                Assert.Single(heard);
                Assert.Equal(("ashby.crier", false), (heard[0].Item1.Id, heard[0].Item2));
                Assert.Equal(crier.m_uid, heard[0].Item1.Zdo);
            }
            finally
            {
                PeonsNpcs.Interacted -= listen;
                PeonsNpcs.InteractHandler = null;
                PeonsNpcs.UseVerb = null;
            }
        }

        // A stand-in for the physics: flat ground at 0 where `ground` allows, free where `free` allows.
        private sealed class World : IRoamWorld
        {
            internal Func<float, float, bool> ground = (x, z) => true, free = (x, z) => true, roof = (x, z) => false;
            internal Func<float, float, float> height = (x, z) => 0f;
            public bool Ground(float x, float z, float hintY, out float y) { y = height(x, z); return ground(x, z); }
            public bool Free(float x, float y, float z) => free(x, z);
            public bool Covered(float x, float y, float z) => roof(x, z);
        }

        private static Func<float> Rnd(int seed) { var r = new System.Random(seed); return () => (float)r.NextDouble(); }

        private static RoamWalker Run(RoamWalker wk, float seconds, bool near = false, Func<RoamWalker, bool> until = null)
        {
            for (float t = 0; t < seconds && (until == null || !until(wk)); t += 0.02f) wk.Tick(0.02f, near, float.NaN);
            return wk;
        }

        [Fact]
        public void RoamPlannerAndWalkerKeepToTheAreaStopForPlayersAndFollowRoutes()
        {
            var world = new World();
            var area = new RoamArea { Radius = 6f };
            var wk = new RoamWalker(world, area, 0, 0, 0, 0, Rnd(1), null);
            float furthest = 0f;
            for (int i = 0; i < 3000; i++) { wk.Tick(0.02f, false, float.NaN); furthest = Math.Max(furthest, RoamPlanner.Dist(wk.X, wk.Z, 0, 0)); }
            Assert.InRange(furthest, 1f, 6.01f);
            Assert.True(wk.Legs >= 2);
            // Far out, a pick heads home, even from outside the area.
            Assert.True(RoamPlanner.Pick(world, area, 20, 0, 0, Rnd(2), null, out float tx, out _, out float tz));
            Assert.True(RoamPlanner.Dist(tx, tz, 0, 0) < 19f);
            // A near player stops a walk where it is.
            Run(wk, 20, until: k => k.Walking);
            float x = wk.X;
            Assert.False(Run(wk, 5, near: true).Walking);
            Assert.Equal(x, wk.X, 2);

            // Nowhere free: no pick, counted as blocked; a step up past the band, or a roofless spot indoors, is not walkable.
            var walled = new World { free = (a, b) => false };
            Assert.False(RoamPlanner.Pick(walled, area, 0, 0, 0, Rnd(3), null, out tx, out _, out _));
            Assert.Equal(0f, tx);
            Assert.True(Run(new RoamWalker(walled, area, 0, 0, 0, 0, Rnd(3), null), 10).Blocked > 0);
            Assert.False(RoamPlanner.Walkable(new World { height = (a, b) => a > 2 ? 3f : 0f }, area, 0, 0, 0, 4, 0, out _));
            Assert.True(RoamPlanner.Walkable(world, area, 0, 0, 0, 4, 0, out _));
            Assert.False(RoamPlanner.Walkable(world, new RoamArea { Radius = 6f, Indoors = true }, 0, 0, 0, 4, 0, out _));

            // A route is walked to its end, with a player near it waits, and a wall across it is hopped.
            wk = new RoamWalker(new World { free = (a, b) => a < 9 || a > 10 }, area, 0, 0, 0, 90, Rnd(4), null);
            wk.SetRoute(new List<float> { 0, 0, 30, 0 });
            Run(wk, 5, near: true);
            Assert.Equal(0f, wk.X);
            Run(wk, 60, until: k => !k.RouteActive);
            Assert.True(wk.RouteArrived && wk.Hops >= 1 && wk.X > 27f);
            // Moved off a route part way along, he rests where he is set down.
            wk.SetRoute(new List<float> { 0, 0, 30, 0 });
            wk.SetPosition(0, 0, 20, 180);
            Assert.Equal((0f, 20f), (Run(wk, 0.4f).X, wk.Z));
            // With no ground ahead, three hops that find none give the route up.
            wk = new RoamWalker(new World { ground = (a, b) => a < 3 }, area, 0, 0, 0, 90, Rnd(5), null);
            wk.SetRoute(new List<float> { 0, 0, 30, 0 });
            Run(wk, 120, until: k => !k.RouteActive);
            Assert.True(wk.RouteFailed && !wk.RouteArrived);

            Assert.True(RoamRules.Holds(true, 11f, 12f, 0f) && !RoamRules.Holds(true, 13f, 12f, 0f) && RoamRules.Holds(false, 0f, 12f, 5f));
            Assert.True(RoamRules.Near(3.5f, true, 3f) && !RoamRules.Near(3.5f, false, 3f));
            RoamRules.FromRanges("wander", 2, 4, false, out RoamKind kind, out float m);
            Assert.Equal((RoamKind.Wander, 60f), (kind, m));
            RoamRules.FromRanges(null, 0, 0, true, out kind, out m);
            Assert.Equal((RoamKind.Pace, 6f), (kind, m));
        }

        private static float[] R(IEnumerable<float> v) => v.Select(f => (float)Math.Round(f, 2)).ToArray();

        private static RouteBook Book(string json = TestWorld.Routes) => RouteBook.From(RouteBookStore.Read(json));

        [Fact]
        public void RouteBookPlansOverItsEdgesAndTownWanderKeepsToTheStreets()
        {
            var book = Book(TestWorld.Routes.Replace(@"""edges"": [", @"""edges"": [ { ""a"": ""ashby.c"", ""b"": ""nowhere"", ""pts"": [0, 0, 1, 1] },"));
            Assert.Equal(4, book.Edges.Count);
            Assert.Equal(new[] { "brimholt" }, book.RoadNeighbours("ashby"));
            Assert.Equal(35.36f, book.TownSpan("ashby"), 2);

            // From the north street to brimholt's centre: back down, then the road.
            Assert.True(book.Plan(21, 40, book.CentreOf("brimholt"), null, 50f, out var pts));
            var path = new RoutePath(pts);
            Assert.Equal(new[] { 21f, 40f, 20f, 40f, 20f, 20f, -130f, 30f, -260f, 40f }, R(pts));
            Assert.Equal(1f + 20f + 150.33f + 130.38f, path.Length, 0);
            Assert.False(book.Plan(21, 40, book.CentreOf("brimholt"), e => !e.Road, 50f, out _));
            Assert.False(book.Plan(500, 500, book.CentreOf("ashby"), null, 50f, out _));
            Assert.False(book.Plan(21, 40, -1, null, 50f, out _));

            // A world walker's post reaches any path within 800 m; a townsman's, his own streets within 600.
            Assert.True(book.PostReaches(book.Walkers["brimholt.merchant"], -255, 36));
            Assert.False(book.PostReaches(book.Walkers["brimholt.merchant"], 2000, 2000));
            Assert.True(book.PostReaches(book.Walkers["ashby.baker"], 14, 28));
            Assert.False(book.PostReaches(book.Walkers["ashby.baker"], -260, 700));

            // A route's points, headings, projection and slices.
            var r = new RoutePath(new List<float> { 0, 0, 3, 4, 3, 10 });
            r.PointAt(7, out float x, out float z, out float yaw);
            Assert.Equal(new[] { 3f, 6f, 0f }, R(new[] { x, z, yaw }));
            r.PointAt(2.5f, out x, out z, out yaw);
            Assert.Equal(new[] { 1.5f, 2f, 36.87f }, R(new[] { x, z, yaw }));
            Assert.Equal(7f, r.Project(10, 6, 0, 100, out float off), 3);
            Assert.Equal(7f, off, 3);
            Assert.Equal(new[] { 1.5f, 2f, 3f, 4f, 3f, 6.5f }, R(r.Slice(2.5f, 5f)));

            // A wander in town goes to a node at least 40% of the span off, on its streets only; a town too small gets none.
            for (int seed = 0; seed < 4; seed++)
            {
                Assert.True(TownWander.Plan(book, "ashby", 20, 20, Rnd(seed), 8f, 40f, out var way, out float rest));
                Assert.InRange(rest, 8f, 40f);
                float ex = way[^2], ez = way[^1];
                Assert.True((ex, ez) == (20f, 45f) || (ex, ez) == (-5f, 20f));
                for (int i = 0; i < way.Count; i += 2) Assert.True(way[i] >= -5f && way[i + 1] >= 20f && way[i + 1] <= 45f);
            }
            Assert.False(TownWander.Plan(book, "brimholt", -260, 40, Rnd(0), 8f, 40f, out _, out _));
        }

        [Fact]
        public void WorldWalkerGoesTownToTownByTheClockAndInChunks()
        {
            var book = Book();
            var st = new WorldWalkerState("brimholt.merchant", "brimholt");
            float x = -260, z = 40;
            st.Sync(book, 0, x, z, "", Rnd(0));
            Assert.True(st.Advance(book, 10, 1.5f, 60, 240, 120, Rnd(0), ref x, ref z, out _));
            Assert.Equal("ashby", st.GoalTown);
            Assert.Equal(15f, st.S, 1);
            // A long gap is credited at most maxSeconds.
            st.Advance(book, 1000, 1.5f, 60, 240, 120, Rnd(0), ref x, ref z, out _);
            Assert.Equal(195f, st.S, 1);
            st.Advance(book, 1120, 1.5f, 60, 240, 120, Rnd(0), ref x, ref z, out _);
            Assert.Equal(new[] { 20f, 20f }, R(new[] { x, z }));
            Assert.Equal(("ashby", "brimholt"), (st.AtTown, st.PrevTown));
            Assert.True(st.GoalTown == null && st.RestUntil >= 1180);
            Assert.False(st.Advance(book, 1150, 1.5f, 60, 240, 120, Rnd(0), ref x, ref z, out _));

            // A goal stored on the ZDO is taken once, an unknown one is not; straying off the line drops the plan.
            var kept = new WorldWalkerState("m", "brimholt");
            kept.Sync(book, 0, -260, 40, "ashby", Rnd(0));
            Assert.Equal("ashby", kept.GoalTown);
            var lost = new WorldWalkerState("m", "brimholt");
            lost.Sync(book, 0, -260, 40, "nowhere", Rnd(0));
            Assert.Null(lost.GoalTown);
            st.RestUntil = 0;
            st.Advance(book, 1200, 1.5f, 60, 240, 120, Rnd(0), ref x, ref z, out _);
            Assert.NotNull(st.Plan);
            st.Sync(book, 1200, 20, 300, null, Rnd(0));
            Assert.Null(st.Plan);

            // In body: a chunk of the way, final when it reaches the end; near the end he arrives and rests.
            var body = new WorldWalkerState("m", "brimholt");
            var ch = body.Ask(book, 0, -260, 40, 100, 60, 240, Rnd(0));
            Assert.False(ch.Final);
            Assert.Equal(100f, new RoutePath(ch.Pts).Length, 1);
            Assert.True(body.Ask(book, 1, -240, 39, 450, 60, 240, Rnd(0)).Final);
            ch = body.Ask(book, 2, 10, 20, 450, 60, 240, Rnd(0));
            Assert.True(ch.Pts.Count == 0 && ch.RestAfter >= 58f && body.AtTown == "ashby");
        }

        [Fact]
        public void DialogueAndBodyChoiceAreStablePerId()
        {
            Assert.Equal(NpcDialogue.Greeting("a.b"), NpcDialogue.Greeting("a.b"));
            // A speaker's lines rotate; an unknown family speaks the services' lines.
            Assert.NotEqual(NpcDialogue.Line("Metalwork", "a.b"), NpcDialogue.Line("Metalwork", "a.b"));
            Assert.Contains(NpcDialogue.Line("No such family", "a.b"),
                new[] { "At your service, traveller.", "Come back any time. There is always work.", "A word of advice costs nothing." });

            string alt = Enumerable.Range(0, 50).Select(i => "id" + i).First(BodyChoice.WearsAlternate);
            string plain = Enumerable.Range(0, 50).Select(i => "id" + i).First(i => !BodyChoice.WearsAlternate(i));
            Assert.False(BodyChoice.WearsAlternate(""));
            Assert.Equal("commoner_m_b", BodyChoice.Choose("commoner_m", alt, null));
            Assert.Equal("commoner_m", BodyChoice.Choose("commoner_m", plain, null));
            Assert.Equal("commoner_m", BodyChoice.Choose("commoner_m", alt, a => a == "commoner_m"));
            Assert.Equal("commoner_m_b", BodyChoice.Choose("commoner_m", plain, a => a == "commoner_m_b"));
            Assert.Equal("robe_f", BodyChoice.Choose("robe_f", alt, null));
            Assert.Null(BodyChoice.Choose("robe_f", alt, a => false));
            Assert.Null(BodyChoice.Choose("wizard", alt, null));
        }
    }
}
