using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Ship rewards are not granted as inventory items: the player stands on a ship
    /// and binds the reward to it through the console.
    /// </summary>
    public static class ShipReward
    {
        /// <summary>The key the ship binding is stored under.</summary>
        public const string Key = "elralix.EventRewards.ship";

        /// <summary>
        /// Console usage of the ship binding command.
        /// </summary>
        public const string ShipUsage = "eventreward ship <id> | ship clear | ship (на палубе корабля)";

        /// <summary>
        /// Ordinal, so prefab names must match exactly in case.
        /// </summary>
        private static readonly HashSet<string> ShipPrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            "Raft", "Karve", "VikingShip", "VikingShip_Ashlands"
        };

        public static bool IsShipPrefab(string basePrefab)
        {
            return basePrefab != null && ShipPrefabs.Contains(basePrefab);
        }

        public static bool IsShip(RewardDefinition d) { return d != null && IsShipPrefab(d.BasePrefab); }

        /// <summary>The ship-based ids among a set of requested ones, in their given order.</summary>
        public static List<string> ShipIds(IEnumerable<string> ids, RewardCatalog catalog)
        {
            var result = new List<string>();
            // Throws if ids or catalog is null. Unknown ids are skipped without a notice.
            foreach (string id in ids)
            {
                RewardDefinition def;
                if (catalog.TryGet(id, out def) && IsShip(def))
                    result.Add(id);
            }
            return result;
        }

        /// <summary>
        /// The skip notice handed back after a reward request: ship-based ids in the
        /// payload are skipped rather than granted as items.
        /// </summary>
        public static string FormatNotItems(IList<string> ids)
        {
            return "Награды-корабли не выдаются предметом: " + string.Join(", ", ids)
                + " — встаньте на палубу корабля и введите eventreward ship <id>";
        }

        /// <summary>Null when the reward may be granted to a ship, the console reply otherwise.</summary>
        public static string ValidateTag(string id, string shipPrefab, RewardCatalog catalog)
        {
            if (shipPrefab == null)
                return "Встаньте на палубу корабля";
            RewardDefinition def;
            if (!catalog.TryGet(id, out def))
            {
                // a wrong id is answered with the rewards known for this ship,
                // so the player can fix the command themselves
                var known = new List<string>();
                foreach (RewardDefinition d in catalog.All)
                    if (d.BasePrefab == shipPrefab) known.Add(d.Id);
                return "Неизвестная награда '" + id + "'"
                    + (known.Count > 0
                        ? "; награды для " + shipPrefab + ": " + string.Join(", ", known)
                        : "; в наборе нет наград для " + shipPrefab);
            }
            // Checked before the prefab match so a non-ship id gets its own message.
            if (!IsShip(def))
                return "Награда '" + id + "' — не корабль (" + def.BasePrefab + ")";
            if (def.BasePrefab != shipPrefab)
                return "Награда '" + id + "' для корабля " + def.BasePrefab + ", а вы на " + shipPrefab;
            return null;
        }
    }
}
