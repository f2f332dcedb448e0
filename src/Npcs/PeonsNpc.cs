using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The component on an NPC: reads the person from its ZDO, keeps the body on the ground,
    /// turns to and greets a nearby player, and talks to them on 'E'.
    /// </summary>
    internal sealed class PeonsNpc : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Every NPC is listed from Awake until OnDestroy.
        /// </summary>
        internal static readonly List<PeonsNpc> Live = new List<PeonsNpc>();
        private string _id = "";
        private string _name = "";
        private string _title = "";
        private string _role = "";
        private string _town = "";
        private string _body = "";
        private string _family = "";
        private string _ground = "terrain";
        private const float StandRange = 14f;   // under 14 m the NPC stands and turns to the player
        private const float ByeRange = 8f;      // and on past ~8 m we part
        /// <summary>
        /// Static counter: at most three wake lines per process.
        /// </summary>
        private static int s_logged;
        private ZNetView _nview;
        private Animator _anim;
        private LookAt _look;
        private bool _hasStand;
        private bool _female;
        private bool _greeted;
        private float _tick;
        private float _snapNext;
        private Collider _collider;
        private NpcStroll _stroll;
        private NpcGait _gait;
        private bool _walkChecked;
        private bool _walkOk;

        internal string Id { get { return _id; } }
        internal string DisplayName { get { return _title.Length > 0 ? _name + " " + _title : _name; } }

        /// <summary>
        /// Attach the walk graph once, on the first ask; true when the NPC can walk (a bundle
        /// body walks on its own).
        /// </summary>
        internal bool EnsureWalk()
        {
            // The answer is cached only once a stroll component exists; asks before Start return
            // false and are asked again later.
            if (_walkChecked) return _walkOk;
            if (_stroll == null) return false;
            _walkChecked = true;
            // A child named PeonsBody walks by itself and gets no gait.
            if (transform.Find(MeshyBodies.ChildName) != null) return _walkOk = true;
            _gait = NpcGait.Attach(gameObject, _anim);
            return _walkOk = _gait != null;
        }

        /// <summary>A line for the log: what the NPC does.</summary>
        internal string RoamInfo
        {
            get
            {
                return (_stroll != null ? _stroll.Describe() : "stands")
                    + (_gait != null && _gait.Active ? string.Format(", walk graph (speed {0:0.0} m/s)", _gait.Speed) : transform.Find(MeshyBodies.ChildName) != null ? ", bundle body" : "");
            }
        }

        /// <summary>Fit the body to the ground — the patrol path calls this whenever the NPC is snapped to a point.</summary>
        internal void Settle() { TrySnap(); }

        private void Awake()
        {
            Live.Add(this);
            _nview = GetComponent<ZNetView>();
            // Awake can run before the view holds its ZDO; m_initZDO covers that window.
            ZDO z = (_nview != null ? _nview.GetZDO() : null) ?? ZNetView.m_initZDO;
            // Without a ZDO the id stays empty: no body, no hover verb, no talking.
            if (z == null) return;
            _id = z.GetString(NpcKeys.Id, "");
            _name = z.GetString(NpcKeys.Name, "");
            _title = z.GetString(NpcKeys.Title, "");
            _role = z.GetString(NpcKeys.Role, "");
            _town = z.GetString(NpcKeys.Town, "");
            _body = z.GetString(NpcKeys.Body, "");
            _family = z.GetString(NpcKeys.Family, "");
            _ground = z.GetString(NpcKeys.Ground, "terrain");
            _female = z.GetBool(NpcKeys.Female, false);
        }

        private void Start()
        {
            _anim = GetComponentInChildren<Animator>();
            _look = GetComponentInChildren<LookAt>();
            _collider = GetComponent<Collider>();
            _stroll = GetComponent<NpcStroll>();
            // Stand is set only when the controller has that parameter.
            if (_anim != null && _anim.runtimeAnimatorController != null)
                foreach (var p in _anim.parameters)
                    if (p.name == "Stand") _hasStand = true;
            // Snap once soon, then at long intervals in Update, so the body keeps resting on the
            // ground if the terrain changes or something nudges it.
            _snapNext = Time.time + UnityEngine.Random.value;
            _tick = UnityEngine.Random.value * 0.2f;   // de-sync the NPCs' checks
            if (_id.Length > 0)
                NpcBodies.Apply(this, _body, _role);
            // The increment sits last in the condition, so it counts only lines actually written.
            if (PeonsConfig.NpcDiagnostics.Value && s_logged < 3 && _id.Length > 0 && (++s_logged) > 0)
                Plugin.Log.LogInfo("[npcs] woke: " + _id + " \"" + DisplayName + "\" (" + _role + ", " + _town + ") at " + transform.position
                    + ", owner " + (_nview != null && _nview.GetZDO() != null ? _nview.GetZDO().GetOwner() : 0L));
        }

        private void OnDestroy() { Live.Remove(this); }

        private void Update()
        {
            if (Time.time >= _snapNext)
            {
                // Not while the strolling drive owns the position; at rest the cheap
                // long-interval check is enough.
                if (_stroll == null || !_stroll.Drives) TrySnap();
            }
            _tick -= Time.deltaTime;
            if (_tick > 0f) return;
            _tick = 0.1f + UnityEngine.Random.value * 0.1f;   // every 0.1-0.2 s, slightly jittered
            bool walking = _gait != null && _gait.Active && _stroll != null && _stroll.Moves;
            // The 15 m search reaches just past StandRange. Beyond it, everything resets below.
            Player p = Player.GetClosestPlayer(transform.position, 15f);
            if (p == null)
            {
                SetStand(walking ? _gait.IdleStand : false);
                if (_look != null) _look.ResetTarget();
                if (_gait != null) _gait.StopLook();
                // Leaving the 15 m reach re-arms the greeting without a farewell line.
                _greeted = false;
                return;
            }
            float d = Vector3.Distance(p.transform.position, transform.position);
            // Under 14 m the body stands and turns its head to the player.
            bool near = d < StandRange;
            // While walking, the gait decides standing, not distance.
            SetStand(walking ? _gait.IdleStand : near);
            if (_look != null)
            {
                if (near) _look.SetLoockAtTarget(p.GetHeadPoint());
                else _look.ResetTarget();
            }
            if (_gait != null)
            {
                if (near) _gait.Look(p.GetHeadPoint());
                else _gait.StopLook();
            }
            float greet = PeonsConfig.NpcGreetRange.Value;
            // The farewell needs at least 2 m beyond the greet range, and never less than 8 m.
            // Greet 5 parts past 8 m, greet 10 past 12 m. A threshold of 15 m or more is never
            // reached, because the player is lost first.
            if (!_greeted && d < greet)
            {
                _greeted = true;
                Say(NpcDialogue.Greeting(_id), "Greet");
            }
            else if (_greeted && d > Mathf.Max(8f, greet + 2f))
            {
                _greeted = false;
                Say(NpcDialogue.Farewell(_id), "Greet");
            }
        }

        private void SetStand(bool on)
        {
            // The walk graph owns its stand state itself.
            if (_gait != null && _gait.Active) { _gait.SetStand(on); return; }
            // _hasStand is set only when _anim has a controller.
            if (_hasStand) _anim.SetBool("Stand", on);
        }

        private void Fire(string trigger)
        {
            // An empty trigger fires nothing.
            if (trigger.Length == 0) return;
            // A body under the walk graph gets the trigger there; otherwise the carrier's own
            // animator fires it.
            if (_gait != null && _gait.Active) { _gait.Fire(trigger); return; }
            if (_anim != null && _anim.runtimeAnimatorController != null) _anim.SetTrigger(trigger);
        }

        private void Say(string text, string trigger)
        {
            NpcDialogue.Say(gameObject, text, 2.2f);
            Fire(trigger);
        }

        private void TrySnap()
        {
            // Peg the feet back to the ground about once a second.
            _snapNext = Time.time + 1f;
            // With snapping off, the check still wakes once a second because _snapNext has already
            // moved on.
            if (!PeonsConfig.NpcSnapToFloor.Value || ZoneSystem.instance == null) return;
            Vector3 p = transform.position;
            // Terrain: rest 2 cm above the heightmap, only when within 60 m and off by more than 5
            // cm. Ground at 10 and feet at 10.04 stay put; feet at 10.1 move to 10.02.
            if (_ground == "terrain")
            {
                // On the terrain — settle to the heightmap, no colliders.
                if (ZoneSystem.instance.GetGroundHeight(p, out float gy) && Mathf.Abs(gy - p.y) < 60f && Mathf.Abs(gy + 0.02f - p.y) > 0.05f)
                { p.y = gy + 0.02f; transform.position = p; }
                return;
            }

            // Building-piece ground: down-ray past the posts and consoles the NPC sits among,
            // and take what it hits.
            bool collider = _collider != null && _collider.enabled;
            if (collider) _collider.enabled = false;   // don't hit its own collider
            try
            {
                // Starting 1.2 m up, the 2.7 m ray finds floors from 1.2 m above to 1.5 m below
                // the feet.
                Ray r = new Ray(p + Vector3.up * 1.2f, Vector3.down);
                if (Physics.Raycast(r, out RaycastHit hit, 2.7f, ZoneSystem.instance.m_solidRayMask))
                {
                    // A collider on a rigidbody (ship or cart hull) is not ground: a stand-in
                    // aboard stays where it was placed.
                    if (hit.collider.attachedRigidbody == null && Mathf.Abs(hit.point.y - p.y) > 0.05f) { p.y = hit.point.y; transform.position = p; }
                }
            }
            finally { if (collider && _collider != null) _collider.enabled = true; }
        }

        internal NpcRef AsRef()
        {
            ZDO z = _nview != null ? _nview.GetZDO() : null;
            // An NPC without a ZDO gives ZDOID.None.
            return new NpcRef(_id, _role, _town, _name, _title, _female, z != null ? z.m_uid : ZDOID.None, transform.position);
        }

        /// <summary>Hover text, the interaction's way: the NPC on top, then what 'E' does.</summary>
        public string GetHoverText()
        {
            NpcRef r = _id.Length > 0 ? AsRef() : null;
            string extra = r != null ? PeonsNpcs.Extra(r) : null;
            // Without a verb from a handler, the generic interact key is shown.
            string verb = (r != null ? PeonsNpcs.Verb(r) : null) ?? "$raven_interact";
            return Localization.instance.Localize(DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb
                + (string.IsNullOrEmpty(extra) ? "" : "\n" + extra));
        }
        public string GetHoverName() { return Localization.instance.Localize(DisplayName); }
        public float GetHoverOffset() { return 0f; }

        /// <summary>'E' — local animation and a line, unless a handler takes the interaction.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held repeats and NPCs without an id do nothing.
            if (hold || _id.Length == 0) return false;
            try
            {
                NpcRef r = AsRef();
                Fire("Talk");
                // An NPC about to talk stops in its tracks.
                if (_stroll != null) _stroll.Talk();
                // Listeners hear of every talk, even when a handler then takes it.
                PeonsNpcs.RaiseInteracted(r, alt);
                if (!PeonsNpcs.Handled(r, alt)) NpcDialogue.Say(gameObject, NpcDialogue.Line(_family, _id), 2.2f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[npcs] talking to " + _id + ": " + e.Message); }
            return false;   // no container is opened
        }

        /// <summary>Using an item on an NPC: the handler's answer only.</summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (_id.Length == 0 || PeonsNpcs.UseItemHandler == null) return false;
            // A throwing handler is logged and counts as the item not used.
            try { return PeonsNpcs.UseItemHandler(AsRef(), user, item); }
            catch (Exception e) { Plugin.Log.LogWarning("[npcs] using an item on " + _id + ": " + e.Message); return false; }
        }
    }
}
