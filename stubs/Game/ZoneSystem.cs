// Stand-in for the game's zones and terrain: Vector2s, SimulationDistance, ZoneSystem (64 m zones laid near the player), WorldGenerator.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2s v && Equals(v); }
    public override int GetHashCode() { return (x * 73856093) ^ (y * 19349663); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct SimulationDistance
{
    public int Area;
    public int DistantArea;
    public bool IncludeDistant;
    public SimulationDistance(int area, int distantArea, bool includeDistant)
    { Area = area; DistantArea = distantArea; IncludeDistant = includeDistant; }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Ghost = 2 }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public int m_solidRayMask;
    public int m_terrainRayMask;
    internal readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    private void Awake()
    {
        instance = this;
        m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        m_terrainRayMask = LayerMask.GetMask("terrain");
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point)
    { return new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f)); }

    public static Vector3 GetZonePos(Vector2s id) { return new Vector3(id.x * 64f, 0f, id.y * 64f); }

    public bool IsZoneGenerated(Vector2s zoneID) { return m_generatedZones.Contains(zoneID); }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return WorldGenerator.instance != null;
    }

    // The game's update, run by the host before each engine frame: the zones around the reference point are laid once.
    internal void UpdateZones(Vector3 refPoint)
    {
        Vector2s c = GetZone(refPoint);
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                var id = new Vector2s(c.x + dx, c.y + dy);
                if (!m_generatedZones.Contains(id)) SpawnZone(id);
            }
    }

    private void SpawnZone(Vector2s zoneID)
    {
        var spawned = new List<GameObject>();
        PlaceZoneCtrl(zoneID, GetZonePos(zoneID), SpawnMode.Full, spawned);
        m_generatedZones.Add(zoneID);
    }

    // The zone's own objects would be placed here; this world has none (the mod's postfix seeds its NPCs).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceZoneCtrl(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects)
    {
    }

    internal void Save(ZPackage p)
    {
        p.Write(m_generatedZones.Count);
        foreach (Vector2s z in m_generatedZones) { p.Write(z.x); p.Write(z.y); }
    }

    internal void Load(ZPackage p)
    {
        for (int n = p.ReadInt(); n > 0; n--) m_generatedZones.Add(new Vector2s(p.ReadInt(), p.ReadInt()));
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    // The sea: ground under the water within about 100 m of this point, rising to land by 200 m.
    public static readonly Vector2 SeaCentre = new Vector2(300f, 0f);

    public static void Initialize(World world)
    {
        instance = new WorldGenerator();
        EngineLoop.TerrainHeight = instance.GetHeight;
    }

    public static void Deinitialize() { instance = null; EngineLoop.TerrainHeight = null; }

    // Rolling land around 40 m (31..49), and a sea basin east of spawn.
    public float GetHeight(float wx, float wy)
    {
        float h = 40f + 4f * Mathf.Sin(wx / 97f) + 3f * Mathf.Cos(wy / 83f) + 2f * Mathf.Sin((wx + wy) / 41f);
        float dx = wx - SeaCentre.x, dy = wy - SeaCentre.y;
        float d = Mathf.Sqrt(dx * dx + dy * dy);
        return h - 30f * Mathf.Clamp01((200f - d) / 100f);
    }
}
