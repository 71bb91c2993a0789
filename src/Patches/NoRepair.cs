using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Reward items can carry flags that block repair and upgrade; the action is refused
    /// rather than refunded.
    /// </summary>
    internal static class NoRepair
    {
        public const string UpgradeRefused = "Наградную вещь нельзя улучшать";

        /// <summary>
        /// A null item is never blocked.
        /// </summary>
        public static bool BlocksRepair(ItemDrop.ItemData item)
        {
            return item != null && RewardState.TryGetReward(item, out var reward) && reward.RepairBlocked;
        }

        public static bool BlocksUpgrade(ItemDrop.ItemData item)
        {
            return item != null && RewardState.TryGetReward(item, out var reward) && reward.UpgradeBlocked;
        }

        /// <summary>Tells the local player in the centre of the screen.</summary>
        public static void Refuse()
        {
            // No local player, as on a server, means no message.
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, UpgradeRefused);
        }
    }

    /// <summary>Repair is refused for items that block it.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
    internal static class NoRepairCanRepairPatch
    {
        /// <summary>
        /// Only turns true into false, so another reason for refusing stays in force.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            if (__result && NoRepair.BlocksRepair(item))
                __result = false;
        }
    }

    /// <summary>The craft button refuses an upgrade of the selected item.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    internal static class NoRepairCraftPressedPatch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            // Read by reflection because the recipe field is private; a missing item means no
            // block.
            var selected = Traverse.Create(__instance)
                .Field("m_selectedRecipe")
                .Property("ItemData")
                .GetValue<ItemDrop.ItemData>();
            if (!NoRepair.BlocksUpgrade(selected))
                return true;

            NoRepair.Refuse();
            // Skipping the original means no material is taken, so nothing needs refunding.
            return false;
        }
    }

    /// <summary>
    /// DoCrafting refuses the upgrade item too; high priority so no later prefix decides otherwise.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    internal static class NoRepairDoCraftingPatch
    {
        /// <summary>
        /// First, so the refusal runs before any prefix that could start crafting. This is a second
        /// gate behind OnCraftPressed, for crafting that reaches DoCrafting directly.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            if (!NoRepair.BlocksUpgrade(___m_craftUpgradeItem))
                return true;

            NoRepair.Refuse();
            return false;
        }
    }
}
