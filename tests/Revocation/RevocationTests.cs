/*
 * Exercises reward revocation from start to finish on a listen server. Console commands create,
 * list and cancel revocations, which are stored in revocations.json. Revoked items are removed
 * from the host's inventory, remote clients, chests, graves and ground drops, and a lost or
 * corrupt file is handled on load. Helpers build tagged items and containers, fake peers whose
 * outgoing packages are captured, and hand-built routed RPC packages. Time moves only through
 * TestWorld.Tick, so each assertion relies on enough frames having passed for the periodic
 * delivery check or the storage scan to run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using EventRewards.Core;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Revocation
{
    public class RevocationTests
    {
        /// <summary>
        /// Two rewards, blade and cape, whose ids the revoke commands below refer to.
        /// </summary>
        const string Catalog = "{\"rewards\":[{\"id\":\"blade\",\"basePrefab\":\"SwordIron\",\"name\":\"Клинок\"}," +
                               "{\"id\":\"cape\",\"basePrefab\":\"CapeLinen\",\"name\":\"Плащ\"}]}";
        /// <summary>
        /// The stable hash of this name identifies the mod's packages on the wire, both when
        /// receiving and when filtering what peers were sent.
        /// </summary>
        const string Rpc = "elralix.EventRewards.rpc";

        // A listen server whose host is in the roster as @1 (the delivery check runs every 3 s).
        static Player StartHost()
        {
            var player = TestWorld.Start(Catalog);
            // Enough ticks for at least one delivery check, so later commands can address the host
            // as @1.
            TestWorld.Tick(70);
            return player;
        }

        static long HostId => Game.instance.GetPlayerProfile().GetPlayerID();

        /// <summary>
        /// The prefab's item data is cloned so the prefab stays untouched; an owner of zero writes
        /// no owner key at all.
        /// </summary>
        static ItemDrop.ItemData Tagged(string prefab, string id, long owner = 0)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_customData = new Dictionary<string, string> { [RewardTag.Key] = id };
            if (owner != 0) item.m_customData[RewardTag.OwnerKey] = RewardTag.FormatOwner(owner);
            return item;
        }

        /// <summary>
        /// Every container sits at z = 10, so a chest spawned at x = 300 is logged as (300, 10).
        /// </summary>
        static Container Chest(string prefab, float x, params ItemDrop.ItemData[] items)
        {
            var chest = GameWorld.Spawn(prefab, new Vector3(x, 0f, 10f)).GetComponent<Container>();
            foreach (var item in items) chest.GetInventory().AddItem(item);
            return chest;
        }

        /// <summary>
        /// Lists the reward id of each item in inventory order, so tests can compare with sequences
        /// such as blade, cape.
        /// </summary>
        static List<string> Ids(Container c) => c.GetInventory().GetAllItems().Select(i => RewardTag.GetId(i.m_customData)).ToList();

        /// <summary>
        /// Reads the file on disk rather than memory, so assertions prove the change was saved.
        /// </summary>
        static RevocationList Saved() => RevocationJson.Parse(File.ReadAllText(TestWorld.File("revocations.json"))).List;

        static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

        // A peer of this world whose outgoing packages are kept; it is ready once its uid is set.
        static List<ZPackage> Connect(long uid, bool server)
        {
            var sent = new List<ZPackage>();
            // The socket's send callback appends to the returned list, so every package addressed
            // to this peer can be inspected afterwards.
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket("peer" + uid, sent.Add), server) { m_uid = uid });
            return sent;
        }

        // A package of this mod's RPC arriving from the peer.
        static void Receive(long from, ZPackage args)
        {
            // Builds the routed layout by hand: a leading long, the sender, this session as
            // target, no ZDO, the method hash and then the arguments.
            var routed = new ZPackage();
            routed.Write(1L);
            routed.Write(from);
            routed.Write(ZDOMan.GetSessionID());
            routed.Write(ZDOID.None);
            routed.Write(Rpc.GetStableHashCode());
            routed.Write(args);
            // Copying the bytes into a fresh package puts the read position at the start, as a
            // package arriving from the network would have it.
            ZRoutedRpc.instance.RPC_RoutedRPC(ZNet.instance.GetPeer(from).m_rpc, new ZPackage(routed.GetArray()));
        }

        // The routed header of a package a peer sent: target ZDO, method hash and the arguments.
        static (ZDOID zdo, int method, ZPackage args) Routed(ZPackage pkg)
        {
            // Skips the three longs (the leading one, sender and target) so the next reads are the
            // ZDO id and method hash; the returned package is left positioned at the arguments.
            var p = new ZPackage(pkg.GetArray());
            p.ReadLong();
            p.ReadLong();
            p.ReadLong();
            return (p.ReadZDOID(), p.ReadInt(), p);
        }

        [Fact]
        public void RevokeListAndUnrevoke_AreRecordedInTheFile()
        {
            StartHost();

            // Revocations are numbered in the order they are issued, and all targets every player
            // instead of one.
            Assert.StartsWith("eventreward revoke: #1 изъятие blade «Клинок» у @1 Игрок", TestWorld.Run("eventreward revoke blade @1").Single());
            Assert.StartsWith("eventreward revoke: #2 изъятие cape «Плащ» у всех", TestWorld.Run("eventreward revoke cape all").Single());
            var entry = Saved().Entries[0];
            // The first saved entry targets the host by player id, with code 1, the single reward
            // blade, and is active.
            Assert.Equal((HostId, 1, "blade", true), (entry.PlayerId, entry.Code, entry.RewardIds.Single(), entry.IsActive));

            var list = TestWorld.Run("eventreward revoke list").Single();
            Assert.StartsWith("Изъятия: действуют 2\n  #1 blade «Клинок» у @1 Игрок", list);

            // Cancelling keeps the entry and only marks it inactive, while the second one stays
            // active.
            Assert.StartsWith("eventreward unrevoke: #1 blade у @1 Игрок отменено", TestWorld.Run("eventreward unrevoke #1").Single());
            Assert.False(Saved().Entries[0].IsActive);
            Assert.True(Saved().Entries[1].IsActive);
            Assert.True(Logged("изъятие #1 blade у @1 Игрок отменено"));
            // A repeated cancel reports that the entry was already cancelled, and an unknown
            // number points to the list command.
            Assert.StartsWith("eventreward unrevoke: #1 уже отменено", TestWorld.Run("eventreward unrevoke #1").Single());
            Assert.Equal("eventreward unrevoke: такого изъятия нет (см. eventreward revoke list)", TestWorld.Run("eventreward unrevoke #7").Single());
        }

        [Fact]
        public void HostLosesRevokedItems_ReportIsCountedAndAnnounced_UnrevokeLiftsIt()
        {
            var player = StartHost();
            TestWorld.Run("eventreward give blade,cape");
            var blade = player.GetInventory().GetAllItems()[0];
            // Equipping the blade checks that removal also unequips it, not just deletes it.
            player.EquipItem(blade);

            TestWorld.Run("eventreward revoke blade all");
            TestWorld.Tick(70);

            Assert.Equal(new[] { "cape" }, player.GetInventory().GetAllItems().Select(i => RewardTag.GetId(i.m_customData)));
            Assert.False(player.IsItemEquiped(blade) || blade.m_equipped);
            Assert.Contains("Center: Суд Форсети: дар «Клинок» возвращается к асам. Владелец — Игрок.", MessageHud.instance.m_messages);
            Assert.True(Logged("изъято из инвентаря @1 Игрок: blade (#1)"));
            // Removal counts reach the file later than the removal itself, hence the extra ticks
            // before reading it.
            TestWorld.Tick(200);
            Assert.Equal(1, Saved().Entries[0].RemovedFromPlayers);

            // Once cancelled, the host's list is resent empty and a new copy stays.
            TestWorld.Run("eventreward unrevoke #1");
            TestWorld.Tick(70);
            TestWorld.Run("eventreward give blade");
            TestWorld.Tick(250);
            // Both items remain and the blade was announced only once, so the second copy was not
            // removed after the cancel.
            Assert.Equal(2, player.GetInventory().GetAllItems().Count);
            Assert.Single(MessageHud.instance.m_messages, m => m.Contains("Клинок"));
        }

        [Fact]
        public void RemotePlayer_GetsItsList_ItsReportIsAnnouncedAndConfirmsIt()
        {
            StartHost();
            var sent = Connect(42, false);
            // A character ZDO owned by peer 42 gives the roster a player id and name for that
            // peer, which becomes @2.
            var character = ZDOMan.instance.CreateNewZDO(new ZDOID(42, 1), new Vector3(40f, 0f, 40f), "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerID, 4242L);
            character.Set(ZDOVars.s_playerName, "Бьорн");
            ZNet.instance.GetPeer(42).m_characterID = character.m_uid;
            TestWorld.Tick(70);

            // The peer has sent no report yet, so the answer lists it among clients whose
            // inventories will not be cleaned.
            Assert.EndsWith("клиенты не подтвердили 0.5.14 (из их инвентаря не изымется, пока не обновятся): @2 Бьорн",
                TestWorld.Run("eventreward revoke blade @2").Single());
            TestWorld.Tick(70);
            // Keeps only the mod's RPC packages whose payload starts with kind 7 and joins their
            // ids. The peer received an empty list first, then a list naming blade.
            var lists = sent.Select(Routed).Where(r => r.method == Rpc.GetStableHashCode()).Select(r => r.args.ReadPackage())
                .Where(a => a.ReadByte() == 7).Select(a => string.Join(",", Enumerable.Range(0, a.ReadInt()).Select(_ => a.ReadString())));
            Assert.Equal(new[] { "", "blade" }, lists);

            // Report layout: kind 8, an entry count, then for each entry the id and the revocation
            // number, here blade for #1.
            var report = new ZPackage();
            report.Write((byte)8);
            report.Write(1);
            report.Write("blade");
            report.Write(1);
            Receive(42, report);

            Assert.True(Logged("изъято из инвентаря @2 Бьорн: blade (#1)"));
            const string message = "Суд Форсети: дар «Клинок» возвращается к асам. Владелец — Бьорн.";
            Assert.Contains("Center: " + message, MessageHud.instance.m_messages);
            // The announcement is also forwarded to the peer as a ShowMessage RPC, carrying 2 and
            // then the same text.
            var shown = sent.Select(Routed).Last();
            Assert.Equal(("ShowMessage".GetStableHashCode(), 2, message), (shown.method, shown.args.ReadInt(), shown.args.ReadString()));
            // Once the peer has reported, it counts as confirmed, so a new revocation for it
            // carries no warning.
            Assert.DoesNotContain("не подтвердили", TestWorld.Run("eventreward revoke cape @2").Single());
        }

        [Fact]
        public void Scan_RemovesThePlayersCopiesFromChestsGravesAndTheGround()
        {
            StartHost();
            // Only copies owned by the host are removed; the blade owned by 77 and the host's cape
            // stay in the chest.
            var chest = Chest("piece_chest_wood", 10f, Tagged("SwordIron", "blade", HostId), Tagged("SwordIron", "blade", 77),
                Tagged("CapeLinen", "cape", HostId));
            // The items in these graves carry no owner key. The one in the host's grave is
            // removed, and the one in the stranger's grave stays.
            var grave = Chest("Player_tombstone", 300f, Tagged("SwordIron", "blade"));
            grave.GetComponent<TombStone>().Setup("Игрок", HostId);
            var strangerGrave = Chest("Player_tombstone", 600f, Tagged("SwordIron", "blade"));
            strangerGrave.GetComponent<TombStone>().Setup("Чужой", 77);
            var drop = ItemDrop.DropItem(Tagged("SwordIron", "blade", HostId), 1, new Vector3(-900f, 0f, 40f), Quaternion.identity);
            // Next to the first in its sector: removing the first must not skip it.
            var drop2 = ItemDrop.DropItem(Tagged("SwordIron", "blade", HostId), 1, new Vector3(-900f, 0f, 40f), Quaternion.identity);

            TestWorld.Run("eventreward revoke blade @1");
            // Five ticks are enough for a scan this small.
            TestWorld.Tick(5);

            Assert.Equal(new[] { "blade", "cape" }, Ids(chest));
            Assert.Equal(77, RewardTag.GetOwner(chest.GetInventory().GetAllItems()[0].m_customData));
            Assert.Empty(Ids(grave));
            Assert.Single(Ids(strangerGrave));
            // Unity's bool conversion is false for a destroyed object, so both ground drops were
            // removed.
            Assert.False(drop);
            Assert.False(drop2);
            Assert.True(Logged("изъято из хранилища (Player_tombstone (300, 10)): blade (#1)"));
            Assert.True(Logged("изъято из хранилища (предмет на земле (-900, 40)): blade (#1)"));
            TestWorld.Tick(200);
            // Four storage removals were saved: one from the chest, one from the grave and two
            // from the ground.
            Assert.Equal(4, Saved().Entries[0].RemovedFromStorage);
        }

        [Fact]
        public void Scan_SpreadsOverFramesWithinItsBudget()
        {
            StartHost();
            // Places 3000 chests, each holding one blade. The x value (i % 300 − 150) × 64 gives
            // 300 positions from −9600 to 9536, with ten chests at each.
            var chests = Enumerable.Range(0, 3000)
                .Select(i => Chest("piece_chest_wood", (i % 300 - 150) * 64f, Tagged("SwordIron", "blade"))).ToList();
            TestWorld.Run("eventreward revoke blade all");

            var left = new List<int>();
            // Ticks one frame at a time and records how many chests still hold items, stopping
            // when none do or after 200 frames.
            for (int frame = 0; frame < 200 && (left.Count == 0 || left[^1] > 0); frame++)
            {
                TestWorld.Tick();
                left.Add(chests.Count(c => c.GetInventory().GetAllItems().Count > 0));
            }

            Assert.Equal(0, left[^1]);
            // At least two frames show partial progress, so the scan was split over frames. The
            // message prints the whole sequence if this fails.
            Assert.True(left.Count(n => n > 0 && n < 3000) >= 2, string.Join(",", left));
        }

        [Fact]
        public void Scan_AsksAConnectedOwnerForItsChest_DefersOneInUse()
        {
            StartHost();
            var sent = Connect(42, false);
            var asked = Chest("piece_chest_wood", 10f, Tagged("SwordIron", "blade"));
            var busy = Chest("piece_chest_wood", 200f, Tagged("SwordIron", "blade"));
            var askedZdo = asked.GetComponent<ZNetView>().GetZDO();
            var busyZdo = busy.GetComponent<ZNetView>().GetZDO();
            // Both chests are owned by peer 42, and the busy one is also marked in use.
            askedZdo.SetOwner(42);
            busyZdo.SetOwner(42);
            busyZdo.Set(ZDOVars.s_inUse, 1);

            TestWorld.Run("eventreward revoke blade all");
            // The server leaves chests owned by another peer alone: it asks for the free one and
            // defers the one in use.
            TestWorld.Tick(3);

            Assert.Single(Ids(asked));
            Assert.Single(Ids(busy));
            // Exactly one RPC_RequestOpen was sent, and it targets the free chest's ZDO.
            var request = sent.Select(Routed).Single(r => r.method == "RPC_RequestOpen".GetStableHashCode());
            Assert.Equal(askedZdo.m_uid, request.zdo);
            Assert.True(Logged("запрошено владение 1, отложено (открыты или в пути) 1 — повтор через 60 с"));

            // The owner hands the chest over: the server cleans it on the next frame.
            askedZdo.SetOwner(ZDOMan.GetSessionID());
            TestWorld.Tick(2);
            Assert.Empty(Ids(asked));
            // The deferred chest waits for the retry, so it still holds its blade.
            Assert.Single(Ids(busy));
        }

        [Fact]
        public void Client_RemovesTheListedItemsAndReportsThemToTheServer()
        {
            // Rebuilds the world as a client: the server flag is cleared before the world starts,
            // and the only peer is connected as the server.
            TestWorld.Start();
            GameWorld.Create(Path.Combine(Path.GetTempPath(), "er-tests", Path.GetRandomFileName()));
            ZNet.instance.m_isServer = false;
            var player = new GameObject("Player").AddComponent<Player>();
            GameWorld.Start();
            var sent = Connect(42, true);
            player.GetInventory().AddItem(Tagged("SwordIron", "blade"));
            player.GetInventory().AddItem(Tagged("CapeLinen", "cape"));

            // A kind 7 list naming one reward id, in the form the server sends to clients.
            var list = new ZPackage();
            list.Write((byte)7);
            list.Write(1);
            list.Write("blade");
            Receive(42, list);
            TestWorld.Tick(3);

            Assert.Equal("cape", RewardTag.GetId(player.GetInventory().GetAllItems().Single().m_customData));
            var reports = sent.Select(p => Routed(p).args.ReadPackage()).ToList();
            // The client sent two reports: first an empty one with count 0, then one naming blade
            // with 1.
            Assert.Equal(2, reports.Count);
            Assert.Equal((8, 0), (reports[0].ReadByte(), reports[0].ReadInt()));
            Assert.Equal((8, 1, "blade", 1), (reports[1].ReadByte(), reports[1].ReadInt(), reports[1].ReadString(), reports[1].ReadInt()));
        }

        [Fact]
        public void MissingFile_IsRecoveredFromItsBackupAndWrittenBack()
        {
            StartHost();
            TestWorld.Run("eventreward revoke blade all");
            TestWorld.Run("eventreward revoke cape all");
            var path = TestWorld.File("revocations.json");
            // Only the .tmp copy remains, and loading must recover from it.
            File.Move(path, path + ".tmp");

            // Creating and starting the world again reloads the revocations from disk.
            GameWorld.Create(TestWorld.ConfigPath);
            GameWorld.Start();

            // Saved reads the main file, so both entries being there shows the recovered list was
            // written back.
            Assert.Equal(2, Saved().Entries.Count);
            Assert.True(Logged("список изъятий восстановлен из " + path + ".tmp; номера продолжатся с #1003"));
            Assert.StartsWith("Изъятия: действуют 2\n", TestWorld.Run("eventreward revoke list").Single());
        }

        [Fact]
        public void UnreadableFile_TurnsRevocationOffAndIsKept()
        {
            TestWorld.Start();
            var path = TestWorld.File("revocations.json");
            // A lone brace is invalid JSON.
            File.WriteAllText(path, "{");
            GameWorld.Create(TestWorld.ConfigPath);
            GameWorld.Start();

            // While the file is unreadable, revoke refuses and says the file was not read.
            Assert.Contains("не прочитан", TestWorld.Run("eventreward revoke blade all").Single());
            GameWorld.Shutdown();
            // Shutting down must not overwrite the unreadable file, so it still holds the single
            // brace.
            Assert.Equal("{", File.ReadAllText(path));
        }
    }
}
