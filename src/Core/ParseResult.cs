using System.Collections.Generic;

namespace EventRewards.Core
{
    /// <summary>Итог разбора файла наград.</summary>
    /// <remarks>
    /// Holds the outcome of loading a catalog. Catalog starts as RewardCatalog.Empty, never null,
    /// and the error and warning lists are readonly but still mutable.
    /// </remarks>
    public sealed class ParseResult
    {
        public bool Success;
        /// <summary>
        /// Starts as RewardCatalog.Empty, not null, and Success starts false.
        /// </summary>
        public RewardCatalog Catalog = RewardCatalog.Empty;
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Warnings = new List<string>();
    }
}
