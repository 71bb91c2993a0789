using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// The bonus arithmetic of the trinket system, as pure functions over plain numbers: the
    /// ceilinged multipliers, the sums and their caps. Nothing here knows about skill types, damage
    /// types or the game, so the arithmetic is testable without the game assembly.
    /// </summary>
    public static class BonusCalculator
    {
        /// <summary>
        /// A cost is never reduced below 10% of its base.
        /// </summary>
        public const float MinCostFactor = 0.1f;
        /// <summary>Суммарный потолок скилл-бонуса.</summary>
        public const float MaxSkillLevelSum = 100f;
        /// <summary>Нижняя граница множителя порога прилива.</summary>
        public const float MinAdrenalineThresholdFactor = 0.1f;

        /// <summary>The adrenaline caps: summed, the on-hit per-swing amounts, and the ship speed.</summary>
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

        /// <summary>Potion effect bonuses.</summary>
        public const float MaxPotionDurationSum = 200f;
        /// <summary>Нижняя граница множителя перезарядки зелий.</summary>
        public const float MinPotionCooldownFactor = 0.1f;
        /// <summary>Потолок бонуса силы зелий.</summary>
        public const float MaxPotionPowerSum = 100f;

        /// <summary>What a reduced cooldown is floored at above the potion's own active phase.</summary>
        public const float PotionCooldownMarginSeconds = 2f;

        /// <summary>Нижняя граница множителя расхода выносливости на строительство.</summary>
        public const float MinBuildStaminaFactor = 0.1f;
        /// <summary>Потолок суммарной дальности постройки.</summary>
        public const float MaxBuildRangeSum = 20f;
        /// <summary>Нижняя граница множителя урона от падения.</summary>
        public const float MinFallDamageFactor = 0.1f;

        /// <summary>The maximum durability percent a client applies to its own gear.</summary>
        public const float MaxClientDurabilityPercent = 100000f;
        /// <summary>
        /// Material costs are never reduced below half.
        /// </summary>
        public const float MinMaterialCostFactor = 0.5f;
        /// <summary>Потолок шанса не потратить боеприпас: 50 — ровно половина выстрелов.</summary>
        public const float MaxAmmoSaveSum = 50f;
        /// <summary>Потолок бонуса дополнительных копий крафта.</summary>
        public const float MaxCraftYieldSum = 100f;

        /// <summary>The tolerance against float error in the rounded cost and yield.</summary>
        private const float RoundingSlack = 0.0001f;

        /// <summary>
        /// Capped so a hull's damage factor never falls below 0.1.
        /// </summary>
        public const float MaxHullArmorPercent = 90f;
        /// <summary>Потолок бонуса руля.</summary>
        public const float MaxRudderSum = 200f;
        /// <summary>Потолок бонуса скорости гребли.</summary>
        public const float MaxRowSpeedSum = 100f;
        /// <summary>Потолок радиуса щита.</summary>
        public const float MaxDomeRadius = 100f;
        /// <summary>Потолок суммы бонуса дальности крюка.</summary>
        public const float MaxGrappleRangeSum = 200f;

        /// <summary>Multiplies a cost by <c>1 + percent / 100</c>, floored at 10%.</summary>
        public static float CostFactor(float pct)
        {
            // Negative percentages reduce, with no upper cap: −30 gives 0.7, and −95 is floored to
            // 0.1.
            float factor = 1f + pct / 100f;
            return factor < MinCostFactor ? MinCostFactor : factor;
        }

        /// <summary>The factor applied to the adrenaline threshold: percentage reduction, floored.</summary>
        public static float AdrenalineThresholdFactor(float pct)
        {
            // Example: pct -100 gives 0, which is raised to 0.1.
            float factor = 1f + pct / 100f;
            return factor < MinAdrenalineThresholdFactor ? MinAdrenalineThresholdFactor : factor;
        }

        /// <summary>The factor applied to the adrenaline effect duration: it only extends, so anything
        /// below 1 is clamped up.</summary>
        public static float AdrenalineDurationFactor(float pct)
        {
            // Example: -30 gives 0.7, which is raised to 1. +50 gives 1.5.
            float factor = 1f + pct / 100f;
            return factor < 1f ? 1f : factor;
        }

        /// <summary>
        /// The effect's time to live: the configured one, or, when there is none, the trinket's own TTL.
        /// </summary>
        public static float AdrenalineEffectTtl(float configured, float trinketTtl)
        {
            // A positive configured value always wins. With neither value positive the result is
            // 0.
            if (configured > 0f) { return configured; }
            return trinketTtl > 0f ? trinketTtl : 0f;
        }

        /// <summary>Caps the summed bonus at <see cref="MaxAdrenalineSum"/>.</summary>
        public static float CapAdrenalineSum(float sum)
        {
            // Only an upper cap; negative sums pass through.
            return sum > MaxAdrenalineSum ? MaxAdrenalineSum : sum;
        }

        /// <summary>Caps the on-hit adrenaline at <see cref="MaxAdrenalineOnHitSum"/>.</summary>
        public static float CapAdrenalineOnHitSum(float sum)
        {
            return sum > MaxAdrenalineOnHitSum ? MaxAdrenalineOnHitSum : sum;
        }

        /// <summary>
        /// Caps one ship-speed percentage at <see cref="MaxShipSpeedSum"/>; zero, negative and NaN
        /// percentages count as none.
        /// </summary>
        public static float CapShipSpeed(float percent)
        {
            // Written as !(percent > 0f) so that NaN also counts as none.
            if (!(percent > 0f))
            {
                return 0f;
            }
            return percent > MaxShipSpeedSum ? MaxShipSpeedSum : percent;
        }

        /// <summary>One percentage's own ship-speed factor, squared.</summary>
        public static float ShipSpeedFactor(float bestPercent)
        {
            float f = 1f + CapShipSpeed(bestPercent) / 100f;
            // Squared: 50% gives 1.5² = 2.25. Both factors at the cap combine to 2.25 × 2.25 ≈
            // 5.06.
            return f * f;
        }

        /// <summary>
        /// Both factors, multiplied.
        /// </summary>
        public static float CombinedShipSpeedFactor(float bestRewardPercent, float shipPercent)
        {
            return ShipSpeedFactor(bestRewardPercent) * ShipSpeedFactor(shipPercent);
        }

        /// <summary>
        /// The per-swing on-hit amount: the summed on-hit bonus capped, times the enemy's multiplier;
        /// zero when either is zero or less.
        /// </summary>
        public static float AdrenalineOnHitAmount(float summedBonus, float enemyMultiplier)
        {
            // A summed 8 with enemy multiplier 2 is capped to 5, giving 10.
            if (summedBonus <= 0f || enemyMultiplier <= 0f)
            {
                return 0f;
            }
            return CapAdrenalineOnHitSum(summedBonus) * enemyMultiplier;
        }

        private static float Clamp(float v, float min, float max)
        {
            // NaN collapses to the floor.
            if (float.IsNaN(v))
            {
                // NaN takes the floor. For the 0-floored caps a NaN sum becomes no bonus at all.
                return min;
            }
            if (v < min)
            {
                return min;
            }
            return v > max ? max : v;
        }

        /// <summary>Caps the summed regeneration bonus.</summary>
        public static float CapHealthRegenSum(float sum)
        {
            return Clamp(sum, 0f, MaxHealthRegenSum);
        }

        /// <summary>
        /// 1 + the summed food bonus over a hundred, clamped by <see cref="MaxFoodStatsSum"/>.
        /// </summary>
        public static float FoodStatsFactor(float sum)
        {
            // A summed 0–100 maps to a factor of 1–2.
            return 1f + Clamp(sum, 0f, MaxFoodStatsSum) / 100f;
        }

        /// <summary>
        /// Scales the part of <paramref name="total"/> above <paramref name="baseValue"/> by the factor;
        /// with nothing above it, the total stays.
        /// </summary>
        public static float ApplyFoodStats(float total, float baseValue, float factor)
        {
            float extension = total - baseValue;
            // Total 80, base 50, factor 1.5 gives 50 + 30 × 1.5 = 95. Factor 1 returns the total
            // bit-for-bit.
            return extension > 0f && factor != 1f ? baseValue + extension * factor : total;
        }

        /// <summary>
        /// 1 plus the summed food-drain percent over a hundred, clamped between
        /// <see cref="MinFoodDrainFactor"/> and one.
        /// </summary>
        public static float FoodDrainFactor(float sum)
        {
            // NaN is caught first because Clamp would send it to the 0.1 floor, the strongest
            // reduction. A positive sum clamps to 1 and has no effect. −40 gives 0.6.
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinFoodDrainFactor, 1f);
        }

        /// <summary>
        /// The time to refund this frame, (1 - factor) of what was drained; zero for no elapsed time or
        /// rate, or a factor that does not slow.
        /// </summary>
        public static float FoodTimeRefund(float dt, float foodRate, float factor)
        {
            // dt 0.02, rate 1 and factor 0.6 refund 0.02 × 0.4 = 0.008.
            return dt > 0f && foodRate > 0f && factor < 1f ? dt * foodRate * (1f - factor) : 0f;
        }

        /// <summary>
        /// The time with the refund added back, capped at the burn time.
        /// </summary>
        public static float RefundFoodTime(float time, float burnTime, float refund)
        {
            // A NaN or non-positive refund, or a time already at or past the burn time, leaves the
            // time unchanged. It is never pulled down to burnTime.
            if (!(refund > 0f) || !(time < burnTime))
            {
                return time;
            }
            float extended = time + refund;
            return extended > burnTime ? burnTime : extended;
        }

        /// <summary>The potion duration factor: 1.0–3.0 over the 0–200 summed duration bonus.</summary>
        public static float PotionDurationFactor(float sum)
        {
            return 1f + Clamp(sum, 0f, MaxPotionDurationSum) / 100f;
        }

        /// <summary>The potion cooldown factor: 1 plus the summed percent over a hundred, clamped
        /// between 0.1 and one.</summary>
        public static float PotionCooldownFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinPotionCooldownFactor, 1f);
        }

        /// <summary>The cooldown under the bonus: the asset's own TTL times the cooldown factor, floored
        /// at the active seconds plus <see cref="PotionCooldownMarginSeconds"/> and never longer than the
        /// asset's. An invalid (zero or less) asset TTL passes through.</summary>
        public static float PotionCooldownTtl(float assetTtl, float pct, float activeSeconds)
        {
            // NaN also passes through unchanged.
            if (!(assetTtl > 0f))
            {
                return assetTtl;
            }
            float reduced = assetTtl * PotionCooldownFactor(pct);
            // Asset TTL 120 and −95% gives 120 × 0.1 = 12. With 30 active seconds that is floored
            // to 32.
            float floor = (activeSeconds > 0f ? activeSeconds : 0f) + PotionCooldownMarginSeconds;
            if (reduced < floor)
            {
                reduced = floor;
            }
            // If the floor exceeds the asset's own TTL, the asset's TTL wins, so a cooldown is
            // never lengthened.
            return reduced < assetTtl ? reduced : assetTtl;
        }

        /// <summary>The potion power factor: the summed power bonus over a hundred, clamped to 0–100.</summary>
        public static float PotionPowerFactor(float sum)
        {
            // A summed 50 gives 1.5, and the cap of 100 gives 2.
            return 1f + Clamp(sum, 0f, MaxPotionPowerSum) / 100f;
        }

        /// <summary>A potion regeneration multiplier under the bonus: only a multiplier over one is
        /// extended.</summary>
        public static float PotionRegenMultiplier(float multiplier, float factor)
        {
            // Only the part above one is scaled: 1.4 with factor 1.5 gives 1.6. Multipliers of one
            // or less are returned as given.
            return multiplier > 1f ? 1f + (multiplier - 1f) * factor : multiplier;
        }

        /// <summary>The build stamina factor: 1 plus the summed percent over a hundred, clamped between
        /// 0.1 and one.</summary>
        public static float BuildStaminaFactor(float sum)
        {
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinBuildStaminaFactor, 1f);
        }

        /// <summary>
        /// Clamps the summed build-range percentages to 0–<see cref="MaxBuildRangeSum"/>.
        /// </summary>
        public static float CapBuildRangeSum(float sum)
        {
            return Clamp(sum, 0f, MaxBuildRangeSum);
        }

        /// <summary>
        /// The armor factor: 1 + the percentage over a hundred for a positive, finite percentage,
        /// 1 otherwise.
        /// </summary>
        public static float ArmorFactor(float pct)
        {
            // Zero, negative, NaN and infinite percentages give 1. There is no upper cap.
            return !(pct > 0f) || float.IsInfinity(pct) ? 1f : 1f + pct / 100f;
        }

        /// <summary>Scales a player's armor value by <see cref="ArmorFactor"/>.</summary>
        public static float ApplyArmor(float armor, float pct)
        {
            float factor = ArmorFactor(pct);
            return factor == 1f ? armor : armor * factor;
        }

        /// <summary>
        /// The displayed armor difference between hovering an item and the slot's equipped one, with
        /// the armor bonus of each applied.
        /// </summary>
        public static float ArmorDifference(float vanilla, float itemBase, float itemPct,
            bool itemIsEquipped, bool slotEmpty, float equippedBase, float equippedPct)
        {
            // This is only the armour the bonus adds on top of the base: base 20 at 25% gives 5.
            // An empty slot adds it, an equipped item subtracts it, and otherwise the two extras
            // are differenced.
            float a = itemBase * (ArmorFactor(itemPct) - 1f);
            if (slotEmpty)
            {
                return a == 0f ? vanilla : vanilla + a;
            }
            if (itemIsEquipped)
            {
                return a == 0f ? vanilla : vanilla - a;
            }
            // Example: vanilla 60, new item 20 at 50% (delta 10), equipped item 30 at 20% (delta
            // 6) gives 64.
            float b = equippedBase * (ArmorFactor(equippedPct) - 1f);
            return a == 0f && b == 0f ? vanilla : vanilla + a - b;
        }

        /// <summary>The fall-damage multiplier: 1 + the summed percent over a hundred, clamped between
        /// 0.1 and one. NaN leaves the damage untouched.</summary>
        public static float FallDamageFactor(float sum)
        {
            // NaN is caught first, since Clamp would send it to the 0.1 floor.
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinFallDamageFactor, 1f);
        }

        /// <summary>Scales the fall damage by <see cref="FallDamageFactor"/>.</summary>
        public static float ApplyFallDamage(float damage, float sum)
        {
            float factor = FallDamageFactor(sum);
            return factor == 1f ? damage : damage * factor;
        }

        /// <summary>
        /// The durability bonus as a multiplier on an item's maximum: 1 at nothing, 1.5 at a 50%
        /// bonus; zero, negative, NaN or infinite percentages leave the maximum untouched.
        /// </summary>
        public static float DurabilityFactor(float pct)
        {
            if (!(pct > 0f) || float.IsInfinity(pct))
            {
                return 1f;
            }
            // Capped at 100000%, a factor of 1001.
            if (pct > MaxClientDurabilityPercent)
            {
                pct = MaxClientDurabilityPercent;
            }
            return 1f + pct / 100f;
        }

        /// <summary>Scales an item's maximum by the durability percentage. A NaN or infinite product
        /// leaves the maximum untouched.</summary>
        public static float ApplyMaxDurability(float max, float pct)
        {
            float factor = DurabilityFactor(pct);
            if (factor == 1f)
            {
                return max;
            }
            float scaled = max * factor;
            // A product that overflows to infinity keeps the original maximum.
            return float.IsNaN(scaled) || float.IsInfinity(scaled) ? max : scaled;
        }

        /// <summary>
        /// The effective durability percentage of a definition: 0 for an indestructible reward.
        /// </summary>
        public static float EffectiveDurabilityPercent(RewardDefinition d)
        {
            // A null definition counts as no durability bonus.
            return d != null && !d.Indestructible ? d.Bonuses.Durability : 0f;
        }

        /// <summary>
        /// Scales a crafting or upgrade cost by <c>1 + sum / 100</c>, clamped between half and one.
        /// </summary>
        public static float MaterialCostFactor(float sum)
        {
            // NaN is caught first, since Clamp would send it to the 0.5 floor.
            return float.IsNaN(sum) ? 1f : Clamp(1f + sum / 100f, MinMaterialCostFactor, 1f);
        }

        /// <summary>The cost bonus for a quality: quality 1 takes <see cref="RewardBonuses.CraftCost"/>,
        /// higher levels <see cref="RewardBonuses.UpgradeCost"/>; no bonuses or a quality below one
        /// carry none.</summary>
        public static float CostPercent(RewardBonuses b, int quality)
        {
            if (b == null || quality < 1)
            {
                return 0f;
            }
            // Quality 1 takes the craft cost; 2 and above take the upgrade cost.
            return quality == 1 ? b.CraftCost : b.UpgradeCost;
        }

        /// <summary>
        /// The amount of a cost requirement reduced by <see cref="MaterialCostFactor"/>, rounded up,
        /// never below one and never above the original amount.
        /// </summary>
        public static int ApplyCost(int amount, float sum)
        {
            // Zero and negative amounts are returned unchanged.
            if (amount <= 0)
            {
                return amount;
            }
            float factor = MaterialCostFactor(sum);
            if (factor >= 1f)
            {
                return amount;
            }
            // The slack stops float error from rounding up a whole result, such as 10 × 0.7
            // slightly above 7 becoming 8. An amount of 3 at factor 0.5 gives 1.5, which rounds up
            // to 2.
            int reduced = (int)System.Math.Ceiling(amount * factor - RoundingSlack);
            if (reduced < 1)
            {
                return 1;
            }
            return reduced > amount ? amount : reduced;
        }

        /// <summary>The chance to save ammo from the summed percentage; zero, negative and NaN save
        /// nothing.</summary>
        public static float AmmoSaveChance(float sum)
        {
            // The result is at most 0.5.
            return Clamp(sum, 0f, MaxAmmoSaveSum) / 100f;
        }

        /// <summary>The ammo-save decision, the chance against one roll.</summary>
        public static bool SavesAmmo(float sum, float roll)
        {
            // Strict less-than, so a chance of 0 never saves, whatever the roll.
            return roll < AmmoSaveChance(sum);
        }

        /// <summary>
        /// The extra whole items a craft yields from the summed yield percentage, times the craft
        /// multiplier.
        /// </summary>
        public static int CraftYieldExtra(int recipeAmount, float sum, int craftMultiplier)
        {
            if (recipeAmount <= 0 || craftMultiplier <= 0)
            {
                return 0;
            }
            float clamped = Clamp(sum, 0f, MaxCraftYieldSum);
            if (clamped <= 0f)
            {
                return 0;
            }
            // The result is floored before the multiplier is applied: 3 at 50% gives 1.5, floored
            // to 1, times the multiplier. The slack lets 10 × 30% come out as 3 even when float
            // error puts it just below.
            return (int)System.Math.Floor(recipeAmount * clamped / 100f + RoundingSlack) * craftMultiplier;
        }

        /// <summary>
        /// The boat's damage factor by the hull armor percentage, clamped to
        /// 0–<see cref="MaxHullArmorPercent"/>.
        /// </summary>
        public static float HullDamageFactor(float hullArmor)
        {
            // The cap of 90 gives a factor of 0.1.
            return 1f - Clamp(hullArmor, 0f, MaxHullArmorPercent) / 100f;
        }

        /// <summary>
        /// The steering factor by the rudder reward: 1 + the summed percentage over a hundred, clamped
        /// to 0–<see cref="MaxRudderSum"/>.
        /// </summary>
        public static float RudderFactor(float rudder)
        {
            return 1f + Clamp(rudder, 0f, MaxRudderSum) / 100f;
        }

        /// <summary>
        /// The squared factor scaling the boat's row force by the row-speed reward.
        /// </summary>
        public static float RowForceFactor(float rowSpeed)
        {
            float f = 1f + Clamp(rowSpeed, 0f, MaxRowSpeedSum) / 100f;
            // Squared: the cap of 100 gives 2² = 4.
            return f * f;
        }

        /// <summary>
        /// The dome radii by the dome reward: the maximum becomes the reward's radius, capped at
        /// <see cref="MaxDomeRadius"/>, and the minimum keeps its vanilla fraction of the maximum. Zero
        /// and negative radii leave the vanilla radii.
        /// </summary>
        public static void DomeRadii(float domeRadius, float vanillaMin, float vanillaMax, out float min, out float max)
        {
            min = vanillaMin;
            max = vanillaMax;
            // A non-positive vanillaMax would be a divisor below. NaN radii also leave the vanilla
            // values.
            if (!(domeRadius > 0f) || !(vanillaMax > 0f))
            {
                return;
            }
            max = Clamp(domeRadius, 0f, MaxDomeRadius);
            // Vanilla 5/20 with a reward radius of 40 gives a minimum of 10, keeping the quarter
            // ratio.
            min = vanillaMin * max / vanillaMax;
        }

        /// <summary>
        /// The grapple range multiplier: 1.0 at zero or no sum, 1.2 at 20%, 3.0 at the cap; negative and
        /// NaN sums change nothing.
        /// </summary>
        public static float GrappleRangeFactor(float sum)
        {
            return 1f + Clamp(sum, 0f, MaxGrappleRangeSum) / 100f;
        }

        /// <summary>Caps the summed skill level points at the bonus system's own ceiling.</summary>
        public static float CapSkillLevelSum(float sum)
        {
            // Only an upper cap; negative sums pass through.
            return sum > MaxSkillLevelSum ? MaxSkillLevelSum : sum;
        }

        /// <summary>
        /// Sums the bonuses of every held reward id. Ids with no catalog entry contribute nothing.
        /// </summary>
        public static RewardBonuses Sum(IEnumerable<string> rewardIds, RewardCatalog catalog)
        {
            RewardBonuses total = new RewardBonuses();
            // Duplicate ids add their bonuses once per occurrence. The total is uncapped; the Cap
            // and Factor methods bound it later.
            foreach (string id in rewardIds)
            {
                if (catalog.TryGet(id, out RewardDefinition def))
                {
                    total.Add(def.Bonuses);
                }
            }
            return total;
        }

        /// <summary>
        /// Collects the distinct effects the held rewards declare into <paramref name="into"/>.
        /// </summary>
        public static void SumEffects(IEnumerable<string> rewardIds, RewardCatalog catalog, List<string> into)
        {
            foreach (string id in rewardIds)
            {
                if (!catalog.TryGet(id, out RewardDefinition def))
                {
                    continue;
                }
                foreach (string effect in def.Effects)
                {
                    // A linear search that keeps first-seen order. Entries already in the list are
                    // neither removed nor duplicated.
                    if (!into.Contains(effect))
                    {
                        into.Add(effect);
                    }
                }
            }
        }
    }
}
