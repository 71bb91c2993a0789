using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// fallDamagePercent: applied to the fall damage of the local character, after all other postfixes.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    internal static class FallDamagePatch
    {
        /// <summary>
        /// Last, so the percent scales damage after other mods' postfixes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character ___m_character, ref float damage)
        {
            if (!RewardState.IsLocal(___m_character))
                return;

            var percent = RewardState.Current.FallDamage;
            if (percent != 0f)
                damage = BonusCalculator.ApplyFallDamage(damage, percent);
        }
    }

    /// <summary>
    /// featherFall: the CapeFeather equip effect (SE_Stats) is applied to the local character
    /// when that effect is not already on it. Its values (m_maxMaxFallSpeed, m_fallDamageModifier)
    /// are read from that effect, not copied.
    /// </summary>
    internal static class FeatherFall
    {
        private const string CapePrefab = "CapeFeather";

        private static bool _resolved;
        private static bool _warned;
        private static SE_Stats _stats;
        private static int _nameHash;

        private static SE_Stats Stats()
        {
            if (_resolved)
            {
                // The object cast tells "never found" (true null) from a Unity object that was
                // destroyed. A lookup that found nothing stays null without retrying.
                if ((object)_stats == null || _stats)
                    return _stats;

                // The cached asset was destroyed; re-resolve from the live prefab.
                _resolved = false;
                _stats = null;
                _warned = false;
            }

            var objectDb = ObjectDB.instance;
            if (objectDb == null)
                return null;

            // Marked resolved only once ObjectDB exists, so calls made before the database loads
            // retry later.
            _resolved = true;
            var cape = objectDb.GetItemPrefab(CapePrefab);
            var item = cape != null ? cape.GetComponent<ItemDrop>() : null;
            _stats = item != null ? item.m_itemData.m_shared.m_equipStatusEffect as SE_Stats : null;
            if (_stats != null)
            {
                // The hash is kept for the have-effect check, so a worn cape is not applied twice.
                _nameHash = _stats.NameHash();
            }
            else if (!_warned)
            {
                // Warn once per resolution, not on every frame the effect is asked for.
                _warned = true;
                Plugin.Log.LogWarning("Prefab CapeFeather or its SE_Stats equip effect not found: featherFall has no effect");
            }

            return _stats;
        }

        /// <summary>
        /// False when the reward is off, the cape effect is missing, or the character already has it.
        /// </summary>
        public static bool TryGet(SEMan seman, Character character, out SE_Stats stats)
        {
            stats = null;
            if (!RewardState.IsLocal(character) || !RewardState.Current.FeatherFall)
                return false;

            stats = Stats();
            if (stats == null)
                return false;

            // When the real cape effect is present it already applies, so the reward adds nothing.
            return !seman.HaveStatusEffect(_nameHash);
        }
    }

    /// <summary>featherFall: caps the falling speed at the cape's maximum.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyWalkVelocity))]
    internal static class FeatherFallVelocityPatch
    {
        private static void Postfix(SEMan __instance, Character ___m_character, ref UnityEngine.Vector3 vel)
        {
            if (!FeatherFall.TryGet(__instance, ___m_character, out var stats))
                return;

            // Zero or less means no cap; a smaller fall speed is left alone.
            if (stats.m_maxMaxFallSpeed > 0f && vel.y < -stats.m_maxMaxFallSpeed)
                vel.y = -stats.m_maxMaxFallSpeed;
        }
    }

    /// <summary>featherFall: the cape's modifier is applied to the base landing damage.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    internal static class FeatherFallDamagePatch
    {
        private static void Postfix(SEMan __instance, Character ___m_character, float baseDamage, ref float damage)
        {
            if (!FeatherFall.TryGet(__instance, ___m_character, out var stats))
                return;

            // The modifier is negative for less damage; the result is clamped at zero.
            damage += baseDamage * stats.m_fallDamageModifier;
            if (damage < 0f)
                damage = 0f;
        }
    }
}
