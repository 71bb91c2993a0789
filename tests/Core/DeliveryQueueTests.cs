/*
 * Tests DeliveryQueue, the numbered list of reward deliveries, and its JSON form. Entries get
 * increasing numbers N, change state only along the checked transitions between pending, delivered
 * and cancelled, and are queried by key, age and close time. The loader rejects a damaged file as
 * a whole and keeps NextN above every loaded number.
 */
using System;
using System.Linq;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class DeliveryQueueTests
    {
        /// <summary>
        /// A fixed UTC instant, so stored times round-trip exactly.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        static string Ns(System.Collections.Generic.IEnumerable<DeliveryEntry> entries) =>
            string.Join(",", entries.Select(e => e.N));

        [Fact]
        public void PendingComeOldestFirst()
        {
            var q = new DeliveryQueue();
            q.Enqueue("a", 1, 5, null, T0);
            q.Enqueue("b", 2, 6, "admin", T0);
            q.Enqueue("c", 1, 5, "admin", T0);
            // The first entry was enqueued with a null reason and still reads as Admin.
            Assert.Equal(DeliveryReason.Admin, q.Entries[0].Reason);
            Assert.Equal(1, q.NextPending(1).N);
            // NextPending and PendingFor filter on the second Enqueue argument and Pending on the
            // third; Pending(null) returns every entry, in N order.
            Assert.Equal("1,3", Ns(q.PendingFor(1)));
            Assert.Equal("2", Ns(q.Pending(6)));
            Assert.Equal("1,2,3", Ns(q.Pending(null)));
            q.MarkDelivered(1, T0);
            // Once entry 1 is delivered, the next pending entry for that key is 3.
            Assert.Equal(3, q.NextPending(1).N);
            Assert.False(q.HasPending(9));
        }

        [Fact]
        public void EnqueueOnceFilesOneGrantPerReasonAndPlayer()
        {
            var q = new DeliveryQueue();
            Assert.NotNull(q.EnqueueOnce("a", 1, 1, "hunt:x", T0));
            Assert.Equal(CancelResult.Ok, q.Cancel(1, T0));
            // A cancelled grant still blocks a second grant with the same reason and key, so
            // EnqueueOnce returns null. A different key or reason gets the next number.
            Assert.Null(q.EnqueueOnce("b", 1, 1, "hunt:x", T0));
            Assert.Equal(2, q.EnqueueOnce("a", 2, 2, "hunt:x", T0).N);
            Assert.Equal(3, q.EnqueueOnce("a", 1, 1, "hunt:y", T0).N);
        }

        [Fact]
        public void StateMovesOnlyAlongAllowedTransitions()
        {
            var q = new DeliveryQueue();
            q.Enqueue("a", 1, 1, null, T0);
            q.Enqueue("b", 1, 1, null, T0);
            // Unmark only reopens delivered entries, and a cancelled entry can be neither
            // delivered nor cancelled again.
            Assert.False(q.Unmark(1));
            Assert.True(q.MarkDelivered(1, T0.AddMinutes(1)));
            Assert.False(q.MarkDelivered(1, T0));
            Assert.Equal(CancelResult.AlreadyDelivered, q.Cancel(1, T0));
            Assert.True(q.Unmark(1));
            Assert.Null(q.Entries[0].DeliveredAt);
            Assert.Equal(CancelResult.Ok, q.Cancel(2, T0));
            Assert.Equal(CancelResult.AlreadyCancelled, q.Cancel(2, T0));
            Assert.False(q.MarkDelivered(2, T0));
            Assert.Equal(CancelResult.NotFound, q.Cancel(3, T0));
            Assert.Equal((DeliveryState.Pending, DeliveryState.Cancelled), (q.Entries[0].State, q.Entries[1].State));
        }

        [Fact]
        public void RecentListsNewestClosedFirst()
        {
            var q = new DeliveryQueue();
            for (int i = 0; i < 5; i++)
                q.Enqueue("a", 1, i == 4 ? 2 : 1, null, T0);
            q.MarkDelivered(1, T0.AddMinutes(5));
            q.Cancel(2, T0.AddMinutes(9));
            q.MarkDelivered(3, T0.AddMinutes(5));
            q.MarkDelivered(5, T0.AddMinutes(1));
            // Only closed entries are listed, newest close time first. Entries 1 and 3 share a
            // time and 3 comes first, pending 4 never appears, and filtering on the third argument
            // drops 5.
            Assert.Equal("2,3,1,5", Ns(q.Recent(null, 10)));
            Assert.Equal("2,3", Ns(q.Recent(null, 2)));
            Assert.Equal("2,3,1", Ns(q.Recent(1, 10)));
            Assert.Empty(q.Recent(null, 0));
        }

        [Fact]
        public void ReserveNumbersSkipsAheadButNeverOverflows()
        {
            var q = new DeliveryQueue();
            q.ReserveNumbers(1000);
            Assert.Equal(1001, q.Enqueue("a", 1, 1, null, T0).N);
            q.ReserveNumbers(int.MaxValue);
            // Reserving adds to NextN: 1 + 1000 gives 1001. Adding int.MaxValue to 1002 would
            // overflow, so that call leaves NextN unchanged.
            Assert.Equal(1002, q.NextN);
        }

        [Fact]
        public void JsonRoundTripKeepsEntriesStatesAndNumbering()
        {
            var q = new DeliveryQueue();
            q.Enqueue("a", 1, 4, "hunt:x", T0);
            q.Enqueue("b", -2, 5, null, T0.AddSeconds(1));
            q.Enqueue("c", 3, 6, null, T0.AddSeconds(2));
            q.MarkDelivered(1, T0.AddHours(1));
            q.Cancel(2, T0.AddHours(2));
            q.ReserveNumbers(10);
            string json = DeliveryQueueJson.Serialize(q);
            var r = DeliveryQueueJson.Parse(json);
            Assert.True(r.Success);
            Assert.Equal(json, DeliveryQueueJson.Serialize(r.Queue));
            // Three entries leave NextN at 4, reserving 10 moves it to 14, and the file restores
            // that value.
            Assert.Equal(14, r.Queue.NextN);
            Assert.Equal(T0.AddHours(2), r.Queue.Entries[1].CancelledAt);
        }

        /// <summary>
        /// Builds a minimal pending entry with the given number.
        /// </summary>
        static string Entry(int n, string extra = "") => "{'n':" + n +
            ",'rewardId':'a','playerId':1,'state':'pending','created':'2024-05-01T12:00:00Z'" + (extra.Length > 0 ? "," + extra : "") + "}";

        [Fact]
        public void LoadSortsAndKeepsNextAboveLoaded()
        {
            var r = DeliveryQueueJson.Parse(("{'nextN':2,'entries':[" + Entry(7) + "," + Entry(3) + "]}").Replace('\'', '"'));
            Assert.Equal("3,7", Ns(r.Queue.Entries));
            // The stored nextN of 2 is below the highest loaded number, so it rises to 7 + 1 = 8.
            // Entries are sorted by N whatever their order in the file.
            Assert.Equal(8, r.Queue.NextN);
            Assert.Equal(3, r.Queue.NextPending(1).N);
            // Two entries with the same N fail the whole load.
            Assert.False(DeliveryQueueJson.Parse(("{'entries':[" + Entry(3) + "," + Entry(3) + "]}").Replace('\'', '"')).Success);
        }

        // A valid entry with one field replaced (a later duplicate key wins), or a whole file.
        [Theory]
        [InlineData("'n':0")]
        [InlineData("'rewardId':''")]
        [InlineData("'playerId':0")]
        [InlineData("'state':'lost'")]
        [InlineData("'created':null")]
        [InlineData("'created':'2024-05-01'")]
        [InlineData("'deliveredAt':5")]
        [InlineData("'state':'delivered'")]
        [InlineData("'state':'cancelled'")]
        [InlineData("[]")]
        [InlineData("{'entries':{}}")]
        [InlineData("{'entries':[1]}")]
        public void DamagedQueueFileFailsWhole(string json)
        {
            // Each fault fails the whole file with one error and no queue. Faults include a zero
            // number, an empty id, a zero player, an unknown state, a created time that is missing
            // or lacks a clock part, a numeric deliveredAt, and a delivered or cancelled state
            // without its time.
            var r = DeliveryQueueJson.Parse((json.StartsWith("'") ? "{'entries':[" + Entry(1, json) + "]}" : json).Replace('\'', '"'));
            Assert.False(r.Success);
            Assert.Null(r.Queue);
            Assert.Single(r.Errors);
        }
    }
}
