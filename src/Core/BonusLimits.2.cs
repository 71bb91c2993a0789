using System;
using System.Collections.Generic;
using System.Globalization;

namespace EventRewards.Core
{
    /// <summary>
    /// Upper limits for reward bonuses. Values outside the limits are clamped and reported as warnings.
    /// </summary>
    public sealed class BonusLimits
    {
        /// <summary>
        /// Default effect names allowed in the catalog. Separated by commas or semicolons;
        /// spaces around the separators are ignored.
        /// </summary>
        public const string DefaultAllowedEffects =
            "Wishbone,Demister,WindRun,SlowFall,"
            + "GP_Eikthyr,GP_TheElder,GP_Bonemass,GP_Moder,GP_Yagluth,GP_Queen,GP_Fader,"
            + "Potion_frostresist,Potion_poisonresist,Potion_barleywine,"
            + "Potion_swimmer,Potion_LightFoot,Potion_tamer,Potion_BugRepellent";

        /// <summary>Default effect names allowed as adrenaline effects.</summary>
        public const string DefaultAllowedAdrenalineEffects =
            "TrinketBlackDamageHealth,TrinketBlackStamina,TrinketBronzeHealth,"
            + "TrinketBronzeStamina,TrinketCarapaceEitr,TrinketChitinSwim,"
            + "TrinketFlametalEitr,TrinketFlametalStaminaHealth,TrinketIronHealth,"
            + "TrinketIronStamina,TrinketScaleStaminaDamage,TrinketSilverDamage,"
            + "TrinketSilverResist,Demister,WindRun,SlowFall";

