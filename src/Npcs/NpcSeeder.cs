using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// Creates the NPCs' ZDOs when the world lays a zone.
    /// </summary>
    internal static class NpcSeeder
    {
        // Counters for the log, reset when the world changes.
        private static int _seeded;
        private static int _skipped;
        private static int _zones;
        private static string _seededWorld;
        // The largest gap between a post's height and the world's ground where it stands, for the log.
        private static float _groundGap;

        /// <summary>
        /// The stable hash gives the same number in every run, which the prefab lookup and stored
        /// ZDOs rely on.
        /// </summary>
        private static int Hash(string prefab) => prefab.GetStableHashCode();

        internal static bool IsNpcPrefab(int hash)
            => hash == NpcPrefabHash.Stander || hash == NpcPrefabHash.StanderFemale;

        // Every zone the world lays: the NPCs of that zone are seeded.
        [HarmonyPatch(typeof(ZoneSystem), "PlaceZoneCtrl")]
        internal static class SeedPatch
        {
            private static void Postfix(Vector2s zoneID, ZoneSystem.SpawnMode mode)
            {
                // Only Full and Ghost placements seed; any other spawn mode leaves the zone's NPCs
                // alone.
                if (mode != ZoneSystem.SpawnMode.Full && mode != ZoneSystem.SpawnMode.Ghost) return;
                // An exception is logged here rather than let out of the patched zone placement,
                // so one zone's fault never stops the world laying it.
                try { SeedZone(zoneID.x, zoneID.y); }
                catch (Exception e)
                { Plugin.Log.LogError($"[npcs] zone {zoneID.x},{zoneID.y}: its NPCs were not seeded: {e}"); }
            }
        }

        internal static void SeedZone(int zx, int zy)
        {
            if (!PeonsConfig.NpcsEnabled.Value) return;
            if (ZDOMan.instance == null || ZNetScene.instance == null) return;
            NpcTable table = NpcTable.Current;
            if (table == null) return;

            // Counters are keyed by world name, so loading another world starts the log counts
            // from zero.
            if (_seededWorld != ZNet.World?.m_worldName)
            {
                _seededWorld = ZNet.World?.m_worldName;
                _seeded = _skipped = _zones = 0;
                _groundGap = 0f;
            }

            List<NpcDef> posts = table.NpcsIn(zx, zy);
            // The routes book's generic townsfolk come with the zone they stand in, as posts do.
            RouteBook book = RouteBookStore.Current;
            List<RouteExtra> extras = book == null ? new List<RouteExtra>()
                : book.Extras.FindAll(e => NpcTable.ZoneOf(e.X) == zx && NpcTable.ZoneOf(e.Z) == zy);
            // A zone with neither posts nor extras returns before counting, so it neither adds to
            // _zones nor uses up one of the first three log lines.
            if (posts.Count == 0 && extras.Count == 0) return;
            // The set is not updated as ZDOs are made, so two posts sharing an id in one zone are
            // both seeded.
            HashSet<string> inWorld = IdsIn(zx, zy);
            int made = 0;
            foreach (NpcDef p in posts)
            {
                // Skipping ids already present is what keeps a zone laid a second time from
                // getting duplicate NPCs.
                if (inWorld.Contains(p.Id)) { _skipped++; continue; }
                if (CreateStander(table, p) != null) made++;
            }
            foreach (RouteExtra e in extras)
            {
                if (inWorld.Contains(e.Id)) { _skipped++; continue; }
                if (CreateExtra(table, e) != null) made++;
            }
            _seeded += made;
            _zones++;
            // The first few zones are logged; the diagnostics switch logs all of them.
            if (PeonsConfig.NpcDiagnostics.Value || _zones <= 3)
                Plugin.Log.LogInfo(
                    $"[npcs] zone {zx},{zy}: {made} NPC(s) seeded ({posts.Count} in the table); " +
                    $"{_seeded} in all this session in {_zones} zone(s); " +
                    $"town ground vs the world's at the posts: up to {_groundGap:0.0} m");
        }

        // The ids of the NPCs already in this zone (a snapshot, taken before creating any - the
        // ZDOs created this seed pass are not there).
        private static HashSet<string> IdsIn(int zx, int zy)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zy), new SimulationDistance(0, 0, true),
                found, null);
            foreach (ZDO z in found)
                if (IsNpcPrefab(z.GetPrefab())) ids.Add(z.GetString(NpcKeys.Id, ""));
            return ids;
        }

        // The water level (30 when there is no zone system).
        private static float WaterY => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        private static float GroundY(float x, float z)
            => WorldGenerator.instance == null ? WaterY : WorldGenerator.instance.GetHeight(x, z);

        // The world's ground height at a point.
        internal static float GroundHeightAt(float x, float z) => GroundY(x, z);

        internal static float PostY(NpcDef d)
        {
            // An absolute post takes Y as its world height, with no ground or water offset.
            if (d.AbsoluteY) return d.Y;
            // A post on bare terrain stands just above the world's ground; any other post's
            // height is measured from the water level.
            return (d.Ground == "terrain" && d.Lens.Length == 0)
                ? GroundY(d.X, d.Z) + 0.05f
                : WaterY + d.Y;
        }

        private static void NoteGap(float townY, float worldY)
        { _groundGap = Mathf.Max(_groundGap, Mathf.Abs(townY - worldY)); }

        // One NPC's ZDO, written the way ZNetView.Awake would find it.
        private static ZDO Author(string prefab, Vector3 pos, float yaw, Action<ZDO> keys)
        {
            int h = Hash(prefab);
            if (!ZNetScene.instance.HasPrefab(h))
            {
                // A prefab missing here skips its posts rather than building a broken one.
                Plugin.Log.LogWarning($"[npcs] prefab {prefab} is not registered: its NPCs are skipped");
                return null;
            }
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, h);
            zdo.SetPrefab(h);
            zdo.SetPosition(pos);
            zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            // Persistent keeps the ZDO in the saved world after its zone unloads.
            zdo.Persistent = true;
            zdo.Distant = false;
            zdo.Type = ZDO.ObjectType.Default;
            // The per-NPC keys are written after the common fields and before the sector is marked
            // dirty.
            keys(zdo);
            ZDOMan.instance.SetDirtySector(zdo);
            return zdo;
        }

        // One stander for one post. Role, town, family and the rest live on the ZDO as names:
        // nothing in this class knows what they are for.
        internal static ZDO CreateStander(NpcTable table, NpcDef d)
        {
            // A post on bare terrain that would stand under the water is not seeded; a post on
            // terrain with lenses notes how far its height is from the world's ground.
            bool onGround = d.Ground == "terrain" && d.Lens.Length == 0;
            float y = PostY(d);
            if (!onGround && d.Ground == "terrain") NoteGap(y, GroundY(d.X, d.Z));
            // The margin is half a metre below the water level: with water at 30 and ground at
            // 29.4, y is 29.45, below 29.5, so the post is skipped.
            if (onGround && y < WaterY - 0.5f)
            {
                Plugin.Log.LogWarning($"[npcs] {d.Id} would stand under water at ({d.X:0}, {d.Z:0}): not seeded");
                return null;
            }
            return Author(d.Female ? NpcKeys.StanderFemale : NpcKeys.Stander,
                new Vector3(d.X, y, d.Z), d.Yaw, z =>
            {
                z.Set(NpcKeys.Id, d.Id);
                z.Set(NpcKeys.Name, d.Name);
                z.Set(NpcKeys.Title, d.Title);
                z.Set(NpcKeys.Role, d.Role);
                z.Set(NpcKeys.Town, d.Town);
                z.Set(NpcKeys.Body, d.Body);
                z.Set(NpcKeys.Family, d.Family);
                z.Set(NpcKeys.Female, d.Female);
                z.Set(NpcKeys.Ground, d.Ground);
                // The table's revision the NPC was seeded from.
                z.Set(NpcKeys.Rev, table != null ? table.Revision : 0);
                NpcMotion.Write(z, table, d);
            });
        }

        // The routed extras: townsfolk with no post behind them, set up the way a stander is.
        internal static ZDO CreateExtra(NpcTable table, RouteExtra e)
        {
            float y = GroundY(e.X, e.Z) + 0.05f;
            // The same half-metre margin as for posts.
            if (y < WaterY - 0.5f) return null;   // on a sand bar or in the sea: not seeded
            // FNV-1a over the id's characters: a stable yaw for each extra.
            uint hash;
            unchecked
            {
                hash = 2166136261;
                for (int i = 0; i < e.Id.Length; i++)
                {
                    hash ^= e.Id[i];
                    hash *= 16777619;
                }
            }
            return Author(e.Female ? NpcKeys.StanderFemale : NpcKeys.Stander,
                new Vector3(e.X, y, e.Z), (float)(hash % 360),
                z =>
                {
                    z.Set(NpcKeys.Id, e.Id);
                    z.Set(NpcKeys.Name, TownsfolkNames.For(e.Id, e.Female));
                    z.Set(NpcKeys.Title, e.Female ? "the townswoman" : "the townsman");
                    z.Set(NpcKeys.Role, "Townsperson");
                    z.Set(NpcKeys.Town, e.Town);
                    z.Set(NpcKeys.Body, e.Female ? "commoner_f" : "commoner_m");
                    z.Set(NpcKeys.Family, "Townsperson");
                    z.Set(NpcKeys.Female, e.Female);
                    z.Set(NpcKeys.Ground, "terrain");
                    z.Set(NpcKeys.Rev, table != null ? table.Revision : 0);
                    z.Set(NpcKeys.Extra, true);
                    // They wander within a few metres of where they stand.
                    z.Set(NpcKeys.RoamKind, (int)RoamKind.Town);
                    z.Set(NpcKeys.Roam, 4f);
                    z.Set(NpcKeys.RoamHome, new Vector3(e.X, y, e.Z));
                    z.Set(NpcKeys.RoamRev, RoamRules.Revision);
                });
        }

        // Removes every extra in the world, bar those the keep test names.
        internal static int RemoveExtras(Func<string, bool> keep = null)
        {
            int changed = 0;
            foreach (ZDO z in AllZdos())
            {
                if (!z.GetBool(NpcKeys.Extra, false)) continue;
                if (keep != null && keep(z.GetString(NpcKeys.Id, ""))) continue;
                // Each ZDO is claimed for this session before it is destroyed.
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                changed++;
            }
            ForgetIds();
            return changed;
        }

        // A tester NPC at the given spot, marked so that ClearTests removes it. Returns null when
        // its prefab is not registered.
        internal static ZDO CreateTest(string kind, Vector3 pos, float yaw, string name)
        {
            // Ticks divided by 10000 is milliseconds, and modulo 1,000,000 wraps every 1000
            // seconds, so two testers made in the same millisecond, or 1000 s apart, share an id.
            string id = "test." + (DateTime.UtcNow.Ticks / 10000L % 1000000L);
            // Any other kind, including null, gives a male tester.
            bool female = kind == "female" || kind == "f";
            return Author(female ? NpcKeys.StanderFemale : NpcKeys.Stander, pos, yaw,
                z =>
                {
                    z.Set(NpcKeys.Id, id);
                    z.Set(NpcKeys.Name, name);
                    z.Set(NpcKeys.Title, "the tester");
                    z.Set(NpcKeys.Role, "Tester");
                    z.Set(NpcKeys.Town, "test");
                    z.Set(NpcKeys.Family, "Services");
                    z.Set(NpcKeys.Body, female ? "commoner_f" : "commoner_m");
                    z.Set(NpcKeys.Female, female);
                    z.Set(NpcKeys.Ground, "terrain");
                    z.Set(NpcKeys.Test, true);
                    z.Set(NpcKeys.Rev, 0);
                });
        }

        // The NPC with this id, by ZDO: from the remembered id when it still matches, and from a
        // scan of every ZDO otherwise - at most once every five seconds.
        // The remembered ids. Entries are validated before use, so a stale one costs one id lookup.
        private static readonly Dictionary<string, ZDOID> IdCache
            = new Dictionary<string, ZDOID>(StringComparer.Ordinal);
        /// <summary>
        /// Starts 100 s in the past, and is put back there when NPCs are removed, so the next
        /// lookup always scans.
        /// </summary>
        private static float _scanned = -100f;

        // After NPCs are removed: the id cache still names them, so it is cleared, and the next
        // lookup scans again.
        private static void ForgetIds()
        {
            IdCache.Clear();
            _scanned = -100f;
        }

        internal static bool TryFindZdo(string id, out ZDO zdo)
        {
            zdo = null;
            if (ZDOMan.instance == null || string.IsNullOrEmpty(id)) return false;
            if (IdCache.TryGetValue(id, out ZDOID uid))
            {
                zdo = ZDOMan.instance.GetZDO(uid);
                // A remembered id whose ZDO is gone or invalid is dropped and falls through to a
                // scan.
                if (zdo != null && zdo.IsValid()) return true;
                IdCache.Remove(id);
                zdo = null;
            }
            // Within five seconds of the last scan a miss returns false without scanning, so an
            // NPC created just after a scan is not found until the window passes.
            if (Time.realtimeSinceStartup - _scanned < 5f) return false;
            _scanned = Time.realtimeSinceStartup;
            // The cache is rebuilt from scratch, which also drops entries for removed ZDOs.
            IdCache.Clear();
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
            {
                if (!IsNpcPrefab(z.GetPrefab())) continue;
                string i = z.GetString(NpcKeys.Id, "");
                // NPCs with no id are left out; when two share an id, the last one enumerated
                // wins.
                if (i.Length > 0) IdCache[i] = z.m_uid;
            }
            if (!IdCache.TryGetValue(id, out uid)) return false;
            zdo = ZDOMan.instance.GetZDO(uid);
            return zdo != null && zdo.IsValid();
        }

        internal static List<ZDO> AllZdos()
        {
            var all = new List<ZDO>();
            if (ZDOMan.instance == null) return all;
            // Every ZDO, not only the loaded ones.
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
                if (IsNpcPrefab(z.GetPrefab())) all.Add(z);
            return all;
        }

        // Removes the NPCs with this id. Null and "" remove nothing, never "the NPCs with no id".
        internal static int DestroyById(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            int changed = 0;
            foreach (ZDO z in AllZdos())
            {
                if (!string.Equals(z.GetString(NpcKeys.Id, ""), id, StringComparison.Ordinal))
                    continue;
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                changed++;
            }
            ForgetIds();
            return changed;
        }

        // Removes the testers; nothing in the table is touched.
        internal static int ClearTests()
        {
            int changed = 0;
            foreach (ZDO z in AllZdos())
            {
                if (!z.GetBool(NpcKeys.Test, false)) continue;
                z.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(z);
                changed++;
            }
            ForgetIds();
            return changed;
        }
    }
}
