using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Суммирование бонусов наград, клампы и множители. Чистая математика без зависимостей от игры.
    /// </summary>
    public static class BonusCalculator
    {
        /// <summary>Нижняя граница множителя стоимости.</summary>
        public const float MinCostFactor = 0.1f;

        /// <summary>Суммарный потолок скилл-бонуса.</summary>
        public const float MaxSkillLevelSum = 100f;

        /// <summary>Нижняя граница множителя порога прилива.</summary>
        public const float MinAdrenalineThresholdFactor = 0.1f;

        /// <summary>Суммарный потолок бонуса порога прилива.</summary>
        public const float MaxAdrenalineSum = 200f;

        /// <summary>Потолок суммарного бонуса прилива за удар.</summary>
        public const float MaxAdrenalineOnHitSum = 5f;

        /// <summary>Потолок процентного бонуса скорости корабля.</summary>
        public const float MaxShipSpeedSum = 50f;

        /// <summary>Потолок надбавки к регенерации здоровья.</summary>
        public const float MaxHealthRegenSum = 200f;

        /// <summary>Потолок бонуса сытости: +100% удваивает прибавку от еды.</summary>
        public const float MaxFoodStatsSum = 100f;

        /// <summary>Нижняя граница множителя расхода еды.</summary>
        public const float MinFoodDrainFactor = 0.1f;

        /// <summary>Потолок бонуса длительности зелий.</summary>
        public const float MaxPotionDurationSum = 200f;

        /// <summary>Нижняя граница множителя перезарядки зелий.</summary>
        public const float MinPotionCooldownFactor = 0.1f;

        /// <summary>Потолок бонуса силы зелий.</summary>
        public const float MaxPotionPowerSum = 100f;

        /// <summary>Запас поверх активной длительности, ниже которого перезарядка не сокращается.</summary>
        public const float PotionCooldownMarginSeconds = 2f;

        /// <summary>Нижняя граница множителя расхода выносливости на строительство.</summary>
        public const float MinBuildStaminaFactor = 0.1f;

        /// <summary>Потолок суммарной дальности постройки.</summary>
        public const float MaxBuildRangeSum = 20f;

        /// <summary>Нижняя граница множителя урона от падения.</summary>
        public const float MinFallDamageFactor = 0.1f;

        /// <summary>Потолок процента прибавки прочности.</summary>
        public const float MaxClientDurabilityPercent = 100000f;

        /// <summary>Нижняя граница множителя цены материалов.</summary>
        public const float MinMaterialCostFactor = 0.5f;

        /// <summary>Потолок шанса не потратить боеприпас: 50 — ровно половина выстрелов.</summary>
        public const float MaxAmmoSaveSum = 50f;

        /// <summary>Потолок бонуса дополнительных копий крафта.</summary>
        public const float MaxCraftYieldSum = 100f;

        /// <summary>Потолок снижения урона по корпусу.</summary>
        public const float MaxHullArmorPercent = 90f;

        /// <summary>Потолок бонуса руля.</summary>
        public const float MaxRudderSum = 200f;

        /// <summary>Потолок бонуса скорости гребли.</summary>
        public const float MaxRowSpeedSum = 100f;

        /// <summary>Потолок радиуса щита.</summary>
        public const float MaxDomeRadius = 100f;

        /// <summary>Потолок суммы бонуса дальности крюка.</summary>
        public const float MaxGrappleRangeSum = 200f;

        /// <summary>
        /// Множитель стоимости из процента: 1 + pct/100, не ниже <see cref="MinCostFactor"/>.
        /// </summary>
        public static float CostFactor(float pct)
        {
            // Example: pct -50 gives 0.5, and -95 gives 0.05, which is raised to 0.1. Positive pct
            // has no upper bound.
            float factor = 1f + pct / 100f;
            return factor < MinCostFactor ? MinCostFactor : factor;
        }

        /// <summary>
        /// Множитель порога прилива: 1 + pct/100, не ниже <see cref="MinAdrenalineThresholdFactor"/>.
        /// </summary>
        public static float AdrenalineThresholdFactor(float pct)
        {
            // Example: pct -100 gives 0, which is raised to 0.1.
            float factor = 1f + pct / 100f;
            return factor < MinAdrenalineThresholdFactor ? MinAdrenalineThresholdFactor : factor;
        }

        /// <summary>Множитель длительности прилива: не ниже 1, сокращать длительность нельзя.</summary>
        public static float AdrenalineDurationFactor(float pct)
        {
            // Example: -30 gives 0.7, which is raised to 1. +50 gives 1.5.
            float factor = 1f + pct / 100f;
            return factor < 1f ? 1f : factor;
        }

        /// <summary>
        /// Длительность эффекта: значение из конфига, иначе длительность безделушки, иначе 0 (без таймера).
        /// </summary>
        public static float AdrenalineEffectTtl(float configured, float trinketTtl)
        {
            // A configured value of 0 or less falls back to the trinket duration.
            if (configured > 0f)
            {
                return configured;
            }
            return trinketTtl > 0f ? trinketTtl : 0f;
        }

        /// <summary>Кламп порога, как <see cref="CapSkillLevelSum"/>.</summary>
        public static float CapAdrenalineSum(float sum)
        {
            // Only the top is capped, so negative sums pass through.
            return sum > MaxAdrenalineSum ? MaxAdrenalineSum : sum;
        }

        /// <summary>Кламп бонуса за удар, как <see cref="CapAdrenalineSum"/>.</summary>
        public static float CapAdrenalineOnHitSum(float sum)
        {
            return sum > MaxAdrenalineOnHitSum ? MaxAdrenalineOnHitSum : sum;
        }

        /// <summary>Учитываются только положительные проценты; отрицательные и NaN дают 0.</summary>
        public static float CapShipSpeed(float percent)
        {
            // Written as "not greater than zero" so that NaN, which fails every comparison, also
            // yields 0.
            if ((percent > 0f) == false)
            {
                return 0f;
            }
            return percent > MaxShipSpeedSum ? MaxShipSpeedSum : percent;
        }

        /// <summary>
        /// Множитель скорости из лучшего процентного бонуса: (1 + процент/100)².
        /// </summary>
        public static float ShipSpeedFactor(float bestPercent)
        {
            // The factor is squared. Example: 20% gives 1.2 squared, which is 1.44. The 50% cap
            // gives 2.25.
            float factor = 1f + CapShipSpeed(bestPercent) / 100f;
            return factor * factor;
        }

        /// <summary>
        /// Произведение множителей скорости от награды и от корабля.
        /// </summary>
        public static float CombinedShipSpeedFactor(float bestRewardPercent, float shipPercent)
        {
            // Both inputs are capped separately. At both caps the result is 2.25 * 2.25 = 5.0625.
            return ShipSpeedFactor(bestRewardPercent) * ShipSpeedFactor(shipPercent);
        }

        /// <summary>
        /// Количество прилива за удар: сумма после клампа, умноженная на множитель врага.
        /// </summary>
        public static float AdrenalineOnHitAmount(float summedBonus, float enemyMultiplier)
        {
            // Non-positive inputs give 0 before capping. Example: sum 8 with multiplier 1.5 is
            // capped to 5, giving 7.5.
            if (summedBonus <= 0f || enemyMultiplier <= 0f)
            {
                return 0f;
            }
            return CapAdrenalineOnHitSum(summedBonus) * enemyMultiplier;
        }

        /// <summary>Кламп; NaN даёт min.</summary>
        private static float Clamp(float v, float min, float max)
        {
            // NaN is tested first because every comparison with NaN is false, so v would be
            // returned unchanged.
            if (float.IsNaN(v))
            {
                return min;
            }
            return v < min ? min : v > max ? max : v;
        }

        /// <summary>Кламп надбавки к регенерации в [0, <see cref="MaxHealthRegenSum"/>].</summary>
        public static float CapHealthRegenSum(float sum)
        {
            return Clamp(sum, 0f, MaxHealthRegenSum);
        }

        /// <summary>
        /// Множитель сытости из суммы: 0 процентов дают 1, потолок — 2.
        /// </summary>
        public static float FoodStatsFactor(float sum)
        {
            // Example: sum 30 gives 1.3. Negative sums give 1.
            return 1f + Clamp(sum, 0f, MaxFoodStatsSum) / 100f;
        }

        /// <summary>
        /// Умножает прибавку еды сверх базового значения на множитель сытости.
        /// </summary>
        public static float ApplyFoodStats(float total, float baseValue, float factor)
        {
            // Only the part above the base is scaled. Example: total 60, base 40, factor 1.5 gives
            // 40 + 20 * 1.5 = 70. A zero, negative or NaN bonus returns total.
            float bonus = total - baseValue;
            return (bonus > 0f) == false || factor == 1f ? total : baseValue + bonus * factor;
        }

        /// <summary>
        /// Множитель расхода еды из суммы: 0 процентов — 1, пол — <see cref="MinFoodDrainFactor"/>.
        /// </summary>
        public static float FoodDrainFactor(float sum)
        {
            // NaN maps to 1 here, not to Clamp's minimum, so it means no change. Example: -40
            // gives 0.6. Positive sums are held at 1.
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinFoodDrainFactor, 1f);
        }

        /// <summary>
        /// Доля расхода еды за кадр, которую нужно вернуть: <c>dt*foodRate*(1−factor)</c> при
        /// положительных <c>dt</c> и <c>foodRate</c> и <c>factor &lt; 1</c>, иначе 0.
        /// </summary>
        public static float FoodTimeRefund(float dt, float foodRate, float factor)
        {
            // Example: dt 0.5, foodRate 1 and factor 0.6 return 0.2.
            return (dt > 0f) == false || (foodRate > 0f) == false || (factor < 1f) == false
                ? 0f
                : dt * foodRate * (1f - factor);
        }

        /// <summary>
        /// Возвращает <see cref="FoodTimeRefund"/> к времени еды, но не выше burnTime.
        /// </summary>
        public static float RefundFoodTime(float time, float burnTime, float refund)
        {
            // Time already at or past burnTime is left as is. Example: time 100, burn 101 and
            // refund 5 give 101.
            if ((refund > 0f) == false || (time < burnTime) == false)
            {
                return time;
            }
            float total = time + refund;
            return total > burnTime ? burnTime : total;
        }

        /// <summary>
        /// Множитель длительности: 0 процентов — 1, потолок — 3 (+200).
        /// </summary>
        public static float PotionDurationFactor(float sum)
        {
            // The +200 cap gives 3.
            return 1f + Clamp(sum, 0f, MaxPotionDurationSum) / 100f;
        }

        /// <summary>
        /// Множитель перезарядки: 0 процентов — 1, пол <see cref="MinPotionCooldownFactor"/>.
        /// </summary>
        public static float PotionCooldownFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinPotionCooldownFactor, 1f);
        }

        /// <summary>
        /// Перезарядка с бонусом: не короче активной длительности плюс
        /// <see cref="PotionCooldownMarginSeconds"/> и не длиннее исходной.
        /// </summary>
        public static float PotionCooldownTtl(float assetTtl, float pct, float activeSeconds)
        {
            // A zero, negative or NaN asset TTL is returned unchanged.
            if ((assetTtl > 0f) == false)
            {
                return assetTtl;
            }
            float ttl = assetTtl * PotionCooldownFactor(pct);
            // Example: asset 120 with pct -90 gives 12, but 30 active seconds set the floor to 32.
            // If the floor exceeds the asset, for example 200 active seconds, 120 is returned.
            float floor = (activeSeconds > 0f ? activeSeconds : 0f) + PotionCooldownMarginSeconds;
            if (ttl < floor)
            {
                ttl = floor;
            }
            return ttl < assetTtl ? ttl : assetTtl;
        }

        /// <summary>
        /// Множитель силы зелья: 0 процентов — 1, потолок — 2.
        /// </summary>
        public static float PotionPowerFactor(float sum)
        {
            return 1f + Clamp(sum, 0f, MaxPotionPowerSum) / 100f;
        }

        /// <summary>
        /// Бонус усиливает только прибавку множителя (<c>M−1</c>); множители не больше 1 не меняются.
        /// </summary>
        public static float PotionRegenMultiplier(float multiplier, float factor)
        {
            // Example: M 1.5 with factor 2 gives 2. M 0.8 stays 0.8.
            return (multiplier > 1f) == false ? multiplier : 1f + (multiplier - 1f) * factor;
        }

        /// <summary>
        /// Множитель расхода выносливости на строительство: 0 процентов — 1, пол <see cref="MinBuildStaminaFactor"/>.
        /// </summary>
        public static float BuildStaminaFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinBuildStaminaFactor, 1f);
        }

        /// <summary>Кламп суммарной дальности постройки.</summary>
        public static float CapBuildRangeSum(float sum)
        {
            return Clamp(sum, 0f, MaxBuildRangeSum);
        }

        /// <summary>
        /// Множитель брони из процентного бонуса: не-положительный, NaN или бесконечный процент дают 1.
        /// </summary>
        public static float ArmorFactor(float pct)
        {
            // Example: 25 gives 1.25. Infinity is excluded so the factor stays finite.
            return (pct > 0f) == false || float.IsInfinity(pct) ? 1f : 1f + pct / 100f;
        }

        /// <summary>
        /// Броня после множителя.
        /// </summary>
        public static float ApplyArmor(float armor, float pct)
        {
            float factor = ArmorFactor(pct);
            return factor == 1f ? armor : armor * factor;
        }

        /// <summary>
        /// Броня с учётом бонуса предмета: при пустом слоте прибавка предмета добавляется, у надетого
        /// предмета вычитается, иначе прибавка надетого предмета заменяется прибавкой этого.
        /// </summary>
        public static float ArmorDifference(float vanilla, float itemBase, float itemPct, bool itemIsEquipped,
            bool slotEmpty, float equippedBase, float equippedPct)
        {
            // Only the bonus part counts. Example: base 20 at 50% gives a delta of 10.
            float itemDelta = itemBase * (ArmorFactor(itemPct) - 1f);
            if (slotEmpty)
            {
                return itemDelta != 0f ? vanilla + itemDelta : vanilla;
            }
            if (itemIsEquipped)
            {
                return itemDelta != 0f ? vanilla - itemDelta : vanilla;
            }
            // Example: vanilla 60, new item 20 at 50% (delta 10), equipped item 30 at 20% (delta
            // 6) gives 64.
            float equippedDelta = equippedBase * (ArmorFactor(equippedPct) - 1f);
            return itemDelta == 0f && equippedDelta == 0f ? vanilla : vanilla + itemDelta - equippedDelta;
        }

        /// <summary>
        /// Множитель урона от падения: 0 процентов — 1, пол <see cref="MinFallDamageFactor"/>, NaN — 1.
        /// </summary>
        public static float FallDamageFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinFallDamageFactor, 1f);
        }

        /// <summary>
        /// Урон от падения после множителя.
        /// </summary>
        public static float ApplyFallDamage(float damage, float sum)
        {
            float factor = FallDamageFactor(sum);
            return factor != 1f ? damage * factor : damage;
        }

        /// <summary>
        /// Множитель прочности из процентного бонуса: не-положительный, NaN или бесконечный процент
        /// дают 1, процент выше <see cref="MaxClientDurabilityPercent"/> срезается.
        /// </summary>
        public static float DurabilityFactor(float pct)
        {
            if ((pct > 0f) == false || float.IsInfinity(pct))
            {
                return 1f;
            }
            // At the cap the factor is 1001.
            if (pct > MaxClientDurabilityPercent)
            {
                pct = MaxClientDurabilityPercent;
            }
            return 1f + pct / 100f;
        }

        public static float ApplyMaxDurability(float max, float pct)
        {
            float factor = DurabilityFactor(pct);
            if (factor == 1f)
            {
                return max;
            }
            float result = max * factor;
            // If the product overflows, the max without the bonus is returned.
            return float.IsInfinity(result) || float.IsNaN(result) ? max : result;
        }

        /// <summary>
        /// Процент прибавки прочности: для неразрушимого предмета — 0.
        /// </summary>
        public static float EffectiveDurabilityPercent(RewardDefinition d)
        {
            // Indestructible items never get a durability bonus, and a null definition gives 0.
            return d != null && d.Indestructible == false ? d.Bonuses.Durability : 0f;
        }

        /// <summary>
        /// Множитель цены материалов: 0 процентов — 1, пол <see cref="MinMaterialCostFactor"/>.
        /// </summary>
        public static float MaterialCostFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinMaterialCostFactor, 1f);
        }

        /// <summary>
        /// Процент цены: для первого уровня качества — крафт, выше — улучшение.
        /// </summary>
        public static float CostPercent(RewardBonuses b, int quality)
        {
            // Quality below 1 gives 0, so there is no discount.
            if (b == null || quality < 1)
            {
                return 0f;
            }
            return quality == 1 ? b.CraftCost : b.UpgradeCost;
        }

        /// <summary>
        /// Цена рецепта после скидки, округлённая вверх: не меньше 1 и не больше исходной.
        /// </summary>
        public static int ApplyCost(int amount, float sum)
        {
            // Zero or negative amounts are returned unchanged.
            if (amount <= 0)
            {
                return amount;
            }
            // The factor floor of 0.5 means a price is at most halved. Example: 10 at -30 gives 7,
            // 3 at -50 gives 2 (1.5 rounded up), and 1 stays 1.
            float factor = MaterialCostFactor(sum);
            if (factor >= 1f)
            {
                return amount;
            }
            // Допуск гасит погрешность float вокруг целого результата (0.7f*10 может дать 7.000001f).
            int result = (int)System.Math.Ceiling(amount * factor - RoundingSlack);
            return result < 1 ? 1 : result > amount ? amount : result;
        }

        /// <summary>Общий допуск float-округления цены.</summary>
        private const float RoundingSlack = 0.0001f;

        /// <summary>
        /// Шанс не потратить боеприпас: сумма в [0, <see cref="MaxAmmoSaveSum"/>], делённая на 100.
        /// </summary>
        public static float AmmoSaveChance(float sum)
        {
            return Clamp(sum, 0f, MaxAmmoSaveSum) / 100f;
        }

        /// <summary>Сработал ли шанс на данном броске.</summary>
        public static bool SavesAmmo(float sum, float roll)
        {
            // roll is compared against a chance in [0, 0.5]. At sum 50, a roll below 0.5 saves the
            // ammo.
            return roll < AmmoSaveChance(sum);
        }

        /// <summary>
        /// Дополнительные копии крафта: floor(количество × процент / 100) × множитель крафта.
        /// </summary>
        public static int CraftYieldExtra(int recipeAmount, float sum, int craftMultiplier)
        {
            if (recipeAmount <= 0 || craftMultiplier <= 0)
            {
                return 0;
            }
            float clamped = Clamp(sum, 0f, MaxCraftYieldSum);
            // Example: amount 3 and sum 50 give floor(1.5), which is 1, times multiplier 2, giving
            // 2. The slack keeps a computed 2.9999 from flooring to 2.
            return clamped <= 0f ? 0 : (int)System.Math.Floor(recipeAmount * clamped / 100f + RoundingSlack) * craftMultiplier;
        }

        /// <summary>Множитель урона по корпусу: 1 − Min(сумма, 90)/100.</summary>
        public static float HullDamageFactor(float hullArmor)
        {
            // At the 90 cap the factor is 0.1, so the hull always takes at least a tenth of the
            // damage.
            return 1f - Clamp(hullArmor, 0f, MaxHullArmorPercent) / 100f;
        }

        /// <summary>Множитель усилия руля: 1 + Min(сумма, 200)/100.</summary>
        public static float RudderFactor(float rudder)
        {
            return 1f + Clamp(rudder, 0f, MaxRudderSum) / 100f;
        }

        /// <summary>Множитель гребли: (1 + Min(сумма, 100)/100)².</summary>
        public static float RowForceFactor(float rowSpeed)
        {
            float factor = 1f + Clamp(rowSpeed, 0f, MaxRowSpeedSum) / 100f;
            // At the cap 100 the factor is 2 squared, which is 4.
            return factor * factor;
        }

        /// <summary>
        /// Радиусы щита: при заданном радиусе максимум становится им (не выше <see cref="MaxDomeRadius"/>),
        /// минимум масштабируется в той же пропорции; иначе остаются исходные.
        /// </summary>
        public static void DomeRadii(float domeRadius, float vanillaMin, float vanillaMax, out float min, out float max)
        {
            min = vanillaMin;
            max = vanillaMax;
            // The vanillaMax > 0 test also prevents a division by zero below.
            if (domeRadius > 0f && vanillaMax > 0f)
            {
                max = Clamp(domeRadius, 0f, MaxDomeRadius);
                // Example: min 4 and max 20 with dome 50 become min 10 and max 50.
                min = vanillaMin * max / vanillaMax;
            }
        }

        /// <summary>Множитель дальности крюка: 1 + Min(сумма, 200)/100.</summary>
        public static float GrappleRangeFactor(float sum)
        {
            return 1f + Clamp(sum, 0f, MaxGrappleRangeSum) / 100f;
        }

        /// <summary>
        /// Кламп суммы скилл-бонуса сверху по <see cref="MaxSkillLevelSum"/>.
        /// </summary>
        public static float CapSkillLevelSum(float sum)
        {
            // Only the top is capped, so negative sums pass through.
            return sum > MaxSkillLevelSum ? MaxSkillLevelSum : sum;
        }

        /// <summary>
        /// Суммарный бонус наград; id, которых нет в каталоге, пропускаются.
        /// </summary>
        public static RewardBonuses Sum(IEnumerable<string> rewardIds, RewardCatalog catalog)
        {
            RewardBonuses total = new RewardBonuses();
            foreach (string id in rewardIds)
            {
                // A repeated id is added once for each occurrence, unlike SumEffects.
                if (catalog.TryGet(id, out RewardDefinition def))
                {
                    total.Add(def.Bonuses);
                }
            }
            return total;
        }

        /// <summary>
        /// Собирает эффекты наград в список без повторов; id, которых нет в каталоге, пропускаются.
        /// </summary>
        public static void SumEffects(
            IEnumerable<string> rewardIds, RewardCatalog catalog, List<string> into)
        {
            foreach (string id in rewardIds)
            {
                if (catalog.TryGet(id, out RewardDefinition def))
                {
                    foreach (string effect in def.Effects)
                    {
                        // Entries already in the list are kept. New effects are appended in the
                        // order they first appear.
                        if (into.Contains(effect) == false)
                        {
                            into.Add(effect);
                        }
                    }
                }
            }
        }
    }
}
