// Stand-in for the game's attacks, projectiles, area effects and grappling points (not the real game
// code): the members the plugin calls, with plain behaviour. An attack fires at once when it starts
// (the stand-in has no animations); projectiles fly, fall and hit what they reach.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The settings of one attack of a weapon; a started attack is a copy of them.</summary>
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    public string m_attackAnimation = "";
    public AttackType m_attackType;
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public bool m_multiHit = true;
    public bool m_lowerDamagePerHit = true;
    public float m_lastChainDamageMultiplier = 2f;
    public bool m_resetChainIfHit;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public float m_attackStamina = 10f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackAdrenaline;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_hitTerrain = true;
    public bool m_loopingAttack;
    /// <summary>The weapon itself is thrown (it leaves the inventory).</summary>
    public bool m_consumeItem;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;
    /// <summary>Spread in degrees each way.</summary>
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 2f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;

    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;
    protected ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the attack's stamina, eitr and health, plays its animation, then fires it; false when a cost cannot be paid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        float eitr = GetAttackEitr(character, weapon);
        float health = GetAttackHealth();
        if (!character.HaveStamina(stamina) || !character.HaveEitr(eitr) || (health > 0f && character.GetHealth() <= health))
            return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        character.UseHealth(health);
        character.GetComponent<ZSyncAnimation>()?.SetTrigger(m_attackAnimation);
        switch (m_attackType)
        {
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.None: DoNonAttack(); break;
            default: DoMeleeAttack(); break;
        }
        return true;
    }

    // Each cost falls by a third at full skill.
    private float SkillFactor(Character character) => character.GetSkills()?.GetSkillFactor(m_weapon.m_shared.m_skillType) ?? 0f;

    public float GetAttackStamina() => m_attackStamina * (1f - 0.33f * SkillFactor(m_character));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon)
    {
        return m_attackEitr * (1f - 0.33f * (character.GetSkills()?.GetSkillFactor(weapon.m_shared.m_skillType) ?? 0f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackHealth() => m_attackHealth * (1f - 0.33f * SkillFactor(m_character));

    /// <summary>Takes one piece of the weapon's ammo from the inventory; true also for a weapon
    /// that needs none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        string type = m_weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type) || m_consumeItem) return true;
        Inventory inventory = m_character.GetInventory();
        ammoItem = inventory.GetAllItems().Find(item => item != m_weapon && item.m_shared.m_ammoType == type
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable));
        return ammoItem != null && inventory.RemoveItem(ammoItem, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        if (!UseAmmo(out m_ammoItem)) return;
        for (int i = 0; i < m_projectileBursts; i++) FireProjectileBurst();
        if (m_consumeItem)
        {
            m_character.UnequipItem(m_weapon, false);
            m_character.GetInventory().RemoveItem(m_weapon);
        }
        WearWeapon();
    }

    /// <summary>Fires the projectiles of one burst, each with its own random spread.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null) return;
        Transform t = m_character.transform;
        Vector3 forward = t.rotation * new Vector3(0f, 0f, 1f);
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Vector3.up) * forward;
            GameObject go = PrefabCopy.Instantiate(m_attackProjectile, t.position + Vector3.up * 1.5f, t.rotation);
            HitData hit = CreateHit();
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile != null) projectile.Setup(m_character, dir * m_projectileVel, hit, m_weapon);
            Aoe aoe = go.GetComponent<Aoe>();
            if (aoe != null) aoe.Setup(m_character, hit, m_weapon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        HitTargets(m_multiHit);
        WearWeapon();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        HitTargets(true);
        WearWeapon();
    }

    /// <summary>An attack that hits nothing (a buff or a tool swing): the weapon's start effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoNonAttack()
    {
        m_weapon.m_shared.m_startEffect?.Create(m_character.transform.position, m_character.transform.rotation);
        WearWeapon();
    }

    /// <summary>Hits the enemies within the attack's range (only the nearest without multi-hit).</summary>
    private void HitTargets(bool all)
    {
        var targets = new List<Character>();
        Vector3 center = m_character.transform.position;
        foreach (Character c in Character.GetAllCharacters())
            if (BaseAI.IsEnemy(m_character, c) && !c.IsDead() && Vector3.Distance(c.transform.position, center) <= m_attackRange + 0.5f)
                targets.Add(c);
        targets.Sort((a, b) => Vector3.Distance(a.transform.position, center).CompareTo(Vector3.Distance(b.transform.position, center)));
        if (!all && targets.Count > 1) targets.RemoveRange(1, targets.Count - 1);
        foreach (Character target in targets) target.Damage(CreateHit());
        if (targets.Count == 0) return;
        m_character.GetSkills()?.RaiseSkill(m_weapon.m_shared.m_skillType);
        if (m_attackAdrenaline > 0f && m_character is Player player) player.AddAdrenaline(m_attackAdrenaline);
    }

    /// <summary>The hit of this attack: the weapon's damage (and the ammo's) with the attacker's effects.</summary>
    private HitData CreateHit()
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_toolTier = m_weapon.m_shared.m_toolTier,
            m_skill = m_weapon.m_shared.m_skillType,
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_attacker = m_character,
            m_hitType = m_character is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        hit.m_damage.Modify(m_damageMultiplier);
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    private void WearWeapon()
    {
        if (m_weapon.m_shared.m_useDurability)
            m_weapon.m_durability = Math.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
    }
}

