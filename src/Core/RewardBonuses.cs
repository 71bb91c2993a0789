/*
 * Holds the bonuses one reward grants and merges several rewards into one total. Flat numeric
 * bonuses and flags are public fields, and the numeric ones can also be read and written by a
 * lowercase-camel name through Get and TrySet. Added damage per element, resistances and the
 * per-skill maps sit in private arrays that are reached through typed getters and setters. Add
 * folds another instance into this one field by field. Clone copies the arrays as well, so calling
 * Add on a copy leaves the source unchanged. IsZero and the Has* properties report whether an
 * instance carries any bonus at all.
 */
namespace EventRewards.Core
{
    /// <summary>
    /// Бонусы одной награды. 0 = бонуса нет.
    /// Most values combine additively; tool tier, double jump, dome radius,
    /// mist and fog clearing and resistances take the maximum instead.
    /// </summary>
    public sealed class RewardBonuses
    {
        // added on top of the vanilla 300 kg (Player.m_maxCarryWeight)
        public float CarryWeight;    // носимый вес
        public float MoveSpeed;      // скорость ходьбы
        public float StaminaRegen;   // реген выносливости
        public float RunStaminaDrain;// расход выносливости на бег
        public float MaxHealth;      // плоско +здоровье
        public float MaxStamina;     // плоско +выносливость
        public float Damage;
        public float BlockPower;     // плоско к силе блока щитом
        /// <summary>
        /// Add combines this by maximum, so rewards with tier 1 and tier 2 give 2, not 3.
        /// </summary>
        public float ToolTier;       // плоско к тиру инструментов
        /// <summary>
        /// Add combines flags such as this one by OR. Get and TrySet cannot reach them, because
        /// those cover numeric fields only.
        /// </summary>
        public bool FeatherFall;
        /// <summary>
        /// This is an int, unlike the other numeric bonuses. TrySet truncates and clamps a float
        /// into it, and Get widens it back to float.
        /// </summary>
        public int DoubleJump;       // доп. прыжков в воздухе
        public float MaxEitr;        // плоско к ёйтру
        public float EitrRegen;      // реген ёйтра
        public float EitrCost;       // стоимость магии ёйтром
        public float HealthCost;     // стоимость магии кровью
        public float Adrenaline;     // набор адреналина
        public float AdrenalineThreshold; // порог адреналина
        public float AdrenalineDuration;  // длительность адреналина
        public float AdrenalineOnHit;     // адреналин из урона
        public float ShipSpeed;      // скорость кораблика
        public float HealthRegen;    // реген здоровья
        public float FoodStats;      // бонусы еды
        public float FoodDrain;      // расход времени действия еды
        public float PotionDuration; // длительность зелий
        public float PotionCooldown; // перезарядка зелий
        public float PotionPower;    // эффекты зелий
        public float BuildStamina;   // стамина строительства
        public float BuildRange;     // дальность строительства
        public float ArmorPercent;   // доля к итоговой броне
        public float FallDamage;     // урон от падения
        public float Durability;     // прочность предметов
        public float CraftCost;      // стоимость крафта
        public float UpgradeCost;    // стоимость улучшений
        public float AmmoSave;       // вероятность сохранить снаряд
        public float CraftYield;
        public float GrappleRange;   // дальность крюка-кошки
        public float HullArmor;      // прочность кораблика
        public float Rudder;         // поворот кораблика
        public float RowSpeed;       // скорость кораблика на вёслах
        public bool Fireproof;
        public bool FairWind;        // попутный ветер кораблику
        public bool RainCloud;
        public bool CalmDome;
        /// <summary>
        /// Add combines this by maximum, so overlapping rewards never exceed the largest single
        /// radius.
        /// </summary>
        public float DomeRadius;     // радиус CalmDome
        /// <summary>
        /// ShipFog.MistRadius takes a mistClear value and clamps it into 0..40.
        /// ShipFog.ClearPercent does the same for fog clearing with 0..90.
        /// </summary>
        public float MistClear;
        public float FogClear;

        /// <summary>
        /// The enum value is cast straight to an index into an array sized ElementDamage.Count. A
        /// value outside that range throws IndexOutOfRangeException instead of returning 0.
        /// </summary>
        public float GetAddDamage(ElementType type) => _addDamage[(int)type];

        public void SetAddDamage(ElementType type, float value) => _addDamage[(int)type] = value;

