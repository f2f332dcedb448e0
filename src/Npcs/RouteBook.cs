/*
 * Builds a path graph from route data and answers spatial questions about it: the nearest point on
 * a path, a town's road neighbours, nodes and extent, and shortest walks. Each edge is a polyline
 * with cumulative lengths, so a point on it is named by its distance S from end A. Snap finds such
 * a point. Plan starts a shortest-path search from both ends of the snapped edge, and AppendRange
 * and Point turn the chosen stretches back into x,z points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeonsPeasants.Npcs;

/// The map's path graph. A node is a town centre or a point where a path turns. An edge is a street
/// within a town, or a road between two towns. Walkers plan along this.
internal sealed class RouteBook
{
    /// <summary>
    /// Nodes hold the indices of their edges and edges hold the indices of their end nodes, so
    /// entries in these lists must not be removed or reordered.
    /// </summary>
    public readonly List<RouteNode> Nodes = new List<RouteNode>();
    public readonly List<RouteEdge> Edges = new List<RouteEdge>();
    public readonly Dictionary<string, RouteWalker> Walkers = new Dictionary<string, RouteWalker>(StringComparer.Ordinal);
    public readonly List<RouteExtra> Extras = new List<RouteExtra>();
    /// <summary>
    /// Maps a node id to its index in Nodes. The first node with a given id wins, and later
    /// duplicates are dropped.
    /// </summary>
    readonly Dictionary<string, int> _node = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a town to the index of its centre node. A later centre node of the same town replaces
    /// an earlier one.
    /// </summary>
    readonly Dictionary<string, int> _centre = new Dictionary<string, int>(StringComparer.Ordinal);
    public string Landmass = "", Era = "";

    /// How far from any path a world walker's post may be.
    public const float WorldPostMax = 800f;

    public static RouteBook From(RouteData d)
    {
        var b = new RouteBook { Landmass = d.Landmass, Era = d.Era };

        foreach (var (id, town, centre, x, z) in d.Nodes)
            if (!b._node.ContainsKey(id))
            {
                b._node[id] = b.Nodes.Count;
                b.Nodes.Add(new RouteNode { Id = id, Town = town, Centre = centre, X = x, Z = z });
                if (centre) b._centre[town] = b.Nodes.Count - 1;
            }

        foreach (var (from, to, road, pts) in d.Edges)
        {
            // An edge that names an unknown node, or has fewer than two points (four floats), is
            // skipped.
            if (!b._node.TryGetValue(from, out var a) || !b._node.TryGetValue(to, out var c)
                || pts == null || pts.Length < 4) continue;
            // Cum[i] is the length along the polyline up to point i, so Cum[0] is 0 and the last
            // entry is the whole length. For the points (0,0),(3,4),(3,10), Cum is 0,5,11 and Len
            // is 11. An odd trailing float in the points is ignored.
            var e = new RouteEdge { A = a, B = c, Road = road, Pts = pts, Cum = new float[pts.Length / 2] };
            for (var i = 1; i < e.Cum.Length; i++)
                e.Cum[i] = e.Cum[i - 1] + Dist(pts[2 * i - 2], pts[2 * i - 1], pts[2 * i], pts[2 * i + 1]);
            e.Len = e.Cum[e.Cum.Length - 1];
            // The new edge's index is Edges.Count before the Add below, and it is listed on both
            // end nodes. An edge from a node to itself is listed twice on that node.
            b.Nodes[a].Edges.Add(b.Edges.Count);
            b.Nodes[c].Edges.Add(b.Edges.Count);
            b.Edges.Add(e);
        }

        // A later walker with the same id replaces an earlier one. Each extra then replaces any
        // walker of its id with a plain, non-world townsperson entry for its town.
        foreach (var w in d.Walkers) b.Walkers[w.Id] = w;
        foreach (var x in d.Extras)
        {
            b.Extras.Add(x);
            b.Walkers[x.Id] = new RouteWalker { Id = x.Id, Town = x.Town, Role = "Townsperson", World = false, Piece = 0 };
        }
        return b;
    }

    /// <summary>
    /// Both lookups give -1 for null or unknown input. Plan rejects -1 as a target, and
    /// RoadNeighbours returns an empty list for it.
    /// </summary>
    public int NodeIndex(string id) => id != null && _node.TryGetValue(id, out var i) ? i : -1;
    public int CentreOf(string town) => town != null && _centre.TryGetValue(town, out var i) ? i : -1;
    public static float Dist(float ax, float az, float bx, float bz)
        => (float)Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz));

    /// Towns directly joined to this one by a road.
    public List<string> RoadNeighbours(string town)
    {
        var r = new List<string>();
        // Only road edges leaving the town's centre node count, so a town with no centre has no
        // neighbours. The town itself and repeats are left out.
        var c = CentreOf(town);
        if (c < 0) return r;
        foreach (var ei in Nodes[c].Edges)
        {
            var e = Edges[ei];
            if (!e.Road) continue;
            var t = Nodes[e.A == c ? e.B : e.A].Town;
            if (t != town && !r.Contains(t)) r.Add(t);
        }
        return r;
    }

    /// Every node that belongs to a town, its centre and its streets.
    public List<int> NodesOfTown(string town)
    {
        var r = new List<int>();
        for (var i = 0; i < Nodes.Count; i++) if (Nodes[i].Town == town) r.Add(i);
        return r;
    }

    /// <summary>
    /// Span per town, worked out on first asking and then kept.
    /// </summary>
    readonly Dictionary<string, float> _span = new Dictionary<string, float>(StringComparer.Ordinal);

    /// A town's extent, from its own nodes.
    public float TownSpan(string town)
    {
        if (town == null) return 0f;
        if (_span.TryGetValue(town, out var s)) return s;
        var max = 0f;
        var nodes = NodesOfTown(town);
        // The span is the greatest distance between any two of the town's nodes, checked pair by
        // pair, and it is 0 with fewer than two nodes.
        for (var i = 0; i < nodes.Count; i++)
            for (var j = i + 1; j < nodes.Count; j++)
                max = Math.Max(max, Dist(Nodes[nodes[i]].X, Nodes[nodes[i]].Z, Nodes[nodes[j]].X, Nodes[nodes[j]].Z));
        _span[town] = max;
        return max;
    }

    /// Is this spot within max of one of the town's own streets?
    public bool StreetsWithin(string town, float x, float z, float max)
        => Snap(x, z, e => !e.Road && Nodes[e.A].Town == town, max, out _);

    /// Can a walker's post be reached from this spot: a townsman's from his town's streets, a world
    /// walker's from any path.
    public bool PostReaches(RouteWalker w, float x, float z)
        => w.World ? Snap(x, z, null, WorldPostMax, out _) : StreetsWithin(w.Town, x, z, 600f);

    /// The nearest point on any allowed edge, and whether it lies within maxDist.
    public bool Snap(float x, float z, Func<RouteEdge, bool> allow, float maxDist, out EdgePoint best)
    {
        // Best starts with Edge -1, so with no allowed edge the result is false. When the nearest
        // point lies beyond maxDist, best still holds it.
        best = new EdgePoint { Edge = -1, Dist = float.MaxValue };
        for (var ei = 0; ei < Edges.Count; ei++)
        {
            var e = Edges[ei];
            if (allow != null && !allow(e)) continue;
            var p = e.Pts;
            for (var i = 0; i + 3 < p.Length; i += 2)
            {
                var ax = p[i]; var az = p[i + 1];
                var bx = p[i + 2]; var bz = p[i + 3];
                var dx = bx - ax; var dz = bz - az;
                var len2 = dx * dx + dz * dz;
                // f is the spot's projection onto the segment as a fraction, clamped to the
                // segment's ends, and a zero-length segment uses its start. For the spot (3,7) and
                // the segment (3,4)-(3,10), f is 18/36 = 0.5, the point is (3,7), and S is Cum 5 +
                // 0.5*6 = 8.
                var f = len2 < 1e-6f ? 0f : Math.Max(0f, Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / len2));
                var px = ax + dx * f; var pz = az + dz * f;
                var d = Dist(x, z, px, pz);
                // Only a strictly nearer point replaces best, so on a tie the earlier edge and
                // segment are kept.
                if (d < best.Dist)
                    best = new EdgePoint { Edge = ei, Dist = d, X = px, Z = pz, S = e.Cum[i / 2] + f * (float)Math.Sqrt(len2) };
            }
        }
        return best.Edge >= 0 && best.Dist <= maxDist;
    }

    /// The shortest way from this spot to a node, over allowed edges only, as x,z points.
    public bool Plan(float x, float z, int target, Func<RouteEdge, bool> allow, float maxSnap, out List<float> pts)
    {
        pts = null;
        if (target < 0 || target >= Nodes.Count) return false;
        // A bad target, or no allowed edge within maxSnap, gives false and null points.
        if (!Snap(x, z, allow, maxSnap, out var snap)) return false;
        var start = Edges[snap.Edge];
        var n = Nodes.Count;
        var dist = new float[n];
        var via = new int[n];
        var prev = new int[n];
        var done = new bool[n];
        for (var i = 0; i < n; i++) { dist[i] = float.MaxValue; via[i] = -1; prev[i] = -1; }
        // This is Dijkstra's search from the snapped point: end A starts at the distance back
        // along the edge, and end B at what remains. For an edge of length 100 snapped at S 30, A
        // starts at 30 and B at 70. The -2 and -3 markers note which end was seeded, so the chain
        // walk below stops there.
        dist[start.A] = snap.S; via[start.A] = -2;
        dist[start.B] = start.Len - snap.S; via[start.B] = -3;
        // If both ends are the same node, the shorter of the two seeds is kept, with its marker.
        if (start.A == start.B && snap.S < dist[start.B]) { dist[start.B] = snap.S; via[start.B] = -2; }

        for (var k = 0; k < n; k++)
        {
            var u = -1;
            // The nearest unfinished node is found by a linear scan, so the search costs O(n²) in
            // the node count.
            for (var i = 0; i < n; i++)
                if (!done[i] && dist[i] < float.MaxValue && (u < 0 || dist[i] < dist[u])) u = i;
            if (u < 0) break;
            done[u] = true;
            // Once the target is settled its distance can no longer fall, so the search can stop.
            if (u == target) break;
            foreach (var ei in Nodes[u].Edges)
            {
                var e = Edges[ei];
                if (allow != null && !allow(e)) continue;
                var v = e.A == u ? e.B : e.A;
                if (done[v]) continue;
                var nd = dist[u] + e.Len;
                if (nd < dist[v]) { dist[v] = nd; via[v] = ei; prev[v] = u; }
            }
        }
        // The target was never reached over allowed edges.
        if (!done[target] && dist[target] == float.MaxValue) return false;

        var chain = new List<int>();
        var first = target;
        // Edges are gathered from the target back to the seeded end where the walk began, and are
        // read in reverse below.
        while (via[first] >= 0) { chain.Add(via[first]); first = prev[first]; }

        var res = new List<float> { x, z };
        Add(res, snap.X, snap.Z);
        // From the snap point the walk first runs along the start edge to that seeded end: toward
        // A, from S down to 0, or toward B, from S up to Len.
        if (first == start.A && via[first] == -2) AppendRange(res, start, snap.S, 0f);
        else AppendRange(res, start, snap.S, start.Len);
        var cur = first;
        for (var i = chain.Count - 1; i >= 0; i--)
        {
            var e = Edges[chain[i]];
            // Each edge is walked from the node already reached, forwards or backwards along its
            // points.
            if (e.A == cur) { AppendRange(res, e, 0f, e.Len); cur = e.B; }
            else { AppendRange(res, e, e.Len, 0f); cur = e.A; }
        }
        // The walk ends exactly on the target node. Add drops this point when the last stretch
        // already ends there.
        Add(res, Nodes[target].X, Nodes[target].Z);
        pts = res;
        return true;
    }

    /// <summary>
    /// Appends the stretch of an edge between two distances, in either direction. Its ends are
    /// interpolated, and between them come the edge's own points lying more than 0.01 inside the
    /// range, in walking order.
    /// </summary>
    static void AppendRange(List<float> res, RouteEdge e, float from, float to)
    {
        var p = e.Pts;
        var n = p.Length / 2;
        Point(e, from, out var x0, out var z0);
        Add(res, x0, z0);
        if (from <= to)
        {
            for (var i = 0; i < n; i++)
                if (e.Cum[i] > from + 0.01f && e.Cum[i] < to - 0.01f) Add(res, p[2 * i], p[2 * i + 1]);
        }
        else
        {
            for (var i = n - 1; i >= 0; i--)
                if (e.Cum[i] < from - 0.01f && e.Cum[i] > to + 0.01f) Add(res, p[2 * i], p[2 * i + 1]);
        }
        Point(e, to, out var x1, out var z1);
        Add(res, x1, z1);
    }

    static void Point(RouteEdge e, float s, out float x, out float z)
    {
        // s is clamped to the edge, and i becomes the first point at or past s (at least 1, at
        // most the last). With Cum 0,5,11 and s 8, i is 2 and f is (8-5)/6 = 0.5.
        s = Math.Max(0f, Math.Min(e.Len, s));
        var n = e.Cum.Length; var i = 1;
        while (i < n - 1 && e.Cum[i] < s) i++;
        var seg = e.Cum[i] - e.Cum[i - 1];
        var f = seg < 1e-6f ? 0f : (s - e.Cum[i - 1]) / seg;
        x = e.Pts[2 * i - 2] + (e.Pts[2 * i] - e.Pts[2 * i - 2]) * f;
        z = e.Pts[2 * i - 1] + (e.Pts[2 * i + 1] - e.Pts[2 * i - 1]) * f;
    }

    /// A point, unless it is within 0.3 of the last one.
    static void Add(List<float> res, float x, float z)
    {
        var n = res.Count;
        // This drops the repeated point where one stretch ends and the next begins, since both add
        // that spot.
        if (n >= 2 && Dist(res[n - 2], res[n - 1], x, z) < 0.3f) return;
        res.Add(x); res.Add(z);
    }
}

/// <summary>
/// S is the distance from the edge's end A to the point X,Z, Dist is how far the query spot lies
/// from that point, and Edge is -1 when nothing was found.
/// </summary>
internal struct EdgePoint { public int Edge; public float S, X, Z, Dist; }