/// <summary>A flying shot: it falls slowly, hits the first character it reaches or the ground, and
/// then spawns its on-hit object and drops the item it carries.</summary>
public class Projectile : MonoBehaviour
{
    public GameObject m_spawnOnHit;
    /// <summary>The thrown item drops where the projectile hits.</summary>
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public float m_ttl = 4f;
    public float m_gravity = 5f;
    public float m_rayRadius = 0.3f;

    protected ZNetView m_nview;
    protected bool m_didHit;
    protected Character m_owner;
    protected Vector3 m_vel;
    protected HitData m_hitData;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData;
        m_spawnItem = m_respawnItemOnHit ? item : null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_ttl -= dt;
        if (m_didHit || m_ttl <= 0f)
        {
            if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
            else Destroy(gameObject);
            return;
        }
        m_vel.y -= m_gravity * dt;
        Vector3 pos = transform.position + m_vel * dt;
        transform.position = pos;
        foreach (Character c in Character.GetAllCharacters())
        {
            Vector3 feet = c.transform.position;
            if (c == m_owner || c.IsDead() || pos.y < feet.y || pos.y > feet.y + 2f || Utils.DistanceXZ(pos, feet) > 0.5f + m_rayRadius)
                continue;
            OnHit(c.gameObject, pos);
            return;
        }
        if (pos.y <= 0f) OnHit(null, pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnHit(GameObject hitObject, Vector3 hitPoint)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character target = hitObject != null ? hitObject.GetComponent<Character>() : null;
        if (target != null && m_hitData != null) target.Damage(m_hitData);
        SpawnOnHit(hitObject);
        if (m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 0, hitPoint, transform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject hitObject)
    {
        if (m_spawnOnHit == null) return;
        GameObject go = PrefabCopy.Instantiate(m_spawnOnHit, transform.position, transform.rotation);
        Aoe aoe = go.GetComponent<Aoe>();
        if (aoe != null) aoe.Setup(m_owner, m_hitData, m_spawnItem);
        GrapplingPoint point = go.GetComponent<GrapplingPoint>();
        if (point != null) point.Activate(m_owner);
    }
}

/// <summary>An area that hits the characters in its radius, once or at an interval while it lasts.
/// An area with damage of its own deals that; one without carries the attack's hit.</summary>
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public Skills.SkillType m_skill;
    /// <summary>It also reaches the owner's own side (players, without a duel).</summary>
    public bool m_ignorePVP;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    /// <summary>Seconds between hits; 0 hits once.</summary>
    public float m_hitInterval;

    protected Character m_owner;
    protected HitData m_hitData;
    protected int m_level = 1;
    private float m_hitTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, HitData hitData, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_level = item != null ? item.m_quality : 1;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_hitTimer -= dt;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval > 0f ? m_hitInterval : float.MaxValue;
            foreach (Character c in Character.GetAllCharacters().ToArray())
            {
                if (c == m_owner || c.IsDead() || Vector3.Distance(c.transform.position, transform.position) > m_radius) continue;
                if (m_owner != null && !m_ignorePVP && !BaseAI.IsEnemy(m_owner, c)) continue;
                c.Damage(CreateHit());
            }
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    private HitData CreateHit()
    {
        HitData.DamageTypes own = m_damage;
        own.Add(m_damagePerLevel, m_level - 1);
        bool useOwn = m_hitData == null || own.GetTotalDamage() > 0f;
        var hit = new HitData
        {
            m_damage = useOwn ? own : m_hitData.m_damage,
            m_skill = useOwn ? m_skill : m_hitData.m_skill,
            m_attacker = m_owner,
            m_hitType = m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
        };
        if (m_hitData == null) return hit;
        hit.m_toolTier = m_hitData.m_toolTier;
        hit.m_pushForce = m_hitData.m_pushForce;
        hit.m_statusEffectHash = m_hitData.m_statusEffectHash;
        return hit;
    }
}

/// <summary>The anchor of a grappling hook: the character hangs on it until the rope (its maximum
/// length) is overstretched.</summary>
public class GrapplingPoint : MonoBehaviour
{
    /// <summary>The point this peer's player hangs on, if any.</summary>
    public static GrapplingPoint m_localGrappler;

    public float m_maxLength = 20f;

    protected Character m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Activate(Character character)
    {
        m_character = character;
        if (character != null && character == Player.m_localPlayer) m_localGrappler = this;
    }

    private void Update()
    {
        if (m_character != null && Vector3.Distance(m_character.transform.position, transform.position) > m_maxLength)
            Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(m_localGrappler, this)) m_localGrappler = null;
    }
}

/// <summary>The stand-in's instantiate: an active copy of a prefab object named "name(Clone)", with
/// the prefab's components and their public settings (references are shared, as with assets).</summary>
internal static class PrefabCopy
{
    private static readonly MethodInfo AddComponent = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent));

    internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(prefab.name + "(Clone)");
        go.SetActive(false);
        go.transform.position = position;
        go.transform.rotation = rotation;
        foreach (Component source in prefab.m_components)
        {
            if (source is Transform) continue;
            object copy = AddComponent.MakeGenericMethod(source.GetType()).Invoke(go, null);
            for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.GetValue(source));
        }
        go.SetActive(true);
        return go;
    }
}
