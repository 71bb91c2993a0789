using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
    internal static class TooltipPatch
    {
        /// <summary>
        /// Appended to the item's own tooltip text, so its leading blank lines separate it from the
        /// existing body.
        /// </summary>
        internal const string RevokedBlock =
            "\n\n<color=#ff8080>Дар изъят судом Форсети: свойства не действуют</color>";

        private static void Postfix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item == null)
                return;
            if (!PluginConfig.Enabled.Value)
                return;

            string id = RewardTag.GetId(item.m_customData);

            if (id == null)
                return;

            // The withdrawn check comes before the catalog lookup, so a withdrawn prize shows no
            // bonus lines even when its definition is known.
            if (RevocationClient.IsRevoked(id))
            {
                // Uses the prize name when the catalog has it, and the item's own name otherwise.
                tooltip.Set(
                    RewardState.Catalog.TryGet(id, out RewardDefinition revoked)
                        ? revoked.Name
                        : item.m_shared.m_name,
                    item.GetTooltip(-1) + RevokedBlock,
                    __instance.m_tooltipAnchor,
                    Vector2.zero);

                return;
            }

            // A known prize gets its name as the title and its bonus block appended after the
            // normal tooltip.
            if (RewardState.Catalog.TryGet(id, out RewardDefinition reward))
            {
                tooltip.Set(
                    reward.Name,
                    item.GetTooltip(-1)
                        + TooltipFormatter.Block(
                            reward,
                            EffectDisplayName,
                            SkillDisplayName),
                    __instance.m_tooltipAnchor,
                    Vector2.zero);

                return;
            }

            // Metadata without a definition: a marker instead of bonus captions.
            tooltip.Set(
                item.m_shared.m_name,
                item.GetTooltip(-1) + TooltipFormatter.UnknownBlock,
                __instance.m_tooltipAnchor,
                Vector2.zero);
        }

        /// <summary>
        /// The skill's localized display name, or null when it does not resolve.
        /// </summary>
        private static string SkillDisplayName(string name)
        {
            if (Localization.instance == null)
                return null;

            // Not registered as a skill in this build: Localize hands the token back unchanged.
            string text = Localization.instance.Localize(RewardSkills.LocalizationToken(name));

            // An empty result, or one that still starts with '[' or '$', counts as unresolved and
            // yields null.
            return !string.IsNullOrEmpty(text) && text[0] != '[' && text[0] != '$' ? text : null;
        }

        /// <summary>
        /// The status effect's localized display name, or null when the effect is not in
        /// this session's catalog or has no name.
        /// </summary>
        private static string EffectDisplayName(string name)
        {
            ObjectDB odb = ObjectDB.instance;
            // Effects are looked up by the stable hash of the name, and a missing ObjectDB gives
            // null.
            StatusEffect effect = odb == null ? null : odb.GetStatusEffect(name.GetStableHashCode());

            if (effect == null || string.IsNullOrEmpty(effect.m_name) || Localization.instance == null)
                return null;

            return Localization.instance.Localize(effect.m_name);
        }
    }
}
