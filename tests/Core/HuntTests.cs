/*
 * Covers the hunt feature. HuntTracker turns successive trophy counts into credited progress, a
 * bounded log and per-player totals, while HuntCounter, HuntText and the JSON classes handle
 * counting, message text and persistence. Updates count only after Start, only gains above the
 * best are credited, and the goal is reported once. Settings and state files fail as a whole when
 * damaged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class HuntTests
    {
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void OnlyGainsAboveBestAreCredited()
        {
            var s = HuntState.New("h");
            // Before Start the state is inactive, so an update changes nothing.
            Assert.False(HuntTracker.Update(s, 5, "A", 10, T0).Changed);
            HuntTracker.Start(s, 3, T0);
            // Start set the baseline at 3, so reaching 6 credits 3 to player 1 under the name A.
            var up = HuntTracker.Update(s, 6, "A", 10, T0, 1, "steam_a");
            Assert.True(up.Changed && up.ProgressIncreased && !up.GoalReached);
            // Equal to the best, so nothing changes.
            Assert.False(HuntTracker.Update(s, 6, "B", 10, T0).Changed);
            // A drop is logged but credits nobody, so player 2 is never recorded.
            var down = HuntTracker.Update(s, 4, "B", 10, T0, 2);
            Assert.True(down.Changed && !down.ProgressIncreased);
            // 11 beats the best of 6 by 5, credits that to the placeholder used for a blank name,
            // and crosses the goal of 10.
            Assert.True(HuntTracker.Update(s, 11, " ", 10, T0).GoalReached);
            var after = HuntTracker.Update(s, 12, "A", 10, T0, 1, "steam_other");
            // After completion, gains are still credited but neither progress nor the goal is
            // reported again.
            Assert.True(after.Changed && !after.ProgressIncreased && !after.GoalReached);
            Assert.True(s.Completed);
            Assert.Equal(12, s.Best);
            // The placeholder holds 3 from the Start baseline plus 5; A holds 3 + 1.
            Assert.Equal("неизвестно=8,A=4", string.Join(",", HuntTracker.Participants(s).Select(p => p.Key + "=" + p.Value)));
            // The first host recorded for player 1 is kept.
            Assert.Equal(("A", 4, "steam_a"), (s.Players[1].Name, s.Players[1].Count, s.Players[1].Host));
            Assert.False(s.Players.ContainsKey(2));
            // Each log delta is the count minus the previous count: 3 at Start, then +3, −2, +7
            // and +1.
            Assert.Equal("3,3,-2,7,1", string.Join(",", s.Log.Select(l => l.Delta)));
        }

        [Fact]
        public void StartCountsFromTheCurrentNumber()
        {
            var s = HuntState.New("h");
            HuntTracker.Start(s, 5, T0);
            HuntTracker.Update(s, 2, "A", 0, T0);
            HuntTracker.Stop(s);
            HuntTracker.Start(s, 1, T0);
            // Restarting resets LastCount to the given number but keeps Best at 5.
            Assert.Equal((1, 5), (s.LastCount, s.Best));
            Assert.Equal(2, s.Log.Count);
            Assert.False(HuntTracker.CheckGoal(s, 0));
            Assert.False(HuntTracker.CheckGoal(s, 6));
            Assert.True(HuntTracker.CheckGoal(s, 5));
            // CheckGoal is true only for a positive goal that Best reaches, and only once.
            Assert.False(HuntTracker.CheckGoal(s, 5));
        }

        [Fact]
        public void LogKeepsNewestEntries()
        {
            var s = HuntState.New("h");
            HuntTracker.Start(s, 0, T0);
            for (int i = 1; i <= HuntTracker.MaxLogEntries + 10; i++)
                HuntTracker.Update(s, i % 2 == 0 ? 0 : i, "A", 0, T0);
            Assert.Equal(HuntTracker.MaxLogEntries, s.Log.Count);
            // The oldest ten updates are dropped, so the first kept entry is i = 11, with count
            // 11.
            Assert.Equal(11, s.Log[0].Count);
            // Decreases come newest first; each even i drops from i − 1 to 0, so the two latest
            // are −509 and −507.
            Assert.Equal(new[] { -509, -507 }, HuntTracker.LastDecreases(s, 2).Select(l => l.Delta));
            Assert.Empty(HuntTracker.LastDecreases(s, 0));
        }

        [Fact]
        public void TrophiesCountOnlyWhenAllMatch()
        {
            var tag = new Dictionary<string, string> { [HuntTag.Key] = "h" };
            var items = new[]
            {
                new HuntItem(7, 2, 1, 3, tag),
                new HuntItem(7, 2, 1, 4, tag),
                new HuntItem(8, 2, 1, 5, tag),
                new HuntItem(7, 3, 1, 5, tag),
                new HuntItem(7, 2, 0, 5, tag),
                new HuntItem(7, 2, 1, 5, new Dictionary<string, string> { [HuntTag.Key] = "other" }),
                new HuntItem(7, 2, 1, -5, tag),
            };
            // Only the first two items match on all four values and the tag, giving 3 + 4 = 7; a
            // negative fourth value adds nothing.
            Assert.Equal(7, HuntCounter.Count(items, 7, 2, 1, "h"));
            // Placeholders are case-sensitive, so {Count} stays as text.
            Assert.Equal("3 / 10 {Count}", HuntText.Format("{count} / {goal} {Count}", 3, 10));
        }

        [Fact]
        public void SettingsKeepDefaultsForMissingKeysAndRoundTrip()
        {
            var r = HuntSettingsJson.Parse("{'id':'spring_hunt','goal':5,'checkIntervalSeconds':1.5,'extra':1}".Replace('\'', '"'));
            Assert.True(r.Success);
            // The unknown key raises a warning, not an error, and missing keys keep their
            // defaults.
            Assert.Single(r.Warnings);
            var d = HuntSettings.Default();
            Assert.Equal(("spring_hunt", 5, 1.5f, d.TrophyPrefab, d.RewardId), (r.Settings.Id, r.Settings.Goal, r.Settings.CheckIntervalSeconds, r.Settings.TrophyPrefab, r.Settings.RewardId));
            r.Settings.AutoDeliver = true;
            r.Settings.StopMessage = "";
            string json = HuntSettingsJson.Serialize(r.Settings);
            var back = HuntSettingsJson.Parse(json);
            Assert.Empty(back.Warnings);
            Assert.Equal(json, HuntSettingsJson.Serialize(back.Settings));
            // The serialized text ends with a newline, and an empty message survives the round
            // trip.
            Assert.EndsWith("}\n", json);
        }

        [Theory]
        [InlineData("[]", 1)]
        [InlineData("{} {}", 1)]
        [InlineData("{}", 1)]
        [InlineData("{'id':'Hunt'}", 1)]
        [InlineData("{'id':'h','trophyPrefab':' '}", 1)]
        [InlineData("{'id':'h','trophyQuality':0}", 1)]
        [InlineData("{'id':'h','goal':1000001}", 1)]
        [InlineData("{'id':'h','goal':2.0}", 1)]
        [InlineData("{'id':'h','checkIntervalSeconds':0.5}", 1)]
        [InlineData("{'id':'h','rewardId':'A'}", 1)]
        [InlineData("{'id':'h','autoDeliver':'yes'}", 1)]
        [InlineData("{'id':5,'goal':0,'autoDeliver':1}", 3)]
        public void BadSettingsFailWithEveryErrorListed(string json, int errors)
        {
            var r = HuntSettingsJson.Parse(json.Replace('\'', '"'));
            Assert.False(r.Success);
            Assert.Null(r.Settings);
            // Parsing continues after the first error, so the last row reports three separate
            // faults.
            Assert.Equal(errors, r.Errors.Count);
        }

        [Fact]
        public void StateJsonRoundTripsEveryField()
        {
            var s = HuntState.New("h");
            // The chest carries extreme values, a negative UserId and uint.MaxValue, which must
            // survive the text form.
            s.Chest = new HuntChest { UserId = -4, Id = uint.MaxValue, Prefab = "piece_chest", X = 1.5f, Y = -2f, Z = 3f };
            HuntTracker.Start(s, 2, T0);
            HuntTracker.Update(s, 5, "B", 4, T0.AddMinutes(1), 8, "steam_b");
            HuntTracker.Update(s, 3, "A", 4, T0.AddMinutes(2), 7);
            s.Players[8].QueuedN = 12;
            string json = HuntStateJson.Serialize(s);
            var r = HuntStateJson.Parse(json);
            Assert.True(r.Success);
            Assert.Equal(json, HuntStateJson.Serialize(r.State));
            // Reaching 5 against goal 4 completes the hunt while it stays active; the later drop
            // to 3 sets LastCount but not Best.
            Assert.Equal((true, true, 3, 5), (r.State.Active, r.State.Completed, r.State.LastCount, r.State.Best));
            // Log entry 2 is the drop, stamped two minutes after the start.
            Assert.Equal(T0.AddMinutes(2), r.State.Log[2].Time);
        }

        [Theory]
        [InlineData("[]")]
        [InlineData("{'id':5}")]
        [InlineData("{'id':'h','best':-1}")]
        [InlineData("{'id':'h','chest':{'userId':1}}")]
        [InlineData("{'id':'h','chest':{'userId':1,'id':4294967296}}")]
        [InlineData("{'id':'h','contributions':{'A':-1}}")]
        [InlineData("{'id':'h','players':[{'playerId':0}]}")]
        [InlineData("{'id':'h','players':[{'playerId':1,'queued':-1}]}")]
        [InlineData("{'id':'h','log':[{'time':'2024-05-01','delta':1,'count':1}]}")]
        [InlineData("{'id':'h','log':[{'time':'2024-05-01T12:00:00Z','count':1}]}")]
        public void DamagedStateFileFailsWhole(string json)
        {
            var r = HuntStateJson.Parse(json.Replace('\'', '"'));
            Assert.False(r.Success);
            Assert.Null(r.State);
            // Any bad field fails the whole state with one error. This includes a chest without an
            // id, an id beyond the uint range, a negative count, and a log entry that lacks its
            // delta or its clock time.
            Assert.Single(r.Errors);
        }
    }
}
