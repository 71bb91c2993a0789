// Stand-in for the game's items, inventories and crafting (not the real game code): the members the
// plugin calls, with plain behaviour. Items keep their stats in shared data and compute armor,
// durability, damage and block from it by quality; inventories really stack, place, find and remove;
// containers keep their inventory in their ZDO as the item blob that Core/ItemBlob reads. Members
// marked "driver" are not game API; the Host and the tests use them to stand in for the UI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>Drops a copy of the item into the world (amount 0 or less keeps its stack).</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject((item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + "(Clone)");
        go.SetActive(false);
        go.transform.position = position;
        go.transform.rotation = rotation;
        go.AddComponent<ZNetView>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        go.SetActive(true);
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview.IsValid()) SaveToZDO(drop.m_itemData, nview.GetZDO(), -1);
        return drop;
    }

    /// <summary>Writes the item into the ZDO as the blob version byte and the item's blob
    /// (<paramref name="version"/> -1: the current version).</summary>
    public static void SaveToZDO(ItemData item, ZDO zdo, int version)
    {
        if (version < 0) version = ItemData.BlobVersion;
        var pkg = new ZPackage();
        pkg.Write((byte)version);
        ItemData.Save(pkg, item, version);
        zdo.Set(ZDOVars.s_itemData, pkg.GetArray());
    }

    public class ItemData
    {
        /// <summary>The newest item blob version this stand-in writes.</summary>
        public const int BlobVersion = 109;

        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder,
            Utility, Trinket, Ammo, Trophy, Tool,
        }

        /// <summary>The stats every item of one kind shares.</summary>
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            /// <summary>Wear of one use (attack, block); m_durabilityDrain wears per second while held.</summary>
            public float m_useDurabilityDrain = 1f;
            public float m_durabilityDrain;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public short m_toolTier;
            public float m_attackForce;
            public Skills.SkillType m_skillType;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_fullAdrenalineSE;
            public float m_maxAdrenaline;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public EffectList m_startEffect = new EffectList();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.Bow: case ItemType.Shield:
                case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder:
                case ItemType.Utility: case ItemType.Trinket: case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor() => GetArmor(m_quality, Game.m_worldLevel);

        /// <summary>Armor by quality (world levels add nothing in the stand-in).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, Game.m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Math.Max(0, quality - 1));
            return damage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + Math.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;

        public string GetTooltip(int stackOverride = -1) => Tooltip(this, m_quality, stackOverride >= 0 ? stackOverride : m_stack);

        /// <summary>The tooltip text of the item at a quality (the crafting panel previews upgrades).</summary>
        internal static string Tooltip(ItemData item, int quality, int stack)
        {
            SharedData s = item.m_shared;
            CultureInfo c = CultureInfo.InvariantCulture;
            var text = new StringBuilder();
            if (stack > 1) text.Append("\nКоличество: ").Append(stack);
            if (s.m_maxQuality > 1) text.Append("\nКачество: ").Append(quality);
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(quality);
                float durability = quality == item.m_quality ? item.m_durability : max;
                text.Append("\nПрочность: ").Append(durability.ToString("0", c)).Append('/').Append(max.ToString("0", c));
            }
            float damage = item.GetDamage(quality, Game.m_worldLevel).GetTotalDamage();
            if (damage > 0f) text.Append("\nУрон: ").Append(damage.ToString("0.#", c));
            float armor = item.GetArmor(quality, Game.m_worldLevel);
            if (armor > 0f) text.Append("\nБроня: ").Append(armor.ToString("0.#", c));
            float block = item.GetBaseBlockPower(quality);
            if (block > 0f) text.Append("\nБлок: ").Append(block.ToString("0.#", c));
            text.Append("\nВес: ").Append(item.GetWeight().ToString("0.#", c));
            return text.ToString().TrimStart('\n');
        }

        /// <summary>Writes the item's blob: prefab hash, grid cell and quality, a flag byte, the flagged
        /// fields, and from version 109 the cheat byte (the layout Core/ItemBlob reads).</summary>
        public static void Save(ZPackage pkg, ItemData item, int version)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0);
            pkg.Write((byte)item.m_gridPos.x);
            pkg.Write((byte)item.m_gridPos.y);
            pkg.Write((byte)item.m_quality);
            bool crafter = item.m_crafterID != 0L || !string.IsNullOrEmpty(item.m_crafterName);
            int flags = (item.m_equipped ? 1 : 0) | (item.m_pickedUp ? 2 : 0) | (item.m_variant != 0 ? 4 : 0)
                | (item.m_stack != 1 ? 8 : 0) | 16 | (crafter ? 32 : 0) | (item.m_worldLevel != 0 ? 64 : 0)
                | (item.m_customData.Count > 0 ? 128 : 0);
            pkg.Write((byte)flags);
            if ((flags & 4) != 0) pkg.Write((ushort)item.m_variant);
            if ((flags & 8) != 0) pkg.Write((ushort)item.m_stack);
            pkg.Write(item.m_durability);
            if (crafter)
            {
                pkg.Write(item.m_crafterID);
                pkg.Write(item.m_crafterName ?? "");
            }
            if ((flags & 64) != 0) pkg.Write(item.m_worldLevel);
            int count = item.m_customData.Count;
            if (count > 0)
            {
                // One byte below 128 pairs; else two, the high bit marking the first.
                if (count < 0x80) pkg.Write((byte)count);
                else
                {
                    pkg.Write((byte)(0x80 | (count >> 8)));
                    pkg.Write((byte)count);
                }
                foreach (KeyValuePair<string, string> pair in item.m_customData)
                {
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value ?? "");
                }
            }
            if (version >= 109) pkg.Write((byte)(item.m_cheated ? 1 : 0));
        }

        /// <summary>Reads one item blob into <paramref name="into"/> (all but its shared data) and
        /// returns the item's prefab hash.</summary>
        public static int Load(ZPackage pkg, ItemData into, Version.Item version)
        {
            int prefab = pkg.ReadInt();
            int x = pkg.ReadByte();
            into.m_gridPos = new Vector2i(x, pkg.ReadByte());
            into.m_quality = pkg.ReadByte();
            int flags = pkg.ReadByte();
            into.m_equipped = (flags & 1) != 0;
            into.m_pickedUp = (flags & 2) != 0;
            into.m_variant = (flags & 4) != 0 ? pkg.ReadUShort() : 0;
            into.m_stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
            into.m_durability = (flags & 16) != 0 ? pkg.ReadSingle() : 0f;
            into.m_crafterID = (flags & 32) != 0 ? pkg.ReadLong() : 0L;
            into.m_crafterName = (flags & 32) != 0 ? pkg.ReadString() : "";
            into.m_worldLevel = (flags & 64) != 0 ? pkg.ReadInt() : 0;
            into.m_customData = new Dictionary<string, string>();
            if ((flags & 128) != 0)
            {
                int count = pkg.ReadByte();
                if ((count & 0x80) != 0) count = ((count & 0x7F) << 8) | pkg.ReadByte();
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    into.m_customData[key] = pkg.ReadString();
                }
            }
            into.m_cheated = (int)version >= 109 && pkg.ReadByte() != 0;
            return prefab;
        }
    }
}

