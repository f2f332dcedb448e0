namespace PeonsPeasants.Vendors;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// What a player's machine holds of a shop: the shelf it was shown and the
// server's last answer, plus the checks that are not the server's: whether the
// bag takes the deal whole, and reading an item's data off the game for what
// the panel shows.
internal static class VendorClient
{
    // The last shelf and answer the server sent, and the number of the last deal
    internal static ShopShelf LastShelf { get; private set; }
    internal static ShopAnswer LastAnswer { get; private set; }
    static int s_nonce;

    internal static void AskShelf(string npcId) {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(npcId);
        ZRoutedRpc.instance.InvokeRoutedRPC(VendorNet.OpenRpc, pkg);
    }

    // `sending` runs with the deal's number before it is sent
    internal static int SendDeal(ShopDeal d, System.Action<int> sending) {
        // The nonce counts up from 1 per session. The callback runs before the send, so the caller
        // has stored the nonce before its answer can arrive.
        d.Nonce = ++s_nonce;
        sending?.Invoke(d.Nonce);
        // With no routed RPC the deal is never sent, but its nonce is still returned.
        ZRoutedRpc.instance?.InvokeRoutedRPC(VendorNet.DealRpc, d.Pack());
        return d.Nonce;
    }

    internal static void RPC_Shelf(long sender, ZPackage pkg) {
        try {
            ShopShelf shelf = ShopShelf.Read(pkg);
            if (shelf == null) return;
            LastShelf = shelf;
            VendorWindow.OnShelf(shelf);
        } catch (Exception e) { Plugin.Log.LogWarning($"[vendors] a shelf from the server could not be read: {e.Message}"); }
    }

    internal static void RPC_Answer(long sender, ZPackage pkg) {
        try {
            ShopAnswer a = ShopAnswer.Read(pkg);
            if (a == null) return;
            LastAnswer = a;
            if (a.Shelf != null) LastShelf = a.Shelf; // the server's count reaches the panel too
            VendorWindow.OnAnswer(a);
        } catch (Exception e) { Plugin.Log.LogWarning($"[vendors] an answer from the server could not be read: {e.Message}"); }
    }

    // The game's objects as the panel needs them
    internal static GameObject Prefab(string name) {
        if (ObjectDB.instance == null) return null;
        return ObjectDB.instance.GetItemPrefab(name);
    }

    internal static ItemDrop.ItemData Data(string name) {
        GameObject p = Prefab(name);
        var drop = p != null ? p.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData : null;
    }

    // The coin prefab's name
    internal const string CoinsPrefab = "Coins";

    // The plain stacks of a prefab (quality 1, not equipped), in the
    // inventory and in the backpacks a player carries
    static IEnumerable<KeyValuePair<PackReach.Bag, ItemDrop.ItemData>> Plain(Inventory inv, string prefab) {
        // Only quality 1 stacks that are not worn count, so better or equipped items are never
        // counted or taken.
        return PackReach.Items(inv).Where((kv) => kv.Value.m_dropPrefab != null && kv.Value.m_dropPrefab.name == prefab && kv.Value.m_quality <= 1 && !kv.Value.m_equipped);
    }

    internal static int Count(Inventory inv, string prefab) {
        return inv == null ? 0 : Plain(inv, prefab).Sum((kv) => kv.Value.m_stack);
    }

    // Takes a number out, stack by stack (a backpack's through the backpack)
    internal static bool Remove(Inventory inv, string prefab, long count) {
        foreach (KeyValuePair<PackReach.Bag, ItemDrop.ItemData> kv in Plain(inv, prefab).ToList()) {
            if (count <= 0) break;
            int take = (int)Math.Min(count, kv.Value.m_stack);
            // A stack its bag refuses is skipped and the next one tried. Units already taken are
            // not put back when the total falls short.
            if (PackReach.Remove(kv.Key, kv.Value, take)) count -= take;
        }
        return count <= 0;
    }

    static bool Add(Inventory inv, GameObject prefab, int count) {
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        // At least 1, so a stack size of zero cannot loop forever.
        int max = Math.Max(1, data.m_shared.m_maxStackSize);
        while (count > 0) {
            int n = Math.Min(count, max);
            // Stacks added before the full one stay in the bag.
            if (!inv.AddItem(prefab, n)) return false; // the bag is full: do not mark the deal applied
            count -= n;
        }
        return true;
    }

    // The reason a deal does not fit the bag, null when it does (goods to
    // sell and coins checked first, then the free slots).
    internal static string CanApply(Inventory inv, IList<DealLine> buy, IList<DealLine> sell, long coinsDelta) {
        if (inv == null) return "no_bag";
        foreach (DealLine d in sell) if (Count(inv, d.Prefab) < d.Count) return "missing_goods";
        if (coinsDelta < 0 && Count(inv, CoinsPrefab) < -coinsDelta) return "short_of_coins";

        // Free slots are counted as the bag stands, so the room that goods sold would free is not
        // counted.
        int slots = inv.GetEmptySlots();
        var stacks = new List<(string prefab, long count)>();
        foreach (DealLine d in buy) stacks.Add((d.Prefab, d.Count));
        if (coinsDelta > 0) stacks.Add((CoinsPrefab, coinsDelta));
        foreach ((string prefab, long count) in stacks) {
            ItemDrop.ItemData data = Data(prefab);
            if (data == null) return "unknown_item";
            // Space in partial stacks of the same item is used first. For example, 120 coins with
            // 30 spare in partial stacks and a stack size of 50 leave 90, which need 2 slots.
            long spare = count - inv.FindFreeStackSpace(data.m_shared.m_name, Game.m_worldLevel);
            if (spare <= 0) continue;
            long max = Math.Max(1, data.m_shared.m_maxStackSize);
            slots -= (int)((spare + max - 1) / max);
            if (slots < 0) return "bag_full";
        }
        return null;
    }

    // Returns false (warning) if the bag could not take the whole deal
    internal static bool Apply(Inventory inv, ShopAnswer a) {
        // Goods and coins are taken before anything is added, so they free room first. Every step
        // runs even after one fails, because &= does not stop early.
        bool ok = true;
        foreach (DealLine d in a.Sell) ok &= Remove(inv, d.Prefab, d.Count);
        if (a.CoinsDelta < 0) ok &= Remove(inv, CoinsPrefab, -a.CoinsDelta);
        foreach (DealLine d in a.Buy) {
            GameObject p = Prefab(d.Prefab);
            ok &= p != null && Add(inv, p, d.Count);
        }
        if (a.CoinsDelta > 0) {
            GameObject coins = Prefab(CoinsPrefab);
            ok &= coins != null && Add(inv, coins, a.CoinsDelta);
        }
        if (!ok) Plugin.Log.LogWarning($"[vendors] deal #{a.Nonce}: the bag did not take all of it (it changed after the check)");
        return ok;
    }
}
