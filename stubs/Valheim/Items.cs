// Stand-in for the game's items, inventories, recipes and pieces: plain state with the game's rules
// for stacking, adding, counting and removing items by name and quality.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = gameObject;
    }
    private void OnDestroy() { s_instances.Remove(this); }

    /// <summary>Puts a copy of the item into the world at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = item.m_dropPrefab != null ? UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation) : new GameObject(item.m_shared.m_name, typeof(ItemDrop));
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16,
            Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public string m_dlc = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_armor;
            public float m_maxDurability = 100f;
            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public bool m_cheated;
        public int m_worldLevel;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
            => item.m_shared.m_description;
    }
}

public struct HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102,
        Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    private readonly int width;
    private readonly int height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; width = w; height = h; }

    public int GetWidth() => width;
    public int GetHeight() => height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.FirstOrDefault(i => Matches(i, name, quality, isPrefabName));
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);
    public void GetWornItems(List<ItemDrop.ItemData> worn) { worn.AddRange(m_inventory.Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability())); }
    public int GetEmptySlots() => width * height - m_inventory.Count;

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool isPrefabName)
        => (isPrefabName ? item.m_dropPrefab != null && item.m_dropPrefab.name == name : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => Matches(i, name, quality, false)).Sum(i => i.m_stack);

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Fills partial stacks of the same item first, then takes free slots; false, with
    /// nothing added, when it does not fit whole.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Stacks join only with the same name, quality and world level, as in the game.
        Func<ItemDrop.ItemData, bool> joins = i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel;
        int room = m_inventory.Where(i => i != item && joins(i))
            .Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        if (room < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData same in m_inventory.Where(joins).ToList())
        {
            int put = Math.Min(left, same.m_shared.m_maxStackSize - same.m_stack);
            same.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            part.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos) => AddItem(item, item.m_stack, pos.x, pos.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool reportChange = true)
    {
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
        }
        else
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return false;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        if (reportChange) Changed();
        return true;
    }

    /// <summary>Writes every item with its place, as the game saves an inventory into its ZDO.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(item.m_worldLevel);
        }
    }

    /// <summary>Replaces the items with the saved ones, each made again from its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int hash = pkg.ReadInt(), stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> data = new Dictionary<string, string>();
            for (int d = pkg.ReadInt(); d > 0; d--) data[pkg.ReadString()] = pkg.ReadString();
            AddItem(hash, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, data, pkg.ReadInt(), false);
        }
        Changed();
    }

    /// <summary>Puts a saved item back at its place; its stack is held to the item's stack size.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        ItemDrop.ItemData item = Made(ObjectDB.instance.GetItemPrefab(prefabHash), stack, quality, variant, crafterID, crafterName);
        if (item == null) return false;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_customData = customData;
        item.m_worldLevel = worldLevel;
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    /// <summary>Makes an item from its prefab, as the game does for crafting and spawning.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        ItemDrop.ItemData item = Made(ObjectDB.instance.GetItemPrefab(name), stack, quality, variant, crafterID, crafterName);
        return item != null && AddItem(item) ? GetItem(item.m_shared.m_name, quality) : null;
    }

    private static ItemDrop.ItemData Made(GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality, false)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
        Changed();
        fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void Changed() { m_onChanged?.Invoke(); }
    public void Changed(bool a, bool b) { Changed(); }
    /// <summary>
    /// Does nothing here, so nothing keeps a weight total; the game adds up the weights of the
    /// items the inventory holds.
    /// </summary>
    public void UpdateTotalWeight() { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(g => g.name.GetStableHashCode() == hash);
    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    /// <summary>
    /// In this stub, quality is ignored, need is always 0 and singleReqItem is always null, so only
    /// m_amount times craftMultiplier comes back; the game fills need and singleReqItem from the
    /// resources when m_requireOnlyOneIngredient is set.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public string m_dlc = "";
    public Sprite m_icon;
    public bool m_placedByPlayer = true;
    public CraftingStation m_craftingStation;
    public bool IsPlacedByPlayer() => m_placedByPlayer;
    public string FreeBuildKey() => "NoBuildCost";
    public Requirement[] m_resources = new Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public EffectList m_repairItemDoneEffects = new EffectList();
    /// <summary>
    /// Always true here, whatever the player or station; the game can refuse, for example when a
    /// station that needs a roof or a fire has none.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => true;
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    private void Awake() { m_allStations.Add(this); }
    private void OnDestroy() { m_allStations.Remove(this); }
    /// <summary>
    /// Always 1 in this stub; the game raises a station's level for each extension connected to it.
    /// </summary>
    public int GetLevel() => 1;
    public static bool HaveBuildStationInRange(string name, Vector3 point)
        => m_allStations.Any(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

public class EffectList
{
    /// <summary>
    /// Creates nothing and returns an empty array; the game instantiates the list's effect prefabs
    /// at the position and returns them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) => new GameObject[0];
}

public static class StringExtensionMethods
{
    /// <summary>The game's hash of a name, the same on every machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}
