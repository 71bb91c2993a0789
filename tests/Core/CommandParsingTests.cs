/*
 * Covers the argument parsers and validators behind the give, revoke and unrevoke commands, plus
 * PlayerCode. The parsers only turn text into ids, counts and targets. The Validate methods then
 * check these against an in-memory catalog and a one-player roster, and return either an error or
 * the resolved definitions and player, never both.
 */
using System;
using System.Collections.Generic;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class CommandParsingTests
    {
        /// <summary>
        /// Twenty-one ids, one more than either give or revoke accepts.
        /// </summary>
        const string TwentyOne = "a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a,a";

        /// <summary>
        /// Splits on '|', so each row can spell out a whole argument array in one string.
        /// </summary>
        static string[] Args(string joined) => joined.Split('|');

        // Arguments are '|'-separated; the result is "ids;count;code", or null for an error.
        [Theory]
        [InlineData("a", "a;1;")]
        [InlineData("a|5", "a;5;")]
        [InlineData("a,b|@3", "a,b;1;3")]
        [InlineData("a|,|b", "a,b;1;")]
        [InlineData("a,||b|2", "a,b;2;")]
        [InlineData(" a , b ", "a,b;1;")]
        [InlineData("a|b", null)]
        [InlineData("a|0", null)]
        [InlineData("a|21", null)]
        [InlineData("a|-3", null)]
        [InlineData("a|99999999999", null)]
        [InlineData("a,,b", null)]
        [InlineData("@5", null)]
        [InlineData("@5|a", null)]
        [InlineData("a|@x", null)]
        [InlineData("a|2|@3", null)]
        [InlineData("", null)]
        [InlineData(TwentyOne, null)]
        public void GiveParsesIdsCountAndCode(string args, string expected)
        {
            // Ids may span arguments only when a comma joins them, as in a|,|b. A second id with
            // no comma, an empty id between commas, a count outside 1 to 20, or a count together
            // with a code all fail, and the code must follow the ids.
            var r = GiveCommand.Parse(Args(args));
            Assert.Equal(expected, r.Ok ? r.IdList + ";" + r.Count + ";" + r.Code : null);
            // Error is set exactly when Ok is false.
            Assert.Equal(r.Ok, r.Error == null);
        }

        [Theory]
        [InlineData("list", "List::")]
        [InlineData("LIST", "List::")]
        [InlineData("a,b|@4", "Revoke:a,b:@4")]
        [InlineData("a|,b,a| ALL ", "Revoke:a,b:all")]
        [InlineData("list|all", "Revoke:list:all")]
        [InlineData("a", null)]
        [InlineData("a|b|@4", null)]
        [InlineData("a|@4|all", null)]
        [InlineData("a,|@4", null)]
        [InlineData(TwentyOne + "|all", null)]
        public void RevokeParsesIdsAndTarget(string args, string expected)
        {
            // A lone list is matched in any case; with a target after it, list is just an id.
            // Revoke needs exactly one target, @code or all, in any case and with padding trimmed.
            // Repeated ids merge in first-seen order.
            var r = RevokeCommand.ParseRevoke(Args(args));
            Assert.Equal(expected, r.Ok ? r.Action + ":" + r.IdList + ":" + r.Target : null);
        }

        [Theory]
        [InlineData("#3", 3)]
        [InlineData("12", 12)]
        [InlineData("#0", 0)]
        [InlineData("##3", 0)]
        [InlineData("#3|x", 0)]
        [InlineData("#000000007", 7)]
        [InlineData("#-3", 0)]
        [InlineData("#1234567890", 0)]
        [InlineData("", 0)]
        public void UnrevokeTakesOneNumber(string args, int expected)
        {
            // One optional #, then digits; leading zeros are accepted and ten digits fail.
            var r = RevokeCommand.ParseUnrevoke(Args(args));
            Assert.Equal(expected, r.Ok ? r.N : 0);
        }

        [Theory]
        [InlineData("@4", 4)]
        [InlineData("4", 4)]
        [InlineData("@04", 4)]
        [InlineData("@1234567890", 0)]
        [InlineData("@@4", 0)]
        [InlineData("@0", 0)]
        [InlineData("@ 4", 0)]
        [InlineData("@\u0663", 0)]
        [InlineData(null, 0)]
        public void PlayerCodeIsOneToNineAsciiDigits(string arg, int expected)
        {
            // A valid code is an optional @ followed by one to nine ASCII digits with a nonzero
            // value. Other digit scripts, inner spaces and null fail.
            Assert.Equal(expected != 0, PlayerCode.TryParse(arg, out int code));
            Assert.Equal(expected, expected != 0 ? code : 0);
        }

        /// <summary>
        /// gen sits on a base that delivery refuses to hand out as an item.
        /// </summary>
        static RewardCatalog Catalog() => new RewardCatalog(new List<RewardDefinition>
        {
            new RewardDefinition("a", "Sword", "A", "", null),
            new RewardDefinition("b", "Axe", "B", "", null),
            new RewardDefinition("gen", "piece_shieldgenerator", "G", "", null),
        });

        static PlayerRoster Roster()
        {
            var roster = new PlayerRoster();
            // Player 77 is the only entry; @1 resolves to it and @2 to nobody.
            roster.Touch(77, "Ivar", "h", DateTime.UtcNow);
            return roster;
        }

        // Expected: "ids " + the ids delivered or revoked + ";", or the start of the error.
        [Theory]
        [InlineData("b,a,b", "@1", "ids b,a,b;")]
        [InlineData("a,x,y,x", "@1", "Неизвестные награды: x, y — ничего не выдано")]
        [InlineData("x", "@9", "Неизвестная награда 'x' — ничего не выдано")]
        [InlineData("a", "@x", "Код игрока '@x'")]
        [InlineData("a,gen", "@1", "Награды-корабли и награды-постройки не выдаются предметом: gen")]
        [InlineData("a", "@2", "Нет игрока с кодом @2")]
        public void DeliveryIsValidatedBeforeAnythingIsQueued(string ids, string code, string expected)
        {
            // Delivery keeps the requested order and duplicates, as in b,a,b. Unknown ids are
            // reported once each, in first-seen order. All checks run before defs or player is
            // set, so an error leaves both null.
            string error = GiveCommand.ValidateDelivery(ids, code, Catalog(), Roster(), out var defs, out var player);
            Assert.StartsWith(expected, error ?? "ids " + string.Join(",", defs.ConvertAll(d => d.Id)) + ";");
            Assert.Equal(error == null ? 77 : 0, player?.PlayerId ?? 0);
            Assert.Equal(error == null, defs != null);
        }

        [Theory]
        [InlineData("a,a,b", "all", "ids a,b;")]
        [InlineData("b,a,b", "@1", "ids b,a;")]
        [InlineData("a,x", "all", "Неизвестная награда 'x'")]
        [InlineData("a", "@2", "Нет игрока с кодом @2")]
        [InlineData("a", "everyone", "Укажите, у кого изъять")]
        public void RevocationIsValidatedAndIdsCollapsed(string ids, string target, string expected)
        {
            // Revocation merges duplicates in first-seen order, and all leaves player null. A
            // target that is neither all nor a known code is rejected.
            string error = RevokeCommand.Validate(ids, target, Catalog(), Roster(), out var list, out var player);
            Assert.StartsWith(expected, error ?? "ids " + string.Join(",", list) + ";");
            Assert.Equal(error == null && target.StartsWith("@") ? 77 : 0, player?.PlayerId ?? 0);
        }
    }
}
