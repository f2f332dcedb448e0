using System;
using System.Collections.Generic;

namespace PeonsPeasants.Npcs
{
    /// <summary>A villager's walking. He rests, walks legs picked by the planner, or follows a
    /// route of points. On a route he swerves round obstacles and hops ahead when stuck.</summary>
    internal sealed class RoamWalker
    {
        /// <summary>
        /// Rest and Walk apply only to legs. A route is walked whenever _route is set, whatever the
        /// mode.
        /// </summary>
        private enum Mode
        {
            Rest,
            Walk
        }

        // Headings tried, in order, relative to the way along the route.
        private static readonly float[] Swerves = { 0f, 30f, -30f, 60f, -60f, 90f, -90f };

        private readonly IRoamWorld _w;
        private readonly RoamArea _a;
        private readonly Func<float> _rnd;

        // Handed to the planner each time a leg is picked.
        private readonly Func<float, float, float> _crowd;

        // Cruise speed on a leg.
        private readonly float _cruise;

        /// <summary>
        /// All timers (_restUntil, _stuckAt, _rsMarkAt) are read against _clock, which only Tick
        /// advances.
        /// </summary>
        private Mode _mode;
        private float _clock;
        private float _restUntil;
        private float _legEndX, _legEndZ;
        /// <summary>
        /// _stuckAt is when the next leg progress check falls; _stuckBase is the distance to the
        /// leg's end at the last check.
        /// </summary>
        private float _stuckAt, _stuckBase;

        // What is being followed this walk, and how far along it he is. Null when it is a leg.
        private RoutePath _route;
        /// <summary>
        /// _rs is the distance along the route. _routeBlocked counts seconds without a step and
        /// drains twice as fast as it builds.
        /// </summary>
        private float _rs;
        private float _routeBlocked;

        // Progress along the route at the last check, and when that check was made.
        private float _rsMark;
        private float _rsMarkAt;
        private int _hopFails;

        /// <summary>
        /// Yaw is in degrees: 0 heads along +Z and 90 along +X, matching Atan2(dx, dz) and Sin for
        /// X, Cos for Z.
        /// </summary>
        internal float X, Y, Z, Yaw;

        /// <summary>Her body's speed over this frame.</summary>
        internal float Speed;

        internal int Legs;
        internal int Blocked;
        internal bool Walking => _mode == Mode.Walk || _route != null;
        internal bool RouteActive => _route != null;

        /// <summary>The last walk reached the end of its path.</summary>
        internal bool RouteArrived;

        /// <summary>The last walk gave up part way along.</summary>
        internal bool RouteFailed;

        /// <summary>How many hops it made.</summary>
        internal int Hops;

        internal RoamWalker(IRoamWorld world, RoamArea area, float x, float y, float z,
                            float yaw, Func<float> rnd, Func<float, float, float> crowd)
        {
            _w    = world;
            _a    = area;
            _rnd  = rnd;
            _crowd = crowd;
            X = x; Y = y; Z = z; Yaw = yaw;
            // The first rest lasts 0.5 to 3.5 s in a wander area and 0.5 to 8.5 s otherwise.
            _cruise = area.Wander ? RoamRules.WanderSpeed : RoamRules.PaceSpeed;
            _restUntil = 0.5f + rnd() * (area.Wander ? 3f : 8f);
        }

        /// <summary>Moves him to a new place. Always rests on arrival.</summary>
        internal void SetPosition(float x, float y, float z, float yaw)
        {
            X = x; Y = y; Z = z; Yaw = yaw;
            _route = null;
            _mode = Mode.Rest;
            Speed = 0f;
            _restUntil = _clock + .5f + _rnd() * 2f;
        }

        /// <summary>Walk a route to its end, pausing only where the player is near. Fewer than
        /// four values clear the route instead.</summary>
        internal void SetRoute(IList<float> pts)
        {
            // The flags and counters reset even when the call only clears the route.
            RouteArrived = RouteFailed = false;
            _routeBlocked = 0f;
            _hopFails = 0;
            if (pts == null || pts.Count < 4)
            {
                _route = null;
                return;
            }
            _route = new RoutePath(pts);
            // The starting place along the path is searched from the path's start, not from an
            // older _rs.
            _rs = _route.Project(X, Z, 0f, 40f, out _);
            _rsMark = _rs;
            // The stall check restarts here, so the first one comes twelve seconds in.
            _rsMarkAt = _clock;
            // Ending in Rest means a cleared, arrived or failed route falls back to resting, not
            // to an old leg.
            _mode = Mode.Rest;
            Speed = 0f;
        }

        internal void ClearRoute()
        {
            _route = null;
            Speed = 0f;
        }

