/*
 * Builds the rich-text tooltip sections for reward items, ship rewards and placed pieces from a
 * RewardDefinition. Each builder starts a StringBuilder with an orange header and adds the
 * description when it is non-empty. It then adds one line per bonus through Line, which drops any
 * value whose magnitude is below 0.005, so bonuses left at zero add no text. Block walks the full
 * bonus set in a fixed order and takes optional effectName and skillName lookups; when a lookup is
 * absent or returns null or empty, the raw key is printed instead. All numbers are formatted with
 * the invariant culture, so decimals always use a dot.
 */
using System;
using System.Globalization;
using System.Text;

namespace EventRewards.Core
{
    public static class TooltipFormatter
    {
        public const string UnknownBlock = "\n\n<color=orange>Неизвестная награда</color>";
        public const string KeepOnDeathLine = "Смерть: Хель не отнимет";
        public const string DropOnDeathLine = "Смерть: ляжет в надгробие";
        /// <summary>
        /// Unlike the keep and drop lines, the destroy line carries its own red color tag, so
        /// callers append it as is.
        /// </summary>
        public const string DestroyOnDeathLine = "<color=#ff5050>Смерть: Хель заберёт</color>";
        public const string IndestructibleLine = "Неразрушимо";
        public const string NoUpgradeLine = "Не улучшается";
        public const string ReturnToHandLine = "Возвращается в руку после броска";
        public const string OneHandedLine = "Одной рукой: можно носить со щитом";
        public const string DualLine = "Парное: клинок в каждой руке, без щита";
        public const string CalmDomeLine = "Под куполом мобы теряют к вам интерес";
        public const string CalmDomeNoteLine = "Не действует на боссов и гаснет во время набега";

        /// <summary>
        /// The ship header starts with one newline, where Block starts with two, and puts the
        /// reward name inside the title.
        /// </summary>
        public static string ShipBlock(RewardDefinition d)
        {
            var sb = new StringBuilder("\n<color=orange>Дар асов: «").Append(d.Name).Append("»</color>");
            if (d.Description.Length > 0) sb.Append('\n').Append(d.Description);
            Line(sb, "Скорость под парусом", d.Bonuses.ShipSpeed, "%");
            Line(sb, "Скорость на вёслах", d.Bonuses.RowSpeed, "%");
            Line(sb, "Руль", d.Bonuses.Rudder, "%");
            // An indestructible hull replaces the hull-damage line. Otherwise HullArmor is
            // negated, so an armor bonus of 20 prints as "-20%" damage taken.
            if (d.Indestructible) sb.Append("\nКорпус неразрушим");
            else Line(sb, "Урон корпусу", -d.Bonuses.HullArmor, "%");
            if (d.Bonuses.Fireproof) sb.Append("\nНе горит в шипящих водах");
            if (d.Bonuses.FairWind) sb.Append("\nПопутный ветер");
            return sb.ToString();
        }

        /// <summary>
        /// Shows the dome radius only when it is positive, with up to two decimals and no forced
        /// sign; for example, 12.5 prints as "12.5 м". The calm-dome flag adds its two fixed lines.
        /// </summary>
        public static string PieceBlock(RewardDefinition d)
        {
            var sb = new StringBuilder("\n<color=orange>Дар асов: «").Append(d.Name).Append("»</color>");
            if (d.Description.Length > 0) sb.Append('\n').Append(d.Description);
            if (d.Bonuses.DomeRadius > 0f)
                sb.Append("\nРадиус купола: <color=orange>")
                    .Append(d.Bonuses.DomeRadius.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" м</color> (при полном запасе)");
            if (d.Bonuses.CalmDome)
                sb.Append('\n').Append(CalmDomeLine).Append('\n').Append(CalmDomeNoteLine);
            return sb.ToString();
        }

