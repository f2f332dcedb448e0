using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The people of the current world, declared in the NPC file next to the world: towns with
    /// their zones, and the NPCs of those towns. It is read once when the world loads, from the
    /// world's save directory; a new world without one is given a copy from a map folder. A world
    /// without one keeps only the people placed by hand.
    /// </summary>
    internal sealed class NpcTable
    {
        internal readonly List<TownDef> Towns = new List<TownDef>();
        internal readonly List<NpcDef> Npcs = new List<NpcDef>();
        internal readonly Dictionary<string, NpcDef> ById =
            new Dictionary<string, NpcDef>(StringComparer.Ordinal);
        internal string Landmass = "";
        internal string Era = "";
        internal int Revision;
        internal const string FileName = "peonspeasants-npcs.json";

        /// <summary>The NPCs by the 64 m map cell they stand in.</summary>
        private readonly Dictionary<long, List<NpcDef>> _npcsByZone =
            new Dictionary<long, List<NpcDef>>();

        /// <summary>
        /// Every miss in NpcsIn returns this one shared list, so callers must never add to what
        /// NpcsIn returns.
        /// </summary>
        private static readonly List<NpcDef> NoNpcs = new List<NpcDef>();

        /// <summary>
        /// zy is cast to uint so a negative zy cannot sign-extend and flip zx's high bits: (1, -1)
        /// packs to 0x1_FFFFFFFF, and (1, 0) packs to 0x1_00000000.
        /// </summary>
        private static long Key(int zx, int zy) { return ((long)zx << 32) ^ (uint)zy; }

        /// <summary>The cell a point of the world falls in (cells are 64 m, centred on their cell's middle).</summary>
        internal static int ZoneOf(float metres) { return Mathf.FloorToInt((metres + 32f) / 64f); }

        /// <summary>The NPCs whose own cell is (zx, zy).</summary>
        internal List<NpcDef> NpcsIn(int zx, int zy)
        {
            List<NpcDef> l;
            // Returns the cell's own list, not a copy; a later Put or Remove changes what the
            // caller holds.
            return _npcsByZone.TryGetValue(Key(zx, zy), out l) ? l : NoNpcs;
        }

        /// <summary>Put a person into the table, replacing one with the same id.</summary>
        internal void Put(NpcDef d)
        {
            // A null person or one without an id is ignored; an empty id can never be looked up.
            if (d == null || d.Id.Length == 0) return;
            // Remove finds the old entry's cell from its own X and Z, so a replacement that stands
            // elsewhere leaves nothing behind in the old cell.
            Remove(d.Id);
            Npcs.Add(d);
            ById[d.Id] = d;
            // The cell comes from X and Z only; height plays no part.
            long key = Key(ZoneOf(d.X), ZoneOf(d.Z));
            List<NpcDef> at;
            if (!_npcsByZone.TryGetValue(key, out at))
                _npcsByZone[key] = at = new List<NpcDef>();
            at.Add(d);
        }

        /// <summary>
        /// Take a person out of the table: out of the grid and the id index at once. True when
        /// there was one.
        /// </summary>
        internal bool Remove(string id)
        {
            NpcDef d;
            if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out d)) return false;
            ById.Remove(id);
            Npcs.Remove(d);
            long key = Key(ZoneOf(d.X), ZoneOf(d.Z));
            List<NpcDef> at;
            // A cell emptied here keeps its empty list in the map.
            if (_npcsByZone.TryGetValue(key, out at)) at.Remove(d);
            return true;
        }

        /// <summary>The town whose zone is around a point, or null.</summary>
        internal TownDef TownAt(Vector3 p)
        {
            // Towns are tried in file order, so where zones overlap the earlier town wins.
            foreach (TownDef t in Towns)
                if (t.Contains(p)) return t;
            return null;
        }

        /// <summary>
        /// Town ids are not checked for duplicates; the first town with the id wins, and null means
        /// none.
        /// </summary>
        internal TownDef Town(string id)
        {
            foreach (TownDef t in Towns)
                if (t.Id == id) return t;
            return null;
        }

        // ---------- loading ----------

        /// <summary>
        /// Read the text of an NPC file: its towns and their NPCs. An NPC without an id, or with
        /// an id already read, is skipped.
        /// </summary>
        internal static NpcTable Parse(string json)
        {
            Dictionary<string, object> root = NpcJson.Obj(NpcJson.Parse(json));
            // A file without "format" reads as 0 and is refused like any other format.
            int format = NpcJson.Int(root, "format", 0);
            if (format != 1)
                throw new FormatException("the NPC file is format " + format + "; Peons & Peasants reads format 1");
            var t = new NpcTable
            {
                Landmass = NpcJson.Str(root, "landmass", ""),
                Era = NpcJson.Str(root, "era", ""),
                Revision = Fnv(json),
            };
            object towns;
            foreach (object o in NpcJson.Arr(root.TryGetValue("towns", out towns) ? towns : null))
            {
                Dictionary<string, object> tm = NpcJson.Obj(o);
                var def = new TownDef
                {
                    Id = NpcJson.Str(tm, "id", ""),
                    Name = NpcJson.Str(tm, "name", ""),
                    Npcs = NpcJson.Int(tm, "npcs", 0),
                };
                object zone;
                foreach (object z in NpcJson.Arr(tm.TryGetValue("zone", out zone) ? zone : null))
                {
                    List<object> quad = NpcJson.Arr(z);
                    // A zone entry is kept only when its first four values are all numbers; others
                    // are dropped silently.
                    if (quad.Count >= 4 && quad[0] is double && quad[1] is double && quad[2] is double && quad[3] is double)
                        def.Zone.Add(new float[] { (float)(double)quad[0], (float)(double)quad[1], (float)(double)quad[2], (float)(double)quad[3] });
                }
                t.Towns.Add(def);
            }
            object npcs;
            foreach (object o in NpcJson.Arr(root.TryGetValue("npcs", out npcs) ? npcs : null))
            {
                Dictionary<string, object> n = NpcJson.Obj(o);
                var d = new NpcDef
                {
                    Id = NpcJson.Str(n, "id", ""),
                    Role = NpcJson.Str(n, "role", ""),
                    Town = NpcJson.Str(n, "town", ""),
                    Name = NpcJson.Str(n, "name", ""),
                    Title = NpcJson.Str(n, "title", ""),
                    Female = NpcJson.Bool(n, "female", false),
                    Family = NpcJson.Str(n, "family", ""),
                    Kit = NpcJson.Str(n, "kit", ""),
                    Body = NpcJson.Str(n, "body", ""),
                    Prop = NpcJson.Str(n, "prop", ""),
                    Archetype = NpcJson.Str(n, "archetype", "S"),
                    Move = NpcJson.Str(n, "move", "stand"),
                    Ground = NpcJson.Str(n, "ground", "terrain"),
                    Lens = NpcJson.Str(n, "lens", ""),
                    X = (float)NpcJson.Num(n, "x", 0),
                    Y = (float)NpcJson.Num(n, "y", 0),
                    Z = (float)NpcJson.Num(n, "z", 0),
                    Yaw = (float)NpcJson.Num(n, "yaw", 0),
                    Home = NpcJson.Int(n, "home", 0),
                    Walk = NpcJson.Int(n, "walk", 0),
                };
                // Here the first NPC with an id wins, unlike Put, where the later one replaces it.
                if (d.Id.Length == 0 || t.ById.ContainsKey(d.Id)) continue;
                t.Npcs.Add(d);
                t.ById[d.Id] = d;
                long key = Key(ZoneOf(d.X), ZoneOf(d.Z));
                List<NpcDef> at;
                if (!t._npcsByZone.TryGetValue(key, out at))
                    t._npcsByZone[key] = at = new List<NpcDef>();
                at.Add(d);
            }
            return t;
        }

        private static int Fnv(string s)
        {
            unchecked
            {
                // 32-bit FNV-1a over UTF-16 chars, not bytes.
                uint h = 2166136261u;
                foreach (char c in s) { h ^= c; h *= 16777619u; }
                // Clearing the sign bit keeps the revision in 0..int.MaxValue: 0x80000001 becomes
                // 1.
                return (int)h & int.MaxValue;
            }
        }

        /// <summary>
        /// The loaded world's people, or null while no world is loaded: only the server reads the
        /// file.
        /// </summary>
        internal static NpcTable Current
        {
            get
            {
                // Clients always get null.
                if (!ZNet.instance || !ZNet.instance.IsServer()) return null;
                World w = ZNet.World;
                if (w == null || w.m_menu) return null;
                // The table is reloaded only when the world name changes. Edits to the file during
                // a session are not picked up.
                if (_world != w.m_worldName) Load(w);
                return _current;
            }
        }

        private static string _world;
        private static NpcTable _current;
        private static bool _reported;

        /// <summary>
        /// Read the file of the loaded world from its save directory. A world without one gets a
        /// copy from a map folder only when it was never saved before; a missing or unreadable
        /// file never stands in the way of the world starting.
        /// </summary>
        private static void Load(World world)
        {
            // The name is set before reading, so a failed load is not retried on every access.
            _world = world.m_worldName;
            _current = null;
            // Each world load may write one status line again.
            _reported = false;
            string dir = null;
            try
            {
                dir = world.GetSaveDirectory(world.m_fileSource);
                string path = System.IO.Path.Combine(dir, FileName);
                // Three outcomes: no source anywhere, an already saved world that keeps only
                // hand-placed people, or a new world that gets the map's copy.
                if (!System.IO.File.Exists(path))
                {
                    string folder = MapFolder.DirectoryFor(FileName, out string label);
                    string from = folder != null ? System.IO.Path.Combine(folder, FileName) : null;
                    if (from == null || !System.IO.File.Exists(from))
                        Report("[npcs] world \"" + _world + "\": no " + FileName + " here or in a map folder (looked in: " + MapFolder.Describe() + "); only the people placed by hand");
                    else if (WasSaved(dir))
                        Report("[npcs] world \"" + _world + "\" was made before its NPC file: only the people placed by hand (the file's NPCs come only with a new world from " + label + ")");
                    else
                    {
                        // A new world from a map that ships an NPC file: give the world that
                        // copy as its own, so it can grow apart from the map source.
                        System.IO.Directory.CreateDirectory(dir);
                        // Copy does not overwrite. If the file appears in the meantime this
                        // throws, and the catch leaves an empty table.
                        System.IO.File.Copy(from, path);
                        Plugin.Log.LogInfo("[npcs] world \"" + _world + "\" is new: NPC file copied from " + from);
                    }
                }
                // This is checked again so that a copy just made is read in the same pass.
                if (System.IO.File.Exists(path))
                {
                    _current = Parse(System.IO.File.ReadAllText(path));
                    Report(string.Format("[npcs] world \"{0}\": {1} NPCs in {2} towns from {3} (revision {4})",
                        _world, _current.Npcs.Count, _current.Towns.Count, path, _current.Revision));
                }
            }
            catch (Exception e)
            {
                // An exception during parsing drops any partial table.
                _current = null;
                Plugin.Log.LogError("[npcs] could not read the NPC file of world \"" + _world + "\": " + e.Message);
            }
            // After a load on the server, Current is never null.
            if (_current == null) _current = new NpcTable();
            // Hand-placed people load even when the file failed, as long as the save directory was
            // found.
            if (dir != null) PlacedPeople.Load(dir, _current);
        }

        private static void Report(string line)
        {
            // Only the first status line per world load reaches the log.
            if (_reported) return;
            _reported = true;
            Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// Whether the world at this directory was saved before -- any world file at all (.db2,
        /// .db, .chunk, .chunks).
        /// </summary>
        private static bool WasSaved(string dir)
        {
            // A missing directory counts as never saved, so the map copy is offered.
            if (!System.IO.Directory.Exists(dir)) return false;
            foreach (string f in System.IO.Directory.GetFiles(dir))
            {
                string name = System.IO.Path.GetFileName(f);
                if (name.EndsWith(".db2", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".chunk", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".chunks", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