        internal void Tick(float dt, bool playerNear, float faceYaw)
        {
            _clock += dt;
            // A route overrides leg walking entirely.
            if (_route != null) { RouteTick(dt, playerNear, faceYaw); return; }
            if (_mode == Mode.Walk)
            {
                if (playerNear)
                {
                    // Stop where he is.
                    Stop(1.5f + _rnd() * 2f);
                }
                else { Walk(dt); return; }
            }
            Speed = 0f;

            // Turn toward the given heading whenever there is one.
            if (!float.IsNaN(faceYaw)) Turn(dt, faceYaw);

            // A near player keeps him resting for at least another second.
            if (playerNear) { if (_restUntil < _clock + 1f) _restUntil = _clock + 1f; return; }
            if (_clock < _restUntil) return;

            // A failed pick counts as blocked and retries after 1.5 to 3.5 s.
            if (!RoamPlanner.Pick(_w, _a, X, Y, Z, _rnd, _crowd,
                                  out float ex, out float ey, out float ez))
            {
                Blocked++;
                _restUntil = _clock + 1.5f + _rnd() * 2f;
                return;
            }
            _legEndX = ex; _legEndZ = ez;
            _mode = Mode.Walk;
            _stuckAt = _clock + 1.5f;
            _stuckBase = RoamPlanner.Dist(X, Z, ex, ez);
            Legs++;
        }

        /// <summary>Walk along the route. Each frame he aims a few metres ahead, takes the first
        /// heading whose short step lands on free ground, and hops ahead when blocked too long.</summary>
        private void RouteTick(float dt, bool playerNear, float faceYaw)
        {
            // Walking stops for the player and the body turns to face them, and the plan waits
            // where it is.
            if (playerNear)
            {
                Speed = 0f;
                if (!float.IsNaN(faceYaw)) Turn(dt, faceYaw);
                // Time spent stopped for the player must not count as a stall or as being blocked.
                _rsMark = _rs;
                _rsMarkAt = _clock;
                _routeBlocked = 0f;
                return;
            }

            // Where he is along the path, searched for near where he was.
            _rs = _route.Project(X, Z, _rs, 60f, out float offLine);
            // More than 150 off the line ends the walk as failed.
            if (offLine > 150f) { _route = null; Speed = 0f; RouteFailed = true; return; }
            // Within 2.5 of the end counts as arrived; he then rests at least a second.
            if (_route.Length - _rs < RoamRules.RouteArrive)
            {
                _route = null;
                Speed = 0f;
                RouteArrived = true;
                _restUntil = _clock + 1f;
                return;
            }

            // Every twelve seconds, too little progress along the route makes him hop.
            if (_clock - _rsMarkAt > 12f)
            {
                // For example, a mark of 10 and _rs of 11.5 is a stall. The mark resets either
                // way, so checks come twelve seconds apart.
                bool stalled = _rs - _rsMark < 2f;
                _rsMark = _rs;
                _rsMarkAt = _clock;
                // Hop may give up and null the route, so the walk must stop before PointAt is
                // used.
                if (stalled) { Hop(); if (_route == null) return; }
            }

            // What he is walking toward: the point a few metres further on.
            _route.PointAt(Math.Min(_route.Length, _rs + RoamRules.RouteLookahead), out float tx, out float tz, out _);
            // 57.29578 is degrees per radian.
            float toHeading = (float)(Math.Atan2(tx - X, tz - Z) * 57.29578);

            // The first heading, straight on or swerved, whose short step lands on free ground.
            float pick = float.NaN;
            // Each heading is probed 0.8 ahead, straight on first, then smaller swerves before
            // larger, positive side first.
            for (int i = 0; i < Swerves.Length; i++)
            {
                float h = toHeading + Swerves[i];
                float cx = X + (float)Math.Sin(h / 57.29578) * 0.8f;
                float cz = Z + (float)Math.Cos(h / 57.29578) * 0.8f;
                if (_w.Ground(cx, cz, Y, out float gy) && _w.Free(cx, gy, cz)) { pick = h; break; }
            }
            // With no heading free he stands facing the route and hops once over four seconds of
            // blocking have built up.
            if (float.IsNaN(pick))
            {
                Speed = 0f;
                _routeBlocked += dt;
                Turn(dt, toHeading);
                if (_routeBlocked > 4f) Hop();
                return;
            }

            Turn(dt, pick);
            // A large turn is finished before he walks on.
            if (Math.Abs(Delta(Yaw, pick)) > 35f) { Speed = 0f; return; }

            float dist = (float)Math.Sqrt((tx - X) * (tx - X) + (tz - Z) * (tz - Z));
            // Route speed is a fixed 1.7, not _cruise; at dt 0.02 that is 0.034 per frame. The
            // 0.05 floor keeps him moving when the target is nearly reached.
            float step = Math.Min(1.7f * dt, Math.Max(dist, .05f));
            float nx = X + (float)Math.Sin(pick / 57.29578) * step;
            float nz = Z + (float)Math.Cos(pick / 57.29578) * step;
            // The real step is checked again, since only the 0.8 probe was tested.
            if (!_w.Ground(nx, nz, Y, out float ny) || !_w.Free(nx, ny, nz))
            {
                Speed = 0f; _routeBlocked += dt;
                if (_routeBlocked > 4f) Hop();
                return;
            }
            // Height follows the ground by at most 4 per second plus 0.02 per frame, e.g. 0.1 at
            // dt 0.02.
            X = nx; Z = nz; Y += Clamp(ny - Y, -4f * dt - .02f, 4f * dt + .02f);
            // The floor on dt avoids dividing by zero on a zero-length frame.
            Speed = step / Math.Max(dt, 0.0001f);
            _routeBlocked = Math.Max(0f, _routeBlocked - dt * 2f);
        }

