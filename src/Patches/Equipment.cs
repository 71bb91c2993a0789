/*
 * Marks the reward state dirty whenever the local player's equipment changes through equipping,
 * unequipping or equipment setup, and whenever the local player itself is set.
 */
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class EquipItemPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // A reference comparison with Player.m_localPlayer ignores NPCs and other players'
            // humanoids.
            if (__instance == Player.m_localPlayer)
                RewardState.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class UnequipItemPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
                RewardState.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
    internal static class SetupEquipmentPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer)
                RewardState.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    internal static class SetLocalPlayerPatch
    {
        /// <summary>
        /// There is no instance check here, because a new local player changes which equipment
        /// counts.
        /// </summary>
        private static void Postfix()
        {
            RewardState.MarkDirty();
        }
    }
}
