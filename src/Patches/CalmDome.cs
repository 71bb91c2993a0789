/*
 * Makes a rewarded shield generator's dome count as a no-monster area, but only during a non-boss
 * monster's AI update, and scales dome radii by the reward bonus. The UpdateAI prefix sets the
 * static Active flag that both EffectArea postfixes read, and the finalizer clears it, so other
 * callers of those queries see only vanilla areas. DomeRadiusPatch caches each generator's vanilla
 * radii the first time it sees the generator. It then overwrites min and max before every
 * UpdateShield, so bonuses are always computed from vanilla values and never compound. The hover
 * postfix adds the live radius and reward details.
 */
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;
using System;
using System.Collections.Generic;

namespace EventRewards.Patches
{
    // CalmDome — купол щитового генератора успокаивает мобов под собой.

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class CalmDomeMonsterPatch
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character>
            CharacterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        /// <summary>Идёт UpdateAI моба, которого купол награды может успокоить.</summary>
        internal static bool Active;

        /// <summary>
        /// Runs before each monster AI update; Active is also false while the plugin is disabled.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            var c = CharacterRef(__instance);
            // Боссов купол не успокаивает.
            Active = c != null && !c.IsBoss() && PluginConfig.Enabled.Value;
        }

        // Флаг не должен пережить UpdateAI, даже если тот бросит исключение.
        private static void Finalizer() { Active = false; }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideNoMonsterArea))]
    internal static class CalmDomeInsidePatch
    {
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            // The dome is used only when vanilla found no area, so real no-monster areas keep
            // priority; the "close" patch below does the same lookup with true.
            if (__result == null && CalmDomeMonsterPatch.Active) __result = PieceRewards.Find(p, false);
        }
    }

    [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointCloseToNoMonsterArea))]
    internal static class CalmDomeClosePatch
    {
        private static void Postfix(Vector3 p, ref EffectArea __result)
        {
            if (__result == null && CalmDomeMonsterPatch.Active) __result = PieceRewards.Find(p, true);
        }
    }

    /// <summary>Радиус купола с учётом награды генератора; ванильные значения запоминаются по экземпляру.</summary>
    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
    internal static class DomeRadiusPatch
    {
        /// <summary>
        /// Vanilla minimum (x) and maximum (y) radius per generator, captured before the first
        /// overwrite; without it, the next update would read the boosted values and the dome would
        /// grow every call.
        /// </summary>
        private static readonly Dictionary<ShieldGenerator, Vector2> Vanilla = new();
        /// <summary>
        /// Generators already logged; after the first log, another is written only when the
        /// computed maximum differs from the current field.
        /// </summary>
        private static readonly HashSet<ShieldGenerator> Logged = new();

        private static void Prefix(ShieldGenerator __instance)
        {
            // Ванильный радиус запоминается вместе с экземпляром; уничтоженные время от времени вычищаются.
            if (!Vanilla.TryGetValue(__instance, out var vanilla))
            {
                // Cleanup runs only when a new generator arrives with more than 256 cached;
                // destroyed Unity objects compare equal to null, which is how dead keys are found.
                if (Vanilla.Count > 256)
                {
                    List<ShieldGenerator> dead = new List<ShieldGenerator>();
                    foreach (var g in Vanilla.Keys) if (g == null) dead.Add(g);
                    foreach (var g in dead) { Vanilla.Remove(g); Logged.Remove(g); }
                }
                vanilla = new Vector2(__instance.m_minShieldRadius, __instance.m_maxShieldRadius);
                Vanilla[__instance] = vanilla;
            }

            // A generator without a reward passes a DomeRadius bonus of 0.
            RewardDefinition reward = PieceRewards.TryGet(__instance, out var found) ? found : null;
            BonusCalculator.DomeRadii(reward?.Bonuses.DomeRadius ?? 0, vanilla.x, vanilla.y,
                out var minimum, out var maximum);

            if (maximum != __instance.m_maxShieldRadius || !Logged.Contains(__instance))
            {
                Logged.Add(__instance);
                var z = __instance.GetComponent<ZNetView>();
                var id = z != null && z.IsValid() ? z.GetZDO().m_uid.ToString() : "?";
                Plugin.Log.LogInfo($"Щитовой генератор {id}: купол до {maximum:0.#} м (ванильный {vanilla.y:0.#} м, награда {reward?.Id ?? "нет"})");
            }

            // Written on every call, so removing a reward restores the cached vanilla radii on the
            // next update.
            __instance.m_minShieldRadius = minimum;
            __instance.m_maxShieldRadius = maximum;
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.GetHoverText))]
    internal static class CalmDomeHoverPatch
    {
        private static readonly AccessTools.FieldRef<ShieldGenerator, float> Radius
            = AccessTools.FieldRefAccess<ShieldGenerator, float>("m_radius");

        /// <summary>Дописывает к подсказке текущий радиус купола и блок награды.</summary>
        private static void Postfix(ShieldGenerator __instance, ref string __result)
        {
            // A radius of 0.05 or less is reported as an extinguished dome.
            __result += Radius(__instance) > 0.05f ? $"\nКупол сейчас: {Radius(__instance):0} м" : "\nКупол погашен";

            if (!PieceRewards.TryGet(__instance, out var reward)) return;
            __result += TooltipFormatter.PieceBlock(reward);
            // The raid warning appears only for a calm-dome reward whose dome position a raid
            // covers.
            if (reward.Bonuses.CalmDome && __instance.m_shieldDome != null
                && PieceRewards.RaidCovers(__instance.m_shieldDome.transform.position))
                __result += "\n<color=#ff5050>Набег: купол не успокаивает мобов</color>";
        }
    }
}
