/*
 * Carries a store's footprint report: totals for the whole cache, a per-action breakdown in
 * Actions, and process memory figures for comparison.
 */
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// What a store knows about its own footprint.
    /// </summary>
    public class QueryCacheStats
    {
        public string Store { get; set; }

        // A total row count says nothing about what is actually held in memory. Measured as what
        // the entry serializes to, since that is what is held and what would go on the wire.
        public bool Measurable { get; set; }

        public int Entries { get; set; }
        public int Rows { get; set; }
        public long RowsLimit { get; set; }
        public long DataBytes { get; set; }

        // The whole process, not the cache.
        public long ProcessManagedBytes { get; set; }
        public long ProcessWorkingSetBytes { get; set; }

        /// <summary>
        /// Starts empty, so a store reporting no actions, or the fallback in
        /// QueryCacheService.GetStats, still gives a list.
        /// </summary>
        public List<QueryCacheActionStats> Actions { get; set; } = new List<QueryCacheActionStats>();
    }

    /// <summary>
    /// Holds the Entries, Rows and DataBytes figures for one action, as listed in
    /// QueryCacheStats.Actions.
    /// </summary>
    public class QueryCacheActionStats
    {
        public string ActionName { get; set; }
        public int Entries { get; set; }
        public int Rows { get; set; }
        public long DataBytes { get; set; }
    }
}
