/*
 * Holds the reward catalog on this side and derives the local player's summed bonuses and effect
 * hashes from equipped items tagged with catalog ids. The results are lazy: MarkDirty sets a flag,
 * and Current or CurrentEffectHashes recalculate on their next read. MarkDirty also flags
 * RewardEffects, so its next Tick re-syncs status effects. Revoked ids and disabled config are
 * treated as no reward at all.
 */
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards
{
    internal static class RewardState
    {
        public static RewardCatalog Catalog { get; private set; } = RewardCatalog.Empty;

        public static RewardBonuses Current
        {
            get
            {
                if (_dirty) Recalculate();
                return _current;
            }
        }

        /// <summary>
        /// The same list instance is refilled in place on each recalculation, so a caller holding
        /// it sees it change.
        /// </summary>
        public static List<int> CurrentEffectHashes
        {
            get
            {
                if (_dirty) Recalculate();
                return EffectHashes;
            }
        }

        public static void SetCatalog(RewardCatalog catalog)
        {
            Catalog = catalog ?? RewardCatalog.Empty;
            // Cached effect assets are dropped, because the new catalog may reference different
            // effects.
            RewardEffects.ClearAssetCache();
            MarkDirty();
        }

        public static void MarkDirty()
        {
            _dirty = true;
            RewardEffects.MarkDirty();
        }

        /// Награда из созданного ей предмета: пустой, чужой и неизвестный набору — false.
        public static bool TryGetReward(ItemDrop.ItemData item, out RewardDefinition def)
        {
            def = null;
            if (item == null || !PluginConfig.Enabled.Value) return false;
            // A null m_customData or a missing reward tag key both return false.
            if (item.m_customData is not { } data
                || !data.TryGetValue(RewardTag.Key, out string id)) return false;
            // Выведенная из обращения награда в бонусах и эффектах не работает.
            if (RevocationClient.IsRevoked(id)) return false;
            return Catalog.TryGet(id, out def);
        }

        public static bool IsLocal(Character character)
        {
            // Only the exact local player object counts; other players and creatures do not.
            return character != null && ReferenceEquals(character, Player.m_localPlayer);
        }

        private static void Recalculate()
        {
            // The flag is cleared before the lists are rebuilt.
            _dirty = false;

            EquippedIds.Clear();
            EffectNames.Clear();
            EffectHashes.Clear();

            var player = Player.m_localPlayer;
            // With no local player, the mod disabled or the player dead, the id list stays empty
            // and the sums below come out empty.
            if (player != null && PluginConfig.Enabled.Value && !player.IsDead())
            {
                foreach (var item in player.GetInventory().GetEquippedItems())
                {
                    var id = RewardTag.GetId(item.m_customData);
                    // Untagged items give a null id and are skipped, as are revoked ids.
                    if (id != null && !RevocationClient.IsRevoked(id)) EquippedIds.Add(id);
                }
            }

            _current = BonusCalculator.Sum(EquippedIds, Catalog);

            BonusCalculator.SumEffects(EquippedIds, Catalog, EffectNames);
            // Hashes are built with GetStableHashCode from the names, in the same order as
            // EffectNames.
            foreach (var name in EffectNames) EffectHashes.Add(name.GetStableHashCode());
        }

        private static bool _dirty = true;
        private static RewardBonuses _current = new RewardBonuses();
        private static readonly List<string> EquippedIds = new List<string>();
        private static readonly List<string> EffectNames = new List<string>();
        private static readonly List<int> EffectHashes = new List<int>();
    }
}
