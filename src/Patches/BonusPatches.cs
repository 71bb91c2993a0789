/*
 * Feeds the local player's combined reward bonuses from RewardState.Current into the game's
 * status-effect, attack and food calculations through Harmony postfixes. Each patch first checks
 * RewardState.IsLocal, so other characters keep vanilla values. A ZNet.Update postfix also
 * advances the delivery server once per frame while it is running.
 */
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    [HarmonyPatch(typeof(SEMan), "ModifyMaxCarryWeight")]
    static class CarryWeightPatch
    {
        static void Postfix(Character ___m_character, ref float limit)
        {
            if (RewardState.IsLocal(___m_character)) limit += RewardState.Current.CarryWeight;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    static class MoveSpeedPatch
    {
        /// <summary>
        /// The prefix saves the speed from before status effects. The postfix adds its percent of
        /// that saved value, so the bonus does not scale with other modifiers; for example, base 5
        /// with MoveSpeed 10 always adds 0.5.
        /// </summary>
        static void Prefix(ref float speed, out float __state) { __state = speed; }

        static void Postfix(Character ___m_character, ref float speed, float __state)
        {
            if (RewardState.IsLocal(___m_character))
                speed += __state * RewardState.Current.MoveSpeed / 100f;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    static class StaminaRegenPatch
    {
        static void Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            if (RewardState.IsLocal(___m_character))
                staminaMultiplier += RewardState.Current.StaminaRegen / 100f;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    static class RunStaminaDrainPatch
    {
        static void Postfix(Character ___m_character, float baseDrain, ref float drain, bool minZero)
        {
            if (!RewardState.IsLocal(___m_character)) return;
            // The bonus is a percent of baseDrain. The result is clamped at zero only when the
            // caller passes minZero; for example, baseDrain 10 at -150% gives -15, which becomes
            // 0.
            drain += baseDrain * RewardState.Current.RunStaminaDrain / 100f;
            if (minZero && drain < 0f) drain = 0f;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
    static class DamagePatch
    {
        static void Postfix(Character ___m_character, Skills.SkillType skill, ref HitData hitData)
        {
            if (!RewardState.IsLocal(___m_character)) return;
            // The general damage percent and the percent for this attack's skill are summed and
            // applied once, so 10 and 5 scale damage by 1.15. The tool tier is truncated to an int
            // and can only raise the hit's tier.
            float pct = RewardState.Current.Damage + RewardState.Current.GetSkillByVanilla(SkillBonus.Damage, (int)skill);
            if (pct != 0f) hitData.m_damage.Modify(1f + pct / 100f);
            int tier = (int)RewardState.Current.ToolTier;
            if (tier > hitData.m_toolTier) hitData.m_toolTier = (short)tier;
        }
    }

    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    static class MaxHealthPatch
    {
        static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!RewardState.IsLocal(__instance)) return;
            // Food totals are rescaled by BonusCalculator with the player's base HP and stamina,
            // and a base of 0 for eitr. Flat maximum bonuses are added afterwards, so the food
            // factor never scales them.
            float factor = BonusCalculator.FoodStatsFactor(RewardState.Current.FoodStats);
            if (factor != 1f)
            {
                hp = BonusCalculator.ApplyFoodStats(hp, __instance.m_baseHP, factor);
                stamina = BonusCalculator.ApplyFoodStats(stamina, __instance.m_baseStamina, factor);
                eitr = BonusCalculator.ApplyFoodStats(eitr, 0f, factor);
            }
            hp += RewardState.Current.MaxHealth;
            stamina += RewardState.Current.MaxStamina;
            eitr += RewardState.Current.MaxEitr;
        }
    }

    [HarmonyPatch(typeof(ZNet), "Update")]
    static class ZNetUpdateDeliveryPatch
    {
        static void Postfix()
        {
            // The delivery server advances only while Running is true, using the frame's delta
            // time.
            if (!DeliveryServer.Running) return;
            DeliveryServer.Tick(Time.deltaTime);
        }
    }
}
