namespace EventRewards.Core
{
    /// <summary>
    /// Метка события на трофее: в customData предмета хранится id охоты, для которой он добыт.
    /// </summary>
    public static class HuntTag
    {
        public const string Key = "elralix.EventHunt.id";

        public static bool Has(System.Collections.Generic.IDictionary<string, string> customData, string eventId)
        {
            string v;
            // The match is exact and ordinal; a missing key, an empty event id or a tag from
            // another hunt all return false.
            return customData != null && !string.IsNullOrEmpty(eventId)
                && customData.TryGetValue(Key, out v) && v == eventId;
        }
    }

    /// <summary>
    /// Предмет инвентаря в виде данных — чистое ядро не знает Unity-ItemData.
    /// </summary>
    public readonly struct HuntItem
    {
        public readonly int PrefabHash;
        public readonly int Quality;
        public readonly int WorldLevel;
        public readonly int Stack;
        public readonly System.Collections.Generic.IDictionary<string, string> CustomData;

        public HuntItem(int prefabHash, int quality, int worldLevel, int stack,
            System.Collections.Generic.IDictionary<string, string> customData)
        {
            PrefabHash = prefabHash;
            Quality = quality;
            WorldLevel = worldLevel;
            Stack = stack;
            CustomData = customData;
        }
    }

    /// <summary>
    /// Подсчёт трофеев охоты в инвентаре. Матчинг — prefab+quality+worldLevel+метка события;
    /// имя предмета не участвует.
    /// </summary>
    public static class HuntCounter
    {
        public static bool Matches(int prefabHash, int quality, int worldLevel,
            System.Collections.Generic.IDictionary<string, string> customData,
            int trophyHash, int trophyQuality, int trophyWorldLevel, string eventId)
        {
            // The item name takes no part, so a renamed trophy still counts, but the same prefab
            // of another quality, world level or hunt does not.
            return prefabHash == trophyHash
                && quality == trophyQuality
                && worldLevel == trophyWorldLevel
                && HuntTag.Has(customData, eventId);
        }

        public static int Count(System.Collections.Generic.IEnumerable<HuntItem> items,
            int trophyHash, int trophyQuality, int trophyWorldLevel, string eventId)
        {
            if (items == null) return 0;
            int total = 0;
            foreach (var it in items)
                if (it.Stack > 0 && Matches(it.PrefabHash, it.Quality, it.WorldLevel, it.CustomData,
                    trophyHash, trophyQuality, trophyWorldLevel, eventId))
                    total += it.Stack;
            return total;
        }
    }

    /// <summary>
    /// Подстановка {count}/{goal} в сообщения этапов; неизвестные плейсхолдеры остаются как есть.
    /// </summary>
    public static class HuntText
    {
        public static string Format(string template, int count, int goal)
        {
            // The replacement is literal, so "{Count}" or "{count }" stay as they are; a null
            // template gives an empty string.
            return (template ?? "").Replace("{count}", count.ToString()).Replace("{goal}", goal.ToString());
        }
    }

    /// <summary>
    /// Результат постановки победы в очередь доставки: новые записи очереди,
    /// получатели с конфликтом в составе и признаки изменений состояния/состава.
    /// </summary>
    public sealed class HuntEnqueueResult
    {
        /// <summary>Состояние охоты или очередь изменились — нужно сохранить.</summary>
        public bool StateChanged;
        /// <summary>Состав игроков изменился — нужно сохранить.</summary>
        public bool RosterChanged;
        /// <summary>Только что поставленные в очередь награды.</summary>
        public readonly System.Collections.Generic.List<DeliveryEntry> Added
            = new System.Collections.Generic.List<DeliveryEntry>();
        /// <summary>
        /// Получатели, чья запись в составе конфликтует по Host — им награда не поставлена.
        /// </summary>
        public readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>> Conflicts
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>>();
    }

