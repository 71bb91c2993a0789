using System.Collections.Generic;
using System.Globalization;

namespace EventRewards.Core
{
    /// <summary>
    /// Метка награды и её владельца в ItemData.m_customData.
    /// </summary>
    public static class RewardTag
    {
        /// <summary>
        /// The custom data key holding the reward id.
        /// Items tagged under a different key would no longer be found by GetId.
        /// </summary>
        public const string Key = "elralix.EventRewards.id";

        /// <summary>The custom data key naming the player the piece is bound to, the decimal of their player id.</summary>
        public const string OwnerKey = "elralix.EventRewards.owner";
        /// <summary>
        /// A missing or empty id both give null.
        /// </summary>
        public static string GetId(IDictionary<string, string> customData)
        {
            if (customData == null || !customData.TryGetValue(Key, out string id) || string.IsNullOrEmpty(id))
            {
                return null;
            }
            return id;
        }

        /// <summary>The owner value a player id is tagged with.</summary>
        public static string FormatOwner(long playerId) => playerId.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// 0 means no owner and is returned for a missing key or an unreadable value.
        /// </summary>
        public static long GetOwner(IDictionary<string, string> customData)
        {
            if (customData == null || !customData.TryGetValue(OwnerKey, out string raw))
            {
                return 0;
            }

            // A key that exists with a damaged value reads 0, the same as unclaimed, so such a
            // piece is treated as unbound.
            return ParseOwner(raw);
        }

        /// <summary>
        /// Нечисловое значение даёт 0.
        /// </summary>
        public static long ParseOwner(string raw)
        {
            // Only an optional leading sign is accepted. "-42" gives -42, while " 42", a group
            // separator or null give 0.
            if (!long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long owner))
            {
                return 0;
            }

            return owner;
        }

        /// <summary>Tags an item with its owner, 0 clears the binding.</summary>
        public static void SetOwner(IDictionary<string, string> customData, long playerId)
        {
            if (customData == null)
            {
                return;
            }

            // 0 is never stored; the key is removed instead, and GetOwner reads that back as 0.
            if (playerId == 0)
            {
                customData.Remove(OwnerKey);
                return;
            }

            customData[OwnerKey] = FormatOwner(playerId);
        }

        /// <summary>
        /// Переносит метки награды на другой предмет.
        /// </summary>
        public static void CopyTags(IDictionary<string, string> from, IDictionary<string, string> to)
        {
            if (from == null || to == null)
            {
                return;
            }

            // Empty values are skipped and leave whatever the target already holds.
            if (from.TryGetValue(Key, out string id) && !string.IsNullOrEmpty(id))
            {
                to[Key] = id;
            }

            if (from.TryGetValue(OwnerKey, out string owner) && !string.IsNullOrEmpty(owner))
            {
                to[OwnerKey] = owner;
            }
        }
    }
}
