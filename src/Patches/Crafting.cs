/*
 * Applies crafting rewards: fewer materials per quality level, extra output for stackable
 * quality-1 recipes, and a chance not to spend ammo. Ammo saving spans two patches that share the
 * static SaveNext flag. The UseAmmo prefix rolls and sets the flag, the RemoveItem prefix uses it
 * once to cancel one single-unit removal, and the UseAmmo finalizer clears it afterwards.
 */
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // Crafting — экономия ресурсов, прирост при крафте и экономия снарядов.

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class MaterialCostPatch
    {
        /// <summary>Снижает количество ресурса по бонусу стоимости для данного уровня качества.</summary>
        private static void Postfix(int qualityLevel, ref int __result)
        {
            // Zero amounts, quality below 1 and a missing local player keep the vanilla amount.
            if (__result <= 0 || qualityLevel < 1 || Player.m_localPlayer == null) return;
            var percent = BonusCalculator.CostPercent(RewardState.Current, qualityLevel);
            if (percent != 0) __result = BonusCalculator.ApplyCost(__result, percent);
        }
    }

    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
    internal static class CraftYieldPatch
    {
        private static void Postfix(Recipe __instance, int quality, int craftMultiplier, ref int __result)
        {
            // Only quality-1 amounts of positive size get the yield bonus.
            if (quality != 1 || __result <= 0 || Player.m_localPlayer == null) return;
            var yield = RewardState.Current.CraftYield;
            if (yield <= 0f) return;
            var item = __instance.m_item;
            if (item == null || item.m_itemData.m_shared.m_maxStackSize <= 1) return;   // только складываемые в стопку предметы
            // The extra is computed from the recipe's base amount and craftMultiplier and added on
            // top of the vanilla result.
            __result += BonusCalculator.CraftYieldExtra(__instance.m_amount, yield, craftMultiplier);
        }
    }

    /// <summary>Attack.UseAmmo: с шансом бонуса следующий расход снаряда отменяется.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    internal static class AmmoSavePatch
    {
        /// <summary>Отменить следующее списание одного снаряда.</summary>
        internal static bool SaveNext;

        private static void Prefix(Humanoid ___m_character)
        {
            // Cleared before the roll, so an attack by a non-local character never inherits a set
            // flag.
            SaveNext = false;
            if (!RewardState.IsLocal(___m_character)) return;
            var percent = RewardState.Current.AmmoSave;
            // Random.value lies in 0 to 1 and serves as the roll for the saving chance.
            if (percent > 0f) SaveNext = BonusCalculator.SavesAmmo(percent, Random.value);
        }

        // Флаг не должен пережить UseAmmo, даже если тот бросит исключение.
        private static void Finalizer() { SaveNext = false; }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem),
        new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class AmmoSaveRemovePatch
    {
        private static bool Prefix(ItemDrop.ItemData item, int amount, ref bool __result)
        {
            // Only a one-unit removal during a flagged UseAmmo is intercepted; every other removal
            // runs normally.
            if (!AmmoSavePatch.SaveNext || amount != 1 || item == null) return true;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return true;   // расходники не экономятся
            // The flag is consumed, so at most one removal per UseAmmo call is cancelled.
            AmmoSavePatch.SaveNext = false;
            // The caller sees a successful removal although the item stays in the inventory.
            __result = true;
            return false;
        }
    }
}
