using System;
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;

namespace EventRewards
{
    /// <summary>
    /// Keeps reward status effects on the local player in step with the equipped rewards. Owned and
    /// AdrenalineOwned hold name hashes, and a hash sits in at most one of them: an adrenaline
    /// effect moves into Owned when rewards start needing it.
    /// </summary>
    internal static class RewardEffects
    {
        /// Страховочный период между сверками: раз в N секунд вдобавок к
        /// явным изменениям ловит все причины сброса ttl, о которых мод не знает.
        private const float SafetyInterval = 1f;

        /// Длительность для Restore: взять ttl ассета.
        private const float AssetTtl = -1f;

        /// <summary>
        /// Reads the private set of effects the game grants from equipment, so the mod can let go
        /// of any effect the game already holds there.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, HashSet<StatusEffect>> EquipmentEffects =
            AccessTools.FieldRefAccess<Humanoid, HashSet<StatusEffect>>("m_equipmentStatusEffects");

        /// Эффекты на игроке, которые мод держит бессрочными.
        private static readonly List<int> Owned = new List<int>();

        /// Эффекты, наложенные при полной шкале адреналина: их время ограничено.
        private static readonly List<int> AdrenalineOwned = new List<int>();

        /// Исходная длительность эффектов, сделанных бессрочными: возвращается при отдаче.
        private static readonly Dictionary<int, float> Borrowed = new Dictionary<int, float>();

        /// <summary>
        /// Starts true so the first Tick after load syncs at once.
        /// </summary>
        private static bool _dirty = true;
        private static float _timer;

        private static readonly Dictionary<int, StatusEffect> Assets = new Dictionary<int, StatusEffect>();

        /// Ассеты привязаны к конкретной ObjectDB: тот же хеш в новой — другой объект.
        private static ObjectDB _assetsDb;

        public static void MarkDirty()
        {
            _dirty = true;
        }

        public static void ClearAssetCache()
        {
            Assets.Clear();
            _assetsDb = null;
        }

        private static StatusEffect Asset(ObjectDB db, int hash)
        {
            // A new ObjectDB instance drops the whole cache, because a hash can point to a
            // different object in the new database.
            if (!ReferenceEquals(db, _assetsDb))
            {
                Assets.Clear();
                _assetsDb = db;
            }

            if (Assets.TryGetValue(hash, out var cached))
            {
                // Unity перегружает == для UnityEngine.Object: уничтоженный ассет
                // равен null, и его нельзя отдавать дальше.
                if (ReferenceEquals(cached, null) || cached) return cached;
                Assets.Remove(hash);
            }

            cached = db.GetStatusEffect(hash);
            // Промах тоже кэшируется (null): часть эффектов ассетов не имеет — и
            // иначе GetStatusEffect сканировал бы весь список ObjectDB каждую сверку.
            Assets[hash] = cached;
            return cached;
        }

        public static void Tick(Player player, float dt)
        {
            _timer += dt;
            // Syncs on a change mark or once the safety interval has run out; otherwise the time
            // just adds up.
            if (!_dirty && _timer < SafetyInterval) return;
            Sync(player);
        }

