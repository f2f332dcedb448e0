namespace PeonsPeasants;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

// Reaches into the backpacks a player carries, when the Backpacks mod is
// installed: the vendors count and take from them as from the inventory. A
// backpack that changed is saved through the mod's own ItemContainer.Save.
internal static class PackReach
{
    /// <summary>
    /// Set before the lookup is tried, so a failed lookup is never repeated; from then on s_get
    /// alone says whether backpacks are reachable.
    /// </summary>
    static bool s_tried;
    static MethodInfo s_data;
    static MethodInfo s_get;
    static FieldInfo s_inventory;
    static MethodInfo s_canRemove;
    static MethodInfo s_remove;
    static MethodInfo s_save;
    static bool s_warned;

    // An inventory to count or take from: the player's own, or a backpack's
    // (then Container is the backpack mod's ItemContainer behind it)
    internal sealed class Bag
    {
        internal Inventory Inv;
        internal object Container;

        internal bool IsBackpack => Container != null;
    }

    // Looks the Backpacks mod up once; false when it is not there
    static bool Ready() {
        if (s_tried) return s_get != null;
        s_tried = true;
        try {
            Type container = AccessTools.TypeByName("Backpacks.ItemContainer");
            Type extensions = container?.Assembly.GetType("ItemDataManager.ItemExtensions");
            Type info = container?.Assembly.GetType("ItemDataManager.ItemInfo");
            // Returning here leaves s_get null, so every later call answers false without looking
            // again.
            if (container == null || extensions == null || info == null) return false;

            s_data = AccessTools.Method(extensions, "Data", new [] { typeof(ItemDrop.ItemData) });
            MethodInfo get = AccessTools.Method(info, "Get", new [] { typeof(string) });
            s_inventory = AccessTools.Field(container, "Inventory");
            s_canRemove = AccessTools.Method(container, "CanRemoveItem", new [] { typeof(ItemDrop.ItemData) });
            s_remove = AccessTools.Method(container, "RemoveItem", new [] { typeof(ItemDrop.ItemData) });
            s_save = AccessTools.Method(container, "Save", Type.EmptyTypes);

            // Get<T> is generic over the container class: built for it, once
            if (s_data == null || get == null || !get.IsGenericMethodDefinition || s_inventory == null || s_save == null) {
                Plugin.Log.LogWarning("[pack] this Backpacks has no ItemContainer as 1.3.10 has it: backpack contents stay out of the town's reach");
                return false;
            }
            // s_get is assigned only after every required member was found. CanRemoveItem and
            // RemoveItem are optional: MayTake and Remove cope with their absence.
            s_get = get.MakeGenericMethod(container);
            Plugin.Log.LogInfo("[pack] Backpacks found: the vendors also reach into carried backpacks");
            return true;
        } catch (Exception e) {
            Plugin.Log.LogWarning($"[pack] Backpacks could not be reached ({e.Message}): backpack contents stay out of the town's reach");
            // The failure may come after s_get was set, so it is cleared to keep Ready false from
            // now on.
            s_get = null;
            return false;
        }
    }

    // All the bags to count or take from, the inventory first
    internal static List<Bag> Bags(Inventory inv) {
        var list = new List<Bag>();
        if (inv == null) return list;
        list.Add(new Bag { Inv = inv });
        if (!Ready()) return list;
        try {
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
                if (item == null) continue;
                // A null result means the item is not a backpack.
                object data = s_get.Invoke(s_data.Invoke(null, new object[] { item }), new object[] { "" });
                if (data == null) continue;
                // A container whose inventory is the player's own is skipped, so nothing is
                // counted twice.
                if (!(s_inventory.GetValue(data) is Inventory sub) || sub == inv) continue;
                list.Add(new Bag { Inv = sub, Container = data });
            }
        } catch (Exception ex) {
            // Reflection wraps what the invoked member throws, so the inner exception is the one
            // that says what went wrong.
            Exception shown = ex.InnerException ?? ex;
            // Warned once per session; a backpack that keeps failing does not flood the log.
            if (!s_warned) Plugin.Log.LogWarning($"[pack] a backpack could not be read ({shown.GetType().Name}: {shown.Message}): only the inventory is counted");
            s_warned = true;
            // All or nothing: backpacks read before the failure are dropped too, leaving only the
            // inventory at index 0.
            list.RemoveRange(1, list.Count - 1);
        }
        return list;
    }

    // Every item any bag holds as (bag, item), the inventory's first
    internal static IEnumerable<KeyValuePair<Bag, ItemDrop.ItemData>> Items(Inventory inv) {
        // Each bag's items are copied when that bag is reached, so a caller taking items while
        // enumerating does not break the loop.
        foreach (Bag b in Bags(inv)) foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(b.Inv.GetAllItems())) {
            if (item == null) continue;
            // Items a backpack would refuse to give up are not counted, so a count never promises
            // more than Remove can take.
            if (b.IsBackpack && !MayTake(b, item)) continue;
            yield return new KeyValuePair<Bag, ItemDrop.ItemData>(b, item);
        }
    }

    // The bag an item sits in, the inventory first
    internal static Bag Holder(Inventory inv, ItemDrop.ItemData item) {
        if (item == null) return null;
        foreach (Bag b in Bags(inv)) if (b.Inv.ContainsItem(item)) return b;
        return null;
    }

    // Whether a backpack lets the item be taken out (its own rules stay in force)
    static bool MayTake(Bag bag, ItemDrop.ItemData item) {
        // Without CanRemoveItem every item may be taken; a check that throws counts as a refusal.
        if (s_canRemove == null) return true;
        try { return (bool)s_canRemove.Invoke(bag.Container, new object[] { item }); }
        catch (Exception) { return false; }
    }

    // Takes units out of a bag. For a backpack the backpack is the one asked
    // and saved, so the player's file carries the change.
    internal static bool Remove(Bag bag, ItemDrop.ItemData item, int count) {
        if (bag == null || item == null || count < 1) return false;
        if (!bag.IsBackpack) {
            // A count at or above the stack takes the item whole; a smaller one splits it.
            if (count >= item.m_stack) bag.Inv.RemoveItem(item);
            else bag.Inv.RemoveItem(item, count);
            return true;
        }
        if (!MayTake(bag, item)) return false;
        // The finally saves the backpack however this ends: after a refusal, a partial take or an
        // exception.
        try {
            if (count >= item.m_stack) {
                // Only a whole-stack take asks the backpack first; a false answer leaves the item
                // in place.
                if (s_remove != null && !(bool)s_remove.Invoke(bag.Container, new object[] { item })) return false;
                bag.Inv.RemoveItem(item);
            } else bag.Inv.RemoveItem(item, count);
            return true;
        } finally { Save(bag); }
    }

    // Writes a backpack's contents down after a change made from outside it
    static void Save(Bag bag) {
        // A failed save is logged, not thrown, so the hand-over already made still counts.
        try { s_save.Invoke(bag.Container, null); }
        catch (Exception e) { Plugin.Log.LogError($"[pack] a backpack could not be saved after a hand-over: {e.Message}"); }
    }
}
