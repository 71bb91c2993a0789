using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>Сундук, ставший целью охоты.</summary>
    public sealed class HuntChest
    {
        public long UserId;
        public uint Id;
        public string Prefab = "";
        public float X, Y, Z;
    }

    /// <summary>Запись вклада одного игрока.</summary>
    public sealed class HuntPlayer
    {
        /// <summary>Ник, под которым он вносил вклад в последнем повышении.</summary>
        public string Name;
        /// <summary>Сколько он внёс.</summary>
        public int Count;
        public string Host = "";
        public int QueuedN;
    }

    /// <summary>Одна строка журнала охоты.</summary>
    public sealed class HuntLogEntry
    {
        public DateTime Time;
        /// <summary>Изменение числа: положительное при росте, отрицательное при убывании.</summary>
        public int Delta;
        /// <summary>Число после записи.</summary>
        public int Count;
        /// <summary>Кто внёс эту дельту.</summary>
        public string Player;
    }

    /// <summary>Состояние охоты.</summary>
    public sealed class HuntState
    {
        public readonly Dictionary<string, int> Contributions
            = new Dictionary<string, int>(StringComparer.Ordinal);

        public readonly Dictionary<long, HuntPlayer> Players = new Dictionary<long, HuntPlayer>();

        /// <summary>Журнал. Усекается до <see cref="HuntTracker"/>.<see cref="HuntTracker.MaxLogEntries"/>.</summary>
        public readonly List<HuntLogEntry> Log = new List<HuntLogEntry>();

        public string Id;
        public bool Active;
        public bool Completed;
        public HuntChest Chest;
        public int LastCount;
        public int Best;

        public static HuntState New(string id)
        {
            return new HuntState { Id = id };
        }
    }

    /// <summary>Учёт счётчика и вкладов за время активного ивента.</summary>
    public static class HuntTracker
    {
        public const string UnknownPlayer = "неизвестно";

        /// <summary>Сколько записей журнала хранится.</summary>
        public const int MaxLogEntries = 500;

        /// <summary>
        /// Одно изменение счётчика: каждое пишется в журнал, вклад
        /// засчитывается только при росте выше лучшего значения.
        /// </summary>
        public static HuntUpdateResult Update(HuntState state, int count, string player,
            int goal, DateTime now, long playerId = 0, string host = null)
        {
            var result = default(HuntUpdateResult);
            // An unchanged count, a negative count or an inactive hunt does nothing at all: no log
            // entry and no credit.
            if (state == null || !state.Active || count < 0 || count == state.LastCount)
            {
                return result;
            }
            player = string.IsNullOrWhiteSpace(player) ? UnknownPlayer : player;

            // The log keeps every move, down as well as up; for example, 10 → 7 logs delta −3.
            int delta = count - state.LastCount;
            state.LastCount = count;
            AddLog(state, now, delta, count, player);
            result.Changed = true;

            // Credit goes only to the part above the previous best. With best 10, a drop to 7 and
            // a rise to 12 credits 2, not 5, so re-collecting lost progress is not paid twice.
            if (count > state.Best)
            {
                bool wasCompleted = state.Completed;
                Credit(state, player, count - state.Best, playerId, host);
                state.Best = count;
                // After completion, gains still update Best and contributions, but they no longer
                // count as progress.
                result.ProgressIncreased = !wasCompleted;
                if (!wasCompleted && goal > 0 && state.Best >= goal)
                {
                    state.Completed = true;
                    result.GoalReached = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Начать учёт: отсчёт от текущего числа, не от прошлой сессии.
        /// </summary>
        public static HuntUpdateResult Start(HuntState state, int count, DateTime now)
        {
            var result = new HuntUpdateResult { Changed = true };
            state.Active = true;
            if (count < 0)
            {
                count = 0;
            }
            // Progress made before Start is credited once to UnknownPlayer. LastCount is reset
            // after this either way, so the next Update measures from the current number.
            if (count > state.Best)
            {
                Credit(state, UnknownPlayer, count - state.Best, 0, null);
                AddLog(state, now, count - state.LastCount, count, UnknownPlayer);
                state.Best = count;
            }
            state.LastCount = count;
            return result;
        }

        /// <summary>
        /// Отмечает охоту выполненной, если лучшее число достигло цели.
        /// </summary>
        public static bool CheckGoal(HuntState state, int goal)
        {
            if (state == null || state.Completed || goal <= 0 || state.Best < goal)
            {
                return false;
            }
            state.Completed = true;
            return true;
        }

        public static void Stop(HuntState state)
        {
            state.Active = false;
        }

        /// <summary>
        /// Последние убывания из журнала, от новых к старым, не больше <paramref name="max"/>.
        /// </summary>
        public static List<HuntLogEntry> LastDecreases(HuntState state, int max)
        {
            var list = new List<HuntLogEntry>();
            // Walks from newest to oldest and stops as soon as max entries are found; max ≤ 0
            // gives an empty list.
            for (int i = state.Log.Count - 1; i >= 0 && list.Count < max; i--)
            {
                if (state.Log[i].Delta < 0)
                {
                    list.Add(state.Log[i]);
                }
            }
            return list;
        }

        /// <summary>Участники по убыванию вклада, равные доли по возрастанию ника.</summary>
        public static List<KeyValuePair<string, int>> Participants(HuntState state)
        {
            var list = new List<KeyValuePair<string, int>>(state.Contributions);
            list.Sort((a, b) =>
            {
                if (a.Value == b.Value)
                {
                    // Ordinal comparison keeps ties in a fixed order regardless of the server's
                    // culture.
                    return string.CompareOrdinal(a.Key, b.Key);
                }
                return b.Value.CompareTo(a.Value);
            });
            return list;
        }

        /// <summary>
        /// Вклад записывается и по нику, и по сетевому id;
        /// <paramref name="playerId"/> == 0 — только по нику.
        /// </summary>
        private static void Credit(HuntState state, string player, int amount, long playerId, string host)
        {
            int previous;
            // A missing key leaves previous at 0, so a first contribution just stores amount.
            state.Contributions.TryGetValue(player, out previous);
            state.Contributions[player] = previous + amount;
            if (playerId == 0)
            {
                return;
            }
            HuntPlayer record;
            if (!state.Players.TryGetValue(playerId, out record))
            {
                state.Players[playerId] = record = new HuntPlayer();
            }
            // The name always follows the latest credit, while Host is set only the first time a
            // non-empty host is seen.
            record.Name = player;
            record.Count += amount;
            if (string.IsNullOrEmpty(record.Host) && !string.IsNullOrEmpty(host))
            {
                record.Host = host;
            }
        }

        private static void AddLog(HuntState state, DateTime now, int delta, int count, string player)
        {
            state.Log.Add(new HuntLogEntry { Time = now, Delta = delta, Count = count, Player = player });
            if (state.Log.Count > MaxLogEntries)
            {
                // Drops the oldest entries so that at most MaxLogEntries remain, cutting from the
                // front.
                state.Log.RemoveRange(0, state.Log.Count - MaxLogEntries);
            }
        }
    }
}