        /// <summary>Set him down further along the route, on the first free ground found near
        /// one of a few points ahead. After three hops that find nothing the route is given up.</summary>
        private void Hop()
        {
            _routeBlocked = 0f;
            // Points nearest first, each clamped to the route's end, so near the end several land
            // on the same spot.
            float[] along = { 4f, 7f, 11f, 16f, 24f };
            for (int i = 0; i < along.Length; i++)
            {
                _route.PointAt(Math.Min(_route.Length, _rs + along[i]), out float hx, out float hz, out _);
                // Ground is looked for at, above and below his current height.
                foreach (float rise in new float[] { 0f, 1f, -1f, 2f, -2f })
                {
                    if (!_w.Ground(hx, hz, Y + rise, out float hy) || !_w.Free(hx, hy, hz)) continue;
                    X = hx; Z = hz; Y = hy;
                    Hops++;
                    _hopFails = 0;
                    // Progress is re-found from the new place so the next frame aims past it.
                    _rs = _route.Project(X, Z, _rs, 60f, out _);
                    return;
                }
            }
            _hopFails++;
            // Only three failures in a row give up; any success resets the count, as does
            // SetRoute.
            if (_hopFails >= 3) { _route = null; RouteFailed = true; }
        }

        private void Stop(float rest)
        {
            _mode = Mode.Rest;
            Speed = 0f;
            _restUntil = _clock + rest;
        }

        private void Walk(float dt)
        {
            float dx = _legEndX - X, dz = _legEndZ - Z;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            // Arrival is within 0.25; the rest after is 1.5 to 5.5 s when wandering and 3 to 10 s
            // otherwise.
            if (dist < RoamRules.ArriveWithin) { Stop(_a.Wander ? 1.5f + _rnd() * 4f : 3f + _rnd() * 7f); return; }

            float desired = (float)(Math.Atan2(dx, dz) * 57.29578);
            Turn(dt, desired);
            if (Math.Abs(Delta(Yaw, desired)) > 35f) { Speed = 0f; return; }

            // The step is capped at the remaining distance so the leg end is never overshot.
            float step = Math.Min(_cruise * dt, dist);
            float nx = X + dx / dist * step;
            float nz = Z + dz / dist * step;
            if (!_w.Ground(nx, nz, Y, out float ny) || !_w.Free(nx, ny, nz))
            {
                Blocked++;
                Stop(0.4f + _rnd() * 1.1f);
                return;
            }
            X = nx;
            Z = nz;
            Y += Clamp(ny - Y, -4f * dt - .02f, 4f * dt + .02f);
            Speed = step / Math.Max(dt, 0.0001f);

            // Every 1.5 s he must have closed at least 0.15 on the leg end, against about 1.95 at
            // 1.3 cruise, or the leg is dropped.
            if (_clock >= _stuckAt)
            {
                float now = RoamPlanner.Dist(X, Z, _legEndX, _legEndZ);
                if (_stuckBase - now < 0.15f)
                {
                    Blocked++;
                    Stop(0.8f + _rnd());
                    return;
                }
                _stuckBase = now;
                _stuckAt = _clock + 1.5f;
            }
        }

        /// <summary>
        /// At most 260 degrees per second, e.g. 5.2 at dt 0.02.
        /// </summary>
        private void Turn(float dt, float toYaw)
        {
            float d = Delta(Yaw, toYaw);
            // At most this much turn in this frame, in whichever direction is nearer.
            float maxTurn = RoamRules.TurnRate * dt;
            Yaw = Wrap(Yaw + Clamp(d, -maxTurn, maxTurn));
        }

        /// <summary>
        /// This is the signed shortest turn, within -180 to 180: from 350 to 10 gives +20, not
        /// -340. C# % keeps the sign of the dividend, hence both corrections.
        /// </summary>
        private static float Delta(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        /// <summary>
        /// The result is in [0, 360).
        /// </summary>
        private static float Wrap(float a)
        {
            a %= 360f;
            return a < 0f ? a + 360f : a;
        }

        private static float Clamp(float v, float lo, float hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