        public static void Sync(Player player)
        {
            // The flag and the timer are reset before any early return, so a null player or SEMan
            // does not cause a sync on every frame.
            _dirty = false;
            _timer = 0f;
            // Runs before the null check: a null player also clears the lists, so hashes from the
            // previous character are never carried over.
            EnsurePlayer(player);
            if (player == null) return;

            var seMan = player.GetSEMan();
            if (seMan == null) return;

            bool dead = player.IsDead();
            var want = RewardState.CurrentEffectHashes;
            var vanilla = EquipmentEffects(player);
            var db = ObjectDB.instance;

            // --- Эффекты, наложенные при полной шкале адреналина ---

            for (int i = AdrenalineOwned.Count - 1; i >= 0; i--)
            {
                int hash = AdrenalineOwned[i];
                var se = seMan.GetStatusEffect(hash);
                if (se == null)
                {
                    AdrenalineOwned.RemoveAt(i);
                    continue;
                }
                if (dead)
                {
                    // Removed without the second argument set, unlike the Owned loop below, which
                    // removes with true.
                    seMan.RemoveStatusEffect(hash, false);
                    AdrenalineOwned.RemoveAt(i);
                    continue;
                }

                // В снаряжении — эффектом владеет игра: возвращаем длительность ассета.
                if (VanillaClaims(vanilla, hash))
                {
                    Restore(se, db != null ? Asset(db, hash) : null, AssetTtl);
                    AdrenalineOwned.RemoveAt(i);
                    continue;
                }

                // Нужен наградам: эффект становится бессрочным и переходит в Owned.
                if (want.Contains(hash))
                {
                    // Keeps the remaining ttl only when it is positive, so handing the effect back
                    // restores the time that was left. A ttl of zero leaves no entry, and the
                    // asset duration is used instead.
                    if (se.m_ttl > 0f) Borrowed[hash] = se.m_ttl;
                    MakePermanent(se);
                    AdrenalineOwned.RemoveAt(i);
                    if (!Owned.Contains(hash)) Owned.Add(hash);
                }
            }

            // --- Эффекты, которые держит мод ---

            for (int i = Owned.Count - 1; i >= 0; i--)
            {
                int hash = Owned[i];
                var se = seMan.GetStatusEffect(hash);
                if (se == null)
                {
                    Drop(i, hash);
                    continue;
                }

                // The equipment check comes before the death check: an effect the game has taken
                // over is handed back to the game rather than removed.
                if (VanillaClaims(vanilla, hash))
                {
                    // Эффект теперь в снаряжении: возвращаем длительность и отдаём игре.
                    var asset = db != null ? Asset(db, hash) : null;
                    Restore(se, asset, TtlToRestore(hash, asset));
                    Drop(i, hash);
                    continue;
                }

                if (dead)
                {
                    seMan.RemoveStatusEffect(hash, true);
                    Drop(i, hash);
                    continue;
                }

                // Ещё нужен — эффект остаётся как есть.
                if (want.Contains(hash)) continue;

                var a = db != null ? Asset(db, hash) : null;
                // The ttl is worked out before HandOverOnRemove is called, so the same value
                // decides the outcome and is also the one restored.
                float ttl = TtlToRestore(hash, a);
                // Больше не нужен: возвращаем длительность или снимаем эффект.
                if (RewardEffectRules.HandOverOnRemove(Borrowed.ContainsKey(hash), se.GetDuration(), ttl)) Restore(se, a, ttl);
                else seMan.RemoveStatusEffect(hash, true);
                Drop(i, hash);
            }

            // On death only the clean-up runs, and nothing is added.
            if (dead) return;

            // --- Недостающие эффекты добавляются ---

            if (db == null) return;
            for (int i = 0; i < want.Count; i++)
            {
                int hash = want[i];
                // Owned already holds every effect the earlier loops kept, so those hashes are
                // skipped here.
                if (Owned.Contains(hash)) continue;

                // Уже есть с длительностью и не наш, не из адреналина и не из снаряжения:
                // делаем бессрочным, запоминая ttl.
                var se = seMan.GetStatusEffect(hash);
                if (se != null)
                {
                    // Effects that are already permanent (ttl 0), adrenaline effects and equipment
                    // effects are left alone. Only a timed effect from some other source is
                    // borrowed, and its ttl is saved so it can be returned later.
                    if (se.m_ttl > 0f
                        && !AdrenalineOwned.Contains(hash)
                        && !VanillaClaims(vanilla, hash))
                    {
                        Borrowed[hash] = se.m_ttl;
                        MakePermanent(se);
                        Owned.Add(hash);
                    }
                    continue;
                }

                // An asset that is missing is cached as null and skipped, so the lookup never
                // throws.
                var a = Asset(db, hash);
                if (a == null) continue;
                var added = seMan.AddStatusEffect(a);
                if (added == null) continue;
                MakePermanent(added);
                Owned.Add(hash);
            }
        }

        /// Эффект перезапущен извне: при отдаче вернётся длительность ассета, а не взятая.
        public static void OnExternalRestart(int hash)
        {
            // -1 is the marker TtlToRestore checks for. The borrowed ttl is then ignored and the
            // asset ttl is returned.
            if (Owned.Contains(hash)) Borrowed[hash] = AssetTtl;
        }

        private static void MakePermanent(StatusEffect se)
        {
            // A ttl of zero makes the effect last indefinitely. The repeat interval is cleared as
            // well, and Restore puts it back from the asset.
            se.m_ttl = 0f;
            se.m_repeatInterval = 0f;
        }

