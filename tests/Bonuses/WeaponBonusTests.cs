/*
 * Puts reward weapons and armor through real equips and attacks in a test world: multishot bows,
 * spell staffs, returning spears, one-handed two-handers, paired blades, and recolored armor. Each
 * test starts a world from the shared catalog, wears a reward with Wear, attacks, and advances the
 * engine with Tick before it reads health, inventory, animation triggers or the player's ZDO.
 * Monster spawns a bare 1000-health character, so damage reads as 1000 minus its health. The
 * optional shield mod's equip postfix is declared at the end, so the plugin has a method to patch
 * and the item type it sees can be read back.
 */
using System.Linq;
using EventRewards.Core;
using EventRewards.Patches;
using UnityEngine;
using Xunit;
using static EventRewards.Tests.Bonuses.MovementBonusTests;

namespace EventRewards.Tests.Bonuses
{
    /// <summary>Reward weapons and armor as the player wields them: shots, spells, throws, grips and looks.</summary>
    public class WeaponBonusTests
    {
        /// <summary>
        /// One reward per feature under test; the spell test swaps the spell by replacing text in
        /// this string.
        /// </summary>
        const string Catalog = @"{""rewards"":[
 {""id"":""bow"",""basePrefab"":""Bow"",""name"":""Лук"",""multishot"":3,""multishotSpread"":10},
 {""id"":""staff"",""basePrefab"":""StaffFireball"",""name"":""Посох"",""spell"":""fireball""},
 {""id"":""spear"",""basePrefab"":""SpearBronze"",""name"":""Копьё"",""returnToHand"":true},
 {""id"":""krom"",""basePrefab"":""THSwordKrom"",""name"":""Кром"",""oneHanded"":true},
 {""id"":""dual"",""basePrefab"":""SwordIron"",""name"":""Парный"",""dual"":true},
 {""id"":""helm"",""basePrefab"":""HelmetIron"",""name"":""Шлем"",""look"":{""eyeColor"":""00FF00""}}]}";

        static Character Monster(Vector3 at)
        {
            var monster = new GameObject("Boar").AddComponent<Character>();
            monster.transform.position = at;
            monster.m_health = 1000f;
            return monster;
        }

        /// <summary>
        /// The last trigger sent to the animator shows which swing an attack started.
        /// </summary>
        static string Animation(Player p) => p.GetComponent<ZSyncAnimation>().m_lastTrigger;
        /// <summary>
        /// The stance float is read from the player's ZDO, where the animation sync stores it under
        /// the "statef" hash.
        /// </summary>
        static float Stance(Player p) => p.GetComponent<ZNetView>().GetZDO().GetFloat(ZSyncAnimation.GetHash("statef"), 0f);

        [Fact]
        public void Multishot_OneArrowFiresEachProjectileOnceInTheFan()
        {
            var p = TestWorld.Start(Catalog);
            var bow = Wear(p, "bow");
            bow.m_shared.m_attack.m_projectileAccuracy = 0f;   // no random spread: only the fan turns the shots
            var arrows = Plain(p, "ArrowWood", 10);
            // Targets 6 m away at -10, 0 and 10 degrees sit on the three fan lines of the
            // 10-degree spread; the one at 20 degrees lies outside the fan.
            var targets = new[] { -10f, 0f, 10f, 20f }
                .Select(angle => Monster(Quaternion.AngleAxis(angle, Vector3.up) * new Vector3(0f, 0f, 6f))).ToArray();

            for (int shot = 0; shot < 2; shot++)
            {
                Assert.True(p.StartAttack(false));
                TestWorld.Tick(20);
            }

            // Two shots leave each fan target at 912 (88 damage, two hits) and the outside target
            // untouched, while only one arrow per shot is spent, 10 to 8.
            Assert.Equal(new[] { 912f, 912f, 912f, 1000f }, targets.Select(t => t.GetHealth()));
            Assert.Equal(8, arrows.m_stack);
        }

        // The staff hits for 70 fire + 30 blunt; the target shrugs off blunt, the ally stands by.
        [Theory]
        [InlineData("icebolt", 900f, false)]    // all 100 as frost
        [InlineData("fireball", 875f, false)]   // all 100 as fire, then a quarter from the ground fire
        [InlineData("firestorm", 855f, false)]  // three fireballs share the 100, each leaves 15 ground fire
        [InlineData("nova", 940f, false)]       // 60 frost around the caster
        [InlineData("heal", 1000f, true)]       // no damage; the heal reaches the ally
        public void Spell_StaffCastsItsSpell(string spell, float targetHealth, bool allyHealed)
        {
            // Replace is case-sensitive, so only the spell value changes and the StaffFireball
            // base prefab stays.
            var p = TestWorld.Start(Catalog.Replace("fireball", spell));
            Wear(p, "staff").m_shared.m_attack.m_projectileAccuracy = 0f;
            var target = Monster(new Vector3(0f, 0f, 3f));
            // With blunt ignored, the health loss shows only how the spell converts the staff's
            // damage.
            target.m_damageModifiers.m_blunt = HitData.DamageModifier.Immune;
            var ally = new GameObject("Player").AddComponent<Player>();
            ally.transform.position = new Vector3(1f, 0f, 0f);
            // Eitr is set to the staff's cost of 20, so exactly one cast can be paid for.
            HarmonyLib.Traverse.Create(p).Field("m_eitr").SetValue(20f);   // the staff's eitr cost

            Assert.True(p.StartAttack(false));
            TestWorld.Tick(10);

            Assert.Equal(targetHealth, target.GetHealth(), 3);
            Assert.Equal(allyHealed, ally.GetSEMan().HaveStatusEffect(DvergrSpells.HealEffect.GetStableHashCode()));
            // The ally's health stays full, so no spell harms a friendly player standing by.
            Assert.Equal(ally.GetMaxHealth(), ally.GetHealth());
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ReturnToHand_ThrownSpearComesBackEquipped()
        {
            var p = TestWorld.Start(Catalog);
            var spear = Wear(p, "spear");

            // The secondary attack throws the spear, and it leaves the inventory at once.
            Assert.True(p.StartAttack(true));
            Assert.False(p.GetInventory().ContainsItem(spear));
            // Forty ticks give the spear time to fly and return.
            TestWorld.Tick(40);

            Assert.True(p.GetInventory().ContainsItem(spear));
            Assert.True(p.IsItemEquiped(spear));
            // Nothing was left on the ground.
            Assert.DoesNotContain(ZDOMan.instance.m_objectsBySector.Where(s => s != null).SelectMany(s => s),
                zdo => zdo.GetPrefab() == "SpearBronze".GetStableHashCode());
        }

        [Fact]
        public void OneHanded_TwoHandedSwordKeepsTheShield_AndSwingsAsASword()
        {
            var p = TestWorld.Start(Catalog);
            var shield = Plain(p, "ShieldWood");
            Assert.True(p.EquipItem(shield));
            Wear(p, "krom");
            // Equipping Krom does not push the shield off the left hand.
            Assert.True(p.IsItemEquiped(shield));

            Assert.True(p.StartAttack(false));
            Assert.Equal(OneHandedWield.PrimaryAnimation, Animation(p));
            Assert.True(p.StartAttack(true));
            Assert.Equal(OneHandedWield.SecondaryAnimation, Animation(p));
            p.UnequipItem(shield);
            // Once the shield is off, the stance stored in the ZDO reads 1.
            Assert.Equal(1f, Stance(p));
        }

        [Fact]
        public void Dual_SecondBladeInTheLeftHand_SwingsTheTemplate_DrawnWithTheSetOffsets()
        {
            var p = TestWorld.Start(Catalog);
            var shield = Plain(p, "ShieldWood");
            Assert.True(p.EquipItem(shield));
            var sword = Wear(p, "dual");
            // The paired blade takes the left hand, so the shield worn before it is unequipped,
            // and the stance reads 15.
            Assert.False(p.IsItemEquiped(shield));   // the left hand is the second blade's
            Assert.Equal(15f, Stance(p));
            Assert.True(p.StartAttack(false));
            Assert.Equal("dualaxes", Animation(p));
            TestWorld.Tick();

            // The arguments set the left-hand position 0.1 0.2 0.3, rotation 0 90 0 and mirror on,
            // and the reply ends with the applied word.
            Assert.EndsWith("применено", TestWorld.Run("eventreward dualoffset 0.1 0.2 0.3 0 90 0 1").Single());
            TestWorld.Tick();
            var vis = p.GetComponent<VisEquipment>();
            var left = p.GetComponent<DualLeftVisual>().Instance.transform;
            Assert.Equal((vis.m_leftHand, "SwordIron"), (left.parent, left.gameObject.name));
            // Mirror on shows as a negative x scale on the left-hand copy.
            Assert.Equal((new Vector3(0.1f, 0.2f, 0.3f), -1f), (left.localPosition, left.localScale.x));

            // When the hand items are hidden, the left copy is dropped and a back copy hangs from
            // the back melee point.
            p.HideHandItems();
            TestWorld.Tick();
            Assert.Null(p.GetComponent<DualLeftVisual>().Instance);
            Assert.Equal(vis.m_backMelee, p.GetComponent<DualLeftVisual>().BackInstance.transform.parent);

            p.ShowHandItems();
            Assert.True(p.EquipItem(shield));   // a shield takes the left hand back from the pair
            Assert.False(p.IsItemEquiped(sword));
        }

        [Fact]
        public void Dual_TheOptionalShieldModSeesThePairAsTwoHanded()
        {
            var p = TestWorld.Start(Catalog);
            var sword = Wear(p, "dual");
            // Registering a plugin entry under the shield mod's id makes PatchShieldMeBruh act as
            // if the mod were loaded.
            BepInEx.Bootstrap.Chainloader.PluginInfos["vapok.mods.shieldmebruh"] = new BepInEx.PluginInfo();
            DualWield.PatchShieldMeBruh(new HarmonyLib.Harmony(EventRewards.Plugin.Guid));

            // The patched postfix is called directly with the paired sword and records the type it
            // was handed.
            ShieldMeBruh.Patches.Humanoid_Patches.HumanoidEquipItemPatch.Postfix(sword);
            Assert.Equal(ItemDrop.ItemData.ItemType.TwoHandedWeapon, ShieldMeBruh.Patches.Humanoid_Patches.HumanoidEquipItemPatch.Seen);
        }

        [Fact]
        public void Look_MarkTravelsInThePlayersZdo_AndTintsTheWornVisual()
        {
            var p = TestWorld.Start(Catalog);
            var helm = Wear(p, "helm");
            var zdo = p.GetComponent<ZNetView>().GetZDO();
            // The helmet reward's mark is an int in the player's ZDO; RewardLook.Find turns it
            // back into the catalog entry, here eye color 00FF00.
            var entry = RewardLook.Find(zdo.GetInt(RewardLook.HelmetKey));
            Assert.Equal(("helm", 0x00FF00), (entry.Definition.Id, entry.Definition.Look.EyeColor));

            TestWorld.Tick();
            Assert.False(RewardLook.Headless);
            var renderer = p.GetComponent<VisEquipment>().m_helmetItemInstance.GetComponent<MeshRenderer>();
            var original = p.GetComponent<LookVisual>().Helmet.Originals.Single()[0];
            // The tinted material is named after the base prefab and the look's cache key.
            Assert.Equal("HelmetIron (look " + entry.Definition.Look.CacheKey + ")", renderer.sharedMaterials[0].name);

            // a plain helmet of the same base keeps the visual: its own material comes back
            p.UnequipItem(helm);
            p.EquipItem(Plain(p, "HelmetIron"));
            // A plain helmet clears the mark to 0.
            Assert.Equal(0, zdo.GetInt(RewardLook.HelmetKey));
            TestWorld.Tick();
            // The renderer gets back the exact material it had before the tint.
            Assert.Same(original, renderer.sharedMaterials[0]);
        }

        // What a client with a GPU does to the worn armor's texture, texel by texel.
        [Fact]
        public void LookRecolor_EyesTakeTheEyeColorAndGlow_PaleTrimTheAccent_AlphaKept()
        {
            // The same look, eye color and glow, is applied to two texels, and the results are
            // compared byte for byte.
            var look = new ArmorLook(0x00FF00, 1.5f, ArmorLook.DefaultAccentColor, ArmorLook.DefaultAccentStrength, 0f);
            // A local function hands out a fresh copy each time, because Apply writes into the
            // array it is given.
            byte[] Texels() => new byte[] { 0x33, 0xAA, 0xDD, 255, 200, 200, 200, 77 };   // blue eye, pale grey trim
            var rgba = Texels();
            var glow = new byte[8];
            Assert.Equal(1, ArmorRecolor.Apply(rgba, 2, 1, look, ArmorRecolor.EyeRegionFor("HelmetIron_d"), glow));
            Assert.Equal(new byte[] { 0, 221, 0, 255, 158, 53, 55, 77 }, rgba);
            Assert.Equal(new byte[] { 0, 221, 0, 255, 0, 0, 0, 255 }, glow);

            // On a texture with an eye region, eyes are only looked for in that corner.
            rgba = Texels();
            // With the other texture's eye region the same pixels get no eye change, only the trim
            // change, and the glow buffer may be null.
            Assert.Equal(0, ArmorRecolor.Apply(rgba, 2, 1, look, ArmorRecolor.EyeRegionFor(ArmorRecolor.FenringTexture), null));
            Assert.Equal(new byte[] { 0x33, 0xAA, 0xDD, 255, 158, 53, 55, 77 }, rgba);
        }
    }
}

namespace ShieldMeBruh.Patches
{
    /// <summary>The optional shield mod's equip postfix, as much of it as the plugin patches: it reads the item's type.</summary>
    public static class Humanoid_Patches
    {
        /// <summary>
        /// Seen keeps the item type of the last call, so a test can read what the postfix was
        /// handed.
        /// </summary>
        public static class HumanoidEquipItemPatch
        {
            public static ItemDrop.ItemData.ItemType Seen;
            public static void Postfix(ItemDrop.ItemData item) => Seen = item.m_shared.m_itemType;
        }
    }
}
