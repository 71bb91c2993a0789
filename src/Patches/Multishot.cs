using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Multishot widens the projectile count of Attack.FireProjectileBurst; the fan is given its
    /// directions in Projectile.Setup.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
    internal static class MultishotBurstPatch
    {
        /// <summary>Projectiles of the burst in flight; zero between bursts. Shared with
        /// MultishotFanPatch; nonzero only between this prefix and the finalizer.</summary>
        internal static int Count;

        /// <summary>Projectiles already set up in this burst.</summary>
        internal static int Fired;

        /// <summary>Spread of the fan.</summary>
        internal static float Spread;

        /// <summary>
        /// Count reset first so a burst without a multishot reward never fans.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            Count = 0;

            if (!RewardState.IsLocal(___m_character) || !RewardState.TryGetReward(___m_weapon, out var reward))
                return;

            // A single projectile is the vanilla burst.
            if (reward.Multishot <= 1)
                return;

            // The original then fires this many projectiles, each passing through
            // Projectile.Setup.
            __instance.m_projectiles = reward.Multishot;
            Count = reward.Multishot;
            Fired = 0;
            Spread = reward.MultishotSpread;
        }

        private static System.Exception Finalizer(System.Exception __exception)
        {
            // Never leak into a later shot. Runs even when the burst throws; returning the
            // exception rethrows it unchanged.
            Count = 0;
            return __exception;
        }
    }

    /// <summary>
    /// Turns each projectile of a multishot burst around the vertical axis by its fan angle,
    /// velocity and rotation alike.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class MultishotFanPatch
    {
        private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            if (MultishotBurstPatch.Count <= 0 || !RewardState.IsLocal(owner))
                return;

            // Fired counts up once per projectile; the angle depends on its index in the burst.
            var angle = Multishot.FanAngle(MultishotBurstPatch.Fired++, MultishotBurstPatch.Count,
                MultishotBurstPatch.Spread);
            if (angle == 0f)
                return;

            // Turning about world up keeps the fan horizontal and the vertical aim unchanged.
            var turn = Quaternion.AngleAxis(angle, Vector3.up);
            velocity = turn * velocity;
            // Turning the rotation too keeps the projectile's model aligned with its new flight.
            __instance.transform.rotation = turn * __instance.transform.rotation;
        }
    }
}