        /// <summary>
        /// Возвращает эффекту длительность: ttl, а при AssetTtl — длительность ассета.
        /// </summary>
        private static void Restore(StatusEffect se, StatusEffect asset, float ttl)
        {
            // With no asset, AssetTtl gives 0, which leaves the effect permanent.
            se.m_ttl = ttl == AssetTtl ? (asset != null ? asset.m_ttl : 0f) : ttl;
            se.m_repeatInterval = asset != null ? asset.m_repeatInterval : 0f;
        }

        private static float TtlToRestore(int hash, StatusEffect asset)
        {
            // For example, Borrowed 12 gives back 12; Borrowed -1 or no entry gives back the asset
            // ttl; and with no asset the result is 0.
            if (Borrowed.TryGetValue(hash, out float borrowed) && borrowed != AssetTtl) return borrowed;
            return asset != null ? asset.m_ttl : 0f;
        }

        private static void Drop(int index, int hash)
        {
            // Owned and Borrowed are always cleared together, so no stale borrowed ttl can outlive
            // its entry in Owned.
            Owned.RemoveAt(index);
            Borrowed.Remove(hash);
        }

        private static void EnsurePlayer(Player player)
        {
            if (ReferenceEquals(_player, player)) return;
            // Список эффектов привязан к живому объекту игрока: другой объект —
            // списки начинаются заново.
            Owned.Clear();
            AdrenalineOwned.Clear();
            Borrowed.Clear();
            _player = player;
        }

        private static Player _player;

        /// <summary>
        /// Дополнительные эффекты полной шкалы адреналина: накладываются заново, когда
        /// шкала заполняется. Длительность их ограничена; без длительности — с предупреждением.
        /// </summary>
        public static void OnFullAdrenaline(Player player, RewardDefinition def, StatusEffect trinketEffect)
        {
            // EnsurePlayer runs only after these checks. An early return therefore leaves the
            // lists of another player in place until the next Sync.
            if (player == null || def == null || def.AdrenalineEffects.Count == 0 || player.IsDead()) return;
            EnsurePlayer(player);

            var seMan = player.GetSEMan();
            var db = ObjectDB.instance;
            if (seMan == null || db == null) return;

            float ttl = BonusCalculator.AdrenalineEffectTtl(def.AdrenalineEffectDuration,
                trinketEffect != null ? trinketEffect.m_ttl : 0f);
            // A ttl of 0 would make the effect permanent, so the effects are not added at all. The
            // warning is logged only once per session, not once per reward.
            if (ttl <= 0f)
            {
                if (!_warnedNoTtl)
                {
                    _warnedNoTtl = true;
                    Plugin.Log.LogWarning(
                        $"Награда '{def.Id}': у эффекта полной шкалы нет длительности, а adrenalineEffectDuration не задан — дополнительные эффекты не добавлены");
                }

                return;
            }

            for (int i = 0; i < def.AdrenalineEffects.Count; i++)
            {
                int hash = def.AdrenalineEffects[i].GetStableHashCode();
                var existing = seMan.GetStatusEffect(hash);
                if (existing != null)
                {
                    // Свой прежний эффект продлевается; чужой не трогаем.
                    if (AdrenalineOwned.Contains(hash))
                    {
                        // Fill-ups that come again set the duration again, and ResetTime restarts
                        // the countdown; the time is not added on.
                        existing.m_ttl = ttl;
                        existing.ResetTime();
                    }

                    continue;
                }

                var asset = Asset(db, hash);
                if (asset == null) continue;
                var added = seMan.AddStatusEffect(asset);
                if (added == null) continue;
                // The ttl is set after AddStatusEffect, so it overrides the ttl the copy took from
                // the asset.
                added.m_ttl = ttl;
                AdrenalineOwned.Add(hash);
            }
        }

        private static bool _warnedNoTtl;

        public static void Reset()
        {
            ClearAssetCache();
            Owned.Clear();
            AdrenalineOwned.Clear();
            Borrowed.Clear();
            _player = null;
            _dirty = true;
        }

        /// Игра уже держит этот эффект в снаряжении.
        private static bool VanillaClaims(HashSet<StatusEffect> vanilla, int hash)
        {
            // A player with no equipment set claims nothing.
            if (vanilla == null) return false;
            foreach (var se in vanilla)
                if (se != null && se.NameHash() == hash) return true;
            return false;
        }
    }
}
