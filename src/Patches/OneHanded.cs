/*
 * Makes a two-handed reward weapon marked oneHanded behave as a one-handed weapon. A transpiler on
 * Humanoid.EquipItem replaces every read of m_shared.m_itemType with EffectiveType. That method
 * also maps one-handed items accepted by DualWield to two-handed. When the left hand is empty, the
 * stance postfix sets the animation parameters to 1 for such a weapon. The Attack.Start prefix
 * swaps its attack animations for the sword ones, keeping primary or secondary.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // OneHanded — двуручная награда со свойством oneHanded держится как одноручное оружие:
    // тип в EquipItem подменяется, стойка и анимации ударов — мечевые.

    internal static class OneHandedWield
    {
        public const string PrimaryAnimation = "swing_longsword";
        public const string SecondaryAnimation = "sword_secondary";

        /// <summary>Двуручное оружие-награда со свойством oneHanded.</summary>
        public static bool Applies(ItemDrop.ItemData item)
            => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
               && RewardState.TryGetReward(item, out var r) && r.OneHanded;

        public static ItemDrop.ItemData.ItemType EffectiveType(ItemDrop.ItemData item)
        {
            var type = item.m_shared.m_itemType;
            // Example: a two-handed reward with oneHanded reports OneHandedWeapon, so EquipItem
            // treats it as a one-hand item.
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon && Applies(item)) return ItemDrop.ItemData.ItemType.OneHandedWeapon;
            // The reverse mapping for DualWield items shares the same transpiled reads.
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon && DualWield.Applies(item)) return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            return type;
        }

        private static readonly FieldInfo SharedField = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        private static readonly FieldInfo ItemTypeField = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_itemType));

        /// <summary>Каждое чтение m_shared.m_itemType заменяется вызовом target(ItemData).</summary>
        /// <param name="method">имя патчируемого метода для лога</param>
        public static IEnumerable<CodeInstruction> ReplaceTypeReads(IEnumerable<CodeInstruction> instructions, MethodInfo target, string method, string feature)
        {
            // Copied into a list so instructions can be rewritten and removed in place.
            var code = new List<CodeInstruction>(instructions);
            var replaced = 0;
            // Pairs are scanned with i+1 bounded by Count; after a removal the next pair starts at
            // the following instruction.
            for (var i = 0; i + 1 < code.Count; i++)
            {
                // Two field loads become one call that takes the ItemData already on the stack and
                // leaves the type, so the stack shape is unchanged; code[i] is edited in place, so
                // any labels on it are kept.
                if (code[i].LoadsField(SharedField) && code[i + 1].LoadsField(ItemTypeField))
                { code[i].opcode = OpCodes.Call; code[i].operand = target; code.RemoveAt(i + 1); replaced++; }
            }
            // No match means the method body differs from what is expected, and EquipItem keeps
            // the vanilla type.
            if (replaced == 0) Plugin.Log.LogWarning($"{feature}: {method} не содержит чтений m_itemType — патч не действует");
            else Plugin.Log.LogDebug($"{feature}: {method} — заменено чтений типа: {replaced}");
            return code;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class OneHandedEquipPatch
    {
        private static readonly MethodInfo Effective = AccessTools.Method(typeof(OneHandedWield), nameof(OneHandedWield.EffectiveType));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => OneHandedWield.ReplaceTypeReads(instructions, Effective, "Humanoid.EquipItem", "oneHanded/dual");
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupAnimationState))]
    internal static class OneHandedStancePatch
    {
        private static readonly int StateF = ZSyncAnimation.GetHash("statef");
        private static readonly int StateI = ZSyncAnimation.GetHash("statei");

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem, ItemDrop.ItemData ___m_rightItem, ZSyncAnimation ___m_zanim)
        {
            // Applies only to a local character with an empty left hand and an animation
            // component.
            if (___m_leftItem != null || ___m_zanim == null || !RewardState.IsLocal(__instance)) return;
            if (!OneHandedWield.Applies(___m_rightItem)) return;
            // Runs after vanilla set up the state, so these values overwrite vanilla's own.
            ___m_zanim.SetFloat(StateF, 1f);
            ___m_zanim.SetInt(StateI, 1);
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    internal static class OneHandedSwingPatch
    {
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
        {
            if (!RewardState.IsLocal(character) || !OneHandedWield.Applies(weapon)) return;
            var s = weapon.m_shared;
            // Example: when both attacks share one animation name, the second test fails and the
            // primary sword swing is chosen.
            var secondary = s.m_secondaryAttack != null && __instance.m_attackAnimation == s.m_secondaryAttack.m_attackAnimation
                            && (s.m_attack == null || __instance.m_attackAnimation != s.m_attack.m_attackAnimation);
            __instance.m_attackAnimation = secondary ? OneHandedWield.SecondaryAnimation : OneHandedWield.PrimaryAnimation;
        }
    }
}