/// <summary>Effects (sounds, particles) made at a place: here plain objects named after the prefabs.</summary>
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = new GameObject(m_effectPrefabs[i].name + "(Clone)");
            made[i].transform.position = basePos;
            made[i].transform.rotation = baseRot;
        }
        return made;
    }
}

/// <summary>A grid of items: stacks of one kind fill up to their stack size, other items take a free cell.</summary>
public class Inventory
{
    protected string m_name;
    protected int m_width;
    protected int m_height;
    protected List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Told of each change (a container saves itself).</summary>
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(item => item.m_equipped).ToList();
    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);

    public int CountItems(string name) => m_inventory.Where(item => item.m_shared.m_name == name).Sum(item => item.m_stack);

    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool CanStack(ItemDrop.ItemData onto, ItemDrop.ItemData item)
    {
        return onto != item && onto.m_shared.m_name == item.m_shared.m_name && onto.m_quality == item.m_quality
            && onto.m_worldLevel == item.m_worldLevel && onto.m_stack < onto.m_shared.m_maxStackSize;
    }

    /// <summary>Tops up stacks of the same item, then puts the rest in the first free cell; false
    /// (nothing changed) when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        List<ItemDrop.ItemData> stacks = m_inventory.Where(other => CanStack(other, item)).ToList();
        int room = stacks.Sum(other => other.m_shared.m_maxStackSize - other.m_stack);
        if (room < item.m_stack && !HaveEmptySlot()) return false;
        foreach (ItemDrop.ItemData other in stacks)
        {
            int move = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack == 0) break;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    /// <summary>Puts the item in that cell, or onto the same item's stack there.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!CanStack(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed(false, false);
        return true;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool cheated)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, cheated, false);
    }

    /// <summary>A new item of the ObjectDB prefab, at full durability, put at the cell (any cell
    /// when it is -1) or, unless <paramref name="noStack"/>, onto its stacks; null when it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool cheated, bool noStack)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = Math.Min(quality, item.m_shared.m_maxQuality);
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = Game.m_worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_cheated = cheated;
        item.m_customData = new Dictionary<string, string>();
        bool added = position.x >= 0 ? AddItem(item, position) : noStack ? AddItem(item, FindEmptySlot()) : AddItem(item);
        return added ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(false, false);
        return true;
    }

    /// <summary>Takes an amount off the item's stack; the whole stack goes when it is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(false, false);
        return true;
    }

    /// <summary>Takes an amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            amount -= take;
            item.m_stack -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed(false, false);
    }

    /// <summary>Moves every item of the other inventory here (into its own cell when that is free).</summary>
    public void MoveAll(Inventory from)
    {
        foreach (ItemDrop.ItemData item in from.m_inventory.ToList())
        {
            if (!AddItem(item, item.m_gridPos) && !AddItem(item)) continue;
            from.m_inventory.Remove(item);
        }
        from.Changed(false, false);
    }

    /// <summary>After a change the owner is told, unless the inventory was just loaded from the
    /// owner's data or the change is a quiet one.</summary>
    protected void Changed(bool fromLoad, bool quiet)
    {
        if (!fromLoad && !quiet) m_onChanged?.Invoke();
    }

    /// <summary>The inventory blob: version, item count and each item's blob.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(ItemDrop.ItemData.BlobVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) ItemDrop.ItemData.Save(pkg, item, ItemDrop.ItemData.BlobVersion);
    }

    /// <summary>Replaces the items with the blob's; items whose prefab is unknown are left out.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var item = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, item, (Version.Item)version);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            item.m_shared = drop.m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
        Changed(true, false);
    }
}

