/*
 * Gives a humanoid body a PlayableGraph that mixes two animator controllers: its own on mixer
 * input 0 and the Player prefab's on input 1. Attach builds the graph or returns null so the body
 * just stands. Each Update estimates the body's horizontal speed from how far it moved, connects
 * the walk controller once that speed passes a threshold, cross-fades the two inputs, feeds the
 * speed in as forward_speed, and disconnects the walk input once it has faded out. LateUpdate,
 * after the graph has posed the bones, turns the head and neck toward the point given to Look, but
 * only when a probe, run once per process, finds that LookAt's weight does not rise.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace PeonsPeasants.Npcs;

/// <summary>
/// The placeholder bodies walk and stand with a playable graph of their own: an idle body runs its own
/// animator controller alone, and a moving body blends in the Valheim player's controller, driven by a
/// forward speed taken from how far the body moved. Where the game's own head turn does not reach the
/// head, the graph turns the head toward a look point itself.
/// </summary>
internal sealed class NpcGait : MonoBehaviour
{
    /// <summary>
    /// Caps error logging at three per body, shared by Update and LateUpdate.
    /// </summary>
    private int _throws;

    private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
    private static readonly int SidewaySpeed = Animator.StringToHash("sideway_speed");
    private static readonly int OnGround = Animator.StringToHash("onGround");
    private static readonly int Stand = Animator.StringToHash("Stand");
    private static readonly int HaldorStandIdle = Animator.StringToHash("HaldorStandIdle");
    private static readonly int StateF = Animator.StringToHash("statef");
    private static readonly int StateI = Animator.StringToHash("statei");
    private static RuntimeAnimatorController s_walk;   // the walk controller, found once
    /// <summary>
    /// Static, so the missing-controller warning prints once per process.
    /// </summary>
    private static bool s_logged;

    private PlayableGraph _graph;
    private AnimationMixerPlayable _mixer;
    private AnimatorControllerPlayable _own;
    private AnimatorControllerPlayable _walk;
    private Vector3 _last;
    private bool _hasLast;
    private bool _built;
    private bool _walkLinked;
    private float _speed;
    private float _weight;

    /// <summary>
    /// False before Build finishes or after the graph is destroyed; every call and frame update
    /// checks it first.
    /// </summary>
    internal bool Active => _built && _graph.IsValid();
    internal bool IdleStand { get; private set; }
    internal float Speed => _speed;
    private Transform _head;
    private Transform _neck;

    /// <summary>
    /// The animator controller of Valheim's Player prefab, found once.
    /// </summary>
    private static RuntimeAnimatorController WalkController()
    {
        // Only a found controller is cached; while it is null each call looks again, so a later
        // call can still succeed once ZNetScene has the prefab.
        if (s_walk != null) return s_walk;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        var animator = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
        s_walk = animator != null ? animator.runtimeAnimatorController : null;
        if (s_walk == null && !s_logged)
        {
            s_logged = true;
            Plugin.Log.LogWarning("[npcs] the Player prefab's animator controller was not found: the placeholder bodies cannot walk, so the NPCs that wear them stand");
        }
        return s_walk;
    }

    /// <summary>
    /// Adds the walk graph to a placeholder body. Null means no graph: the body stands.
    /// </summary>
    internal static NpcGait Attach(GameObject npc, Animator animator)
    {
        if (animator == null || animator.runtimeAnimatorController == null) return null;
        var own = animator.runtimeAnimatorController;
        var walk = WalkController();
        if (walk == null) return null;
        var gait = npc.AddComponent<NpcGait>();
        // If building throws, the component is removed and null returned, and the body stands as
        // if it had no graph.
        try { gait.Build(animator, own, walk); }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[npcs] the walk graph of {npc.name} could not be built, so it stands: {ex.Message}");
            Object.Destroy(gait);
            return null;
        }
        return gait;
    }

    private void Build(Animator animator, RuntimeAnimatorController own, RuntimeAnimatorController walk)
    {
        _animator = animator;
        _lookAt = animator.GetComponent<LookAt>();
        _head = animator.GetBoneTransform(HumanBodyBones.Head);
        _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        // A controller whose name contains "Haldor" counts as a standing idle: Stand is set and
        // its idle state starts at a random point, so such bodies do not sway in step.
        IdleStand = own.name.IndexOf("Haldor", StringComparison.OrdinalIgnoreCase) >= 0;
        // Root motion is off so the clips never move the transform; whatever moves the body moves
        // it, and Update reads the speed back from that.
        animator.applyRootMotion = false;
        animator.fireEvents = false;
        _graph = PlayableGraph.Create("PeonsPeasants.Stander");
        // GameTime advances the graph with the game's scaled time, so pausing or slowing the game
        // slows the clips too.
        _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        _own = AnimatorControllerPlayable.Create(_graph, own);
        _walk = AnimatorControllerPlayable.Create(_graph, walk);
        // Two mixer inputs, but only the body's own controller is connected at first, at full
        // weight; Update links input 1 when needed.
        _mixer = AnimationMixerPlayable.Create(_graph, 2);
        _graph.Connect(_own, 0, _mixer, 0);
        _mixer.SetInputWeight(0, 1f);
        var output = AnimationPlayableOutput.Create(_graph, "stander", animator);
        output.SetSourcePlayable(_mixer);
        _own.SetBool(Stand, IdleStand);
        if (IdleStand) _own.Play(HaldorStandIdle, 0, UnityEngine.Random.value);
        // The walk controller starts grounded, still and in state 0, so its first blended frame is
        // a stand rather than a fall.
        _walk.SetBool(OnGround, true);
        _walk.SetFloat(ForwardSpeed, 0f);
        _walk.SetFloat(SidewaySpeed, 0f);
        _walk.SetFloat(StateF, 0f);
        _walk.SetInteger(StateI, 0);
        _graph.Play();
        _built = true;
        if (!s_loggedBuilt)
        {
            s_loggedBuilt = true;
            Plugin.Log.LogInfo($"[npcs] the placeholder bodies walk: {own.name} mixed with {walk.name} in a graph (forward_speed from the body's displacement; idle stands as Stand = {IdleStand})");
        }
    }
    private static bool s_loggedBuilt;

    /// <summary>Sets the placeholder's Stand flag on its own controller.</summary>
    internal void SetStand(bool on)
    {
        if (Active) _own.SetBool(Stand, on);
    }

    internal void Fire(string trigger)
    {
        if (Active) _own.SetTrigger(trigger);
    }

    /// <summary>
    /// The head turn: the game's LookAt, and where it does not reach the head, a turn worked out here
    /// and written over the head and the neck after the graph has posed them.
    /// </summary>
    private LookAt _lookAt;
    private Animator _animator;
    private bool _looking;
    private Vector3 _lookPoint;
    private Vector3 _lookDir;
    private float _lookSince;
    private float _lookW;
    /// <summary>
    /// Which head turn finds the body: 0 waiting, >0 the game's own works in the graph, -1 the game's
    /// own does not reach the head here and the graph turns the head itself.
    /// </summary>
    private static int s_ik;
    /// <summary>
    /// Reads LookAt's private weight by reflection; if the field is absent this is null and the
    /// probe counts the game's turn as not working.
    /// </summary>
    private static readonly FieldInfo LookWeight = typeof(LookAt).GetField("m_weight", BindingFlags.Instance | BindingFlags.NonPublic);

    internal void Look(Vector3 point)
    {
        _lookPoint = point;
        // The start time is set only when a look begins, so repeated Look calls with new points do
        // not restart the probe's 1.5 s wait.
        if (!_looking) { _looking = true; _lookSince = Time.time; }
    }
    internal void StopLook() => _looking = false;

    private void LateUpdate()
    {
        if (!Active || _head == null) return;
        try
        {
            var dt = Mathf.Min(Time.deltaTime, 0.25f);
            // Static: the first body that has looked for 1.5 s decides for all, 1 when LookAt's
            // weight exceeds 0.2, else -1.
            if (s_ik == 0 && _looking && Time.time - _lookSince > 1.5f)
            {
                var drove = (_lookAt != null && LookWeight != null ? (float)LookWeight.GetValue(_lookAt) : 0f) > 0.2f;
                s_ik = drove ? 1 : -1;
                Plugin.Log.LogInfo($"[npcs] a placeholder body's head turn: {(drove ? "the game's own works in the graph" : "the game's own does not run in the graph, so NpcGait turns the head")}");
            }
            var w = s_ik < 0 && _looking ? 1f : 0f;
            // The manual turn fades at 1.2 per second, about 0.83 s from none to full.
            _lookW = Mathf.MoveTowards(_lookW, w, dt * 1.2f);
            if (_lookW <= 0.001f) return;
            var local = transform.InverseTransformDirection(_lookPoint - _head.position);
            // Angles are taken in the body's own space and clamped: a point straight to the right
            // gives yaw 90, held at 60; pitch stays within 30 either way.
            var yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -60f, 60f);
            var pitch = Mathf.Clamp(Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg, -30f, 30f);
            var goal = transform.rotation * (Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            // Smooths the look direction: at 60 fps, dt about 0.0167, each frame covers 1 -
            // e^-0.1, about 9.5% of the remaining gap.
            _lookDir = _lookDir == Vector3.zero ? goal : Vector3.Slerp(_lookDir, goal, 1f - Mathf.Exp(-6f * dt));
            var turn = Quaternion.FromToRotation(transform.forward, _lookDir);
            // The neck takes 35% and the head 65% of the turn, scaled by the fade, laid over the
            // pose the graph just wrote.
            if (_neck != null) _neck.rotation = Quaternion.Slerp(Quaternion.identity, turn, 0.35f * _lookW) * _neck.rotation;
            _head.rotation = Quaternion.Slerp(Quaternion.identity, turn, 0.65f * _lookW) * _head.rotation;
        }
        catch (Exception ex) { if (_throws++ < 3) Plugin.Log.LogError($"[npcs] the head turn of {name} threw: {ex}"); }
    }

    private void Update()
    {
        if (!Active) return;
        try
        {
            // Capping dt at 0.25 s keeps a frame hitch from throwing the speed or weight far in
            // one step.
            var dt = Mathf.Min(Time.deltaTime, 0.25f);
            var pos = transform.position;
            if (_hasLast && dt > 0.0001f)
            {
                // Height is dropped, so climbing or falling does not count as walking.
                var d = pos - _last; d.y = 0f;
                // Speed is capped at 4 m/s: 0.05 m moved in 0.02 s gives 2.5.
                var target = Mathf.Min(d.magnitude / dt, 4f);
                // Eases toward the measured speed with a 0.12 s time constant, so a single jittery
                // frame does not start a walk.
                _speed = Mathf.Lerp(_speed, target, 1f - Mathf.Exp(-dt / 0.12f));
            }

            _last = pos;
            _hasLast = true;
            const float walk = 0.15f;
            const float run = 0.3f;
            // Hysteresis: a standing body starts walking above 0.3, but once mostly walking
            // (weight over 0.5) it keeps on until the speed drops to 0.15, so a speed of 0.2
            // neither starts nor stops a walk.
            var blend = _speed > (_weight > 0.5f ? walk : run) ? 1f : 0f;
            if (blend > 0f && !_walkLinked)
            {
                _graph.Connect(_walk, 0, _mixer, 1);
                _walkLinked = true;
            }
            // The walk weight eases toward 0 or 1 with a 0.1 s time constant.
            _weight = Mathf.Lerp(_weight, blend, 1f - Mathf.Exp(-dt / 0.1f));
            if (_walkLinked)
            {
                // Once the fade is nearly gone the walk input is unlinked and the body's own
                // controller set back to full weight.
                if (blend <= 0f && _weight < 0.01f)
                {
                    _weight = 0f;
                    _mixer.SetInputWeight(0, 1f);
                    _graph.Disconnect(_mixer, 1);
                    _walkLinked = false;
                }
                else
                {
                    _walk.SetFloat(ForwardSpeed, _speed);
                    _mixer.SetInputWeight(0, 1f - _weight);
                    _mixer.SetInputWeight(1, _weight);
                }
            }
        }
        catch (Exception ex)
        {
            if (_throws++ < 3) Plugin.Log.LogError($"[npcs] the walk graph of {name} threw: {ex}");
        }
    }

    private void OnDestroy()
    {
        // The graph belongs to this component and is destroyed with it; IsValid guards against
        // destroying it twice.
        try { if (_graph.IsValid()) _graph.Destroy(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[npcs] destroying a walk graph: {ex.Message}"); }
    }
}
