/*
 * Moves reward tags from an item being upgraded onto its replacement. The DoCrafting prefix
 * snapshots the upgrade item's reward id, shared name and tags into static fields. The AddItem
 * postfix copies those tags onto a created item whose shared name matches, refills its durability
 * and marks reward state dirty. The DoCrafting finalizer then clears the snapshot. The snapshot is
 * cleared after the first copy, so at most one item per craft receives the tags.
 */
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    /// <summary>
    /// Carries the reward tags of the item being upgraded at the workbench over to the
    /// newly created item with the same shared name.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        private static void Prefix(ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            UpgradeTagCarry.Begin(___m_craftUpgradeItem);
        }

        private static void Finalizer()
        {
            UpgradeTagCarry.End();
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[]
    {
        typeof(string),
        typeof(int),
        typeof(int),
        typeof(int),
        typeof(long),
        typeof(string),
        typeof(Vector2i),
        typeof(bool),
        typeof(bool),
        typeof(bool)
    })]
    internal static class AddItemTagCarryPatch
    {
        private static void Postfix(ItemDrop.ItemData __result)
        {
            UpgradeTagCarry.TryApply(__result);
        }
    }

    internal static class UpgradeTagCarry
    {
        private static string _rewardId;
        private static string _sharedName;
        private static Dictionary<string, string> _tags;

        public static void Begin(ItemDrop.ItemData upgradeItem)
        {
            _rewardId = upgradeItem == null ? null : RewardTag.GetId(upgradeItem.m_customData);
            // The shared name is recorded only for tagged items; TryApply uses it as the match
            // key.
            _sharedName = _rewardId == null ? null : upgradeItem.m_shared.m_name;
            _tags = null;

            if (_rewardId != null)
            {
                // Copying into a separate dictionary means the snapshot no longer depends on the
                // upgrade item's own data.
                _tags = new Dictionary<string, string>();
                RewardTag.CopyTags(upgradeItem.m_customData, _tags);
            }
        }

        public static void TryApply(ItemDrop.ItemData created)
        {
            // An item with a different shared name is skipped, and the snapshot stays ready for a
            // later match.
            if (_rewardId == null || created == null || created.m_shared.m_name != _sharedName)
                return;

            RewardTag.CopyTags(_tags, created.m_customData);
            DurabilityScale.FillToMax(created);
            // Clearing here makes the copy happen only once within a craft.
            _rewardId = null;
            _sharedName = null;
            _tags = null;

            RewardState.MarkDirty();
        }

        public static void End()
        {
            // Runs even if crafting throws, so a leftover snapshot cannot tag an item from a
            // later, unrelated AddItem.
            _rewardId = null;
            _sharedName = null;
            _tags = null;
        }
    }
}
