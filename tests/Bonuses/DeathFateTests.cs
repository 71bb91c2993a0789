/*
 * Checks what happens to reward items when the hosting player dies. A client peer is attached so
 * the test can capture what the server sends. The inventory then gets three rewards (one to keep,
 * one to drop, one to destroy) plus plain wood, and two of the rewards are worn. After a lethal
 * hit, the test inspects the remaining inventory, the grave's container, the local HUD message,
 * the log, and the one routed announcement the client receives.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Bonuses
{
    /// <summary>onDeath of reward items when the local player of a listen server dies.</summary>
    public class DeathFateTests
    {
        private const string Catalog = @"{""rewards"":[
 {""id"":""kept"",""basePrefab"":""KnifeCopper"",""name"":""Нож"",""onDeath"":""keep""},
 {""id"":""dropped"",""basePrefab"":""AxeBronze"",""name"":""Топор"",""onDeath"":""drop""},
 {""id"":""lost"",""basePrefab"":""HelmetBronze"",""name"":""Шлем <b>Тора</b>"",""onDeath"":""destroy""}
]}";

        /// <summary>With the world's keep-equipment key the game keeps the worn kept reward itself,
        /// and a destroyed one is lost all the same.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Death_KeepsDropsAndDestroys_AndTheLossIsAnnounced(bool keepEquipment)
        {
            var player = TestWorld.Start(Catalog);
            // With the keep-equipment key on, all assertions below stay the same: the kept reward
            // ends up in the inventory either way.
            if (keepEquipment) ZoneSystem.instance.SetGlobalKey(GlobalKeys.DeathKeepEquip);
            // A connected client that records what the server sends it.
            var sent = new List<ZPackage>();
            ZNet.instance.m_peers.Add(new ZNetPeer(new ZSocket("client", sent.Add), false) { m_uid = 777, m_playerName = "Гость" });
            var inventory = player.GetInventory();
            // The three given items arrive in this order, so items[0] is kept, items[1] dropped
            // and items[2] lost.
            foreach (var id in new[] { "kept", "dropped", "lost" }) TestWorld.Run("eventreward give " + id);
            var items = inventory.GetAllItems().ToList();
            // Wood is added after the list is taken, so it stands for an ordinary item that has no
            // fate rule.
            inventory.AddItem("Wood", 5, 1, 0, 0L, "", false, false);
            // Only the kept knife and the lost helmet are worn; the dropped axe stays in the bag.
            player.EquipItem(items[0]);
            player.EquipItem(items[2]);

            // The log length is taken before the hit so that only lines written by the death are
            // searched.
            int logged = BepInEx.Logging.ManualLogSource.Lines.Count;
            player.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });

            Assert.True(player.IsDead());
            Assert.Equal(new[] { items[0] }, inventory.GetAllItems());
            Assert.True(items[0].m_equipped);
            // The grave is found by walking every ZDO sector, resolving each ZDO to its instance
            // and picking the single one with a TombStone.
            var inGrave = ZDOMan.instance.m_objectsBySector.Where(l => l != null).SelectMany(l => l)
                .Select(zdo => ZNetScene.instance.FindInstance(zdo.m_uid)).Single(v => v != null && v.GetComponent<TombStone>() != null)
                .GetComponent<Container>().GetInventory().GetAllItems();
            Assert.Equal(new[] { "$item_axebronze", "$item_wood" }, inGrave.Select(i => i.m_shared.m_name).OrderBy(n => n));
            Assert.DoesNotContain(items[2], inGrave);

            // The destroyed reward's name is shown without its markup, so "Шлем <b>Тора</b>"
            // becomes «Шлем Тора».
            Assert.Equal("TopLeft: Хель забрала «Шлем Тора». Боги смеются — вставай, викинг!", MessageHud.instance.m_messages.Last());
            Assert.Contains(BepInEx.Logging.ManualLogSource.Lines.Skip(logged), l => l.EndsWith("награда утрачена: lost «Шлем Тора», игрок Игрок"));
            // Single also proves the client received exactly one package from the death.
            var announcement = sent.Select(Routed).Single();
            Assert.Equal(("ShowMessage".GetStableHashCode(), 2,
                "Боги смеются: «Шлем Тора» забрала Хель, и Игрок вновь начинает путь. Вставай, викинг, сага не окончена!"), announcement);
        }

        /// <summary>The method hash and the two arguments of a routed call package.</summary>
        private static (int, int, string) Routed(ZPackage pkg)
        {
            // The read position is rewound so the package is parsed from its start; three long
            // values and a ZDOID come before the method hash, which is followed by the int and
            // string arguments.
            pkg.SetPos(0);
            pkg.ReadLong();
            pkg.ReadLong();
            pkg.ReadLong();
            pkg.ReadZDOID();
            return (pkg.ReadInt(), pkg.ReadInt(), pkg.ReadString());
        }
    }
}
