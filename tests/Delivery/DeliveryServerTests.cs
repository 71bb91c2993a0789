/*
 * Runs the reward delivery server inside the TestWorld engine harness: it starts a world from a
 * reward catalog, advances time in ticks, runs console commands and reads the players.json and
 * queue.json files from the config folder. Delivery waits until a player has been seen for some
 * seconds and has stood still. Before announcing, it saves the queue, and if that save fails it
 * takes the spawned item back. Recovery tests restart the world in the same folder to show how
 * missing or unreadable files are handled. The expected texts are the plugin's Russian console and
 * message output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using EventRewards.Core;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Delivery
{
    /// <summary>The delivery server as an admin and the players meet it: the roster, give @code,
    /// the ZNet.Update delivery, queue, cancel and the recovery of its files.</summary>
    public class DeliveryServerTests
    {
        /// <summary>
        /// The wood reward has a stack of 120, larger than a single stack of the prefab, which is
        /// how the test sees the split.
        /// </summary>
        internal const string Catalog = "{\"rewards\":[{\"id\":\"sword\",\"basePrefab\":\"SwordIron\",\"name\":\"Меч асов\"}," +
            "{\"id\":\"wood\",\"basePrefab\":\"Wood\",\"name\":\"Дрова\",\"stack\":120}]}";

        /// <summary>The item ZDOs in the zones around a position, with their blob read back.</summary>
        internal static List<(ZDO Zdo, BlobItem Item)> ItemsNear(Vector3 position)
        {
            var zdos = new List<ZDO>();
            // Collects the ZDOs of the position's zone and the ring of zones around it.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, false), zdos, null);
            var items = new List<(ZDO, BlobItem)>();
            foreach (ZDO zdo in zdos)
            {
                // Only ZDOs that carry item data are items. Each one must parse as a single-item
                // blob, or the test fails with the parse error.
                byte[] data = zdo.GetByteArray(ZDOVars.s_itemData, null);
                if (data == null) continue;
                Assert.True(ItemBlob.TryParseSingle(data, out BlobItem item, out string error), error);
                items.Add((zdo, item));
            }
            return items;
        }

        /// <summary>
        /// Reads the queue from disk, so assertions see what was saved, not what is held in memory.
        /// </summary>
        internal static DeliveryQueue SavedQueue() => DeliveryQueueJson.Parse(File.ReadAllText(TestWorld.File("queue.json"))).Queue;

        /// <summary>A client's character as the server's copy of its ZDO holds it.</summary>
        static ZDO ClientCharacter(long uid, long playerId, string name, Vector3 position)
        {
            // The ZDO id uses the peer's uid, so the peer's character id below points at this ZDO.
            var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1), position, "Player".GetStableHashCode());
            zdo.Set(ZDOVars.s_playerID, playerId);
            zdo.Set(ZDOVars.s_playerName, name);
            return zdo;
        }

        /// <summary>A new world in the same config folder, as after a server restart.</summary>
        static void Restart()
        {
            // Builds and starts a new world in the same config folder, so the plugin loads its
            // files again.
            GameWorld.Create(TestWorld.ConfigPath, true);
            GameWorld.Start();
            TestWorld.Tick();
        }

        [Fact]
        public void ListenHost_IsRostered_GivenByCode_AndDeliveredAtItsFeetOnceSettled()
        {
            Player player = TestWorld.Start(Catalog);
            // Four seconds are enough for the host to be rostered and players.json written.
            TestWorld.Tick(4, 1f);
            var roster = PlayerRosterJson.Parse(File.ReadAllText(TestWorld.File("players.json"))).Roster;
            Assert.True(roster.TryGetByCode(1, out RosterEntry entry));
            Assert.Equal((player.GetPlayerID(), "Игрок", "local"), (entry.PlayerId, entry.Name, entry.Host));
            Assert.Equal("Игроки (1):\n  @1 Игрок — в игре", TestWorld.Run("eventreward players").Single());
            Assert.StartsWith("Нет игроков по фильтру 'Бьорн'", TestWorld.Run("eventreward players Бьорн").Single());

            // One unknown id rejects the whole give, so nothing is queued and no queue file is
            // created.
            Assert.StartsWith("eventreward give: Неизвестная награда 'nope'", TestWorld.Run("eventreward give sword,nope @1").Single());
            Assert.StartsWith("eventreward give: Нет игрока с кодом @9", TestWorld.Run("eventreward give sword @9").Single());
            Assert.False(File.Exists(TestWorld.File("queue.json")));
            Assert.StartsWith("eventreward give: в очереди #1 sword, #2 wood → @1 Игрок; игрок в игре",
                TestWorld.Run("eventreward give sword,wood @1").Single());
            Assert.Equal(2, SavedQueue().Pending(1).Count);

            // Not yet settled: the settle time counts from the first sighting.
            TestWorld.Tick(5, 1f);
            Assert.Empty(MessageHud.instance.m_messages);
            TestWorld.Tick(12, 1f);

            Assert.Equal(new[] { "Center: Дар асов: «Меч асов» лежит у ваших ног", "Center: Дар асов: «Дрова» лежит у ваших ног" },
                MessageHud.instance.m_messages);
            Assert.Empty(SavedQueue().Pending(null));
            var items = ItemsNear(player.transform.position);
            var sword = items.Single(i => i.Item.RewardId == "sword");
            Assert.Equal(player.GetPlayerID(), sword.Item.OwnerId);
            Assert.Equal(player.transform.position + Vector3.up, sword.Zdo.GetPosition());
            // A plain reward comes untagged, in stacks of the prefab's own size.
            Assert.Equal(new[] { 20, 50, 50 }, items.Where(i => i.Item.RewardId == null).Select(i => i.Item.Stack).OrderBy(s => s));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void DedicatedServer_DeliversToAConnectedPlayerOnlyWhenItStandsStill_SavingTheQueueFirst()
        {
            TestWorld.Start(Catalog, dedicated: true);
            const long uid = 7001;
            ZDO character = ClientCharacter(uid, 4242, "Бьорн", new Vector3(40f, 0f, 40f));
            var shown = new List<(string Text, bool Saved)>();
            // The fake socket reads each ShowMessage package sent to the client. It skips the
            // leading fields up to the method hash and one int after it, then records the text
            // together with whether queue.json already shows nothing pending at that moment.
            var socket = new ZSocket("Steam_4242", pkg =>
            {
                var p = new ZPackage(pkg.GetArray());
                p.ReadLong(); p.ReadLong(); p.ReadLong(); p.ReadZDOID();
                if (p.ReadInt() != "ShowMessage".GetStableHashCode()) return;
                p.ReadInt();
                shown.Add((p.ReadString(), DeliveryQueueJson.Parse(File.ReadAllText(TestWorld.File("queue.json"))).Queue.Pending(null).Count == 0));
            });
            // Registers the character as a connected peer. The socket's host name becomes the
            // roster host.
            ZNet.instance.m_peers.Add(new ZNetPeer(socket, false) { m_uid = uid, m_characterID = character.m_uid, m_playerName = "Бьорн" });
            TestWorld.Tick(4, 1f);
            Assert.Contains("\"host\": \"Steam_4242\"", File.ReadAllText(TestWorld.File("players.json")));

            TestWorld.Run("eventreward give sword @1");
            // Moving one unit every second keeps the player from counting as standing still, so
            // nothing is delivered.
            for (int i = 0; i < 15; i++)
            {
                character.SetPosition(character.GetPosition() + new Vector3(1f, 0f, 0f));
                TestWorld.Tick(1, 1f);
            }
            Assert.Empty(shown);
            TestWorld.Tick(4, 1f);

            // Exactly one message is shown, and the queue was already saved empty when it was
            // sent.
            Assert.Equal(new[] { ("Дар асов: «Меч асов» лежит у ваших ног", true) }, shown);
            var sword = ItemsNear(character.GetPosition()).Single();
            Assert.Equal(("sword", 4242L), (sword.Item.RewardId, sword.Item.OwnerId));
        }

        [Fact]
        public void FailedQueueSave_TakesTheItemsBack_AndDeliversOnceTheFileIsWritableAgain()
        {
            Player player = TestWorld.Start(Catalog);
            TestWorld.Tick(4, 1f);
            TestWorld.Run("eventreward give sword @1");
            // A folder in the way of the temporary file makes every write fail.
            Directory.CreateDirectory(TestWorld.File("queue.json.tmp"));
            // Delivery is attempted, but the item is removed again and nothing is announced.
            TestWorld.Tick(15, 1f);
            Assert.Empty(MessageHud.instance.m_messages);
            Assert.Empty(ItemsNear(player.transform.position));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("файл очереди не записан — предмет убран"));

            Directory.Delete(TestWorld.File("queue.json.tmp"));
            // Once the folder is gone, the still-pending entry is delivered once and the queue is
            // saved empty.
            TestWorld.Tick(7, 1f);
            Assert.Single(MessageHud.instance.m_messages);
            Assert.Equal("sword", ItemsNear(player.transform.position).Single().Item.RewardId);
            Assert.Empty(SavedQueue().Pending(null));
        }

        [Fact]
        public void QueueShowsPendingAndClosed_CancelClosesOnlyAPendingEntry_UnbindFreesTheHost()
        {
            TestWorld.Start(Catalog);
            TestWorld.Tick(4, 1f);
            TestWorld.Run("eventreward give sword,wood @1");

            // Cancel closes entry 2 only. Repeating it, an unknown number and a non-numeric
            // argument each get their own answer.
            Assert.Equal("eventreward cancel: #2 wood → @1 Игрок отменена", TestWorld.Run("eventreward cancel 2").Single());
            Assert.Equal(DeliveryState.Cancelled, SavedQueue().Entries[1].State);
            Assert.Equal("eventreward cancel: #2 уже отменена", TestWorld.Run("eventreward cancel 2").Single());
            Assert.Equal("eventreward cancel: записи #7 нет", TestWorld.Run("eventreward cancel 7").Single());
            Assert.StartsWith("eventreward cancel: укажите номер записи", TestWorld.Run("eventreward cancel x").Single());
            // The queue for @1 lists the pending entry first, then the closed ones under their own
            // heading.
            var lines = TestWorld.Run("eventreward queue @1").Single().Split('\n');
            Assert.Equal("Очередь доставки для @1 Игрок: ожидают 1", lines[0]);
            Assert.StartsWith("  #1 sword «Меч асов» → @1 Игрок (admin, ", lines[1]);
            Assert.Equal("Последние закрытые:", lines[2]);
            Assert.StartsWith("  #2 wood «Дрова» → @1 Игрок: отменено ", lines[3]);
            Assert.StartsWith("eventreward queue: код игрока 'Бьорн' должен быть вида @N", TestWorld.Run("eventreward queue Бьорн").Single());

            TestWorld.Tick(15, 1f);
            Assert.Equal(new[] { "Center: Дар асов: «Меч асов» лежит у ваших ног" }, MessageHud.instance.m_messages);
            // A delivered entry can no longer be cancelled.
            Assert.StartsWith("eventreward cancel: #1 уже доставлена", TestWorld.Run("eventreward cancel 1").Single());

            Assert.StartsWith("eventreward players unbind: привязка @1 Игрок к платформе «local» снята",
                TestWorld.Run("eventreward players unbind @1").Single());
            // Unbinding removes the host from the saved roster.
            Assert.DoesNotContain("\"local\"", File.ReadAllText(TestWorld.File("players.json")));
            Assert.Equal("eventreward players unbind: нет игрока с кодом @5", TestWorld.Run("eventreward players unbind @5").Single());
        }

        [Theory]
        [InlineData("queue.json")]
        [InlineData("players.json")]
        public void MissingFile_IsRecoveredFromItsFirstReadableLeftover_AndReported(string name)
        {
            TestWorld.Start(Catalog, dedicated: true);
            var roster = new PlayerRoster();
            roster.Touch(4242, "Бьорн", "Steam_4242", DateTime.UtcNow);
            var queue = new DeliveryQueue();
            queue.Enqueue("sword", 4242, 1, "admin", DateTime.UtcNow);
            // Both files are written with one player and one pending entry. Then the file under
            // test is moved to bak and a broken tmp is left, so recovery has to skip tmp.
            File.WriteAllText(TestWorld.File("players.json"), PlayerRosterJson.Serialize(roster));
            File.WriteAllText(TestWorld.File("queue.json"), DeliveryQueueJson.Serialize(queue));
            File.Move(TestWorld.File(name), TestWorld.File(name + ".bak"));
            File.WriteAllText(TestWorld.File(name + ".tmp"), "{");
            // The current log length is remembered so that only lines from after the restart are
            // searched.
            int logged = ManualLogSource.Lines.Count;

            Restart();

            Assert.Contains(ManualLogSource.Lines.Skip(logged), l => l.StartsWith("[Warning:Event Rewards]") && l.EndsWith("восстановлен(а) из " + TestWorld.File(name + ".bak")));
            // The recovered content is written back as the main file.
            Assert.True(File.Exists(TestWorld.File(name)));
            Assert.StartsWith("Очередь доставки: ожидают 1\n  #1 sword", TestWorld.Run("eventreward queue").Single());
            Assert.StartsWith("Игроки (1):\n  @1 Бьорн", TestWorld.Run("eventreward players").Single());
            // A recovered queue numbers new entries far past the lost tail.
            Assert.StartsWith(name == "queue.json" ? "eventreward give: в очереди #1002 " : "eventreward give: в очереди #2 ",
                TestWorld.Run("eventreward give sword @1").Single());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnreadableFile_StopsTheQueueWithItsReason(bool primaryExists)
        {
            TestWorld.Start(Catalog, dedicated: true);
            // Either the main roster file exists but is broken, or only a broken bak is left.
            File.WriteAllText(TestWorld.File(primaryExists ? "players.json" : "players.json.bak"), "{");
            Restart();

            string answer = TestWorld.Run("eventreward queue").Single();
            Assert.StartsWith(primaryExists ? "eventreward queue: список игроков " : "eventreward queue: файла ", answer);
            Assert.Contains(primaryExists ? "не прочитан(а)" : "не восстановлен(а)", answer);
            Assert.Contains(ManualLogSource.Lines, l => l.StartsWith("[Error:Event Rewards]") && l.Contains("список игроков и очередь доставки отключены"));
            // Outside callers get the same refusal as text.
            Assert.Equal("очередь доставки Event Rewards не работает", ExternalRewards.Enqueue(4242, "sword", "quest:1"));
            // The broken file is left exactly as it was.
            Assert.Equal("{", File.ReadAllText(TestWorld.File(primaryExists ? "players.json" : "players.json.bak")));
        }
    }
}
