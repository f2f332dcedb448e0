using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// Lets a placed peon walk about its home, or along a way the server hands it.
    ///
    /// Whoever owns the ZDO drives: it runs the walker and sends position, rotation and
    /// velocity. Everyone else follows what was sent, carried on along the sent velocity
    /// for a moment and smoothed. A player standing close makes it hold still and face
    /// them.
    /// </summary>
    internal sealed class NpcStroll : MonoBehaviour
    {
        private ZNetView _nview;
        private PeonsNpc _npc;
        private bool _known, _canWalk, _warned, _homeReady, _wasOwner;
        private int _unmeasured;
        private RoamKind _kind;
        private RoamKind _areaKind;          // the effective behaviour the area below was measured for
        private float _scriptedRadius;       // the roam radius as scripted
        private float _askAt, _askedAt, _lastRest;
        private bool _asked, _lastFinal, _routeInit;
        private Vector3 _home;
        private RoamArea _area;
        private RoamWalker _walker;
        private PhysWorld _world;
        private float _recheck, _recheckWalk;
        private float _settleAt;

        private const float SendEvery = 0.2f;
        private const float SettleEvery = 1f;
        private const float MeasureEvery = 0.5f;
        private float _nextSend;
        private float _nextMeasure, _nextNear;
        private float _sentAt;
        private bool _near, _playerClose;

        /// <summary>
        /// Talked to: while a player stays close, the peon holds still until this time.
        /// </summary>
        private float _talkUntil;
        private const string TalkRpc = "PeonsPeasants_NpcTalk";
        private Vector3 _sentPos;
        private Vector3 _sentVel;
        private float _sentYaw;
        private uint _seenRev;
        private float _seenAt;
        private float _nearSince = -1f;
        private float _faceYaw = float.NaN;

        internal void Talk()
        {
            if (_nview == null || !_nview.IsValid()) return;
            // The owner holds itself at once; anyone else asks over the RPC.
            if (_nview.IsOwner()) { _talkUntil = Time.time + RoamRules.TalkHold; return; }
            _nview.InvokeRPC(TalkRpc, RoamRules.TalkHold);
        }

        private void RPC_Talk(long sender, float seconds)
        {
            // Only 0 to 600 s is taken; zero, negative or longer asks are dropped.
            if (seconds > 0f && seconds <= 600f) _talkUntil = Time.time + seconds;
        }

        private static int s_logged;
        private static int s_routes;

        private void Start()
        {
            if (_nview != null && _nview.IsValid()) _nview.Register<float>(TalkRpc, RPC_Talk);
        }

        /// <summary>
        /// Whether this one has a scripted walk, can walk, and moving is switched on.
        /// </summary>
        internal bool Moves
        {
            get { return _known && _canWalk && NpcMoveConfig.Enabled != null && NpcMoveConfig.Enabled.Value; }
        }

        /// <summary>
        /// Whether this one's position is handled here: followed when owned elsewhere,
        /// driven when owned here and able to walk.
        /// </summary>
        internal bool Drives
        {
            get
            {
                if (!_known || NpcMoveConfig.Enabled == null || !NpcMoveConfig.Enabled.Value
                    || _nview == null || !_nview.IsValid()) return false;
                ZDO z = _nview.GetZDO();
                // Owned elsewhere, it is followed even if it cannot walk here; owned here, it has
                // to walk.
                return z.HasOwner() && (!z.IsOwner() || _canWalk);
            }
        }

        /// <summary>A one-line summary of its state, for diagnostics.</summary>
        internal string Describe()
        {
            if (!_known) return "stands";
            return _kind + string.Format(" r={0:0.#} m of {1:0.#}, ", Radius, _scriptedRadius) + (_nview != null && _nview.IsValid()
                ? (_nview.IsOwner() ? "owned here, " + (_walker == null ? "no walker yet" : _walker.Walking ? "walking" : "resting")
                    : _nview.GetZDO().HasOwner() ? "owned elsewhere" : "unowned") : "no zdo")
                + (_area != null && _homeReady ? string.Format(", home y {0:0.0}{1}", _area.HomeY, _area.Indoors ? ", indoors" : "") : ", home not measured")
                + (_walker != null && _walker.RouteActive ? string.Format(", on a route ({0} hop(s))", _walker.Hops)
                    : OnRoute && _homeReady ? (_asked ? ", asked the server for its way" : string.Format(", asks again in {0:0} s", Mathf.Max(0f, _askAt - Time.time))) : "")
                + (_nview != null && _nview.IsValid() && _nview.IsOwner() && Holding
                    ? ", held by a player" : "");
        }

        /// <summary>
        /// What this peon should be doing, given the host's switches. Town and world
        /// walkers fall back to wandering and pacing while their switch is off or the
        /// route service is not ready; the rest keep their own kind.
        /// </summary>
        private RoamKind Effective
        {
            get
            {
                switch (_kind)
                {
                    case RoamKind.Town:
                        return NpcMoveConfig.TownWanderers.Value && RouteNet.Ready ? RoamKind.Town : RoamKind.Wander;
                    case RoamKind.World:
                        return NpcMoveConfig.WorldWalkers.Value && RouteNet.Ready ? RoamKind.World : RoamKind.Pace;
                    default: return _kind;
                }
            }
        }

        /// <summary>Whether the way to take is asked of the server rather than worked out here.</summary>
        private bool OnRoute
        {
            get { return Effective == RoamKind.Town || Effective == RoamKind.World; }
        }

        /// <summary>The walk-room of this one, in metres, as its area and walker are built to it.</summary>
        private float Radius
        {
            get
            {
                RoamKind k = Effective;
                // Stalls and fires always get 4 m. Town and world walkers take the wander and pace
                // metres even while they fall back.
                if (k == RoamKind.Stall || k == RoamKind.Fire) return 4f;
                if (_kind == RoamKind.Town) return NpcMoveConfig.WanderMetres.Value;
                if (_kind == RoamKind.World) return NpcMoveConfig.PaceMetres.Value;
                return RoamRules.Capped(_kind, _scriptedRadius, NpcMoveConfig.PaceMetres.Value, NpcMoveConfig.WanderMetres.Value);
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _npc = GetComponent<PeonsNpc>();
        }

        private void Update()
        {
            if (_nview == null || !_nview.IsValid() || _npc == null) return;

            // Off means off.
            if (NpcMoveConfig.Enabled == null || !NpcMoveConfig.Enabled.Value) return;

            ZDO z = _nview.GetZDO();
            if (!_known && !Learn(z)) return;

            if (!_canWalk && Time.time >= _recheckWalk)
            {
                _recheckWalk = Time.time + 2f;        // in case it can walk a little later
                _canWalk = _npc.EnsureWalk();
            }

            // Nobody owns it, so nobody moves it. Clearing _wasOwner makes the next take-over
            // start again from the ZDO.
            if (!z.HasOwner()) { _wasOwner = false; return; }

            // Capped at 0.1 s so that one long frame does not become one long step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            try
            {
                // Owned here but unable to walk: it is neither moved nor sent.
                if (z.IsOwner()) { if (_canWalk) Drive(z, dt); }
                else Follow(z, dt);
            }
            catch (Exception e)
            {
                if (!_warned) Plugin.Log.LogWarning(string.Format("[npcs] {0} moving about: {1}", _npc.Id, e));
                _warned = true;
            }
        }

        /// <summary>
        /// Picks up the walk scripted for this one from its ZDO, polled once a second
        /// until it is there.
        /// </summary>
        private bool Learn(ZDO z)
        {
            if (Time.time < _recheck) return false;
            _recheck = Time.time + 1f;
            // A revision below 1 means nothing has been scripted yet, so it is asked again next
            // second.
            if (z.GetInt(NpcKeys.RoamRev, 0) < 1) return false;

            int kind = z.GetInt(NpcKeys.RoamKind, 0);
            float m = z.GetFloat(NpcKeys.Roam, 0f);
            // No kind, or less than 1 m of room, leaves it standing, and it keeps being polled.
            if (kind <= 0 || m < 1f) return false;

            _kind = (RoamKind)kind;
            _scriptedRadius = m;
            // With no scripted home, where it stands now is used.
            _home = z.GetVec3(NpcKeys.RoamHome, transform.position);
            _known = true;
            _canWalk = _npc.EnsureWalk();
            return true;
        }

        private void Drive(ZDO z, float dt)
        {
            if (!_wasOwner)
            {
                _wasOwner = true;
                // Just taken over: start from where the ZDO last had it.
                Vector3 prev = z.GetPosition();
                // It only jumps to the ZDO position when it is more than 5 cm (0.0025 squared)
                // away.
                if ((transform.position - prev).sqrMagnitude > 0.0025f) transform.position = prev;
                transform.rotation = z.GetRotation();
                // Dropped so the walker and the home are rebuilt from the position just taken
                // over.
                _walker = null; _homeReady = false;
                // Matches the sent state to where it stands, so the first send finds nothing
                // moved.
                _sentPos = transform.position; _sentYaw = transform.eulerAngles.y; _sentVel = Vector3.zero;
            }

            if (_world == null) _world = new PhysWorld(transform);

            // Until its home is measured, keep settling it and measuring.
            if (!_homeReady)
            {
                // While unmeasured, it is settled once a second and measured twice a second.
                if (Time.time >= _settleAt) { _settleAt = Time.time + SettleEvery; _npc.Settle(); }
                if (Time.time >= _nextMeasure) { _nextMeasure = Time.time + MeasureEvery; MeasureHome(); }
                if (!_homeReady) return;
            }
            // A switch flip or a change in the route service's readiness changes the effective
            // kind. The area and walker are dropped, and the home is measured again on the
            // following frames.
            if (_areaKind != Effective)
            {
                _areaKind = Effective;
                _walker = null; _homeReady = false; _routeInit = false;
                return;
            }
            // Applied every frame, so a change to the metres settings takes effect without
            // rebuilding the area.
            _area.Radius = Radius;

            if (_walker == null)
            {
                Vector3 p = transform.position;
                // The crowd measure keeps it from picking a spot another peon stands on.
                _walker = new RoamWalker(_world, _area, p.x, p.y, p.z, transform.eulerAngles.y,
                    Rnd, Crowd);
            }
            UpdateNear();
            if (OnRoute) RouteStep();
            // While resting, the walker keeps to where it actually is, and now and then
            // it is put back on the ground.
            if (!_walker.Walking)
            {
                Vector3 at = transform.position;
                // While resting, the walker takes up where the body really is, so a push it was
                // given is kept.
                _walker.X = at.x; _walker.Y = at.y; _walker.Z = at.z;
                if (Time.time >= _settleAt)
                {
                    _settleAt = Time.time + SettleEvery;
                    RestOnGround();
                    _walker.Y = transform.position.y;
                }
            }

            bool h = Holding;
            _walker.Tick(dt, h, h ? _faceYaw : float.NaN);

            Vector3 pos = new Vector3(_walker.X, _walker.Y, _walker.Z);
            if ((pos - transform.position).sqrMagnitude > 1e-8f) transform.position = pos;
            Quaternion q = Quaternion.Euler(0f, _walker.Yaw, 0f);
            if (Quaternion.Angle(transform.rotation, q) > 0.01f) transform.rotation = q;

            Send(z);
        }

        /// <summary>
        /// Puts the peon on the ground under it; where none is found, it is settled
        /// instead.
        /// </summary>
        private void RestOnGround()
        {
            Vector3 p = transform.position;
            float ground;
            if (_world.Ground(p.x, p.z, p.y, out ground))
            {
                if (Mathf.Abs(ground - p.y) > 0.02f)
                {
                    p.y = ground;
                    transform.position = p;
                }
            }
            else _npc.Settle();
        }

        /// <summary>
        /// Measures the ground at its home and builds the area it walks in from that.
        /// </summary>
        private void MeasureHome()
        {
            Vector3 p = transform.position;
            RoamKind k = Effective;
            bool route = k == RoamKind.Town || k == RoamKind.World;
            // Route walkers and the later kinds are measured where they stand; the rest
            // at their scripted home.
            Vector3 at = route || _kind > RoamKind.Wander ? p : _home;
            // The current height is the hint while it stands within 6 m (x plus z distance) of the
            // measured spot, for example 3 + 2 = 5; further off, the spot's own height is used.
            float hint = Mathf.Abs(p.x - at.x) + Mathf.Abs(p.z - at.z) < 6f ? p.y : at.y;
            float ground;
            if (_world.Ground(at.x, at.z, hint, out ground)) _unmeasured = 0;
            else
            {
                // A route walker with no ground found is, after a few tries, measured
                // from the hint; anything else tries again.
                if (!route || ++_unmeasured < 6) return;
                ground = hint;
            }
            _unmeasured = 0;
            bool wanders = k == RoamKind.Wander;
            _area = new RoamArea
            {
                HomeX = at.x, HomeY = ground, HomeZ = at.z, Radius = Radius,
                Wander = wanders,
                Indoors = k == RoamKind.Pace && _world.Covered(at.x, ground, at.z),
                Band = route ? 3f : 2.5f + 0.05f * Mathf.Min(_scriptedRadius, 40f),
            };
            _areaKind = k;
            _homeReady = true;
            _routeInit = false;
            // Counted over all peons, so only the first ten are logged.
            if (PeonsConfig.NpcDiagnostics.Value && s_logged++ < 10)
            {
                Plugin.Log.LogInfo(string.Format("[npcs] {0} moves about: {1}{2}{3}",
                    _npc.Id, k,
                    route ? " (routes from the server)" : string.Format(", {0:0.#} m round ({1:0.#}, {2:0.##}, {3:0.#})", Radius, at.x, ground, at.z),
                    _area.Indoors ? ", under a roof, so it keeps to it" : ""));
            }
        }

        private static float Rnd()
        {
            return UnityEngine.Random.value;
        }

        /// <summary>
        /// How far the nearest other peon is from a spot, or 99 when none is within
        /// 12 m either way.
        /// </summary>
        private float Crowd(float x, float z)
        {
            // Anything further than 12 m along either axis is not measured at all.
            float best = 99f;
            foreach (PeonsNpc n in PeonsNpc.Live)
            {
                if (n == null || n == _npc) continue;
                Vector3 p = n.transform.position;
                float dx = p.x - x, dz = p.z - z;
                // A cheap box test before the square root.
                if (Mathf.Abs(dx) > 12f || Mathf.Abs(dz) > 12f) continue;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// Looks for the closest player now and then: whether one is near enough to make
        /// it stop, since when, and which way to face them.
        /// </summary>
        private void UpdateNear()
        {
            if (Time.time < _nextNear) return;
            _nextNear = Time.time + SendEvery;
            float range = NpcMoveConfig.StopRange.Value;
            // Searches out to stop range plus 3 m, so a player just beyond the stop range is still
            // seen for facing and for the near test.
            Player player = Player.GetClosestPlayer(transform.position, range + 3f);
            _playerClose = player != null;
            if (player == null)
            {
                _near = false;
                _nearSince = -1f;
                _faceYaw = float.NaN;
                return;
            }
            Vector3 d = player.transform.position - transform.position;
            float dist = new Vector2(d.x, d.z).magnitude;
            bool was = _near;
            _near = RoamRules.Near(dist, was, range);
            if (_near && !was) _nearSince = Time.time;
            else if (!_near) _nearSince = -1f;
            // Atan2 of x over z gives the yaw with 0 along +z: a player at (1, 0, 1) away is 45°.
            _faceYaw = dist < range + 3f ? Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg : float.NaN;
        }

        /// <summary>Whether a player near it holds it where it stands.</summary>
        private bool Holding
        {
            get
            {
                // Talk time only holds it while some player is within the search range; otherwise
                // none is left.
                return RoamRules.Holds(_near, _near && _nearSince >= 0f ? Time.time - _nearSince : 0f,
                    NpcMoveConfig.StopSeconds.Value, _playerClose ? _talkUntil - Time.time : 0f);
            }
        }

        /// <summary>Writes position, rotation and velocity to the ZDO, a few times a second.</summary>
        private void Send(ZDO z)
        {
            if (Time.time < _nextSend) return;
            // Measured before _sentAt moves on, so this is the real gap since the last send.
            float since = Time.time - _sentAt;
            _nextSend = Time.time + SendEvery;
            _sentAt = Time.time;
            Vector3 pos = transform.position;
            float yaw = transform.eulerAngles.y;
            Vector3 moved = pos - _sentPos;
            // Position is only written after a move of more than 1 cm (0.0001 squared).
            if (moved.sqrMagnitude > 0.0001f) z.SetPosition(pos);
            if (Mathf.Abs(Mathf.DeltaAngle(yaw, _sentYaw)) > 0.5f) z.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            // Velocity is only sent for a sane gap between sends (over 0.01 s, under 0.8 s) and
            // while walking; otherwise it is zero, so followers do not drift on. For example, 0.3
            // m in 0.2 s gives 1.5 m/s.
            Vector3 vel = since > 0.01f && since < 0.8f && _walker.Walking ? moved / since : Vector3.zero;
            // Only a change of more than 0.1 m/s (0.01 squared) is written.
            if ((vel - _sentVel).sqrMagnitude > 0.01f)
            {
                z.Set(NpcKeys.RoamVel, vel);
                _sentVel = vel;
            }
            _sentPos = pos;
            _sentYaw = yaw;
        }

        /// <summary>
        /// Handles a route's end, and asks the server for the next way when it is time.
        /// </summary>
        private void RouteStep()
        {
            if (!_routeInit)
            {
                _routeInit = true;
                _asked = false;
                // The first ask is spread over 1 to 6 s.
                _askAt = Time.time + 1f + UnityEngine.Random.value * 5f;
            }
            if (_walker.RouteArrived) { _walker.RouteArrived = false; RouteEnded(false); }
            if (_walker.RouteFailed) { _walker.RouteFailed = false; RouteEnded(true); }
            if (_walker.RouteActive) return;

            // No answer in time: ask again a little later.
            if (_asked && Time.time > _askedAt + 12f)
            {
                _asked = false;
                _askAt = Time.time + 8f;
            }
            if (!_asked && Time.time >= _askAt)
            {
                _asked = RouteNet.Ask(this, _npc.Id, transform.position);
                _askedAt = Time.time;
                // The service would not take the ask, so it tries again in 5 s.
                if (!_asked) _askAt = Time.time + 5f;
            }
        }

        /// <summary>
        /// The server's answer: a way as x, z pairs, whether it is the last leg, and how
        /// long to rest after it.
        /// </summary>
        internal void OnPlan(List<float> pts, bool final, float rest)
        {
            _asked = false;
            // An answer that comes before the area is ready, or after routes stop applying, is
            // dropped, and it asks again in 3 s.
            if (_walker == null || !_homeReady || !OnRoute)
            {
                _askAt = Time.time + 3f;
                return;
            }
            _lastFinal = final;
            _lastRest = rest;
            // Fewer than 4 numbers is fewer than two points, so there is no way to walk. It rests
            // here instead for the given time, but at least 3 s.
            if (pts.Count >= 4)
            {
                _walker.SetRoute(pts);
                if (PeonsConfig.NpcDiagnostics.Value && s_routes++ < 8)
                    Plugin.Log.LogInfo(string.Format("[npcs] {0} is given a way of {1} points, {2:0} m{3}",
                        _npc.Id, pts.Count / 2, Length(pts), final ? " to its end" : ""));
            }
            else
            {
                _askAt = Time.time + Mathf.Max(3f, rest);
                Rehome();
            }
        }

        private static float Length(List<float> pts)
        {
            float total = 0f;
            // Sums the legs between x, z pairs: (0, 0) then (3, 4) gives 5 m.
            for (int i = 2; i + 1 < pts.Count; i += 2)
            {
                float dx = pts[i] - pts[i - 2], dz = pts[i + 1] - pts[i - 1];
                total += Mathf.Sqrt(dx * dx + dz * dz);
            }
            return total;
        }

        private void RouteEnded(bool failed)
        {
            if (failed)
            {
                // A failed route waits 20 s and starts again from where it stopped.
                _askAt = Time.time + 20f;
                Rehome();
                return;
            }
            if (_lastFinal)
            {
                _askAt = Time.time + _lastRest;
                Rehome();
                return;
            }
            // A leg that was not the last one asks for the next at once.
            _askAt = Time.time;
        }

        /// <summary>Makes where it stands now the home of its area.</summary>
        private void Rehome()
        {
            if (_area == null) return;
            Vector3 p = transform.position;
            _area.HomeX = p.x;
            _area.HomeY = p.y;
            _area.HomeZ = p.z;
        }

        /// <summary>
        /// Owned elsewhere: eases towards what the owner sent, carried on along the sent
        /// velocity for a moment; a big jump is taken at once.
        /// </summary>
        private void Follow(ZDO z, float dt)
        {
            if (_wasOwner)
            {
                _wasOwner = false;
                _walker = null;
                _homeReady = false;
            }
            // A changed data revision means fresh data from the owner, so the time carried on
            // along the velocity starts over from here.
            if (z.DataRevision != _seenRev)
            {
                _seenRev = z.DataRevision;
                _seenAt = Time.time;
            }
            // The aim runs ahead along the sent velocity for the time since the last new data, at
            // most 0.6 s: at 1.5 m/s, 0.4 s after an update, it is 0.6 m past the sent position.
            Vector3 target = z.GetPosition() + z.GetVec3(NpcKeys.RoamVel, Vector3.zero) * Mathf.Min(Time.time - _seenAt, 0.6f);
            Vector3 cur = transform.position;
            // A gap over 6 m (36 squared) is jumped at once; a smaller one closes by 1 - e^(-14
            // dt) of itself each frame, about 20% at 60 fps, so the easing is the same at any
            // frame rate.
            Vector3 next = (target - cur).sqrMagnitude > 36f ? target : Vector3.Lerp(cur, target, 1f - Mathf.Exp(-14f * dt));
            if ((next - cur).sqrMagnitude > 1e-8f) transform.position = next;
            Quaternion rot = z.GetRotation();
            if (Quaternion.Angle(transform.rotation, rot) > 0.05f)
                transform.rotation = Quaternion.Slerp(transform.rotation, rot, 1f - Mathf.Exp(-10f * dt));
        }

        /// <summary>The physics the walker measures the world with.</summary>
        private sealed class PhysWorld : IRoamWorld
        {
            private readonly Transform _self;

            internal PhysWorld(Transform self)
            {
                _self = self;
            }

            private static float WaterY
            {
                get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
            }

            /// <summary>
            /// The ground under a spot, near the height given: not too far up or down,
            /// level enough to stand on, and above the water.
            /// </summary>
            public bool Ground(float x, float z, float hintY, out float y)
            {
                y = hintY;
                // The ray runs from 1.1 m above the hint to 1.7 m below it, a span wider than the
                // accepted window of +0.35 to -0.6 m.
                Vector3 top = new Vector3(x, hintY + 1.1f, z);
                // Only the first 8 hits are seen, and the buffer is shared by every peon.
                int n = Physics.RaycastNonAlloc(top, Vector3.down, Hits, 2.8f, GroundMask,
                    QueryTriggerInteraction.Ignore);
                float best = float.NegativeInfinity, normal = 0f;
                for (int i = 0; i < n; i++)
                {
                    Collider c = Hits[i].collider;
                    // Moving bodies and its own colliders are not ground.
                    if (c == null || c.attachedRigidbody != null || c.transform.IsChildOf(_self)) continue;
                    // Other peons are not ground.
                    if (c.GetComponentInParent<PeonsNpc>() != null) continue;
                    // The highest hit is the one stood on.
                    if (Hits[i].point.y > best) { best = Hits[i].point.y; normal = Hits[i].normal.y; }
                }
                if (float.IsNegativeInfinity(best)) return false;
                float d = best - hintY;
                if (d > 0.35f || d < -0.6f) return false;
                // A sloped surface is a slope, not a floor.
                if (normal < 0.8f) return false;
                // Ground has to be at least 0.15 m above the water level.
                if (best < WaterY + 0.15f) return false;
                y = best;
                return true;
            }

            /// <summary>Is there room for a body there, with no player within 0.9 m.</summary>
            public bool Free(float x, float y, float z)
            {
                // The capsule spans 0.18 to 1.55 m above the feet, 0.32 m across; any collider but
                // its own blocks it.
                int n = Physics.OverlapCapsuleNonAlloc(new Vector3(x, y + 0.5f, z),
                    new Vector3(x, y + 1.23f, z), 0.32f, Cols, BlockMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c = Cols[i];
                    if (c != null && !c.transform.IsChildOf(_self)) return false;
                }
                return Player.GetClosestPlayer(new Vector3(x, y, z), 0.9f) == null;
            }

            /// <summary>Is there anything overhead within 8 m above head height.</summary>
            public bool Covered(float x, float y, float z)
            {
                // Anything from 1.8 m to 9.8 m above the feet counts as a roof.
                return Physics.Raycast(new Vector3(x, y + 1.8f, z), Vector3.up, 8f,
                    RoofMask, QueryTriggerInteraction.Ignore);
            }

            private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
            private static readonly int BlockMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece", "blocker", "pathblocker", "vehicle");
            private static readonly int RoofMask = LayerMask.GetMask("static_solid", "Default", "Default_small", "piece", "vehicle");
            private static readonly RaycastHit[] Hits = new RaycastHit[8];
            private static readonly Collider[] Cols = new Collider[16];
        }
    }
}
