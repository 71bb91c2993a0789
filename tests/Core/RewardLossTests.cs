/*
 * Checks RewardLoss: which catalog rewards count as lost, how a player name is cleaned, and how a
 * message template is filled in. The catalog is built in memory with one reward destroyed on death
 * and one dropped.
 */
using System.Collections.Generic;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class RewardLossTests
    {
        [Theory]
        [InlineData("gone", LossCheck.Ok)]
        [InlineData("kept", LossCheck.NotDestroy)]
        [InlineData("other", LossCheck.UnknownId)]
        [InlineData("", LossCheck.UnknownId)]
        [InlineData(null, LossCheck.UnknownId)]
        public void OnlyAKnownDestroyRewardIsALoss(string id, LossCheck expected)
        {
            var catalog = new RewardCatalog(new List<RewardDefinition>
            {
                new RewardDefinition("gone", "S", "G", "", null, onDeath: DeathFate.Destroy),
                new RewardDefinition("kept", "S", "K", "", null, onDeath: DeathFate.Drop),
            });
            // The definition is given out for every known id, including one that is only dropped.
            // A null catalog makes every id unknown.
            Assert.Equal(expected, RewardLoss.Check(id, catalog, out var def));
            Assert.Equal(expected == LossCheck.UnknownId, def == null);
            Assert.Equal(LossCheck.UnknownId, RewardLoss.Check("gone", null, out _));
        }

        [Theory]
        [InlineData("<b>Ivar</b>", "Ivar")]
        [InlineData("<<b>>Ivar", "Ivar")]
        [InlineData("a<color=red", "acolor=red")]
        [InlineData("  Ivar \n\t the\u0001Bold  ", "Ivar the Bold")]
        [InlineData("", "?")]
        [InlineData(null, "?")]
        [InlineData("<i></i> \n", "?")]
        [InlineData("123456789012345678901234567890123456789012345678XYZ", "123456789012345678901234567890123456789012345678")]
        [InlineData("12345678901234567890123456789012345678901234567\U0001F600", "12345678901234567890123456789012345678901234567")]
        public void NameIsStrippedOfTagsAndControlsAndCut(string raw, string expected)
        {
            Assert.Equal(expected, RewardLoss.Sanitize(raw));
        }

        [Theory]
        [InlineData("{player} lost {reward}!", "<b>Ivar</b>", "Axe", "Ivar lost Axe!")]
        [InlineData("{reward}{reward} {play", "Ivar", "A", "AA {play")]
        [InlineData("{player}", "{reward}", "Axe", "{reward}")]
        [InlineData("  ", "Ivar", "Axe", "")]
        [InlineData(null, "Ivar", "Axe", "")]
        public void MessageFillsTheTemplateOnce(string template, string player, string reward, string expected)
        {
            Assert.Equal(expected, RewardLoss.FormatMessage(template, player, reward));
        }
    }
}
