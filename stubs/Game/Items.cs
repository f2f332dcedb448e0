// Stand-in for Valheim's items: ItemDrop (+ItemData, SharedData), Inventory (a grid of stacking slots) and ObjectDB's item prefabs.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        /// <summary>
        /// Always the first icon, or null when there are none. The game picks the icon by the
        /// item's variant.
        /// </summary>
        public Sprite GetIcon() { return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }

        // A copy sharing the SharedData, as the game's Clone
        public ItemData Clone() {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background sprite are dropped here, while the game's Inventory keeps both.
    /// Nothing here tracks grid positions either: only the count of slots is used.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    // Room left in the partial stacks of an item (by its $name); one world level here, so it is not compared
    public int FindFreeStackSpace(string name, float worldLevel) {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == name && i.m_stack < i.m_shared.m_maxStackSize) n += i.m_shared.m_maxStackSize - i.m_stack;
        return n;
    }

    // Whether the whole stack fits: partial stacks of the same name and quality first, then empty slots
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {
        if (stack <= 0) stack = item.m_stack;
        int free = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize)
                free += i.m_shared.m_maxStackSize - i.m_stack;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        return free + GetEmptySlots() * max >= stack;
    }

    // Up to one stack of a prefab's item, as the game's AddItem(prefab, amount)
    public bool AddItem(GameObject prefab, int amount) {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount < 1) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item);
    }

    // Fills partial stacks, then takes new slots; nothing changes when it does not fit whole
    public bool AddItem(ItemDrop.ItemData item) {
        if (item == null || !CanAddItem(item)) return false;
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory) {
            if (left == 0) break;
            if (i.m_shared.m_name != item.m_shared.m_name || i.m_quality != item.m_quality || i.m_stack >= max) continue;
            int n = Mathf.Min(left, max - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0) {
            ItemDrop.ItemData s = item.Clone();
            s.m_stack = Mathf.Min(left, max);
            m_inventory.Add(s);
            left -= s.m_stack;
        }
        return true;
    }

    /// <summary>
    /// Neither removal here runs any changed callback, whereas the game's Inventory signals its
    /// change listeners after adding or removing items.
    /// </summary>
    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }

    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    // The item prefabs: prefab name, $token, English name, stack size
    internal static readonly (string prefab, string token, string english, int stack)[] Items = {
        ("Coins", "item_coins", "Coins", 999), ("Wood", "item_wood", "Wood", 50), ("Stone", "item_stone", "Stone", 50),
        ("Flint", "item_flint", "Flint", 30), ("Resin", "item_resin", "Resin", 50), ("LeatherScraps", "item_leatherscraps", "Leather scraps", 50),
        ("DeerHide", "item_deerhide", "Deer hide", 50), ("Feathers", "item_feathers", "Feathers", 50), ("RawMeat", "item_boar_meat", "Boar meat", 20),
        ("DeerMeat", "item_deer_meat", "Deer meat", 20), ("CookedMeat", "item_boar_meat_cooked", "Cooked boar meat", 20), ("Honey", "item_honey", "Honey", 50),
        ("Raspberry", "item_raspberries", "Raspberries", 50), ("Blueberries", "item_blueberries", "Blueberries", 50), ("Mushroom", "item_mushroomcommon", "Mushroom", 50),
        ("Carrot", "item_carrot", "Carrot", 50), ("Turnip", "item_turnip", "Turnip", 50), ("CopperOre", "item_copperore", "Copper ore", 30),
        ("TinOre", "item_tinore", "Tin ore", 30), ("Copper", "item_copper", "Copper", 30), ("Tin", "item_tin", "Tin", 30),
        ("Bronze", "item_bronze", "Bronze", 30), ("Iron", "item_iron", "Iron", 30), ("Silver", "item_silver", "Silver", 30),
        ("Coal", "item_coal", "Coal", 50), ("Bread", "item_bread", "Bread", 10), ("QueensJam", "item_queensjam", "Queens jam", 10),
        ("ArrowWood", "item_arrow_wood", "Wood arrow", 100), ("ArrowFlint", "item_arrow_flint", "Flinthead arrow", 100), ("ArrowBronze", "item_arrow_bronze", "Bronzehead arrow", 100),
        ("KnifeFlint", "item_knife_flint", "Flint knife", 1), ("AxeStone", "item_axe_stone", "Stone axe", 1), ("AxeBronze", "item_axe_bronze", "Bronze axe", 1),
        ("PickaxeAntler", "item_pickaxe_antler", "Antler pickaxe", 1), ("Club", "item_club", "Club", 1), ("SpearFlint", "item_spear_flint", "Flint spear", 1),
        ("Bow", "item_bow", "Crude bow", 1), ("ShieldWood", "item_shield_wood", "Wood shield", 1), ("ArmorLeatherChest", "item_chest_leather", "Leather tunic", 1),
        ("ArmorLeatherLegs", "item_legs_leather", "Leather pants", 1), ("HelmetLeather", "item_helmet_leather", "Leather helmet", 1), ("Torch", "item_torch", "Torch", 1),
        ("Hammer", "item_hammer", "Hammer", 1), ("Hoe", "item_hoe", "Hoe", 1), ("Cultivator", "item_cultivator", "Cultivator", 1),
        ("FishingRod", "item_fishingrod", "Fishing rod", 1), ("FishingBait", "item_fishingbait", "Fishing bait", 100), ("Barley", "item_barley", "Barley", 50),
        ("Flax", "item_flax", "Flax", 50), ("BarleyFlour", "item_barleyflour", "Barley flour", 20), ("LinenThread", "item_linenthread", "Linen thread", 50),
        ("Tar", "item_tar", "Tar", 50), ("Bloodbag", "item_bloodbag", "Bloodbag", 50), ("TrollHide", "item_trollhide", "Troll hide", 50),
        ("NeckTail", "item_necktail", "Neck tail", 20), ("Dandelion", "item_dandelion", "Dandelion", 50), ("Thistle", "item_thistle", "Thistle", 50),
        ("SurtlingCore", "item_surtlingcore", "Surtling core", 50), ("Ooze", "item_ooze", "Ooze", 50), ("Entrails", "item_entrails", "Entrails", 50),
        ("BoneFragments", "item_bonefragments", "Bone fragments", 50), ("Chitin", "item_chitin", "Chitin", 50), ("Obsidian", "item_obsidian", "Obsidian", 50),
        ("Crystal", "item_crystal", "Crystal", 50), ("WolfPelt", "item_wolfpelt", "Wolf pelt", 50), ("Needle", "item_needle", "Needle", 50),
        ("FineWood", "item_finewood", "Fine wood", 50), ("RoundLog", "item_roundlog", "Core wood", 50), ("ElderBark", "item_elderbark", "Ancient bark", 50),
        ("AncientSeed", "item_ancientseed", "Ancient seed", 50), ("Amber", "item_amber", "Amber", 20), ("AmberPearl", "item_amberpearl", "Amber pearl", 20),
        ("Ruby", "item_ruby", "Ruby", 20), ("SilverNecklace", "item_silver_necklace", "Silver necklace", 20),
    };

    private void Awake() {
        instance = this;
        if (m_items.Count > 0) return;
        // The prefabs sit under an inactive holder, as assets: they never wake or show up in the world
        var holder = new GameObject("ObjectDB items");
        holder.SetActive(false);
        holder.transform.SetParent(transform);
        // Each prefab gets only a name token, a stack size and its drop prefab. The game's item
        // prefabs come from its assets with full item data, icons and models.
        foreach (var (prefab, token, _, stack) in Items) {
            var go = new GameObject(prefab);
            go.transform.SetParent(holder.transform);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$" + token;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_dropPrefab = go;
            m_items.Add(go);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) {
        foreach (GameObject go in m_items) if (go != null && go.name == name) return go;
        return null;
    }
}
