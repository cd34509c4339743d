using WELSAVAN.Core.API.Models;
using System;

namespace WELSAVAN.Core.API.Services.Cache;

/// <summary>
/// The generation is part of every key, so bumping it leaves older entries unreachable without
/// deleting them.
/// </summary>
public interface IQueryCacheStore
{
    /// <summary>
    /// True when the backing store is available.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>Looks up a cached response. Returns false on a miss.</summary>
    bool TryGet(string key, out ExecuteResponse response);

    /// <summary>Stores a response.</summary>
    void Set(string key, ExecuteResponse response, TimeSpan ttl);

    /// <summary>Generation counter of one action; part of every cache key it produces.</summary>
    long GetGeneration(string actionName);

    /// <summary>Invalidates all cache entries produced for an action.</summary>
    void BumpGeneration(string actionName);

    /// <summary>
    /// Returns usage statistics for the store.
    /// </summary>
    QueryCacheStats GetStats();
}
