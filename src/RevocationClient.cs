using BepInEx.Logging;
using EventRewards.Core;
using EventRewards.Patches;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EventRewards
{
    /// <summary>
    /// Клиент изъятия наград. Сервер шлёт список id изъятых наград; клиент удаляет такие
    /// предметы из инвентаря и сообщает серверу, что удалено.
    /// Проходы: сразу после получения списка (с повтором раз в секунду, пока нельзя применить)
    /// и затем страховочный каждые 10 секунд, пока список непустой. Каждый проход — только на
    /// безопасных кадрах: не во время телепорта, не у мёртвого игрока, не в обработке смерти
    /// и не при открытом инвентаре.
    /// </summary>
    internal static class RevocationClient
    {
        private const float PassSeconds = 10f;
        private const float RetrySeconds = 1f;
        private static HashSet<string> _ids = new HashSet<string>(StringComparer.Ordinal);
        private static bool _pending;
        private static float _timer;

        public static bool IsRevoked(string rewardId)
        {
            return rewardId != null && _ids.Count > 0 && _ids.Contains(rewardId);
        }

        public static void SetIds(IEnumerable<string> ids)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    // Null and empty ids are dropped, so a list holding only those clears
                    // revocation.
                    if (!string.IsNullOrEmpty(id)) set.Add(id);
                }
            }
            // SetEquals against the old set means resending the same list does not mark the state
            // dirty or log again, but the timer still resets and a pass runs on the next tick.
            bool changed = !set.SetEquals(_ids);
            _ids = set;
            _pending = set.Count > 0;
            _timer = 0f;
            if (changed)
            {
                RewardState.MarkDirty();
                Plugin.Log.LogInfo("Изъятые награды с сервера: " + set.Count);
            }
        }

        public static void Reset()
        {
            _ids = new HashSet<string>(StringComparer.Ordinal);
            _pending = false;
            _timer = 0f;
        }

        public static void Tick(Player player, float dt)
        {
            if (_ids.Count == 0) return;
            _timer -= dt;
            if (_timer > 0f) return;
            // Consumes the timer even when the frame is unsafe: while the list is still pending, a
            // failed check is retried after 1 second; after the first successful pass, the next
            // one comes every 10 seconds.
            _timer = _pending ? RetrySeconds : PassSeconds;
            if (!CanApply(player)) return;
            // Cleared before Apply, so a pass that throws is not retried at the 1-second interval
            // and waits for the next 10-second pass.
            _pending = false;
            try { Apply(player); }
            catch (Exception ex) { Plugin.Log.LogError("Изъятие наград: " + ex); }
        }

        /// <summary>Можно ли сейчас трогать инвентарь: локальный живой игрок, не в телепорте,
        /// не в обработке смерти и без открытого инвентаря.</summary>
        private static bool CanApply(Player player)
        {
            return player != null && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting()
                   && !DeathFatePatch.Holding && DeathFatePatch.InOnDeath == 0 && !InventoryGui.IsVisible();
        }

        private static void Apply(Player player)
        {
            var inv = player.GetInventory();
            if (inv == null) return;
            // Matching runs over a copy of the item list, so removing items does not change the
            // list being iterated.
            var doomed = RevocationMatch.Select(inv.GetAllItems().ToList(), i => RewardTag.GetId(i.m_customData), _ids);
            if (doomed.Count == 0) return;
            var removed = new List<ItemDrop.ItemData>();
            foreach (var item in doomed)
            {
                // The item is unequipped before removal, and its equipped flag is also cleared
                // directly, so it does not leave a stale equipped state behind.
                player.UnequipItem(item, false);
                item.m_equipped = false;
                inv.RemoveItem(item);
                // Only items that are actually gone get reported; an item still in the inventory
                // is logged and picked up again on a later pass.
                if (!inv.ContainsItem(item)) removed.Add(item);
                else Plugin.Log.LogWarning("Изъятие наград: " + item.m_shared.m_name + " не удалён из инвентаря");
            }
            if (removed.Count == 0) return;
            RewardState.MarkDirty();
            var counts = RevocationMatch.Count(removed, i => RewardTag.GetId(i.m_customData), i => i.m_stack);
            Plugin.Log.LogInfo("Изъятие наград: из инвентаря удалено " + RevocationText.Counts(counts));
            RewardNetwork.ReportRevoked(counts);
        }
    }
}
