/*
 * Checks PlayerRoster's handling of player sightings, its codes and its name search, and the JSON
 * form in which PlayerRosterJson stores it. Touch and Ensure both report or return the entry for a
 * player id. A host platform is bound on the first sighting that has one, and a later different
 * host is a conflict that changes nothing. Codes count up from 1 and are never handed out again,
 * and loading a file raises the next code past every stored code. A damaged file is refused whole
 * with exactly one error.
 */
using System;
using System.Linq;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class PlayerRosterTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TouchBindsHostOnceAndReportsWhatChanged()
        {
            var roster = new PlayerRoster();
            // Player id 0 is never rostered.
            Assert.Equal(RosterChange.None, roster.Touch(0, "Zero", "h", T0));
            // The name is stored with its markup tags removed. The empty host leaves the entry
            // unbound.
            Assert.Equal(RosterChange.New, roster.Touch(10, "<b>Ivar</b>", "", T0));
            // Binding the first host counts as Updated.
            Assert.Equal(RosterChange.Updated, roster.Touch(10, "Ivar", "steam_1", T0.AddMinutes(1)));
            // A blank name does not replace the stored one, but the sighting time moves on.
            Assert.Equal(RosterChange.Seen, roster.Touch(10, "  ", "steam_1", T0.AddMinutes(2)));
            // A different host is refused, and neither the name nor LastSeen changes, which is why
            // LastSeen stays at the second minute.
            Assert.Equal(RosterChange.HostMismatch, roster.Touch(10, "Thief", "steam_2", T0.AddMinutes(3)));
            Assert.True(roster.TryGetById(10, out var e));
            Assert.Equal(("Ivar", "steam_1", T0.AddMinutes(2), 1), (e.Name, e.Host, e.LastSeen, e.Code));
            Assert.Equal(1, roster.Count);
        }

        [Fact]
        public void EnsureReturnsExistingEntryEvenOnHostConflict()
        {
            var roster = new PlayerRoster();
            // Ensure returns null for player id 0 instead of creating an entry.
            Assert.Null(roster.Ensure(0, "Zero", "h", T0));
            var created = roster.Ensure(10, "Ivar", "", T0);
            Assert.Equal(1, created.Code);
            // Ensure does not rename an existing entry, but it does bind a host when the entry has
            // none. A conflicting host still returns the same entry unchanged.
            Assert.Same(created, roster.Ensure(10, "Other", "steam_1", T0));
            Assert.Same(created, roster.Ensure(10, "Other", "steam_2", T0));
            Assert.Equal(("Ivar", "steam_1"), (created.Name, created.Host));
            Assert.True(PlayerRoster.HostConflicts(created, "steam_2"));
        }

        [Fact]
        public void UnbindAllowsRebindAndCodesAreNotReused()
        {
            var roster = new PlayerRoster();
            roster.Touch(10, "Ivar", "steam_1", T0);
            // Unbind takes a roster code, not a player id, and reports false when that code does
            // not exist.
            Assert.True(roster.Unbind(1));
            Assert.False(roster.Unbind(2));
            Assert.Equal(RosterChange.Updated, roster.Touch(10, "Ivar", "steam_2", T0));
            roster.Touch(11, "Olaf", "", T0);
            Assert.Equal(new[] { 1, 2 }, roster.Entries.Select(e => e.Code));
            // The next code stays past every code handed out so far.
            Assert.Equal(3, roster.NextCode);
        }

        [Theory]
        [InlineData("", "1,2,3")]
        [InlineData("2", "2")]
        [InlineData("@3", "3")]
        [InlineData("ivar", "1,3")]
        [InlineData("7", "3")]
        [InlineData("zz", "")]
        public void FindMatchesExactCodeFirstThenNamePart(string filter, string codes)
        {
            var roster = new PlayerRoster();
            roster.Touch(10, "Ivar", "", T0);
            roster.Touch(11, "Olaf", "", T0);
            roster.Touch(12, "IVAR77", "", T0);
            Assert.Equal(codes, string.Join(",", roster.Find(filter).Select(e => e.Code)));
        }

        [Fact]
        public void JsonRoundTripKeepsEntriesAndNextCode()
        {
            var roster = new PlayerRoster();
            roster.Touch(10, "Ivar", "steam_1", T0);
            // Negative player ids are allowed and survive the round trip.
            roster.Touch(-11, "Olaf", "", T0.AddDays(1));
            string json = PlayerRosterJson.Serialize(roster);
            var r = PlayerRosterJson.Parse(json);
            Assert.True(r.Success);
            // Serializing the parsed roster gives the same text back.
            Assert.Equal(json, PlayerRosterJson.Serialize(r.Roster));
            Assert.True(r.Roster.TryGetByCode(2, out var olaf));
            Assert.Equal((-11L, T0.AddDays(1)), (olaf.PlayerId, olaf.LastSeen));
            // The stored next code carries over, so the next new entry gets code 3.
            Assert.Equal(3, r.Roster.Ensure(12, "New", "", T0).Code);
        }

        [Theory]
        [InlineData(1, 8)]
        [InlineData(20, 20)]
        public void LoadedNextCodeOnlyRaises(int fileNext, int expected)
        {
            // With codes 7 and 3 stored, a nextCode of 1 is raised to 8, while 20 stays 20.
            var r = PlayerRosterJson.Parse(("{'nextCode':" + fileNext + ",'players':[{'code':7,'playerId':1},{'code':3,'playerId':2}]}").Replace('\'', '"'));
            Assert.Equal(expected, r.Roster.NextCode);
        }

        [Theory]
        [InlineData("[]")]
        [InlineData("{'players':{}}")]
        [InlineData("{'players':[1]}")]
        [InlineData("{'players':[{'code':0,'playerId':1}]}")]
        [InlineData("{'players':[{'code':1,'playerId':'1'}]}")]
        [InlineData("{'players':[{'code':1,'playerId':0}]}")]
        [InlineData("{'players':[{'code':1,'playerId':1,'lastSeen':'yesterday'}]}")]
        [InlineData("{'players':[{'code':1,'playerId':1},{'code':2,'playerId':1}]}")]
        [InlineData("{'players':[{'code':1,'playerId':1},{'code':1,'playerId':2}]}")]
        public void DamagedRosterFileFailsWhole(string json)
        {
            // Each case breaks one rule: the wrong root or players type, a non-object entry, code
            // 0, a player id that is a string or 0, an unreadable lastSeen, or a duplicated player
            // id or code.
            var r = PlayerRosterJson.Parse(json.Replace('\'', '"'));
            Assert.False(r.Success);
            Assert.Null(r.Roster);
            Assert.Single(r.Errors);
        }
    }
}
