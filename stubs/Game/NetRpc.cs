// Stand-in for the game's network: ZRoutedRpc (calls through a ZPackage, delivered on this host), ZNet (server + host), ZNetPeer, ZNetView.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// How call arguments go on the wire: written by their type, read back by the handler's parameter types.
internal static class RpcWire
{
    internal static void Write(ZPackage p, object o)
    {
        switch (o)
        {
            case int v: p.Write(v); break;
            case uint v: p.Write(v); break;
            case long v: p.Write(v); break;
            case ulong v: p.Write(v); break;
            case float v: p.Write(v); break;
            case double v: p.Write(v); break;
            case bool v: p.Write(v); break;
            case string v: p.Write(v); break;
            case byte[] v: p.Write(v); break;
            case ZPackage v: p.Write(v); break;
            case ZDOID v: p.Write(v); break;
            case Vector3 v: p.Write(v); break;
            case Quaternion v: p.Write(v); break;
            case List<string> v: p.Write(v.Count); foreach (string s in v) p.Write(s); break;
            default: throw new ArgumentException("ZRpc: unsupported parameter type " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal static object Read(ZPackage p, Type t)
    {
        if (t == typeof(int)) return p.ReadInt();
        if (t == typeof(uint)) return p.ReadUInt();
        if (t == typeof(long)) return p.ReadLong();
        if (t == typeof(ulong)) return p.ReadULong();
        if (t == typeof(float)) return p.ReadSingle();
        if (t == typeof(double)) return p.ReadDouble();
        if (t == typeof(bool)) return p.ReadBool();
        if (t == typeof(string)) return p.ReadString();
        if (t == typeof(byte[])) return p.ReadByteArray();
        if (t == typeof(ZPackage)) return p.ReadPackage();
        if (t == typeof(ZDOID)) return p.ReadZDOID();
        if (t == typeof(Vector3)) return p.ReadVector3();
        if (t == typeof(Quaternion)) return p.ReadQuaternion();
        if (t == typeof(List<string>))
        {
            var l = new List<string>();
            for (int n = p.ReadInt(); n > 0; n--) l.Add(p.ReadString());
            return l;
        }
        throw new ArgumentException("ZRpc: unsupported parameter type " + t.Name);
    }

    internal static ZPackage Pack(object[] args)
    {
        var p = new ZPackage();
        if (args != null) foreach (object o in args) Write(p, o);
        return p;
    }

    // A registered handler: reads its arguments from the package and calls the delegate with the sender first.
    internal sealed class Method
    {
        private readonly Delegate m_action;
        private readonly Type[] m_types;
        internal Method(Delegate action, params Type[] types) { m_action = action; m_types = types; }
        internal void Invoke(long sender, ZPackage pkg)
        {
            var args = new object[m_types.Length + 1];
            args[0] = sender;
            for (int i = 0; i < m_types.Length; i++) args[i + 1] = Read(pkg, m_types[i]);
            m_action.DynamicInvoke(args);
        }
    }

    internal static void Report(string what, Exception e)
    {
        if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
        EngineLoop.Print("[Error  : Unity Log] " + what + ": " + e);
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    private struct Routed { public long Sender, Target; public ZDOID TargetZDO; public int Method; public byte[] Args; }

    private readonly Dictionary<int, RpcWire.Method> m_functions = new Dictionary<int, RpcWire.Method>();
    private readonly Queue<Routed> m_pending = new Queue<Routed>();
    private readonly bool m_server;
    private long m_id;

    public ZRoutedRpc(bool server) { instance = this; m_server = server; }

    public void SetUID(long uid) { m_id = uid; }
    /// <summary>
    /// On a client this stub gives 0, which equals Everybody, so a call meant for the server is
    /// delivered on this host. The game gives the connected server peer's id instead.
    /// </summary>
    public long GetServerPeerID() { return m_server ? m_id : 0L; }
    internal bool HasPending => m_pending.Count > 0;

    public void Register<T>(string name, Action<long, T> f) { Add(name, new RpcWire.Method(f, typeof(T))); }
    public void Register<T, U>(string name, Action<long, T, U> f) { Add(name, new RpcWire.Method(f, typeof(T), typeof(U))); }

    private void Add(string name, RpcWire.Method m)
    {
        int h = name.GetStableHashCode();
        if (m_functions.ContainsKey(h)) throw new InvalidOperationException("RPC name already in use: " + name);
        m_functions[h] = m;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    { InvokeRoutedRPC(GetServerPeerID(), methodName, parameters); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    { InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters); }

    // Serialised now, delivered at the start of the next frame; only this host (or Everybody) is reachable.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        m_pending.Enqueue(new Routed
        {
            Sender = m_id, Target = targetPeerID, TargetZDO = targetZDO,
            Method = methodName.GetStableHashCode(), Args = RpcWire.Pack(parameters).GetArray(),
        });
    }

    // Delivers what was sent before this call; calls made by the handlers wait for the next frame.
    internal void Deliver()
    {
        for (int n = m_pending.Count; n > 0; n--)
        {
            Routed r = m_pending.Dequeue();
            if (r.Target != Everybody && r.Target != m_id) continue;   // no such peer here
            try
            {
                if (r.TargetZDO.IsNone())
                {
                    if (m_functions.TryGetValue(r.Method, out RpcWire.Method m)) m.Invoke(r.Sender, new ZPackage(r.Args));
                }
                else
                {
                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(r.TargetZDO) : null;
                    if (view != null) view.HandleRoutedRPC(r.Sender, r.Method, new ZPackage(r.Args));
                }
            }
            catch (Exception e) { RpcWire.Report("routed RPC " + r.Method, e); }
        }
    }
}

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ISocket m_socket;
    public Vector3 m_refPos;
    public Vector3 GetRefPos() { return m_refPos; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World m_world;
    private static bool m_isServer = true;
    public static World World => m_world;

    private double m_netTime = 2040.0;
    private Vector3 m_referencePosition;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<string> m_adminList = new List<string>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    internal Vector3? m_savedPlayerPos;

    // Set before the game scene starts: this session runs the world (server and local player in one).
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // Only the server flag and the world are kept. The open, public, name and password
        // arguments are ignored, whereas the game stores them for hosting.
        m_isServer = server;
        m_world = world;
    }

    private void Awake()
    {
        instance = this;
        long uid = new System.Random().Next(1, int.MaxValue);
        m_zdoMan = new ZDOMan(uid);
        m_routedRpc = new ZRoutedRpc(m_isServer);
        m_routedRpc.SetUID(uid);
        WorldGenerator.Initialize(m_world);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        WorldGenerator.Deinitialize();
        m_world = null;
    }

    public bool IsServer() { return m_isServer; }
    public World GetWorld() { return m_world; }
    public double GetTimeSeconds() { return m_netTime; }
    public Vector3 GetReferencePosition() { return m_referencePosition; }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    /// <summary>
    /// Nothing in this stub ever adds to the peer list, so this gives null for every uid. The game
    /// searches its connected peers.
    /// </summary>
    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p;
        return null;
    }
    public bool IsAdmin(string hostName) { return m_adminList.Contains(hostName); }

    // A command sent to the server: on this host it is the server's own console that runs it.
    public void RemoteCommand(string command)
    {
        if (Console.instance != null) Console.instance.TryRunCommand(command);
    }

    // The game's own per-frame work on the network side, run by the host before the engine frame.
    internal void UpdateNet(float dt)
    {
        m_netTime += dt;
        m_routedRpc.Deliver();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (!m_isServer || m_world == null || m_world.m_menu) return;
        var p = new ZPackage();
        p.Write(WorldSave.Version);
        p.Write(m_netTime);
        Vector3? at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_savedPlayerPos;
        p.Write(at.HasValue);
        p.Write(at ?? Vector3.zero);
        if (ZoneSystem.instance != null) ZoneSystem.instance.Save(p); else p.Write(0);
        m_zdoMan.Save(p);
        WorldSave.Write(m_world, p.GetArray());
    }

    // Reads the world's save, when there is one: time, player spot, laid zones, persistent ZDOs.
    internal void LoadWorld()
    {
        byte[] data = m_world != null ? WorldSave.Read(m_world) : null;
        if (data == null) return;
        var p = new ZPackage(data);
        if (p.ReadInt() != WorldSave.Version) return;
        m_netTime = p.ReadDouble();
        bool hasPos = p.ReadBool();
        Vector3 pos = p.ReadVector3();
        m_savedPlayerPos = hasPos ? pos : (Vector3?)null;
        if (ZoneSystem.instance != null) ZoneSystem.instance.Load(p); else for (int n = p.ReadInt(); n > 0; n--) { p.ReadInt(); p.ReadInt(); }
        m_zdoMan.Load(p);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save) Save(true);
        enabled = false;
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<int, RpcWire.Method> m_functions = new Dictionary<int, RpcWire.Method>();

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            // Made in the world by hand (not from a stored ZDO): a new ZDO for it.
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName() { return Utils.GetPrefabName(gameObject); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ResetZDO() { m_zdo = null; }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = new RpcWire.Method(f, typeof(T)); }

    // To the instance on the owner's machine (an unowned object's call goes to everybody, as in the game).
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, int method, ZPackage pkg)
    {
        if (m_functions.TryGetValue(method, out RpcWire.Method m)) m.Invoke(sender, pkg);
    }
}
