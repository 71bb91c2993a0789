/*
 * Applies a reward's armor percentage wherever armor is computed: an item's own armor, the
 * equip-comparison difference, and the crafting upgrade preview. ArmorScale.PercentOf is the
 * shared lookup. It first asks RewardState, and otherwise matches the item against the preview
 * item stored by ArmorUpgradePreviewPatch. That patch fills its static fields in a prefix on
 * InventoryGui.UpdateRecipe and clears them in a finalizer, so the preview item picks up the
 * reward's percent only while that call runs.
 */
using EventRewards.Core;
using HarmonyLib;
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EventRewards.Patches
{
    static class ArmorScale
    {
        public static float PercentOf(ItemDrop.ItemData item)
        {
            if (item == null) return 0f;
            if (RewardState.TryGetReward(item, out var def)) return def.Bonuses.ArmorPercent;
            // A non-reward item gets a percent only when it is the exact instance the preview
            // prefix stored; a null item yields 0.
            return item == ArmorUpgradePreviewPatch.PreviewItem ? ArmorUpgradePreviewPatch.PreviewPercent : 0f;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", typeof(int), typeof(float))]
    static class ArmorPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            float pct = ArmorScale.PercentOf(__instance);
            // A zero percent leaves the vanilla armor unchanged; otherwise
            // BonusCalculator.ApplyArmor derives the new value.
            if (pct != 0f) __result = BonusCalculator.ApplyArmor(__result, pct);
        }
    }

    [HarmonyPatch(typeof(Player), "TryGetArmorDifference")]
    static class ArmorDifferencePatch
    {
        /// <summary>
        /// Runs only when the vanilla method succeeded. The equipped item in the same armor slot is
        /// taken from the player's private fields, and types other than the four armor slots keep
        /// the vanilla difference.
        /// </summary>
        static void Postfix(ItemDrop.ItemData item, ref float difference, bool __result,
            ItemDrop.ItemData ___m_helmetItem, ItemDrop.ItemData ___m_chestItem,
            ItemDrop.ItemData ___m_legItem, ItemDrop.ItemData ___m_shoulderItem)
        {
            if (!__result || item == null) return;
            ItemDrop.ItemData slot;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: slot = ___m_helmetItem; break;
                case ItemDrop.ItemData.ItemType.Chest: slot = ___m_chestItem; break;
                case ItemDrop.ItemData.ItemType.Legs: slot = ___m_legItem; break;
                case ItemDrop.ItemData.ItemType.Shoulder: slot = ___m_shoulderItem; break;
                default: return;
            }
            // When the item is the one already in the slot, the slot's percent is not looked up
            // separately. An empty slot is passed as a flag with zero armor, so
            // BonusCalculator.ArmorDifference can recompute the difference from both base armors
            // and percents.
            bool isSlot = slot == item;
            float itemPct = ArmorScale.PercentOf(item);
            float slotPct = (slot != null && !isSlot) ? ArmorScale.PercentOf(slot) : 0f;
            // When neither item has a bonus, the vanilla difference is kept.
            if (itemPct == 0f && slotPct == 0f) return;
            difference = BonusCalculator.ArmorDifference(difference, item.m_shared.m_armor, itemPct,
                isSlot, slot == null, slot != null ? slot.m_shared.m_armor : 0f, slotPct);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    static class ArmorUpgradePreviewPatch
    {
        /// <summary>
        /// PreviewItem, PreviewPercent and PreviewDurabilityPercent are set and cleared together;
        /// they hold values only between Prefix and Finalizer.
        /// </summary>
        public static ItemDrop.ItemData PreviewItem;
        public static float PreviewPercent;
        public static float PreviewDurabilityPercent;

        static Func<InventoryGui, ItemDrop.ItemData> _selectedItem;
        static Func<InventoryGui, Recipe> _selectedRecipe;

        /// <summary>
        /// Harmony calls Prepare before patching, and returning false skips the patch. Both getters
        /// must build; any failure logs a warning and leaves the preview without the reward bonus.
        /// </summary>
        static bool Prepare()
        {
            if (_selectedItem != null && _selectedRecipe != null) return true;
            try
            {
                _selectedItem = Getter<ItemDrop.ItemData>("ItemData");
                _selectedRecipe = Getter<Recipe>("Recipe");
            }
            catch (Exception e)
            {
                _selectedItem = null;
                _selectedRecipe = null;
                Plugin.Log.LogWarning("armorPercent: превью улучшения недоступно: " + e.Message);
                return false;
            }
            if (_selectedItem != null && _selectedRecipe != null) return true;
            Plugin.Log.LogWarning("armorPercent: InventoryGui.m_selectedRecipe не найден, превью улучшения награды без бонуса брони.");
            return false;
        }

        /// <summary>
        /// Returns null unless InventoryGui.m_selectedRecipe exists, is a value type and has a
        /// property of exactly type T. The dynamic method is owned by InventoryGui with visibility
        /// checks skipped, so it can reach the private field. It loads the field's address with
        /// ldflda and calls the getter on it, reading the struct in place instead of copying it.
        /// </summary>
        static Func<InventoryGui, T> Getter<T>(string property)
        {
            var field = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
            if (field == null || !field.FieldType.IsValueType) return null;
            var get = field.FieldType.GetProperty(property,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetGetMethod(true);
            if (get == null || get.ReturnType != typeof(T)) return null;
            var dm = new DynamicMethod("EventRewards_SelectedRecipe_" + property, typeof(T),
                new[] { typeof(InventoryGui) }, typeof(InventoryGui), true);
            var il = dm.GetILGenerator();
            // &__instance.m_selectedRecipe — структура живёт в полях InventoryGui,
            // геттер через ссылку это видит.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, field);
            il.Emit(OpCodes.Call, get);
            il.Emit(OpCodes.Ret);
            return (Func<InventoryGui, T>)dm.CreateDelegate(typeof(Func<InventoryGui, T>));
        }

        /// <summary>
        /// Resets first, so a previous call never leaks into this one. The preview is filled only
        /// when the selected item is a reward with a nonzero armor or durability percent and the
        /// recipe has an item prefab; the stored item is that prefab's ItemData.
        /// </summary>
        static void Prefix(InventoryGui __instance)
        {
            PreviewItem = null;
            PreviewPercent = 0f;
            PreviewDurabilityPercent = 0f;
            var item = _selectedItem(__instance);
            if (item == null || !RewardState.TryGetReward(item, out var def)) return;
            float pct = def.Bonuses.ArmorPercent;
            float durPct = BonusCalculator.EffectiveDurabilityPercent(def);
            if (pct == 0f && durPct == 0f) return;
            var recipe = _selectedRecipe(__instance);
            if (recipe == null || recipe.m_item == null) return;
            PreviewItem = recipe.m_item.m_itemData;
            PreviewPercent = pct;
            PreviewDurabilityPercent = durPct;
        }

        /// <summary>
        /// The finalizer runs after UpdateRecipe whether it threw or not, so later GetArmor calls
        /// on the prefab item see no bonus. Returning __exception passes any exception on
        /// unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            PreviewItem = null;
            PreviewPercent = 0f;
            PreviewDurabilityPercent = 0f;
            return __exception;
        }
    }
}
