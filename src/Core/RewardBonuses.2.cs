namespace EventRewards.Core
{
    /// <summary>
    /// Bonus values of one reward. Most values combine additively; tool tier,
    /// double jump, dome radius and resistances take the maximum instead.
    /// </summary>
    public sealed class RewardBonuses
    {
        // added on top of the vanilla 300 kg (Player.m_maxCarryWeight)
        public float CarryWeight;

        /// <summary>
        /// Percent or absolute is decided by the consumers; here it only sums across rewards, like
        /// the other plain floats.
        /// </summary>
        public float MoveSpeed;

        public float StaminaRegen;

        public float RunStaminaDrain;

        public float MaxHealth;
        public float MaxStamina;

        public float Damage;

        public float BlockPower;

        /// <summary>
        /// Takes the highest value across rewards in Add rather than a sum, so two tier-1 rewards
        /// stay at tier 1.
        /// </summary>
        public float ToolTier;

        /// <summary>
        /// Combined with OR: one reward with feather fall is enough.
        /// </summary>
        public bool FeatherFall;

        /// <summary>
        /// Count of extra jumps; the highest across rewards wins, so 1 and 2 combine to 2, not 3.
        /// </summary>
        public int DoubleJump;

        /// <summary>
        /// Indexed by ResistType cast to int, so the enum must stay within 0..7; a larger value
        /// throws IndexOutOfRange.
        /// </summary>
        private ResistLevel[] _resist = new ResistLevel[8];

        /// <summary>
        /// Indexed by ElementType cast to int, so that enum must stay within 0..4.
        /// </summary>
        private float[] _addDamage = new float[5];

        /// <summary>
        /// Three maps (level, gain, damage), indexed by SkillBonus, each RewardSkills.Count long;
        /// the 3 must match RewardSkills.MapCount.
        /// </summary>
        private float[][] _skills = NewSkillMaps();

        public float MaxEitr;

        public float EitrRegen;

        public float EitrCost;

        public float HealthCost;

        public float Adrenaline;

        public float AdrenalineThreshold;

        public float AdrenalineDuration;

        public float AdrenalineOnHit;

        public float ShipSpeed;

        public float HealthRegen;

        public float FoodStats;

        public float FoodDrain;

        public float PotionDuration;

        public float PotionCooldown;

        public float PotionPower;

        public float BuildStamina;

        public float BuildRange;

        public float ArmorPercent;

        public float FallDamage;

        public float Durability;

        public float CraftCost;

        public float UpgradeCost;

        public float AmmoSave;

        public float CraftYield;

        public float GrappleRange;

        public float HullArmor;

        public float Rudder;

        public float RowSpeed;

        public bool Fireproof;

        public bool FairWind;

        public bool CalmDome;
        /// <summary>
        /// Combined by maximum, unlike most floats, so overlapping domes don't grow past the
        /// largest one.
        /// </summary>
        public float DomeRadius;

        /// <summary>Added damage of one element type.</summary>
        public float GetAddDamage(ElementType type)
        {
            // No range check: an ElementType outside the array throws.
            return _addDamage[(int)type];
        }

        public void SetAddDamage(ElementType type, float value)
        {
            _addDamage[(int)type] = value;
        }

        public bool HasAddDamage
        {
            get
            {
                for (int i = 0; i < _addDamage.Length; i++)
                {
                    if (_addDamage[i] != 0f)
                        return true;
                }
                return false;
            }
        }

        private static float[][] NewSkillMaps()
        {
            float[][] maps = new float[3][];
            for (int m = 0; m < maps.Length; m++)
                maps[m] = new float[RewardSkills.Count];
            return maps;
        }

        /// <summary>Bonus of one skill by stable index in the named map.</summary>
        public float GetSkill(SkillBonus map, int skill)
        {
            // skill is a stable index from RewardSkills, not a vanilla SkillType id; use
            // GetSkillByVanilla for those.
            return _skills[(int)map][skill];
        }

        public void SetSkill(SkillBonus map, int skill, float value)
        {
            _skills[(int)map][skill] = value;
        }

        /// <summary>
        /// Bonus of the skill with the given vanilla id, 0 for an unknown id - for
        /// a caller holding a Skills.SkillType rather than the reward name.
        /// </summary>
        public float GetSkillByVanilla(SkillBonus map, int vanillaSkill)
        {
            // Vanilla ids aren't contiguous (8 then 14, 13 then 100), so they go through a lookup
            // rather than straight indexing.
            int index = RewardSkills.FromVanilla(vanillaSkill);
            return index < 0 ? 0f : _skills[(int)map][index];
        }

        public bool HasSkill(SkillBonus map)
        {
            foreach (float value in _skills[(int)map])
            {
                if (value != 0f) return true;
            }
            return false;
        }

        /// <summary>The level granted against one classification, ResistLevel.None if unset.</summary>
        public ResistLevel GetResist(ResistType type)
        {
            return _resist[(int)type];
        }

        public void SetResist(ResistType type, ResistLevel level)
        {
            _resist[(int)type] = level;
        }

        public bool HasResist
        {
            get
            {
                for (int i = 0; i < _resist.Length; i++)
                {
                    if (_resist[i] != ResistLevel.None)
                        return true;
                }
                return false;
            }
        }

        public bool IsZero
        {
            get
            {
                // Every field must appear here; a new field left out would make a reward that only
                // has that bonus read as empty.
                return CarryWeight == 0f && MoveSpeed == 0f && StaminaRegen == 0f
                    && RunStaminaDrain == 0f && MaxHealth == 0f && MaxStamina == 0f
                    && Damage == 0f && BlockPower == 0f && ToolTier == 0f && !FeatherFall && DoubleJump == 0 && !HasResist
                    && MaxEitr == 0f && EitrRegen == 0f && EitrCost == 0f && HealthCost == 0f
                    && Adrenaline == 0f && AdrenalineThreshold == 0f && AdrenalineDuration == 0f && AdrenalineOnHit == 0f
                    && ShipSpeed == 0f && HealthRegen == 0f && FoodStats == 0f && FoodDrain == 0f
                    && PotionDuration == 0f && PotionCooldown == 0f && PotionPower == 0f && BuildStamina == 0f
                    && BuildRange == 0f && ArmorPercent == 0f && FallDamage == 0f && Durability == 0f
                    && CraftCost == 0f && UpgradeCost == 0f && AmmoSave == 0f && CraftYield == 0f
                    && GrappleRange == 0f
                    && HullArmor == 0f && Rudder == 0f && RowSpeed == 0f && DomeRadius == 0f && !Fireproof && !FairWind && !CalmDome
                    && !HasSkill(SkillBonus.Level) && !HasSkill(SkillBonus.Gain) && !HasSkill(SkillBonus.Damage) && !HasAddDamage;
            }
        }

        /// <summary>Public JSON field names of the numeric values, in table order.</summary>
        public static readonly string[] FieldNames =
        {
            "carryWeight", "moveSpeed", "staminaRegen", "runStaminaDrain",
            "maxHealth", "maxStamina", "damage", "blockPower", "toolTier", "doubleJump",
            "maxEitr", "eitrRegen", "eitrCost", "healthCost",
            "adrenaline", "adrenalineThreshold", "adrenalineDuration", "adrenalineOnHit",
            "shipSpeed", "healthRegen", "foodStats", "foodDrain", "potionDuration",
            "potionCooldown", "potionPower", "buildStamina", "buildRange", "armorPercent",
            "fallDamage", "durability", "craftCost", "upgradeCost", "ammoSave", "craftYield",
            "grappleRange",
            "hullArmor", "rudder", "rowSpeed",
            "domeRadius"
        };

        /// <summary>
        /// Unknown names read 0 rather than throwing, so a missing field and a zero field look the
        /// same; bool fields, resistances, skills and added damage aren't reachable by name.
        /// </summary>
        public float Get(string name)
        {
            switch (name)
            {
                // The case list must match FieldNames and TrySet one for one.
                case "carryWeight": return CarryWeight;
                case "moveSpeed": return MoveSpeed;
                case "staminaRegen": return StaminaRegen;
                case "runStaminaDrain": return RunStaminaDrain;
                case "maxHealth": return MaxHealth;
                case "maxStamina": return MaxStamina;
                case "damage": return Damage;
                case "blockPower": return BlockPower;
                case "toolTier": return ToolTier;
                // DoubleJump is an int widened to float here; TrySet truncates it back, so 2.7
                // stored reads as 2.
                case "doubleJump": return DoubleJump;
                case "maxEitr": return MaxEitr;
                case "eitrRegen": return EitrRegen;
                case "eitrCost": return EitrCost;
                case "healthCost": return HealthCost;
                case "adrenaline": return Adrenaline;
                case "adrenalineThreshold": return AdrenalineThreshold;
                case "adrenalineDuration": return AdrenalineDuration;
                case "adrenalineOnHit": return AdrenalineOnHit;
                case "shipSpeed": return ShipSpeed;
                case "healthRegen": return HealthRegen;
                case "foodStats": return FoodStats;
                case "foodDrain": return FoodDrain;
                case "potionDuration": return PotionDuration;
                case "potionCooldown": return PotionCooldown;
                case "potionPower": return PotionPower;
                case "buildStamina": return BuildStamina;
                case "buildRange": return BuildRange;
                case "armorPercent": return ArmorPercent;
                case "fallDamage": return FallDamage;
                case "durability": return Durability;
                case "craftCost": return CraftCost;
                case "upgradeCost": return UpgradeCost;
                case "ammoSave": return AmmoSave;
                case "craftYield": return CraftYield;
                case "grappleRange": return GrappleRange;
                case "hullArmor": return HullArmor;
                case "rudder": return Rudder;
                case "rowSpeed": return RowSpeed;
                case "domeRadius": return DomeRadius;
                default: return 0f;
            }
        }

        /// <summary>Sets a numeric property by its JSON name. False on an unknown name.</summary>
        public bool TrySet(string name, float value)
        {
            switch (name)
            {
                case "carryWeight": CarryWeight = value; return true;
                case "moveSpeed": MoveSpeed = value; return true;
                case "staminaRegen": StaminaRegen = value; return true;
                case "runStaminaDrain": RunStaminaDrain = value; return true;
                case "maxHealth": MaxHealth = value; return true;
                case "maxStamina": MaxStamina = value; return true;
                case "damage": Damage = value; return true;
                case "blockPower": BlockPower = value; return true;
                case "toolTier": ToolTier = value; return true;
                case "doubleJump":
                    // casting a float at or past int range is undefined downstream, so saturate
                    DoubleJump = value >= int.MaxValue ? int.MaxValue
                        : value <= int.MinValue ? int.MinValue : (int)value;
                    return true;
                case "maxEitr": MaxEitr = value; return true;
                case "eitrRegen": EitrRegen = value; return true;
                case "eitrCost": EitrCost = value; return true;
                case "healthCost": HealthCost = value; return true;
                case "adrenaline": Adrenaline = value; return true;
                case "adrenalineThreshold": AdrenalineThreshold = value; return true;
                case "adrenalineDuration": AdrenalineDuration = value; return true;
                case "adrenalineOnHit": AdrenalineOnHit = value; return true;
                case "shipSpeed": ShipSpeed = value; return true;
                case "healthRegen": HealthRegen = value; return true;
                case "foodStats": FoodStats = value; return true;
                case "foodDrain": FoodDrain = value; return true;
                case "potionDuration": PotionDuration = value; return true;
                case "potionCooldown": PotionCooldown = value; return true;
                case "potionPower": PotionPower = value; return true;
                case "buildStamina": BuildStamina = value; return true;
                case "buildRange": BuildRange = value; return true;
                case "armorPercent": ArmorPercent = value; return true;
                case "fallDamage": FallDamage = value; return true;
                case "durability": Durability = value; return true;
                case "craftCost": CraftCost = value; return true;
                case "upgradeCost": UpgradeCost = value; return true;
                case "ammoSave": AmmoSave = value; return true;
                case "craftYield": CraftYield = value; return true;
                case "grappleRange": GrappleRange = value; return true;
                case "hullArmor": HullArmor = value; return true;
                case "rudder": Rudder = value; return true;
                case "rowSpeed": RowSpeed = value; return true;
                case "domeRadius": DomeRadius = value; return true;
                default: return false;
            }
        }

        /// <summary>Combines another bonus set into this one.</summary>
        public void Add(RewardBonuses other)
        {
            // Order doesn't matter: every combine is a sum, a maximum or an OR, so stacking
            // rewards gives the same result in any order.
            CarryWeight += other.CarryWeight;
            MoveSpeed += other.MoveSpeed;
            StaminaRegen += other.StaminaRegen;
            RunStaminaDrain += other.RunStaminaDrain;
            MaxHealth += other.MaxHealth;
            MaxStamina += other.MaxStamina;
            Damage += other.Damage;
            BlockPower += other.BlockPower;
            if (other.ToolTier > ToolTier) ToolTier = other.ToolTier;
            FeatherFall |= other.FeatherFall;
            if (other.DoubleJump > DoubleJump) DoubleJump = other.DoubleJump;
            for (int i = 0; i < _resist.Length; i++)
            {
                // Resist levels compare by enum value, so ResistLevel members must be declared
                // weakest to strongest.
                if (other._resist[i] > _resist[i])
                    _resist[i] = other._resist[i];
            }
            for (int i = 0; i < _addDamage.Length; i++)
                _addDamage[i] += other._addDamage[i];
            MaxEitr += other.MaxEitr;
            EitrRegen += other.EitrRegen;
            EitrCost += other.EitrCost;
            HealthCost += other.HealthCost;
            Adrenaline += other.Adrenaline;
            AdrenalineThreshold += other.AdrenalineThreshold;
            AdrenalineDuration += other.AdrenalineDuration;
            AdrenalineOnHit += other.AdrenalineOnHit;
            ShipSpeed += other.ShipSpeed;
            HealthRegen += other.HealthRegen;
            FoodStats += other.FoodStats;
            FoodDrain += other.FoodDrain;
            PotionDuration += other.PotionDuration;
            PotionCooldown += other.PotionCooldown;
            PotionPower += other.PotionPower;
            BuildStamina += other.BuildStamina;
            BuildRange += other.BuildRange;
            ArmorPercent += other.ArmorPercent;
            FallDamage += other.FallDamage;
            Durability += other.Durability;
            CraftCost += other.CraftCost;
            UpgradeCost += other.UpgradeCost;
            AmmoSave += other.AmmoSave;
            CraftYield += other.CraftYield;
            GrappleRange += other.GrappleRange;
            HullArmor += other.HullArmor;
            Rudder += other.Rudder;
            RowSpeed += other.RowSpeed;
            if (other.DomeRadius > DomeRadius) DomeRadius = other.DomeRadius;
            Fireproof |= other.Fireproof;
            FairWind |= other.FairWind;
            CalmDome |= other.CalmDome;
            for (int m = 0; m < _skills.Length; m++)
            {
                for (int s = 0; s < _skills[m].Length; s++)
                    _skills[m][s] += other._skills[m][s];
            }
        }

        public RewardBonuses Clone()
        {
            // MemberwiseClone shares the arrays, so each one is copied below; without that, Add on
            // the copy would change the original.
            RewardBonuses copy = (RewardBonuses)MemberwiseClone();
            copy._resist = (ResistLevel[])_resist.Clone();
            copy._addDamage = (float[])_addDamage.Clone();
            // The jagged array needs each inner map copied; cloning only the outer array would
            // still share the maps.
            copy._skills = new float[_skills.Length][];
            for (int m = 0; m < _skills.Length; m++)
                copy._skills[m] = (float[])_skills[m].Clone();
            return copy;
        }
    }
}
