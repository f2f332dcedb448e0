using System;

namespace PeonsPeasants.Npcs
{
    // Where a person may roam around their home spot.
    internal sealed class RoamArea
    {
        public float HomeX;
        public float HomeY;
        public float HomeZ;
        public float Radius;
        public bool Wander;
        public bool Indoors;
        // How far the ground may rise or fall from the home height.
        public float Band = 2.5f;
    }

    internal static class RoamRules
    {
        internal const int Revision = 2;
        internal const float CoreUnitMetres = 2f;
        internal const float CountryUnitMetres = 15f;
        internal const float PaceSpeed = 1.3f;
        internal const float WanderSpeed = 1.7f;
        internal const float TurnRate = 260f;
        internal const float ProbeStep = 0.5f;
        internal const float ArriveWithin = 0.25f;
        internal const float RouteLookahead = 5f;
        internal const float RouteArrive = 2.5f;
        internal const float RouteRestRadius = 4f;
        internal const float Patience = 12f;
        internal const float TalkHold = 60f;

        // The table's move and ranges as a kind and a radius: the walk range first, then the home range, else 3 units.
        internal static void FromRanges(string move, int home, int walk, bool inCore, out RoamKind kind, out float metres)
        {
            // Any move other than "wander", including null, is Pace.
            kind = move == "wander" ? RoamKind.Wander : RoamKind.Pace;
            int units = walk > 0 ? walk : home > 0 ? home : 3;
            // Never below 2 m. For example, no ranges in the core gives 3 × 2 = 6 m, and walk 4 in
            // the country gives 4 × 15 = 60 m.
            metres = Math.Max(2f, units * (inCore ? CoreUnitMetres : CountryUnitMetres));
        }

        /// <summary>
        /// A negative cap gives 0.
        /// </summary>
        internal static float Capped(RoamKind kind, float metres, float paceMax, float wanderMax)
            => Math.Max(0f, Math.Min(metres, kind == RoamKind.Wander ? wanderMax : paceMax));

        // Near within `stop`, and once near, still near up to a metre more.
        internal static bool Near(float dist, bool wasNear, float stop)
            => dist < stop || wasNear && dist < stop + 1f;

        /// <summary>
        /// Talk time left always holds. Otherwise only being near holds, and only until `patience`
        /// runs out.
        /// </summary>
        internal static bool Holds(bool near, float nearFor, float patience, float talkLeft)
            => talkLeft > 0f || near && nearFor < patience;
    }

    internal static class RoamPlanner
    {
        // Picks the next spot to walk to: up to 14 tries, of which the first 4 that can be walked are scored, the least crowded winning.
        internal static bool Pick(IRoamWorld w, RoamArea a, float x, float y, float z, Func<float> rnd, Func<float, float, float> crowd,
            out float tx, out float ty, out float tz)
        {
            tx = x;
            ty = y;
            tz = z;
            // Too small an area: no pick, and the target stays the current spot.
            if (a.Radius < 0.5f)
                return false;

            float fromHome = Dist(x, z, a.HomeX, a.HomeZ);
            // Far out from home: most tries head back towards it.
            bool farOut = fromHome > 0.7f * a.Radius;
            float homeward = (float)Math.Atan2(a.HomeZ - z, a.HomeX - x);
            float minStep = a.Wander ? 3f : 1.2f;
            // At least minStep + 0.5. For example, a wanderer with radius 2 gets steps of 3 to 3.5
            // m, which leave the area and are kept only when they end nearer home.
            float maxStep = Math.Max(minStep + 0.5f, Math.Min(a.Wander ? 16f : 5f, a.Radius));

            float best = float.NegativeInfinity;
            bool found = false;
            int walkable = 0;
            // Stops after 4 walkable spots or 14 tries, whichever comes first.
            for (int tries = 0; tries < 14 && walkable < 4; tries++)
            {
                float angle = farOut && rnd() < 0.75f ? homeward + (rnd() - 0.5f) * 2.4f : rnd() * 6.2831855f;
                float step = minStep + rnd() * (maxStep - minStep);
                float cx = x + (float)Math.Cos(angle) * step;
                float cz = z + (float)Math.Sin(angle) * step;
                float cHome = Dist(cx, cz, a.HomeX, a.HomeZ);
                // Outside the area only if it brings them back nearer home.
                if (cHome > a.Radius && cHome > fromHome - 1f)
                    continue;
                if (!Walkable(w, a, x, y, z, cx, cz, out float cy))
                    continue;

                walkable++;
                // The crowd value is capped at 8 and noise adds 0 to 2. Each metre of step adds
                // 0.15, so longer steps are a little favoured.
                float score = (crowd != null ? Math.Min(crowd(cx, cz), 8f) : 0f) + rnd() * 2f + step * 0.15f;
                if (score > best)
                {
                    best = score;
                    tx = cx;
                    ty = cy;
                    tz = cz;
                    found = true;
                }
            }
            // False leaves tx, ty and tz at the current position.
            return found;
        }

        // Walks the straight line in probe steps: ground under every step, within the height band, free, and indoors under a roof
        // at every other step and the last.
        internal static bool Walkable(IRoamWorld w, RoamArea a, float x, float y, float z, float ex, float ez, out float ey)
        {
            ey = y;
            float length = Dist(x, z, ex, ez);
            // One probe per 0.5 m, at least one. For example, 3 m gives 6 probes, and a
            // zero-length line probes only its end.
            int steps = Math.Max(1, (int)Math.Ceiling(length / RoamRules.ProbeStep));
            float groundY = y;
            for (int i = 1; i <= steps; i++)
            {
                float t = (float)i / steps;
                float px = x + (ex - x) * t;
                float pz = z + (ez - z) * t;
                // The previous step's ground height is passed on as the starting guess.
                if (!w.Ground(px, pz, groundY, out float gy))
                    return false;
                if (Math.Abs(gy - a.HomeY) > a.Band)
                    return false;
                if (!w.Free(px, gy, pz))
                    return false;
                if (a.Indoors && (i % 2 == 0 || i == steps) && !w.Covered(px, gy, pz))
                    return false;
                groundY = gy;
            }
            ey = groundY;
            return true;
        }

        internal static float Dist(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx;
            float dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
