/*
 * Types eventreward subcommands into a listen server's console and checks the exact lines printed
 * back, together with the world state they change: inventory items, tags on a ship or shield
 * generator, the loaded catalog, and the config file. TestWorld.Start loads a catalog and returns
 * the local player, and TestWorld.Run returns the printed lines. Reward items are recognized by
 * the id the plugin stores in their custom data. Messages are compared verbatim, so any change to
 * the plugin's wording breaks these tests.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Commands
{
    /// <summary>`eventreward` on a listen server's console, as the admin types it.</summary>
    public class EventRewardCommandTests
    {
        const string Catalog = @"{""rewards"":[
            {""id"":""blade"",""basePrefab"":""SwordIron"",""name"":""Клинок"",""bonuses"":{""durability"":100}},
            {""id"":""mead"",""basePrefab"":""MeadHealthMinor"",""name"":""Медовуха"",""stack"":5},
            {""id"":""karve"",""basePrefab"":""Karve"",""name"":""Карв"",""bonuses"":{""fairWind"":true}},
            {""id"":""dome"",""basePrefab"":""piece_shieldgenerator"",""name"":""Купол"",""bonuses"":{""calmDome"":true}}]}";

        /// <summary>
        /// Plain items have no id entry and give null, which is how the mead stacks are shown to be
        /// untagged.
        /// </summary>
        static string RewardId(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue("elralix.EventRewards.id", out string id) ? id : null;

        [Fact]
        public void List_PrintsEveryReward_OrTheEmptyMessage()
        {
            TestWorld.Start(Catalog);
            // The list follows catalog order, and quality defaults to 1 when the catalog gives
            // none.
            Assert.Equal(new[]
            {
                "blade: Клинок (SwordIron, качество 1)", "mead: Медовуха (MeadHealthMinor, качество 1)",
                "karve: Карв (Karve, качество 1)", "dome: Купол (piece_shieldgenerator, качество 1)",
            }, TestWorld.Run("eventreward list"));

            // Starting again with an empty set shows the empty-list message instead of an empty
            // answer.
            TestWorld.Start(@"{""rewards"":[]}");
            Assert.Equal("Наград нет (сервер без мода или пустой набор)", TestWorld.Run("eventreward list").Single());
        }

        [Fact]
        public void Give_TaggedItemsWithFullDurability_AndPlainStacks()
        {
            Player player = TestWorld.Start(Catalog);

            // The count applies to each id: two blades, and two lots of mead at a stack of 5.
            Assert.Equal("Выдано: Клинок × 2, Медовуха × 2", TestWorld.Run("eventreward give blade,mead 2").Single());

            var items = player.GetInventory().GetAllItems();
            var blades = items.Where(i => i.m_shared.m_name == "$item_swordiron").ToList();
            Assert.Equal(2, blades.Count);
            // The durability bonus doubles the max, and the new item is filled to it.
            Assert.All(blades, b => Assert.Equal(("blade", 200f), (RewardId(b), b.m_durability)));
            var mead = items.Where(i => i.m_shared.m_name == "$item_meadhealthminor").ToList();
            // Stacks are summed because the mead may merge into fewer inventory stacks: 2 × 5 = 10
            // in all.
            Assert.Equal(10, mead.Sum(i => i.m_stack));
            Assert.All(mead, m => Assert.Null(RewardId(m)));
        }

        [Theory]
        [InlineData("blade,nope", "Неизвестная награда 'nope' — ничего не выдано")]
        [InlineData("blade,karve", "Награды-корабли и награды-постройки не выдаются предметом: karve — корабль: eventreward ship <id> на палубе; постройка: eventreward piece <id>, глядя на неё")]
        [InlineData("dome", "Награды-корабли и награды-постройки не выдаются предметом: dome — корабль: eventreward ship <id> на палубе; постройка: eventreward piece <id>, глядя на неё")]
        public void Give_UnknownOrPlacedRewards_AreRefusedWithNothingGiven(string ids, string message)
        {
            Player player = TestWorld.Start(Catalog);
            Assert.Equal(message, TestWorld.Run("eventreward give " + ids).Single());
            Assert.Empty(player.GetInventory().GetAllItems());
        }

        [Fact]
        public void Give_StopsAtAFullInventory_AndCountsWhatWasGiven()
        {
            Player player = TestWorld.Start(Catalog);
            Inventory inv = player.GetInventory();
            // Thirty-one arrow stacks fill the inventory so that only one blade fits.
            for (int i = 0; i < 31; i++) inv.AddItem("ArrowWood", 100, 1, 0, 0, "", false, false);

            // The full-inventory line comes first, then the count that was actually given, here 1
            // of 3.
            Assert.Equal(new[] { "Нет места в инвентаре", "Выдано: Клинок × 1" }, TestWorld.Run("eventreward give blade 3"));
            Assert.Single(inv.GetAllItems(), i => RewardId(i) == "blade");
        }

        [Fact]
        public void Ship_TagsAndClearsTheShipUnderfoot_SoItsBonusesApply()
        {
            Player player = TestWorld.Start(Catalog);
            // The ship command needs the player standing on a deck.
            Assert.StartsWith("Встаньте на палубу корабля.", TestWorld.Run("eventreward ship karve").Single());

            var ship = GameWorld.Spawn("Karve", new Vector3(10f, 0f, 0f)).GetComponent<Ship>();
            ship.Board(player);
            // An unknown id lists the rewards whose base matches the ship under foot.
            Assert.Equal("Неизвестная награда 'nope'; награды для Karve: karve", TestWorld.Run("eventreward ship nope").Single());
            Assert.Equal("Награда 'blade' — не корабль (SwordIron)", TestWorld.Run("eventreward ship blade").Single());
            // Wind control is off until the ship is tagged, so its switch below shows the
            // fair-wind bonus applying.
            Assert.False(ship.IsWindControllActive());

            Assert.StartsWith("Karve: теперь «Карв» (karve).", TestWorld.Run("eventreward ship karve").Single());
            Assert.True(ship.IsWindControllActive());
            // With no arguments the command reports the current tag.
            Assert.Equal("Karve: награда karve (Карв)", TestWorld.Run("eventreward ship").Single());

            Assert.Equal("Karve: награда karve снята", TestWorld.Run("eventreward ship clear").Single());
            Assert.False(ship.IsWindControllActive());
            // Clearing twice shows the second clear finds no tag.
            Assert.Equal("Karve: не наградной корабль", TestWorld.Run("eventreward ship clear").Single());
        }

        [Fact]
        public void Piece_TagsAndClearsTheHoveredShieldGenerator()
        {
            Player player = TestWorld.Start(Catalog);
            Assert.StartsWith("Наведите взгляд на щитовой генератор.", TestWorld.Run("eventreward piece dome").Single());

            var generator = GameWorld.Spawn("piece_shieldgenerator", new Vector3(5f, 0f, 0f)).GetComponent<ShieldGenerator>();
            // The hovered object is set directly, so no aim is needed.
            player.m_hovering = generator.gameObject;
            Assert.Equal("Неизвестная награда 'nope'; награды для piece_shieldgenerator: dome", TestWorld.Run("eventreward piece nope").Single());
            Assert.Equal("Награда 'karve' — не постройка (Karve)", TestWorld.Run("eventreward piece karve").Single());

            Assert.StartsWith("piece_shieldgenerator: теперь «Купол» (dome).", TestWorld.Run("eventreward piece dome").Single());
            Assert.Contains("«Купол»", generator.GetHoverText());

            Assert.Equal("piece_shieldgenerator: награда dome снята", TestWorld.Run("eventreward piece clear").Single());
            Assert.DoesNotContain("«Купол»", generator.GetHoverText());
        }

        [Fact]
        public void Reload_ChangedFileGivesTheNewSet_BrokenOrMissingFileKeepsThePrevious()
        {
            TestWorld.Start(Catalog);
            string file = TestWorld.File("rewards.json");

            // Reload reads rewards.json from the world's folder and reports how many rewards and
            // warnings it loaded.
            File.WriteAllText(file, @"{""rewards"":[{""id"":""axe"",""basePrefab"":""AxeIron"",""name"":""Топор""}]}");
            Assert.Equal("eventreward reload: Загружено наград: 1, предупреждений: 0", TestWorld.Run("eventreward reload").Single());
            Assert.Equal("axe: Топор (AxeIron, качество 1)", TestWorld.Run("eventreward list").Single());

            File.WriteAllText(file, @"{""items"":[]}");
            // A file with no rewards array is rejected, and the previous set of 1 stays.
            Assert.Equal("eventreward reload: В JSON нет массива 'rewards'; оставлен прежний набор (1)", TestWorld.Run("eventreward reload").Single());

            File.Delete(file);
            // A missing file also keeps the previous set, as the list afterwards shows.
            Assert.Equal($"eventreward reload: Файл {file} не найден, оставлен прежний набор (1)", TestWorld.Run("eventreward reload").Single());
            Assert.Equal("axe: Топор (AxeIron, качество 1)", TestWorld.Run("eventreward list").Single());
        }

        [Fact]
        public void DualOffset_ShowsAndSetsTheOffsetsInTheConfig()
        {
            TestWorld.Start(Catalog);
            // Back offsets are shown with their usage text when no numbers follow.
            Assert.StartsWith("dualoffset (спина): позиция (-0.35 0 0.2), поворот (0 70 0), зеркало 1; использование:",
                TestWorld.Run("eventreward dualoffset back").Single());
            // Any value that is not a number stops the command before anything is set.
            Assert.Equal("dualoffset: 'x' не число", TestWorld.Run("eventreward dualoffset 1 2 3 x 5 6").Single());

            Assert.Equal("dualoffset (левая рука): позиция (0.1 0.2 0.3), поворот (1 2 3), зеркало 0 — применено",
                TestWorld.Run("eventreward dualoffset 0.1 0.2 0.3 1 2 3 0").Single());
            // Setting the offsets writes them to the plugin's config file and updates the live
            // config entries.
            Assert.Contains("LeftHandPosition = 0.1, 0.2, 0.3", File.ReadAllText(TestWorld.Plugin.Config.ConfigFilePath));
            Assert.Equal(new Vector3(1f, 2f, 3f), PluginConfig.DualLeftRotation.Value);
            Assert.False(PluginConfig.DualLeftMirror.Value);
            // The config entries outlive this test, so the hand offsets are set again before it
            // ends.
            TestWorld.Run("eventreward dualoffset hand 0 0 0 0 0 0 1");
        }

        [Theory]
        [InlineData("eventreward")]
        [InlineData("eventreward bogus")]
        public void NoOrUnknownSubcommand_PrintsUsage(string line)
        {
            TestWorld.Start(Catalog);
            // A bare command and an unknown subcommand both print the usage line.
            Assert.StartsWith("Использование: eventreward list | give <id>[,<id>...] [count]", TestWorld.Run(line).Single());
        }
    }
}