        /// <summary>
        /// Lines appear in a fixed order: movement and resources, crafting, weapon traits, damage,
        /// armor, skills, resists, jumps, adrenaline, effects, durability state and death fate.
        /// </summary>
        public static string Block(RewardDefinition d, Func<string, string> effectName = null, Func<string, string> skillName = null)
        {
            var sb = new StringBuilder("\n\n<color=orange>Дар асов</color>");
            if (d.Description.Length > 0) sb.Append('\n').Append(d.Description);
            Line(sb, "Переносимый вес", d.Bonuses.CarryWeight, "");
            Line(sb, "Скорость бега", d.Bonuses.MoveSpeed, "%");
            Line(sb, "Скорость корабля", d.Bonuses.ShipSpeed, "%");
            Line(sb, "Восстановление выносливости", d.Bonuses.StaminaRegen, "%");
            Line(sb, "Расход выносливости на бег", d.Bonuses.RunStaminaDrain, "%");
            Line(sb, "Здоровье", d.Bonuses.MaxHealth, "");
            Line(sb, "Выносливость", d.Bonuses.MaxStamina, "");
            Line(sb, "Эйтр", d.Bonuses.MaxEitr, "");
            Line(sb, "Восстановление эйтра", d.Bonuses.EitrRegen, "%");
            Line(sb, "Расход эйтра", d.Bonuses.EitrCost, "%");
            Line(sb, "Цена здоровьем", d.Bonuses.HealthCost, "%");
            Line(sb, "Восстановление здоровья", d.Bonuses.HealthRegen, "%");
            Line(sb, "Сила еды", d.Bonuses.FoodStats, "%");
            Line(sb, "Выдыхание еды", d.Bonuses.FoodDrain, "%");
            Line(sb, "Длительность медовух", d.Bonuses.PotionDuration, "%");
            Line(sb, "Перезарядка медовух", d.Bonuses.PotionCooldown, "%");
            Line(sb, "Сила медовух", d.Bonuses.PotionPower, "%");
            Line(sb, "Расход выносливости на строительство", d.Bonuses.BuildStamina, "%");
            Line(sb, "Дальность строительства", d.Bonuses.BuildRange, " м");
            Line(sb, "Материалы на изготовление", d.Bonuses.CraftCost, "%");
            Line(sb, "Материалы на улучшение", d.Bonuses.UpgradeCost, "%");
            Line(sb, "Выход изготовления", d.Bonuses.CraftYield, "%");
            Line(sb, "Дальность кошки", d.Bonuses.GrappleRange, "%");
            // Ammo save is printed unsigned, unlike Line, but uses the same 0.005 cutoff; 12.345
            // prints as "12.35%".
            if (Math.Abs(d.Bonuses.AmmoSave) >= 0.005f)
                sb.Append("\nШанс сберечь снаряд: <color=orange>")
                    .Append(d.Bonuses.AmmoSave.ToString("0.##", CultureInfo.InvariantCulture)).Append("%</color>");
            if (d.Spell != DvergrSpell.None)
                sb.Append("\nЗаклинание двергов: <color=orange>").Append(DvergrSpells.NameRu(d.Spell))
                    .Append("</color> — ").Append(DvergrSpells.Hint(d.Spell));
            if (d.ReturnToHand)
                sb.Append("\n<color=orange>").Append(ReturnToHandLine).Append("</color>");
            if (d.OneHanded)
                sb.Append("\n<color=orange>").Append(OneHandedLine).Append("</color>");
            if (d.Dual)
                sb.Append("\n<color=orange>").Append(DualLine).Append("</color>");
            // A multishot of 1 or less adds nothing; only values above 1 get a line.
            if (d.Multishot > 1)
                sb.Append("\n<color=orange>").Append(Multishot.TooltipLine(d.Multishot)).Append("</color>");
            Line(sb, "Урон", d.Bonuses.Damage, "%");
            // Each index from 0 to ElementDamage.Count - 1 is cast to ElementType, so the element
            // enum is expected to run contiguously from zero.
            for (int t = 0; t < ElementDamage.Count; t++)
                Line(sb, "Урон " + ElementDamage.NameRu((ElementType)t), d.Bonuses.GetAddDamage((ElementType)t), "");
            SkillLines(sb, d.Bonuses, SkillBonus.Damage, "Урон ({0})", "%", skillName);
            Line(sb, "Броня", d.Bonuses.ArmorPercent, "%");
            Line(sb, "Прочность блока", d.Bonuses.BlockPower, "%");
            // Durability shows the value computed by BonusCalculator.EffectiveDurabilityPercent
            // from the whole definition, not a raw bonus field.
            Line(sb, "Прочность", BonusCalculator.EffectiveDurabilityPercent(d), "%");
            if (Math.Abs(d.Bonuses.ToolTier) >= 0.005f)
                sb.Append("\nУровень инструмента: <color=orange>")
                    .Append(d.Bonuses.ToolTier.ToString("0.##", CultureInfo.InvariantCulture)).Append("</color>");
            // SkillLines runs three times over the same skill table: damage per skill, with the
            // name in parentheses, flat levels labelled by the bare name, and skill gain.
            SkillLines(sb, d.Bonuses, SkillBonus.Level, "{0}", "", skillName);
            SkillLines(sb, d.Bonuses, SkillBonus.Gain, "Рост навыка {0}", "%", skillName);
            if (d.Bonuses.FeatherFall) sb.Append("\nСловно пёрышко");
            // Eight resist types are walked; only levels other than None are shown.
            for (int t = 0; t < Resist.TypeCount; t++)
            {
                var lv = d.Bonuses.GetResist((ResistType)t);
                if (lv != ResistLevel.None)
                    sb.Append("\nСопротивление ").Append(Resist.TypeNameRu((ResistType)t))
                        .Append(": <color=orange>").Append(Resist.LevelNameRu(lv)).Append("</color>");
            }
            // A value of 1 prints a fixed phrase, and 2 or more prints the count; zero or negative
            // prints nothing.
            if (d.Bonuses.DoubleJump == 1) sb.Append("\nДвойной прыжок");
            else if (d.Bonuses.DoubleJump > 1)
                sb.Append("\nПрыжков в воздухе: <color=orange>")
                    .Append(d.Bonuses.DoubleJump.ToString(CultureInfo.InvariantCulture)).Append("</color>");
            Line(sb, "Урон от падения", d.Bonuses.FallDamage, "%");
            Line(sb, "Набор адреналина", d.Bonuses.Adrenaline, "%");
            Line(sb, "Порог адреналина", d.Bonuses.AdrenalineThreshold, "%");
            Line(sb, "Длительность эффекта", d.Bonuses.AdrenalineDuration, "%");
            Line(sb, "Адреналин за попадание", d.Bonuses.AdrenalineOnHit, "");
            // All adrenaline effects share one orange span, joined by ", ". The duration goes
            // after the closing tag and only when it is positive; for example, two effects with 5
            // seconds give "A, B</color> на 5 с".
            if (d.AdrenalineEffects.Count > 0)
            {
                sb.Append("\nПри полной шкале: <color=orange>");
                for (int i = 0; i < d.AdrenalineEffects.Count; i++)
                {
                    var key = d.AdrenalineEffects[i];
                    var name = effectName?.Invoke(key);
                    if (i > 0) sb.Append(", ");
                    sb.Append(string.IsNullOrEmpty(name) ? key : name);
                }
                sb.Append("</color>");
                if (d.AdrenalineEffectDuration > 0f)
                    sb.Append(" на ").Append(d.AdrenalineEffectDuration.ToString("0.##", CultureInfo.InvariantCulture)).Append(" с");
            }
            // Each effect gets its own line. Keys that RewardEffectRules counts as guardian powers
            // get the power label instead of the effect label.
            foreach (var effect in d.Effects)
            {
                var name = effectName?.Invoke(effect);
                sb.Append(RewardEffectRules.IsGuardianPower(effect)
                        ? "\nСила: <color=orange>"
                        : "\nЭффект: <color=orange>")
                    .Append(string.IsNullOrEmpty(name) ? effect : name)
                    .Append("</color>");
            }
            // The durability flags exclude each other: the no-upgrade line needs Indestructible,
            // and the no-repair line shows only when the item is not indestructible.
            if (d.Indestructible)
            {
                sb.Append('\n').Append(IndestructibleLine);
                if (d.UpgradeBlocked) sb.Append('\n').Append(NoUpgradeLine);
            }
            else if (d.NoRepair) sb.Append("\nНе ремонтируется");
            // DeathFate values without a case here add no line.
            switch (d.OnDeath)
            {
                case DeathFate.Keep: sb.Append('\n').Append(KeepOnDeathLine); break;
                case DeathFate.Drop: sb.Append('\n').Append(DropOnDeathLine); break;
                case DeathFate.Destroy: sb.Append('\n').Append(DestroyOnDeathLine); break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Skips the whole pass when HasSkill reports nothing for this map. Otherwise each skill
        /// index is read, values below 0.005 are skipped, and labelFormat receives the display
        /// name, or the key when no name is found.
        /// </summary>
        static void SkillLines(StringBuilder sb, RewardBonuses b, SkillBonus map, string labelFormat,
            string unit, Func<string, string> skillName)
        {
            if (!b.HasSkill(map)) return;
            for (int i = 0; i < RewardSkills.Count; i++)
            {
                float v = b.GetSkill(map, i);
                if (Math.Abs(v) < 0.005f) continue;
                var key = RewardSkills.Names[i];
                var name = skillName?.Invoke(key);
                Line(sb, string.Format(labelFormat, string.IsNullOrEmpty(name) ? key : name), v, unit);
            }
        }

        /// <summary>
        /// The 0.005 cutoff matches the two-decimal format, so a value that would print as "+0" is
        /// hidden. The format forces a sign: 15 becomes "+15" and -2.5 becomes "-2.5", followed by
        /// the unit inside the color tag.
        /// </summary>
        static void Line(StringBuilder sb, string label, float value, string unit)
        {
            if (Math.Abs(value) < 0.005f) return;
            sb.Append('\n').Append(label).Append(": <color=orange>")
                .Append(value.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)).Append(unit)
                .Append("</color>");
        }
    }
}
