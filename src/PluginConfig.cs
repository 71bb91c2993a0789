/*
 * Declares every setting of the plugin on a BepInEx config file and exposes them to the rest of
 * the mod. Bind registers each entry with its section, default, description and, where given, an
 * allowed range. It also wires two change handlers: one marks reward state dirty, the other
 * rebuilds the ship speed table. Some entries are public and read directly by other code. The
 * "Limits (server)" entries are private and reach callers only through Limits(), which copies
 * their current values into a new BonusLimits object on each call. Bind must run before anything
 * reads these fields.
 */
using BepInEx.Configuration;
using EventRewards.Core;
using UnityEngine;

namespace EventRewards
{
    /// <summary>
    /// Static holder for all config entries. Every field is null until Bind assigns it, so reading
    /// .Value earlier would throw a NullReferenceException.
    /// </summary>
    internal static class PluginConfig
    {
        /// <summary>
        /// Master switch for this client, bound first in Bind. Its change handler flags RewardState
        /// as dirty, so toggling it at runtime reaches the reward logic without a restart.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// The private limit entries from here on are read only inside Limits(). Adding a new limit
        /// therefore needs three steps: a field here, a Bind call, and an assignment in the
        /// BonusLimits initializer. Without the last step the setting is stored in the file but
        /// never takes effect.
        /// </summary>
        private static ConfigEntry<float> _maxCarryWeight;
        private static ConfigEntry<float> _maxMoveSpeed;
        private static ConfigEntry<float> _maxStaminaRegen;
        private static ConfigEntry<float> _maxRunDrainReduction;
        private static ConfigEntry<float> _maxHealth;
        private static ConfigEntry<float> _maxStamina;
        private static ConfigEntry<float> _maxDamage;
        private static ConfigEntry<float> _maxBlockPower;
        private static ConfigEntry<float> _maxDurability;
        private static ConfigEntry<float> _maxToolTier;
        /// <summary>
        /// Public int, unlike most limits, so code elsewhere reads it directly instead of through
        /// the BonusLimits snapshot. Its range of -1 to 65535 lets -1 serve as the "no limit" value
        /// named in its description.
        /// </summary>
        public static ConfigEntry<int> MaxQualityAboveBase;
        /// <summary>
        /// Stored as free text rather than an enum. A bad value is accepted by the config file and
        /// only caught when MaxResistanceLevel parses it.
        /// </summary>
        private static ConfigEntry<string> _maxResistance;
        /// <summary>
        /// Comma-separated list of effect names. Limits() turns it into a parsed collection with
        /// BonusLimits.ParseEffectList on every call.
        /// </summary>
        private static ConfigEntry<string> _allowedEffects;
        private static ConfigEntry<int> _maxAirJumps;
        private static ConfigEntry<float> _maxEitr;
        private static ConfigEntry<float> _maxEitrRegen;
        private static ConfigEntry<float> _maxEitrCostReduction;
        private static ConfigEntry<float> _maxHealthCostReduction;
        private static ConfigEntry<float> _maxSkillLevel;
        private static ConfigEntry<float> _maxSkillGain;
        private static ConfigEntry<float> _maxDamageSkill;
        private static ConfigEntry<float> _maxAdrenaline;
        private static ConfigEntry<float> _maxAdrenalineThresholdReduction;
        private static ConfigEntry<float> _maxAdrenalineDuration;
        private static ConfigEntry<float> _maxAdrenalineOnHit;
        private static ConfigEntry<float> _maxShipSpeed;
        private static ConfigEntry<float> _maxAdrenalineEffectDuration;
        private static ConfigEntry<string> _allowedAdrenalineEffects;
        private static ConfigEntry<float> _maxHealthRegen;
        private static ConfigEntry<float> _maxFoodStats;
        private static ConfigEntry<float> _maxFoodDrainReduction;
        private static ConfigEntry<float> _maxPotionDuration;
        private static ConfigEntry<float> _maxPotionCooldownReduction;
        private static ConfigEntry<float> _maxPotionPower;
        private static ConfigEntry<float> _maxBuildStaminaReduction;
        private static ConfigEntry<float> _maxBuildRange;
        private static ConfigEntry<float> _maxArmor;
        private static ConfigEntry<float> _maxFallDamageReduction;
        private static ConfigEntry<float> _maxCraftCostReduction;
        private static ConfigEntry<float> _maxUpgradeCostReduction;
        private static ConfigEntry<float> _maxAmmoSave;
        private static ConfigEntry<float> _maxCraftYield;
        private static ConfigEntry<float> _maxGrappleRange;
        private static ConfigEntry<float> _maxHullArmor;
        private static ConfigEntry<float> _maxRudder;
        private static ConfigEntry<float> _maxRowSpeed;
        private static ConfigEntry<float> _maxDomeRadius;
        private static ConfigEntry<float> _maxMistClearRadius;
        private static ConfigEntry<float> _maxFogClearPercent;
        /// <summary>
        /// Plain bool gate. Limits() copies it into AllowRainCloud.
        /// </summary>
        private static ConfigEntry<bool> _allowRainCloud;
        private static ConfigEntry<float> _maxAddDamage;
        /// <summary>
        /// The announcement, revocation and delivery entries that follow are public and read
        /// directly by the server-side code. None of them passes through Limits().
        /// </summary>
        public static ConfigEntry<bool> AnnounceRewardLoss;
        public static ConfigEntry<string> RewardLossMessage;
        public static ConfigEntry<bool> DeliveryEnabled;
        public static ConfigEntry<float> DeliveryCheckIntervalSeconds;
        public static ConfigEntry<float> DeliverySettleSeconds;
        public static ConfigEntry<string> DeliveryMessage;
        public static ConfigEntry<bool> AnnounceRevocation;
        public static ConfigEntry<string> RevocationMessage;
        public static ConfigEntry<float> RevocationRescanMinutes;
        /// <summary>
        /// Text of "prefab:percent" pairs. It is parsed into a lookup table by
        /// Patches.ShipSpeed.RebuildPrefabTable, both at bind time and on every change.
        /// </summary>
        public static ConfigEntry<string> ShipSpeedPercent;
        /// <summary>
        /// Client-side fog distances in metres. FogClearFullRange is where the strongest fog
        /// thinning ends, and FogClearFadeRange is where it reaches zero, as the comment above
        /// their binding explains.
        /// </summary>
        public static ConfigEntry<float> FogClearFullRange;
        public static ConfigEntry<float> FogClearFadeRange;
        public static ConfigEntry<float> RainCloudRange;
        public static ConfigEntry<string> RainCloudEnvironment;
        /// <summary>
        /// Offsets for the second blade of a paired reward, stored as Unity Vector3 values.
        /// Left-hand entries take a position, Euler rotation and X mirror flag. Back entries hold
        /// the same three values relative to the first blade.
        /// </summary>
        public static ConfigEntry<Vector3> DualLeftPosition;
        public static ConfigEntry<Vector3> DualLeftRotation;
        public static ConfigEntry<bool> DualLeftMirror;
        public static ConfigEntry<Vector3> DualBackPosition;
        public static ConfigEntry<Vector3> DualBackRotation;
        public static ConfigEntry<bool> DualBackMirror;

