/*
 * Harmony postfix on ItemData.GetDamage(int, float) that adds a reward's flat elemental damage to
 * the damage set the method returns. Items without a reward, or rewards where HasAddDamage is
 * false, keep the vanilla result. Otherwise fire, frost, poison, lightning and spirit each receive
 * their own added amount.
 */
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards.Patches
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float))]
    static class AddDamagePatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            if (!RewardState.TryGetReward(__instance, out var def)) return;
            var b = def.Bonuses;
            if (!b.HasAddDamage) return;
            __result.m_fire += b.GetAddDamage(ElementType.Fire);
            __result.m_frost += b.GetAddDamage(ElementType.Frost);
            __result.m_poison += b.GetAddDamage(ElementType.Poison);
            __result.m_lightning += b.GetAddDamage(ElementType.Lightning);
            __result.m_spirit += b.GetAddDamage(ElementType.Spirit);
        }
    }
}
