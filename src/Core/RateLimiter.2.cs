using System;
using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Sliding window limit of events per key: at most max acquisitions in any window of window seconds.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly Dictionary<long, Queue<double>> _events = new Dictionary<long, Queue<double>>();
        private readonly List<long> _idle = new List<long>();
        private readonly int _max;
        private readonly double _window;
        private double _lastPrune = double.NegativeInfinity;

        public RateLimiter(int max, double windowSeconds)
        {
            // max is floored at 1 so a limiter can't be set to refuse everything.
            _max = Math.Max(1, max);
            _window = windowSeconds;
        }

        /// <summary>Keys currently carrying state; idle keys are dropped by Prune.</summary>
        public int TrackedKeys { get { return _events.Count; } }

        /// <summary>Records one event for the key and reports whether it is under the limit.</summary>
        public bool TryAcquire(long key, double now)
        {
            // Pruning runs at most once per window; this bounds the table to keys active in about
            // the last two windows without scanning on every call.
            if (now - _lastPrune >= _window)
                Prune(now);

            Queue<double> queue;
            if (!_events.TryGetValue(key, out queue))
            {
                queue = new Queue<double>();
                _events[key] = queue;
            }
            // An event exactly window seconds old has expired, so max events at t and one at
            // t+window are all accepted.
            while (queue.Count > 0 && now - queue.Peek() >= _window)
                queue.Dequeue();

            // A refused attempt isn't recorded, so retrying while blocked doesn't push the release
            // further back.
            if (queue.Count >= _max) return false;
            queue.Enqueue(now);
            return true;
        }

        /// <summary>
        /// Drops expired events and every key left without any, so the table
        /// doesn't keep growing with keys that went quiet. TryAcquire calls it
        /// at most once per window.
        /// </summary>
        public void Prune(double now)
        {
            // Keys are collected first and removed after the loop because a Dictionary can't be
            // changed while being enumerated.
            _lastPrune = now;
            _idle.Clear();
            foreach (KeyValuePair<long, Queue<double>> pair in _events)
            {
                Queue<double> queue = pair.Value;
                while (queue.Count > 0 && now - queue.Peek() >= _window)
                    queue.Dequeue();
                if (queue.Count == 0) _idle.Add(pair.Key);
            }
            for (int i = 0; i < _idle.Count; i++)
                _events.Remove(_idle[i]);
        }
    }
}
