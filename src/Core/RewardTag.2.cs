using System.Collections.Generic;
using System.Globalization;

namespace EventRewards.Core
{
    /// <summary>
    /// The grant tags an item carries in its custom data: the reward id and the
    /// player it is bound to.
    /// </summary>
    public static class RewardTag
    {
        /// <summary>The custom data key holding the reward id.</summary>
        public const string Key = "elralix.EventRewards.id";

        /// <summary>The custom data key naming the player the piece is bound to, the decimal of their player id.</summary>
        public const string OwnerKey = "elralix.EventRewards.owner";

        /// <summary>The reward id named by an item's custom data, null when untagged or empty.</summary>
        public static string GetId(IDictionary<string, string> customData)
        {
            string value;
            // An empty id counts as untagged, the same as a missing key.
            if (customData == null || !customData.TryGetValue(Key, out value) || string.IsNullOrEmpty(value))
                return null;
            return value;
        }

        /// <summary>The owner value a player id is tagged with.</summary>
        public static string FormatOwner(long playerId)
        {
            return playerId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The player an item is bound to, 0 when untagged or when the value is damaged;
        /// a missing or unparsable value reads unclaimed.
        /// </summary>
        public static long GetOwner(IDictionary<string, string> customData)
        {
            string value;
            if (customData == null || !customData.TryGetValue(OwnerKey, out value))
                return 0;
            // A key that exists with a damaged value reads 0, the same as unclaimed, so such a
            // piece is treated as unbound.
            return ParseOwner(value);
        }

        /// <summary>The player id named by an owner value, 0 for an unparsable one.</summary>
        public static long ParseOwner(string raw)
        {
            long id;
            // Only a leading sign is accepted; spaces, thousands separators or a decimal point
            // give 0.
            return long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out id) ? id : 0;
        }

        /// <summary>Tags an item with its owner, 0 clears the binding.</summary>
        public static void SetOwner(IDictionary<string, string> customData, long playerId)
        {
            if (customData == null) return;
            if (playerId == 0)
            {
                // 0 means unclaimed, so it is stored as no key rather than "0".
                customData.Remove(OwnerKey);
                return;
            }
            customData[OwnerKey] = FormatOwner(playerId);
        }

        /// <summary>
        /// Copies the reward id and owner tags from one item's custom data to
        /// another's, skipping empty values.
        /// </summary>
        public static void CopyTags(IDictionary<string, string> from, IDictionary<string, string> to)
        {
            if (from == null || to == null) return;
            string value;
            // Existing tags in the target are overwritten only by non-empty values; an empty
            // source leaves the target's tag in place.
            if (from.TryGetValue(Key, out value) && !string.IsNullOrEmpty(value))
                to[Key] = value;
            if (from.TryGetValue(OwnerKey, out value) && !string.IsNullOrEmpty(value))
                to[OwnerKey] = value;
        }
    }
}