/// <summary>How to make an item: the result, how many, and the materials.</summary>
public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>How many items one craft makes: the recipe's amount for a new item, one for an upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetAmount(int quality, int craftMultiplier = 1) => (quality > 1 ? 1 : m_amount) * craftMultiplier;
}

/// <summary>A building piece.</summary>
public class Piece : MonoBehaviour
{
    /// <summary>A material of a recipe or piece: an amount for a new item and one for each upgrade.</summary>
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    internal static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";

    private void Awake() => s_allPieces.Add(this);

    private void OnDestroy() => s_allPieces.Remove(this);
}

/// <summary>The role type of InventoryGui.m_selectedRecipe: the recipe picked in the crafting list
/// and the item it upgrades (null for a new item).</summary>
public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData)
    {
        Recipe = recipe;
        ItemData = itemData;
    }

    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
}

/// <summary>The inventory and crafting window of this peer's player.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    /// <summary>What the recipe panel shows for the selected recipe (for the Host and tests).</summary>
    public string m_recipeText = "";

    protected RecipeDataPair m_selectedRecipe;
    protected Recipe m_craftRecipe;
    protected ItemDrop.ItemData m_craftUpgradeItem;
    protected bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_visible && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Driver (UI): opens and closes the window.</summary>
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    /// <summary>Driver (UI): picks a recipe in the list, with the item to upgrade or null.</summary>
    public void SelectRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_selectedRecipe = new RecipeDataPair(recipe, upgradeItem);
        if (Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, 0f);
    }

    /// <summary>Shows the selected recipe's result, at the upgrade's quality for an upgrade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null || recipe.m_item == null)
        {
            m_recipeText = "";
            return;
        }
        ItemDrop.ItemData upgrade = m_selectedRecipe.ItemData;
        m_recipeText = ItemDrop.ItemData.Tooltip(recipe.m_item.m_itemData, upgrade != null ? upgrade.m_quality + 1 : 1, recipe.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanRepair(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
    }

    /// <summary>Driver (UI): repairs the first worn item of the player's inventory to its maximum.</summary>
    public bool OnRepairPressed()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = player != null ? player.GetInventory().GetAllItems().Find(CanRepair) : null;
        if (item == null) return false;
        item.m_durability = item.GetMaxDurability();
        return true;
    }

    /// <summary>Crafts the selected recipe (at once; the stand-in has no craft time).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        DoCrafting(player);
    }

    /// <summary>Takes the materials and puts the new item in the inventory; an upgrade replaces the
    /// upgraded item in its cell.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
        if (recipe == null || recipe.m_item == null || player == null) return;
        Inventory inventory = player.GetInventory();
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        if (quality > recipe.m_item.m_itemData.m_shared.m_maxQuality || (upgrade != null && !inventory.ContainsItem(upgrade))) return;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        var cell = new Vector2i(-1, -1);
        int variant = 0;
        if (upgrade != null)
        {
            cell = upgrade.m_gridPos;
            variant = upgrade.m_variant;
            player.UnequipItem(upgrade, false);
            inventory.RemoveItem(upgrade);
        }
        inventory.AddItem(recipe.m_item.gameObject.name, recipe.GetAmount(quality, 1), quality, variant,
            player.GetPlayerID(), player.GetPlayerName(), cell, false, false, false);
    }
}

