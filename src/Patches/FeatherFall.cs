using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// «Перо плаща» — плавное падение. Параметры берутся у эффекта экипировки предмета
    /// CapeFeather (SE_Stats.m_maxMaxFallSpeed и m_fallDamageModifier), а не копируются.
    /// Спрашивается только локальный игрок.
    /// </summary>
    static class FeatherFall
    {
        const string CapePrefab = "CapeFeather";

        static bool _resolved, _warned;
        static SE_Stats _stats;
        static int _nameHash;

        static SE_Stats Stats()
        {
            if (_resolved)
            {
                // A cached effect that Unity has since destroyed is non-null as a reference but
                // false as a Unity object. That case drops the cache and resolves again. A lookup
                // that found nothing stays null without retrying.
                if ((object)_stats == null || _stats)
                    return _stats;
                _resolved = false;
                _stats = null;
                _warned = false;
            }

            var db = ObjectDB.instance;
            if (db == null)
                return null;
            // Marked resolved only once ObjectDB exists, so calls made before the database loads
            // retry later.
            _resolved = true;

            var prefab = db.GetItemPrefab(CapePrefab);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            _stats = item != null ? item.m_itemData.m_shared.m_equipStatusEffect as SE_Stats : null;

            if (_stats != null)
                _nameHash = _stats.NameHash();
            else if (!_warned)
            {
                // Warn once per resolution, not on every frame the effect is asked for.
                _warned = true;
                Plugin.Log.LogWarning("Prefab " + CapePrefab + " or its SE_Stats equip effect not found: featherFall has no effect");
            }
            return _stats;
        }

        /// <summary>Stats of the feather effect for the local player, false when there is no effect.</summary>
        public static bool TryGet(SEMan seman, Character character, out SE_Stats stats)
        {
            stats = null;
            if (!RewardState.IsLocal(character) || !RewardState.Current.FeatherFall)
                return false;
            stats = Stats();
            // When the player already has the cape's own effect, the game applies it, and applying
            // it here too would count it twice.
            return stats != null && !seman.HaveStatusEffect(_nameHash);   // the feather never stacks with itself
        }
    }

    /// <summary>
    /// Caps the downward component of the walk velocity. A smaller fall speed is left alone.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "ModifyWalkVelocity")]
    static class FeatherFallVelocityPatch
    {
        static void Postfix(SEMan __instance, Character ___m_character, ref Vector3 vel)
        {
            if (!FeatherFall.TryGet(__instance, ___m_character, out var stats))
                return;
            // Zero or less means no cap. With a cap of 5, a vel.y of -12 becomes -5 and -3 stays
            // -3.
            if (stats.m_maxMaxFallSpeed > 0f && vel.y < -stats.m_maxMaxFallSpeed)
                vel.y = -stats.m_maxMaxFallSpeed;
        }
    }

    /// <summary>
    /// The landing damage gets the cape's modifier applied to the base damage; a negative
    /// result is cropped to zero.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    static class FeatherFallDamagePatch
    {
        static void Postfix(SEMan __instance, Character ___m_character, float baseDamage, ref float damage)
        {
            if (!FeatherFall.TryGet(__instance, ___m_character, out var stats))
                return;
            // With base 20 and modifier -0.8, damage drops by 16.
            damage += baseDamage * stats.m_fallDamageModifier;
            if (damage < 0f)
                damage = 0f;
        }
    }
}
