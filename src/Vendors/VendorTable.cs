using System;
using System.Collections.Generic;
using BepInEx;
using Newtonsoft.Json;

namespace PeonsPeasants.Vendors
{
    /// <summary>
    /// One line of a stock list: the item, its name, its price and count, and the
    /// tier it is sold from.
    /// </summary>
    internal sealed class VendorRow
    {
        /// <summary>
        /// These field names are the JSON keys of a stock-list row. The default tier "Unrestricted"
        /// is always on sale.
        /// </summary>
        public string prefab = "";
        public string name = "";
        public int price;
        public int stock;
        public string tier = "Unrestricted";
    }

    /// <summary>
    /// The villager trade tables, read once from peonspeasants-vendors.json beside
    /// the DLL. A role keeps a shop where -- and only where -- it is listed in
    /// roles; what it sells is the union of its lists, each item once, in list
    /// order. A list that is missing from the file is empty.
    /// </summary>
    internal sealed class VendorFile
    {
        /// <summary>
        /// Field names are the file's JSON keys. Keys missing from the file keep these defaults.
        /// </summary>
        public int format;
        public float buyBack = 0.5f;
        public int restockGameDays = 1;
        public int purse = 1000;
        /// <summary>
        /// Roles are looked up by their exact name from the file.
        /// </summary>
        public Dictionary<string, List<string>> roles = new Dictionary<string, List<string>>();
        public Dictionary<string, string> towns = new Dictionary<string, string>();
        public Dictionary<string, List<VendorRow>> lists = new Dictionary<string, List<VendorRow>>();
    }

    internal static class VendorTable
    {
        internal const string FileName = "peonspeasants-vendors.json";

        /// The tier of a town the file does not name: the Black Forest.
        private const int DefaultTownTier = 1;

        /// The game's biome order, least remote first -- the same order
        /// peonspeasants-vendors.json spells them in. A peasant whose town stands
        /// at this index sells up to and including it.
        internal static readonly string[] Tiers = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };

        private static VendorFile s_file;
        private static bool s_tried;

        internal static VendorFile Current
        {
            // Loads on first use only. A failed load leaves Current null and is not retried until
            // Load is called again, so every shop stays shut.
            get { if (!s_tried) Load(); return s_file; }
        }

        internal static string PathOnDisk
        {
            get
            {
                string dir = System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
                return System.IO.Path.Combine(dir, FileName);
            }
        }

        private static readonly Dictionary<string, List<VendorRow>> s_byRole = new Dictionary<string, List<VendorRow>>(StringComparer.Ordinal);

        internal static void Load()
        {
            s_tried = true;
            // The per-role cache is cleared with the file, so old lists never outlive a reload.
            s_byRole.Clear();
            s_file = null;
            string path = PathOnDisk;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Plugin.Log.LogWarning($"[vendors] {path} is missing: the townsfolk keep no shops");
                    return;
                }
                VendorFile f = JsonConvert.DeserializeObject<VendorFile>(System.IO.File.ReadAllText(path));
                if (f == null || f.roles == null || f.lists == null)
                {
                    Plugin.Log.LogWarning($"[vendors] {path} holds no roles or lists: the townsfolk keep no shops");
                    return;
                }
                // towns may be absent from the file; roles and lists may not.
                f.towns = f.towns ?? new Dictionary<string, string>();
                s_file = f;
                int rows = 0;
                // A null list counts as empty.
                foreach (List<VendorRow> l in f.lists.Values) rows += l != null ? l.Count : 0;
                Plugin.Log.LogInfo($"[vendors] {FileName}: {f.roles.Count} trades keep a shop, {f.lists.Count} stock lists, {rows} rows, {f.towns.Count} towns' tiers; " +
                    $"buy-back {f.buyBack:0.##}, restock every {f.restockGameDays} game day(s), purse {f.purse}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[vendors] {path} could not be read: {e.Message}");
            }
        }

        /// Whether the role keeps a shop at all.
        internal static bool HasShop(string role)
        {
            return role != null && Current != null && Current.roles.ContainsKey(role);
        }

        /// What the role puts up for sale, in list order, each item once.
        /// A list name that is not there is quietly empty.
        internal static List<VendorRow> Stock(string role)
        {
            if (role == null || Current == null) return new List<VendorRow>();
            List<VendorRow> cached;
            // The cached list itself is returned, so callers share it.
            if (s_byRole.TryGetValue(role, out cached)) return cached;
            List<VendorRow> rows = new List<VendorRow>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> names;
            if (Current.roles.TryGetValue(role, out names) && names != null)
            {
                foreach (string name in names)
                {
                    List<VendorRow> list;
                    if (name == null || !Current.lists.TryGetValue(name, out list) || list == null) continue;
                    foreach (VendorRow r in list)
                        if (r != null && !string.IsNullOrEmpty(r.prefab) && seen.Add(r.prefab)) rows.Add(r);
                }
            }
            s_byRole[role] = rows;
            return rows;
        }

        /// Where a tier name stands among the biomes: -1 for Unrestricted or none,
        /// which is always on the shelf, and int.MaxValue for a name the biome list
        /// does not know, which never is.
        internal static int TierIndex(string tier)
        {
            if (string.IsNullOrEmpty(tier) || tier == "Unrestricted") return -1;
            int i = Array.IndexOf(Tiers, tier);
            // An unknown tier name maps to int.MaxValue, so it is above every town's tier and
            // never sold.
            return i < 0 ? int.MaxValue : i;
        }

        /// How far from the Meadows a peasant's town stands. A town the file does
        /// not name, or names with an unknown biome, gets the default tier.
        internal static int TownTier(string town)
        {
            string tier;
            if (town != null && Current != null && Current.towns.TryGetValue(town, out tier))
            {
                // Array.IndexOf on strings matches exactly, case included, so "blackforest" falls
                // to the default.
                int i = Array.IndexOf(Tiers, tier);
                if (i >= 0) return i;
            }
            // DefaultTownTier is index 1 in Tiers, BlackForest. Reordering Tiers moves it, and
            // changes what every town sells.
            return DefaultTownTier;
        }

        internal static string TierName(int i)
        {
            // An index out of range gives an empty name rather than throwing.
            return i < 0 || i >= Tiers.Length ? "" : Tiers[i];
        }
    }
}
