/*
 * Scales every GetMaxDurability(int) result by the item's percent from DurabilityScale.PercentOf.
 * A zero percent leaves the vanilla maximum unchanged.
 */
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), new[] { typeof(int) })]
    internal static class MaxDurabilityPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var percent = DurabilityScale.PercentOf(__instance);
            if (percent != 0f)
                __result = BonusCalculator.ApplyMaxDurability(__result, percent);
        }
    }
}
