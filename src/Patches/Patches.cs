/*
 * Harmony patches that apply reward bonuses to the game's stat, skill, adrenaline, food, potion,
 * building, throwing, block and ship code. Most player patches read the shared bonus totals in
 * RewardState.Current, while item and ship patches look up one RewardDefinition per item or ship.
 * Several patches pair a Prefix that saves a snapshot in __state with a Postfix that compares
 * against it, so a bonus lands only on a status effect created by that call. Some static state
 * lives across calls: a per-frame hit list, a nesting scope for build range, the ship speed prefab
 * table and the last published speed. A server-side prefix also drops one routed RPC when its
 * declared sender does not match the connection it arrived on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// The eitr regen bonus is a percent added to the multiplier. For example, EitrRegen 25 adds
    /// 0.25, so a multiplier of 1.0 becomes 1.25.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
    static class EitrRegenPatch
    {
        static void Postfix(Character ___m_character, ref float eitrMultiplier)
        {
            if (!RewardState.IsLocal(___m_character))
                return;
            eitrMultiplier += RewardState.Current.EitrRegen / 100f;
        }
    }

    /// <summary>
    /// The explicit parameter types pick the overload taking a Character and an ItemData.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    static class EitrCostPatch
    {
        static void Postfix(Character character, ref float __result)
        {
            // Only positive costs are scaled, so attacks that cost no eitr stay free.
            if (__result <= 0f || !RewardState.IsLocal(character))
                return;
            float cost = RewardState.Current.EitrCost;
            // A zero bonus skips CostFactor and leaves the vanilla cost exactly as it was.
            if (cost != 0f)
                __result *= BonusCalculator.CostFactor(cost);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackHealth")]
    static class HealthCostPatch
    {
        static void Postfix(Humanoid ___m_character, ref float __result)
        {
            // Results of zero or less are left alone, so attacks that cost no health keep costing
            // none.
            if (__result <= 0f || !RewardState.IsLocal(___m_character))
                return;
            float cost = RewardState.Current.HealthCost;
            if (cost != 0f)
                __result *= BonusCalculator.CostFactor(cost);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifySkillLevel))]
    static class SkillLevelPatch
    {
        static void Postfix(Character ___m_character, Skills.SkillType skill, ref float level)
        {
            // The skill enum is cast to int to look up the bonus by its vanilla value. The summed
            // level bonus goes through CapSkillLevelSum before it is added.
            if (RewardState.IsLocal(___m_character))
                level += BonusCalculator.CapSkillLevelSum(RewardState.Current.GetSkillByVanilla(SkillBonus.Level, (int)skill));
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRaiseSkill))]
    static class SkillGainPatch
    {
        static void Postfix(Character ___m_character, Skills.SkillType skill, ref float multiplier)
        {
            // The gain bonus is a percent added to the raise multiplier. For example, Gain 50 adds
            // 0.5.
            if (RewardState.IsLocal(___m_character))
                multiplier += RewardState.Current.GetSkillByVanilla(SkillBonus.Gain, (int)skill) / 100f;
        }
    }

    /// <summary>
    /// Reads the private m_trinketItem field through a FieldRef that is built once and reused on
    /// every call.
    /// </summary>
    static class RewardTrinket
    {
        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        /// <summary>
        /// The out item is set even when the result is false. The result is true only when a
        /// trinket is equipped and RewardState knows a reward for it.
        /// </summary>
        public static bool TryGet(Player player, out ItemDrop.ItemData item, out RewardDefinition def)
        {
            item = TrinketItem(player);
            def = null;
            return item != null && RewardState.TryGetReward(item, out def);
        }

        public static ItemDrop.ItemData Item(Player player)
        {
            return TrinketItem(player);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAdrenaline))]
    static class AdrenalineGainPatch
    {
        static void Postfix(Character ___m_character, float baseValue, ref float use)
        {
            if (!RewardState.IsLocal(___m_character))
                return;
            // Added adrenaline grows with the base value. For example, a base of 10 and a capped
            // percent of 20 add 2 to use.
            float percent = BonusCalculator.CapAdrenalineSum(RewardState.Current.Adrenaline);
            if (percent != 0f)
                use += baseValue * percent / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
    static class AdrenalineThresholdPatch
    {
        /// <summary>
        /// Only the equipped trinket's own m_maxAdrenaline share is reduced. For example, with a
        /// max of 100 and a threshold factor of 0.8, the result drops by 20.
        /// </summary>
        static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer)
                return;
            if (!RewardTrinket.TryGet(__instance, out ItemDrop.ItemData item, out RewardDefinition def))
                return;
            float threshold = def.Bonuses.AdrenalineThreshold;
            if (threshold == 0f)
                return;
            float max = item.m_shared.m_maxAdrenaline;
            if (max <= 0f)
                return;
            __result -= max * (1f - BonusCalculator.AdrenalineThresholdFactor(threshold));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
    static class FullAdrenalinePatch
    {
        /// <summary>
        /// Carries the Prefix snapshot to the matching Postfix through Harmony's __state.
        /// </summary>
        internal struct State
        {
            public bool Watch;
            public StatusEffect Before;
            public float BeforeTime;
        }

        /// <summary>
        /// Records the full-adrenaline status effect that already exists, if any, and its duration
        /// before AddAdrenaline runs. Postfix uses this to tell a newly triggered effect from one
        /// that was already running.
        /// </summary>
        static void Prefix(Player __instance, out State __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer)
                return;
            StatusEffect se = RewardTrinket.Item(__instance)?.m_shared.m_fullAdrenalineSE;
            if (se == null)
                return;
            SEMan man = __instance.GetSEMan();
            if (man == null)
                return;
            __state.Watch = true;
            __state.Before = man.GetStatusEffect(se.NameHash());
            // A value of -1 marks that no such effect existed before the call.
            __state.BeforeTime = __state.Before != null ? __state.Before.GetDuration() : -1f;
        }

        static void Postfix(Player __instance, State __state)
        {
            if (!__state.Watch)
                return;
            ItemDrop.ItemData item = RewardTrinket.Item(__instance);
            StatusEffect se = item?.m_shared.m_fullAdrenalineSE;
            if (se == null)
                return;
            SEMan man = __instance.GetSEMan();
            if (man == null)
                return;
            StatusEffect active = man.GetStatusEffect(se.NameHash());
            // The effect must exist and GetDuration must read 0. If it is the same instance that
            // already read 0 before the call, it was not started by this call and is skipped.
            if (active == null || active.GetDuration() != 0f)
                return;
            if (active == __state.Before && __state.BeforeTime == 0f)
                return;

            RewardState.TryGetReward(item, out RewardDefinition trinket);
            // TryGetReward's result is ignored. When no definition is found, trinket is null and
            // the factor falls back to 1.
            float factor = trinket != null ? BonusCalculator.AdrenalineDurationFactor(trinket.Bonuses.AdrenalineDuration) : 1f;
            // The TTL is computed from the asset's m_ttl, not the active copy's, so applying it
            // more than once does not compound.
            if (se.m_ttl > 0f)
                active.m_ttl = se.m_ttl * factor;

            if (trinket != null)
                RewardEffects.OnFullAdrenaline(__instance, trinket, active);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    static class AdrenalineOnHitPatch
    {
        /// <summary>
        /// Gives the local player adrenaline when their own player hit lands on a living,
        /// non-player enemy. The cheap field checks run before the enemy and attacker lookups.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (local == null || hit == null || __instance == null || __instance == local)
                return;

            float perc = RewardState.Current.AdrenalineOnHit;
            if (perc <= 0f)
                return;

            if (hit.m_hitType != HitData.HitType.PlayerHit)
                return;
            if (__instance is Player || __instance.IsDead())
                return;
            // The amount uses the target's m_enemyAdrenalineMultiplier, so a target whose amount
            // comes out at zero or less grants nothing.
            float amount = BonusCalculator.AdrenalineOnHitAmount(perc, __instance.m_enemyAdrenalineMultiplier);
            if (amount <= 0f)
                return;

            if (!BaseAI.IsEnemy(local, __instance))
                return;
            if (hit.GetAttacker() != local)
                return;

            // One grant per target per frame. The list is cleared on the first call of a new
            // frame, so several damage calls on the same character in one frame grant once.
            // Different characters hit in the same frame each grant.
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                HitThisFrame.Clear();
            }
            if (HitThisFrame.Contains(__instance))
                return;
            HitThisFrame.Add(__instance);

            local.AddAdrenaline(amount);
        }

        /// <summary>
        /// Static and shared by every call. It holds at most the distinct targets hit in the
        /// current frame.
        /// </summary>
        static readonly List<Character> HitThisFrame = new List<Character>();
        static int _frame = -1;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
    static class HealthRegenPatch
    {
        static void Postfix(Character ___m_character, ref float regenMultiplier)
        {
            if (!RewardState.IsLocal(___m_character))
                return;
            // The regen percent is capped, then added to the multiplier. For example, 30 adds 0.3.
            float percent = BonusCalculator.CapHealthRegenSum(RewardState.Current.HealthRegen);
            if (percent != 0f)
                regenMultiplier += percent / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateFood")]
    static class FoodDrainPatch
    {
        /// <summary>
        /// Runs before UpdateFood's own timer decrement and is skipped on forced updates.
        /// </summary>
        static void Prefix(Player __instance, float dt, bool forceUpdate)
        {
            if (forceUpdate || !RewardState.IsLocal(__instance))
                return;
            float drain = RewardState.Current.FoodDrain;
            if (drain == 0f)
                return;

            // The refund is built from the frame's dt, Game.m_foodRate and the drain factor. Only
            // a positive refund is applied; a non-positive result leaves every food timer
            // unchanged.
            float refund = BonusCalculator.FoodTimeRefund(dt, Game.m_foodRate, BonusCalculator.FoodDrainFactor(drain));
            if (refund <= 0f)
                return;

            // вернуть до списания, иначе счётчик обнуляется и еда пропадает
            List<Player.Food> foods = __instance.GetFoods();
            for (int i = 0; i < foods.Count; i++)
            {
                Player.Food food = foods[i];
                // Entries with no item or no shared data are skipped by the null-conditional
                // chain.
                ItemDrop.ItemData.SharedData shared = food?.m_item?.m_shared;
                if (shared != null)
                    food.m_time = BonusCalculator.RefundFoodTime(food.m_time, shared.m_foodBurnTime, refund);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    static class PotionConsumePatch
    {
        /// <summary>
        /// FieldRef to the private per-tick health amount on SE_Stats, which is scaled together
        /// with m_healthOverTime.
        /// </summary>
        static readonly AccessTools.FieldRef<SE_Stats, float> HealthOverTimeTickHP =
            AccessTools.FieldRefAccess<SE_Stats, float>("m_healthOverTimeTickHP");

        internal struct State
        {
            public bool Watch;
            public StatusEffect Before;
        }

        /// <summary>
        /// Watches only the local player eating an item that has a consume status effect, and only
        /// while at least one potion bonus is nonzero. It saves the existing effect instance so
        /// Postfix can ignore it.
        /// </summary>
        static void Prefix(Player __instance, ItemDrop.ItemData item, out State __state)
        {
            __state = default;
            if (__instance != Player.m_localPlayer)
                return;
            StatusEffect onUse = item?.m_shared?.m_consumeStatusEffect;
            if (onUse == null)
                return;
            RewardBonuses b = RewardState.Current;
            if (b.PotionDuration == 0f && b.PotionCooldown == 0f && b.PotionPower == 0f)
                return;
            SEMan man = __instance.GetSEMan();
            if (man == null)
                return;
            __state.Watch = true;
            __state.Before = man.GetStatusEffect(onUse.NameHash());
        }

        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result, State __state)
        {
            // Nothing changes when ConsumeItem reports failure.
            if (!__state.Watch || !__result)
                return;
            StatusEffect onUse = item?.m_shared?.m_consumeStatusEffect;
            if (onUse == null)
                return;
            SEMan man = __instance.GetSEMan();
            StatusEffect active = man?.GetStatusEffect(onUse.NameHash());
            // Skips the case where the manager returned the asset object itself, so the template's
            // fields are never scaled. It also skips the instance that existed before the call.
            if (active == null || ReferenceEquals(active, onUse) || ReferenceEquals(active, __state.Before))
                return;
            if (active.GetDuration() != 0f)
                return;

            Apply(__instance, active, onUse, RewardState.Current);
        }

        /// <summary>
        /// Cooldown-style effects, meaning those with a cooldown icon and a category, get their TTL
        /// from PotionCooldownTtl using the asset TTL and the longest active over-time span. Other
        /// effects get their duration scaled instead. Power scaling then applies only to SE_Stats.
        /// </summary>
        static void Apply(Player player, StatusEffect se, StatusEffect asset, RewardBonuses b)
        {
            SE_Stats stats = se as SE_Stats;

            if (se.m_cooldownIcon && !string.IsNullOrEmpty(se.m_category))
            {
                if (b.PotionCooldown != 0f && asset.m_ttl > 0f)
                    se.m_ttl = BonusCalculator.PotionCooldownTtl(asset.m_ttl, b.PotionCooldown, ActiveSeconds(stats));
            }
            else if (!se.m_cooldownIcon && b.PotionDuration != 0f && asset.m_ttl > 0f)
            {
                se.m_ttl = asset.m_ttl * BonusCalculator.PotionDurationFactor(b.PotionDuration);
            }

            // A factor of exactly 1 means no power change. Effects that are not SE_Stats only ever
            // get the timing changes.
            float mult = BonusCalculator.PotionPowerFactor(b.PotionPower);
            if (stats == null || mult == 1f)
                return;

            stats.m_healthOverTime *= mult;
            ref float tick = ref HealthOverTimeTickHP(stats);
            tick *= mult;
            stats.m_staminaOverTime *= mult;
            stats.m_eitrOverTime *= mult;
            // Regen multipliers go through PotionRegenMultiplier instead of a plain multiply.
            stats.m_healthRegenMultiplier = BonusCalculator.PotionRegenMultiplier(stats.m_healthRegenMultiplier, mult);
            stats.m_staminaRegenMultiplier = BonusCalculator.PotionRegenMultiplier(stats.m_staminaRegenMultiplier, mult);
            stats.m_eitrRegenMultiplier = BonusCalculator.PotionRegenMultiplier(stats.m_eitrRegenMultiplier, mult);

            // Only the difference is added on top of the base amount, then the field is scaled to
            // match. For example, an up-front of 50 with a factor of 1.2 heals an extra 10, and
            // the field becomes 60.
            if (stats.m_healthUpFront > 0f)
            {
                player.Heal(stats.m_healthUpFront * (mult - 1f), true);
                stats.m_healthUpFront *= mult;
            }
            if (stats.m_staminaUpFront > 0f)
            {
                player.AddStamina(stats.m_staminaUpFront * (mult - 1f));
                stats.m_staminaUpFront *= mult;
            }
            if (stats.m_eitrUpFront > 0f)
            {
                player.AddEitr(stats.m_eitrUpFront * (mult - 1f));
                stats.m_eitrUpFront *= mult;
            }
        }

        /// <summary>
        /// Returns the longest duration among over-time channels that are active: health needs a
        /// positive amount, while stamina and eitr need a nonzero one. For example, health at 10 s
        /// plus stamina with amount 0 at 20 s gives 10. It returns 0 when there are no stats.
        /// </summary>
        static float ActiveSeconds(SE_Stats stats)
        {
            if (stats == null)
                return 0f;
            float active = 0f;
            if (stats.m_healthOverTime > 0f && stats.m_healthOverTimeDuration > active)
                active = stats.m_healthOverTimeDuration;
            if (stats.m_staminaOverTime != 0f && stats.m_staminaOverTimeDuration > active)
                active = stats.m_staminaOverTimeDuration;
            if (stats.m_eitrOverTime != 0f && stats.m_eitrOverTimeDuration > active)
                active = stats.m_eitrOverTimeDuration;
            return active;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHomeItemStaminaUsage))]
    static class BuildStaminaPatch
    {
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            if (!RewardState.IsLocal(___m_character))
                return;
            float percent = RewardState.Current.BuildStamina;
            // Build stamina is scaled by a factor rather than added, so it changes the cost in
            // proportion.
            if (percent != 0f)
                staminaUse *= BonusCalculator.BuildStaminaFactor(percent);
        }
    }

    /// <summary>
    /// The target methods come from TargetMethods instead of the attribute, so one Prefix and
    /// Finalizer cover every method named in Readers.
    /// </summary>
    [HarmonyPatch]
    static class BuildRangePatch
    {
        /// <summary>
        /// Shared nesting tracker. Enter raises m_maxPlaceDistance and Exit restores it, so every
        /// Enter needs exactly one Exit.
        /// </summary>
        static readonly ScopedAddition Scope = new ScopedAddition();

        static readonly string[] Readers =
        {
            "PieceRayTest",
            "UpdateWearNTearHover",
            "RemovePiece",
            "CopyPiece"
        };

        static IEnumerable<MethodBase> TargetMethods()
        {
            for (int i = 0; i < Readers.Length; i++)
            {
                // A method that cannot be found is logged and skipped, and the rest are still
                // patched.
                MethodInfo method = AccessTools.Method(typeof(Player), Readers[i]);
                if (method != null)
                    yield return method;
                else
                    Plugin.Log.LogWarning("buildRange: метод Player." + Readers[i] + " не найден, дальность для него не меняется.");
            }
        }

        /// <summary>
        /// Runs first so the widened distance is in place before other prefixes on these methods
        /// read it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Player __instance, out bool __state)
        {
            __state = RewardState.IsLocal(__instance);
            if (!__state)
                return;
            // Only the outermost patched call adds the bonus, so one of these methods calling
            // another does not stack it. Enter still runs with 0 when nested, which keeps Enter
            // and Exit paired.
            float bonus = Scope.Depth == 0 ? BonusCalculator.CapBuildRangeSum(RewardState.Current.BuildRange) : 0f;
            __instance.m_maxPlaceDistance = Scope.Enter(__instance.m_maxPlaceDistance, bonus);
        }

        /// <summary>
        /// A Finalizer runs even when the original throws, so the distance is always restored.
        /// __state makes Exit happen only where Enter did.
        /// </summary>
        static void Finalizer(Player __instance, bool __state)
        {
            if (__state)
                __instance.m_maxPlaceDistance = Scope.Exit(__instance.m_maxPlaceDistance);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    static class ReturnToHandSetupPatch
    {
        static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Acts only when the projectile will spawn the same item object that was thrown, the
            // owner passes IsLocal, and the item's reward has ReturnToHand.
            if (item == null || __instance.m_spawnItem != item || !RewardState.IsLocal(owner))
                return;
            if (!RewardState.TryGetReward(item, out RewardDefinition def) || !def.ReturnToHand)
                return;

            // Clearing m_spawnItem hands the item to ReturningThrow instead of the projectile's
            // own spawn.
            __instance.m_spawnItem = null;
            __instance.gameObject.AddComponent<ReturningThrow>().Init((Player)owner, item);
        }
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    static class ReturnToHandHitPatch
    {
        static void Postfix(Projectile __instance, bool ___m_didHit, ZNetView ___m_nview)
        {
            // Projectiles that did not hit are left alone; OnDestroy in ReturningThrow covers
            // them.
            if (!___m_didHit)
                return;
            ReturningThrow pending = __instance.GetComponent<ReturningThrow>();
            if (pending == null || !pending.Return())
                return;
            // Only the owner of a valid net view destroys the projectile, and only after Return
            // reported the first delivery.
            if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner() && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(__instance.gameObject);
        }
    }

    /// <summary>
    /// Attached at Setup. It delivers the thrown item once, on hit through Return or on destruction
    /// through OnDestroy, and _done blocks a second delivery.
    /// </summary>
    sealed class ReturningThrow : MonoBehaviour
    {
        Player _owner;
        ItemDrop.ItemData _item;
        bool _done;

        const float EquipRetrySeconds = 3f;

        internal void Init(Player owner, ItemDrop.ItemData item)
        {
            _owner = owner;
            _item = item;
        }

        internal bool Return()
        {
            if (_done)
                return false;
            _done = true;
            Give(_owner, _item, transform.position, transform.rotation);
            return true;
        }

        void OnDestroy()
        {
            // Fallback for a projectile that is destroyed without a hit. It does nothing when
            // ZNetScene.instance is null or the owner is not the local player.
            if (_done || ZNetScene.instance == null || _owner == null || _owner != Player.m_localPlayer)
                return;
            Return();
        }

        static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        /// <summary>
        /// If the owner is gone, not local or dead, the item is dropped where the projectile was.
        /// If the inventory already holds the item, nothing is done, so the item is never given
        /// twice. Otherwise the item goes back to its old grid cell when that cell is free, or to
        /// any slot, and it is dropped at the owner's feet when the inventory is full.
        /// </summary>
        static void Give(Player owner, ItemDrop.ItemData item, Vector3 position, Quaternion rotation)
        {
            if (item == null)
                return;
            if (owner == null || owner != Player.m_localPlayer || owner.IsDead())
            {
                // вернувшееся оружие не теряется — лежит на месте, как ванильный спавн
                if (ZNetScene.instance != null)
                    ItemDrop.DropItem(item, 1, position, rotation);
                return;
            }
            Inventory inv = owner.GetInventory();
            if (inv.ContainsItem(item))
                return;
            // возврат пробует свою клетку
            Vector2i grid = item.m_gridPos;
            bool added = inv.GetItemAt(grid.x, grid.y) == null ? inv.AddItem(item, grid) : inv.AddItem(item);
            if (!added)
            {
                ItemDrop.DropItem(item, 1, owner.transform.position + Vector3.up, Quaternion.identity);
                owner.Message(MessageHud.MessageType.TopLeft, "Нет места — оружие упало у ног");
                return;
            }
            owner.m_pickupEffects.Create(owner.transform.position, Quaternion.identity);
            // Equips the item only when the right hand is empty. A failed equip is retried by the
            // coroutine.
            if (RightItem(owner) == null && !owner.EquipItem(item))
                owner.StartCoroutine(EquipWhenFree(owner, item));
        }

        /// <summary>
        /// Tries once per frame for up to EquipRetrySeconds. It stops early when the owner is gone
        /// or dead, the right hand is already filled, or the item has left the inventory.
        /// </summary>
        static IEnumerator EquipWhenFree(Player owner, ItemDrop.ItemData item)
        {
            float until = Time.time + EquipRetrySeconds;
            while (Time.time < until)
            {
                yield return null;
                if (owner == null || owner.IsDead() || RightItem(owner) != null || !owner.GetInventory().ContainsItem(item))
                    yield break;
                if (owner.EquipItem(item))
                    yield break;
            }
        }
    }

    [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
    static class RoutedRpcSenderGuard
    {
        /// <summary>
        /// Zero turns the guard off. Any other value is the one routed method hash that gets
        /// checked.
        /// </summary>
        internal static int GuardedMethodHash;
        /// <summary>
        /// Warnings are passed through TryAcquire keyed by the sender's uid, so repeated forged
        /// packets do not flood the log.
        /// </summary>
        static readonly RateLimiter Warnings = new RateLimiter(1, 30.0);

        [HarmonyPriority(Priority.First)]
        static bool Prefix(ZRpc rpc, ZPackage pkg)
        {
            if (GuardedMethodHash == 0 || pkg == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return true;

            long declared;
            int method;
            // The read position is restored in finally, so the vanilla handler still reads the
            // packet from where it started. A packet that cannot be parsed is passed through
            // untouched.
            int mark = pkg.GetPos();
            try
            {
                pkg.ReadLong();
                // The second long read from the header is taken as the declared sender, and the
                // int after the ZDOID is taken as the method hash.
                declared = pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadZDOID();
                method = pkg.ReadInt();
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                pkg.SetPos(mark);
            }
            if (method != GuardedMethodHash)
                return true;

            // The sending peer is found by matching its ZRpc. An unknown connection gives an
            // actual uid of 0 and passes false to IsForged.
            ZNetPeer peer = null;
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                if (p != null && p.m_rpc == rpc)
                {
                    peer = p;
                    break;
                }
            }
            long actual = peer != null ? peer.m_uid : 0L;
            if (!SenderCheck.IsForged(declared, actual, peer != null))
                return true;

            if (Warnings.TryAcquire(actual, Time.realtimeSinceStartup))
                Plugin.Log.LogWarning("Отброшен пакет Event Rewards с подменённым отправителем: заявлен " + declared +
                                      ", пришёл от " + actual + " (" + ((peer != null ? peer.m_playerName : null) ?? "неизвестное подключение") + ")");
            // Returning false skips the vanilla handler, so the packet is dropped.
            return false;
        }
    }

    static class BlockPowerScale
    {
        /// <summary>
        /// An item with no reward keeps its value. Otherwise the value is scaled by the percent, so
        /// 30 turns 100 into 130.
        /// </summary>
        public static float Apply(ItemDrop.ItemData item, float value)
        {
            if (!RewardState.TryGetReward(item, out RewardDefinition def))
                return value;
            float percent = def.Bonuses.BlockPower;
            return percent == 0f ? value : value * (1f + percent / 100f);
        }
    }

    /// <summary>
    /// Base block power and deflection force share the same scale, so both grow together.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), new[] { typeof(int) })]
    static class BaseBlockPowerPatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            __result = BlockPowerScale.Apply(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce), new[] { typeof(int) })]
    static class DeflectionForcePatch
    {
        static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            __result = BlockPowerScale.Apply(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    static class ShipHullDamagePatch
    {
        /// <summary>
        /// Indestructible ships skip the damage RPC entirely. Fireproof ships drop AshlandsOcean
        /// hits and lose the fire part of other hits. Hull armor then scales what remains when its
        /// factor is below 1.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (hit == null)
                return true;
            Ship ship = __instance.GetComponent<Ship>();
            if (ship == null || !ShipRewards.TryGet(ship, out RewardDefinition def))
                return true;

            if (def.Indestructible)
                return false;

            if (def.Bonuses.Fireproof)
            {
                if (hit.m_hitType == HitData.HitType.AshlandsOcean)
                    return false;
                hit.m_damage.m_fire = 0f;
            }

            // A factor of 1 or more leaves the hit unchanged.
            float factor = BonusCalculator.HullDamageFactor(def.Bonuses.HullArmor);
            if (factor < 1f)
                hit.m_damage.Modify(factor);
            return true;
        }
    }

    [HarmonyPatch(typeof(Ship), "TakeAshlandsDamage")]
    static class ShipAshlandsPatch
    {
        /// <summary>
        /// For fireproof ships the vanilla ash damage is skipped, and the damage effect object is
        /// switched off if it is showing.
        /// </summary>
        static bool Prefix(Ship __instance)
        {
            if (!ShipRewards.TryGet(__instance, out RewardDefinition def) || !def.Bonuses.Fireproof)
                return true;
            if (__instance.m_ashdamageEffects != null && __instance.m_ashdamageEffects.activeSelf)
                __instance.m_ashdamageEffects.SetActive(false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Ship), nameof(Ship.IsWindControllActive))]
    static class ShipFairWindPatch
    {
        static void Postfix(Ship __instance, ref bool __result)
        {
            // FairWind only turns wind control on. It never turns a true result off.
            if (__result || !ShipRewards.TryGet(__instance, out RewardDefinition def) || !def.Bonuses.FairWind)
                return;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    static class ShipHoverPatch
    {
        static void Postfix(ShipControlls __instance, ref string __result)
        {
            // Adds the reward's ship block to the helm hover text.
            if (__instance.m_ship != null && ShipRewards.TryGet(__instance.m_ship, out RewardDefinition def))
                __result += TooltipFormatter.ShipBlock(def);
        }
    }

    /// <summary>
    /// Ship speed comes from two sources: a per-prefab table parsed from config text, and values
    /// that players publish on their own ZDO. Best returns the highest capped player value.
    /// </summary>
    static class ShipSpeed
    {
        /// <summary>
        /// GetStableHashCode gives the same ZDO key on every client.
        /// </summary>
        public static readonly int ZdoKey = "elralix.EventRewards.shipSpeed".GetStableHashCode();
        static readonly AccessTools.FieldRef<Character, ZNetView> NView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        static readonly Dictionary<int, float> PrefabPercent = new Dictionary<int, float>();

        /// <summary>
        /// Shares are keyed by the stable hash of the prefab name so they can match
        /// zdo.GetPrefab(). Lines the parser ignored are logged as warnings.
        /// </summary>
        public static void RebuildPrefabTable(string text)
        {
            List<string> ignored = new List<string>();
            Dictionary<string, float> shares = ShipSpeedTable.Parse(text, ignored);
            PrefabPercent.Clear();
            foreach (KeyValuePair<string, float> kv in shares)
                PrefabPercent[kv.Key.GetStableHashCode()] = kv.Value;
            for (int i = 0; i < ignored.Count; i++)
                Plugin.Log?.LogWarning(ignored[i]);
            Plugin.Log?.LogInfo("Скорость кораблей для всех: " + ShipSpeedTable.Describe(shares));
        }

        /// <summary>
        /// No ZDO, an empty table or an unknown prefab all give 0.
        /// </summary>
        public static float PrefabBonus(ZDO zdo)
        {
            if (zdo == null || PrefabPercent.Count == 0)
                return 0f;
            return PrefabPercent.TryGetValue(zdo.GetPrefab(), out float share) ? share : 0f;
        }

        static Player _publishedFor;
        static float _published;

        /// <summary>
        /// The cache resets when a different player is passed, so the new player's ZDO gets
        /// written. Only the owner of a valid view writes, and only when the capped value differs
        /// from the last one written.
        /// </summary>
        public static void Publish(Player player)
        {
            if (player != _publishedFor)
            {
                _publishedFor = player;
                _published = 0f;
            }
            ZNetView view = NView(player);
            if (view == null || !view.IsValid() || !view.IsOwner())
                return;
            float value = BonusCalculator.CapShipSpeed(RewardState.Current.ShipSpeed);
            if (value == _published)
                return;
            view.GetZDO().Set(ZdoKey, value);
            _published = value;
        }

        /// <summary>
        /// The local player's value comes from live state, while other players' values come from
        /// their published ZDO float, which defaults to 0. Remote values are capped again. The
        /// result is the maximum and never drops below 0; for example, 10 and 25 give 25.
        /// </summary>
        public static float Best(List<Player> players)
        {
            float best = 0f;
            Player local = Player.m_localPlayer;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null)
                    continue;
                float value;
                if (player == local)
                {
                    value = BonusCalculator.CapShipSpeed(RewardState.Current.ShipSpeed);
                }
                else
                {
                    ZNetView view = NView(player);
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    value = zdo != null ? BonusCalculator.CapShipSpeed(zdo.GetFloat(ZdoKey, 0f)) : 0f;
                }
                if (value > best)
                    best = value;
            }
            return best;
        }
    }
}
