using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Which items an entry matches and how many copies were removed. An item
    /// without a reward id belongs to none and is never selected, nor counted.
    /// </summary>
    public static class RevocationMatch
    {
        /// <summary>
        /// Returns an empty list for null items or an empty id set; ids is matched through its own
        /// Contains, so its comparer decides.
        /// </summary>
        public static List<T> Select<T>(IEnumerable<T> items, Func<T, string> rewardIdOf, ICollection<string> ids)
        {
            var result = new List<T>();
            if (items == null || ids == null || ids.Count == 0)
                return result;
            foreach (var item in items)
            {
                var id = rewardIdOf(item);
                if (id != null && ids.Contains(id))
                    result.Add(item);
            }
            return result;
        }

        /// <summary>Stacks of one id summed, in first-seen order.</summary>
        public static List<KeyValuePair<string, int>> Count<T>(IEnumerable<T> removed, Func<T, string> rewardIdOf, Func<T, int> stackOf)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var item in removed)
            {
                var id = rewardIdOf(item);
                if (id == null)
                    continue;
                if (!counts.TryGetValue(id, out int current))
                    order.Add(id);
                // A stack size of zero or less counts as one copy, so a removed item is never
                // reported as zero.
                counts[id] = current + Math.Max(1, stackOf(item));
            }
            var result = new List<KeyValuePair<string, int>>();
            foreach (var id in order)
                result.Add(new KeyValuePair<string, int>(id, counts[id]));
            return result;
        }
    }
}
