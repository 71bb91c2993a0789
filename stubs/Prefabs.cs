// Stand-in for the game's prefab registries (not the real game code): ZNetScene and ObjectDB hold
// the prefabs of the table below, one for each prefab name the plugin looks up and the items,
// pieces and ships a reward catalog builds on, with plausible stats. Prefabs are inactive objects;
// Prefabs.Instantiate (driver) builds a live copy in the world.
using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using SkillType = Skills.SkillType;
using AttackType = Attack.AttackType;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        // The prefab list here is built fresh by Prefabs.CreateAll. The game's ZNetScene registers
        // the prefab lists assigned to it in the scene.
        m_prefabs = Prefabs.CreateAll();
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>An object whose ZDO was destroyed leaves the scene.</summary>
    private void Update()
    {
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Key.IsValid()) continue;
            m_instances.Remove(pair.Key);
            if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>Removes a world object: its ZDO (when this peer owns it) and the object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsOwner()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        // m_items is filled here from the ZNetScene prefabs that carry an ItemDrop, or from a new
        // CreateAll when there is no ZNetScene. The game's ObjectDB registers the item list
        // assigned to it in the scene.
        instance = this;
        m_StatusEffects = Prefabs.StatusEffects;
        foreach (GameObject prefab in ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : Prefabs.CreateAll())
        {
            if (prefab.GetComponent<ItemDrop>() == null) continue;
            m_items.Add(prefab);
            m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

/// <summary>The prefab table: a builder per prefab name.</summary>
public static class Prefabs
{
    private static readonly List<KeyValuePair<string, Action<GameObject>>> s_table = new List<KeyValuePair<string, Action<GameObject>>>();
    private static Dictionary<string, GameObject> s_built = new Dictionary<string, GameObject>();

    /// <summary>The status effects of the last CreateAll, the assets items and ObjectDB refer to.</summary>
    public static List<StatusEffect> StatusEffects { get; private set; } = new List<StatusEffect>();

    /// <summary>A fresh set of inactive prefabs (and status effects), in table order.</summary>
    public static List<GameObject> CreateAll()
    {
        StatusEffects = CreateStatusEffects();
        s_built = new Dictionary<string, GameObject>();
        var all = new List<GameObject>();
        foreach (var entry in s_table)
        {
            var go = new GameObject(entry.Key);
            go.SetActive(false);
            s_built[entry.Key] = go;
            entry.Value(go);
            all.Add(go);
        }
        return all;
    }

    /// <summary>Driver: a live copy of a prefab at a position (named "name(Clone)"); its ZNetView
    /// makes the ZDO when it wakes up.</summary>
    public static GameObject Instantiate(string name, Vector3 position)
    {
        var entry = s_table.Find(e => e.Key == name);
        if (entry.Value == null) throw new ArgumentException("No prefab " + name);
        var go = new GameObject(name + "(Clone)");
        go.SetActive(false);
        go.transform.position = position;
        entry.Value(go);
        go.SetActive(true);
        return go;
    }

    private static GameObject Prefab(string name) => s_built.TryGetValue(name, out GameObject prefab) ? prefab : null;
    private static StatusEffect Effect(string name) => StatusEffects.Find(se => se.name == name);

    private static List<StatusEffect> CreateStatusEffects()
    {
        var list = new List<StatusEffect>();
        foreach (string name in new[]
        {
            "Wishbone", "Demister", "WindRun", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth",
            "GP_Queen", "GP_Fader", "Potion_poisonresist", "Potion_barleywine", "Potion_swimmer", "Potion_LightFoot",
            "Potion_tamer", "Potion_BugRepellent", "BeltStrength", "TrinketBlackDamageHealth", "TrinketBlackStamina",
            "TrinketBronzeHealth", "TrinketBronzeStamina", "TrinketCarapaceEitr", "TrinketChitinSwim",
            "TrinketFlametalEitr", "TrinketFlametalStaminaHealth", "TrinketIronHealth", "TrinketIronStamina",
            "TrinketScaleStaminaDamage", "TrinketSilverDamage", "TrinketSilverResist",
        })
            list.Add(new SE_Stats { name = name, m_name = "$se_" + name.ToLowerInvariant(), m_ttl = name.StartsWith("GP_") ? 300f : name.StartsWith("Trinket") ? 20f : 0f });
        list.Add(new SE_Stats { name = "SlowFall", m_name = "$se_slowfall", m_maxMaxFallSpeed = 5f, m_fallDamageModifier = -1f });
        list.Add(new SE_Stats { name = "Potion_frostresist", m_name = "$se_frostres", m_ttl = 600f });
        list.Add(new SE_Stats { name = "Potion_health_minor", m_name = "$se_healthpotion", m_category = "healthpotion", m_cooldownIcon = new Sprite(), m_ttl = 120f, m_healthOverTime = 50f, m_healthOverTimeDuration = 10f });
        list.Add(new SE_Stats { name = "Potion_stamina_minor", m_name = "$se_staminapotion", m_ttl = 120f, m_staminaUpFront = 80f });
        list.Add(new SE_Stats { name = "SE_Dvergr_heal", m_name = "$se_dvergr_heal", m_ttl = 10f, m_healthOverTime = 60f, m_healthOverTimeDuration = 10f, m_healthOverTimeInterval = 1f });
        return list;
    }

    private static void Add(string name, Action<GameObject> build) => s_table.Add(new KeyValuePair<string, Action<GameObject>>(name, build));

    // maxQuality 0: 4 for single items, 1 for stacks.
    private static void Item(string name, ItemType type, SkillType skill, Action<ItemDrop.ItemData.SharedData> stats, int stack = 1, int maxQuality = 0)
    {
        Add(name, go =>
        {
            go.AddComponent<ZNetView>();
            var shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_skillType = skill,
                m_maxStackSize = stack, m_maxQuality = maxQuality > 0 ? maxQuality : stack > 1 ? 1 : 4, m_useDurability = stack == 1 && type != ItemType.Trophy,
                m_variants = 1, m_icons = new[] { new Sprite() },
            };
            stats?.Invoke(shared);
            go.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData
            {
                m_shared = shared, m_dropPrefab = Prefab(name) ?? go, m_durability = shared.m_maxDurability,
            };
        });
    }

    private static Attack Melee(string animation, AttackType type = AttackType.Horizontal) =>
        new Attack { m_attackType = type, m_attackAnimation = animation, m_attackChainLevels = 3 };

    private static Attack Shoot(string projectile, bool looping = false, float eitr = 0f, float health = 0f) => new Attack
    {
        m_attackType = AttackType.Projectile, m_attackAnimation = "bow_fire", m_attackProjectile = Later(projectile),
        m_loopingAttack = looping, m_attackStamina = 0f, m_attackEitr = eitr, m_attackHealth = health,
    };

    // Attacks are made when the table is written, before any prefab is built: a placeholder named
    // after the projectile is swapped for the built prefab when the weapon is built.
    private static GameObject Later(string name) => new GameObject(name);
    private static void Resolve(Attack attack)
    {
        if (attack?.m_attackProjectile != null && Prefab(attack.m_attackProjectile.name) is GameObject built) attack.m_attackProjectile = built;
    }

    private static HitData.DamageTypes Slash(float v) => new HitData.DamageTypes { m_slash = v };
    private static HitData.DamageTypes Pierce(float v) => new HitData.DamageTypes { m_pierce = v };
    private static HitData.DamageTypes Blunt(float v) => new HitData.DamageTypes { m_blunt = v };

    private static void Weapon(string name, ItemType type, SkillType skill, HitData.DamageTypes damage, Attack attack, Attack secondary = null, string startEffect = null)
    {
        Item(name, type, skill, s =>
        {
            s.m_damages = damage;
            s.m_damagesPerLevel = damage;
            s.m_damagesPerLevel.Modify(0.15f);
            s.m_blockPower = 10f;
            s.m_blockPowerPerLevel = 1f;
            s.m_deflectionForce = 20f;
            Resolve(attack);
            Resolve(secondary);
            s.m_attack = attack;
            s.m_secondaryAttack = secondary ?? new Attack();
            if (type == ItemType.Bow) s.m_ammoType = skill == SkillType.Crossbows ? "$ammo_bolts" : "$ammo_arrows";
            if (startEffect != null) s.m_startEffect = new EffectList { m_effectPrefabs = new[] { Prefab(startEffect) } };
        });
    }

    private static void Armor(string name, ItemType type, float armor, string effect = null)
    {
        Item(name, type, SkillType.None, s =>
        {
            s.m_armor = armor;
            s.m_armorPerLevel = Math.Max(1f, armor / 4f);
            s.m_maxDurability = 1000f;
            s.m_durabilityPerLevel = 200f;
            if (effect != null) s.m_equipStatusEffect = Effect(effect);
        });
    }

    private static void Projectile(string name, bool respawnItem = false, string spawnOnHit = null, bool spawnAbility = false)
    {
        Add(name, go =>
        {
            go.AddComponent<ZNetView>();
            var projectile = go.AddComponent<Projectile>();
            projectile.m_respawnItemOnHit = respawnItem;
            if (spawnOnHit != null) projectile.m_spawnOnHit = Prefab(spawnOnHit);
            if (spawnAbility) go.AddComponent<SpawnAbility>();
        });
    }

    private static void Area(string name, float radius)
    {
        Add(name, go =>
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<Aoe>().m_radius = radius;
        });
    }

    private static void Chest(string name, int width, int height, Container.PrivacySetting privacy, bool piece = true, bool grave = false)
    {
        Add(name, go =>
        {
            go.AddComponent<ZNetView>().m_persistent = true;
            if (piece) go.AddComponent<Piece>().m_name = "$piece_" + name;
            if (piece) go.AddComponent<WearNTear>();
            var container = go.AddComponent<Container>();
            container.m_width = width;
            container.m_height = height;
            container.m_privacy = privacy;
            if (grave) go.AddComponent<TombStone>();
        });
    }

    private static void Boat(string name, float health, float sail, float row, bool storage)
    {
        Add(name, go =>
        {
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<WearNTear>().m_health = health;
            var ship = go.AddComponent<Ship>();
            ship.m_sailForceFactor = sail;
            ship.m_backwardForce = row;
            if (storage)
            {
                var container = go.AddComponent<Container>();
                container.m_width = 4;
                container.m_height = 2;
            }
            var effects = new GameObject("ashdamage_effects");
            effects.transform.SetParent(go.transform, false);
            effects.SetActive(false);
            ship.m_ashdamageEffects = effects;
            var controls = new GameObject("controls");
            controls.transform.SetParent(go.transform, false);
            controls.AddComponent<ShipControlls>();
        });
    }

    static Prefabs()
    {
        // Projectiles, areas and effects first: weapons refer to them.
        Projectile("bow_projectile");
        Projectile("arbalest_projectile");
        Projectile("staff_fireball_projectile");
        Projectile("staff_iceshard_projectile");
        Projectile("staff_skeleton_projectile", spawnAbility: true);
        Projectile("spear_projectile_bronze", respawnItem: true);
        Projectile("spear_projectile_elderbark", respawnItem: true);
        Area("DvergerStaffFire_fire_aoe", 2f);
        Area("DvergerStaffFire_clusterbomb_aoe", 3f);
        Projectile("DvergerStaffIce_projectile");
        Area("DvergerStaffNova_aoe", 5f);
        Area("DvergerStaffSupport_aoe", 8f);
        Area("DvergerStaffHeal_aoe", 8f);
        Projectile("DvergerStaffFire_fireball_projectile", spawnOnHit: "DvergerStaffFire_fire_aoe");
        Projectile("DvergerStaffFire_clusterbomb_projectile", spawnOnHit: "DvergerStaffFire_clusterbomb_aoe");
        Add("fx_DvergerMage_Nova_ring", go => { });
        Add("grapple_point", go =>
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<GrapplingPoint>();
        });
        Projectile("grapple_projectile", spawnOnHit: "grapple_point");

        Weapon("SwordBronze", ItemType.OneHandedWeapon, SkillType.Swords, Slash(35f), Melee("swing_longsword"));
        Weapon("SwordIron", ItemType.OneHandedWeapon, SkillType.Swords, Slash(55f), Melee("swing_longsword"));
        Weapon("SwordSilver", ItemType.OneHandedWeapon, SkillType.Swords, new HitData.DamageTypes { m_slash = 75f, m_spirit = 25f }, Melee("swing_longsword"));
        Weapon("SwordBlackmetal", ItemType.OneHandedWeapon, SkillType.Swords, Slash(95f), Melee("swing_longsword"));
        Weapon("SwordMistwalker", ItemType.OneHandedWeapon, SkillType.Swords, new HitData.DamageTypes { m_slash = 110f, m_frost = 20f }, Melee("swing_longsword"));
        Weapon("THSwordKrom", ItemType.TwoHandedWeapon, SkillType.Swords, Slash(120f), Melee("greatsword"));
        Weapon("AxeBronze", ItemType.OneHandedWeapon, SkillType.Axes, Slash(40f), Melee("swing_axe"));
        Weapon("AxeIron", ItemType.OneHandedWeapon, SkillType.Axes, Slash(60f), Melee("swing_axe"));
        Weapon("AxeBlackMetal", ItemType.OneHandedWeapon, SkillType.Axes, Slash(90f), Melee("swing_axe"));
        Weapon("AxeBerzerkr", ItemType.TwoHandedWeapon, SkillType.Axes, Slash(110f), Melee("dualaxes"));
        Weapon("SledgeIron", ItemType.TwoHandedWeapon, SkillType.Clubs, Blunt(70f), Melee("swing_sledge", AttackType.Area));
        Weapon("SledgeDemolisher", ItemType.TwoHandedWeapon, SkillType.Clubs, Blunt(110f), Melee("swing_sledge", AttackType.Area));
        Weapon("MaceIron", ItemType.OneHandedWeapon, SkillType.Clubs, Blunt(55f), Melee("swing_axe"));
        Weapon("SpearBronze", ItemType.OneHandedWeapon, SkillType.Spears, Pierce(40f), Melee("spear_poke", AttackType.Vertical),
            new Attack { m_attackType = AttackType.Projectile, m_attackAnimation = "spear_throw", m_consumeItem = true, m_attackProjectile = Later("spear_projectile_bronze") });
        Weapon("SpearElderbark", ItemType.OneHandedWeapon, SkillType.Spears, Pierce(65f), Melee("spear_poke", AttackType.Vertical),
            new Attack { m_attackType = AttackType.Projectile, m_attackAnimation = "spear_throw", m_consumeItem = true, m_attackProjectile = Later("spear_projectile_elderbark") });
        Weapon("KnifeCopper", ItemType.OneHandedWeapon, SkillType.Knives, Slash(25f), Melee("knife_stab"));
        Weapon("Bow", ItemType.Bow, SkillType.Bows, Pierce(22f), Shoot("bow_projectile"));
        Weapon("BowFineWood", ItemType.Bow, SkillType.Bows, Pierce(32f), Shoot("bow_projectile"));
        Weapon("BowHuntsman", ItemType.Bow, SkillType.Bows, Pierce(42f), Shoot("bow_projectile"));
        Weapon("BowDraugrFang", ItemType.Bow, SkillType.Bows, new HitData.DamageTypes { m_pierce = 47f, m_poison = 15f }, Shoot("bow_projectile"));
        Weapon("CrossbowArbalest", ItemType.Bow, SkillType.Crossbows, Pierce(120f), Shoot("arbalest_projectile"));
        Weapon("StaffFireball", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, new HitData.DamageTypes { m_fire = 70f, m_blunt = 30f }, Shoot("staff_fireball_projectile", eitr: 20f));
        Weapon("StaffIceShards", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, new HitData.DamageTypes { m_frost = 12f, m_pierce = 6f }, Shoot("staff_iceshard_projectile", true));
        Weapon("StaffSkeleton", ItemType.TwoHandedWeapon, SkillType.BloodMagic, default, Shoot("staff_skeleton_projectile", health: 20f));
        Weapon("DvergerStaffNova", ItemType.TwoHandedWeapon, SkillType.ElementalMagic, new HitData.DamageTypes { m_frost = 40f }, Shoot("DvergerStaffIce_projectile"),
            startEffect: "fx_DvergerMage_Nova_ring");
        Weapon("PickaxeIron", ItemType.TwoHandedWeapon, SkillType.Pickaxes, new HitData.DamageTypes { m_pierce = 20f }, Melee("swing_pickaxe"));
        Weapon("GrapplingHook", ItemType.OneHandedWeapon, SkillType.None, default, Shoot("grapple_projectile"));
        Item("Hammer", ItemType.Tool, SkillType.None, s => { s.m_attack = new Attack { m_attackStamina = 5f }; }, maxQuality: 1);

        Item("ShieldWood", ItemType.Shield, SkillType.Blocking, s => { s.m_blockPower = 10f; s.m_blockPowerPerLevel = 5f; s.m_deflectionForce = 20f; s.m_deflectionForcePerLevel = 5f; });
        Item("ShieldBanded", ItemType.Shield, SkillType.Blocking, s => { s.m_blockPower = 46f; s.m_blockPowerPerLevel = 5f; s.m_deflectionForce = 40f; s.m_deflectionForcePerLevel = 5f; });
        Item("ShieldSerpentscale", ItemType.Shield, SkillType.Blocking, s => { s.m_blockPower = 60f; s.m_blockPowerPerLevel = 6f; s.m_deflectionForce = 50f; s.m_deflectionForcePerLevel = 5f; });

        Armor("HelmetBronze", ItemType.Helmet, 4f);
        Armor("HelmetIron", ItemType.Helmet, 14f);
        Armor("HelmetDrake", ItemType.Helmet, 20f);
        Armor("HelmetPadded", ItemType.Helmet, 26f);
        Armor("ArmorBronzeChest", ItemType.Chest, 8f);
        Armor("ArmorIronChest", ItemType.Chest, 14f);
        Armor("ArmorWolfChest", ItemType.Chest, 20f);
        Armor("ArmorPaddedCuirass", ItemType.Chest, 26f);
        Armor("ArmorBronzeLegs", ItemType.Legs, 8f);
        Armor("ArmorIronLegs", ItemType.Legs, 14f);
        Armor("ArmorWolfLegs", ItemType.Legs, 20f);
        Armor("ArmorPaddedGreaves", ItemType.Legs, 26f);
        Armor("CapeDeerHide", ItemType.Shoulder, 1f);
        Armor("CapeTrollHide", ItemType.Shoulder, 1f);
        Armor("CapeLinen", ItemType.Shoulder, 1f, "WindRun");
        Armor("CapeFeather", ItemType.Shoulder, 1f, "SlowFall");
        Armor("Wishbone", ItemType.Utility, 0f, "Wishbone");
        Armor("Demister", ItemType.Utility, 0f, "Demister");
        Armor("BeltStrength", ItemType.Utility, 0f, "BeltStrength");
        foreach (string trinket in new[] { "TrinketBronzeHealth", "TrinketIronStamina", "TrinketSilverDamage", "TrinketBlackDamageHealth" })
            Item(trinket, ItemType.Trinket, SkillType.None, s => { s.m_maxAdrenaline = 30f; s.m_fullAdrenalineSE = Effect(trinket); }, maxQuality: 1);

        Item("ArrowWood", ItemType.Ammo, SkillType.Bows, s => { s.m_ammoType = "$ammo_arrows"; s.m_damages = Pierce(22f); }, 100);
        Item("ArrowFire", ItemType.Ammo, SkillType.Bows, s => { s.m_ammoType = "$ammo_arrows"; s.m_damages = new HitData.DamageTypes { m_pierce = 11f, m_fire = 22f }; }, 100);
        Item("BoltBone", ItemType.Ammo, SkillType.Crossbows, s => { s.m_ammoType = "$ammo_bolts"; s.m_damages = Pierce(32f); }, 100);
        foreach (string trophy in new[] { "TrophySeekerBrute", "TrophySeeker", "TrophyDeer", "TrophyBoar" })
            Item(trophy, ItemType.Trophy, SkillType.None, null, 20, 3);
        Item("MeadHealthMinor", ItemType.Consumable, SkillType.None, s => s.m_consumeStatusEffect = Effect("Potion_health_minor"), 10);
        Item("MeadStaminaMinor", ItemType.Consumable, SkillType.None, s => s.m_consumeStatusEffect = Effect("Potion_stamina_minor"), 10);
        Item("MeadFrostResist", ItemType.Consumable, SkillType.None, s => s.m_consumeStatusEffect = Effect("Potion_frostresist"), 10);
        Item("CookedMeat", ItemType.Consumable, SkillType.None, s => { s.m_food = 30f; s.m_foodStamina = 10f; s.m_foodBurnTime = 1200f; }, 20);
        foreach (string material in new[] { "Wood", "Stone", "Resin", "Bronze", "Iron", "Silver", "LeatherScraps", "DeerHide" })
            Item(material, ItemType.Material, SkillType.None, null, 50);
        Item("Coins", ItemType.Material, SkillType.None, null, 999);

        Add("demister_ball", go =>
        {
            go.AddComponent<ZNetView>();
            var effects = new GameObject("effects");
            effects.transform.SetParent(go.transform, false);
            effects.AddComponent<Demister>();
            var field = effects.AddComponent<ParticleSystemForceField>();
            field.startRange = 0f;
            field.endRange = 6f;
            field.gravity = -0.2f;
            field.drag = 2f;
        });
        Add("piece_shieldgenerator", go =>
        {
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<Piece>().m_name = "$piece_shieldgenerator";
            go.AddComponent<WearNTear>().m_health = 1000f;
            var dome = new GameObject("ShieldDome");
            dome.transform.SetParent(go.transform, false);
            go.AddComponent<ShieldGenerator>().m_shieldDome = dome;
        });
        Chest("piece_chest_wood", 5, 2, Container.PrivacySetting.Public);
        Chest("piece_chest", 6, 4, Container.PrivacySetting.Public);
        Chest("piece_chest_private", 3, 2, Container.PrivacySetting.Private);
        Chest("Player_tombstone", 8, 4, Container.PrivacySetting.Public, false, true);
        Add("Cart", go =>
        {
            go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<Vagon>();
            go.AddComponent<Container>().m_width = 6;
        });
        Boat("Raft", 300f, 0.03f, 0.4f, false);
        Boat("Karve", 500f, 0.05f, 0.5f, true);
        Boat("VikingShip", 1000f, 0.08f, 0.5f, true);
        Boat("VikingShip_Ashlands", 2000f, 0.09f, 0.6f, true);
        Add("Player", go =>
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<Player>();
        });
    }
}