        /// <summary>Есть ли хоть один ненулевой добавочный урон.</summary>
        public bool HasAddDamage
        {
            get
            {
                for (int i = 0; i < _addDamage.Length; i++)
                {
                    // The comparison is exact, so a negative or tiny value counts as set. NaN also
                    // counts, because NaN != 0f is true.
                    if (_addDamage[i] != 0f) return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a jagged array of MapCount rows, each RewardSkills.Count long. A row is picked by
        /// (int)SkillBonus and a column by the skill's position in RewardSkills.Names.
        /// </summary>
        private static float[][] NewSkillMaps()
        {
            float[][] maps = new float[RewardSkills.MapCount][];
            for (int i = 0; i < maps.Length; i++) maps[i] = new float[RewardSkills.Count];
            return maps;
        }

        /// <summary>
        /// skill is a position in RewardSkills.Names, not a game skill id; GetSkillByVanilla
        /// handles ids. An out-of-range map or skill throws.
        /// </summary>
        public float GetSkill(SkillBonus map, int skill) => _skills[(int)map][skill];

        public void SetSkill(SkillBonus map, int skill, float value) => _skills[(int)map][skill] = value;

        /// <summary>Бонус по настоящему игровому Skills.SkillType; неизвестный навык — 0.</summary>
        public float GetSkillByVanilla(SkillBonus map, int vanillaSkill)
        {
            // Example: id 14 maps to index 8, Crossbows. An id missing from VanillaIds gives 0
            // instead of throwing.
            // Vanilla ids aren't contiguous (8 then 14, 13 then 100), so they go through a lookup
            // rather than straight indexing.
            int skill = RewardSkills.FromVanilla(vanillaSkill);
            return skill < 0 ? 0f : _skills[(int)map][skill];
        }

        /// <summary>
        /// Scans one map's row using the same exact non-zero test as HasAddDamage. IsZero calls it
        /// for the Level, Gain and Damage maps.
        /// </summary>
        public bool HasSkill(SkillBonus map)
        {
            float[] values = _skills[(int)map];
            foreach (float value in values)
            {
                if (value != 0f) return true;
            }

            return false;
        }

        /// <summary>Уровень сопротивления одной стихии.</summary>
        /// <remarks>ResistLevel.None if unset.</remarks>
        public ResistLevel GetResist(ResistType type) => _resist[(int)type];

        /// <summary>
        /// Setting ResistLevel.None removes the resistance as far as HasResist and IsZero are
        /// concerned.
        /// </summary>
        public void SetResist(ResistType type, ResistLevel level) => _resist[(int)type] = level;

        /// <summary>Есть ли хоть одно сопротивление.</summary>
        public bool HasResist
        {
            get
            {
                for (int i = 0; i < _resist.Length; i++)
                {
                    // Only ResistLevel.None counts as no resistance; any other level makes this
                    // true.
                    if (_resist[i] != ResistLevel.None) return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Every test is an exact == 0f or a false flag. A negative bonus or a NaN in any field
        /// therefore makes this false, and so does any resistance, skill value or added damage.
        /// Example: a reward with only Fireproof set is not zero.
        /// </summary>
        public bool IsZero => CarryWeight == 0f && MoveSpeed == 0f && StaminaRegen == 0f
            && RunStaminaDrain == 0f && MaxHealth == 0f
            && MaxStamina == 0f && Damage == 0f && BlockPower == 0f && ToolTier == 0f
            && !FeatherFall && DoubleJump == 0 && !HasResist && MaxEitr == 0f && EitrRegen == 0f
            && EitrCost == 0f && HealthCost == 0f && Adrenaline == 0f
            && AdrenalineThreshold == 0f && AdrenalineDuration == 0f && AdrenalineOnHit == 0f
            && ShipSpeed == 0f && HealthRegen == 0f && FoodStats == 0f && FoodDrain == 0f
            && PotionDuration == 0f && PotionCooldown == 0f && PotionPower == 0f && BuildStamina == 0f
            && BuildRange == 0f && ArmorPercent == 0f
            && FallDamage == 0f && Durability == 0f && CraftCost == 0f && UpgradeCost == 0f
            && AmmoSave == 0f && CraftYield == 0f && GrappleRange == 0f && HullArmor == 0f
            && Rudder == 0f && RowSpeed == 0f && DomeRadius == 0f && MistClear == 0f && FogClear == 0f
            && !Fireproof && !FairWind && !RainCloud && !CalmDome
            && !HasSkill(SkillBonus.Level) && !HasSkill(SkillBonus.Gain)
            && !HasSkill(SkillBonus.Damage) && !HasAddDamage;

        /// <summary>Все плоские бонусы по имени поля.</summary>
        public float Get(string name)
        {
            // The cases match FieldNames one for one and in the same order, so reading every entry
            // of FieldNames through Get visits each numeric field. A new numeric field needs an
            // entry in FieldNames, here and in TrySet.
            switch (name)
            {
                case "carryWeight": return CarryWeight;
                case "moveSpeed": return MoveSpeed;
                case "staminaRegen": return StaminaRegen;
                case "runStaminaDrain": return RunStaminaDrain;
                case "maxHealth": return MaxHealth;
                case "maxStamina": return MaxStamina;
                case "damage": return Damage;
                case "blockPower": return BlockPower;
                case "toolTier": return ToolTier;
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
                case "mistClear": return MistClear;
                case "fogClear": return FogClear;
            }

            // An unknown name gives 0, which cannot be told apart from an unset bonus. TrySet
            // reports unknown names by returning false instead.
            return 0f;
        }

        /// <summary>Все имена плоских полей.</summary>
        public static readonly string[] FieldNames =
        {
            "carryWeight", "moveSpeed", "staminaRegen", "runStaminaDrain", "maxHealth",
            "maxStamina", "damage", "blockPower", "toolTier", "doubleJump", "maxEitr",
            "eitrRegen", "eitrCost", "healthCost", "adrenaline", "adrenalineThreshold",
            "adrenalineDuration", "adrenalineOnHit", "shipSpeed", "healthRegen",
            "foodStats", "foodDrain", "potionDuration", "potionCooldown", "potionPower",
            "buildStamina", "buildRange", "armorPercent", "fallDamage", "durability", "craftCost",
            "upgradeCost", "ammoSave", "craftYield", "grappleRange", "hullArmor",
            "rudder", "rowSpeed", "domeRadius", "mistClear", "fogClear"
        };

        /// <summary>
        /// This is the write counterpart of Get for the same names, and no field changes when it
        /// returns false.
        /// </summary>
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
                    // Clamping first keeps the unchecked float-to-int cast inside the int range,
                    // where out-of-range input has no defined result. Inside the range the cast
                    // truncates toward zero: 2.9 gives 2, -1.5 gives -1, and 3e9 gives
                    // int.MaxValue.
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
                case "mistClear": MistClear = value; return true;
                case "fogClear": FogClear = value; return true;
            }

            return false;
        }

        /// <summary>Складывает бонусы. Инструмент — по максимуму.</summary>
        public void Add(RewardBonuses other)
        {
            // Order doesn't matter: every combine is a sum, a maximum or an OR, so stacking
            // rewards gives the same result in any order.
            // Most values add up, so two rewards with +10 carry weight give +20.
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
            // Extra jumps also take the larger count: rewards with 1 and 2 extra jumps give 2.
            if (other.DoubleJump > DoubleJump) DoubleJump = other.DoubleJump;

            for (int i = 0; i < _resist.Length; i++)
            {
                // Each element keeps the higher of the two enum values.
                // Resist levels compare by enum value, so ResistLevel members must be declared
                // weakest to strongest.
                if (other._resist[i] > _resist[i]) _resist[i] = other._resist[i];
            }

            // Added damage is summed per element, so 5 fire plus 3 fire gives 8 fire.
            for (int i = 0; i < _addDamage.Length; i++) _addDamage[i] += other._addDamage[i];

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
            // по максимуму, не суммой
            if (other.DomeRadius > DomeRadius) DomeRadius = other.DomeRadius;
            // Mist and fog clearing keep the larger value as well, so 20 and 30 give 30.
            if (other.MistClear > MistClear) MistClear = other.MistClear;
            if (other.FogClear > FogClear) FogClear = other.FogClear;
            // Flags combine by OR, so a flag set on either side stays set and Add never clears
            // one.
            Fireproof |= other.Fireproof;
            FairWind |= other.FairWind;
            RainCloud |= other.RainCloud;
            CalmDome |= other.CalmDome;

            // Skill values add element by element across all MapCount maps and Count skills. Two
            // rewards with +5 Swords level give +10.
            for (int m = 0; m < _skills.Length; m++)
            {
                for (int i = 0; i < _skills[m].Length; i++)
                {
                    _skills[m][i] += other._skills[m][i];
                }
            }
        }

        /// <summary>
        /// Независимая копия — массивы не делятся.
        /// </summary>
        public RewardBonuses Clone()
        {
            // MemberwiseClone copies every field, including the array references, so the following
            // lines give the copy its own arrays. Without that, Add or a setter on the copy would
            // also change the original.
            RewardBonuses copy = (RewardBonuses)MemberwiseClone();
            copy._resist = (ResistLevel[])_resist.Clone();
            copy._addDamage = (float[])_addDamage.Clone();
            // The jagged skill array needs each row cloned, because cloning only the outer array
            // would still share the rows.
            copy._skills = new float[_skills.Length][];
            for (int m = 0; m < _skills.Length; m++)
            {
                copy._skills[m] = (float[])_skills[m].Clone();
            }

            return copy;
        }

        /// <summary>
        /// These initializers create fresh arrays for each instance before any constructor body
        /// runs. The fields cannot be readonly, because Clone assigns new arrays to them on the
        /// copy.
        /// </summary>
        private ResistLevel[] _resist = new ResistLevel[Resist.TypeCount];
        private float[] _addDamage = new float[ElementDamage.Count];
        private float[][] _skills = NewSkillMaps();
    }
}
