using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// Флаги наградного предмета «не ремонтируется» и «не улучшается».
    /// </summary>
    internal static class NoRepair
    {
        public const string UpgradeRefused = "Наградную вещь нельзя улучшать";

        /// <summary>
        /// A null item is never blocked.
        /// </summary>
        public static bool BlocksRepair(ItemDrop.ItemData item)
            => item != null && RewardState.TryGetReward(item, out var def) && def.RepairBlocked;

        public static bool BlocksUpgrade(ItemDrop.ItemData item)
            => item != null && RewardState.TryGetReward(item, out var def) && def.UpgradeBlocked;

        public static void Refuse()
        {
            // No local player, as on a server, means no message.
            var player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.Center, UpgradeRefused, 0, null, false);
        }
    }

    /// <summary>
    /// «Не ремонтируется»: CanRepair возвращает false для такого предмета.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
    static class NoRepairCanRepairPatch
    {
        static void Postfix(ItemDrop.ItemData item, ref bool __result)
        {
            // Only turns true into false. An item the game already refuses stays refused.
            if (__result && NoRepair.BlocksRepair(item))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    static class NoRepairCraftPressedPatch
    {
        /// <summary>false — улучшение выбранного наградного предмета отклонено с сообщением.</summary>
        static bool Prefix(InventoryGui __instance)
        {
            // When the selected recipe has no item, BlocksUpgrade is false and crafting goes
            // ahead.
            if (!NoRepair.BlocksUpgrade(Traverse.Create(__instance).Field("m_selectedRecipe").Property("ItemData").GetValue<ItemDrop.ItemData>()))
                return true;
            NoRepair.Refuse();
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class NoRepairDoCraftingPatch
    {
        /// <summary>
        /// Runs ahead of other prefixes. This is a second gate behind OnCraftPressed, for crafting
        /// that reaches DoCrafting directly.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            if (!NoRepair.BlocksUpgrade(___m_craftUpgradeItem))
                return true;
            NoRepair.Refuse();
            return false;
        }
    }
}
