using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Grappling-hook range: a projectile that spawns a GrapplingPoint on hit flies faster by the
    /// range factor. Without a reward GrappleRangeFactor is 1.0 and nothing changes. Local player
    /// only.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class GrappleProjectilePatch
    {
        /// <summary>
        /// Range grows through launch speed, so the hook reaches farther in the same flight time.
        /// </summary>
        private static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            if (!RewardState.IsLocal(owner))
                return;

            var spawn = __instance.m_spawnOnHit;
            if (spawn == null || spawn.GetComponent<GrapplingPoint>() == null)
                return;

            // Factors of 1 or less leave the vanilla speed.
            var factor = BonusCalculator.GrappleRangeFactor(RewardState.Current.GrappleRange);
            if (factor > 1f)
                velocity *= factor;
        }
    }

    /// <summary>
    /// After Activate the point's length (m_maxLength) is set from the prefab's value times the
    /// same factor.
    /// </summary>
    [HarmonyPatch(typeof(GrapplingPoint), nameof(GrapplingPoint.Activate))]
    internal static class GrapplePointPatch
    {
        private static void Postfix(GrapplingPoint __instance, Character character)
        {
            if (!RewardState.IsLocal(character) || ZNetScene.instance == null)
                return;

            var factor = BonusCalculator.GrappleRangeFactor(RewardState.Current.GrappleRange);
            // Also false for NaN, which leaves the length untouched.
            if (!(factor > 1f))
                return;

            // Scaled from the prefab's own value, so repeated activations do not stack.
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
            var asset = prefab != null ? prefab.GetComponent<GrapplingPoint>() : null;
            if (asset != null)
                __instance.m_maxLength = asset.m_maxLength * factor;
        }
    }
}
