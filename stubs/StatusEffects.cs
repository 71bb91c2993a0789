// Stand-in for the game's status effects, skills and hits (not the real game code): the members the
// plugin calls, with plain behaviour. SEMan keeps the effects of a character; its Modify* hooks leave
// the values as they are (no effect of the stand-in changes them), so only the plugin's patches do,
// except the two fall hooks, which apply each SE_Stats' fall speed cap and fall damage modifier.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The status effects on one character.</summary>
public class SEMan
{
    protected Character m_character;
    protected ZNetView m_nview;
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    /// <summary>Adds a copy of the asset; an effect already on the character is kept, and restarted
    /// when <paramref name="resetTime"/> is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        if (statusEffect == null) return null;
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>Adds the effect of that name from ObjectDB (a hit's status effect).</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect asset = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return AddStatusEffect(asset, resetTime, itemLevel, skillLevel);
    }

    public void RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return;
        m_statusEffects.Remove(se);
        se.Stop();
    }

    /// <summary>Runs the effects for a frame and removes the ones whose time is up (the character's
    /// Update calls it).</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, bool minZero = true) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamageMods(ref HitData.DamageModifiers mods) { }

    /// <summary>Each SE_Stats' modifier (negative for less) is applied to the base damage; the result
    /// is clamped at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats) damage += baseDamage * stats.m_fallDamageModifier;
        if (damage < 0f) damage = 0f;
    }

    /// <summary>Each SE_Stats with a maximum fall speed above zero caps the falling speed at it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se is SE_Stats stats && stats.m_maxMaxFallSpeed > 0f && vel.y < -stats.m_maxMaxFallSpeed)
                vel.y = -stats.m_maxMaxFallSpeed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAdrenaline(float baseValue, ref float use) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

/// <summary>An effect asset (ObjectDB, item data) or the running copy of one on a character; the
/// asset's object name is the effect's identity.</summary>
public class StatusEffect : UnityEngine.Object
{
    public string m_name = "";
    public string m_category = "";
    /// <summary>Lifetime in seconds; 0 lasts until removed.</summary>
    public float m_ttl;
    public float m_repeatInterval;
    public Sprite m_cooldownIcon;

    protected Character m_character;
    /// <summary>Seconds since the effect started.</summary>
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public float GetDuration() => m_time;

    public void ResetTime() => m_time = 0f;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual void Stop() { }

    /// <summary>A new object with the same settings and name (running copies never share state
    /// with their asset).</summary>
    public StatusEffect Clone()
    {
        var copy = (StatusEffect)Activator.CreateInstance(GetType(), true);
        for (Type t = GetType(); t != typeof(UnityEngine.Object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                f.SetValue(copy, f.GetValue(this));
        copy.name = name;
        return copy;
    }
}

/// <summary>An effect that changes the character's pools: amounts paid at the start, and health,
/// stamina and eitr given over a duration.</summary>
public class SE_Stats : StatusEffect
{
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_healthUpFront, m_staminaUpFront, m_eitrUpFront;
    public float m_healthOverTime, m_staminaOverTime, m_eitrOverTime;
    public float m_healthOverTimeDuration, m_staminaOverTimeDuration, m_eitrOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthRegenMultiplier = 1f, m_staminaRegenMultiplier = 1f, m_eitrRegenMultiplier = 1f;

    /// <summary>Health given at each interval tick.</summary>
    protected float m_healthOverTimeTickHP;
    private float m_healthOverTimeTimer;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime != 0f && m_healthOverTimeDuration > 0f && m_healthOverTimeInterval > 0f)
            m_healthOverTimeTickHP = m_healthOverTime / Math.Max(1f, m_healthOverTimeDuration / m_healthOverTimeInterval);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront, true);
        if (character is Player player)
        {
            if (m_staminaUpFront > 0f) player.AddStamina(m_staminaUpFront);
            if (m_eitrUpFront > 0f) player.AddEitr(m_eitrUpFront);
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        if (m_healthOverTimeTickHP != 0f && m_time <= m_healthOverTimeDuration)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer >= m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer -= m_healthOverTimeInterval;
                m_character.Heal(m_healthOverTimeTickHP, true);
            }
        }
        if (m_character is Player player)
        {
            if (m_staminaOverTime != 0f && m_time <= m_staminaOverTimeDuration)
                player.AddStamina(m_staminaOverTime / m_staminaOverTimeDuration * dt);
            if (m_eitrOverTime != 0f && m_time <= m_eitrOverTimeDuration)
                player.AddEitr(m_eitrOverTime / m_eitrOverTimeDuration * dt);
        }
    }
}

/// <summary>A player's skill levels (0–100), raised by use.</summary>
public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110,
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        /// <summary>Experience gathered towards the next level.</summary>
        public float m_accumulator;
    }

    protected Player m_player;
    protected readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skills(Player player) => m_player = player;

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
            m_skillData[skillType] = skill = new Skill { m_type = skillType };
        return skill;
    }

    /// <summary>The level with the effects' changes.</summary>
    public float GetSkillLevel(SkillType skillType)
    {
        float level = GetSkill(skillType).m_level;
        m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Math.Max(0f, GetSkillLevel(skillType)) / 100f;

    /// <summary>Adds experience; each level needs a little more than the one before.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        float multiplier = 1f;
        m_player.GetSEMan().ModifyRaiseSkill(skillType, ref multiplier);
        Skill skill = GetSkill(skillType);
        skill.m_accumulator += factor * multiplier;
        for (float need = 1f + skill.m_level * 0.5f; skill.m_level < 100f && skill.m_accumulator >= need; need = 1f + skill.m_level * 0.5f)
        {
            skill.m_accumulator -= need;
            skill.m_level++;
        }
    }
}

/// <summary>One hit: its damage by type and what it carries along.</summary>
public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Fall, AshlandsOcean }

    /// <summary>How a character takes one type of damage (numbers as Core/Resist expects them).</summary>
    public enum DamageModifier
    {
        Normal = 0, Resistant = 1, Weak = 2, Immune = 3, Ignore = 4, VeryResistant = 5, VeryWeak = 6,
        SlightlyResistant = 7, SlightlyWeak = 8,
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, float multiplier = 1f)
        {
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public Skills.SkillType m_skill;
    public float m_pushForce;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    /// <summary>Scales each damage type by the character's modifier for it.</summary>
    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= Factor(mods.m_blunt);
        m_damage.m_slash *= Factor(mods.m_slash);
        m_damage.m_pierce *= Factor(mods.m_pierce);
        m_damage.m_fire *= Factor(mods.m_fire);
        m_damage.m_frost *= Factor(mods.m_frost);
        m_damage.m_lightning *= Factor(mods.m_lightning);
        m_damage.m_poison *= Factor(mods.m_poison);
        m_damage.m_spirit *= Factor(mods.m_spirit);
    }

    /// <summary>Armor takes off a share of the damage: 100 armor halves it.</summary>
    public void ApplyArmor(float armor)
    {
        if (armor > 0f) m_damage.Modify(100f / (100f + armor));
    }

    private static float Factor(DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.Immune: return 0f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            default: return 1f;
        }
    }
}
