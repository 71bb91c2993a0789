/*
 * Checks RevocationList, which holds numbered revocations of reward ids, and its JSON form. An
 * entry applies either to everyone or to one player. Cancelling keeps the entry and its number,
 * and only active entries count in lookups and stored ids. Add and a successful Cancel each
 * increase Revision, numbers are never reused, and loading a file raises the next number past the
 * highest stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class RevocationListTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Key's newline-joined form with commas in place of the newlines, to compare against short
        /// expected strings.
        /// </summary>
        static string Sorted(IEnumerable<string> ids) => RevocationList.Key(ids.ToList()).Replace("\n", ",");

        [Fact]
        public void AddCollapsesIdsAndCancelKeepsTheNumber()
        {
            var list = new RevocationList();
            // Empty ids and duplicates are dropped. With player 0 and code 0 the entry applies to
            // everyone and gets number 1.
            var all = list.Add(new[] { "a", "", "b", "a" }, 0, 7, "x", T0);
            Assert.Equal(new[] { "a", "b" }, all.RewardIds);
            Assert.Equal((1, 0, true), (all.N, all.Code, all.IsAll));
            Assert.Equal(2, list.Add(new[] { "c" }, 5, 7, null, T0).N);
            Assert.Equal(2, list.Revision);
            // Only the successful cancel raises Revision, from 2 to 3. Repeated and unknown
            // numbers return their own results and change nothing.
            Assert.Equal(UnrevokeResult.Ok, list.Cancel(1, T0));
            Assert.Equal(UnrevokeResult.AlreadyCancelled, list.Cancel(1, T0));
            Assert.Equal(UnrevokeResult.NotFound, list.Cancel(9, T0));
            Assert.Equal(3, list.Revision);
            Assert.Equal(2, list.Entries.Count);
            // The cancelled entry still holds its number, so the next one is 3.
            Assert.Equal(3, list.Add(new[] { "d" }, 0, 0, null, T0).N);
            // Only active entries give stored ids, so the cancelled a and b are left out.
            Assert.Equal("c,d", Sorted(list.IdsForStorage()));
            // An entry with no ids could not be loaded back, so it is never made.
            Assert.Throws<ArgumentException>(() => list.Add(new[] { "", null }, 0, 0, null, T0));
            Assert.Equal(3, list.Entries.Count);
            Assert.True(RevocationJson.Parse(RevocationJson.Serialize(list)).Success);
        }

        [Theory]
        [InlineData(5, "a,b,c")]
        [InlineData(6, "a,b,d")]
        [InlineData(7, "a,b")]
        [InlineData(0, "a,b")]
        public void PlayerIdsJoinAllAndOwnActive(long playerId, string ids)
        {
            var list = new RevocationList();
            // Entries 1, 2 and 6 apply to everyone, 3 to player 5, and 4 and 5 to player 6.
            // Cancelling 5 and 6 removes e and f. A player gets the everyone-ids plus their own
            // active ones, and player 0 gets only the everyone-ids.
            list.Add(new[] { "a" }, 0, 0, null, T0);
            list.Add(new[] { "b" }, 0, 0, null, T0);
            list.Add(new[] { "c" }, 5, 1, null, T0);
            list.Add(new[] { "d" }, 6, 2, null, T0);
            list.Add(new[] { "e" }, 6, 2, null, T0);
            list.Add(new[] { "f" }, 0, 0, null, T0);
            list.Cancel(5, T0);
            list.Cancel(6, T0);
            Assert.Equal(ids, Sorted(list.IdsForPlayer(playerId)));
        }

        [Theory]
        [InlineData(5, 0, 3)]
        [InlineData(0, 5, 3)]
        [InlineData(6, 0, 1)]
        [InlineData(0, 0, 1)]
        public void OwnEntryWinsOverEarliestForAll(long ownerMarker, long graveOwner, int expectedN)
        {
            var list = new RevocationList();
            // Entries 1 and 2 apply to everyone and 3 and 4 to player 5. If either the owner
            // marker or the grave owner is 5, the earliest own entry, 3, wins. Otherwise the
            // earliest everyone entry, 1, applies. EntryForPlayer gets the same result from the
            // sum, since one of the two is always 0.
            list.Add(new[] { "a" }, 0, 0, null, T0);
            list.Add(new[] { "a" }, 0, 0, null, T0);
            list.Add(new[] { "a" }, 5, 1, null, T0);
            list.Add(new[] { "a" }, 5, 1, null, T0);
            Assert.Equal(expectedN, list.EntryForStored("a", ownerMarker, graveOwner).N);
            Assert.Equal(expectedN, list.EntryForPlayer("a", ownerMarker + graveOwner).N);
            Assert.Null(list.EntryForStored("b", ownerMarker, graveOwner));
        }

        [Fact]
        public void CancelledEntryNoLongerApplies()
        {
            var list = new RevocationList();
            list.Add(new[] { "a" }, 5, 1, null, T0);
            list.Cancel(1, T0);
            // After the cancel nothing matches, even with both owner values equal to the entry's
            // player.
            Assert.Null(list.EntryForStored("a", 5, 5));
            Assert.Null(list.EntryForPlayer("a", 5));
            Assert.False(list.HasActive);
        }

        [Fact]
        public void JsonRoundTripKeepsEntriesAndNumbering()
        {
            var list = new RevocationList();
            var e = list.Add(new[] { "a", "b" }, 5, 3, "Ivar", T0);
            e.Announced.Add(9);
            e.Announced.Add(2);
            e.RemovedFromPlayers = 4;
            list.Add(new[] { "c" }, 0, 0, null, T0);
            list.Cancel(2, T0.AddHours(1));
            // ReserveNumbers moves the next number from 3 up by 5 to 8, and the round trip keeps
            // it.
            list.ReserveNumbers(5);
            string json = RevocationJson.Serialize(list);
            var r = RevocationJson.Parse(json);
            Assert.True(r.Success);
            Assert.Equal(json, RevocationJson.Serialize(r.List));
            Assert.Equal(8, r.List.NextN);
            // Announced is a set, so its order does not matter.
            Assert.True(r.List.Entries[0].Announced.SetEquals(new long[] { 2, 9 }));
        }

        static string Entry(int n, string extra) => "{'n':" + n +
            ",'rewardIds':['a'],'scope':'all','state':'active','created':'2024-05-01T12:00:00Z'," + extra + "}";

        [Fact]
        public void LoadSortsByNumberAndScopeAllDropsThePlayer()
        {
            // Later duplicate keys override the entry's fields, giving rewardIds with a duplicate,
            // a player id on an everyone entry, and announced values that are not all positive
            // numbers.
            const string Extra = "'rewardIds':['a','a'],'playerId':5,'announced':[0,'x',4]";
            var r = RevocationJson.Parse(("{'nextN':1,'entries':[" + Entry(4, Extra) + "," + Entry(2, Extra) + "]}").Replace('\'', '"'));
            // Entries are sorted by number, and nextN 1 is raised past the highest number, 4. The
            // everyone scope drops the player id, the duplicate id collapses, and announced keeps
            // only 4.
            Assert.Equal(new[] { 2, 4 }, r.List.Entries.Select(e => e.N));
            Assert.Equal(5, r.List.NextN);
            Assert.True(r.List.Entries[0].IsAll);
            Assert.Equal(new[] { "a" }, r.List.Entries[0].RewardIds);
            Assert.Equal(new long[] { 4 }, r.List.Entries[0].Announced);
            // Two entries with the same number fail the whole file.
            Assert.False(RevocationJson.Parse(("{'entries':[" + Entry(2, Extra) + "," + Entry(2, Extra) + "]}").Replace('\'', '"')).Success);
        }

        // A valid entry with one field replaced (a later duplicate key wins), or a whole file.
        [Theory]
        [InlineData("'n':0")]
        [InlineData("'rewardIds':[]")]
        [InlineData("'rewardIds':['']")]
        [InlineData("'scope':'one'")]
        [InlineData("'scope':'player','playerId':0")]
        [InlineData("'state':'gone'")]
        [InlineData("'created':'2024-05-01'")]
        [InlineData("'state':'cancelled'")]
        [InlineData("[]")]
        [InlineData("{'entries':{}}")]
        public void DamagedRevocationFileFailsWhole(string json)
        {
            // Field overrides are put into an otherwise valid entry, and whole documents are
            // parsed as given. Each case must fail with exactly one error and no list.
            var r = RevocationJson.Parse((json.StartsWith("'") ? "{'entries':[" + Entry(1, json) + "]}" : json).Replace('\'', '"'));
            Assert.False(r.Success);
            Assert.Null(r.List);
            Assert.Single(r.Errors);
        }
    }
}
