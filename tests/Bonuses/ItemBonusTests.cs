/*
 * Exercises each bonus kind of the reward catalog against the game's own code paths. Every test
 * starts a fresh world with this catalog, gets rewards through the console command and plain twins
 * of the same prefab through the inventory, and compares the values the game computes for each.
 * Shared helpers keep the current player in a static field, build wood-only recipes, and drive
 * crafting and upgrades through an InventoryGui the way the craft button does.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EventRewards.Tests.Bonuses
{
    /// <summary>
    /// Bonuses of reward items: each game value is read as the game reads it, from the reward item
    /// (given with `eventreward give`) and from a plain item of the same prefab.
    /// </summary>
    public class ItemBonusTests
    {
        private const string Catalog = @"{""rewards"":[
 {""id"":""helm"",""basePrefab"":""HelmetDrake"",""name"":""Шлем ярла"",""effects"":[""WindRun""],
  ""bonuses"":{""armorPercent"":100,""durability"":100,""resist"":{""fire"":""resistant""}}},
 {""id"":""blade"",""basePrefab"":""SwordIron"",""name"":""Клинок"",""indestructible"":true,""noRepair"":true,
  ""bonuses"":{""blockPower"":20,""addDamage"":{""fire"":10}}},
 {""id"":""chest"",""basePrefab"":""ArmorIronChest"",""name"":""Кираса"",""noRepair"":true},
 {""id"":""apron"",""basePrefab"":""CapeDeerHide"",""name"":""Фартук"",
  ""bonuses"":{""craftCost"":-30,""upgradeCost"":-30,""craftYield"":50}},
 {""id"":""bow"",""basePrefab"":""Bow"",""name"":""Лук"",""bonuses"":{""ammoSave"":30}},
 {""id"":""charm"",""basePrefab"":""TrinketBronzeHealth"",""name"":""Оберег"",
  ""adrenalineEffects"":[""Demister""],""adrenalineEffectDuration"":30}
]}";

        /// <summary>
        /// Set by Start at the top of every test and read by the helpers; tests run one at a time
        /// because the assembly disables test parallelization.
        /// </summary>
        private static Player _player;

        private static Player Start() => _player = TestWorld.Start(Catalog);

        private static ItemDrop.ItemData Reward(string id)
        {
            // The console's reply must be the success line, and the new reward is taken to be the
            // inventory's last item.
            Assert.StartsWith("Выдано: ", TestWorld.Run("eventreward give " + id).Last());
            return _player.GetInventory().GetAllItems().Last();
        }

        private static ItemDrop.ItemData Plain(string prefab, int stack = 1) =>
            _player.GetInventory().AddItem(prefab, stack, 1, 0, 0L, "", false, false);

        private static bool Has(string effect) => _player.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());

        /// <summary>
        /// A one-resource recipe costing wood for a craft and the same again for each upgrade
        /// level, 10 by default.
        /// </summary>
        private static Recipe RecipeOf(string prefab, int amount = 1, int wood = 10) => new Recipe
        {
            m_item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>(),
            m_amount = amount,
            m_resources = new[]
            {
                new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = wood, m_amountPerLevel = wood },
            },
        };

        private static InventoryGui Gui() => new GameObject("InventoryGui").AddComponent<InventoryGui>();

        /// <summary>
        /// Selecting the recipe first is required: the craft button acts on whatever is selected,
        /// with upgrade null meaning a new craft.
        /// </summary>
        private static void Craft(InventoryGui gui, Recipe recipe, ItemDrop.ItemData upgrade)
        {
            gui.SelectRecipe(recipe, upgrade);
            gui.OnCraftPressed();
        }

        [Fact]
        public void Effects_AreOnWhileEquipped_AndOffAfter()
        {
            Start();
            var helm = Reward("helm");
            Assert.False(Has("WindRun"));
            _player.EquipItem(helm);
            Assert.True(Has("WindRun"));
            TestWorld.Tick(3, 1f);
            // An effect granted by a worn item has no countdown: after three one-second ticks its
            // ttl is still 0.
            Assert.Equal(0f, _player.GetSEMan().GetStatusEffect("WindRun".GetStableHashCode()).m_ttl);
            _player.UnequipItem(helm);
            Assert.False(Has("WindRun"));

            // The trinket's full bar adds its extra effects for their duration.
            _player.EquipItem(Reward("charm"));
            // Adding 30 adrenaline fills the trinket's bar, which applies Demister for the
            // catalog's 30-second duration: it is still on after 29 s and gone after 31 s.
            _player.AddAdrenaline(30f);
            Assert.Equal(30f, _player.GetSEMan().GetStatusEffect("Demister".GetStableHashCode()).m_ttl);
            TestWorld.Tick(29, 1f);
            Assert.True(Has("Demister"));
            TestWorld.Tick(2, 1f);
            Assert.False(Has("Demister"));
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void Effects_ATimedEffectIsBorrowed_AndGetsItsTimeBack()
        {
            Start();
            // WindRun is started first as an ordinary timed effect with 50 s left, so equipping
            // the helm has to take over that same instance.
            _player.GetSEMan().AddStatusEffect(ObjectDB.instance.GetStatusEffect("WindRun".GetStableHashCode()));
            var running = _player.GetSEMan().GetStatusEffect("WindRun".GetStableHashCode());
            running.m_ttl = 50f;
            var helm = Reward("helm");
            _player.EquipItem(helm);
            // While worn, the borrowed instance stops counting down; unequipping restores the same
            // object with its 50 s.
            Assert.Equal(0f, running.m_ttl);
            _player.UnequipItem(helm);
            Assert.Same(running, _player.GetSEMan().GetStatusEffect("WindRun".GetStableHashCode()));
            Assert.Equal(50f, running.m_ttl);
        }

        /// <summary>
        /// The helm's fire "resistant" only improves on what the player has: Normal and Weak become
        /// Resistant, while stronger modifiers (VeryResistant, Immune, Ignore) are kept.
        /// </summary>
        [Theory]
        [InlineData(HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant)]
        [InlineData(HitData.DamageModifier.Weak, HitData.DamageModifier.Resistant)]
        [InlineData(HitData.DamageModifier.VeryResistant, HitData.DamageModifier.VeryResistant)]
        [InlineData(HitData.DamageModifier.Immune, HitData.DamageModifier.Immune)]
        [InlineData(HitData.DamageModifier.Ignore, HitData.DamageModifier.Ignore)]
        public void Resist_MergesIntoThePlayersDamageModifiers(HitData.DamageModifier vanilla, HitData.DamageModifier expected)
        {
            Start();
            var mods = new HitData.DamageModifiers { m_fire = vanilla, m_frost = vanilla };
            // The same mods value is passed twice, so the second call shows what equipping the
            // helm adds on top of the vanilla result.
            _player.GetSEMan().ApplyDamageMods(ref mods);
            Assert.Equal(vanilla, mods.m_fire);
            _player.EquipItem(Reward("helm"));
            _player.GetSEMan().ApplyDamageMods(ref mods);
            Assert.Equal(expected, mods.m_fire);
            // Frost is untouched because the reward names only fire.
            Assert.Equal(vanilla, mods.m_frost);
        }

        [Fact]
        public void Armor_AndDurability_ScaleTheRewardItem_AndItsUpgradePreview()
        {
            Start();
            var plain = Plain("HelmetDrake");
            var helm = Reward("helm");
            // armorPercent 100 doubles the prefab's 20 armor to 40, and durability 100 doubles
            // 1000 to 2000; a freshly given reward starts at that full 2000.
            Assert.Equal((20f, 40f), (plain.GetArmor(), helm.GetArmor()));
            Assert.Equal((1000f, 2000f), (plain.GetMaxDurability(), helm.GetMaxDurability()));
            Assert.Equal(2000f, helm.m_durability);
            Assert.True(_player.TryGetArmorDifference(plain, out float plainDiff));
            Assert.True(_player.TryGetArmorDifference(helm, out float helmDiff));
            Assert.Equal((20f, 40f), (plainDiff, helmDiff));

            var gui = Gui();
            var recipe = RecipeOf("HelmetDrake");
            gui.SelectRecipe(recipe, plain);
            // The upgrade preview shows quality 2: 1200 durability and 25 armor for the plain
            // helm, doubled to 2400 and 50 for the reward.
            Assert.Contains("Прочность: 1200/1200", gui.m_recipeText);
            Assert.Contains("Броня: 25", gui.m_recipeText);
            gui.SelectRecipe(recipe, helm);
            Assert.Contains("Прочность: 2400/2400", gui.m_recipeText);
            Assert.Contains("Броня: 50", gui.m_recipeText);
            // The preview ends with the panel update: the prefab's own values are plain again.
            Assert.Equal(25f, recipe.m_item.m_itemData.GetArmor(2, 0f));
        }

        [Fact]
        public void BlockPower_AndAddDamage_ScaleOnlyTheRewardItem()
        {
            Start();
            var plain = Plain("SwordIron");
            var blade = Reward("blade");
            // blockPower 20 raises base block 10 to 12 and deflection 20 to 24; addDamage fire 10
            // adds 10 fire only to the reward, and slash stays the same.
            Assert.Equal((10f, 12f), (plain.GetBaseBlockPower(1), blade.GetBaseBlockPower(1)));
            Assert.Equal((20f, 24f), (plain.GetDeflectionForce(1), blade.GetDeflectionForce(1)));
            Assert.Equal((0f, 10f), (plain.GetDamage().m_fire, blade.GetDamage().m_fire));
            Assert.Equal(plain.GetDamage().m_slash, blade.GetDamage().m_slash);
        }

        [Fact]
        public void Indestructible_TheEquippedRewardDoesNotWear()
        {
            Start();
            var plain = Plain("SwordIron");
            var blade = Reward("blade");
            foreach (var sword in new[] { plain, blade })
            {
                _player.EquipItem(sword);
                Assert.True(_player.StartAttack(false));
                _player.DrainEquipedItemDurability(sword, 5f);
            }
            // The plain sword loses 1 to the attack and 5 to the explicit drain, 100 − 1 − 5 = 94;
            // the indestructible blade stays at its maximum.
            Assert.Equal(100f - 1f - 5f, plain.m_durability);
            Assert.Equal(blade.GetMaxDurability(), blade.m_durability);
        }

        [Fact]
        public void NoRepair_RefusesRepairAndUpgrade_WithItsMessage()
        {
            Start();
            var plain = Plain("ArmorIronChest");
            var chest = Reward("chest");
            // Indestructible lifts the repair block, not the upgrade block.
            var blade = Reward("blade");
            plain.m_durability = chest.m_durability = blade.m_durability = 10f;
            var gui = Gui();
            // All three are damaged to 10. The plain chest can be repaired, the noRepair chest
            // cannot, and the blade, which is noRepair but indestructible, can.
            Assert.Equal((true, false, true), (gui.CanRepair(plain), gui.CanRepair(chest), gui.CanRepair(blade)));

            Plain("Wood", 30);
            foreach (var (item, prefab) in new[] { (chest, "ArmorIronChest"), (blade, "SwordIron") })
            {
                MessageHud.instance.m_messages.Clear();
                Craft(gui, RecipeOf(prefab), item);
                Assert.Equal("Center: " + EventRewards.Patches.NoRepair.UpgradeRefused, MessageHud.instance.m_messages.Single());
                Assert.Equal(1, item.m_quality);
            }
            Assert.Equal(30, _player.GetInventory().CountItems("$item_wood"));
            // The plain chest's upgrade goes through and costs the recipe's 10 wood per level, 30
            // → 20.
            Craft(gui, RecipeOf("ArmorIronChest"), plain);
            Assert.Equal(20, _player.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void Crafting_CostsLess_AndYieldsMore_WhileTheRewardIsWorn()
        {
            Start();
            var inventory = _player.GetInventory();
            Plain("Wood", 50);
            var gui = Gui();
            var arrows = RecipeOf("ArrowWood", amount: 20);
            Craft(gui, arrows, null);
            // Without the apron, 20 arrows cost the full 10 wood: 50 → 40.
            Assert.Equal((40, 20), (inventory.CountItems("$item_wood"), inventory.CountItems("$item_arrowwood")));

            _player.EquipItem(Reward("apron"));
            Craft(gui, arrows, null);
            // With the apron, craftCost −30 makes it 7 wood (40 → 33), and craftYield 50 adds half
            // the amount: 20 + 10 = 30 arrows, 20 → 50.
            Assert.Equal((33, 50), (inventory.CountItems("$item_wood"), inventory.CountItems("$item_arrowwood")));
            Craft(gui, RecipeOf("HelmetDrake"), Plain("HelmetDrake"));
            // upgradeCost −30 cuts the helmet upgrade from 10 wood to 7: 33 → 26.
            Assert.Equal(26, inventory.CountItems("$item_wood"));
            // A single item gets no extra yield.
            Craft(gui, RecipeOf("SwordIron"), null);
            Assert.Equal(1, inventory.CountItems("$item_swordiron"));
        }

        [Fact]
        public void AmmoSave_SomeShotsKeepTheirArrow()
        {
            Start();
            var inventory = _player.GetInventory();
            foreach (var (bow, saves) in new[] { (Plain("Bow"), false), (Reward("bow"), true) })
            {
                Plain("ArrowWood", 50);
                _player.EquipItem(bow);
                // Each of the 50 attacks shoots one arrow unless the bonus saves it; ammoSave 30
                // is random, so the reward only has to leave between 1 and 49, while the plain bow
                // leaves none.
                for (int i = 0; i < 50; i++) _player.StartAttack(false);
                int left = inventory.CountItems("$item_arrowwood");
                Assert.InRange(left, saves ? 1 : 0, saves ? 49 : 0);
                // Leftover arrows are removed so the next bow starts again from exactly 50.
                inventory.RemoveItem("$item_arrowwood", left);
            }
        }

        [Fact]
        public void Upgrade_CarriesTheRewardTags_AndFillsTheScaledDurability()
        {
            Start();
            Plain("Wood", 50);
            var helm = Reward("helm");
            helm.m_customData["elralix.EventRewards.owner"] = "42";
            // The owner tag is written just before the upgrade to show that custom data added
            // later is carried over too.
            Craft(Gui(), RecipeOf("HelmetDrake"), helm);
            var upgraded = _player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_helmetdrake");
            // The upgrade yields a new item object at quality 2, with the same custom data and
            // full scaled durability: 1200 × 2 = 2400, armor 25 × 2 = 50.
            Assert.NotSame(helm, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(helm.m_customData, upgraded.m_customData);
            Assert.Equal(2400f, upgraded.m_durability);
            Assert.Equal(50f, upgraded.GetArmor());
        }

        [Fact]
        public void Tooltip_ShowsTheRewardsNameAndBonusLines()
        {
            Start();
            var grid = new GameObject("grid").AddComponent<InventoryGrid>();
            var tooltip = new GameObject("tooltip").AddComponent<UITooltip>();
            var helm = Reward("helm");
            grid.CreateItemTooltip(helm, tooltip);
            Assert.Equal("Шлем ярла", tooltip.m_topic);
            // The tooltip starts with the game's own text and then adds a header and one line per
            // bonus and effect of the reward.
            Assert.StartsWith(helm.GetTooltip(-1) + "\n\n<color=orange>Дар асов</color>", tooltip.m_text);
            foreach (var line in new[] { "Броня: <color=orange>+100%", "Прочность: <color=orange>+100%",
                         "Сопротивление огню: <color=orange>среднее", "Эффект: <color=orange>$se_windrun", "Смерть: Хель не отнимет" })
                Assert.Contains("\n" + line, tooltip.m_text);

            grid.CreateItemTooltip(Plain("SwordIron"), tooltip);
            Assert.Equal("$item_swordiron", tooltip.m_topic);
            // Pointing the reward's id tag at an id the catalog lacks still marks the item as a
            // reward, but shows the unknown-reward line.
            helm.m_customData["elralix.EventRewards.id"] = "gone";
            grid.CreateItemTooltip(helm, tooltip);
            Assert.EndsWith("<color=orange>Неизвестная награда</color>", tooltip.m_text);
        }
    }
}
