/*
 * Contract for a string-keyed cache of ExecuteResponse results, with availability, time-limited
 * entries, per-action generation counters and statistics.
 */
using WELSAVAN.Core.API.Models;
using System;

namespace WELSAVAN.Core.API.Services.Cache
{
    public interface IQueryCacheStore
    {
        bool IsAvailable { get; }
        bool TryGet(string key, out ExecuteResponse response);
        void Set(string key, ExecuteResponse response, TimeSpan ttl);
        long GetGeneration(string actionName);
        void BumpGeneration(string actionName);
        QueryCacheStats GetStats();
    }
}
