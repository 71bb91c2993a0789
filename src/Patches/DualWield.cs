/*
 * Supports reward one-handed swords flagged Dual, wielded with a blade in each hand. Applies
 * detects them, and TypeForOtherMods reports them as two-handed to another plugin's equip code
 * through a transpiler. CopySwing copies attack parameters from a template weapon that is looked
 * up once per ObjectDB instance. The left-hand and back offsets live in PluginConfig, where a
 * console command can change them, and a stance patch sets the dual pose for the local player.
 */
using EventRewards.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EventRewards.Patches
{
    /// Парный меч: наградный одноручный меч, который игрок держит
    /// клинком в каждой руке.
    static class DualWield
    {
        public const string TemplatePrefab = "AxeBerzerkr"; // берётся из ObjectDB
        /// <summary>
        /// A stable hash of a fixed string, so every client computes the same key.
        /// </summary>
        public static readonly int ZdoKey = StringExtensionMethods.GetStableHashCode("ElralixDualItem");

        static ObjectDB _templateDb;
        static ItemDrop _template;
        static bool _templateWarned;

        /// <summary>
        /// Null, non-one-handed, non-reward and non-Dual items all return false.
        /// </summary>
        public static bool Applies(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                && RewardState.TryGetReward(item, out var def) && def.Dual;
        }

        /// <summary>
        /// Dual items are reported as TwoHandedWeapon; every other item keeps its real type.
        /// </summary>
        public static ItemDrop.ItemData.ItemType TypeForOtherMods(ItemDrop.ItemData item)
        {
            var type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon && Applies(item)
                ? ItemDrop.ItemData.ItemType.TwoHandedWeapon : type;
        }

        /// <summary>
        /// The template is looked up again only when the ObjectDB instance changes. A missing
        /// prefab returns null, and the warning is logged once for the whole run.
        /// </summary>
        public static ItemDrop Template()
        {
            var db = ObjectDB.instance;
            if (db == null) return null;
            if (_templateDb != db)
            {
                _templateDb = db;
                var prefab = db.GetItemPrefab(TemplatePrefab);
                _template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (_template == null && !_templateWarned)
                {
                    _templateWarned = true;
                    Plugin.Log.LogWarning("dual: шаблон атаки " + TemplatePrefab
                        + " не найден в ObjectDB — парные мечи бьют как обычные");
                }
            }
            return _template;
        }

        /// <summary>
        /// Copies only the listed swing, cost and damage-multiplier fields; every other field of
        /// the target attack keeps its own value.
        /// </summary>
        public static void CopySwing(Attack from, Attack to)
        {
            to.m_attackAnimation = from.m_attackAnimation;
            to.m_attackChainLevels = from.m_attackChainLevels;
            to.m_attackType = from.m_attackType;
            to.m_attackRange = from.m_attackRange;
            to.m_attackHeight = from.m_attackHeight;
            to.m_attackHeightChar1 = from.m_attackHeightChar1;
            to.m_attackHeightChar2 = from.m_attackHeightChar2;
            to.m_attackOffset = from.m_attackOffset;
            to.m_attackAngle = from.m_attackAngle;
            to.m_attackRayWidth = from.m_attackRayWidth;
            to.m_attackRayWidthCharExtra = from.m_attackRayWidthCharExtra;
            to.m_multiHit = from.m_multiHit;
            to.m_lowerDamagePerHit = from.m_lowerDamagePerHit;
            to.m_lastChainDamageMultiplier = from.m_lastChainDamageMultiplier;
            to.m_resetChainIfHit = from.m_resetChainIfHit;
            to.m_speedFactor = from.m_speedFactor;
            to.m_speedFactorRotation = from.m_speedFactorRotation;
            to.m_attackStamina = from.m_attackStamina;
            to.m_attackAdrenaline = from.m_attackAdrenaline;
            to.m_damageMultiplier = from.m_damageMultiplier;
            to.m_forceMultiplier = from.m_forceMultiplier;
            to.m_staggerMultiplier = from.m_staggerMultiplier;
            to.m_hitTerrain = from.m_hitTerrain;
        }

        // Смещение клинка в левой руке и за спиной: из конфига.
        public static Vector3 LeftPosition => PluginConfig.DualLeftPosition.Value;
        public static Vector3 LeftRotation => PluginConfig.DualLeftRotation.Value;
        public static bool LeftMirror => PluginConfig.DualLeftMirror.Value;
        public static Vector3 BackPosition => PluginConfig.DualBackPosition.Value;
        public static Vector3 BackRotation => PluginConfig.DualBackRotation.Value;
        public static bool BackMirror => PluginConfig.DualBackMirror.Value;

        // «back» первым словом — смещение за спиной, «hand» или ничего — левая рука.
        public static string OffsetCommand(string[] args)
        {
            var parts = new List<string>(args);
            parts.RemoveAt(0);
            bool back = parts.Count > 0 && parts[0].Equals("back", StringComparison.OrdinalIgnoreCase);
            if (back) parts.RemoveAt(0);
            else if (parts.Count > 0 && parts[0].Equals("hand", StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(0);
            var pos = back ? PluginConfig.DualBackPosition : PluginConfig.DualLeftPosition;
            var rot = back ? PluginConfig.DualBackRotation : PluginConfig.DualLeftRotation;
            var mirror = back ? PluginConfig.DualBackMirror : PluginConfig.DualLeftMirror;
            string label = back ? "спина" : "левая рука";
            if (parts.Count < 6)
                return $"dualoffset ({label}): позиция ({F(pos.Value)}), поворот ({F(rot.Value)}), зеркало {(mirror.Value ? 1 : 0)}; "
                    + "использование: eventreward dualoffset [back] <px> <py> <pz> <rx> <ry> <rz> [зеркало 0|1]";
            var values = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                    return $"dualoffset: '{parts[i]}' не число";
            pos.Value = new Vector3(values[0], values[1], values[2]);
            rot.Value = new Vector3(values[3], values[4], values[5]);
            if (parts.Count > 6) mirror.Value = parts[6] == "1" || parts[6].Equals("true", StringComparison.OrdinalIgnoreCase);
            DualLeftVisual.InvalidateAll();
            return $"dualoffset ({label}): позиция ({F(pos.Value)}), поворот ({F(rot.Value)}), зеркало {(mirror.Value ? 1 : 0)} — применено";
        }

        /// <summary>
        /// Each component is printed with up to three decimals in the invariant culture, separated
        /// by spaces.
        /// </summary>
        static string F(Vector3 v) => v.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " "
            + v.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " "
            + v.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// ShieldMeBruh (vapok.mods.shieldmebruh): его постфикс экипировки
        /// читает тип предмета — для парного меча подставляется TypeForOtherMods.
        public static void PatchShieldMeBruh(Harmony harmony)
        {
            // Does nothing unless the other plugin is loaded and its nested patch type exists. Its
            // Postfix gets a transpiler, and any exception is logged as a warning instead of
            // stopping startup.
            try
            {
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos
                    .ContainsKey("vapok.mods.shieldmebruh"))
                    return;
                var type = AccessTools.TypeByName(
                    "ShieldMeBruh.Patches.Humanoid_Patches+HumanoidEquipItemPatch");
                if (type == null) return;
                var method = AccessTools.Method(type, "Postfix");
                if (method == null)
                {
                    Plugin.Log.LogWarning("dual: у ShieldMeBruh нет "
                        + "HumanoidEquipItemPatch.Postfix — парный меч может терять руку под щит");
                    return;
                }
                harmony.Patch(method, transpiler: new HarmonyMethod(
                    typeof(ShieldMeBruhEquipTranspiler), nameof(ShieldMeBruhEquipTranspiler.Transpiler)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("dual: ShieldMeBruh не пропатчен: " + e.Message);
            }
        }
    }

    static class ShieldMeBruhEquipTranspiler
    {
        /// <summary>
        /// The transpiler hands that postfix's instructions to OneHandedWield.ReplaceTypeReads,
        /// with TypeForOtherMods as the replacement method.
        /// </summary>
        static readonly MethodInfo Target = AccessTools.Method(typeof(DualWield), nameof(DualWield.TypeForOtherMods));

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => OneHandedWield.ReplaceTypeReads(instructions, Target, "ShieldMeBruh.EquipItem.Postfix", "dual");
    }

    /// Парный меч в правой руке при пустой левой: поза парного хвата
    /// у своего игрока.
    [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
    static class DualStancePatch
    {
        /// <summary>
        /// Acts only with an empty left hand, an animation sync component, the local player and a
        /// Dual item in the right hand. It runs after vanilla setup, so the 15 written to statef
        /// and statei overrides the vanilla values.
        /// </summary>
        static void Postfix(Humanoid __instance, ItemDrop.ItemData ___m_leftItem, ItemDrop.ItemData ___m_rightItem, ZSyncAnimation ___m_zanim)
        {
            if (___m_leftItem != null || ___m_zanim == null || !RewardState.IsLocal(__instance)) return;
            if (!DualWield.Applies(___m_rightItem)) return;
            ___m_zanim.SetFloat(StateF, 15f);
            ___m_zanim.SetInt(StateI, 15);
        }

        /// <summary>
        /// The animator parameter hashes are computed once, when the class is initialized.
        /// </summary>
        static readonly int StateF = ZSyncAnimation.GetHash("statef");
        static readonly int StateI = ZSyncAnimation.GetHash("statei");
    }
}
