using System.Runtime.CompilerServices;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// A reward weapon with a spell fires the spell's projectile prefab instead of its own;
    /// Firestorm fires three projectiles with a wider spread.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    internal static class DvergrSpellBurstPatch
    {
        /// <summary>Spell of the burst in flight — read by Projectile.Setup/Aoe.Setup.</summary>
        internal static DvergrSpell Active;

        /// <summary>
        /// Reset first so a burst from a non-spell weapon never inherits an earlier spell.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            Active = DvergrSpell.None;
            if (!RewardState.IsLocal(___m_character) || !RewardState.TryGetReward(___m_weapon, out var reward))
                return;

            if (reward.Spell == DvergrSpell.None || ZNetScene.instance == null)
                return;

            var prefab = ZNetScene.instance.GetPrefab(DvergrSpells.Prefab(reward.Spell));
            if (prefab == null)
                return; // without the prefab stay vanilla

            // Only this Attack instance is changed.
            __instance.m_attackProjectile = prefab;
            if (reward.Spell == DvergrSpell.Firestorm)
            {
                // 3 projectiles, at least 12 degrees of spread
                __instance.m_projectiles = DvergrSpells.FirestormProjectiles;
                // Max keeps an already wider spread instead of narrowing it.
                __instance.m_projectileAccuracy = Mathf.Max(__instance.m_projectileAccuracy, DvergrSpells.FirestormSpread);
                __instance.m_projectileAccuracyMin = Mathf.Max(__instance.m_projectileAccuracyMin, DvergrSpells.FirestormSpread);
            }

            Active = reward.Spell;
        }

        /// <summary>
        /// Runs even when the burst throws, so Projectile.Setup and Aoe.Setup of later attacks see
        /// no spell.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            Active = DvergrSpell.None; // never leak past the burst
            return __exception;
        }
    }

    /// <summary>
    /// Icebolt turns the whole hit into frost; fire spells turn the projectile's share into fire
    /// and remember the ground fire for the projectile's spawn on hit.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class DvergrSpellProjectilePatch
    {
        private static void Prefix(Projectile __instance, Character owner, HitData hitData)
        {
            var spell = DvergrSpellBurstPatch.Active;
            if (spell == DvergrSpell.None || hitData == null || !RewardState.IsLocal(owner))
                return;

            // All damage types are summed, so the spell keeps the weapon's total but changes its
            // type.
            var total = DvergrSpellDamage.Total(hitData.m_damage);
            if (spell == DvergrSpell.Icebolt)
            {
                hitData.m_damage = new HitData.DamageTypes { m_frost = total };
                return;
            }

            if (DvergrSpells.IsFire(spell))
            {
                hitData.m_damage = new HitData.DamageTypes { m_fire = total * DvergrSpells.ProjectileShare(spell) };
                // Ground fire comes from the full total, not the projectile's share.
                DvergrGroundFire.Remember(__instance, DvergrSpells.GroundFire(spell, total), hitData.m_skill);
            }
        }
    }

    /// <summary>Hands the ground fire remembered for the projectile to the Aoe set up during its spawn on hit.</summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
    internal static class DvergrSpellSpawnOnHitPatch
    {
        private static void Prefix(Projectile __instance)
        {
            // Set before the original spawns the Aoe, since Aoe.Setup reads it during the spawn.
            DvergrGroundFire.Pending = DvergrGroundFire.Get(__instance);
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            DvergrGroundFire.Pending = null; // never leak past the spawn
            return __exception;
        }
    }

    internal static class DvergrGroundFire
    {
        internal static Fire Pending;

        /// <summary>
        /// Weak keys let a destroyed projectile drop its entry without explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<Projectile, Fire> Table = new ConditionalWeakTable<Projectile, Fire>();

        internal sealed class Fire
        {
            public float PerSecond;
            public Skills.SkillType Skill;
        }

        public static void Remember(Projectile projectile, float perSecond, Skills.SkillType skill)
        {
            // Replaces any earlier entry; zero or negative ground fire leaves none.
            Table.Remove(projectile);
            if (perSecond > 0f)
                Table.Add(projectile, new Fire { PerSecond = perSecond, Skill = skill });
        }

        public static Fire Get(Projectile projectile)
        {
            return Table.TryGetValue(projectile, out var fire) ? fire : null;
        }
    }

    /// <summary>
    /// Heal turns the hit into the heal status effect without damage or push; ground fire sets the
    /// Aoe's fire damage; support spells ignore PVP; Nova gets a frost share of the hit and the
    /// staff's start effect.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    internal static class DvergrSpellAoePatch
    {
        private static readonly int HealHash = DvergrSpells.HealEffect.GetStableHashCode();

        private static void Prefix(Character owner, HitData hitData)
        {
            if (DvergrSpellBurstPatch.Active != DvergrSpell.Heal || hitData == null || !RewardState.IsLocal(owner))
                return;

            // The heal works through the status effect alone; damage and push are removed.
            hitData.m_damage = default;
            hitData.m_pushForce = 0f;
            hitData.m_statusEffectHash = HealHash;
        }

        private static void Postfix(Aoe __instance, Character owner, HitData hitData)
        {
            // ground fire: per-second fire damage with the caster's skill
            var pending = DvergrGroundFire.Pending;
            // Ground fire takes precedence and returns, so the spell's other Aoe rules never apply
            // to it.
            if (pending != null)
            {
                if (RewardState.IsLocal(owner))
                {
                    __instance.m_damage = new HitData.DamageTypes { m_fire = pending.PerSecond };
                    // Cleared so per-level damage of the prefab does not add to the computed fire.
                    __instance.m_damagePerLevel = default;
                    __instance.m_skill = pending.Skill;
                }
                return;
            }

            var spell = DvergrSpellBurstPatch.Active;
            if (spell == DvergrSpell.None || !RewardState.IsLocal(owner))
                return;

            if (DvergrSpells.IsSupport(spell))
            {
                __instance.m_ignorePVP = true; // it is a top-up, not a duel hit
            }
            else if (spell == DvergrSpell.Nova && hitData != null)
            {
                // Example: a 100 damage hit gives 60 frost in the Nova area.
                __instance.m_damage = new HitData.DamageTypes { m_frost = DvergrSpellDamage.Total(hitData.m_damage) * DvergrSpells.NovaDamageFactor };
                __instance.m_damagePerLevel = default;
                __instance.m_skill = hitData.m_skill; // hitData carries the caster's skill type
                var wand = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(DvergrSpells.NovaStaffItem) : null;
                var effects = wand != null ? wand.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_startEffect : null;
                effects?.Create(owner.transform.position, owner.transform.rotation);
            }
        }
    }

    internal static class DvergrSpellDamage
    {
        public static float Total(HitData.DamageTypes d)
        {
            return d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }
    }
}
