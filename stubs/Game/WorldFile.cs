// Stand-in for the game's world record and save places: World, SaveSystem, FileHelpers, Game, Utils, and the world's .db file.
using System.IO;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource { Local = 1 }
}

public static class SaveSystem
{
    // <root>/worlds: set by the host when it starts a world.
    public static string WorldsRoot = "worlds";
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource fileSource) { return WorldsRoot; }
}

public class World
{
    public string m_name = "";
    public bool m_menu;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public string m_worldName => m_name;

    public World(string name) { m_name = name; }

    // Each world keeps its own folder under the worlds folder: <worlds>/<world>/
    public string GetSaveDirectory(FileHelpers.FileSource fileSource) { return Path.Combine(SaveSystem.GetWorldsSaveRootPath(fileSource), m_name); }
    public string GetDBPath() { return Path.Combine(GetSaveDirectory(m_fileSource), m_name + ".db"); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel = 0;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }
}

// The world's save: <worlds>/<world>/<world>.db, one ZPackage (see ZNet.Save / ZNet.LoadWorld), written whole through a .tmp.
internal static class WorldSave
{
    internal const int Version = 1;

    internal static void Write(World world, byte[] data)
    {
        string path = world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        string tmp = path + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, true);
    }

    internal static byte[] Read(World world)
    {
        string path = world.GetDBPath();
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
}
