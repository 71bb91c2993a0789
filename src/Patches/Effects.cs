/*
 * Feeds reward bonuses into the local player's damage modifiers and status effects. The
 * ApplyDamageMods postfix merges the reward resist level for eight damage types into the modifiers
 * vanilla already computed. Equipment changes mark reward state dirty and resync reward effects.
 * Two SEMan prefixes report to RewardEffects when a status effect is restarted with resetTime, and
 * the Player.Update postfix ticks effects and publishes ship speed every frame.
 */
using HarmonyLib;
using UnityEngine;
using EventRewards.Core;

namespace EventRewards.Patches
{
    // Resist — сопротивления наград сливаются с ванильными модификаторами урона в ApplyDamageMods.

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyDamageMods))]
    internal static class ResistPatch
    {
        private static void Postfix(Character ___m_character, ref HitData.DamageModifiers mods)
        {
            // Damage modifiers of every other character are left as vanilla computed them.
            if (!RewardState.IsLocal(___m_character)) return;
            var bonuses = RewardState.Current;
            // When no resist reward is active, all eight fields are skipped at once.
            if (!bonuses.HasResist) return;

            Merge(ref mods.m_blunt, bonuses.GetResist(ResistType.Blunt));
            Merge(ref mods.m_slash, bonuses.GetResist(ResistType.Slash));
            Merge(ref mods.m_pierce, bonuses.GetResist(ResistType.Pierce));
            Merge(ref mods.m_fire, bonuses.GetResist(ResistType.Fire));
            Merge(ref mods.m_frost, bonuses.GetResist(ResistType.Frost));
            Merge(ref mods.m_lightning, bonuses.GetResist(ResistType.Lightning));
            Merge(ref mods.m_poison, bonuses.GetResist(ResistType.Poison));
            Merge(ref mods.m_spirit, bonuses.GetResist(ResistType.Spirit));
        }

        /// <summary>Сливает наш уровень с ванильным модификатором — Resist.MergeVanilla.</summary>
        private static void Merge(ref HitData.DamageModifier field, ResistLevel ours)
        {
            // A None level leaves the vanilla modifier exactly as it is.
            if (ours == ResistLevel.None) return;
            // The enum is passed as an int and cast back, so Resist.MergeVanilla works on raw
            // values.
            field = (HitData.DamageModifier)Resist.MergeVanilla((int)field, ours);
        }
    }

    // Эффекты наград — синхронизация при смене экипировки и Tick на каждом кадре игрока.

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class EquipmentStatusEffectsPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // State is marked dirty first, then Sync runs with the local player.
            RewardState.MarkDirty();
            RewardEffects.Sync((Player)__instance);
        }
    }

    // Чужой перезапуск статус-эффекта с resetTime — по хешу имени или по самому эффекту.

    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    internal static class ExternalRestartByHashPatch
    {
        private static void Prefix(Character ___m_character, int nameHash, bool resetTime)
        {
            // Only restarts with resetTime on the local player are reported, identified by name
            // hash.
            if (resetTime && ___m_character == Player.m_localPlayer)
                RewardEffects.OnExternalRestart(nameHash);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class ExternalRestartByAssetPatch
    {
        private static void Prefix(Character ___m_character, StatusEffect statusEffect, bool resetTime)
        {
            // The null check comes before NameHash is read from the effect.
            if (resetTime && statusEffect != null && ___m_character == Player.m_localPlayer)
                RewardEffects.OnExternalRestart(statusEffect.NameHash());
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Effects tick with the frame delta after vanilla's own Update.
            RewardEffects.Tick(__instance, Time.deltaTime);
            ShipSpeed.Publish(__instance);
        }
    }
}
