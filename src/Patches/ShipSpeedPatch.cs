/*
 * Scales a ship's propulsion only while its CustomFixedUpdate runs. The prefix combines a factor
 * from the ship's players and prefab bonus with any reward bonuses found through the ship's ZDO.
 * It stores the total in the shared Factor field, saves the backward, steering and steer-velocity
 * forces, then scales them. The GetSailForce postfix multiplies its result by Factor, so sail
 * force is scaled only while Factor is set. The finalizer resets Factor to 1 and restores the
 * saved forces, so all these static fields are set and cleared within one update.
 */
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Scales the boat's propulsion parameters for the duration of its own FixedUpdate:
    /// the prefix saves and scales them, and the finalizer always restores the saved values.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class ShipSpeedFixedUpdatePatch
    {
        internal static float Factor = 1f;

        private static bool _scaled;

        private static float _backwardForce;
        private static float _stearForce;
        private static float _stearVelForceFactor;

        private static void Prefix(
            Ship __instance,
            ZNetView ___m_nview,
            List<Player> ___m_players)
        {
            // Reset first, so any early return below leaves the finalizer nothing to restore and
            // the sail postfix sees no scaling.
            _scaled = false;
            Factor = 1f;

            if (!PluginConfig.Enabled.Value) return;
            if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            if (___m_players == null || ___m_players.Count == 0) return;

            ZDO zdo = ___m_nview.GetZDO();

            // The return value is ignored; the code relies on reward being null when no reward is
            // found, which leaves only the base factor.
            ShipRewards.TryGet(zdo, out RewardDefinition reward);

            float total = BonusCalculator.CombinedShipSpeedFactor(
                ShipSpeed.Best(___m_players),
                ShipSpeed.PrefabBonus(zdo));
            // Rowing uses the total, times an extra row factor when a reward exists; for example,
            // a total of 1.2 and a row factor of 1.5 give 1.8.
            float row = total;
            float rudder = 1f;

            if (reward != null)
            {
                total *= BonusCalculator.ShipSpeedFactor(reward.Bonuses.ShipSpeed);
                row = total * BonusCalculator.RowForceFactor(reward.Bonuses.RowSpeed);
                rudder = BonusCalculator.RudderFactor(reward.Bonuses.Rudder);
            }

            // With nothing to change, no forces are saved or touched and _scaled stays false.
            if (total == 1f && row == 1f && rudder == 1f) return;

            Factor = total;
            _scaled = true;

            _backwardForce = __instance.m_backwardForce;
            _stearForce = __instance.m_stearForce;
            _stearVelForceFactor = __instance.m_stearVelForceFactor;
            __instance.m_backwardForce = _backwardForce * row;
            // Steering force takes both the rudder and row factors; steer-velocity takes only the
            // rudder factor.
            __instance.m_stearForce = _stearForce * rudder * row;
            __instance.m_stearVelForceFactor = _stearVelForceFactor * rudder;
        }

        private static void Finalizer(Ship __instance)
        {
            // A Harmony finalizer runs even if the update throws, so neither Factor nor scaled
            // forces carry over to the next ship's update.
            Factor = 1f;

            if (!_scaled) return;
            _scaled = false;

            __instance.m_backwardForce = _backwardForce;
            __instance.m_stearForce = _stearForce;
            __instance.m_stearVelForceFactor = _stearVelForceFactor;
        }
    }

    /// <summary>
    /// Scales the sail force by the factor set during the FixedUpdate block above.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    internal static class ShipSailForcePatch
    {
        private static void Postfix(ref Vector3 __result)
        {
            float factor = ShipSpeedFixedUpdatePatch.Factor;

            // Factor is 1 outside a scaled update, so the sail force is left unchanged there.
            if (factor != 1f) __result *= factor;
        }
    }
}
