/*
 * BonusLimits holds the configurable ceilings and effect whitelists for reward bonuses, and Clamp
 * applies the ceilings to a copy of a RewardBonuses. Clamp works out each bound from a public
 * field when it is called, so changes to a shared instance take effect on the next call. Float
 * fields go through the shared Range helper, which clamps one value and records one warning per
 * change. Skill maps go through ClampSkills, and added element damage, double jumps and
 * resistances are checked inline. Unlimited builds an instance whose ceilings are at their maximum
 * and whose whitelists are null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EventRewards.Core
{
    /// <summary>Лимиты плагинки. Каждый лимит: значение из JSON выше предела — обрезается, ниже нуля — до нуля.</summary>
    public sealed class BonusLimits
    {
        // Списки эффектов по умолчанию. Эффекты допустимы только из этих списков.
        public const string DefaultAllowedEffects = "Wishbone,Demister,WindRun,SlowFall,"
            + "GP_Eikthyr,GP_TheElder,GP_Bonemass,GP_Moder,GP_Yagluth,GP_Queen,GP_Fader,"
            + "Potion_frostresist,Potion_poisonresist,Potion_barleywine,Potion_swimmer,"
            + "Potion_LightFoot,Potion_tamer,Potion_BugRepellent";
        /// <summary>
        /// Demister, WindRun and SlowFall appear in both default lists, but each list is parsed
        /// into its own set, so removing a name from one set leaves the other unchanged.
        /// </summary>
        public const string DefaultAllowedAdrenalineEffects = "TrinketBlackDamageHealth,TrinketBlackStamina,"
            + "TrinketBronzeHealth,TrinketBronzeStamina,TrinketCarapaceEitr,TrinketChitinSwim,"
            + "TrinketFlametalEitr,TrinketFlametalStaminaHealth,TrinketIronHealth,TrinketIronStamina,"
            + "TrinketScaleStaminaDamage,TrinketSilverDamage,TrinketSilverResist,"
            + "Demister,WindRun,SlowFall";

        /// <summary>
        /// Splits the text on commas and semicolons, trims each piece and skips empty ones;
        /// duplicates collapse because the result is a set. For example, " Wishbone,,Demister;
        /// wishbone " gives three entries: Wishbone, Demister and wishbone.
        /// </summary>
        public static HashSet<string> ParseEffectList(string text)
        {
            // The ordinal comparer makes matching case-sensitive, so entries that differ only by
            // letter case are distinct.
            var Set = new HashSet<string>(StringComparer.Ordinal);
            // Null or empty text gives an empty set, never null; only Unlimited leaves the
            // whitelist fields null.
            if (string.IsNullOrEmpty(text)) return Set;
            // Either separator works, so "A;B" and "A,B" give the same set.
            string[] Parts = text.Split(new char[] { ',', ';' });
            foreach (string P in Parts)
            {
                // Trimming lets spaced lists such as "A, B" match names without surrounding
                // spaces.
                string T = P.Trim();
                if (T.Length > 0) Set.Add(T);
            }
            return Set;
        }

        /// <summary>
        /// Clamp reads every limit below through Math.Max(0, …), so a negative setting acts as 0
        /// and never inverts a range.
        /// Bonuses that reduce a cost take the
        /// limit as the size of a negative value, so a limit of 50 allows the range [-50; 0].
        /// </summary>
        public float MaxCarryWeight = 500f;
        public float MaxMoveSpeedPercent = 20f;
        public float MaxStaminaRegenPercent = 50f;
        /// <summary>
        /// Used as the size of a reduction: with 50, Clamp keeps runStaminaDrain within [-50; 0],
        /// so a positive value becomes 0.
        /// </summary>
        public float MaxRunStaminaDrainReductionPercent = 50f;
        public float MaxHealth = 50f;
        public float MaxStamina = 50f;
        public float MaxDamagePercent = 20f;
        public float MaxBlockPowerPercent = 100f;
        /// <summary>
        /// Although tiers are whole steps, this is a float and goes through the same float Range
        /// check as the percentages.
        /// </summary>
        public float MaxToolTier = 10f;
        // потолок resist/прыжков, маны и костей
        /// <summary>Strongest resistance level allowed.</summary>
        public ResistLevel MaxResistance = ResistLevel.VeryResistant;
        /// <summary>Extra air jumps ceiling.</summary>
        public int MaxAirJumps = 1;
        public float MaxEitr = 100f;
        public float MaxEitrRegenPercent = 100f;
        public float MaxEitrCostReductionPercent = 50f;
        /// <summary>
        /// Like the other reduction limits, Clamp negates this, so healthCost is held to [-50; 0]
        /// by default.
        /// </summary>
        public float MaxHealthCostReductionPercent = 50f;
        // скиллы, адреналин, ветки
        public float MaxSkillLevel = 25f;
        /// <summary>
        /// Caps each slot of the gain skill map on its own.
        /// </summary>
        public float MaxSkillGainPercent = 100f;
        /// <summary>
        /// Caps each slot of the damage skill map on its own.
        /// </summary>
        public float MaxDamageSkillPercent = 100f;
        public float MaxAdrenalinePercent = 100f;
        /// <summary>Reduction of the adrenaline threshold, percent.</summary>
        public float MaxAdrenalineThresholdReductionPercent = 50f;
        /// <summary>
        /// The adrenaline fields from here on are clamped inside Clamp, unlike
        /// MaxAdrenalineEffectDuration, which only ClampAdrenalineEffectDuration reads.
        /// </summary>
        public float MaxAdrenalineDurationPercent = 100f;
        public float MaxAdrenalineOnHit = 2f;
        public float MaxShipSpeedPercent = 50f;
        // длительность награжденного эффекта адреналина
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
        // новые ветки
        public float MaxArmorPercent = 100f;
        public float MaxFallDamageReductionPercent = 50f;
        public float MaxDurabilityPercent = 400f; // 4x
        public float MaxCraftCostReductionPercent = 30f;
        public float MaxUpgradeCostReductionPercent = 30f;
        public float MaxAmmoSavePercent = 30f;
        public float MaxCraftYieldPercent = 50f;
        public float MaxGrappleRangePercent = 100f;
        /// <summary>
        /// Clamp also caps hull armor at BonusCalculator.MaxHullArmorPercent, so setting this above
        /// that constant has no effect.
        /// </summary>
        public float MaxHullArmorPercent = 75f;
        public float MaxRudderPercent = 100f;
        public float MaxRowSpeedPercent = 50f;
        // новые эффекты потолка
        public float MaxDomeRadius = 40f;
        /// <summary>
        /// Bounded again by ShipFog.MaxMistClearRadius inside Clamp; the effective cap is the
        /// smaller of the two.
        /// </summary>
        public float MaxMistClearRadius = 30f;
        /// <summary>
        /// Bounded again by ShipFog.MaxFogClearPercent inside Clamp; the effective cap is the
        /// smaller of the two.
        /// </summary>
        public float MaxFogClearPercent = 75f;
        /// <summary>
        /// Checked only when a reward asks for rainCloud. Unlimited does not touch this flag, so it
        /// keeps the default true there.
        /// </summary>
        public bool AllowRainCloud = true;     // false отключает rainCloud
        // потолок добавочного урона стихии
        /// <summary>Maximum flat added damage per element.</summary>
        public float MaxAddDamage = 100f;
        // immune к морозу понижается до veryResistant
        /// <summary>
        /// Lowers an immune frost resistance to very resistant.
        /// </summary>
        public bool DowngradeFrostImmune = true;
        // белый список: эффекты допустимы только отсюда
        public HashSet<string> AllowedEffects = ParseEffectList(DefaultAllowedEffects);
        // эффекты адреналина (тринкеты и Demister)
        public HashSet<string> AllowedAdrenalineEffects = ParseEffectList(DefaultAllowedAdrenalineEffects);

        /// <summary>
        /// Each get builds a new instance, so a caller can change the result without affecting
        /// other callers. Clamp still uses 0 as the lower bound for positive bonuses and 0 as the
        /// upper bound for reductions. The fixed constants in BonusCalculator and ShipFog still cap
        /// hull armor, dome, mist and fog.
        /// </summary>
        public static BonusLimits Unlimited
        {
            get
            {
                var L = new BonusLimits();
                L.MaxCarryWeight = float.MaxValue;
                L.MaxMoveSpeedPercent = float.MaxValue;
                L.MaxStaminaRegenPercent = float.MaxValue;
                L.MaxRunStaminaDrainReductionPercent = float.MaxValue;
                L.MaxHealth = float.MaxValue;
                L.MaxStamina = float.MaxValue;
                L.MaxDamagePercent = float.MaxValue;
                L.MaxBlockPowerPercent = float.MaxValue;
                L.MaxToolTier = float.MaxValue;
                L.MaxResistance = ResistLevel.Immune;
                L.MaxAirJumps = int.MaxValue;
                L.MaxEitr = float.MaxValue;
                L.MaxEitrRegenPercent = float.MaxValue;
                L.MaxEitrCostReductionPercent = float.MaxValue;
                L.MaxHealthCostReductionPercent = float.MaxValue;
                L.MaxSkillLevel = float.MaxValue;
                L.MaxSkillGainPercent = float.MaxValue;
                L.MaxDamageSkillPercent = float.MaxValue;
                L.MaxAdrenalinePercent = float.MaxValue;
                L.MaxAdrenalineThresholdReductionPercent = float.MaxValue;
                L.MaxAdrenalineDurationPercent = float.MaxValue;
                L.MaxAdrenalineOnHit = float.MaxValue;
                L.MaxShipSpeedPercent = float.MaxValue;
                L.MaxAdrenalineEffectDuration = float.MaxValue;
                L.MaxHealthRegenPercent = float.MaxValue;
                L.MaxFoodStatsPercent = float.MaxValue;
                L.MaxFoodDrainReductionPercent = float.MaxValue;
                L.MaxPotionDurationPercent = float.MaxValue;
                L.MaxPotionCooldownReductionPercent = float.MaxValue;
                L.MaxPotionPowerPercent = float.MaxValue;
                L.MaxBuildStaminaReductionPercent = float.MaxValue;
                L.MaxBuildRange = float.MaxValue;
                L.MaxArmorPercent = float.MaxValue;
                L.MaxFallDamageReductionPercent = float.MaxValue;
                L.MaxDurabilityPercent = float.MaxValue;
                L.MaxCraftCostReductionPercent = float.MaxValue;
                L.MaxUpgradeCostReductionPercent = float.MaxValue;
                L.MaxAmmoSavePercent = float.MaxValue;
                L.MaxCraftYieldPercent = float.MaxValue;
                L.MaxGrappleRangePercent = float.MaxValue;
                L.MaxHullArmorPercent = float.MaxValue;
                L.MaxRudderPercent = float.MaxValue;
                L.MaxRowSpeedPercent = float.MaxValue;
                L.MaxDomeRadius = float.MaxValue;
                L.MaxMistClearRadius = float.MaxValue;
                L.MaxFogClearPercent = float.MaxValue;
                L.MaxAddDamage = float.MaxValue;
                L.AllowedEffects = null;
                L.AllowedAdrenalineEffects = null;
                L.DowngradeFrostImmune = false;
                return L;
            }
        }

        /// <summary>Возвращает обрезанную копию; при обрезке пишет понятную причину в warnings.</summary>
        /// <remarks>
        /// Never modifies the input. Every value that changes adds one
        /// warning to warnings, so the caller must pass a list that is not null. The input must
        /// also be non-null because Clone is called on it directly.
        /// </remarks>
        public RewardBonuses Clamp(RewardBonuses input, string rewardId, List<string> warnings)
        {
            // Every later write goes to this clone, so the returned object and the caller's input
            // are separate.
            RewardBonuses Out = input.Clone();
            // The first nine bounds are held in locals and the rest are computed inline; both
            // forms apply the same Math.Max(0, …) rule.
            float MaxWeight = Math.Max(0f, MaxCarryWeight);
            float MoveMax = Math.Max(0f, MaxMoveSpeedPercent);
            float StaminaMax = Math.Max(0f, MaxStaminaRegenPercent);
            float DrainMax = Math.Max(0f, MaxRunStaminaDrainReductionPercent);
            float HealthMax = Math.Max(0f, MaxHealth);
            float StaminaCap = Math.Max(0f, MaxStamina);
            float DamageCap = Math.Max(0f, MaxDamagePercent);
            float BlockCap = Math.Max(0f, MaxBlockPowerPercent);
            float TierCap = Math.Max(0f, MaxToolTier);
            // Example: carryWeight 800 with MaxCarryWeight 500 becomes 500 and adds one warning;
            // 300 passes unchanged with no warning.
            Out.CarryWeight = Range(Out.CarryWeight, 0f, MaxWeight, rewardId, "carryWeight", warnings);
            Out.MoveSpeed = Range(Out.MoveSpeed, 0f, MoveMax, rewardId, "moveSpeed", warnings);
            Out.StaminaRegen = Range(Out.StaminaRegen, 0f, StaminaMax, rewardId, "staminaRegen", warnings);
            // A reduction range: with the default 50, -70 becomes -50 and +10 becomes 0, so this
            // bonus can only lower the drain.
            Out.RunStaminaDrain = Range(Out.RunStaminaDrain, -DrainMax, 0f, rewardId, "runStaminaDrain", warnings);
            Out.MaxHealth = Range(Out.MaxHealth, 0f, HealthMax, rewardId, "maxHealth", warnings);
            Out.MaxStamina = Range(Out.MaxStamina, 0f, StaminaCap, rewardId, "maxStamina", warnings);
            Out.Damage = Range(Out.Damage, 0f, DamageCap, rewardId, "damage", warnings);
            Out.BlockPower = Range(Out.BlockPower, 0f, BlockCap, rewardId, "blockPower", warnings);
            Out.ToolTier = Range(Out.ToolTier, 0f, TierCap, rewardId, "toolTier", warnings);
            Out.MaxEitr = Range(Out.MaxEitr, 0f, Math.Max(0f, MaxEitr), rewardId, "maxEitr", warnings);
            Out.EitrRegen = Range(Out.EitrRegen, 0f, Math.Max(0f, MaxEitrRegenPercent), rewardId, "eitrRegen", warnings);
            Out.EitrCost = Range(Out.EitrCost, -Math.Max(0f, MaxEitrCostReductionPercent), 0f, rewardId, "eitrCost", warnings);
            Out.HealthCost = Range(Out.HealthCost, -Math.Max(0f, MaxHealthCostReductionPercent), 0f, rewardId, "healthCost", warnings);
            // адреналин/корабль/regen/еда/зелья/стройка
            Out.Adrenaline = Range(Out.Adrenaline, 0f, Math.Max(0f, MaxAdrenalinePercent), rewardId, "adrenaline", warnings);
            Out.AdrenalineThreshold = Range(Out.AdrenalineThreshold, -Math.Max(0f, MaxAdrenalineThresholdReductionPercent), 0f, rewardId, "adrenalineThreshold", warnings);
            Out.AdrenalineDuration = Range(Out.AdrenalineDuration, 0f, Math.Max(0f, MaxAdrenalineDurationPercent), rewardId, "adrenalineDuration", warnings);
            Out.AdrenalineOnHit = Range(Out.AdrenalineOnHit, 0f, Math.Max(0f, MaxAdrenalineOnHit), rewardId, "adrenalineOnHit", warnings);
            Out.ShipSpeed = Range(Out.ShipSpeed, 0f, Math.Max(0f, MaxShipSpeedPercent), rewardId, "shipSpeed", warnings);
            Out.HealthRegen = Range(Out.HealthRegen, 0f, Math.Max(0f, MaxHealthRegenPercent), rewardId, "healthRegen", warnings);
            Out.FoodStats = Range(Out.FoodStats, 0f, Math.Max(0f, MaxFoodStatsPercent), rewardId, "foodStats", warnings);
            Out.FoodDrain = Range(Out.FoodDrain, -Math.Max(0f, MaxFoodDrainReductionPercent), 0f, rewardId, "foodDrain", warnings);
            Out.PotionDuration = Range(Out.PotionDuration, 0f, Math.Max(0f, MaxPotionDurationPercent), rewardId, "potionDuration", warnings);
            Out.PotionCooldown = Range(Out.PotionCooldown, -Math.Max(0f, MaxPotionCooldownReductionPercent), 0f, rewardId, "potionCooldown", warnings);
            Out.PotionPower = Range(Out.PotionPower, 0f, Math.Max(0f, MaxPotionPowerPercent), rewardId, "potionPower", warnings);
            Out.BuildStamina = Range(Out.BuildStamina, -Math.Max(0f, MaxBuildStaminaReductionPercent), 0f, rewardId, "buildStamina", warnings);
            Out.BuildRange = Range(Out.BuildRange, 0f, Math.Max(0f, MaxBuildRange), rewardId, "buildRange", warnings);
            Out.ArmorPercent = Range(Out.ArmorPercent, 0f, Math.Max(0f, MaxArmorPercent), rewardId, "armorPercent", warnings);
            Out.FallDamage = Range(Out.FallDamage, -Math.Max(0f, MaxFallDamageReductionPercent), 0f, rewardId, "fallDamage", warnings);
            Out.Durability = Range(Out.Durability, 0f, Math.Max(0f, MaxDurabilityPercent), rewardId, "durability", warnings);
            Out.CraftCost = Range(Out.CraftCost, -Math.Max(0f, MaxCraftCostReductionPercent), 0f, rewardId, "craftCost", warnings);
            Out.UpgradeCost = Range(Out.UpgradeCost, -Math.Max(0f, MaxUpgradeCostReductionPercent), 0f, rewardId, "upgradeCost", warnings);
            Out.AmmoSave = Range(Out.AmmoSave, 0f, Math.Max(0f, MaxAmmoSavePercent), rewardId, "ammoSave", warnings);
            Out.CraftYield = Range(Out.CraftYield, 0f, Math.Max(0f, MaxCraftYieldPercent), rewardId, "craftYield", warnings);
            Out.GrappleRange = Range(Out.GrappleRange, 0f, Math.Max(0f, MaxGrappleRangePercent), rewardId, "grappleRange", warnings);
            // The upper bound is the smaller of the configured limit and the BonusCalculator
            // constant, so the configured value can only tighten it.
            Out.HullArmor = Range(Out.HullArmor, 0f, Math.Min(BonusCalculator.MaxHullArmorPercent, Math.Max(0f, MaxHullArmorPercent)), rewardId, "hullArmor", warnings);
            Out.Rudder = Range(Out.Rudder, 0f, Math.Max(0f, MaxRudderPercent), rewardId, "rudder", warnings);
            Out.RowSpeed = Range(Out.RowSpeed, 0f, Math.Max(0f, MaxRowSpeedPercent), rewardId, "rowSpeed", warnings);
            Out.DomeRadius = Range(Out.DomeRadius, 0f, Math.Min(BonusCalculator.MaxDomeRadius, Math.Max(0f, MaxDomeRadius)), rewardId, "domeRadius", warnings);
            Out.MistClear = Range(Out.MistClear, 0f, Math.Min(ShipFog.MaxMistClearRadius, Math.Max(0f, MaxMistClearRadius)), rewardId, "mistClear", warnings);
            Out.FogClear = Range(Out.FogClear, 0f, Math.Min(ShipFog.MaxFogClearPercent, Math.Max(0f, MaxFogClearPercent)), rewardId, "fogClear", warnings);
            // No warning is added when rainCloud is already false or the setting allows it.
            if (Out.RainCloud && !AllowRainCloud)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': rainCloud выключено настройкой AllowRainCloud=false", rewardId));
                Out.RainCloud = false;
            }
            // The index is cast to ElementType, so this relies on the element values running from
            // 0 to ElementDamage.Count - 1.
            for (int E = 0; E < ElementDamage.Count; E++)
            {
                ElementType Elem = (ElementType)E;
                float Add = Out.GetAddDamage(Elem);
                // Only non-zero entries are checked. A negative added damage is raised to 0 with a
                // warning.
                if (Add != 0f)
                    Out.SetAddDamage(Elem, Range(Add, 0f, Math.Max(0f, MaxAddDamage), rewardId,
                        "addDamage." + ElementDamage.Name(Elem), warnings));
            }
            // Each of the three skill maps is held to its own ceiling, and each capped slot adds
            // its own warning.
            ClampSkills(Out, SkillBonus.Level, Math.Max(0f, MaxSkillLevel), rewardId, warnings);
            ClampSkills(Out, SkillBonus.Gain, Math.Max(0f, MaxSkillGainPercent), rewardId, warnings);
            ClampSkills(Out, SkillBonus.Damage, Math.Max(0f, MaxDamageSkillPercent), rewardId, warnings);
            // DoubleJump is an int, so it is clamped here instead of through the float Range
            // helper. Example: with MaxAirJumps 1, a value of 3 becomes 1 and -2 becomes 0, each
            // with a warning.
            int JumpMax = Math.Max(0, MaxAirJumps);
            int JumpClamped = Out.DoubleJump < 0 ? 0 : (Out.DoubleJump > JumpMax ? JumpMax : Out.DoubleJump);
            // The warning is added before the assignment, so it reports the original value next to
            // the clamped one.
            if (JumpClamped != Out.DoubleJump)
            {
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': doubleJump={1} вне диапазона [0; {2}], использовано {3}",
                    rewardId, Out.DoubleJump, JumpMax, JumpClamped));
                Out.DoubleJump = JumpClamped;
            }
            // погода игры снимает «Мороз» и «Холод» только при slightlyResistant/resistant/veryResistant,
            // поэтому immune к морозу понижается до veryResistant.
            if (DowngradeFrostImmune && Out.GetResist(ResistType.Frost) == ResistLevel.Immune)
            {
                // Runs before the general resistance cap below, so the same frost entry can be
                // lowered twice.
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': resist frost=immune понижено до veryResistant: погода игры "
                        + "снимает «Мороз» и «Холод» только при slightlyResistant/resistant/veryResistant, "
                        + "а immune перекрыл бы защиту волчьего плаща", rewardId));
                Out.SetResist(ResistType.Frost, ResistLevel.VeryResistant);
            }
            // This runs after the frost downgrade, so a frost level already lowered to
            // veryResistant is checked again here and can be lowered further. A negative
            // MaxResistance is treated as None.
            // The comparison relies on the enum order, where a higher int means a stronger level.
            ResistLevel ResistCap = MaxResistance < 0 ? ResistLevel.None : MaxResistance;
            // Example: MaxResistance Resistant and frost immune with DowngradeFrostImmune on:
            // frost first becomes veryResistant, then Resistant here, which gives two warnings for
            // one field.
            for (int K = 0; K < Resist.TypeCount; K++)
            {
                ResistType Kind = (ResistType)K;
                ResistLevel Level = Out.GetResist(Kind);
                // Levels at or below the cap, including None, are left unchanged.
                if (Level > ResistCap)
                {
                    warnings.Add(string.Format(CultureInfo.InvariantCulture,
                        "Награда '{0}': resist {1}={2} сильнее предела MaxResistance={3}, использовано {3}",
                        rewardId, Resist.TypeName(Kind), Resist.LevelName(Level), Resist.LevelName(ResistCap)));
                    Out.SetResist(Kind, ResistCap);
                }
            }
            // The copy has every field checked, and warnings has one entry for each change made.
            return Out;
        }

        /// <summary>
        /// Works like one Range step of Clamp for a value kept outside RewardBonuses. Example: 300
        /// seconds becomes 180 under the default limit, and a negative value becomes 0; each change
        /// adds a warning.
        /// </summary>
        public float ClampAdrenalineEffectDuration(float seconds, string rewardId, List<string> warnings)
        {
            return Range(seconds, 0f, Math.Max(0f, MaxAdrenalineEffectDuration), rewardId,
                "adrenalineEffectDuration", warnings);
        }

        /// <summary>
        /// Walks all 24 slots of one skill map. Zero slots are left alone, others are held to [0;
        /// Max], and warnings name both the map and the skill.
        /// The loop bound must match RewardSkills.Names,
        /// because the field label is built from that list by index.
        /// </summary>
        private static void ClampSkills(RewardBonuses R, SkillBonus Map, float Max, string Id, List<string> Warnings)
        {
            // The label comes from RewardSkills.Names[I], so Names needs at least
            // RewardSkills.Count entries.
            for (int I = 0; I < RewardSkills.Count; I++)
            {
                float V = R.GetSkill(Map, I);
                // Unset slots are skipped, so a map with no skills adds no warnings.
                if (V != 0f)
                    R.SetSkill(Map, I, Range(V, 0f, Max, Id, RewardSkills.MapName(Map) + " " + RewardSkills.Names[I], Warnings));
            }
        }

        /// <summary>
        /// Clamps value into [min; max] and returns it. The callers always build min ≤ max, because
        /// every limit is first passed through Math.Max with 0.
        /// </summary>
        private static float Range(float value, float min, float max, string id, string field,
            List<string> warnings)
        {
            // The lower bound is tested first. Example: 25 in [0; 20] gives 20, and -5 in [-50; 0]
            // is kept.
            float Result = value < min ? min : (value > max ? max : value);
            // Only a changed value adds a warning, so a value already in range leaves the list
            // unchanged.
            if (Result != value)
            {
                // InvariantCulture prints numbers with a dot decimal separator whatever the system
                // locale, for example 12.5 instead of 12,5.
                warnings.Add(string.Format(CultureInfo.InvariantCulture,
                    "Награда '{0}': {1}={2} вне диапазона [{3}; {4}], использовано {5}",
                    id, field, value, min, max, Result));
            }
            return Result;
        }
    }
}
