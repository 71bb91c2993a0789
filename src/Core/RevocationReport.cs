/*
 * Turns a client's list of (reward id, count) pairs into removals the server accepts for one
 * player, then picks which of them that player should be told about. Accept sums counts per id in
 * first-seen order. TakeUnannounced marks the player on each entry so later reports for the same
 * entry stay silent.
 */
using System.Collections.Generic;

namespace EventRewards.Core
{
    public sealed class AcceptedRemoval
    {
        public RevocationEntry Entry;
        public string RewardId;
        public int Count;
    }

    public static class RevocationReport
    {
        // A report carries a handful of distinct ids; Count comes from the
        // client and is capped so the sum below can never overflow.
        public const int MaxPairs = 20;
        public const int MaxCountPerId = 100;

        public static List<AcceptedRemoval> Accept(
            RevocationList list,
            long playerId,
            IEnumerable<KeyValuePair<string, int>> pairs,
            List<string> rejected)
        {
            var acceptedCounts = new Dictionary<string, int>(System.StringComparer.Ordinal);
            var order = new List<string>();
            int seen = 0;
            if (pairs != null && list != null && playerId != 0)
            {
                foreach (var pair in pairs)
                {
                    // The cap counts every pair read, including skipped and rejected ones, so a
                    // report of 25 pairs is read only up to its 20th.
                    if (++seen > MaxPairs)
                        break;
                    if (string.IsNullOrEmpty(pair.Key) || pair.Value <= 0)
                        continue;
                    if (list.EntryForPlayer(pair.Key, playerId) == null)
                    {
                        // An id is rejected only when the list has no entry for this player, and
                        // it is added to rejected once however often it repeats.
                        if (rejected != null && !rejected.Contains(pair.Key))
                            rejected.Add(pair.Key);
                        continue;
                    }
                    if (!acceptedCounts.TryGetValue(pair.Key, out int current))
                        order.Add(pair.Key);
                    // Each value is clamped before adding and the sum clamped again, so current
                    // stays at most 100 and current + 100 cannot overflow. For ("A",70) then
                    // ("A",50) the total is min(100, 120) = 100.
                    acceptedCounts[pair.Key] = System.Math.Min(MaxCountPerId, current + System.Math.Min(pair.Value, MaxCountPerId));
                }
            }
            var result = new List<AcceptedRemoval>();
            foreach (var id in order)
                result.Add(new AcceptedRemoval { Entry = list.EntryForPlayer(id, playerId), RewardId = id, Count = acceptedCounts[id] });
            return result;
        }

        // Which of the accepted removals is THIS player's to hear about NOW:
        // each entry is announced at most once per player.
        public static List<AcceptedRemoval> TakeUnannounced(
            List<AcceptedRemoval> accepted, long playerId)
        {
            var result = new List<AcceptedRemoval>();
            if (accepted == null || playerId == 0)
                return result;
            var taken = new HashSet<RevocationEntry>();
            foreach (var removal in accepted)
            {
                if (removal.Entry == null)
                    continue;
                // Further removals of an entry already taken in this call pass. Otherwise the
                // removal passes only when Announced.Add(playerId) returns true.
                if (!taken.Contains(removal.Entry) && !removal.Entry.Announced.Add(playerId))
                    continue;
                taken.Add(removal.Entry);
                result.Add(removal);
            }
            return result;
        }
    }
}
