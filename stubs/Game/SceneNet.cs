// Stand-in for the game's ZNetScene (prefabs by name hash, an instance per ZDO near the player) and its prefabs: Player, Haldor, Hildir.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<int> m_missing = new HashSet<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null; }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public bool HasPrefab(int hash) { return m_namedPrefabs.ContainsKey(hash); }

    // As the game: the zones within the active area less one ring (the 3x3 around the reference zone).
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        // Without a ZoneSystem this stub falls back to a ring of one zone (the 3x3 square around
        // the reference zone), while the game reads ZoneSystem.instance.m_activeArea directly and
        // so throws on a missing instance.
        int n = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea - 1 : 1;
        return zone.x >= refCenterZone.x - n && zone.x <= refCenterZone.x + n
            && zone.y >= refCenterZone.y - n && zone.y <= refCenterZone.y + n;
    }
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) { return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint)); }

    public ZNetView FindInstance(ZDOID id)
    {
        ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return z != null && m_instances.TryGetValue(z, out ZNetView v) && v != null ? v : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; }
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && (v == view || v == null)) m_instances.Remove(zdo);
    }

    // The game's per-frame work, run by the host before the engine frame: ownership near the reference
    // point, an instance for each ZDO in the active area, and none for ZDOs gone or out of it.
    internal void UpdateScene(Vector3 refPoint)
    {
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
        long me = ZDOMan.GetSessionID();
        Vector2s refZone = ZoneSystem.GetZone(refPoint);
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(refZone, new SimulationDistance(ZoneSystem.instance.m_activeArea,
            ZoneSystem.instance.m_activeDistantArea, true), near, distant);

        foreach (ZDO z in near)
        {
            if (!z.Persistent) continue;
            bool inArea = InActiveArea(z.GetSector(), refZone);
            if (z.GetOwner() == me) { if (!inArea) z.SetOwner(0L); }
            else if ((!z.HasOwner() || ZNet.instance == null || ZNet.instance.GetPeer(z.GetOwner()) == null) && inArea)
                z.SetOwner(me);
        }

        var keep = new HashSet<ZDO>(near);
        keep.UnionWith(distant);
        foreach (ZDO z in keep)
            if (z.IsValid() && !m_instances.ContainsKey(z)) CreateObject(z);

        var drop = new List<KeyValuePair<ZDO, ZNetView>>();
        foreach (var kv in m_instances)
            if (kv.Value == null || !kv.Key.IsValid() || !keep.Contains(kv.Key)) drop.Add(kv);
        foreach (var kv in drop)
        {
            m_instances.Remove(kv.Key);
            if (kv.Value != null)
            {
                kv.Value.ResetZDO();
                Object.Destroy(kv.Value.gameObject);
            }
        }
    }

    private void CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            if (m_missing.Add(zdo.GetPrefab())) EngineLoop.Print("[Warning: Unity Log] Missing prefab " + zdo.GetPrefab() + " for " + zdo.m_uid);
            return;
        }
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null) { Object.Destroy(go); return; }
        m_instances[zdo] = view;
    }
}

// The game's prefabs for this world, built under an inactive holder so they never wake as prefabs.
public static class ScenePrefabs
{
    public static GameObject Build(out List<GameObject> prefabs)
    {
        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        prefabs = new List<GameObject>
        {
            Body(holder, "Player", "PlayerController", true),
            Body(holder, "Haldor", "HaldorController", false),
            Body(holder, "Hildir", "HildirController", false),
        };
        return holder;
    }

    // A humanoid body: ZNetView first (its Awake runs first), a capsule, a Visual child with the Animator
    // and LookAt, and its Neck and Head bones.
    private static GameObject Body(GameObject holder, string name, string controller, bool player)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(player ? "Player" : "character") };
        go.transform.SetParent(holder.transform, false);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_persistent = !player;
        view.m_type = ZDO.ObjectType.Default;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.radius = 0.4f;
        col.height = 1.85f;
        col.center = new Vector3(0f, 0.925f, 0f);
        if (player) go.AddComponent<Player>();

        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        var neck = new GameObject("Neck");
        neck.transform.SetParent(visual.transform, false);
        neck.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var head = new GameObject("Head");
        head.transform.SetParent(neck.transform, false);
        head.transform.localPosition = new Vector3(0f, 0.15f, 0f);

        Animator anim = visual.AddComponent<Animator>();
        anim.avatar = new Avatar { name = name + "Avatar", isHuman = true };
        anim.SetBoneTransform(HumanBodyBones.Neck, neck.transform);
        anim.SetBoneTransform(HumanBodyBones.Head, head.transform);
        anim.runtimeAnimatorController = player
            ? Controller(controller, new[] { "Walk New", "Run New", "IdleTweaked" },
                ("forward_speed", AnimatorControllerParameterType.Float), ("sideway_speed", AnimatorControllerParameterType.Float),
                ("onGround", AnimatorControllerParameterType.Bool), ("statef", AnimatorControllerParameterType.Float),
                ("statei", AnimatorControllerParameterType.Int))
            : Controller(controller, new[] { name + "StandIdle", name + "Idle", name + "Talk" },
                ("Stand", AnimatorControllerParameterType.Bool), ("Greet", AnimatorControllerParameterType.Trigger),
                ("Talk", AnimatorControllerParameterType.Trigger));
        if (!player) visual.AddComponent<LookAt>();
        return go;
    }

    private static RuntimeAnimatorController Controller(string name, string[] clips, params (string, AnimatorControllerParameterType)[] ps)
    {
        var c = new RuntimeAnimatorController { name = name };
        c.animationClips = System.Array.ConvertAll(clips, n => new AnimationClip { name = n, length = 1f, isLooping = true });
        c.parameters = System.Array.ConvertAll(ps, p => new AnimatorControllerParameter { name = p.Item1, type = p.Item2 });
        return c;
    }
}
