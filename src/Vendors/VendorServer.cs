using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace PeonsPeasants.Vendors
{
    /// <summary>
    /// The store, run by the host. What a peasant has on the shelf, how much is in
    /// the purse, and what a deal does to both is decided exactly once -- here, and
    /// written to a file next to the world save, one shelf per NPC id.
    /// </summary>
    internal static class VendorServer
    {
        /// The most of one item a single line of a deal may ask for.
        private const int MaxCount = 9999;

        /// One peasant's counter and purse, and the game day they were last
        /// restocked on.
        private sealed class Shelf
        {
            /// <summary>
            /// These names are the JSON keys of the shelves file. Renaming one loses that value
            /// from saved shelves.
            /// </summary>
            public int purse;
            public int day = int.MinValue; // the game day this shelf was last restocked on
            /// What is still on the counter, per item. Refilled from the stock list
            /// at every restock.
            public Dictionary<string, int> stock = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        private sealed class ShelvesFile
        {
            /// <summary>
            /// These names are JSON keys of the shelves file too.
            /// </summary>
            public int format = 1;
            public string world = "";
            public Dictionary<string, Shelf> shelves = new Dictionary<string, Shelf>(StringComparer.Ordinal);
        }

        private static ShelvesFile s_state;
        private static string s_path;
        private static bool s_dirty;
        private static bool s_readOnly;

        /// The last time each player asked, so asks closer than a tenth of a second
        /// apart are dropped.
        private static readonly Dictionary<long, float> s_lastAsk = new Dictionary<long, float>();

        private static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        // ---- the RPCs --------------------------------------------------------------

        internal static void RPC_Open(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            try
            {
                string id = pkg.ReadString();
                if (TooSoon(sender)) return;
                string why;
                ShopShelf shelf = BuildShelf(id, out why);
                // A missing shop answers on AnswerRpc with nonce 0 and the reason. A shop that
                // exists goes out on ShelfRpc instead.
                ShopAnswer nothing = new ShopAnswer { Nonce = 0, Reason = shelf == null ? why : "", Shelf = shelf };
                if (shelf == null) { Send(sender, VendorNet.AnswerRpc, nothing.Pack()); return; }
                Send(sender, VendorNet.ShelfRpc, shelf.Pack());
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[vendors] a shop request from {sender} failed: {e.Message}"); }
        }

        internal static void RPC_Deal(long sender, ZPackage pkg)
        {
            if (!IsServer) return;
            try
            {
                // Parsed before the rate check, so a payload that does not parse gets no answer
                // and does not use up the sender's tenth of a second.
                ShopDeal deal = ShopDeal.Read(pkg);
                if (deal == null) return;
                if (TooSoon(sender)) return;
                ShopAnswer ans = Settle(deal);
                if (PeonsConfig.VendorDiagnostics.Value)
                    Plugin.Log.LogInfo($"[vendors] deal #{deal.Nonce} at {deal.NpcId} from {sender}: " +
                        (ans.Ok ? $"yes, {deal.Buy.Count} bought, {deal.Sell.Count} sold, coins {ans.CoinsDelta:+#;-#;0}" : "no: " + ans.Reason));
                Send(sender, VendorNet.AnswerRpc, ans.Pack());
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[vendors] a deal from {sender} failed: {e.Message}"); }
        }

        private static bool TooSoon(long sender)
        {
            float now = Time.realtimeSinceStartup;
            float last;
            // A dropped ask gets no answer at all. The time is stamped only when an ask gets
            // through, so asks every 0.05 s get every second one through.
            if (s_lastAsk.TryGetValue(sender, out last) && now - last < 0.1f) return true;
            s_lastAsk[sender] = now;
            return false;
        }

        private static void Send(long target, string rpc, ZPackage pkg)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, pkg);
        }

        // ---- prices and the tables behind them --------------------------------------

        private static int Price(VendorRow r)
        {
            // The scale is floored at 0.01 and the result at 1 coin. Math.Round rounds halves to
            // even: 30 × 1.5 = 45, but 5 × 0.5 = 2.5 becomes 2.
            return Math.Max(1, (int)Math.Round(r.price * Math.Max(0.01f, PeonsConfig.VendorPriceScale.Value)));
        }

        private static int Pays(VendorRow r)
        {
            // A buy-back of 0 or below means the shop buys nothing, and Settle refuses every sale.
            // Otherwise the pay rounds down with a floor of 1: a price of 25 at 0.5 pays 12.
            float buyBack = VendorTable.Current != null ? VendorTable.Current.buyBack : 0.5f;
            if (buyBack <= 0f) return 0;
            return Math.Max(1, (int)Math.Floor(Price(r) * buyBack));
        }

        /// Game days are the server clock divided by the day's length, 1800 seconds
        /// when the environment gives none worth the name.
        private static double DayLength
        {
            get
            {
                // A day length of 60 seconds or less counts as none.
                return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 60
                    ? EnvMan.instance.m_dayLengthSec
                    : 1800.0;
            }
        }

        private static int Today
        {
            // E.g. 4000 s at 1800 s a day is day 2.
            get { return (int)Math.Floor(ZNet.instance.GetTimeSeconds() / DayLength); }
        }

        /// Who sells, and what: the NPC and its role's stock list. No such NPC, a
        /// role without a shop, or an empty list is no shop.
        private static bool Find(string id, out NpcRef npc, out List<VendorRow> rows, out string why)
        {
            rows = null; why = VendorNet.NoShop; npc = null;
            if (!PeonsConfig.Vendors.Value) { why = VendorNet.Off; return false; }
            // HasShop only passes with VendorTable.Current loaded, so code past a successful Find
            // may use Current without a null check.
            if (string.IsNullOrEmpty(id) || !PeonsNpcs.TryGet(id, out npc) || !VendorTable.HasShop(npc.Role)) return false;
            rows = VendorTable.Stock(npc.Role);
            return rows.Count > 0;
        }

        /// The shelf as of now. A new shelf starts full; an old one is restocked,
        /// purse and all, once the restock interval has passed or the clock went
        /// back.
        private static Shelf ShelfFor(string id, List<VendorRow> rows)
        {
            EnsureLoaded();
            Shelf shelf;
            if (!s_state.shelves.TryGetValue(id, out shelf) || shelf == null)
            {
                shelf = new Shelf();
                s_state.shelves[id] = shelf;
            }
            int restock = Math.Max(1, VendorTable.Current != null ? VendorTable.Current.restockGameDays : 1);
            int today = Today;
            // The MinValue test must come first. The || stops before today - int.MinValue, which
            // would overflow. Days count from the start of the day: restocked on day 2 with an
            // interval of 1, the shelf refills on day 3.
            if (shelf.day == int.MinValue || today - shelf.day >= restock || today < shelf.day)
            {
                shelf.day = today;
                // The purse refills from the config value, not from the file's purse.
                shelf.purse = Math.Max(0, PeonsConfig.VendorPurse.Value);
                shelf.stock.Clear();
                // Negative counts in the list start at 0. Items taken off the list since the last
                // restock vanish with the Clear.
                foreach (VendorRow r in rows) shelf.stock[r.prefab] = Math.Max(0, r.stock);
                s_dirty = true;
            }
            return shelf;
        }

        /// Whether the item is still in the game's item database.
        private static bool Known(string prefab)
        {
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null;
        }

        private static ShopShelf BuildShelf(string id, out string why)
        {
            NpcRef npc; List<VendorRow> rows;
            if (!Find(id, out npc, out rows, out why)) return null;
            Shelf state = ShelfFor(id, rows);
            int tier = VendorTable.TownTier(npc.Town);
            // Current is non-null here because Find succeeded.
            int restock = Math.Max(1, VendorTable.Current.restockGameDays);
            // E.g. restocked on day 2, interval 1, 1800 s days, clock at 4000 s: (2+1) × 1800 −
            // 4000 = 1400 s. The result is negative when a restock is due but has not yet run,
            // hence the clamp.
            double inSeconds = (state.day + restock) * DayLength - ZNet.instance.GetTimeSeconds();
            ShopShelf shelf = new ShopShelf
            {
                NpcId = id,
                Title = npc.DisplayName,
                Tier = VendorTable.TierName(tier),
                Purse = state.purse,
                RestockInSeconds = Math.Max(0.0, inSeconds),
            };
            foreach (VendorRow r in rows)
            {
                // Items the game's database no longer has are left off the shelf, and Settle
                // refuses buying them.
                if (!Known(r.prefab)) continue;
                bool sold = VendorTable.TierIndex(r.tier) <= tier;
                int left;
                shelf.Lines.Add(new ShelfLine
                {
                    Prefab = r.prefab,
                    Price = sold ? Price(r) : 0,
                    Stock = sold && state.stock.TryGetValue(r.prefab, out left) ? left : 0,
                    Pays = Pays(r),
                });
            }
            return shelf;
        }

        // ---- deals ------------------------------------------------------------------

        /// Everything or nothing: the stock and the purse move together here or not
        /// at all, and a deal with one bad line is refused whole.
        private static ShopAnswer Settle(ShopDeal d)
        {
            ShopAnswer ans = new ShopAnswer { Nonce = d.Nonce, Buy = d.Buy, Sell = d.Sell };
            NpcRef npc; List<VendorRow> rows;
            string why;
            if (!Find(d.NpcId, out npc, out rows, out why)) { ans.Reason = why; return ans; }
            Shelf state = ShelfFor(d.NpcId, rows);
            int tier = VendorTable.TownTier(npc.Town);
            // Stock already holds each prefab once, so each key is set once.
            Dictionary<string, VendorRow> byPrefab = new Dictionary<string, VendorRow>(StringComparer.Ordinal);
            foreach (VendorRow r in rows) byPrefab[r.prefab] = r;

            string refuse = null;
            // An empty deal is refused rather than answered as a trade of nothing.
            if (d.Buy.Count + d.Sell.Count == 0) refuse = VendorNet.BadDeal;

            // What this deal takes off the counter, per item.
            Dictionary<string, int> takes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DealLine l in d.Buy)
            {
                if (refuse != null) break;
                VendorRow row;
                if (l == null || l.Count < 1 || l.Count > MaxCount || !byPrefab.TryGetValue(l.Prefab ?? "", out row) || !Known(row.prefab))
                { refuse = VendorNet.BadDeal; break; }
                if (VendorTable.TierIndex(row.tier) > tier) { refuse = VendorNet.NotSold; break; }
                // Compared with the price as of now, so a scale change between showing the shelf
                // and the deal gives PriceMoved instead of a silent re-price.
                if (l.Unit != Price(row)) { refuse = VendorNet.PriceMoved; break; }
                int had;
                // Summed per item: two lines of 6 against a stock of 10 are refused as sold out,
                // though each alone would fit.
                takes[row.prefab] = (takes.TryGetValue(row.prefab, out had) ? had : 0) + l.Count;
                int left;
                if (!state.stock.TryGetValue(row.prefab, out left) || left < takes[row.prefab]) refuse = VendorNet.SoldOut;
            }

            long adds = 0;
            foreach (DealLine l in d.Sell)
            {
                if (refuse != null) break;
                VendorRow row;
                if (l == null || l.Count < 1 || l.Count > MaxCount || !byPrefab.TryGetValue(l.Prefab ?? "", out row))
                { refuse = VendorNet.NotBought; break; }
                int pays = Pays(row);
                if (pays <= 0) { refuse = VendorNet.NotBought; break; }
                if (l.Unit != pays) { refuse = VendorNet.PriceMoved; break; }
                adds += (long)l.Count * pays;
            }

            // Checked once, against the whole deal's sales, after every line has passed.
            if (refuse == null && adds > state.purse) refuse = VendorNet.PurseEmpty;
            // A refusal carries the current shelf so the client can show fresh prices and stock.
            if (refuse != null) { ans.Reason = refuse; ans.Shelf = BuildShelf(d.NpcId, out why); return ans; }

            long bought = 0;
            // Nothing changes before this point; every check above has passed, so stock and purse
            // move together. l.Prefab equals the row's key here because the lookup was ordinal.
            foreach (DealLine l in d.Buy) { state.stock[l.Prefab] -= l.Count; bought += (long)l.Count * l.Unit; }
            state.purse -= (int)adds;
            s_dirty = true;
            // Signed from the player's side: selling 4 at 12 (48) and buying 2 at 25 (50) gives
            // −2. Clamped to int range.
            ans.CoinsDelta = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, adds - bought));
            ans.Shelf = BuildShelf(d.NpcId, out why);
            return ans;
        }

        // ---- keeping what was earned ----------------------------------------------------

        private static void EnsureLoaded()
        {
            if (s_state != null) return;
            s_state = new ShelvesFile();
            s_readOnly = false;
            try
            {
                World world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
                // Without a world there is no path. The session runs on an empty state and saves
                // nothing until Stop clears it.
                if (world == null) { s_readOnly = true; return; }
                s_state.world = world.m_name;
                s_path = System.IO.Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".peonspeasants-shops.json");
                if (System.IO.File.Exists(s_path))
                {
                    ShelvesFile f = JsonConvert.DeserializeObject<ShelvesFile>(System.IO.File.ReadAllText(s_path));
                    if (f != null && f.shelves != null)
                    {
                        s_state = f;
                        // Rebuilt so lookups are ordinal, whatever dictionary the deserializer
                        // produced.
                        s_state.shelves = new Dictionary<string, Shelf>(f.shelves, StringComparer.Ordinal);
                    }
                }
                Plugin.Log.LogInfo($"[vendors] the shops of world {world.m_name}: {s_state.shelves.Count} shelves from {s_path}");
            }
            catch (Exception e)
            {
                // Read-only keeps the unreadable file from being overwritten by the fresh shelves.
                s_readOnly = true;
                Plugin.Log.LogError($"[vendors] {s_path} could not be read ({e.Message}): the shops start fresh and nothing is saved this session");
            }
        }

        /// Written next to the world, staged and swapped so a kill on the server never
        /// leaves a half-written ledger; a read-only session writes nothing.
        internal static void Save(string why)
        {
            if (s_state == null || !s_dirty || s_readOnly || string.IsNullOrEmpty(s_path)) return;
            try
            {
                string tmp = s_path + ".tmp";
                // File.Replace needs an existing target, hence Move the first time.
                System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(s_state, Formatting.Indented));
                if (System.IO.File.Exists(s_path)) System.IO.File.Replace(tmp, s_path, null);
                else System.IO.File.Move(tmp, s_path);
                // Cleared only after the swap, so a failed save is tried again at the next world
                // save.
                s_dirty = false;
                if (PeonsConfig.VendorDiagnostics.Value)
                    Plugin.Log.LogInfo($"[vendors] saved {s_state.shelves.Count} shelves ({why})");
            }
            catch (Exception e) { Plugin.Log.LogError($"[vendors] could not save {s_path}: {e.Message}"); }
        }

        /// The world is gone -- nothing of the old one may be written to, or carried
        /// over into the next one.
        internal static void Stop()
        {
            Save("the world closed");
            // Dropping the state makes the next world's first shop load that world's own file.
            s_state = null;
            s_path = null;
            s_dirty = false;
            s_lastAsk.Clear();
        }

        /// One shop summed up in a line, for the logs.
        internal static string Describe(string id)
        {
            if (!IsServer) return "not the server";
            string why;
            ShopShelf shelf = BuildShelf(id, out why);
            if (shelf == null) return id + ": no shop (" + why + ")";
            int sold = 0;
            foreach (ShelfLine l in shelf.Lines) if (l.Price > 0) sold++;
            return $"{id} ({shelf.Title}): tier {shelf.Tier}, {sold} of {shelf.Lines.Count} items for sale, purse {shelf.Purse}, restock in {shelf.RestockInSeconds:0} s";
        }

        /// Saved with the world, closed when the network shuts down.
        [HarmonyPatch(typeof(ZNet), "Save")]
        internal static class SavePatch
        {
            private static void Postfix()
            {
                // Only the host writes the shelves.
                try { if (IsServer) Save("world save"); }
                catch (Exception e) { Plugin.Log.LogError($"[vendors] saving with the world failed: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        internal static class ShutdownPatch
        {
            private static void Postfix()
            {
                try { Stop(); }
                catch (Exception e) { Plugin.Log.LogError($"[vendors] closing the shops failed: {e.Message}"); }
            }
        }
    }
}
