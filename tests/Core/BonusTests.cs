/*
 * Checks the arithmetic in BonusCalculator and BonusLimits: how bonuses from several rewards
 * combine, how summed percentages become capped multipliers, and how those multipliers become
 * whole amounts and timers. Each catalog is built in memory, so ids go through RewardCatalog
 * lookups with no parser involved. Clamp is expected to return a new object and leave the caller's
 * unclamped input as it was.
 */
using System.Collections.Generic;
using EventRewards.Core;
using Xunit;

namespace EventRewards.Tests.Core
{
    public class BonusTests
    {
        /// <summary>
        /// Wraps bonuses in a definition whose id is also its name, so Sum can find it by id in a
        /// catalog.
        /// </summary>
        static RewardDefinition Def(string id, RewardBonuses b) => new RewardDefinition(id, "Sword", id, "", b);

        [Fact]
        public void SumAddsOrTakesMaximum()
        {
            var a = new RewardBonuses { CarryWeight = 10f, ToolTier = 3f, DoubleJump = 1, DomeRadius = 20f, FeatherFall = true };
            a.SetResist(ResistType.Fire, ResistLevel.Immune);
            a.SetAddDamage(ElementType.Fire, 2f);
            a.SetSkill(SkillBonus.Level, 0, 5f);
            var b = new RewardBonuses { CarryWeight = 5f, ToolTier = 2f, DoubleJump = 2, DomeRadius = 10f, Fireproof = true };
            b.SetResist(ResistType.Fire, ResistLevel.Resistant);
            b.SetResist(ResistType.Frost, ResistLevel.Resistant);
            b.SetAddDamage(ElementType.Fire, 3f);
            b.SetSkill(SkillBonus.Level, 0, 1f);
            var catalog = new RewardCatalog(new List<RewardDefinition> { Def("a", a), Def("b", b) });

            // A repeated id counts once per occurrence; an unknown id adds nothing.
            var sum = BonusCalculator.Sum(new[] { "a", "b", "a", "gone" }, catalog);

            // Additive fields sum every occurrence, so carry is 10 + 5 + 10 = 25. Tier-like fields
            // keep the largest single value: tool tier max(3, 2, 3) = 3, double jump 2, dome
            // radius 20.
            Assert.Equal((25f, 3f, 2, 20f), (sum.CarryWeight, sum.ToolTier, sum.DoubleJump, sum.DomeRadius));
            // Flags combine by OR, so a flag set by any reward survives and a flag no reward set
            // stays false.
            Assert.True(sum.FeatherFall && sum.Fireproof && !sum.FairWind);
            // Resist keeps the strongest level for each type instead of adding: Immune beats
            // Resistant for fire, and frost comes from b alone.
            Assert.Equal((ResistLevel.Immune, ResistLevel.Resistant), (sum.GetResist(ResistType.Fire), sum.GetResist(ResistType.Frost)));
            // Element damage and skill values add like carry weight: fire is 2 + 3 + 2 = 7 and the
            // level skill is 5 + 1 + 5 = 11.
            Assert.Equal((7f, 11f), (sum.GetAddDamage(ElementType.Fire), sum.GetSkill(SkillBonus.Level, 0)));
        }

        [Fact]
        public void SumEffectsKeepsFirstSeenOrderOnce()
        {
            var catalog = new RewardCatalog(new List<RewardDefinition>
            {
                new RewardDefinition("a", "S", "A", "", null, effects: new[] { "X", "Y" }),
                new RewardDefinition("b", "S", "B", "", null, effects: new[] { "Y", "Z" }),
            });
            var into = new List<string> { "Z" };
            // Ids are walked in the given order. b adds Y because Z is already present, a adds X
            // because Y is already present, and the unknown id is skipped. Items already in the
            // target list count as seen and stay at the front.
            BonusCalculator.SumEffects(new[] { "b", "a", "gone" }, catalog, into);
            Assert.Equal(new[] { "Z", "Y", "X" }, into);
        }

        [Fact]
        public void ClampLeavesItsInputUntouched()
        {
            var input = new RewardBonuses { CarryWeight = 800f };
            input.SetSkill(SkillBonus.Gain, 3, 500f);
            input.SetResist(ResistType.Frost, ResistLevel.Immune);
            input.SetAddDamage(ElementType.Spirit, 500f);
            var output = new BonusLimits().Clamp(input, "r", new List<string>());
            Assert.Equal((800f, 500f, 500f), (input.CarryWeight, input.GetSkill(SkillBonus.Gain, 3), input.GetAddDamage(ElementType.Spirit)));
            Assert.Equal(ResistLevel.Immune, input.GetResist(ResistType.Frost));
            // These are the default limits: carry weight stops at 500, a gain skill at 100 and
            // added element damage at 100.
            Assert.Equal((500f, 100f, 100f), (output.CarryWeight, output.GetSkill(SkillBonus.Gain, 3), output.GetAddDamage(ElementType.Spirit)));
        }

