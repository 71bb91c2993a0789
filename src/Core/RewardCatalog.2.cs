using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// A keyed set of reward definitions, free of Unity so the
    /// asset parser is unit testable without a running game.
    /// </summary>
    public sealed class RewardCatalog
    {
        /// <summary>
        /// Shared instance: nothing reaches its list from outside except read-only, so sharing it
        /// is harmless.
        /// </summary>
        public static readonly RewardCatalog Empty = new RewardCatalog(new List<RewardDefinition>());

        private readonly List<RewardDefinition> _all;
        private readonly Dictionary<string, RewardDefinition> _byId = new Dictionary<string, RewardDefinition>();

        public RewardCatalog(List<RewardDefinition> rewards)
        {
            // Copies the list so later changes by the caller don't bypass the id index.
            _all = new List<RewardDefinition>(rewards);
            foreach (RewardDefinition def in _all)
                _byId[def.Id] = def;
        }

        public int Count { get { return _all.Count; } }
        public IReadOnlyList<RewardDefinition> All { get { return _all; } }

        public bool TryGet(string id, out RewardDefinition definition)
        {
            // Dictionary lookup throws on a null key, so null is answered as not found here.
            if (id == null)
            {
                definition = null;
                return false;
            }
            return _byId.TryGetValue(id, out definition);
        }
    }
}
