// Stand-in for the Backpacks mod (1.3.10): a carried backpack item holding its own Inventory (ItemContainer, kept in the item's custom data through ItemDataManager), filled with `backpack_give PREFAB N`.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using ItemDataManager;
using UnityEngine;

namespace ItemDataManager
{
    // Data a mod keeps on an item, saved into the item's m_customData under its type and key
    public abstract class ItemData
    {
        public ItemInfo Info { get; internal set; }
        public string Key { get; internal set; }
        public ItemDrop.ItemData Item => Info.Item;
        public string Value { get => Item.m_customData.TryGetValue(StoreKey, out string v) ? v : ""; set => Item.m_customData[StoreKey] = value; }
        internal string StoreKey => GetType().FullName + (Key.Length > 0 ? "#" + Key : "");
        public virtual void Load() { }
        public virtual void Save() { }
    }

    public sealed class ItemInfo
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> s_infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();
        private readonly Dictionary<string, ItemData> m_data = new Dictionary<string, ItemData>();
        public ItemDrop.ItemData Item { get; }

        private ItemInfo(ItemDrop.ItemData item) { Item = item; }
        internal static ItemInfo Of(ItemDrop.ItemData item) => s_infos.GetValue(item, i => new ItemInfo(i));

        // The item's data of this type and key: live, or read back from the custom data; null when it has none
        public T Get<T>(string key = "") where T : ItemData, new() {
            if (m_data.TryGetValue(typeof(T).FullName + "#" + key, out ItemData d)) return d as T;
            var t = new T { Info = this, Key = key };
            if (!Item.m_customData.ContainsKey(t.StoreKey)) return null;
            m_data[typeof(T).FullName + "#" + key] = t;
            t.Load();
            return t;
        }

        public T GetOrCreate<T>(string key = "") where T : ItemData, new() {
            T t = Get<T>(key);
            if (t != null) return t;
            t = new T { Info = this, Key = key };
            m_data[typeof(T).FullName + "#" + key] = t;
            t.Save();
            return t;
        }
    }

    public static class ItemExtensions
    {
        public static ItemInfo Data(this ItemDrop.ItemData item) => ItemInfo.Of(item);
    }
}

namespace Backpacks
{
    // A backpack's goods: its own inventory, written into the item as "prefab:stack:quality;..."
    public class ItemContainer : ItemDataManager.ItemData
    {
        public Inventory Inventory = new Inventory("Backpack", null, 4, 2);

        public bool CanRemoveItem(ItemDrop.ItemData item) => Inventory.ContainsItem(item);
        public bool RemoveItem(ItemDrop.ItemData item) => Inventory.RemoveItem(item);

        public override void Load() {
            foreach (string part in Value.Split(';')) {
                string[] f = part.Split(':');
                GameObject prefab = f.Length == 3 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(f[0]) : null;
                if (prefab == null || !int.TryParse(f[1], out int stack) || !int.TryParse(f[2], out int quality)) continue;
                ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                it.m_dropPrefab = prefab;
                it.m_stack = stack;
                it.m_quality = quality;
                Inventory.AddItem(it);
            }
        }

        public override void Save() {
            Value = string.Join(";", Inventory.GetAllItems().Where(i => i.m_dropPrefab != null).Select(i => i.m_dropPrefab.name + ":" + i.m_stack + ":" + i.m_quality));
            BackpacksPlugin.Log?.LogInfo("backpack saved: " + Describe());
        }

        public string Describe() {
            List<ItemDrop.ItemData> all = Inventory.GetAllItems();
            return all.Count == 0 ? "empty" : string.Join(", ", all.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack));
        }
    }

    [BepInPlugin("org.bepinex.plugins.backpacks", "Backpacks", "1.3.10")]
    public class BackpacksPlugin : BaseUnityPlugin
    {
        public const string BackpackPrefab = "Backpack";
        internal static ManualLogSource Log;

        private void Awake() {
            Log = Logger;
            AddBackpackPrefab();
            new Terminal.ConsoleCommand("backpack_give", "backpack_give PREFAB [N] - puts items into the backpack you carry (one is put into your pack if you carry none)", Give);
            new Terminal.ConsoleCommand("backpack_list", "backpack_list - what the backpacks you carry hold", List);
        }

        private static void AddBackpackPrefab() {
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(BackpackPrefab) != null) return;
            var holder = new GameObject("Backpacks items");
            holder.SetActive(false);
            holder.transform.SetParent(ObjectDB.instance.transform);
            var go = new GameObject(BackpackPrefab);
            go.transform.SetParent(holder.transform);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_backpack";
            drop.m_itemData.m_shared.m_maxStackSize = 1;
            drop.m_itemData.m_dropPrefab = go;
            ObjectDB.instance.m_items.Add(go);
            Localization.instance.AddWord("item_backpack", "Backpack");
        }

        private static IEnumerable<ItemDrop.ItemData> Carried(Inventory inv) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == BackpackPrefab).ToList();

        private static void Give(Terminal.ConsoleEventArgs args) {
            Player p = Player.m_localPlayer;
            if (p == null) { args.Context.AddString("no local player"); return; }
            int n = 1;
            if (args.Length < 2 || (args.Length > 2 && !int.TryParse(args[2], out n)) || n < 1) { args.Context.AddString("backpack_give PREFAB [N]"); return; }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
            if (prefab == null || args[1] == BackpackPrefab) { args.Context.AddString("backpack_give: no item " + args[1]); return; }
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData pack = Carried(inv).FirstOrDefault();
            if (pack == null) {
                GameObject bp = ObjectDB.instance.GetItemPrefab(BackpackPrefab);
                if (bp == null || !inv.AddItem(bp, 1)) { args.Context.AddString("backpack_give: no room in your pack for a backpack"); return; }
                pack = Carried(inv).First();
            }
            ItemContainer box = pack.Data().GetOrCreate<ItemContainer>();
            int stack = Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            int given = 0;
            while (given < n && box.Inventory.AddItem(prefab, Mathf.Min(stack, n - given))) given += Mathf.Min(stack, n - given);
            box.Save();
            args.Context.AddString("backpack_give: " + given + " of " + n + " " + args[1] + " into the backpack" + (given < n ? " (it is full)" : ""));
        }

        private static void List(Terminal.ConsoleEventArgs args) {
            Player p = Player.m_localPlayer;
            if (p == null) { args.Context.AddString("no local player"); return; }
            int k = 0;
            foreach (ItemDrop.ItemData pack in Carried(p.GetInventory())) {
                ItemContainer box = pack.Data().Get<ItemContainer>();
                args.Context.AddString("backpack " + (++k) + ": " + (box != null ? box.Describe() : "empty"));
            }
            if (k == 0) args.Context.AddString("you carry no backpack");
        }
    }
}
