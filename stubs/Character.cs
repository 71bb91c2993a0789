// Stand-in for the game's characters (not the real game code): Character, Humanoid, Player, BaseAI and
// MonsterAI with the members the plugin calls and plain behaviour: health, stamina and food, equipment
// slots, status effects, a flat ground at height 0. Members marked "driver" are not game API; the Host
// and the tests use them to stand in for input and for what the stand-in does not simulate.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, Monsters }

    private const float Gravity = 20f;
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public float m_health = 100f;
    public float m_speed = 4f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_jumpStaminaUsage = 10f;
    public float m_enemyAdrenalineMultiplier = 1f;
    public float m_swimDepth = 1.5f;
    public HitData.DamageModifiers m_damageModifiers;

    /// <summary>Driver: height of the water surface where the character is (none by default).</summary>
    public float m_liquidLevel = -10000f;
    /// <summary>Driver: states the stand-in has no animation or physics for.</summary>
    public bool m_attached, m_inDodge, m_knockedBack, m_staggering, m_flying, m_debugFly;
    /// <summary>Driver: the ship whose deck the character stands on (Ship.Board sets it).</summary>
    public Ship m_standingOnShip;

    protected float m_maxHealth = 100f;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Rigidbody m_body;
    protected SEMan m_seman;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    /// <summary>The highest point since the character left the ground (fall damage counts from it).</summary>
    protected float m_maxAirAltitude;
    protected bool m_groundContact = true;
    protected bool m_dead;

    protected virtual void Awake()
    {
        // A bare object gets the parts a character prefab carries.
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>() ?? gameObject.AddComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Driver: forgets the characters, pieces, local player and grapple of an ended world.</summary>
    public static void Clear()
    {
        s_characters.Clear();
        Piece.s_allPieces.Clear();
        Player.m_localPlayer = null;
        GrapplingPoint.m_localGrappler = null;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public bool IsOnGround() => m_groundContact;
    public bool IsAttached() => m_attached;
    public bool IsDead() => m_dead;
    public virtual bool IsEncumbered() => false;
    public bool InDodge() => m_inDodge;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsStaggering() => m_staggering;
    public virtual bool InAttack() => false;
    public bool InWater() => transform.position.y < m_liquidLevel;
    protected bool InLiquidSwimDepth() => m_liquidLevel - transform.position.y > m_swimDepth;
    public bool IsSwimming() => InLiquidSwimDepth();
    public bool IsFlying() => m_flying;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsBoss() => m_boss;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public Ship GetStandingOnShip() => m_standingOnShip;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    // Only players have stamina and eitr pools.
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float amount) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float amount) { }

    public void UseHealth(float amount)
    {
        if (amount > 0f) m_health = Math.Max(1f, m_health - amount);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (m_dead || hp <= 0f) return;
        m_health = Math.Min(m_health + hp, m_maxHealth);
    }

    /// <summary>Driver: the direction the character walks in (input or AI).</summary>
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    /// <summary>The walk speed with the effects' changes.</summary>
    public float GetSpeed()
    {
        float speed = m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        return speed;
    }

    /// <summary>A jump off the ground: needs footing and stamina, and is not possible in an attack
    /// unless forced.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!IsOnGround() || IsDead() || (!force && InAttack()) || IsEncumbered() || InDodge() || IsKnockedBack() || IsStaggering())
            return;
        if (!HaveStamina(m_jumpStaminaUsage)) return;
        Vector3 vel = m_body.linearVelocity;
        vel.y = m_jumpForce;
        vel += m_moveDir * m_jumpForceForward;
        m_seman.ApplyStatusEffectJumpMods(ref vel);
        ForceJump(vel, true);
        GetSkills()?.RaiseSkill(Skills.SkillType.Jump);
    }

    public void ForceJump(Vector3 velocity, bool useStamina = true)
    {
        if (useStamina) UseStamina(m_jumpStaminaUsage);
        m_body.linearVelocity = velocity;
        m_groundContact = false;
    }

    /// <summary>Moves by the walk direction and the body's vertical speed; gravity pulls while airborne.</summary>
    protected void UpdateMotion(float dt)
    {
        Vector3 vel = m_moveDir * GetSpeed();
        vel.y = m_body.linearVelocity.y;
        if (!m_groundContact && !InLiquidSwimDepth()) vel.y -= Gravity * dt;
        m_seman.ModifyWalkVelocity(ref vel);
        m_currentVel = vel;
        m_body.linearVelocity = vel;
        Vector3 pos = transform.position + vel * dt;
        if (pos.y < 0f && m_standingOnShip == null) pos.y = 0f;
        transform.position = pos;
    }

    /// <summary>Landing on the ground (height 0) or a deck; a fall of more than 4 m hurts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        bool ground = y <= 0.01f || m_standingOnShip != null;
        if (!ground)
        {
            m_groundContact = false;
            if (y > m_maxAirAltitude) m_maxAirAltitude = y;
            return;
        }
        if (!m_groundContact)
        {
            m_groundContact = true;
            Vector3 vel = m_body.linearVelocity;
            vel.y = 0f;
            m_body.linearVelocity = vel;
            float fall = m_maxAirAltitude - y;
            if (fall > 4f)
            {
                float baseDamage = Math.Min(100f, (fall - 4f) * 8f);
                float damage = baseDamage;
                m_seman.ModifyFallDamage(baseDamage, ref damage);
                if (damage > 0f)
                    Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = damage }, m_hitType = HitData.HitType.Fall });
            }
        }
        m_maxAirAltitude = y;
    }

    /// <summary>Takes a hit: blocking, damage modifiers and armor first, then the hit's status
    /// effect; at no health the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_dead) return;
        if (BlockHit(hit)) return;
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ApplyDamageMods(ref mods);
        hit.ApplyResistance(mods);
        ApplyArmor(hit);
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true);
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_health -= total;
        if (m_health > 0f) return;
        m_health = 0f;
        m_dead = true;
        OnDeath();
    }

    protected virtual bool BlockHit(HitData hit) => false;

    protected virtual void ApplyArmor(HitData hit) { }

    public virtual void OnDeath()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    /// <summary>Driver: the character holds its block up, so hits go through BlockAttack.</summary>
    public bool m_blocking;

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    /// <summary>Hand items put away (sheathed) while the hands are empty.</summary>
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    /// <summary>The equip effects of the worn items, as the item data holds them.</summary>
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;

    public override bool InAttack() => m_currentAttack != null;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);
    }

    /// <summary>The weapon a new attack uses: the right hand, else a bow in the left.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        return m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ? m_leftItem : null;
    }

    /// <summary>Puts the item in its slot, freeing the slots it needs; an item outside the inventory
    /// cannot be worn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || !m_inventory.ContainsItem(item) || InAttack()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                    UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, triggerEquipEffects);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, triggerEquipEffects);
                UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            default:
                return false;
        }
        if (item == m_rightItem) m_hiddenRightItem = null;
        if (item == m_leftItem) m_hiddenLeftItem = null;
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    /// <summary>Puts the hand items away: the hands are empty, the items are kept as hidden.</summary>
    public void HideHandItems()
    {
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        if (right == null && left == null) return;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
    }

    /// <summary>Takes the hidden hand items out again.</summary>
    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (left != null) EquipItem(left, false);
        if (right != null) EquipItem(right, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        SetupAnimationState();
        UpdateEquipmentStatusEffects();
    }

    /// <summary>Tells the visuals which items to draw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetRightItem(PrefabName(m_rightItem), m_rightItem != null ? m_rightItem.m_quality : 1);
            visEq.SetLeftItem(PrefabName(m_leftItem));
            visEq.SetRightBackItem(PrefabName(m_hiddenRightItem));
        }
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    /// <summary>The stance follows the right hand's item type (0 with empty hands).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupAnimationState()
    {
        if (m_zanim == null) return;
        int state = m_rightItem != null ? (int)m_rightItem.m_shared.m_itemType + 1 : 0;
        m_zanim.SetFloat(ZSyncAnimation.GetHash("statef"), state);
        m_zanim.SetInt(ZSyncAnimation.GetHash("statei"), state);
    }

    /// <summary>Keeps the worn items' equip effects on the character, and only those.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && item.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!wanted.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (StatusEffect se in wanted)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = wanted;
    }

    /// <summary>Wears an item in use down by the amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float amount)
    {
        if (item == null || !item.m_shared.m_useDurability) return;
        item.m_durability = Math.Max(0f, item.m_durability - amount);
    }

    /// <summary>Items that wear while held (such as torches) lose durability each second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt)
    {
        if (m_rightItem != null && m_rightItem.m_shared.m_durabilityDrain > 0f)
            DrainEquipedItemDurability(m_rightItem, m_rightItem.m_shared.m_durabilityDrain * dt);
        if (m_leftItem != null && m_leftItem.m_shared.m_durabilityDrain > 0f)
            DrainEquipedItemDurability(m_leftItem, m_leftItem.m_shared.m_durabilityDrain * dt);
    }

    protected override bool BlockHit(HitData hit) => m_blocking && BlockAttack(hit, hit.GetAttacker());

    /// <summary>Blocks with the shield (or the weapon): a hit within the block power is stopped, a
    /// stronger one loses that much; blocking wears the blocker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : m_rightItem;
        if (blocker == null) return false;
        float power = blocker.GetBaseBlockPower(blocker.m_quality);
        float total = hit.GetTotalDamage();
        DrainEquipedItemDurability(blocker, blocker.m_shared.m_useDurabilityDrain);
        GetSkills()?.RaiseSkill(Skills.SkillType.Blocking);
        if (total <= power) return true;
        hit.m_damage.Modify((total - power) / total);
        return false;
    }

    /// <summary>Driver (input): starts the current weapon's primary or secondary attack.</summary>
    public bool StartAttack(bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead()) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        m_currentAttack = template.Clone();
        try { return m_currentAttack.Start(this, weapon); }
        finally { m_currentAttack = null; }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Eaten food: it adds to the pools while its time lasts.</summary>
    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        /// <summary>Seconds left.</summary>
        public float m_time;
    }

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_maxPlaceDistance = 5f;
    public float m_staminaRegen = 6f;
    public float m_healthRegen = 1f;
    public float m_eitrRegen = 2f;
    public float m_runStaminaDrain = 10f;
    public EffectList m_pickupEffects = new EffectList();

    /// <summary>Driver (input): the player runs, which drains stamina.</summary>
    public bool m_running;
    /// <summary>Driver: what the player looks at (the stand-in casts no rays).</summary>
    public GameObject m_hovering;
    /// <summary>Driver: states the stand-in does not simulate.</summary>
    public bool m_teleporting, m_inInterior;

    protected long m_playerID;
    protected string m_playerName = "";
    protected float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_adrenaline;
    protected readonly List<Food> m_foods = new List<Food>();
    protected Skills m_skills;
    protected IDoodadController m_doodadController;
    protected Piece m_hoveringPiece;
    protected WearNTear m_hoveringWearNTear;
    protected string m_copiedPiece;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = new Skills(this);
        UpdateFood(0f, true);
        m_health = m_maxHealth;
        m_stamina = m_maxStamina;
        // The first player made in a world is the one this peer controls.
        if (m_localPlayer == null) SetLocalPlayer();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    /// <summary>Makes this the player of this peer, with the profile's id and name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) SetPlayerID(profile.GetPlayerID(), profile.GetName());
    }

    /// <summary>The player's identity, shared through its ZDO.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public override Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsTeleporting() => m_teleporting;
    public bool InInterior() => m_inInterior;
    public IDoodadController GetDoodadController() => m_doodadController;
    public void SetDoodadController(IDoodadController controller) => m_doodadController = controller;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetAdrenaline() => m_adrenaline;

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float amount) => m_stamina = Math.Max(0f, m_stamina - amount);
    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public override void UseEitr(float amount) => m_eitr = Math.Max(0f, m_eitr - amount);
    public void AddStamina(float v) => m_stamina = Math.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void AddEitr(float v) => m_eitr = Math.Clamp(m_eitr + v, 0f, m_maxEitr);

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool notifyOnce = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon, notifyOnce);
    }

    /// <summary>The plain per-frame work of a player: effects, food, regeneration, motion, ground
    /// contact, equipment wear and, for this peer's player, the build hover.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_dead) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateMotion(dt);
        UpdateGroundContact(dt);
        UpdateEquipment(dt);
        if (this == m_localPlayer) UpdatePlacement(true, dt);
        m_zanim.SetBool(ZSyncAnimation.GetHash("inWater"), InWater());
    }

    /// <summary>Regenerates the pools (running drains stamina instead).</summary>
    private void UpdateStats(float dt)
    {
        if (m_running && m_moveDir != Vector3.zero)
        {
            float drain = m_runStaminaDrain * dt;
            m_seman.ModifyRunStaminaDrain(m_runStaminaDrain * dt, ref drain, true);
            UseStamina(drain);
            GetSkills().RaiseSkill(Skills.SkillType.Run, dt);
        }
        else
        {
            float staminaMultiplier = 1f;
            m_seman.ModifyStaminaRegen(ref staminaMultiplier);
            AddStamina(m_staminaRegen * staminaMultiplier * dt);
        }
        float regenMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref regenMultiplier);
        Heal(m_healthRegen * regenMultiplier * dt, false);
        float eitrMultiplier = 1f;
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        AddEitr(m_eitrRegen * eitrMultiplier * dt);
    }

    /// <summary>Food burns down at the world's food rate; the pools' maximums follow the food.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateFood(float dt, bool forceUpdate)
    {
        if (!forceUpdate)
        {
            foreach (Food food in m_foods) food.m_time -= dt * Game.m_foodRate;
            m_foods.RemoveAll(food => food.m_time <= 0f);
        }
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        m_maxHealth = hp;
        m_maxStamina = stamina;
        m_maxEitr = eitr;
        m_health = Math.Min(m_health, m_maxHealth);
        m_stamina = Math.Min(m_stamina, m_maxStamina);
        m_eitr = Math.Min(m_eitr, m_maxEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_item.m_shared.m_food;
            stamina += food.m_item.m_shared.m_foodStamina;
            eitr += food.m_item.m_shared.m_foodEitr;
        }
    }

    /// <summary>Eats food (at most three kinds; the same kind again only refreshes it) and starts the
    /// item's consume effect, then takes one of the item from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
        {
            Food same = m_foods.Find(f => f.m_name == shared.m_name);
            if (same != null) same.m_time = shared.m_foodBurnTime;
            else if (m_foods.Count >= 3) return false;
            else m_foods.Add(new Food { m_name = shared.m_name, m_item = item, m_time = shared.m_foodBurnTime });
            UpdateFood(0f, true);
        }
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect, true);
        inventory?.RemoveItem(item, 1);
        return true;
    }

    /// <summary>The trinket's adrenaline capacity (0 without a trinket).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxAdrenaline() => m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;

    /// <summary>Fills the adrenaline bar; when full it empties and starts the trinket's full-bar effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdrenaline(float v)
    {
        float use = v;
        m_seman.ModifyAdrenaline(v, ref use);
        float max = GetMaxAdrenaline();
        if (max <= 0f) return;
        m_adrenaline = Math.Max(0f, m_adrenaline + use);
        if (m_adrenaline < max) return;
        m_adrenaline = 0f;
        StatusEffect full = m_trinketItem.m_shared.m_fullAdrenalineSE;
        if (full != null) m_seman.AddStatusEffect(full, true);
    }

    /// <summary>The armor change of wearing the item instead of what its slot holds (its own loss
    /// when it is the one worn); false for items that are not armor.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetArmorDifference(ItemDrop.ItemData item, out float difference)
    {
        difference = 0f;
        ItemDrop.ItemData slot;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: slot = m_helmetItem; break;
            case ItemDrop.ItemData.ItemType.Chest: slot = m_chestItem; break;
            case ItemDrop.ItemData.ItemType.Legs: slot = m_legItem; break;
            case ItemDrop.ItemData.ItemType.Shoulder: slot = m_shoulderItem; break;
            default: return false;
        }
        difference = slot == item ? -item.m_shared.m_armor : item.m_shared.m_armor - (slot != null ? slot.m_shared.m_armor : 0f);
        return true;
    }

    /// <summary>The armor of the worn items.</summary>
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null) armor += item.GetArmor();
        return armor;
    }

    protected override void ApplyArmor(HitData hit)
    {
        hit.ApplyArmor(GetBodyArmor());
        DamageArmorDurability(hit);
    }

    /// <summary>A hit wears each worn armor piece by a tenth of its damage (at least 1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArmorDurability(HitData hit)
    {
        float wear = Math.Max(1f, hit.GetTotalDamage() * 0.1f);
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null && item.m_shared.m_useDurability) item.m_durability = Math.Max(0f, item.m_durability - wear);
    }

    /// <summary>Dies: the ZDO says so and the inventory goes into a tombstone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        CreateTombStone();
    }

    /// <summary>The inventory goes into a grave; with the world key DeathKeepEquip the worn items
    /// stay with the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        bool keepEquip = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip);
        List<ItemDrop.ItemData> kept = keepEquip ? m_inventory.GetEquippedItems() : new List<ItemDrop.ItemData>();
        if (!keepEquip) UnequipAllItems();
        m_inventory.GetAllItems().RemoveAll(kept.Contains);
        var grave = new GameObject("Player_tombstone");
        grave.SetActive(false);
        grave.transform.position = transform.position;
        grave.AddComponent<ZNetView>().m_persistent = true;
        Container container = grave.AddComponent<Container>();
        container.m_name = "Надгробие";
        container.m_width = m_inventory.GetWidth();
        container.m_height = m_inventory.GetHeight();
        TombStone tombStone = grave.AddComponent<TombStone>();
        grave.SetActive(true);
        container.GetInventory().MoveAll(m_inventory);
        m_inventory.GetAllItems().AddRange(kept);
        tombStone.Setup(m_playerName, m_playerID);
    }

    /// <summary>With a build tool in the right hand, the piece in reach is the hovered one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdateWearNTearHover();
        if (!HasBuildTool())
        {
            m_hoveringPiece = null;
            return;
        }
        PieceRayTest(out _, out m_hoveringPiece);
    }

    public Piece GetHoveringPiece() => m_hoveringPiece;

    private bool HasBuildTool() => m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;

    /// <summary>With a build tool in the right hand, the building in reach is the one the hammer would repair.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWearNTearHover()
    {
        m_hoveringWearNTear = null;
        if (!HasBuildTool()) return;
        if (PieceRayTest(out _, out Piece piece)) m_hoveringWearNTear = piece.GetComponent<WearNTear>();
    }

    /// <summary>Driver (input): with the build tool, the piece in reach becomes the one to place next.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyPiece()
    {
        if (!HasBuildTool()) return false;
        if (!PieceRayTest(out _, out Piece piece)) return false;
        m_copiedPiece = Utils.GetPrefabName(piece.gameObject);
        return true;
    }

    /// <summary>The nearest piece within the place distance (the stand-in tests a sphere, not a ray).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool PieceRayTest(out Vector3 point, out Piece piece)
    {
        point = Vector3.zero;
        piece = null;
        float best = m_maxPlaceDistance;
        foreach (Piece p in Piece.s_allPieces)
        {
            float distance = Vector3.Distance(p.transform.position, transform.position);
            if (distance > best) continue;
            best = distance;
            piece = p;
            point = p.transform.position;
        }
        return piece != null;
    }

    /// <summary>Driver (input): removes the piece in reach with the build tool; it costs the tool's
    /// stamina and wears the tool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (!HasBuildTool()) return false;
        if (!PieceRayTest(out _, out Piece piece)) return false;
        float baseUse = m_rightItem.m_shared.m_attack != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
        float staminaUse = baseUse;
        m_seman.ModifyHomeItemStaminaUsage(baseUse, ref staminaUse);
        if (!HaveStamina(staminaUse)) return false;
        UseStamina(staminaUse);
        DrainEquipedItemDurability(m_rightItem, m_rightItem.m_shared.m_useDurabilityDrain);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(piece.gameObject);
        else Destroy(piece.gameObject);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public static bool IsEnemy(Character a, Character b)
    {
        return a != null && b != null && a != b && a.m_faction != b.m_faction;
    }
}

/// <summary>A monster's mind: it targets the nearest enemy in sight, but not one inside an area that
/// keeps monsters out, and it keeps away from such areas itself.</summary>
public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;

    protected Character m_targetCreature;

    private void Update() => UpdateAI(Time.deltaTime);

    public Character GetTargetCreature() => m_targetCreature;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAI(float dt)
    {
        m_targetCreature = null;
        if (m_character == null || m_character.IsDead()) return;
        if (EffectArea.IsPointCloseToNoMonsterArea(transform.position) != null) return;
        float best = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c) || c.IsDead()) continue;
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance > best || EffectArea.IsPointInsideNoMonsterArea(c.transform.position) != null) continue;
            best = distance;
            m_targetCreature = c;
        }
    }
}
