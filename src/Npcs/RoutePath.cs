using System;
using System.Collections.Generic;

namespace PeonsPeasants.Npcs;

/// A route as one walkable line: cumulative lengths along the points.
internal sealed class RoutePath
{
    internal readonly float[] Pts, Cum;
    internal float Length => Cum[Cum.Length - 1];

    /// <summary>
    /// Needs at least one point, that is two floats. With none, Length and PointAt would index an
    /// empty array.
    /// </summary>
    internal RoutePath(IList<float> pts)
    {
        Pts = new float[pts.Count];
        for (var i = 0; i < pts.Count; i++) Pts[i] = pts[i];
        Cum = new float[Pts.Length / 2];
        for (var i = 1; i < Cum.Length; i++)
            Cum[i] = Cum[i - 1] + RouteBook.Dist(Pts[2 * i - 2], Pts[2 * i - 1], Pts[2 * i], Pts[2 * i + 1]);
    }

    /// The point and heading s along it.
    internal void PointAt(float s, out float x, out float z, out float yaw)
    {
        s = Math.Max(0f, Math.Min(Length, s));
        var n = Cum.Length; var i = 1;
        while (i < n - 1 && Cum[i] < s) i++;
        // A one-point route is a fixed spot with yaw 0.
        if (n < 2) { x = Pts[0]; z = Pts[1]; yaw = 0; return; }
        var seg = Cum[i] - Cum[i - 1];
        var f = seg < 1e-6f ? 0f : (s - Cum[i - 1]) / seg;
        var dx = Pts[2 * i] - Pts[2 * i - 2];
        var dz = Pts[2 * i + 1] - Pts[2 * i - 1];
        x = Pts[2 * i - 2] + dx * f;
        z = Pts[2 * i - 1] + dz * f;
        // Yaw is in degrees (57.29578 = 180/π). Atan2(dx, dz) gives 0 when heading along +z and 90
        // along +x.
        yaw = (float)(Math.Atan2(dx, dz) * 57.29578);
    }

    /// How far along the route this point lies, searching from a little behind fromS to window
    /// ahead of it, so a crossed street is not mistaken for being back on it.
    internal float Project(float x, float z, float fromS, float window, out float dist)
    {
        var best = float.MaxValue;
        var bs = fromS;
        var n = Cum.Length;
        for (var i = 1; i < n; i++)
        {
            // Segments ending more than 6 behind fromS are skipped, and the result is floored at
            // fromS - 6. A match can pull progress back by at most 6.
            if (Cum[i] < fromS - 6f) continue; // well behind, even across a corner
            if (Cum[i - 1] > fromS + window) break;
            var ax = Pts[2 * i - 2]; var az = Pts[2 * i - 1];
            var bx = Pts[2 * i]; var bz = Pts[2 * i + 1];
            var dx = bx - ax; var dz = bz - az;
            var len2 = dx * dx + dz * dz;
            var f = len2 < 1e-6f ? 0f : Math.Max(0f, Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / len2));
            var d = RouteBook.Dist(x, z, ax + dx * f, az + dz * f);
            // If no segment lies in the window, the result is fromS and dist is float.MaxValue.
            if (d < best) { best = d; bs = Cum[i - 1] + f * (Cum[i] - Cum[i - 1]); }
        }
        dist = best;
        return Math.Max(bs, fromS - 6f);
    }

    /// This route's points from `from`, up to maxLen further along.
    internal List<float> Slice(float from, float maxLen)
    {
        var res = new List<float>();
        var to = Math.Min(Length, from + maxLen);
        PointAt(from, out var x0, out var z0, out _);
        res.Add(x0); res.Add(z0);
        var n = Cum.Length;
        for (var i = 0; i < n; i++)
            if (Cum[i] > from + 0.01f && Cum[i] < to - 0.01f) { res.Add(Pts[2 * i]); res.Add(Pts[2 * i + 1]); }
        PointAt(to, out var x1, out var z1, out _);
        // The end point is added unless it is within 0.05 of the last point kept.
        if (RouteBook.Dist(res[res.Count - 2], res[res.Count - 1], x1, z1) > 0.05f) { res.Add(x1); res.Add(z1); }
        return res;
    }
}
