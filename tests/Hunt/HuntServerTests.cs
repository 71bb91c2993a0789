/*
 * Drives the hunt event on a listen-server test world through the eventhunt console command. It
 * checks what the command prints and the hunt.json, hunt.state.json and queue.json files kept in
 * the world folder. Trophies tagged with the hunt's custom-data id go into a chest inventory.
 * Either the chest is saved, or its ZDO is replaced through deserialization, so the server's count
 * sees them. Helpers set the hunt chest, edit settings by text replacement and restart the world
 * on the same folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Hunt
{
    /// <summary>The hunt event on a listen server: the eventhunt console command, the hunt files,
    /// and the trophy count in the chest (ZDO.Deserialize and ZNet.Update patches).</summary>
    public class HuntServerTests
    {
        /// <summary>
        /// A one-reward catalog. Its hunt_reward id is what a finished hunt with auto-delivery puts
        /// in the queue.
        /// </summary>
        private const string Catalog = "{\"rewards\":[{\"id\":\"hunt_reward\",\"basePrefab\":\"Coins\",\"name\":\"Монеты\",\"stack\":5}]}";
        /// <summary>
        /// The chest position shared by every test. Commands print it as (10, 0, 10), and after a
        /// restart the chest is found again at it.
        /// </summary>
        private static readonly Vector3 At = new Vector3(10f, 0f, 10f);

        /// <summary>Changes hunt.json (written with its defaults at world start): pairs of old and new text.</summary>
        private static void Settings(params string[] pairs)
        {
            string text = File.ReadAllText(TestWorld.File("hunt.json"));
            // Pairs apply in order, each replacing every occurrence of its old text in the whole
            // file.
            for (int i = 0; i < pairs.Length; i += 2) text = text.Replace(pairs[i], pairs[i + 1]);
            File.WriteAllText(TestWorld.File("hunt.json"), text);
        }

        /// <summary>A chest at <see cref="At"/> that the player hovers and sets as the hunt chest.</summary>
        private static Container SetChest(Player player)
        {
            player.m_hovering = GameWorld.Spawn("piece_chest", At);
            // Only the start of the reply is compared: the chest's prefab and rounded position.
            Assert.StartsWith("eventhunt setchest: сундук piece_chest (10, 0, 10) задан", TestWorld.Run("eventhunt setchest").Single());
            return player.m_hovering.GetComponent<Container>();
        }

        /// <summary>A stack in its own cell; the default one counts for the default hunt.</summary>
        private static void Trophy(Inventory inventory, int stack, string prefab = "TrophySeekerBrute", int quality = 2,
            int worldLevel = 1, string id = "seeker_hunt_1")
        {
            var item = inventory.AddItem(prefab, stack, quality, 0, 0L, "", new Vector2i(-1, -1), false, false, true);
            item.m_worldLevel = worldLevel;
            // A null id leaves the item untagged, so the hunt does not count it.
            if (id != null) item.m_customData["elralix.EventHunt.id"] = id;
        }

        private static string[] Messages() => MessageHud.instance.m_messages.ToArray();

        /// <summary>The same world folder started again (its objects are not kept).</summary>
        private static Player Restart()
        {
            // The player is created between Create and Start, as in a fresh world. Objects of the
            // earlier run, such as the chest, are gone and must be spawned again.
            GameWorld.Create(TestWorld.ConfigPath);
            var player = new GameObject("Player").AddComponent<Player>();
            GameWorld.Start();
            TestWorld.Tick();
            return player;
        }

        [Fact]
        public void SetChest_TakesTheHoveredStillContainer()
        {
            var player = TestWorld.Start();
            // Nothing hovered, then a non-container (a trophy), then a moving container (a cart)
            // are all refused before a real chest is accepted.
            Assert.Equal("eventhunt setchest: наведите курсор на сундук", TestWorld.Run("eventhunt setchest").Single());
            player.m_hovering = GameWorld.Spawn("TrophyDeer", At);
            Assert.Equal("eventhunt setchest: наведите курсор на сундук", TestWorld.Run("eventhunt setchest").Single());
            player.m_hovering = GameWorld.Spawn("Cart", At);
            Assert.Equal("eventhunt setchest: Cart передвигается (телега, корабль), нужен неподвижный сундук",
                TestWorld.Run("eventhunt setchest").Single());

            SetChest(player);
            // The chest is recorded by prefab in hunt.state.json, which is what lets a restarted
            // world find it again.
            Assert.Contains("\"prefab\": \"piece_chest\"", File.ReadAllText(TestWorld.File("hunt.state.json")));
            TestWorld.Run("eventhunt start");
            // Changing the chest is refused while the event runs.
            Assert.Equal("eventhunt setchest: ивент идёт, сначала eventhunt stop", TestWorld.Run("eventhunt setchest").Single());
        }

        [Fact]
        public void NoWorld_PrintsItsMessage()
        {
            TestWorld.Start();
            Object.Destroy(ZNet.instance);
            // With ZNet destroyed, a subcommand stops at the world check, while a bare eventhunt
            // still prints usage.
            Assert.Equal("Нет подключения к миру", TestWorld.Run("eventhunt status").Single());
            Assert.Equal("Использование: eventhunt setchest | start | stop | status", TestWorld.Run("eventhunt").Single());
        }

        [Fact]
        public void Start_ReadsHuntJson_CountsTaggedTrophiesEachInterval_Stop()
        {
            var player = TestWorld.Start();
            Assert.Contains("\"goal\": 100", File.ReadAllText(TestWorld.File("hunt.json")));
            Assert.Equal("eventhunt start: сначала eventhunt setchest", TestWorld.Run("eventhunt start").Single());
            var chest = SetChest(player);
            var inventory = chest.GetInventory();
            Trophy(inventory, 1);
            // This trophy is saved before start, so start counts it at once and credits it to an
            // unknown player, as its reply says.
            chest.Save();

            Settings("\"goal\": 100", "\"goal\": 0");
            // With a goal of 0, start refuses the settings.
            Assert.StartsWith("eventhunt start: настройки", TestWorld.Run("eventhunt start").Single());
            Settings("\"goal\": 0", "\"goal\": 10", "5.0", "1.0");
            // Start counts what the chest already holds: 1 toward a goal of 10.
            Assert.Equal("eventhunt start: ивент seeker_hunt_1 идёт; в сундуке 1, прогресс 1 / 10 (уже лежавшие трофеи записаны на «неизвестно»)",
                TestWorld.Run("eventhunt start").Single());
            Assert.Equal("Center: Началась Охота на искателей! Добывайте трофеи солдат-искателей и сдавайте их в сундук ивента. Цель: 10",
                Messages().Last());

            // Only the prefab, quality, world level and hunt id of the settings count.
            Trophy(inventory, 3);
            Trophy(inventory, 1, quality: 1);
            Trophy(inventory, 1, worldLevel: 2);
            Trophy(inventory, 1, id: "other_hunt");
            Trophy(inventory, 1, id: null);
            Trophy(inventory, 1, prefab: "TrophyDeer");
            chest.Save();
            // After ten ticks the chest count is still the 1 from start. The next twelve ticks
            // reach a recount.
            TestWorld.Tick(10);
            Assert.Contains("сейчас в сундуке: 1\n", TestWorld.Run("eventhunt status").Single());
            TestWorld.Tick(12);
            // Of the six stacks added, only the matching stack of 3 counts, so 1 + 3 = 4. The
            // other quality, world level, hunt id, missing tag and prefab are all skipped.
            Assert.Equal("Center: Охота на искателей: 4 / 10", Messages().Last());
            // best keeps the highest progress reached and is saved in the state file.
            Assert.Contains("\"best\": 4", File.ReadAllText(TestWorld.File("hunt.state.json")));

            Assert.Equal("eventhunt stop: ивент seeker_hunt_1 остановлен, прогресс 4 / 10", TestWorld.Run("eventhunt stop").Single());
            Assert.Equal("Center: Охота на искателей остановлена. Собрано 4 из 10", Messages().Last());
            // A second stop only reports that no event runs.
            Assert.Equal("eventhunt stop: ивент не запущен", TestWorld.Run("eventhunt stop").Single());
            // The ticks above must have collected no errors.
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ChestDataFromAPlayer_WinsAndQueuesTheRewardForHim()
        {
            var player = TestWorld.Start(Catalog);
            // Goal 2 with autoDeliver on, so two trophies end the hunt and queue the reward.
            Settings("\"goal\": 100", "\"goal\": 2", "\"autoDeliver\": false", "\"autoDeliver\": true");
            var chest = SetChest(player);
            TestWorld.Run("eventhunt start");

            // A player of another peer, with his character, puts two trophies in the chest.
            const long uid = 777L;
            // A peer with uid 777 whose character ZDO carries player id 4242. The chest data below
            // arrives owned by this uid, so the trophies are credited to that peer's player and
            // name.
            var character = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), At, "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, 4242L);
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket("Steam_4242"), false)
                { m_uid = uid, m_playerName = "Бьорн", m_characterID = character.m_uid });
            var zdo = chest.GetComponent<ZNetView>().GetZDO();
            // A copy of the chest ZDO, owned by the peer and holding a two-trophy inventory, is
            // serialized and then deserialized into the real ZDO, the way that peer's data would
            // arrive.
            var copy = new ZDO(zdo.m_uid, At);
            copy.SetPrefab(zdo.GetPrefab());
            copy.SetOwner(uid);
            var inventory = new Inventory("", 6, 4);
            Trophy(inventory, 2);
            var items = new ZPackage();
            inventory.Save(items);
            copy.Set(ZDOVars.s_items, items.GetArray());
            var data = new ZPackage();
            copy.Serialize(data);
            zdo.Deserialize(new ZPackage(data.GetArray()));

            // Reaching 2 of 2 ends the hunt at once, without any tick.
            Assert.Equal("Center: Охота на искателей завершена! Собрано 2 трофеев. Спасибо всем участникам!", Messages().Last());
            string queue = File.ReadAllText(TestWorld.File("queue.json"));
            Assert.Contains("hunt_reward", queue);
            // The queue entry holds the reward, the peer's player id 4242 and the reason hunt:
            // followed by the event id.
            Assert.Contains("4242", queue);
            Assert.Contains("hunt:seeker_hunt_1", queue);
            Assert.Contains("\n  Бьорн: 2\n", TestWorld.Run("eventhunt status").Single());
            // The victory was the last word: no stop message follows it.
            int count = Messages().Length;
            TestWorld.Run("eventhunt stop");
            // Stop after a win adds no message.
            Assert.Equal(count, Messages().Length);
        }

        [Fact]
        public void StateOutlivesARestart_AFinishedEventIsArchived()
        {
            var player = TestWorld.Start();
            var chest = SetChest(player);
            Trophy(chest.GetInventory(), 2);
            chest.Save();
            TestWorld.Run("eventhunt start");

            // The chest of the new world is found again by its prefab and position.
            Restart();
            GameWorld.Spawn("piece_chest", At);
            string status = TestWorld.Run("eventhunt status").Single();
            // Progress 2 / 100 comes back from the state file. The goal here is the default 100.
            Assert.StartsWith("Ивент seeker_hunt_1: идёт\nПрогресс (максимум): 2 / 100, сейчас в сундуке: 2\n", status);
            Assert.Contains("\nСундук: piece_chest (10, 0, 10)\n", status);

            TestWorld.Run("eventhunt stop");
            // A new event id in hunt.json makes start archive the old state as
            // hunt.state.seeker_hunt_1.json and begin with the freshly spawned, empty chest.
            Settings("seeker_hunt_1", "seeker_hunt_2");
            Assert.StartsWith("eventhunt start: ивент seeker_hunt_2 идёт; в сундуке 0", TestWorld.Run("eventhunt start").Single());
            string archive = File.ReadAllText(TestWorld.File("hunt.state.seeker_hunt_1.json"));
            Assert.Contains("\"best\": 2", archive);
            Assert.Contains("\"id\": \"seeker_hunt_2\"", File.ReadAllText(TestWorld.File("hunt.state.json")));

            // An unreadable state turns the module off until the file is mended.
            File.WriteAllText(TestWorld.File("hunt.state.json"), "{");
            Restart();
            // After a restart with a broken state file, start reports that the module is off.
            Assert.EndsWith("модуль отключён до исправления файла", TestWorld.Run("eventhunt start").Single());
        }
    }
}