    /// <summary>
    /// Победа охоты: каждый участник с трофеями получает одну награду — в порядке
    /// убывания числа трофеев. Идемпотентно: причина доставки вида «hunt:&lt;id&gt;»,
    /// уже поставленные получатели повторно не добавляются.
    /// </summary>
    public static class HuntDelivery
    {
        /// <summary>Получатели — по убыванию трофеев (ничья — по id), нули опущены.</summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>> Recipients(
            HuntState state)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, HuntPlayer>>();
            // Entries with a null value or zero trophies are dropped before sorting, so the
            // comparer never sees a null Value.
            foreach (var kv in state.Players)
                if (kv.Value != null && kv.Value.Count >= 1)
                    list.Add(kv);
            // Ties on count are broken by the ascending player id, so the order is the same on
            // every call; e.g. counts 5/id 9, 5/id 3, 7/id 4 give 4, 3, 9.
            list.Sort((a, b) =>
            {
                if (a.Value.Count != b.Value.Count)
                    return b.Value.Count.CompareTo(a.Value.Count);
                return a.Key.CompareTo(b.Key);
            });
            return list;
        }

        /// <summary>
        /// Участники с трофеями, которых нет среди игроков состояния охоты (по имени):
        /// им награду выдают вручную. Неизвестные участники пропускаются.
        /// </summary>
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> ManualOnly(
            HuntState state)
        {
            // Names are compared by exact ordinal match, so a case difference makes a contributor
            // count as manual-only.
            var knownNames = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.Ordinal);
            foreach (var hunter in state.Players.Values)
                if (hunter != null && hunter.Name != null)
                    knownNames.Add(hunter.Name);

            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
            foreach (var kv in HuntTracker.Participants(state))
                if (kv.Value >= 1 && kv.Key != HuntTracker.UnknownPlayer && !knownNames.Contains(kv.Key))
                    result.Add(kv);
            return result;
        }

        public static HuntEnqueueResult Enqueue(HuntState state, string rewardId, DeliveryQueue queue,
            PlayerRoster roster, System.DateTime now)
        {
            var result = new HuntEnqueueResult();
            string reason = DeliveryReason.Hunt(state.Id);
            foreach (var kv in Recipients(state))
            {
                var p = kv.Value;
                // A nonzero QueuedN marks a recipient as already handled, which makes a repeated
                // call add nothing new for them.
                if (p.QueuedN > 0) continue; // уже в очереди
                // The queue is searched by player and the hunt reason, so a queued entry still
                // counts even if the saved hunt state lost its QueuedN.
                var existing = Find(queue, reason, kv.Key);
                if (existing != null)
                {
                    // Запись в очереди есть, а в состоянии охоты ссылки на неё нет — восстанавливаем ссылку.
                    p.QueuedN = existing.N;
                    result.StateChanged = true;
                    continue;
                }
                // Запись состава с другим Host — награду не ставим, сообщаем о конфликте.
                RosterEntry existingEntry;
                // When the roster already holds this id under a different host, the recipient is
                // left out and QueuedN stays 0, so a later call tries again.
                if (roster.TryGetById(kv.Key, out existingEntry) && PlayerRoster.HostConflicts(existingEntry, p.Host))
                {
                    result.Conflicts.Add(kv);
                    continue;
                }
                // Ensure may insert a new entry or fill in an empty host; either one is detected
                // by comparing the count and host before and after the call.
                string firstHost = existingEntry != null ? existingEntry.Host : null;
                int before = roster.Count;
                RosterEntry entry = roster.Ensure(kv.Key, p.Name, p.Host, now);
                if (roster.Count != before || entry.Host != firstHost)
                    result.RosterChanged = true;
                // The roster entry's code is taken after Ensure, so a newly created player is
                // queued with the code just assigned to them.
                var added = queue.Enqueue(rewardId, kv.Key, entry.Code, reason, now);
                p.QueuedN = added.N;
                result.StateChanged = true;
                result.Added.Add(added);
            }
            return result;
        }

        private static DeliveryEntry Find(DeliveryQueue queue, string reason, long playerId)
        {
            foreach (var e in queue.Entries)
                if (e.PlayerId == playerId && System.String.Equals(e.Reason, reason, System.StringComparison.Ordinal))
                    return e;
            return null;
        }
    }
}
