using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// «Дальность кошки» — длина одного заброса. Множитель берётся из
    /// RewardState.Current; без награды GrappleRangeFactor равен 1.0 и ничего не меняется.
    /// Только для локального игрока.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    static class GrappleProjectilePatch
    {
        static void Prefix(Projectile __instance, Character owner, ref Vector3 velocity)
        {
            // cheap identity checks come first, the prefab reads last
            if (!RewardState.IsLocal(owner))
                return;
            var spawn = __instance.m_spawnOnHit;
            // Only projectiles that spawn a GrapplingPoint on hit are grapple throws.
            if (spawn == null || spawn.GetComponent<GrapplingPoint>() == null)
                return;
            var factor = BonusCalculator.GrappleRangeFactor(RewardState.Current.GrappleRange);
            // A factor of 1 or less leaves the throw alone. A factor of 1.5 throws 50% faster.
            if (factor > 1f)
                velocity *= factor;
        }
    }

    /// <summary>
    /// После Activate длина точки зацепа (m_maxLength) ставится от значения префаба,
    /// умноженного на тот же множитель.
    /// </summary>
    [HarmonyPatch(typeof(GrapplingPoint), "Activate")]
    static class GrapplePointPatch
    {
        static void Postfix(GrapplingPoint __instance, Character character)
        {
            if (!RewardState.IsLocal(character) || ZNetScene.instance == null)
                return;
            var factor = BonusCalculator.GrappleRangeFactor(RewardState.Current.GrappleRange);
            // Written as a negation so that NaN also returns.
            if (!(factor > 1f))
                return;

            // Scales from the prefab value, not from this instance's current value, so repeated
            // Activate calls never compound. A prefab length of 20 at 1.5 gives 30 every time.
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
            var original = prefab != null ? prefab.GetComponent<GrapplingPoint>() : null;
            if (original != null)
                __instance.m_maxLength = original.m_maxLength * factor;
        }
    }
}
