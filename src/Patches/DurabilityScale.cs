/*
 * Keeps event reward items at full durability and supplies their durability percent. PercentOf
 * returns the percent for a registered reward, or for the armor upgrade preview item, and
 * MaxDurabilityPatch uses it to scale GetMaxDurability. Indestructible.Restore raises durability
 * to that scaled maximum. The Harmony patches below call Restore after each wear path of the local
 * character: blocking, placement, armor damage and four Attack methods. The equipped-item drain is
 * skipped outright, and an UpdateEquipment postfix restores every equipped slot as a catch-all.
 */
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// durabilityPercent of a reward item (or of the armor upgrade preview item): max and full repair.
    /// </summary>
    internal static class DurabilityScale
    {
        /// <summary>durabilityPercent of the reward item; 0 for everything else.</summary>
        public static float PercentOf(ItemDrop.ItemData item)
        {
            // A zero result means no change, and MaxDurabilityPatch skips a zero percent.
            if (item == null)
                return 0f;

            // A registered reward is checked before the preview item. Its percent comes from
            // BonusCalculator.EffectiveDurabilityPercent rather than being read from the reward
            // directly.
            if (RewardState.TryGetReward(item, out var reward))
                return BonusCalculator.EffectiveDurabilityPercent(reward);

            // This is a reference comparison, so only the exact preview instance matches, not an
            // equal item.
            if (item == ArmorUpgradePreviewPatch.PreviewItem)
                return ArmorUpgradePreviewPatch.PreviewDurabilityPercent;

            return 0f;
        }

        /// <summary>Full repair = new max.</summary>
        public static void FillToMax(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_shared.m_useDurability)
                return;

            // GetMaxDurability passes through MaxDurabilityPatch, so this fills to the scaled
            // maximum, not the vanilla one.
            item.m_durability = item.GetMaxDurability();
        }
    }

    /// <summary>
    /// indestructible reward items: durability is never left below the maximum.
    /// </summary>
    internal static class Indestructible
    {
        /// <summary>Reward items with the indestructible flag only.</summary>
        public static bool Is(ItemDrop.ItemData item)
        {
            return item != null
                && RewardState.TryGetReward(item, out var reward)
                && reward.Indestructible;
        }

        /// <summary>
        /// Restore repeats the null, durability and flag checks itself, so callers can pass any
        /// equipped slot, empty or not.
        /// </summary>
        public static void Restore(ItemDrop.ItemData item)
        {
            if (item == null || !item.m_shared.m_useDurability)
                return;

            if (!RewardState.TryGetReward(item, out var reward) || !reward.Indestructible)
                return;

            var max = item.GetMaxDurability();
            // Durability is only raised. A value already above the maximum is left untouched.
            if (item.m_durability < max)
                item.m_durability = max;
        }
    }

    /// <summary>Wear of the item in use: skip the drain and keep it full.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    internal static class IndestructibleDrainPatch
    {
        /// <summary>
        /// For the local character's indestructible item, the item is restored and false skips the
        /// vanilla drain. Any other character or item returns true and wears normally.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!RewardState.IsLocal(__instance) || !Indestructible.Is(item))
                return true;

            Indestructible.Restore(item);
            return false;
        }
    }

    /// <summary>
    /// Blocking can wear either hand, so both hands are restored after the vanilla block has run.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    internal static class IndestructibleBlockPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem, ItemDrop.ItemData ___m_rightItem)
        {
            if (!RewardState.IsLocal(__instance))
                return;

            Indestructible.Restore(___m_leftItem);
            Indestructible.Restore(___m_rightItem);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class IndestructiblePlacementPatch
    {
        /// <summary>
        /// Placing pieces can wear the item held in the right hand.
        /// </summary>
        private static void Postfix(Player __instance, ItemDrop.ItemData ___m_rightItem)
        {
            if (!RewardState.IsLocal(__instance))
                return;

            Indestructible.Restore(___m_rightItem);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
    internal static class IndestructibleArmorPatch
    {
        /// <summary>
        /// Only the four armor slots are restored here. Utility and trinket items are covered by
        /// the UpdateEquipment postfix.
        /// </summary>
        private static void Postfix(
            Player __instance,
            ItemDrop.ItemData ___m_chestItem,
            ItemDrop.ItemData ___m_legItem,
            ItemDrop.ItemData ___m_helmetItem,
            ItemDrop.ItemData ___m_shoulderItem)
        {
            if (!RewardState.IsLocal(__instance))
                return;

            Indestructible.Restore(___m_chestItem);
            Indestructible.Restore(___m_legItem);
            Indestructible.Restore(___m_helmetItem);
            Indestructible.Restore(___m_shoulderItem);
        }
    }

    /// <summary>
    /// Weapon wear during the attack paths of Attack.
    /// </summary>
    [HarmonyPatch]
    internal static class IndestructibleAttackPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Each method is looked up by name. One that is not found is logged and skipped, so
            // the other methods are still patched and the UpdateEquipment postfix still restores
            // its wear later.
            foreach (var name in new[] { "ProjectileAttackTriggered", "DoNonAttack", "DoAreaAttack", "DoMeleeAttack" })
            {
                var method = AccessTools.Method(typeof(Attack), name);
                if (method != null)
                    yield return method;
                else
                    Plugin.Log.LogWarning("indestructible: Attack." + name + " не найден, износ оружия этим путём не компенсируется сразу (остаётся страховка раз в кадр)");
            }
        }

        /// <summary>
        /// The weapon is read from the attack's own field, so the weapon that made this attack is
        /// restored.
        /// </summary>
        private static void Postfix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            if (!RewardState.IsLocal(___m_character))
                return;

            Indestructible.Restore(___m_weapon);
        }
    }

    /// <summary>
    /// Every other wear path: all equipped items are restored on each equipment update.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    internal static class IndestructibleSafetyNetPatch
    {
        /// <summary>
        /// This catches wear from any path not patched above, across all eight equipment slots.
        /// </summary>
        private static void Postfix(
            Humanoid __instance,
            ItemDrop.ItemData ___m_rightItem,
            ItemDrop.ItemData ___m_leftItem,
            ItemDrop.ItemData ___m_chestItem,
            ItemDrop.ItemData ___m_legItem,
            ItemDrop.ItemData ___m_helmetItem,
            ItemDrop.ItemData ___m_shoulderItem,
            ItemDrop.ItemData ___m_utilityItem,
            ItemDrop.ItemData ___m_trinketItem)
        {
            if (!RewardState.IsLocal(__instance))
                return;

            Indestructible.Restore(___m_rightItem);
            Indestructible.Restore(___m_leftItem);
            Indestructible.Restore(___m_chestItem);
            Indestructible.Restore(___m_legItem);
            Indestructible.Restore(___m_helmetItem);
            Indestructible.Restore(___m_shoulderItem);
            Indestructible.Restore(___m_utilityItem);
            Indestructible.Restore(___m_trinketItem);
        }
    }
}
