using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// «Численность выстрелов» (multishot): один выстрел — веер снарядов. Префикс на
    /// FireProjectileBurst задаёт число снарядов и включает счётчик, префикс на
    /// Projectile.Setup поворачивает каждый снаряд на свой угол веера. Счётчик обнуляет
    /// финализатор, в том числе при исключении.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    static class MultishotBurstPatch
    {
        /// <summary>
        /// Shared with MultishotFanPatch. It is nonzero only between this prefix and the finalizer.
        /// </summary>
        internal static int Count;
        internal static int Fired;
        internal static float Spread;

        static void Prefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            // Reset first, so a burst without a reward never fans.
            Count = 0;
            if (!RewardState.IsLocal(___m_character)
                || !RewardState.TryGetReward(___m_weapon, out var def)
                || def.Multishot <= 1)
                return;
            // Overwrites the attack's projectile count with the reward's count.
            __instance.m_projectiles = def.Multishot;   // whole volley in one burst
            Count = def.Multishot;
            Fired = 0;
            Spread = def.MultishotSpread;
        }

        static System.Exception Finalizer(System.Exception __exception)
        {
            // Runs even when the burst throws, so a failed burst cannot fan later shots. Returning
            // the exception rethrows it unchanged.
            Count = 0;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    static class MultishotFanPatch
    {
        static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            // the counter is nonzero only inside our burst
            if (MultishotBurstPatch.Count <= 0 || !RewardState.IsLocal(owner))
                return;
            // Each projectile takes the next index, 0 up to Count-1. An angle of 0 leaves the
            // projectile unchanged.
            var angle = Multishot.FanAngle(MultishotBurstPatch.Fired++, MultishotBurstPatch.Count, MultishotBurstPatch.Spread);
            if (angle == 0f)
                return;
            // Turning about world up keeps the fan horizontal and the vertical aim unchanged.
            var turn = Quaternion.AngleAxis(angle, Vector3.up);
            velocity = turn * velocity;
            __instance.transform.rotation = turn * __instance.transform.rotation;   // direction follows the shell
        }
    }
}