        /// <summary>
        /// Must be called once, with the plugin's ConfigFile, before any other member here is used.
        /// Each cfg.Bind loads the saved value from the file or writes the default, so every field
        /// holds a live entry afterwards.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Defaults to true. Its description says tagged items stay vanilla when this is false.
            Enabled = cfg.Bind("General", "Enabled", true, "Включает бонусы и подсказки наград на этом клиенте. Предметы с меткой остаются ванильными при false.");
            // The handler ignores its sender and arguments and fires on every runtime change. It
            // only calls RewardState.MarkDirty; what gets recomputed is decided there.
            Enabled.SettingChanged += (_, __) => RewardState.MarkDirty();

            // Empty by default, which its description defines as off. The
            // ConfigurationManagerAttributes instance with IsAdminOnly = true tags the entry for
            // the configuration manager UI. It has no AcceptableValue, so any text is stored and
            // left to the parser.
            ShipSpeedPercent = cfg.Bind("Ships (server)", "ShipSpeedPercent", "",
                new ConfigDescription("Прибавка к максимальной скорости кораблей для всех, % по имени префаба: «Karve:25» или «Karve:25, VikingShip:10» (Karve — карви, VikingShip — длинный корабль, VikingShip_Ashlands — драккар). Предел записи 50. Перемножается с наградным shipSpeed. Значение сервера передаётся клиентам с модом; действует, когда у рулевого (владельца корабля) стоит мод 0.5.16+, иначе корабль идёт с обычной скоростью. Пусто — выключено.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Rebuilds the prefab table whenever the value changes at runtime, passing the new
            // text straight to the parser.
            ShipSpeedPercent.SettingChanged += (_, __) => Patches.ShipSpeed.RebuildPrefabTable(ShipSpeedPercent.Value);
            // The handler above is attached only after cfg.Bind has loaded the saved value, so
            // loading never fires it. This explicit call builds the table from that loaded value.
            // Without it, ship speed entries from the file would be ignored until the first edit.
            Patches.ShipSpeed.RebuildPrefabTable(ShipSpeedPercent.Value);

            // The fog strength is full up to FogClearFullRange from the ship and fades to nothing
            // at FogClearFadeRange; a fade range not beyond the full range gives a hard edge.
            FogClearFullRange = cfg.Bind("Ships (client)", "FogClearFullRange", 30f,
                new ConfigDescription("Расстояние от корабля-награды с fogClear, в пределах которого туман редеет в полную силу, м.", new AcceptableValueRange<float>(0f, 1000f)));
            // Allowed range is 0 to 1000 m, the same as FogClearFullRange. Nothing forces it above
            // the full range. Example: with full 30 and fade 20, the fade band is empty and the
            // edge is hard.
            FogClearFadeRange = cfg.Bind("Ships (client)", "FogClearFadeRange", 60f,
                new ConfigDescription("Расстояние от корабля-награды с fogClear, к которому ослабление тумана плавно сходит на нет, м. Не больше FogClearFullRange — резкая граница.", new AcceptableValueRange<float>(0f, 1000f)));
            // The upper bound comes from ShipRain.MaxRange, so the clamp follows that constant if
            // it changes. A value of 0 is allowed and, per its description, turns ship rain off.
            RainCloudRange = cfg.Bind("Ships (client)", "RainCloudRange", 30f,
                new ConfigDescription("Расстояние от корабля-награды с rainCloud, в пределах которого у игрока начинается дождь, м; прекращается он на 5 м дальше. 0 — дождь кораблей выключен.", new AcceptableValueRange<float>(0f, ShipRain.MaxRange)));
            // The default comes from ShipRain.DefaultEnvironment. The entry has no validation, so
            // a misspelled environment name is stored as written.
            RainCloudEnvironment = cfg.Bind("Ships (client)", "RainCloudEnvironment", ShipRain.DefaultEnvironment,
                "Имя окружения (погоды) игры, которое включает rainCloud у корабля-награды. Пусто — дождь кораблей выключен.");

            // One range object, 0 to 100000, shared by every limit that has no tighter bound of
            // its own. BepInEx clamps values outside an AcceptableValueRange, so only negatives
            // and huge numbers are affected.
            var anyLimit = new AcceptableValueRange<float>(0f, 100000f);
            // The "Limits (server)" section begins here. Each entry's value becomes the matching
            // BonusLimits member in Limits(). The field name and the config key can differ; here
            // _maxMoveSpeed is stored under the key MaxMoveSpeedPercent.
            _maxCarryWeight = cfg.Bind("Limits (server)", "MaxCarryWeight", 500f, new ConfigDescription("Предел бонуса carryWeight, единицы веса.", anyLimit));
            _maxMoveSpeed = cfg.Bind("Limits (server)", "MaxMoveSpeedPercent", 20f, new ConfigDescription("Предел бонуса moveSpeed, %.", anyLimit));
            _maxStaminaRegen = cfg.Bind("Limits (server)", "MaxStaminaRegenPercent", 50f, new ConfigDescription("Предел бонуса staminaRegen, %.", anyLimit));
            _maxRunDrainReduction = cfg.Bind("Limits (server)", "MaxRunStaminaDrainReductionPercent", 50f, new ConfigDescription("Предел экономии runStaminaDrain, %.", anyLimit));
            _maxHealth = cfg.Bind("Limits (server)", "MaxHealth", 50f, new ConfigDescription("Предел бонуса maxHealth, единицы здоровья.", anyLimit));
            _maxStamina = cfg.Bind("Limits (server)", "MaxStamina", 50f, new ConfigDescription("Предел бонуса maxStamina, единицы выносливости.", anyLimit));
            _maxDamage = cfg.Bind("Limits (server)", "MaxDamagePercent", 20f, new ConfigDescription("Предел бонуса damage, %.", anyLimit));
            // Per its description, the limit covers both block strength and parry knockback of the
            // item itself. It uses the shared 0 to 100000 range.
            _maxBlockPower = cfg.Bind("Limits (server)", "MaxBlockPowerPercent", 100f, new ConfigDescription("Предел бонуса blockPower (прочность блока и отбрасывание при парировании самого предмета), %.", anyLimit));
            // Has its own range of 0 to 100 instead of anyLimit, so a tool tier above 100 is
            // clamped.
            _maxToolTier = cfg.Bind("Limits (server)", "MaxToolTier", 10f, new ConfigDescription("Предел бонуса toolTier (минимальный уровень инструмента).", new AcceptableValueRange<float>(0f, 100f)));

            // Unlike the other limits this is an int with range -1 to 65535, so -1 is a storable
            // value. Fractional quality steps cannot be set.
            MaxQualityAboveBase = cfg.Bind("Limits (server)", "MaxQualityAboveBase", 0,
                new ConfigDescription("На сколько уровней выше обычного максимума предмета можно выдавать награду (как после Кузницы возможностей). 0 — не выше обычного максимума; -1 — без ограничения (технический предел игры 65535). Не действует на предметы с одним уровнем качества (пояса).", new AcceptableValueRange<int>(-1, 65535)));
            // Default "veryResistant". Because there is no value list, any text is saved.
            // Case-insensitive matching and the fallback are left to Resist.TryParseLimit via
            // MaxResistanceLevel.
            _maxResistance = cfg.Bind("Limits (server)", "MaxResistance", "veryResistant",
                "Предел бонуса resist: уровень сильнее предела понижается до него с предупреждением. Значения (регистр не важен): none (сопротивления наград отключены), slightlyResistant, resistant, veryResistant, immune. Неверное значение — используется veryResistant (предупреждение в журнале). frost: immune всегда понижается до veryResistant.");
            // The default is a fixed list of vanilla status effect names. An empty string, per its
            // description, disables reward effects. The list is parsed again on each Limits()
            // call, so edits apply to the next snapshot.
            _allowedEffects = cfg.Bind("Limits (server)", "AllowedEffects",
                "Wishbone,Demister,WindRun,SlowFall,GP_Eikthyr,GP_TheElder,GP_Bonemass,GP_Moder,GP_Yagluth,GP_Queen,GP_Fader,Potion_frostresist,Potion_poisonresist,Potion_barleywine,Potion_swimmer,Potion_LightFoot,Potion_tamer,Potion_BugRepellent",
                "Имена ванильных StatusEffect, разрешённые в поле effects наград (через запятую, с учётом регистра). Силы боссов (GP_*) из effects действуют без таймера, пока награда надета. Медовухи без группы (Potion_*) из effects действуют без таймера, пока награда надета; медовухи лечения, выносливости и эйтра сюда не добавлять — постоянный эффект группы навсегда запретит пить медовухи этой группы. Пусто — эффекты наград отключены.");
            // An int limited to 0 to 10 jumps, so the setting cannot request a fractional or
            // negative number of air jumps.
            _maxAirJumps = cfg.Bind("Limits (server)", "MaxAirJumps", 1, new ConfigDescription("Предел бонуса doubleJump (число прыжков в воздухе).", new AcceptableValueRange<int>(0, 10)));
            _maxEitr = cfg.Bind("Limits (server)", "MaxEitr", 100f, new ConfigDescription("Предел бонуса maxEitr, единицы эйтра (базового эйтра у игрока нет, бонус даёт эйтр и без еды).", anyLimit));
            _maxEitrRegen = cfg.Bind("Limits (server)", "MaxEitrRegenPercent", 100f, new ConfigDescription("Предел бонуса eitrRegen, %. Полный комплект мага даёт +100 %.", anyLimit));
            // Cost reductions like this one and the health cost entry are capped at 100 %, the
            // point at which a reduction would wipe out the whole cost.
            _maxEitrCostReduction = cfg.Bind("Limits (server)", "MaxEitrCostReductionPercent", 50f, new ConfigDescription("Предел экономии eitrCost (расход эйтра на заклинания), %.", new AcceptableValueRange<float>(0f, 100f)));
            _maxHealthCostReduction = cfg.Bind("Limits (server)", "MaxHealthCostReductionPercent", 50f, new ConfigDescription("Предел экономии healthCost (цена здоровьем у магии крови), %.", new AcceptableValueRange<float>(0f, 100f)));
            // Skill level limit uses 0 to 1000, applied per skill according to its description.
            _maxSkillLevel = cfg.Bind("Limits (server)", "MaxSkillLevel", 25f, new ConfigDescription("Предел бонуса skillLevel для каждого навыка, уровни.", new AcceptableValueRange<float>(0f, 1000f)));
            _maxSkillGain = cfg.Bind("Limits (server)", "MaxSkillGainPercent", 100f, new ConfigDescription("Предел бонуса skillGain (ускорение роста навыка) для каждого навыка, %.", anyLimit));
            _maxDamageSkill = cfg.Bind("Limits (server)", "MaxDamageSkillPercent", 100f, new ConfigDescription("Предел бонуса damageSkill (урон атак навыком) для каждого навыка, %.", anyLimit));
            _maxAdrenaline = cfg.Bind("Limits (server)", "MaxAdrenalinePercent", 100f, new ConfigDescription("Предел бонуса adrenaline (ускорение набора адреналина), %.", anyLimit));
            // Capped at 90 %, so the reward ornament's threshold can be cut by at most nine
            // tenths.
            _maxAdrenalineThresholdReduction = cfg.Bind("Limits (server)", "MaxAdrenalineThresholdReductionPercent", 50f, new ConfigDescription("Предел бонуса adrenalineThreshold (снижение порога шкалы наградного украшения), %.", new AcceptableValueRange<float>(0f, 90f)));
            _maxAdrenalineDuration = cfg.Bind("Limits (server)", "MaxAdrenalineDurationPercent", 100f, new ConfigDescription("Предел бонуса adrenalineDuration (удлинение эффекта полной шкалы наградного украшения), %.", anyLimit));
            _maxAdrenalineOnHit = cfg.Bind("Limits (server)", "MaxAdrenalineOnHit", 2f, new ConfigDescription("Предел бонуса adrenalineOnHit, единиц адреналина за попадание по врагу (для сравнения: идеальный блок даёт 5, обычный — 2).", new AcceptableValueRange<float>(0f, 100f)));
            // The 0 to 50 range matches the 50 % total its description says clients apply to
            // several rewards. So one reward can never exceed what a player's combined rewards may
            // reach.
            _maxShipSpeed = cfg.Bind("Limits (server)", "MaxShipSpeedPercent", 50f, new ConfigDescription("Предел бонуса shipSpeed одной награды (прибавка к максимальной скорости корабля под парусом и на вёслах), %. Сумму нескольких наград игрока клиенты ограничивают 50 %; на корабле действует лучшее значение среди игроков на борту, не сумма.", new AcceptableValueRange<float>(0f, 50f)));
            // A duration in seconds rather than a percent, clamped to 0 to 3600.
            _maxAdrenalineEffectDuration = cfg.Bind("Limits (server)", "MaxAdrenalineEffectDuration", 180f, new ConfigDescription("Предел adrenalineEffectDuration (длительность дополнительных эффектов полной шкалы), секунды.", new AcceptableValueRange<float>(0f, 3600f)));
            // A separate allowed-name list for adrenalineEffects on ornament rewards. Like
            // AllowedEffects it is parsed on each Limits() call, and an empty string disables the
            // feature per its description.
            _allowedAdrenalineEffects = cfg.Bind("Limits (server)", "AllowedAdrenalineEffects",
                "TrinketBlackDamageHealth,TrinketBlackStamina,TrinketBronzeHealth,TrinketBronzeStamina,TrinketCarapaceEitr,TrinketChitinSwim,TrinketFlametalEitr,TrinketFlametalStaminaHealth,TrinketIronHealth,TrinketIronStamina,TrinketScaleStaminaDamage,TrinketSilverDamage,TrinketSilverResist,Demister,WindRun,SlowFall",
                "Имена ванильных StatusEffect, разрешённые в поле adrenalineEffects наград-украшений (через запятую, с учётом регистра). Пусто — дополнительные эффекты полной шкалы отключены.");
            // From here the ranges match the per-player sum caps named in each description. For
            // example, healthRegen 0 to 200 matches the 200 % sum cap, so one reward can reach but
            // not pass the total.
            _maxHealthRegen = cfg.Bind("Limits (server)", "MaxHealthRegenPercent", 100f, new ConfigDescription("Предел бонуса healthRegen (восстановление здоровья от еды), %. Сумму наград игрока клиенты ограничивают 200 %. Для сравнения: «Отдых» у огня +200 %, мощная медовуха лечения +25 %.", new AcceptableValueRange<float>(0f, 200f)));
            _maxFoodStats = cfg.Bind("Limits (server)", "MaxFoodStatsPercent", 50f, new ConfigDescription("Предел бонуса foodStats (здоровье, выносливость и эйтр, которые даёт еда; база 25/75 и бонусы наград не растут), %. Сумму наград клиенты ограничивают 100 %.", new AcceptableValueRange<float>(0f, 100f)));
            _maxFoodDrainReduction = cfg.Bind("Limits (server)", "MaxFoodDrainReductionPercent", 50f, new ConfigDescription("Предел бонуса foodDrain (замедление выдыхания еды), %. Сумму наград клиенты ограничивают 90 %.", new AcceptableValueRange<float>(0f, 90f)));
            _maxPotionDuration = cfg.Bind("Limits (server)", "MaxPotionDurationPercent", 100f, new ConfigDescription("Предел бонуса potionDuration (длительность медовух без перезарядки: сопротивления, мощные и др.), %. Сумму наград клиенты ограничивают 200 %.", new AcceptableValueRange<float>(0f, 200f)));
            _maxPotionCooldownReduction = cfg.Bind("Limits (server)", "MaxPotionCooldownReductionPercent", 50f, new ConfigDescription("Предел бонуса potionCooldown (сокращение запрета на группу у мгновенных медовух лечения, выносливости и эйтра, в игре 120 с), %. Сумму наград клиенты ограничивают 90 %; время лечения медовухи (+2 с) не сокращается.", new AcceptableValueRange<float>(0f, 90f)));
            _maxPotionPower = cfg.Bind("Limits (server)", "MaxPotionPowerPercent", 50f, new ConfigDescription("Предел бонуса potionPower (сила медовух: лечение, выносливость и эйтр, прибавка мощных медовух к восстановлению), %. Сумму наград клиенты ограничивают 100 %.", new AcceptableValueRange<float>(0f, 100f)));
            _maxBuildStaminaReduction = cfg.Bind("Limits (server)", "MaxBuildStaminaReductionPercent", 50f, new ConfigDescription("Предел бонуса buildStamina (экономия выносливости на строительство молотом, мотыгой и культиватором: установка, разбор, ремонт), %. Сумму наград клиенты ограничивают 90 %.", new AcceptableValueRange<float>(0f, 90f)));
            _maxBuildRange = cfg.Bind("Limits (server)", "MaxBuildRange", 10f, new ConfigDescription("Предел бонуса buildRange (прибавка к дальности строительства, в игре 5 м: установка, разбор, ремонт, мотыга и культиватор), метры. Сумму наград клиенты ограничивают 20 м.", new AcceptableValueRange<float>(0f, 20f)));
            // Uses the shared anyLimit range. Per its description the item's armor is multiplied
            // by 1 + N/100. Example: N = 100 gives 1 + 100/100 = 2, double armor.
            _maxArmor = cfg.Bind("Limits (server)", "MaxArmorPercent", 100f, new ConfigDescription("Предел бонуса armorPercent (броня самого предмета-награды: вся ванильная броня предмета с учётом качества и уровня мира умножается на 1 + N/100), %.", anyLimit));
            // Bound after the armor entry, though its field is declared earlier; order in Bind
            // only affects file layout. Example from its description: 400 gives 1 + 400/100 = 5,
            // five times the durability.
            _maxDurability = cfg.Bind("Limits (server)", "MaxDurabilityPercent", 400f, new ConfigDescription("Предел бонуса durability (прочность самого предмета-награды: максимальная ванильная прочность с учётом качества умножается на 1 + N/100; 400 — впятеро), %.", anyLimit));
            _maxFallDamageReduction = cfg.Bind("Limits (server)", "MaxFallDamageReductionPercent", 50f, new ConfigDescription("Предел бонуса fallDamage (снижение урона от падения у игрока с наградой), %. Сумму наград клиенты ограничивают 90 %. «Словно пёрышко» и плащ из перьев по-прежнему убирают урон полностью.", new AcceptableValueRange<float>(0f, 90f)));
            // Range 0 to 50 matches the 50 % sum cap. Per its description each material is rounded
            // up with a floor of 1. Example: 3 units at a 30 % cut gives 2.1, which rounds up to
            // 3, so nothing is saved.
            _maxCraftCostReduction = cfg.Bind("Limits (server)", "MaxCraftCostReductionPercent", 30f, new ConfigDescription("Предел бонуса craftCost (экономия материалов на изготовление новой вещи у станции или в инвентаре; каждый материал округляется вверх, не меньше 1), %. Постройки не дешевеют. Сумму наград клиенты ограничивают 50 %.", new AcceptableValueRange<float>(0f, 50f)));
            _maxUpgradeCostReduction = cfg.Bind("Limits (server)", "MaxUpgradeCostReductionPercent", 30f, new ConfigDescription("Предел бонуса upgradeCost (экономия материалов на улучшение вещи; каждый материал округляется вверх, не меньше 1), %. Сумму наград клиенты ограничивают 50 %.", new AcceptableValueRange<float>(0f, 50f)));
            _maxAmmoSave = cfg.Bind("Limits (server)", "MaxAmmoSavePercent", 30f, new ConfigDescription("Предел бонуса ammoSave (шанс не потратить стрелу, болт или другой снаряд при выстреле), %. Сумму наград клиенты ограничивают 50 %.", new AcceptableValueRange<float>(0f, 50f)));
            _maxCraftYield = cfg.Bind("Limits (server)", "MaxCraftYieldPercent", 50f, new ConfigDescription("Предел бонуса craftYield (больше штук за изготовление по рецепту, дающему несколько предметов: стрелы, болты; дробная часть отбрасывается), %. Сумму наград клиенты ограничивают 100 %.", new AcceptableValueRange<float>(0f, 100f)));
            _maxGrappleRange = cfg.Bind("Limits (server)", "MaxGrappleRangePercent", 100f, new ConfigDescription("Предел бонуса grappleRange (дальность крюк-кошки: скорость полёта крюка и длина троса растут вместе; ванильно крюк долетает примерно на 40 м, трос 60 м, спуск 70 м), %. Сумму наград клиенты ограничивают 200 %.", new AcceptableValueRange<float>(0f, 200f)));
            // Capped at 90 % rather than 100, so a hull always takes some damage through this
            // limit. The description points to a separate indestructible flag for full protection.
            _maxHullArmor = cfg.Bind("Limits (server)", "MaxHullArmorPercent", 75f, new ConfigDescription("Предел свойства корабля-награды hullArmor (на сколько меньше урона получает корпус), %. Полную защиту даёт флаг indestructible.", new AcceptableValueRange<float>(0f, 90f)));
            _maxRudder = cfg.Bind("Limits (server)", "MaxRudderPercent", 100f, new ConfigDescription("Предел свойства корабля-награды rudder (сила руля, поворот под парусом и на вёслах), %.", new AcceptableValueRange<float>(0f, 200f)));
            _maxRowSpeed = cfg.Bind("Limits (server)", "MaxRowSpeedPercent", 50f, new ConfigDescription("Предел свойства корабля-награды rowSpeed (прибавка к скорости на вёслах), %.", new AcceptableValueRange<float>(0f, 100f)));
            // The dome radius is in metres, range 0 to 100.
            _maxDomeRadius = cfg.Bind("Limits (server)", "MaxDomeRadius", 40f, new ConfigDescription("Предел свойства постройки-награды domeRadius (радиус купола щитового генератора при полном запасе костей), м. Ванильный купол — около 30 м.", new AcceptableValueRange<float>(0f, 100f)));
            // mistClear and fogClear also have hard ceilings of their own, 40 m and 90 %, which
            // the ranges follow.
            _maxMistClearRadius = cfg.Bind("Limits (server)", "MaxMistClearRadius", 30f, new ConfigDescription("Предел свойства корабля-награды mistClear (радиус рассеивания тумана вокруг корабля, как у шара-рассеивателя), м.", new AcceptableValueRange<float>(0f, ShipFog.MaxMistClearRadius)));
            // Upper bound is ShipFog.MaxFogClearPercent, so the accepted range tracks that
            // constant.
            _maxFogClearPercent = cfg.Bind("Limits (server)", "MaxFogClearPercent", 75f, new ConfigDescription("Предел свойства корабля-награды fogClear (насколько редеет туман у игроков рядом с кораблём), %.", new AcceptableValueRange<float>(0f, ShipFog.MaxFogClearPercent)));
            // Default true. Per its description, false strips rainCloud from rewards with a log
            // warning; that stripping happens where the BonusLimits value is read.
            _allowRainCloud = cfg.Bind("Limits (server)", "AllowRainCloud", true, "Разрешить свойство корабля-награды rainCloud (дождь у игроков рядом с кораблём). При false оно снимается с предупреждением в журнале.");
            // Flat damage units rather than a percent, range 0 to 1000.
            _maxAddDamage = cfg.Bind("Limits (server)", "MaxAddDamage", 100f, new ConfigDescription("Предел свойства оружия-награды addDamage — прибавка урона одной стихией (огонь, мороз, яд, молния, дух) к урону самого оружия, единиц урона. Огонь, яд и дух игра наносит со временем.", new AcceptableValueRange<float>(0f, 1000f)));

            // Only toggles the broadcast. Its description says the server log line is written
            // either way.
            AnnounceRewardLoss = cfg.Bind("Announcements (server)", "AnnounceRewardLoss", true,
                "Объявлять всем игрокам (сообщение по центру экрана, видно и без мода), что награда с onDeath = destroy пропала при смерти игрока. Строка в журнале сервера пишется всегда.");
            // A template whose {player} and {reward} placeholders are filled in elsewhere. An
            // empty string suppresses the message.
            RewardLossMessage = cfg.Bind("Announcements (server)", "RewardLossMessage",
                "Боги смеются: «{reward}» забрала Хель, и {player} вновь начинает путь. Вставай, викинг, сага не окончена!",
                "Текст объявления; {player} — имя игрока, {reward} — название награды (теги оформления из имён удаляются). Пустая строка — без объявления.");

            // Default true. When false, per its description, only the owner sees the message.
            AnnounceRevocation = cfg.Bind("Announcements (server)", "AnnounceRevocation", true,
                "Объявлять всем игрокам (сообщение по центру экрана, видно и без мода), что у игрока изъяты награды (eventreward revoke). При false сообщение видит только сам владелец. Строка в журнале сервера пишется всегда; изъятие из сундуков и с земли только записывается в журнал.");
            // A revocation template with the same {player} and {reward} placeholders. Several
            // reward names are joined with a comma and space, per its description.
            RevocationMessage = cfg.Bind("Announcements (server)", "RevocationMessage",
                "Суд Форсети: дар «{reward}» возвращается к асам. Владелец — {player}.",
                "Текст сообщения об изъятии; {player} — имя игрока, {reward} — название награды (несколько — через «, »; теги оформления из имён удаляются). Пустая строка — без сообщения.");
            // Minutes between rescans, with a floor of 1. A zero or negative period cannot reach
            // the scheduler.
            RevocationRescanMinutes = cfg.Bind("Revocation (server)", "RescanMinutes", 10f,
                new ConfigDescription("Пока есть действующие изъятия, сервер заново проверяет все сундуки, повозки, корабли, надгробия и предметы на земле раз в столько минут (и сразу после eventreward revoke).", new AcceptableValueRange<float>(1f, 120f)));

            // Per its description, false only stops placing items; the queue and commands keep
            // working.
            DeliveryEnabled = cfg.Bind("Delivery (server)", "Enabled", true,
                "Доставка наград из очереди (eventreward give <id> @<код>, автовыдача охоты): сервер кладёт предмет к ногам персонажа, когда тот в игре. При false очередь копится, команды работают, ничего не выкладывается.");
            // The polling period is clamped to 1 to 60 seconds, so the check cannot run on every
            // frame.
            DeliveryCheckIntervalSeconds = cfg.Bind("Delivery (server)", "CheckIntervalSeconds", 3f,
                new ConfigDescription("Период проверки игроков в сети (список игроков и доставка), секунды.", new AcceptableValueRange<float>(1f, 60f)));
            // The wait after arrival can be 0, meaning no wait, up to 120 seconds.
            DeliverySettleSeconds = cfg.Bind("Delivery (server)", "SettleSeconds", 10f,
                new ConfigDescription("Сколько секунд персонаж должен пробыть в мире после входа, возрождения или телепорта (скачок больше 50 м), прежде чем ему выложат награду.", new AcceptableValueRange<float>(0f, 120f)));
            // The delivery template uses only {reward}; it has no {player} placeholder.
            DeliveryMessage = cfg.Bind("Delivery (server)", "Message", "Дар асов: «{reward}» лежит у ваших ног",
                "Сообщение получателю в центре экрана (ванильное, видно и без мода); {reward} — название награды. Пустая строка — без сообщения.");

            // Defaults to zero offset, leaving the second blade at the hand bone. It is tuned in
            // game with the command named in its description.
            DualLeftPosition = cfg.Bind("Dual (client)", "LeftHandPosition", Vector3.zero,
                "Смещение второго клинка парной награды в левой руке (метры, локальные оси кисти). Подбирается в игре: eventreward dualoffset.");
            DualLeftRotation = cfg.Bind("Dual (client)", "LeftHandRotation", Vector3.zero,
                "Поворот второго клинка в левой руке (градусы Эйлера, локальные оси кисти).");
            // Defaults to true. Per its description, the left-hand bone mirrors the right one, so
            // the blade is flipped on the hand's X axis.
            DualLeftMirror = cfg.Bind("Dual (client)", "LeftHandMirror", true,
                "Зеркалить второй клинок по оси X кисти (кость левой руки зеркальна правой).");
            // Non-zero defaults (-0.35, 0, 0.2) m place the back blade beside the first one rather
            // than inside it.
            DualBackPosition = cfg.Bind("Dual (client)", "BackPosition", new Vector3(-0.35f, 0f, 0.2f),
                "Смещение второго клинка за спиной (убранное оружие) относительно места первого (метры). eventreward dualoffset back.");
            // A 70° turn around Y, which together with BackMirror gives the crossed look its
            // description mentions.
            DualBackRotation = cfg.Bind("Dual (client)", "BackRotation", new Vector3(0f, 70f, 0f),
                "Поворот второго клинка за спиной (градусы Эйлера).");
            DualBackMirror = cfg.Bind("Dual (client)", "BackMirror", true,
                "Зеркалить второй клинок за спиной по оси X узла спины (клинки крест-накрест).");
        }

        /// <summary>
        /// Holds the last unrecognised MaxResistance text that was logged. It starts as null, so
        /// the first bad value always warns. A valid value never resets it: "foo", then valid, then
        /// "foo" again logs only once. "foo", "bar", "foo" logs three times, since only the latest
        /// text is kept.
        /// </summary>
        private static string _warnedMaxResistance;
        /// <summary>
        /// Turns the MaxResistance text into a ResistLevel. It is called from every Limits() call,
        /// which is why the warning is throttled by _warnedMaxResistance.
        /// </summary>
        private static ResistLevel MaxResistanceLevel()
        {
            // Reads the current text each time, so runtime edits apply on the next Limits() call.
            string raw = _maxResistance.Value;
            // On success the parsed level is returned and no warning state is touched.
            if (Resist.TryParseLimit(raw, out ResistLevel level))
                return level;
            // Warns only when the bad text differs from the one warned about last.
            if (_warnedMaxResistance != raw)
            {
                // The text is stored before logging, so a later call with the same text skips the
                // warning.
                _warnedMaxResistance = raw;
                Plugin.Log.LogWarning($"MaxResistance = '{raw}' не распознано, используется veryResistant (допустимо: none, slightlyResistant, resistant, veryResistant, immune)");
            }
            // On failure this returns whatever Resist.TryParseLimit put in its out parameter; the
            // warning text names veryResistant as that value.
            return level;
        }

        /// <summary>
        /// Builds a new BonusLimits from the current config values on every call, so callers get a
        /// snapshot that later edits do not change. Each call also reparses both effect lists and
        /// may log the MaxResistance warning.
        /// </summary>
        public static BonusLimits Limits()
        {
            // A new object is created each time, so nothing is shared between snapshots. Any
            // BonusLimits member left out of this initializer keeps its type default, not a config
            // value.
            return new BonusLimits
            {
                MaxCarryWeight = _maxCarryWeight.Value,
                MaxMoveSpeedPercent = _maxMoveSpeed.Value,
                MaxStaminaRegenPercent = _maxStaminaRegen.Value,
                MaxRunStaminaDrainReductionPercent = _maxRunDrainReduction.Value,
                MaxHealth = _maxHealth.Value,
                MaxStamina = _maxStamina.Value,
                MaxDamagePercent = _maxDamage.Value,
                MaxBlockPowerPercent = _maxBlockPower.Value,
                MaxToolTier = _maxToolTier.Value,
                MaxResistance = MaxResistanceLevel(),
                MaxAirJumps = _maxAirJumps.Value,
                MaxEitr = _maxEitr.Value,
                MaxEitrRegenPercent = _maxEitrRegen.Value,
                MaxEitrCostReductionPercent = _maxEitrCostReduction.Value,
                MaxHealthCostReductionPercent = _maxHealthCostReduction.Value,
                MaxSkillLevel = _maxSkillLevel.Value,
                MaxSkillGainPercent = _maxSkillGain.Value,
                MaxDamageSkillPercent = _maxDamageSkill.Value,
                AllowedEffects = BonusLimits.ParseEffectList(_allowedEffects.Value),
                MaxAdrenalinePercent = _maxAdrenaline.Value,
                MaxAdrenalineThresholdReductionPercent = _maxAdrenalineThresholdReduction.Value,
                MaxAdrenalineDurationPercent = _maxAdrenalineDuration.Value,
                MaxAdrenalineOnHit = _maxAdrenalineOnHit.Value,
                MaxShipSpeedPercent = _maxShipSpeed.Value,
                MaxAdrenalineEffectDuration = _maxAdrenalineEffectDuration.Value,
                AllowedAdrenalineEffects = BonusLimits.ParseEffectList(_allowedAdrenalineEffects.Value),
                MaxHealthRegenPercent = _maxHealthRegen.Value,
                MaxFoodStatsPercent = _maxFoodStats.Value,
                MaxFoodDrainReductionPercent = _maxFoodDrainReduction.Value,
                MaxPotionDurationPercent = _maxPotionDuration.Value,
                MaxPotionCooldownReductionPercent = _maxPotionCooldownReduction.Value,
                MaxPotionPowerPercent = _maxPotionPower.Value,
                MaxBuildStaminaReductionPercent = _maxBuildStaminaReduction.Value,
                MaxBuildRange = _maxBuildRange.Value,
                MaxArmorPercent = _maxArmor.Value,
                MaxFallDamageReductionPercent = _maxFallDamageReduction.Value,
                MaxDurabilityPercent = _maxDurability.Value,
                MaxCraftCostReductionPercent = _maxCraftCostReduction.Value,
                MaxUpgradeCostReductionPercent = _maxUpgradeCostReduction.Value,
                MaxAmmoSavePercent = _maxAmmoSave.Value,
                MaxCraftYieldPercent = _maxCraftYield.Value,
                MaxGrappleRangePercent = _maxGrappleRange.Value,
                MaxHullArmorPercent = _maxHullArmor.Value,
                MaxRudderPercent = _maxRudder.Value,
                MaxRowSpeedPercent = _maxRowSpeed.Value,
                MaxDomeRadius = _maxDomeRadius.Value,
                MaxMistClearRadius = _maxMistClearRadius.Value,
                MaxFogClearPercent = _maxFogClearPercent.Value,
                AllowRainCloud = _allowRainCloud.Value,
                MaxAddDamage = _maxAddDamage.Value
            };
        }
    }
}
