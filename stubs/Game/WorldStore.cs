// Stand-in for the game's object store: ZPackage (byte package), ZDOID, ZDO and ZDOMan, the string stable hash.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // The game's stable hash: the same number for the same text in every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381, num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }
    public ZPackage(byte[] data) : this() { Load(data); }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }

    public void Write(ZPackage pkg) { byte[] a = pkg.GetArray(); m_writer.Write(a.Length); m_writer.Write(a); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }

    public ZPackage ReadPackage() { int n = m_reader.ReadInt32(); return new ZPackage(ReadExactly(n)); }
    public byte[] ReadByteArray() { return ReadExactly(m_reader.ReadInt32()); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public ZDOID ReadZDOID() { long u = m_reader.ReadInt64(); uint i = m_reader.ReadUInt32(); return new ZDOID(u, i); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }
    public Quaternion ReadQuaternion()
    { return new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }

    private byte[] ReadExactly(int n)
    {
        // A negative length or a length past the end throws EndOfStreamException here.
        // BinaryReader.ReadBytes alone would throw ArgumentOutOfRangeException for a negative
        // count and would quietly return a shorter array for a count past the end.
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("ZPackage: read past the end");
        return m_reader.ReadBytes(n);
    }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; private set; }
    public uint ID { get; private set; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

public class ZDO
{
    public enum ObjectType { Default }

    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    internal readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    internal readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    internal readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    internal ZDO(ZDOID uid, Vector3 pos) { m_uid = uid; m_position = pos; }

    public bool IsValid() { return !m_uid.IsNone(); }
    internal void Reset() { m_uid = ZDOID.None; m_owner = 0L; }

    public int GetPrefab() { return m_prefab; }
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public Vector2s GetSector() { return ZoneSystem.GetZone(m_position); }

    public long GetOwner() { return m_owner; }
    public bool HasOwner() { return m_owner != 0L; }
    public bool IsOwner() { return m_owner != 0L && m_owner == ZDOMan.GetSessionID(); }
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }

    private void Put<T>(Dictionary<int, T> map, string name, T value)
    {
        int h = name.GetStableHashCode();
        if (map.TryGetValue(h, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[h] = value;
        DataRevision++;
    }
    private static T Take<T>(Dictionary<int, T> map, string name, T def)
    { return map.TryGetValue(name.GetStableHashCode(), out T v) ? v : def; }

    public void Set(string name, float value) { Put(m_floats, name, value); }
    public void Set(string name, Vector3 value) { Put(m_vec3, name, value); }
    public void Set(string name, int value) { Put(m_ints, name, value); }
    public void Set(string name, bool value) { Put(m_ints, name, value ? 1 : 0); }
    public void Set(string name, string value) { Put(m_strings, name, value ?? ""); }

    public float GetFloat(string name, float defaultValue = 0f) { return Take(m_floats, name, defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Take(m_vec3, name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Take(m_ints, name, defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Take(m_ints, name, defaultValue ? 1 : 0) != 0; }
    public string GetString(string name, string defaultValue = "") { return Take(m_strings, name, defaultValue); }

    public override string ToString() { return "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position; }

    // The save's record of one ZDO (owner is not kept: a loaded world starts unowned).
    internal void Save(ZPackage p)
    {
        p.Write(m_uid); p.Write(m_prefab); p.Write(m_position); p.Write(m_rotation);
        p.Write((int)Type); p.Write(Distant);
        p.Write(m_floats.Count); foreach (var kv in m_floats) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_vec3.Count); foreach (var kv in m_vec3) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_ints.Count); foreach (var kv in m_ints) { p.Write(kv.Key); p.Write(kv.Value); }
        p.Write(m_strings.Count); foreach (var kv in m_strings) { p.Write(kv.Key); p.Write(kv.Value); }
    }

    internal static ZDO Load(ZPackage p)
    {
        ZDOID uid = p.ReadZDOID();
        int prefab = p.ReadInt();
        var z = new ZDO(uid, p.ReadVector3()) { m_prefab = prefab, m_rotation = p.ReadQuaternion(), Persistent = true };
        z.Type = (ObjectType)p.ReadInt();
        z.Distant = p.ReadBool();
        for (int n = p.ReadInt(); n > 0; n--) z.m_floats[p.ReadInt()] = p.ReadSingle();
        for (int n = p.ReadInt(); n > 0; n--) z.m_vec3[p.ReadInt()] = p.ReadVector3();
        for (int n = p.ReadInt(); n > 0; n--) z.m_ints[p.ReadInt()] = p.ReadInt();
        for (int n = p.ReadInt(); n > 0; n--) z.m_strings[p.ReadInt()] = p.ReadString();
        return z;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { instance = this; s_sessionID = sessionID; }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID uid = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(uid)) uid = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(uid, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    }

    // As the game: only the owner destroys a ZDO.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Reset();
    }

    // Nothing to send: there are no other peers.
    public void SetDirtySector(ZDO zdo) { }

    // The ZDOs of the sectors within area of sector (all of them), and the distant ones of the ring beyond.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = distance.Area, far = distance.Area + distance.DistantArea;
        foreach (ZDO z in m_objectsByID.Values)
        {
            Vector2s s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= near) sectorObjects.Add(z);
            else if (d <= far && z.Distant) (distantSectorObjects ?? sectorObjects).Add(z);
        }
    }

    internal void Save(ZPackage p)
    {
        var keep = new List<ZDO>();
        foreach (ZDO z in m_objectsByID.Values) if (z.Persistent) keep.Add(z);
        p.Write(keep.Count);
        foreach (ZDO z in keep) z.Save(p);
    }

    internal void Load(ZPackage p)
    {
        for (int n = p.ReadInt(); n > 0; n--)
        {
            ZDO z = ZDO.Load(p);
            m_objectsByID[z.m_uid] = z;
        }
    }
}
