/*
 * Checks the ExternalRewards entry points as a calling mod uses them. On a started server world,
 * Enqueue writes an entry to the saved delivery queue, DropAt spawns a reward item at a position,
 * and CreateItem builds a tagged item. Each call returns null (or an item) on success and an error
 * text otherwise. On a client world every call is refused with a text, and no queue file is
 * written.
 */
using System.IO;
using System.Linq;
using EventRewards.Core;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Delivery
{
    /// <summary>ExternalRewards as another mod calls it, on a server and on a client.</summary>
    public class ExternalRewardsTests
    {
        [Fact]
        public void OnAServer_EnqueueDropAtAndCreateItemDoTheirWork_AndRefuseBadInput()
        {
            Player player = TestWorld.Start(DeliveryServerTests.Catalog);
            TestWorld.Tick(4, 1f);
            // The id comes from the started player. Enqueue checks ids against the server's player
            // list, so an id such as 5, which matches no player, is refused.
            long id = player.GetPlayerID();

            Assert.Null(ExternalRewards.Enqueue(id, "sword", "quest:7"));
            var entry = DeliveryServerTests.SavedQueue().Pending(null).Single();
            // The single pending entry keeps the reward, player and reason as passed. Code 1 is
            // the number of the first entry in this fresh queue.
            Assert.Equal(("sword", id, 1, "quest:7"), (entry.RewardId, entry.PlayerId, entry.Code, entry.Reason));
            // Reasons are checked by form, not just presence: "quest:7" passes, while "admin" here
            // and "hunt:x" below are refused.
            Assert.Equal("недопустимая причина «admin»", ExternalRewards.Enqueue(id, "sword", "admin"));
            Assert.Equal("награды nope нет в наборе сервера", ExternalRewards.Enqueue(id, "nope", "quest:7"));
            Assert.Equal("персонажа 5 нет в списке игроков", ExternalRewards.Enqueue(5, "sword", "quest:7"));

            var at = new Vector3(200f, 3f, 200f);
            Assert.Null(ExternalRewards.DropAt(at, "sword", "quest:7"));
            var dropped = DeliveryServerTests.ItemsNear(at).Single();
            // The dropped item's ZDO sits exactly at the requested position, and its owner is 0,
            // so it is bound to no player.
            Assert.Equal((at, "sword", 0L), (dropped.Zdo.GetPosition(), dropped.Item.RewardId, dropped.Item.OwnerId));
            Assert.Equal("недопустимая причина «hunt:x»", ExternalRewards.DropAt(at, "sword", "hunt:x"));
            Assert.Equal("награды nope нет в наборе сервера", ExternalRewards.DropAt(at, "nope", "quest:7"));

            var item = ExternalRewards.CreateItem("sword", out string error);
            Assert.Null(error);
            // The returned item carries the reward id in its custom data, and its drop prefab is
            // the catalog's base prefab.
            Assert.Equal(("sword", "SwordIron"), (RewardTag.GetId(item.m_customData), item.m_dropPrefab.name));
            Assert.Null(ExternalRewards.CreateItem("wood", out error));
            // A reward with a stack (120 here) is refused, since CreateItem makes a single item.
            Assert.Equal("награда wood — простая стопка (stack 120), а не одна вещь", error);
            Assert.Null(ExternalRewards.CreateItem("nope", out error));
            Assert.Equal("награды nope нет в наборе сервера", error);
        }

        [Fact]
        public void OnAClient_EveryCallIsRefused()
        {
            TestWorld.Start(DeliveryServerTests.Catalog);
            // Recreating the world with the server flag cleared before Start gives a client world
            // over the same config.
            GameWorld.Create(TestWorld.ConfigPath);
            ZNet.instance.m_isServer = false;
            GameWorld.Start();

            Assert.Equal("очередь доставки Event Rewards не работает", ExternalRewards.Enqueue(1, "sword", "quest:7"));
            Assert.Equal("не сервер или мир не загружен", ExternalRewards.DropAt(Vector3.zero, "sword", "quest:7"));
            Assert.Null(ExternalRewards.CreateItem("sword", out string error));
            Assert.Equal("не сервер или мир не загружен", error);
            // Refused calls on a client leave no queue file behind.
            Assert.False(File.Exists(TestWorld.File("queue.json")));
        }
    }
}