        [Theory]
        [InlineData("CostFactor", -95f, 0.1f)]
        [InlineData("AdrenalineThresholdFactor", -100f, 0.1f)]
        [InlineData("AdrenalineDurationFactor", -30f, 1f)]
        [InlineData("CapAdrenalineSum", 250f, 200f)]
        [InlineData("CapAdrenalineOnHitSum", 8f, 5f)]
        [InlineData("CapShipSpeed", float.NaN, 0f)]
        [InlineData("ShipSpeedFactor", 80f, 2.25f)]
        [InlineData("CapHealthRegenSum", 300f, 200f)]
        [InlineData("FoodStatsFactor", 150f, 2f)]
        [InlineData("FoodDrainFactor", -40f, 0.6f)]
        [InlineData("FoodDrainFactor", float.NaN, 1f)]
        [InlineData("PotionDurationFactor", 300f, 3f)]
        [InlineData("PotionCooldownFactor", -95f, 0.1f)]
        [InlineData("PotionPowerFactor", 50f, 1.5f)]
        [InlineData("BuildStaminaFactor", -200f, 0.1f)]
        [InlineData("CapBuildRangeSum", 30f, 20f)]
        [InlineData("ArmorFactor", float.PositiveInfinity, 1f)]
        [InlineData("FallDamageFactor", float.NaN, 1f)]
        [InlineData("DurabilityFactor", 1e6f, 1001f)]
        [InlineData("MaterialCostFactor", -80f, 0.5f)]
        [InlineData("AmmoSaveChance", 80f, 0.5f)]
        [InlineData("HullDamageFactor", 95f, 0.1f)]
        [InlineData("RudderFactor", 300f, 3f)]
        [InlineData("RowForceFactor", 150f, 4f)]
        [InlineData("GrappleRangeFactor", -10f, 1f)]
        [InlineData("CapSkillLevelSum", 150f, 100f)]
        public void SummedBonusIsCapped(string method, float sum, float expected)
        {
            // Each row names a public static float method that takes the summed percentage and is
            // found by reflection, so renaming a method breaks the row at run time, not at build.
            // FoodDrainFactor at −40 gives 1 − 0.4 = 0.6, CostFactor at −95 would give 0.05 but is
            // floored at 0.1, and non-finite sums return a neutral value.
            Assert.Equal(expected, (float)typeof(BonusCalculator).GetMethod(method).Invoke(null, new object[] { sum }), 4);
        }

        [Theory]
        [InlineData(10, -30f, 7)]
        [InlineData(3, -50f, 2)]
        [InlineData(1, -50f, 1)]
        [InlineData(10, 20f, 10)]
        [InlineData(0, -50f, 0)]
        public void ReducedCostRoundsUpWithinOneAndAmount(int amount, float sum, int expected)
        {
            // The cost is scaled, rounded up, then kept between one and the original amount. 10 at
            // −30% gives 7, 3 at −50% gives 1.5 rounded up to 2, 1 stays 1, a positive sum never
            // raises 10, and 0 stays 0.
            Assert.Equal(expected, BonusCalculator.ApplyCost(amount, sum));
        }

        [Theory]
        [InlineData(10, 30f, 1, 3)]
        [InlineData(3, 50f, 2, 2)]
        [InlineData(3, 150f, 1, 3)]
        [InlineData(3, -10f, 1, 0)]
        public void CraftYieldIsFlooredThenMultiplied(int amount, float sum, int multiplier, int expected)
        {
            // The extra is the floored share of amount, then multiplied: 3 at 50% floors 1.5 to 1,
            // doubled to 2. At 150% the result is 3, not a floored 4, and a negative sum adds
            // nothing.
            Assert.Equal(expected, BonusCalculator.CraftYieldExtra(amount, sum, multiplier));
        }

        [Theory]
        [InlineData(120f, -95f, 30f, 32f)]
        [InlineData(120f, -50f, 0f, 60f)]
        [InlineData(10f, -50f, 30f, 10f)]
        [InlineData(0f, -50f, 0f, 0f)]
        public void PotionCooldownIsFlooredButNeverLengthened(float ttl, float pct, float active, float expected)
        {
            // The third argument raises the floor: 120 at −95% would be 12 but gives 32 when 30 is
            // passed, and 120 at −50% with 0 gives 60. The result never exceeds the original
            // timer, so 10 stays 10.
            Assert.Equal(expected, BonusCalculator.PotionCooldownTtl(ttl, pct, active), 4);
        }
    }
}
