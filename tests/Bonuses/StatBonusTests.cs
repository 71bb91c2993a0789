/*
 * Checks each stat bonus a reward item can carry by reading the value the game itself computes
 * before the item is worn, while it is worn and after it is taken off. Give builds a catalog from
 * bonus fragments, starts a world with it, grants every reward through the console and returns the
 * player with the items in catalog order. Read maps a bonus name to one game call and sometimes a
 * small scene, such as eating food or spawning a chest. The tests compare rounded readings with
 * plain and bonus values, sum several worn items within their caps, and check that the disable
 * switch and other players see no bonus.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static EventRewards.Tests.Bonuses.MovementBonusTests;

namespace EventRewards.Tests.Bonuses
{
    /// <summary>
    /// The stat bonuses of worn reward items: each reward is given by the console, worn by the local
    /// player, and the game's own call gives the value with and without it.
    /// </summary>
    public class StatBonusTests
    {
        /// <summary>
        /// A world whose catalog holds one reward per bonus set (on the bases in turn), all given by
        /// `eventreward give`; the player also holds a plain hammer and wears a plain trinket.
        /// </summary>
        static (Player, List<ItemDrop.ItemData>) Give(string[] bases, string[] bonuses)
        {
            // Fragment i becomes reward r{i} on bases[i], so bases must be at least as long as
            // bonuses; the fragment is pasted inside the bonuses braces, so it must be a bare
            // "key":value list.
            var rewards = bonuses.Select((b, i) =>
                $"{{\"id\":\"r{i}\",\"basePrefab\":\"{bases[i]}\",\"name\":\"Награда {i}\",\"bonuses\":{{{b}}}}}");
            Player p = TestWorld.Start("{\"rewards\":[" + string.Join(",", rewards) + "]}");
            // The plain hammer gives buildRange a tool in hand, and the plain trinket gives the
            // adrenaline readings a worn trinket before any reward goes on.
            p.EquipItem(Plain(p, "Hammer"));
            p.EquipItem(Plain(p, "TrinketIronStamina"));
            var given = new List<ItemDrop.ItemData>();
            for (int i = 0; i < bonuses.Length; i++)
            {
                // Every give must succeed, or the test stops here instead of failing later on a
                // missing item.
                Assert.StartsWith("Выдано: Награда", TestWorld.Run("eventreward give r" + i).Single());
                // The last inventory item is taken as the one just given, so give has to append to
                // the end of the list.
                given.Add(p.GetInventory().GetAllItems().Last());
            }
            return (p, given);
        }

        /// <summary>
        /// Three decimals absorb float noise, so a reading of 4.3999996 equals the expected 4.4.
        /// </summary>
        static float R(float v) => (float)System.Math.Round(v, 3);

        /// <summary>
        /// Status effects are looked up by the stable hash of their name, as they are stored.
        /// </summary>
        static StatusEffect Effect(Player p, string name) => p.GetSEMan().GetStatusEffect(name.GetStableHashCode());

        /// <summary>What the game reads for the bonus, through the method the plugin patches.</summary>
        static float Read(Player p, string bonus)
        {
            // Multipliers start from 1, so the result is the factor itself (50% reads 1.5), while
            // drains and costs start from 10, so -30% reads 7.
            SEMan se = p.GetSEMan();
            float value = 1f;
            // One 100-slash player hit serves the damage, toolTier and adrenalineOnHit cases.
            var hit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_attacker = p };
            hit.m_damage.m_slash = 100f;
            // GetTotalFoodValue is called by reflection, and its three out values (health,
            // stamina, eitr) come back in this array in that order.
            object[] food = new object[3];
            switch (bonus)
            {
                case "carryWeight": return p.GetMaxCarryWeight();
                case "moveSpeed": return p.GetSpeed();
                case "staminaRegen": se.ModifyStaminaRegen(ref value); return value;
                case "runStaminaDrain": value = 10f; se.ModifyRunStaminaDrain(10f, ref value); return value;
                case "damage":
                // damageSkill swings the Swords skill, so of {"Swords":50,"Axes":10} only the 50
                // shows: 100 slash becomes 150.
                case "damageSkill": se.ModifyAttack(Skills.SkillType.Swords, ref hit); return hit.m_damage.m_slash;
                case "toolTier": se.ModifyAttack(Skills.SkillType.Axes, ref hit); return hit.m_toolTier;
                case "maxHealth":
                case "maxStamina":
                case "maxEitr":
                case "foodStats":
                    // Food scaling needs a meal, so one cooked meat is eaten for foodStats; the
                    // max stats read the totals with no food.
                    if (bonus == "foodStats" && p.GetFoods().Count == 0) p.ConsumeItem(p.GetInventory(), Plain(p, "CookedMeat"));
                    AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, food);
                    return (float)food[bonus == "maxStamina" ? 1 : bonus == "maxEitr" ? 2 : 0];
                case "eitrRegen": se.ModifyEitrRegen(ref value); return value;
                case "eitrCost":
                    var staff = Plain(p, "StaffFireball");
                    return staff.m_shared.m_attack.GetAttackEitr(p, staff);
                case "healthCost":
                    var bloodStaff = Plain(p, "StaffSkeleton");
                    // The player and the staff are put into a clone of the staff's attack, so
                    // GetAttackHealth can be asked outside a real swing without touching the
                    // staff's own attack.
                    var attack = bloodStaff.m_shared.m_attack.Clone();
                    Traverse.Create(attack).Field("m_character").SetValue(p);
                    Traverse.Create(attack).Field("m_weapon").SetValue(bloodStaff);
                    return attack.GetAttackHealth();
                case "skillLevel": return p.GetSkills().GetSkillLevel(Skills.SkillType.Swords);
                case "skillGain": se.ModifyRaiseSkill(Skills.SkillType.Swords, ref value); return value;
                case "adrenaline": value = 10f; se.ModifyAdrenaline(10f, ref value); return value;
                case "adrenalineThreshold": return p.GetMaxAdrenaline();
                case "adrenalineDuration":
                    // The bar is filled: the worn trinket's full-bar effect starts, and its time is read.
                    var trinket = Traverse.Create(p).Field<ItemDrop.ItemData>("m_trinketItem").Value.m_shared.m_fullAdrenalineSE.name;
                    p.AddAdrenaline(1000f);
                    value = Effect(p, trinket).m_ttl;
                    // The effect is removed after reading, so a later Read starts with an empty
                    // bar effect again.
                    se.RemoveStatusEffect(trinket.GetStableHashCode());
                    return value;
                case "adrenalineOnHit":
                    // Two hits of one swing on a fresh enemy: the bar rises once.
                    var foe = new GameObject("Boar").AddComponent<Character>();
                    foe.m_health = 1000f;
                    float before = p.GetAdrenaline();
                    foe.Damage(hit);
                    foe.Damage(new HitData { m_hitType = HitData.HitType.PlayerHit, m_attacker = p });
                    // Only the rise is returned: 0 plain, and 2 with an adrenalineOnHit bonus of
                    // 2.
                    return p.GetAdrenaline() - before;
                case "healthRegen": se.ModifyHealthRegen(ref value); return value;
                case "foodDrain":
                    if (p.GetFoods().Count == 0) p.ConsumeItem(p.GetInventory(), Plain(p, "CookedMeat"));
                    // Food time is set to 1000 and UpdateFood runs for 10 s: plain it drops to
                    // 990, and with -50% drain it loses only 5, leaving 995.
                    p.GetFoods()[0].m_time = 1000f;
                    AccessTools.Method(typeof(Player), "UpdateFood").Invoke(p, new object[] { 10f, false });
                    return p.GetFoods()[0].m_time;
                case "potionDuration":
                case "potionCooldown":
                case "potionPower":
                    // Duration is read on the frost mead; cooldown and power are read on the
                    // health mead.
                    string mead = bonus == "potionDuration" ? "MeadFrostResist" : "MeadHealthMinor";
                    var potion = Plain(p, mead);
                    Assert.True(p.ConsumeItem(p.GetInventory(), potion));
                    var effect = (SE_Stats)Effect(p, potion.m_shared.m_consumeStatusEffect.name);
                    // The effect is removed once read, so the next reading can consume a mead with
                    // none active.
                    se.RemoveStatusEffect(effect.NameHash());
                    // Power is the healing over time (50 plain, 75 at +50%); duration and cooldown
                    // are the effect's time, for example 120 s halved to 60.
                    return bonus == "potionPower" ? effect.m_healthOverTime : effect.m_ttl;
                case "buildStamina": value = 10f; se.ModifyHomeItemStaminaUsage(10f, ref value); return value;
                case "buildRange":
                    // A chest 7 m away, beyond the plain 5 m reach of the hammer in hand: hovered, hovered
                    // for repair and copied count 1 each.
                    GameWorld.Spawn("piece_chest_wood", new Vector3(0f, 0f, 7f));
                    p.UpdatePlacement(true, 0f);
                    value = (p.GetHoveringPiece() != null ? 1f : 0f) + (p.CopyPiece() ? 1f : 0f)
                        + (Traverse.Create(p).Field("m_hoveringWearNTear").GetValue() != null ? 1f : 0f);
                    // The reach is stretched without changing the player's own place distance,
                    // which stays 5 while the reward is worn.
                    Assert.Equal(5f, p.m_maxPlaceDistance);
                    return value;
            }
            // An unknown bonus name throws, so a typo in a test row fails loudly instead of
            // reading 0.
            throw new System.ArgumentException(bonus);
        }

        /// <summary>
        /// Each row gives the bonus, its JSON value, and the reading without and with the item; for
        /// example carry weight 300 + 100 = 400, and move speed 4 × 1.1 = 4.4.
        /// </summary>
        [Theory]
        [InlineData("carryWeight", "100", 300f, 400f)]
        [InlineData("moveSpeed", "10", 4f, 4.4f)]
        [InlineData("staminaRegen", "50", 1f, 1.5f)]
        [InlineData("runStaminaDrain", "-30", 10f, 7f)]
        [InlineData("damage", "20", 100f, 120f)]
        // A sword hit takes the sword percent only.
        [InlineData("damageSkill", "{\"Swords\":50,\"Axes\":10}", 100f, 150f)]
        [InlineData("toolTier", "3", 0f, 3f)]
        [InlineData("maxHealth", "20", 25f, 45f)]
        [InlineData("maxStamina", "20", 50f, 70f)]
        [InlineData("maxEitr", "30", 0f, 30f)]
        [InlineData("foodStats", "50", 55f, 70f)]
        [InlineData("eitrRegen", "50", 1f, 1.5f)]
        [InlineData("eitrCost", "-30", 20f, 14f)]
        [InlineData("healthCost", "-30", 20f, 14f)]
        [InlineData("skillLevel", "{\"Swords\":10}", 0f, 10f)]
        [InlineData("skillGain", "{\"Swords\":50}", 1f, 1.5f)]
        [InlineData("adrenaline", "50", 10f, 15f)]
        [InlineData("adrenalineThreshold", "-50", 30f, 15f)]
        [InlineData("adrenalineDuration", "50", 20f, 30f)]
        [InlineData("adrenalineOnHit", "2", 0f, 2f)]
        [InlineData("healthRegen", "50", 1f, 1.5f)]
        [InlineData("foodDrain", "-50", 990f, 995f)]
        [InlineData("potionDuration", "50", 600f, 900f)]
        [InlineData("potionCooldown", "-50", 120f, 60f)]
        [InlineData("potionPower", "50", 50f, 75f)]
        [InlineData("buildStamina", "-50", 10f, 5f)]
        [InlineData("buildRange", "5", 0f, 3f)]
        public void WornRewardChangesTheGameValueUntilTakenOff(string bonus, string value, float plain, float with)
        {
            // Threshold and duration belong to the trinket itself; it takes the plain trinket's slot.
            bool trinket = bonus == "adrenalineThreshold" || bonus == "adrenalineDuration";
            // Threshold and duration rewards are built on a trinket base; every other bonus sits
            // on a helmet.
            var (p, items) = Give(new[] { trinket ? "TrinketBronzeHealth" : "HelmetBronze" }, new[] { $"\"{bonus}\":{value}" });
            // Reward items carry custom data and the plain trinket has none, which is how the two
            // trinkets are told apart.
            var plainTrinket = p.GetInventory().GetAllItems().Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && i.m_customData.Count == 0);

            float before = Read(p, bonus);
            Assert.True(p.EquipItem(items[0]));
            float worn = Read(p, bonus);
            p.UnequipItem(items[0]);
            // Taking off a reward trinket leaves the slot empty, so the plain one goes back on
            // before the after reading is compared with the before.
            p.EquipItem(plainTrinket);
            float after = Read(p, bonus);

            // Comparing all three as one tuple shows every reading in a single failure message.
            Assert.Equal((plain, with, plain), (R(before), R(worn), R(after)));
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>
        /// Carry: each 800 is held to 500, so 300 + 500 + 500 = 1300. Health regen: each 150 is
        /// held to 100, and the 300 sum is capped at 200, giving a factor of 3. Food: 30 × 2 + 25
        /// base + 20 flat = 105.
        /// </summary>
        [Theory]
        // Each item is held to its own limit (500), the sum is not capped.
        [InlineData("carryWeight", 1300f, "\"carryWeight\":800", "\"carryWeight\":800")]
        // 100 each after the item limit, the sum capped at 200.
        [InlineData("healthRegen", 3f, "\"healthRegen\":150", "\"healthRegen\":150", "\"healthRegen\":150")]
        // Three -50% drains would make it negative: it stops at zero.
        [InlineData("runStaminaDrain", 0f, "\"runStaminaDrain\":-50", "\"runStaminaDrain\":-50", "\"runStaminaDrain\":-50")]
        [InlineData("adrenalineOnHit", 5f, "\"adrenalineOnHit\":2", "\"adrenalineOnHit\":2", "\"adrenalineOnHit\":2")]
        // Food health 30 scaled by 2 (sum capped at 100), the flat 20 added after the scaling.
        [InlineData("foodStats", 105f, "\"foodStats\":50", "\"foodStats\":50", "\"foodStats\":50,\"maxHealth\":20")]
        public void SeveralWornRewardsAddUpWithinTheirCaps(string bonus, float expected, params string[] bonuses)
        {
            // Helmet, chest and legs take different slots, so up to three rewards can be worn at
            // once.
            var (p, items) = Give(new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" }, bonuses);
            foreach (var item in items) Assert.True(p.EquipItem(item));
            // Equality to four decimals leaves room for float error in the summed factors.
            Assert.Equal(expected, Read(p, bonus), 4);
        }

        [Fact]
        public void DisabledModLeavesWornRewardsPlain()
        {
            var (p, items) = Give(new[] { "HelmetBronze", "TrinketBronzeHealth" }, new[] { "\"carryWeight\":100", "\"adrenalineThreshold\":-50" });
            foreach (var item in items) p.EquipItem(item);
            try
            {
                // The config value is static and shared by every test, so the finally block turns
                // it back on even when an assert fails.
                PluginConfig.Enabled.Value = false;
                // With the mod off, both values read plain (300, 30), although the rewards stay
                // worn.
                Assert.Equal((300f, 30f), (p.GetMaxCarryWeight(), p.GetMaxAdrenaline()));
            }
            finally
            {
                PluginConfig.Enabled.Value = true;
            }
            // Once the mod is back on, the bonus returns (400, 15) without the items being worn
            // again.
            Assert.Equal((400f, 15f), (p.GetMaxCarryWeight(), p.GetMaxAdrenaline()));
        }

        [Fact]
        public void OnlyTheLocalPlayerGetsTheBonus()
        {
            var (p, items) = Give(new[] { "HelmetBronze" }, new[] { "\"carryWeight\":100" });
            // A bare Player component is not the local player, and with no items its 300 shows the
            // plain base.
            var other = new GameObject("Player").AddComponent<Player>();
            Assert.True(p.EquipItem(items[0]));
            Assert.Equal((400f, 300f), (p.GetMaxCarryWeight(), other.GetMaxCarryWeight()));
        }
    }
}
