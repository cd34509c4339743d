using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// Single-instance query result cache backed by <see cref="MemoryCache"/>.
    ///
    /// Bounded by a row budget: each entry is charged its row count as its cache “cost”, and
    /// the budget (<see cref="AppSettings.QueryCacheMaxRows"/>, default 500 k) is the capacity —
    /// when exceeded, MemoryCache compacts and evicts the lowest-priority entries until it fits.
    /// That makes memory proportional to the configured row volume rather than entry count.
    ///
    /// Generation counters live in a plain dictionary — they must survive entry eviction, so they
    /// can’t share the MemoryCache.
    /// </summary>
    public class InMemoryQueryCacheStore : IQueryCacheStore, IDisposable
    {
        private readonly MemoryCache _cache;
        private readonly long _maxRows;
        private readonly ConcurrentDictionary<string, long> _generations = new ConcurrentDictionary<string, long>();

        // Per-entry footprint, kept alongside the table so stats can attribute rows and (measured)
        // bytes to each action. Removed via the eviction callback below (capacity or TTL eviction),
        // so its size is bounded by the entry budget.
        private readonly ConcurrentDictionary<string, EntryFootprint> _footprints = new ConcurrentDictionary<string, EntryFootprint>();

        private class EntryFootprint
        {
            public string ActionName { get; set; }
            public int Rows { get; set; }
            public long Bytes { get; set; }
        }

        public InMemoryQueryCacheStore(IOptions<AppSettings> appSettings)
        {
            // A missing options object or value falls back to 500000. So does a zero or negative
            // budget, since that would leave no usable capacity.
            int budget = appSettings?.Value?.QueryCacheMaxRows ?? 500000;
            if (budget <= 0)
                budget = 500000;

            _maxRows = budget;
            // With SizeLimit set, MemoryCache requires every entry to carry a Size. Set always
            // supplies one.
            _cache = new MemoryCache(new MemoryCacheOptions { SizeLimit = budget });
        }

        /// <summary>
        /// The in-process store is always reachable, so this is always true.
        /// </summary>
        public bool IsAvailable => true;

        public bool TryGet(string key, out ExecuteResponse response)
        {
            return _cache.TryGetValue(key, out response);
        }

        public void Set(string key, ExecuteResponse response, TimeSpan ttl)
        {
            // Cost is proportional to row count so the row-budget capacity evicts by memory
            // pressure; an empty result still counts as 1 so empty entries can be evicted too.
            int rows = response?.Tables?.Sum(t => t?.Rows?.Count ?? 0) ?? 0;

            // Attribute rows + a measured byte size to the action this key belongs to (the
            // {actionName}:... prefix). Measured once per entry — cached results are immutable.
            // Written before Set, since the callback runs on another thread, possibly before Set returns.
            var footprint = new EntryFootprint
            {
                ActionName = QueryCacheKey.TryGetActionName(key) ?? "(unknown)",
                Rows = rows,
                Bytes = MeasureBytes(response)
            };
            _footprints[key] = footprint;

            var options = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(ttl)
                .SetSize(Math.Max(1, rows))
                .RegisterPostEvictionCallback((evictedKey, _, _, _) =>
                {
                    // This also fires on TTL expiry, capacity compaction, replacement and explicit
                    // removal; only this entry's own footprint is removed, never a successor's.
                    if (evictedKey is string k)
                        _footprints.TryRemove(new KeyValuePair<string, EntryFootprint>(k, footprint));
                });

            _cache.Set(key, response, options);
        }

        // Self-invalidation: bump the generation and drop the entries that are already
        // unreachable, so a write doesn't sit unreachable on top of the row budget until TTL.
        public long GetGeneration(string actionName)
        {
            // The first read of an action pins its generation at 1. Counters are never removed, so
            // this dictionary grows with the number of distinct action names.
            return _generations.GetOrAdd(actionName, 1);
        }

        public void BumpGeneration(string actionName)
        {
            // The add value 2 makes the first bump on an unseen action land one above
            // GetGeneration's default of 1, so keys built with generation 1 stop matching. Later
            // bumps add 1 each.
            _generations.AddOrUpdate(actionName, 2, (_, current) => current + 1);

            // Iterate a ToArray snapshot, since entries are removed inside the loop and the
            // eviction callback may remove more at the same time.
            foreach (var pair in _footprints.ToArray())
            {
                // Action names match case-insensitively, so "Orders" and "orders" share
                // invalidation here. Generation counters, by contrast, are keyed with the
                // dictionary's default comparer.
                if (string.Equals(pair.Value.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                {
                    _footprints.TryRemove(pair.Key, out _);
                    // Removing from the cache also fires the post-eviction callback, which finds
                    // the footprint already gone. TryRemove returns false there and nothing fails.
                    _cache.Remove(pair.Key);
                }
            }
        }

        public QueryCacheStats GetStats()
        {
            // Snapshot once, so the totals and the per-action groups are computed from the same
            // set of entries.
            var entries = _footprints.Values.ToList();

            return new QueryCacheStats
            {
                Store = "memory",
                Measurable = true,
                Entries = entries.Count,
                Rows = entries.Sum(e => e.Rows),
                RowsLimit = _maxRows,
                DataBytes = entries.Sum(e => e.Bytes),
                ProcessManagedBytes = GC.GetTotalMemory(forceFullCollection: false),
                ProcessWorkingSetBytes = Environment.WorkingSet,
                Actions = entries
                    .GroupBy(e => e.ActionName)
                    .Select(g => new QueryCacheActionStats
                    {
                        ActionName = g.Key,
                        Entries = g.Count(),
                        Rows = g.Sum(e => e.Rows),
                        DataBytes = g.Sum(e => e.Bytes)
                    })
                    .OrderByDescending(a => a.DataBytes)
                    .ToList()
            };
        }

        // Measure an entry's size as its JSON-serialized length, streamed through a discarding
        // stream (no buffer held). Serialization failures fall back to 0.
        private static long MeasureBytes(ExecuteResponse response)
        {
            if (response == null)
                return 0;
            try
            {
                using var counter = new CountingStream();
                using (var writer = new System.Text.Json.Utf8JsonWriter(counter))
                {
                    System.Text.Json.JsonSerializer.Serialize(writer, response);
                }
                // The length is read after the writer's using block, which flushes it, so every
                // serialized byte has been counted.
                return counter.Length;
            }
            catch
            {
                // A response that cannot be serialized is reported as 0 bytes and is still cached.
                return 0;
            }
        }

        private class CountingStream : System.IO.Stream
        {
            private long _length;
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => _length;
            public override long Position { get => _length; set => throw new NotSupportedException(); }
            /// <summary>
            /// Only counts bytes and keeps none. Length and Position both report the running total.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) => _length += count;
            public override void Write(ReadOnlySpan<byte> buffer) => _length += buffer.Length;
            public override void WriteByte(byte value) => _length++;
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        public void Dispose()
        {
            _cache?.Dispose();
        }
    }
}
