using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Скользящее окно на ключ: за window секунд не больше max событий.
    /// Пустые ключи удаляются в Prune.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly int _max;
        private readonly double _window;
        private readonly Dictionary<long, Queue<double>> _events = new Dictionary<long, Queue<double>>();
        private readonly List<long> _idle = new List<long>();
        /// <summary>
        /// Negative infinity makes the first TryAcquire run a prune.
        /// </summary>
        private double _lastPrune = double.NegativeInfinity;

        /// <summary>Keys currently carrying state; idle keys are dropped by Prune.</summary>
        public int TrackedKeys => _events.Count;

        public RateLimiter(int max, double windowSeconds)
        {
            // max is floored at 1 so a limiter can't be set to refuse everything.
            _max = Math.Max(1, max);
            _window = windowSeconds;
        }

        /// <summary>
        /// Records one event for the key and reports whether it is under the limit.
        /// now must not go backwards, because expiry only checks the oldest stamp. Refused calls
        /// are not recorded. Example with max 3 and window 10: calls at 0, 1 and 2 pass, 5 fails,
        /// and 10 passes because the stamp from 0 expires.
        /// </summary>
        public bool TryAcquire(long key, double now)
        {
            // Pruning runs at most once per window, so keys that stop calling are still removed.
            // This bounds the table to keys active in about the last two windows without scanning
            // on every call.
            if (now - _lastPrune >= _window) Prune(now);

            if (!_events.TryGetValue(key, out Queue<double> queue))
            {
                queue = new Queue<double>();
                _events[key] = queue;
            }

            while (queue.Count > 0 && now - queue.Peek() >= _window)
            {
                queue.Dequeue();
            }

            // A refused attempt isn't recorded, so retrying while blocked doesn't push the release
            // further back.
            if (queue.Count >= _max) return false;

            queue.Enqueue(now);
            return true;
        }

        /// <summary>Сбрасывает устаревшие события и удаляет пустые ключи.</summary>
        public void Prune(double now)
        {
            // Dropping keys left without events keeps the table from growing with keys that went
            // quiet. TryAcquire calls it at most once per window.
            _lastPrune = now;
            _idle.Clear();
            foreach (KeyValuePair<long, Queue<double>> pair in _events)
            {
                Queue<double> queue = pair.Value;
                while (queue.Count > 0 && now - queue.Peek() >= _window)
                {
                    queue.Dequeue();
                }

                if (queue.Count == 0) _idle.Add(pair.Key);
            }

            // Keys are removed after the loop because a dictionary cannot change while it is being
            // enumerated.
            foreach (long key in _idle)
            {
                _events.Remove(key);
            }
        }
    }
}