        /// <summary>
        /// Splits on commas and semicolons and trims each part, so "A, B;;C" yields {A, B, C}. Null
        /// or empty text gives an empty set, and entries that are blank after trimming are dropped.
        /// Matching is ordinal and case-sensitive, so "windrun" does not match "WindRun".
        /// </summary>
        public static HashSet<string> ParseEffectList(string text)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }
            string[] parts = text.Split(new char[] { ',', ';' });
            for (int i = 0; i < parts.Length; i++)
            {
                string t = parts[i].Trim();
                if (t.Length > 0)
                {
                    result.Add(t);
                }
            }
            return result;
        }

        /// <summary>
        /// Each limit caps how far a bonus may move away from zero. A negative limit acts as zero
        /// because Clamp wraps every limit in Math.Max(0, ...). Bonuses that reduce a cost take the
        /// limit as the size of a negative value, so a limit of 50 allows the range [-50; 0].
        /// </summary>
        public float MaxCarryWeight = 500f;
        public float MaxMoveSpeedPercent = 20f;
        public float MaxStaminaRegenPercent = 50f;
        public float MaxRunStaminaDrainReductionPercent = 50f;

        public float MaxHealth = 50f;
        public float MaxStamina = 50f;
        public float MaxDamagePercent = 20f;
        public float MaxBlockPowerPercent = 100f;
        public float MaxToolTier = 10f;
        /// <summary>Strongest resistance level allowed.</summary>
        public ResistLevel MaxResistance = ResistLevel.VeryResistant;
        /// <summary>Extra air jumps ceiling.</summary>
        public int MaxAirJumps = 1;

        public float MaxEitr = 100f;
        public float MaxEitrRegenPercent = 100f;
        public float MaxEitrCostReductionPercent = 50f;
        public float MaxHealthCostReductionPercent = 50f;
        public float MaxSkillLevel = 25f;
        public float MaxSkillGainPercent = 100f;
        public float MaxDamageSkillPercent = 100f;
        public float MaxAdrenalinePercent = 100f;
        /// <summary>Reduction of the adrenaline threshold, percent.</summary>
        public float MaxAdrenalineThresholdReductionPercent = 50f;
        public float MaxAdrenalineDurationPercent = 100f;
        public float MaxAdrenalineOnHit = 2f;
        public float MaxShipSpeedPercent = 50f;
        /// <summary>Seconds.</summary>
        public float MaxAdrenalineEffectDuration = 180f;

        public float MaxHealthRegenPercent = 100f;
        public float MaxFoodStatsPercent = 50f;
        public float MaxFoodDrainReductionPercent = 50f;
        public float MaxPotionDurationPercent = 100f;
        public float MaxPotionCooldownReductionPercent = 50f;
        public float MaxPotionPowerPercent = 50f;
        public float MaxBuildStaminaReductionPercent = 50f;
        public float MaxBuildRange = 10f;
        public float MaxArmorPercent = 100f;
        public float MaxFallDamageReductionPercent = 50f;
        public float MaxDurabilityPercent = 400f;
        public float MaxCraftCostReductionPercent = 30f;
        public float MaxUpgradeCostReductionPercent = 30f;
        public float MaxAmmoSavePercent = 30f;
        public float MaxCraftYieldPercent = 50f;
        public float MaxGrappleRangePercent = 100f;
        public float MaxHullArmorPercent = 75f;
        public float MaxRudderPercent = 100f;
        public float MaxRowSpeedPercent = 50f;
        public float MaxDomeRadius = 40f;

        /// <summary>Maximum flat added damage per element.</summary>
        public float MaxAddDamage = 100f;

        /// <summary>
        /// Lowers an immune frost resistance to very resistant.
        /// </summary>
        public bool DowngradeFrostImmune = true;

        /// <summary>
        /// Effect names allowed in the catalog.
        /// </summary>
        public HashSet<string> AllowedEffects = ParseEffectList(DefaultAllowedEffects);

        /// <summary>
        /// Effect names allowed as adrenaline effects.
        /// </summary>
        public HashSet<string> AllowedAdrenalineEffects = ParseEffectList(DefaultAllowedAdrenalineEffects);

        /// <summary>
        /// Each read builds a new instance, so changes made to the returned object never affect
        /// other callers. The effect lists are set to null here rather than left as the defaults,
        /// and frost immunity is kept, not downgraded.
        /// </summary>
        public static BonusLimits Unlimited
        {
            get
            {
                BonusLimits limits = new BonusLimits();
                limits.MaxCarryWeight = float.MaxValue;
                limits.MaxMoveSpeedPercent = float.MaxValue;
                limits.MaxStaminaRegenPercent = float.MaxValue;
                limits.MaxRunStaminaDrainReductionPercent = float.MaxValue;
                limits.MaxHealth = float.MaxValue;
                limits.MaxStamina = float.MaxValue;
                limits.MaxDamagePercent = float.MaxValue;
                limits.MaxBlockPowerPercent = float.MaxValue;
                limits.MaxToolTier = float.MaxValue;
                limits.MaxResistance = ResistLevel.Immune;
                limits.MaxAirJumps = int.MaxValue;
                limits.MaxEitr = float.MaxValue;
                limits.MaxEitrRegenPercent = float.MaxValue;
                limits.MaxEitrCostReductionPercent = float.MaxValue;
                limits.MaxHealthCostReductionPercent = float.MaxValue;
                limits.MaxSkillLevel = float.MaxValue;
                limits.MaxSkillGainPercent = float.MaxValue;
                limits.MaxDamageSkillPercent = float.MaxValue;
                limits.MaxAdrenalinePercent = float.MaxValue;
                limits.MaxAdrenalineThresholdReductionPercent = float.MaxValue;
                limits.MaxAdrenalineDurationPercent = float.MaxValue;
                limits.MaxAdrenalineOnHit = float.MaxValue;
                limits.MaxShipSpeedPercent = float.MaxValue;
                limits.MaxAdrenalineEffectDuration = float.MaxValue;
                limits.MaxHealthRegenPercent = float.MaxValue;
                limits.MaxFoodStatsPercent = float.MaxValue;
                limits.MaxFoodDrainReductionPercent = float.MaxValue;
                limits.MaxPotionDurationPercent = float.MaxValue;
                limits.MaxPotionCooldownReductionPercent = float.MaxValue;
                limits.MaxPotionPowerPercent = float.MaxValue;
                limits.MaxBuildStaminaReductionPercent = float.MaxValue;
                limits.MaxBuildRange = float.MaxValue;
                limits.MaxArmorPercent = float.MaxValue;
                limits.MaxFallDamageReductionPercent = float.MaxValue;
                limits.MaxDurabilityPercent = float.MaxValue;
                limits.MaxCraftCostReductionPercent = float.MaxValue;
                limits.MaxUpgradeCostReductionPercent = float.MaxValue;
                limits.MaxAmmoSavePercent = float.MaxValue;
                limits.MaxCraftYieldPercent = float.MaxValue;
                limits.MaxGrappleRangePercent = float.MaxValue;
                limits.MaxHullArmorPercent = float.MaxValue;
                limits.MaxRudderPercent = float.MaxValue;
                limits.MaxRowSpeedPercent = float.MaxValue;
                limits.MaxDomeRadius = float.MaxValue;
                limits.MaxAddDamage = float.MaxValue;
                limits.AllowedEffects = null;
                limits.AllowedAdrenalineEffects = null;
                limits.DowngradeFrostImmune = false;
                return limits;
            }
        }

        /// <summary>
        /// Returns a clamped copy and never modifies the input. Every value that changes adds one
        /// warning to warnings, so the caller must pass a list that is not null. The input must
        /// also be non-null because Clone is called on it directly.
        /// </summary>
        public RewardBonuses Clamp(RewardBonuses input, string rewardId, List<string> warnings)
        {
            RewardBonuses result = input.Clone();
            float carryMax = Math.Max(0f, MaxCarryWeight);
            float speedMax = Math.Max(0f, MaxMoveSpeedPercent);
            float regenMax = Math.Max(0f, MaxStaminaRegenPercent);
            float runDrainMax = Math.Max(0f, MaxRunStaminaDrainReductionPercent);
            float healthMax = Math.Max(0f, MaxHealth);
            float staminaMax = Math.Max(0f, MaxStamina);
            float damageMax = Math.Max(0f, MaxDamagePercent);
            float blockMax = Math.Max(0f, MaxBlockPowerPercent);
            float toolTierMax = Math.Max(0f, MaxToolTier);
            result.CarryWeight = Range(result.CarryWeight, 0f, carryMax, rewardId, "carryWeight", warnings);
            result.MoveSpeed = Range(result.MoveSpeed, 0f, speedMax, rewardId, "moveSpeed", warnings);
            result.StaminaRegen = Range(result.StaminaRegen, 0f, regenMax, rewardId, "staminaRegen", warnings);
            // Run stamina drain is a reduction, so only values from -limit up to 0 are kept. For
            // example, -70 with a limit of 50 becomes -50, while any positive value becomes 0.
            result.RunStaminaDrain = Range(result.RunStaminaDrain, -runDrainMax, 0f, rewardId, "runStaminaDrain", warnings);
            result.MaxHealth = Range(result.MaxHealth, 0f, healthMax, rewardId, "maxHealth", warnings);
            result.MaxStamina = Range(result.MaxStamina, 0f, staminaMax, rewardId, "maxStamina", warnings);
            result.Damage = Range(result.Damage, 0f, damageMax, rewardId, "damage", warnings);
            result.BlockPower = Range(result.BlockPower, 0f, blockMax, rewardId, "blockPower", warnings);
            result.ToolTier = Range(result.ToolTier, 0f, toolTierMax, rewardId, "toolTier", warnings);

            {
                float eitrMax = Math.Max(0f, MaxEitr);
                float eitrRegenMax = Math.Max(0f, MaxEitrRegenPercent);
                float eitrCostMax = Math.Max(0f, MaxEitrCostReductionPercent);
                float healthCostMax = Math.Max(0f, MaxHealthCostReductionPercent);
                result.MaxEitr = Range(result.MaxEitr, 0f, eitrMax, rewardId, "maxEitr", warnings);
                result.EitrRegen = Range(result.EitrRegen, 0f, eitrRegenMax, rewardId, "eitrRegen", warnings);
                result.EitrCost = Range(result.EitrCost, -eitrCostMax, 0f, rewardId, "eitrCost", warnings);
                result.HealthCost = Range(result.HealthCost, -healthCostMax, 0f, rewardId, "healthCost", warnings);
                float adrenalineMax = Math.Max(0f, MaxAdrenalinePercent);
                float thresholdMax = Math.Max(0f, MaxAdrenalineThresholdReductionPercent);
                float durationMax = Math.Max(0f, MaxAdrenalineDurationPercent);
                float onHitMax = Math.Max(0f, MaxAdrenalineOnHit);
                float shipSpeedMax = Math.Max(0f, MaxShipSpeedPercent);
                result.Adrenaline = Range(result.Adrenaline, 0f, adrenalineMax, rewardId, "adrenaline", warnings);
                result.AdrenalineThreshold = Range(result.AdrenalineThreshold, -thresholdMax, 0f, rewardId, "adrenalineThreshold", warnings);
                result.AdrenalineDuration = Range(result.AdrenalineDuration, 0f, durationMax, rewardId, "adrenalineDuration", warnings);
                result.AdrenalineOnHit = Range(result.AdrenalineOnHit, 0f, onHitMax, rewardId, "adrenalineOnHit", warnings);
                result.ShipSpeed = Range(result.ShipSpeed, 0f, shipSpeedMax, rewardId, "shipSpeed", warnings);

                {
                    float healthRegen = Math.Max(0f, MaxHealthRegenPercent);
                    float food = Math.Max(0f, MaxFoodStatsPercent);
                    float foodDrain = Math.Max(0f, MaxFoodDrainReductionPercent);
                    float potionDur = Math.Max(0f, MaxPotionDurationPercent);
                    float potionCd = Math.Max(0f, MaxPotionCooldownReductionPercent);
                    float potionPow = Math.Max(0f, MaxPotionPowerPercent);
                    result.HealthRegen = Range(result.HealthRegen, 0f, healthRegen, rewardId, "healthRegen", warnings);
                    result.FoodStats = Range(result.FoodStats, 0f, food, rewardId, "foodStats", warnings);
                    result.FoodDrain = Range(result.FoodDrain, -foodDrain, 0f, rewardId, "foodDrain", warnings);
                    result.PotionDuration = Range(result.PotionDuration, 0f, potionDur, rewardId, "potionDuration", warnings);
                    result.PotionCooldown = Range(result.PotionCooldown, -potionCd, 0f, rewardId, "potionCooldown", warnings);
                    result.PotionPower = Range(result.PotionPower, 0f, potionPow, rewardId, "potionPower", warnings);
                }

                {
                    float buildStam = Math.Max(0f, MaxBuildStaminaReductionPercent);
                    float buildRange = Math.Max(0f, MaxBuildRange);
                    float armor = Math.Max(0f, MaxArmorPercent);
                    float fallMax = Math.Max(0f, MaxFallDamageReductionPercent);
                    float durMax = Math.Max(0f, MaxDurabilityPercent);
                    result.BuildStamina = Range(result.BuildStamina, -buildStam, 0f, rewardId, "buildStamina", warnings);
                    result.BuildRange = Range(result.BuildRange, 0f, buildRange, rewardId, "buildRange", warnings);
                    result.ArmorPercent = Range(result.ArmorPercent, 0f, armor, rewardId, "armorPercent", warnings);
                    result.FallDamage = Range(result.FallDamage, -fallMax, 0f, rewardId, "fallDamage", warnings);
                    result.Durability = Range(result.Durability, 0f, durMax, rewardId, "durability", warnings);
                    float craftCost = Math.Max(0f, MaxCraftCostReductionPercent);
                    float upgCost = Math.Max(0f, MaxUpgradeCostReductionPercent);
                    float ammo = Math.Max(0f, MaxAmmoSavePercent);
                    float yield = Math.Max(0f, MaxCraftYieldPercent);
                    result.CraftCost = Range(result.CraftCost, -craftCost, 0f, rewardId, "craftCost", warnings);
                    result.UpgradeCost = Range(result.UpgradeCost, -upgCost, 0f, rewardId, "upgradeCost", warnings);
                    result.AmmoSave = Range(result.AmmoSave, 0f, ammo, rewardId, "ammoSave", warnings);
                    result.CraftYield = Range(result.CraftYield, 0f, yield, rewardId, "craftYield", warnings);
                }
                {
                    float grapple = Math.Max(0f, MaxGrappleRangePercent);
                    // Hull armor is capped at 90 whatever MaxHullArmorPercent says, so a
                    // configured limit of 150 still gives 90.
                    float hullArmor = Math.Min(90f, Math.Max(0f, MaxHullArmorPercent));
                    float rudder = Math.Max(0f, MaxRudderPercent);
                    float rowSpeed = Math.Max(0f, MaxRowSpeedPercent);
                    // Dome radius is capped at 100 whatever MaxDomeRadius says, even under
                    // Unlimited.
                    float dome = Math.Min(100f, Math.Max(0f, MaxDomeRadius));
                    result.GrappleRange = Range(result.GrappleRange, 0f, grapple, rewardId, "grappleRange", warnings);
                    result.HullArmor = Range(result.HullArmor, 0f, hullArmor, rewardId, "hullArmor", warnings);
                    result.Rudder = Range(result.Rudder, 0f, rudder, rewardId, "rudder", warnings);
                    result.RowSpeed = Range(result.RowSpeed, 0f, rowSpeed, rewardId, "rowSpeed", warnings);
                    result.DomeRadius = Range(result.DomeRadius, 0f, dome, rewardId, "domeRadius", warnings);
                }
                float addMax = Math.Max(0f, MaxAddDamage);
                // Loops over the five element slots in order. Zero entries are skipped, so unused
                // elements produce no warnings. A negative value is raised to 0.
                for (int e = 0; e < 5; e++)
                {
                    ElementType el = (ElementType)e;
                    float v = result.GetAddDamage(el);
                    if (v != 0f)
                    {
                        result.SetAddDamage(el, Range(v, 0f, addMax, rewardId, "addDamage." + ElementDamage.Name(el), warnings));
                    }
                }
            }

            // Skill limits are applied after the flat fields. Each map is clamped to [0; limit]
            // per skill, and zero entries are skipped.
            ClampSkills(result, SkillBonus.Level, Math.Max(0f, MaxSkillLevel), rewardId, warnings);
            ClampSkills(result, SkillBonus.Gain, Math.Max(0f, MaxSkillGainPercent), rewardId, warnings);
            ClampSkills(result, SkillBonus.Damage, Math.Max(0f, MaxDamageSkillPercent), rewardId, warnings);

            int jumpMax = Math.Max(0, MaxAirJumps);
            // DoubleJump is an int, so it is clamped by hand rather than through the float Range.
            // For example, 3 with a limit of 1 becomes 1, and -2 becomes 0.
            int jump = result.DoubleJump < 0 ? 0 : (result.DoubleJump > jumpMax ? jumpMax : result.DoubleJump);
            if (jump != result.DoubleJump)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': doubleJump={1} вне диапазона [0; {2}], использовано {3}",
                    rewardId, result.DoubleJump, jumpMax, jump));
                result.DoubleJump = jump;
            }
            // This check runs before the MaxResistance pass. Immune frost therefore becomes
            // VeryResistant even when MaxResistance would permit Immune, and the later loop can
            // lower it further.
            if (DowngradeFrostImmune && result.GetResist(ResistType.Frost) == ResistLevel.Immune)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': resist frost=immune понижено до veryResistant: погода игры снимает «Мороз» и "
                    + "«Холод» только при slightlyResistant/resistant/veryResistant, а immune перекрыл бы защиту волчьего плаща",
                    rewardId));
                result.SetResist(ResistType.Frost, ResistLevel.VeryResistant);
            }
            // A MaxResistance whose numeric value is below zero is treated as None. The comparison
            // relies on the enum order, where a higher int means a stronger level.
            ResistLevel resistMax = (int)MaxResistance < 0 ? ResistLevel.None : MaxResistance;
            // Covers the eight resist types in order. Any level stronger than resistMax is lowered
            // to resistMax, and each change adds one warning.
            for (int r = 0; r < 8; r++)
            {
                ResistType type = (ResistType)r;
                ResistLevel v = result.GetResist(type);
                if ((int)v > (int)resistMax)
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "Награда '{0}': resist {1}={2} сильнее предела MaxResistance={3}, использовано {3}",
                        rewardId, Resist.TypeName(type), Resist.LevelName(v), Resist.LevelName(resistMax)));
                    result.SetResist(type, resistMax);
                }
            }

            return result;
        }

        /// <summary>Seconds.</summary>
        public float ClampAdrenalineEffectDuration(float seconds, string rewardId, List<string> warnings)
        {
            // The duration is clamped to [0; MaxAdrenalineEffectDuration]. With the default of
            // 180, a value of 300 becomes 180 and a value of -5 becomes 0.
            return Range(seconds, 0f, Math.Max(0f, MaxAdrenalineEffectDuration), rewardId, "adrenalineEffectDuration", warnings);
        }

        /// <summary>
        /// Walks the 24 skill slots of one map. The loop bound must match RewardSkills.Names,
        /// because the field label is built from that list by index.
        /// </summary>
        private static void ClampSkills(RewardBonuses r, SkillBonus map, float max, string id, List<string> warnings)
        {
            for (int i = 0; i < 24; i++)
            {
                float v = r.GetSkill(map, i);
                if (v != 0f)
                {
                    r.SetSkill(map, i, Range(v, 0f, max, id, RewardSkills.MapName(map) + " " + RewardSkills.Names[i], warnings));
                }
            }
        }

        /// <summary>
        /// Clamps value to [min; max], checking min first, and adds a warning only when the value
        /// changed. NaN fails both comparisons, so it passes through without a warning. The message
        /// uses the invariant culture so decimals always print with a dot.
        /// </summary>
        private static float Range(float value, float min, float max, string id, string field, List<string> warnings)
        {
            float result = value < min ? min : (value > max ? max : value);
            if (result != value)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': {1}={2} вне диапазона [{3}; {4}], использовано {5}", id, field, value, min, max, result));
            }

            return result;
        }
    }
}
