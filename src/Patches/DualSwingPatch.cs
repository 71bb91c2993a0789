using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// A dual-wield weapon of the local character takes its swing from the off-hand template:
    /// the template's secondary attack when the started attack is the weapon's secondary,
    /// its primary attack otherwise.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class DualSwingPatch
    {
        /// <summary>
        /// Runs before Attack.Start reads the attack's animation and settings, so the copied swing
        /// is what the attack plays.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (!RewardState.IsLocal(character) || !DualWield.Applies(weapon))
                return;

            var offHand = DualWield.Template();
            if (offHand == null)
                return;

            var shared = weapon.m_shared;
            // Only when the started animation matches the secondary and not the primary; with both
            // the same it counts as the primary swing.
            var fromOffHand = shared.m_secondaryAttack != null
                && __instance.m_attackAnimation == shared.m_secondaryAttack.m_attackAnimation
                && (shared.m_attack == null || __instance.m_attackAnimation != shared.m_attack.m_attackAnimation);
            var source = fromOffHand ? offHand.m_itemData.m_shared.m_secondaryAttack : offHand.m_itemData.m_shared.m_attack;

            if (source == null)
                return;

            DualWield.CopySwing(source, __instance);
        }
    }
}
