using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>
    /// Каталог наград с поиском по id.
    /// A keyed set of reward definitions, free of Unity so the
    /// asset parser is unit testable without a running game.
    /// </summary>
    public sealed class RewardCatalog
    {
        /// <summary>
        /// The list is copied, so later changes to the caller's list do not show here. With
        /// duplicate ids the last one wins in TryGet, while All and Count still hold both.
        /// </summary>
        public RewardCatalog(List<RewardDefinition> rewards)
        {
            // Copies the list so later changes by the caller don't bypass the id index.
            _all = new List<RewardDefinition>(rewards);
            foreach (RewardDefinition reward in _all) _byId[reward.Id] = reward;
        }

        public int Count => _all.Count;

        public IReadOnlyList<RewardDefinition> All => _all;

        public bool TryGet(string id, out RewardDefinition definition)
        {
            // Dictionary throws on a null key, so null is answered here.
            if (id == null)
            {
                definition = null;
                return false;
            }

            return _byId.TryGetValue(id, out definition);
        }

        private readonly List<RewardDefinition> _all;
        private readonly Dictionary<string, RewardDefinition> _byId = new Dictionary<string, RewardDefinition>();

        /// <summary>
        /// Shared instance: nothing reaches its list from outside except read-only, so sharing it
        /// is harmless.
        /// </summary>
        public static readonly RewardCatalog Empty = new RewardCatalog(new List<RewardDefinition>());
    }
}