/// <summary>The grid of an inventory in the window.</summary>
public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_tooltipAnchor;

    /// <summary>Fills the tooltip of the hovered item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1), m_tooltipAnchor, Vector2.zero);
    }
}

/// <summary>A tooltip box: it keeps the topic and text it was given.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor, Vector2 offset)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
    }
}

/// <summary>A chest: its inventory lives in its ZDO (the owner writes it; a blob written by someone
/// else is loaded).</summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Сундук";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;

    protected Inventory m_inventory;
    protected ZNetView m_nview;
    /// <summary>The items blob last written or read (another peer's write replaces it).</summary>
    private byte[] m_loadedData;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height) { m_onChanged = Save };
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_RequestOpen", RPC_RequestOpen);
        Load();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !ReferenceEquals(m_nview.GetZDO().GetByteArray(ZDOVars.s_items), m_loadedData)) Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Writes the inventory into the ZDO when this peer owns it.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loadedData = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loadedData);
    }

    private void Load()
    {
        m_loadedData = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (m_loadedData != null) m_inventory.Load(new ZPackage(m_loadedData));
    }

    /// <summary>Someone asks to open the chest (args: the asking player's id): the owner hands the
    /// ZDO over unless the chest is in use or private to another player.</summary>
    private void RPC_RequestOpen(long sender, ZPackage pkg)
    {
        long playerID = pkg.ReadLong();
        ZDO zdo = m_nview.GetZDO();
        if (!m_nview.IsOwner() || zdo.GetInt(ZDOVars.s_inUse, 0) != 0) return;
        if (m_privacy == PrivacySetting.Private && zdo.GetLong(ZDOVars.s_creator, 0L) != playerID) return;
        zdo.SetOwner(sender);
    }
}

/// <summary>The grave a dead player's items go into; its ZDO names the owner.</summary>
public class TombStone : MonoBehaviour
{
    public string m_ownerName = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }
}
