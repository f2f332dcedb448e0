/*
 * Animates an NPC's replacement body through a playable graph whose mixer blends up to four clip
 * lanes. Update picks a lane each frame from the smoothed ground speed and from whether the NPC
 * stands near its post. Bind stores the host and asset and builds the graph, and SetMotion tears
 * the graph down and rebuilds it when the clip source changes. LateUpdate first waits three
 * frames, then drops the body onto its soles, finds the legs and attaches a tool. After that, each
 * visible frame it nudges the body's height and bends the legs so the soles meet raycast ground.
 * Errors are caught step by step, and each body logs at most three of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// An NPC wearing a body from the meshy bodies. An Animator is driven by a playable graph of
    /// four lanes (idle, walk, run, work) feeding one mixer. The lane is chosen from how fast the
    /// NPC moved over the last frames and whether it stands at its post. Once the pose has
    /// settled, the feet are measured and planted on the ground each frame, and the trade's tool
    /// is put in the hand.
    /// </summary>
    internal sealed class MeshyBody : MonoBehaviour
    {
        /// <summary>
        /// Count is not a lane; it sizes the per-lane arrays and bounds every loop over them.
        /// </summary>
        private enum Slot { Idle, Walk, Run, Work, Count }

        /// <summary>
        /// Last is the toe's position in this body's local space on the previous frame. Planted
        /// says that toe was nearly still. Above is how far the lower of ankle and toe stood over
        /// the skinned sole in the measured idle pose.
        /// </summary>
        private sealed class Leg
        {
            public Transform Hip;
            public Transform Knee;
            public Transform Ankle;
            public Transform Toe;
            public Vector3 Last;
            public bool HasLast;
            public bool Planted;
            public float Above;
        }

        /// <summary>
        /// Used three ways: as the time constant that smooths speed, as the speed below which the
        /// NPC counts as at rest, and as the forward toe speed under which a foot counts as
        /// planted.
        /// </summary>
        private const float Blend = 0.15f;
        /// <summary>
        /// Seconds between calls that hide the host rig's own renderers again.
        /// </summary>
        private const float RehideSeconds = 2f;

        private Animator _animator;
        private NpcBodyHost _host;
        private Vector3 _last;
        private bool _hasLast;
        /// <summary>
        /// Horizontal speed in metres per second, smoothed exponentially; it starts at zero, so a
        /// new body begins at rest.
        /// </summary>
        private float _speed;
        private float _rehide;
        /// <summary>
        /// Counts every caught exception; Complain logs only the first three.
        /// </summary>
        private int _throws;

        private const float PostRadius = 3f;         // metres from the roam home still counted as the post
        private Vector3 _wokeAt;                     // where it woke, when it has not said where its post is
        private ZNetView _nview;
        /// <summary>
        /// Time.time after which AtPost measures again; it starts at zero, so the first call
        /// measures.
        /// </summary>
        private float _postCheckAt;
        private bool _atPost = true;                 // checked half a second at a time, not every frame

        // How fast the foot comes down when the bone tops the sole in a frame.
        private const float PlantSeconds = 0.06f;

        private const float PlantReach = 0.35f;      // metres the body may move up or down from its stand lift
        private Leg _left;
        private Leg _right;
        private SkinnedMeshRenderer[] _skins;
        /// <summary>
        /// Walk speed, in m/s, at which the body's own walk clip plays at normal rate before stride
        /// scaling.
        /// </summary>
        private const float WalkStride = 0.77f;
        /// <summary>
        /// Hip height that gives a stride scale of 1; hips at 1.26 m give 1.26 / 1.05 = 1.2.
        /// </summary>
        private const float ReferenceHipsHeight = 1.05f;
        private string _asset;
        private string _workLoop;
        private string _workAsset;
        /// <summary>
        /// Height of the lowest foot bone in root space right after the body was dropped onto its
        /// soles. Without both legs, PlantFeet holds the lowest foot at this height.
        /// </summary>
        private float _footAboveSoles;
        /// <summary>
        /// The body's local y after the measured drop; PlantFeet keeps y within PlantReach of it.
        /// </summary>
        private float _standLift;
        private bool _measured;
        /// <summary>
        /// Set only when foot bones were found, and cleared when planting throws, so the feet are
        /// then left alone until the next measurement.
        /// </summary>
        private bool _planted;
        private int _age;
        private NpcProp _prop;
        private bool _propTried;
        private bool _labFrozen;
        /// <summary>
        /// Every bone below the body whose name is in FootBones; LowestFoot reads them.
        /// </summary>
        private readonly List<Transform> _feet = new List<Transform>();
        private float _strideScale = 1f;
        private MeshyBodies.MotionSource _motion = MeshyBodies.DefaultMotion;

        /// <summary>
        /// Static, so each asset's planting message is logged once across all bodies.
        /// </summary>
        private static readonly HashSet<string> s_plantLogged = new HashSet<string>();
        private static readonly string[] FootBones = { "LeftFoot", "RightFoot", "LeftToeBase", "RightToeBase" };
        /// <summary>
        /// Layers the foot raycast may hit.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
        private static readonly HashSet<string> s_workLogged = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> s_solesLogged = new HashSet<string>();

        private PlayableGraph _graph;
        private AnimationMixerPlayable _mixer;
        /// <summary>
        /// Per-lane data indexed by Slot. _have says whether the lane found a clip, and the other
        /// entries mean something only where it is set.
        /// </summary>
        private readonly AnimationClipPlayable[] _players = new AnimationClipPlayable[(int)Slot.Count];
        private readonly bool[] _have = new bool[(int)Slot.Count];
        private readonly float[] _weights = new float[(int)Slot.Count];
        private readonly float[] _lengths = new float[(int)Slot.Count];
        private readonly string[] _clipNames = new string[(int)Slot.Count];

        internal int ClipsBound { get; private set; }

        internal MeshyBodies.MotionSource Motion => _motion;

        /// <summary>
        /// True only when Valheim motions are chosen and the asset is humanoid; walk and run speeds
        /// then use Valheim's paces.
        /// </summary>
        private bool ValheimMotion => _motion == MeshyBodies.MotionSource.Valheim && MeshyBodies.IsHumanoid(_asset);

        /// <summary>
        /// Switches where the clips come from and rebuilds the graph. Valheim's motions are only
        /// taken by humanoid bodies.
        /// </summary>
        internal bool SetMotion(MeshyBodies.MotionSource source)
        {
            // A refused source returns false and changes nothing; an unchanged source returns true
            // without rebuilding.
            if (source == MeshyBodies.MotionSource.Valheim && !MeshyBodies.IsHumanoid(_asset)) return false;
            if (source == _motion) return true;
            _motion = source;
            try
            {
                // Destroy the old graph so its output stops driving the animator before a new
                // graph is created.
                if (_graph.IsValid()) _graph.Destroy();
                // BuildGraph only sets entries for clips it finds, so a lane missing from the new
                // source would otherwise stay marked present with a dead player.
                for (int i = 0; i < (int)Slot.Count; i++)
                {
                    _have[i] = false;
                    _weights[i] = 0f;
                    _lengths[i] = 0f;
                    _clipNames[i] = null;
                }
                ClipsBound = 0;
                // Measurement is redone after the rebuild, because the new idle pose may put the
                // soles at another height; _age = 0 restarts the three-frame wait.
                _measured = false;
                _planted = false;
                _age = 0;
                BuildGraph();
            }
            catch (Exception e)
            {
                Complain("switching its motions", e);
            }
            // Returns true even when the rebuild threw; the failure is only logged.
            return true;
        }

        internal void Bind(NpcBodyHost host, string asset)
        {
            _host = host;
            _asset = asset;
            // What the NPC does at its post, and which asset carries the clip for it.
            _workLoop = WorkChoice.LoopFor(host?.Role, asset);
            // The predicate lets ClipAsset test candidate assets by whether a clip named with a
            // ".Work" suffix exists.
            _workAsset = WorkChoice.ClipAsset(host?.Role, asset, n => MeshyBodies.Clip(n + ".Work") != null);
            // Logs only when the trade's clip comes from another asset, and once per role and
            // asset pair.
            if (_workAsset != asset && s_workLogged.Add((host?.Role) + "|" + asset))
                Plugin.Log.LogInfo($"[npcs] {host?.Role} in the {asset} look works by its trade: '{_workLoop}', {_workAsset}'s clip, " +
                    $"{(PropChoice.ForLoop(_workLoop) != null ? "holding the " + PropChoice.ForLoop(_workLoop).Name : "no tool")}");
            // The first hiding of the donor rig happens RehideSeconds after binding.
            _rehide = RehideSeconds;
            // Stands in for the post when the ZDO stores no roam home.
            _wokeAt = transform.position;
            _nview = transform.parent != null ? transform.parent.GetComponent<ZNetView>() : null;
            try { BuildGraph(); }
            catch (Exception e) { Complain("building the animation graph", e); }
        }

        private void BuildGraph()
        {
            // Reuses an Animator anywhere below, including inactive children, and adds one only if
            // there is none.
            _animator = GetComponentInChildren<Animator>(true);
            if (_animator == null) _animator = gameObject.AddComponent<Animator>();
            _animator.applyRootMotion = false; // the NPC moves itself; root motion would wander it off
            // Animates even off-screen until the feet are measured, so the pose can settle;
            // MeasureFeetCore then switches to CullUpdateTransforms.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _animator.logWarnings = false;

            _graph = PlayableGraph.Create("PeonsPeasants.MeshyBody");
            // One mixer input per lane. Lanes without a clip stay unconnected, and Apply never
            // weights them.
            _mixer = AnimationMixerPlayable.Create(_graph, (int)Slot.Count);
            AnimationPlayableOutput.Create(_graph, "body", _animator).SetSourcePlayable(_mixer);

            for (int i = 0; i < (int)Slot.Count; i++)
            {
                AnimationClip clip = Pick((Slot)i);
                if (clip == null) continue;
                _players[i] = AnimationClipPlayable.Create(_graph, clip);
                // The clip's own foot IK is off, because this class plants the feet itself.
                _players[i].SetApplyFootIK(false);
                _graph.Connect(_players[i], 0, _mixer, i);
                _have[i] = true;
                // The 0.1 s floor keeps the random start time and LabFreeze's scaling meaningful
                // for a zero-length clip.
                _lengths[i] = Mathf.Max(clip.length, 0.1f);
                _clipNames[i] = clip.name;
                ClipsBound++;
                if (i == (int)Slot.Work || i == (int)Slot.Idle)
                {
                    // A random start and a slightly different speed, so neighbours do not move in step.
                    PlayableExtensions.SetTime(_players[i], UnityEngine.Random.value * _lengths[i]);
                    // Playback rate falls between 0.92 and 1.08.
                    PlayableExtensions.SetSpeed(_players[i], 0.92f + UnityEngine.Random.value * 0.16f);
                }
            }
            // Start fully on idle; Apply normalises the weights.
            _weights[(int)Slot.Idle] = 1f;
            Apply();
            _graph.Play();
        }

        // What a lane plays: Valheim's own clips for the humanoid bodies when those motions are
        // chosen, what the asset carries otherwise.
        private AnimationClip Pick(Slot s)
        {
            // With Valheim motions, idle, walk and run come from named shared clips; if one is
            // null, the lane falls through to the asset's own clip.
            if (ValheimMotion)
            {
                AnimationClip v = s switch
                {
                    Slot.Run => MeshyBodies.ValheimClip("Run New"),
                    Slot.Walk => MeshyBodies.ValheimClip("Walk New"),
                    Slot.Idle => MeshyBodies.ValheimClip("IdleTweaked"),
                    _ => null, // work stays the body's own
                };
                if (v != null) return v;
            }
            switch (s)
            {
                // Idle falls back to the IdleSway clip when the asset has no Idle.
                case Slot.Idle: return MeshyBodies.Clip(_asset, "Idle") ?? MeshyBodies.Clip(_asset, "IdleSway");
                case Slot.Walk: return MeshyBodies.Clip(_asset, "Walk");
                // What the NPC does at its post, from the asset that carries its trade's clip.
                case Slot.Work: return MeshyBodies.Clip(_workAsset ?? _asset, "Work");
                case Slot.Run: return MeshyBodies.Clip(_asset, "Run");
                default: return null;
            }
        }

        /// <summary>
        /// Whether the NPC stands within reach of its roam home, checked half a second at a time.
        /// </summary>
        private bool AtPost()
        {
            // Between checks, the cached answer is returned.
            if (Time.time < _postCheckAt) return _atPost;
            _postCheckAt = Time.time + 0.5f;
            try
            {
                Transform root = transform.parent;
                if (root == null)
                {
                    _atPost = true;
                    return _atPost;
                }
                Vector3 home = _wokeAt;
                if (_nview != null && _nview.IsValid())
                    home = _nview.GetZDO().GetVec3(NpcKeys.RoamHome, _wokeAt);
                // Only the horizontal distance counts: with home at (0,0,0) and the root at
                // (2,5,2), the distance is 2.83 m, so it is at its post.
                _atPost = Utils.DistanceXZ(home, root.position) <= PostRadius;
            }
            catch (Exception e)
            {
                // On failure the NPC counts as at its post, so it keeps working rather than
                // idling.
                _atPost = true;
                Complain("finding its post", e);
            }
            return _atPost;
        }

        private const float ValheimWalkMps = 2f;   // Valheim's walk speed
        private const float ValheimRunMps = 6f;    // Valheim's run speed

        private void Update()
        {
            try
            {
                // Capping dt at 0.25 s stops one long hitch from counting as a long stretch of
                // movement.
                float dt = Mathf.Min(Time.deltaTime, 0.25f);

                Vector3 p = transform.position;
                // The first frame and a near-zero dt are skipped, so there is no divide by zero.
                if (_hasLast && dt > 0.0001f)
                {
                    Vector3 d = p - _last; d.y = 0f;
                    // At 60 fps the factor is 1 - exp(-0.0167 / 0.15) ≈ 0.105, so about a tenth of
                    // the gap to the measured speed closes each frame.
                    _speed = Mathf.Lerp(_speed, d.magnitude / dt, 1f - Mathf.Exp(-dt / Blend));
                }
                _last = p;
                _hasLast = true;

                // At rest the work at its post or the idle; moving, the walk, or the run once fast.
                Slot want = _speed < Blend ? (_have[(int)Slot.Work] && AtPost() ? Slot.Work : Slot.Idle)
                          : _speed < 3.2f || !_have[(int)Slot.Run] ? Slot.Walk : Slot.Run;
                // Below 0.15 m/s the NPC rests (work at its post if there is a work clip, else
                // idle); below 3.2 m/s, or when there is no run clip, it walks; otherwise it runs.
                // A missing lane, or feet not yet measured, forces idle, so the body stands still
                // while it is measured.
                if (!_have[(int)want] || !_measured) want = Slot.Idle;

                // The locomotion clips play at the pace the body actually moves.
                if (_have[(int)Slot.Walk])
                    PlayableExtensions.SetSpeed(_players[(int)Slot.Walk],
                        Mathf.Clamp(_speed / ((ValheimMotion ? ValheimWalkMps : WalkStride) * _strideScale), 0.5f, 2.4f));
                // Walk rate is speed / (pace × stride scale), clamped to 0.5–2.4: with its own
                // clips, scale 1.2 and 1.386 m/s, that is 1.386 / 0.924 = 1.5. Run rate divides by
                // a fixed 5 m/s for its own clips, or by 6 × scale for Valheim's, clamped to
                // 0.6–1.5.
                if (_have[(int)Slot.Run])
                    PlayableExtensions.SetSpeed(_players[(int)Slot.Run],
                        Mathf.Clamp(_speed / (ValheimMotion ? ValheimRunMps * _strideScale : 5f), 0.6f, 1.5f));

                // Weights chase their targets with a 0.075 s time constant, about 0.2 of the gap
                // per frame at 60 fps, so lanes cross-fade rather than snap.
                float k = 1f - Mathf.Exp(-dt / 0.075f);
                for (int i = 0; i < (int)Slot.Count; i++)
                    _weights[i] = Mathf.Lerp(_weights[i], i == (int)want ? 1f : 0f, k);
                Apply();

                if (_prop != null)
                {
                    // The tool is told whether work dominates the blend; a throw drops the tool,
                    // so it is never ticked again.
                    try { _prop.Tick(dt, _weights[(int)Slot.Work] > 0.5f); }
                    catch (Exception e) { _prop = null; Complain("moving the tool", e); }
                }

                // Every two seconds the rig's renderers are hidden again, skipping those under
                // this body, so any donor renderer turned back on goes off again.
                _rehide -= dt;
                if (_rehide <= 0f && _host != null)
                {
                    _rehide = RehideSeconds;
                    _host.HideDonor(transform);
                }
            }
            catch (Exception e)
            {
                Complain("ticking", e);
            }
        }

        private void LateUpdate()
        {
            // Before measurement, this only counts frames, and MeasureFeet runs on the third one.
            // Because MeasureFeetCore sets _measured first, it runs only once, even when it bails
            // out.
            if (!_measured)
            {
                // Let the pose settle for a few frames before measuring the feet.
                if (++_age >= 3) MeasureFeet();
                return;
            }
            // Off-screen bodies skip planting and tool following.
            if (!Visible()) return;
            float dt = Mathf.Min(Time.deltaTime, 0.25f);
            if (dt <= 0f) return;
            // Planting happens only when foot bones were found.
            if (_planted) PlantFeet(dt);
            if (_prop != null)
            {
                try { _prop.Follow(); }
                catch (Exception e) { _prop = null; Complain("moving the tool with both hands", e); }
            }
        }

        private void PlantFeet(float dt)
        {
            try
            {
                Transform root = transform.parent;
                // Without both legs, the body is moved so the lowest foot bone returns to
                // _footAboveSoles. With the foot at 0.12 and the reference at 0.10, the offset is
                // 0.02, and at 60 fps the factor 1 - exp(-0.0167 / 0.06) ≈ 0.24 lowers the body by
                // about 5 mm this frame.
                if (_left == null || _right == null)
                {
                    float off = LowestFoot() - _footAboveSoles;
                    if (Mathf.Abs(off) < 0.002f) return;
                    Vector3 lp = transform.localPosition;
                    lp.y = Mathf.Clamp(lp.y - off * (1f - Mathf.Exp(-dt / PlantSeconds)), _standLift - PlantReach, _standLift + PlantReach);
                    transform.localPosition = lp;
                    return;
                }

                // Stance is updated first, so lift uses this frame's planted flags.
                Stance(_left, dt);
                Stance(_right, dt);

                // Lift is the greatest sole-over-ground gap among planted feet. Lowering by it
                // brings the higher planted foot down to the ground, and a foot that then sinks is
                // raised below; a negative lift raises the body.
                float lift = float.NegativeInfinity;
                foreach (Leg leg in new[] { _left, _right })
                {
                    if (leg.Planted) lift = Mathf.Max(lift, Sole(leg, root) - Ground(leg, root));
                }
                // With no planted foot, the height is left unchanged.
                if (!float.IsNegativeInfinity(lift) && Mathf.Abs(lift) > 0.002f)
                {
                    Vector3 lp = transform.localPosition;
                    lp.y = Mathf.Clamp(lp.y - lift * (1f - Mathf.Exp(-dt / PlantSeconds)), _standLift - PlantReach, _standLift + PlantReach);
                    transform.localPosition = lp;
                }

                // A foot that would sink into raised ground is lifted onto it.
                foreach (Leg leg in new[] { _left, _right })
                {
                    // The gap is in root space; root scale converts it to the world distance Raise
                    // expects.
                    float gap = Ground(leg, root) - Sole(leg, root);
                    if (gap > 0.003f) Raise(leg, gap * root.lossyScale.y);
                }
            }
            catch (Exception e)
            {
                // Planting stops until the next measurement.
                _planted = false;
                Complain("planting the feet", e);
            }
        }

        private bool Visible()
        {
            // The renderer list is cached on first use, so renderers added later are not checked.
            if (_skins == null) _skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer skin in _skins)
            {
                if (skin != null && skin.isVisible) return true;
            }
            return false;
        }

        // A foot is planted while its toe barely moves forward or up.
        private void Stance(Leg leg, float dt)
        {
            // Measured in this body's local space, so the whole NPC moving does not count as the
            // toe moving.
            Vector3 toe = transform.InverseTransformPoint(leg.Toe.position);
            if (leg.HasLast)
            {
                // The toe's velocity is rotated by the body's local rotation. A foot counts as
                // planted while its forward speed is under 0.15 m/s and its vertical speed under
                // 0.3 m/s, so a toe sliding backward still counts.
                Vector3 v = transform.localRotation * ((toe - leg.Last) / dt);
                leg.Planted = v.z < Blend && Mathf.Abs(v.y) < 0.3f;
            }
            leg.Last = toe;
            leg.HasLast = true;
        }

        private static float Sole(Leg leg, Transform root)
        {
            // The sole's height in root space: the lower of ankle and toe, less the measured gap
            // to the skin.
            return Mathf.Min(root.InverseTransformPoint(leg.Ankle.position).y, root.InverseTransformPoint(leg.Toe.position).y) - leg.Above;
        }

        private static float Ground(Leg leg, Transform root)
        {
            // The ray starts 0.6 m above the toe and reaches 0.8 m below it; a miss reads as the
            // root's own height, and hits are clamped to ±0.3 m.
            if (!Physics.Raycast(leg.Toe.position + Vector3.up * 0.6f, Vector3.down, out RaycastHit hit, 1.4f, GroundMask, QueryTriggerInteraction.Ignore))
                return 0f;
            return Mathf.Clamp(root.InverseTransformPoint(hit.point).y, -0.3f, 0.3f);
        }

        // Two-bone IK: bends the knee and turns the hip so the ankle rises by d, keeping the
        // ankle's rotation.
        private static void Raise(Leg leg, float d)
        {
            Vector3 hip = leg.Hip.position;
            Vector3 knee = leg.Knee.position;
            Vector3 ankle = leg.Ankle.position;
            Vector3 target = ankle + Vector3.up * d;
            float upper = (knee - hip).magnitude;
            float lower = (ankle - knee).magnitude;
            // A zero-length bone would give no triangle, so the leg is left alone.
            if (upper < 0.0001f || lower < 0.0001f) return;
            // Clamping reach inside the triangle inequality keeps acos defined; with two 0.45 m
            // bones, reach is held below 0.9 m.
            float reach = Mathf.Clamp((target - hip).magnitude, Mathf.Abs(upper - lower) + 0.0001f, upper + lower - 0.0001f);
            Quaternion ankleRotation = leg.Ankle.rotation;
            // The knee bends about the normal of the leg's plane; a straight leg has no such
            // normal, so only the hip turns.
            Vector3 axis = Vector3.Cross(hip - knee, ankle - knee);
            if (axis.sqrMagnitude > 1e-12f)
            {
                float current = Vector3.Angle(hip - knee, ankle - knee);
                // Law of cosines for the knee angle: bones of 0.45 m and a reach of 0.6 m give cos
                // = 0.111, about 83.6°.
                float wanted = Mathf.Acos(Mathf.Clamp((upper * upper + lower * lower - reach * reach) / (2f * upper * lower), -1f, 1f)) * Mathf.Rad2Deg;
                leg.Knee.rotation = Quaternion.AngleAxis(wanted - current, axis.normalized) * leg.Knee.rotation;
            }
            // Bending the knee moved the ankle, so the hip swings to point the ankle back at the
            // target.
            leg.Hip.rotation = Quaternion.FromToRotation(leg.Ankle.position - hip, target - hip) * leg.Hip.rotation;
            // Restores the ankle's world rotation so the foot keeps its angle to the ground.
            leg.Ankle.rotation = ankleRotation;
        }

        private void MeasureFeet()
        {
            try
            {
                MeasureFeetCore();
            }
            catch (Exception e)
            {
                _planted = false;
                Complain("measuring the feet", e);
            }
            // The tool needs a parent, and _propTried allows one attempt, even across SetMotion
            // rebuilds.
            if (transform.parent == null || _propTried) return;
            _propTried = true;
            // The trade's tool when there is a work loop, otherwise the asset's own.
            PropSpec spec = _workLoop != null ? PropChoice.ForLoop(_workLoop) : PropChoice.For(_asset);
            if (spec == null) return;
            try
            {
                _prop = NpcProp.Attach(transform.parent, gameObject, _asset, _host != null ? _host.Id : null, spec);
            }
            catch (Exception e)
            {
                _prop = null;
                Complain("putting the tool in its hand", e);
            }
        }

        private void MeasureFeetCore()
        {
            // Set first, so a measurement that bails out or throws is not retried every frame.
            _measured = true;
            if (_animator != null) _animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            Transform root = transform.parent;
            if (root == null) return;

            float lowest = MeshyBodies.Lowest(root, gameObject, out bool found);
            if (!found) return;
            float restLift = transform.localPosition.y;
            // Soles more than 1 m off mean a broken pose; the height is kept and _planted stays
            // false.
            if (Mathf.Abs(lowest) > 1f)
            {
                if (s_plantLogged.Add(_asset ?? "?"))
                    Plugin.Log.LogWarning($"[npcs] body {_asset}: its idle pose puts the soles {lowest:0.###} m off the ground, so its feet are left as they are");
                return;
            }

            Vector3 lp = transform.localPosition;
            // With local y 0.2 and soles 0.05 up, y becomes 0.15; PlantFeet then keeps y between
            // -0.2 and 0.5.
            lp.y -= lowest;
            transform.localPosition = lp;
            _standLift = lp.y;

            // A taller body takes longer strides.
            Transform hips = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Hips");
            if (hips != null)
            {
                float hipsHeight = root.InverseTransformPoint(hips.position).y;
                // Only plausible hip heights of 0.4–2 m change the stride, clamped to 0.7–1.25.
                if (hipsHeight > 0.4f && hipsHeight < 2f)
                    _strideScale = Mathf.Clamp(hipsHeight / ReferenceHipsHeight, 0.7f, 1.25f);
            }

            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (Array.IndexOf(FootBones, t.name) >= 0) _feet.Add(t);
            }
            if (_feet.Count > 0)
            {
                _footAboveSoles = LowestFoot();
                _planted = true;
                _left = MakeLeg("Left");
                _right = MakeLeg("Right");
                // The sole offsets need both legs; otherwise Above stays zero and the
                // single-height mode is used.
                if (_left != null && _right != null) MeasureSoles(root);
            }

            if (s_plantLogged.Add(_asset ?? "?"))
                Plugin.Log.LogInfo($"[npcs] body {_asset}: its idle pose stood the soles {lowest:0.###} m above the ground on the rest pose's lift of {restLift:0.###} m, "
                    + $"so it stands {_standLift:0.###} m up; "
                    + (_planted
                        ? $"its feet are planted each frame on {_feet.Count} foot bone(s), the lowest {_footAboveSoles:0.###} m over the soles; "
                          + (_left != null && _right != null ? "both legs found for the stance and the knee IK" : "NOT both legs (no IK)")
                        : "no foot bones, so it stays at that height"));
        }

        // How far each foot's bones stand over the lowest skinned vertex beneath them.
        private void MeasureSoles(Transform root)
        {
            float BoneLow(Leg leg) => Mathf.Min(root.InverseTransformPoint(leg.Ankle.position).y, root.InverseTransformPoint(leg.Toe.position).y);

            float leftSole = float.MaxValue;
            float rightSole = float.MaxValue;
            // Foot midpoints in root space; each low vertex is given to the foot nearer to it on
            // the ground plane.
            Vector3 leftMid = root.InverseTransformPoint((_left.Ankle.position + _left.Toe.position) * 0.5f);
            Vector3 rightMid = root.InverseTransformPoint((_right.Ankle.position + _right.Toe.position) * 0.5f);
            // One scratch mesh is reused for every skin and destroyed in finally.
            Mesh baked = new Mesh();
            try
            {
                foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (skin == null || !skin.enabled || skin.sharedMesh == null) continue;
                    skin.BakeMesh(baked);
                    Matrix4x4 toRoot = root.worldToLocalMatrix * skin.transform.localToWorldMatrix;
                    foreach (Vector3 vertex in baked.vertices)
                    {
                        Vector3 p = toRoot.MultiplyPoint3x4(vertex);
                        // Vertices more than 0.3 m above the root are skipped, so only the lower
                        // legs and feet count.
                        if (p.y > 0.3f) continue;
                        float toLeft = (p.x - leftMid.x) * (p.x - leftMid.x) + (p.z - leftMid.z) * (p.z - leftMid.z);
                        float toRight = (p.x - rightMid.x) * (p.x - rightMid.x) + (p.z - rightMid.z) * (p.z - rightMid.z);
                        if (toLeft <= toRight) leftSole = Mathf.Min(leftSole, p.y);
                        else rightSole = Mathf.Min(rightSole, p.y);
                    }
                }
            }
            finally
            {
                Destroy(baked);
            }
            // A foot with no vertex counts its sole as 0, so Above is the bone's own height over
            // the root.
            _left.Above = BoneLow(_left) - (leftSole < float.MaxValue ? leftSole : 0f);
            _right.Above = BoneLow(_right) - (rightSole < float.MaxValue ? rightSole : 0f);
            if (s_solesLogged.Add(_asset ?? "?"))
                Plugin.Log.LogInfo($"[npcs] body {_asset}: in the idle pose the left foot's bones stand {_left.Above:0.###} m over its sole (sole at {leftSole:0.###}), the right's {_right.Above:0.###} m (sole at {rightSole:0.###})");
        }

        private Leg MakeLeg(string side)
        {
            // Searches every descendant, inactive ones included, and takes the first name match.
            Transform Find(string name) => GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

            var leg = new Leg
            {
                Hip = Find(side + "UpLeg"),
                Knee = Find(side + "Leg"),
                Ankle = Find(side + "Foot"),
                Toe = Find(side + "ToeBase"),
            };
            // A leg needs all four bones, or none is made.
            if (leg.Hip == null || leg.Knee == null || leg.Ankle == null || leg.Toe == null) return null;
            return leg;
        }

        private float LowestFoot()
        {
            Transform root = transform.parent;
            float lowest = float.MaxValue;
            foreach (Transform foot in _feet)
            {
                if (foot != null) lowest = Mathf.Min(lowest, root.InverseTransformPoint(foot.position).y);
            }
            // With no live foot bone, it returns the reference height, so PlantFeet's offset comes
            // out as zero.
            return lowest != float.MaxValue ? lowest : _footAboveSoles;
        }

        internal string Asset => _asset;

        /// <summary>A one-line report of what the body is playing, for diagnostics.</summary>
        internal string State()
        {
            // Lanes weighted at 0.02 or less are left out of the report.
            var lanes = new List<string>();
            for (int i = 0; i < (int)Slot.Count; i++)
                if (_have[i] && _weights[i] > 0.02f)
                    lanes.Add($"{(Slot)i} {_weights[i]:0.00}");
            return (lanes.Count > 0 ? string.Join(", ", lanes) : "nothing")
                + $"; motions {_motion}; speed {_speed:0.00} m/s; {(_atPost ? "at its post" : "away from its post")}"
                + $"; stride scale {_strideScale:0.00}; {ClipsBound} clip(s): " + string.Join(" ", Enumerate())
                + (_prop != null ? $"; tool {_prop.State}, {_prop.Drawn} renderer(s) drawn" : "")
                + (_labFrozen ? "; held at one moment" : "");
        }

        private IEnumerable<string> Enumerate()
            => Enumerable.Range(0, (int)Slot.Count).Where(i => _have[i]).Select(i => $"{(Slot)i}={_clipNames[i]}");

        internal NpcProp Prop => _prop;

        /// <summary>Holds the work clip still at a point of its length (0..1).</summary>
        internal void LabFreeze(float t01)
        {
            // The freeze holds because Update changes only the walk and run speeds.
            if (!_have[(int)Slot.Work]) return;
            _labFrozen = true;
            PlayableExtensions.SetTime(_players[(int)Slot.Work], Mathf.Clamp01(t01) * _lengths[(int)Slot.Work]);
            PlayableExtensions.SetSpeed(_players[(int)Slot.Work], 0d);
        }

        private void Apply()
        {
            // Before a graph exists, nothing is set.
            if (!_mixer.IsValid()) return;
            float total = 0f;
            for (int i = 0; i < (int)Slot.Count; i++)
                if (_have[i]) total += _weights[i];
            // Weights are normalised over present lanes: idle 0.6 and walk 0.3 become 0.667 and
            // 0.333; if all are zero, idle gets 1.
            for (int i = 0; i < (int)Slot.Count; i++)
                if (_have[i])
                    _mixer.SetInputWeight(i, total > 0.0001f ? _weights[i] / total : i == (int)Slot.Idle ? 1f : 0f);
        }

        private void OnDestroy()
        {
            try
            {
                // A playable graph is not freed with its component, so it is destroyed here.
                if (_graph.IsValid()) _graph.Destroy();
            }
            catch (Exception e)
            {
                Complain("destroying the animation graph", e);
            }
        }

        private void Complain(string what, Exception e)
        {
            // The counter grows on every call, so later failures are counted but not logged.
            if (_throws++ < 3)
                Plugin.Log.LogError($"[npcs] body: {what} threw: {e}");
        }
    }
}
