using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// Single-node query result cache: an <see cref="IMemoryCache"/>-backed store. Kept behind
    /// <see cref="IQueryCacheStore"/> so another implementation can replace it without
    /// touching <see cref="QueryCacheService"/>, which still owns configuration, the cap rule and
    /// the kill switch.
    /// </summary>
    public class InMemoryQueryCacheStore : IQueryCacheStore, IDisposable
    {
        private readonly MemoryCache _cache;
        private readonly long _maxRows;

        // Generation per action. A miss creates it at 1.
        //
        // Kept outside the memory cache, so it is never evicted along with the entries it guards.
        // The counter is one long per action.
        private readonly ConcurrentDictionary<string, long> _generations = new ConcurrentDictionary<string, long>();

        // Bytes held per cached key, recorded when an entry is written. IMemoryCache reports row
        // counts (via the size given to SetSize) but not byte sizes, and serializing every cached
        // result back on the stats page would be the wrong tradeoff for a diagnostics call.
        private readonly ConcurrentDictionary<string, EntryFootprint> _footprints = new ConcurrentDictionary<string, EntryFootprint>();

        public InMemoryQueryCacheStore(IOptions<AppSettings> appSettings)
        {
            int configured = appSettings?.Value?.QueryCacheMaxRows ?? 500000;
            _maxRows = configured > 0 ? configured : 500000;

            // A ceiling in rows. Expiration is still handled per entry.
            _cache = new MemoryCache(new MemoryCacheOptions
            {
                SizeLimit = _maxRows
            });
        }

        public bool IsAvailable => true;

        public bool TryGet(string key, out ExecuteResponse response)
        {
            return _cache.TryGetValue(key, out response);
        }

        public void Set(string key, ExecuteResponse response, TimeSpan ttl)
        {
            // The size enforces the row cap in IMemoryCache's own units.
            int rows = response?.Tables?.Sum(t => t?.Rows?.Count ?? 0) ?? 0;

            MemoryCacheEntryOptions options = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(ttl)
                .SetSize(Math.Max(1, rows));

            // Written before the entry is stored, since the callback below runs on another thread
            // and may run before Set returns (an entry refused for capacity).
            EntryFootprint footprint = new EntryFootprint
            {
                ActionName = QueryCacheKey.TryGetActionName(key) ?? "(unknown)",
                Rows = rows,
                Bytes = MeasureBytes(response)
            };
            _footprints[key] = footprint;

            // An entry can also go because the process is short on memory; whoever evicted it, its
            // footprint has to go too. Without this the per-action byte totals would only ever grow.
            // Only this entry's own footprint goes: a replaced entry's key already holds its successor's.
            options.RegisterPostEvictionCallback((evictedKey, _, _, _) =>
            {
                if (evictedKey is string evicted)
                {
                    _footprints.TryRemove(new KeyValuePair<string, EntryFootprint>(evicted, footprint));
                }
            });

            _cache.Set(key, response, options);
        }

        public long GetGeneration(string actionName)
        {
            // Atomic: a get-then-write could race with a save bumping the generation between the
            // two. A first read registers generation 1, which is what the first key of that
            // action uses.
            return _generations.GetOrAdd(actionName, 1L);
        }

        public void BumpGeneration(string actionName)
        {
            // AddOrUpdate, not an indexer: a write for an action never read has to still land.
            _generations.AddOrUpdate(actionName, 2L, (_, current) => current + 1L);

            // The new generation already makes these unreachable; removing them too stops the next
            // save doubling memory while the old generation waits out its TTL.
            foreach (KeyValuePair<string, EntryFootprint> entry in _footprints.ToArray())
            {
                if (string.Equals(entry.Value.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                {
                    _footprints.TryRemove(entry.Key, out _);
                    _cache.Remove(entry.Key);
                }
            }
        }

        public QueryCacheStats GetStats()
        {
            List<EntryFootprint> footprints = _footprints.Values.ToList();

            return new QueryCacheStats
            {
                Store = "memory",
                Measurable = true,
                Entries = footprints.Count,
                Rows = footprints.Sum(e => e.Rows),
                RowsLimit = _maxRows,
                DataBytes = footprints.Sum(e => e.Bytes),
                ProcessManagedBytes = GC.GetTotalMemory(forceFullCollection: false),
                ProcessWorkingSetBytes = Environment.WorkingSet,
                Actions = footprints.GroupBy(e => e.ActionName)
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

        /// <summary>
        /// Serialized size of the result. Measured off a stream that only counts, so nothing is
        /// buffered.
        /// </summary>
        private static long MeasureBytes(ExecuteResponse response)
        {
            if (response == null)
            {
                return 0;
            }

            try
            {
                using (CountingStream counter = new CountingStream())
                {
                    using (Utf8JsonWriter writer = new Utf8JsonWriter(counter))
                    {
                        JsonSerializer.Serialize(writer, response);
                    }

                    return counter.Length;
                }
            }
            catch
            {
                // A result the serializer cannot handle is still cached; it just is not counted.
                return 0;
            }
        }

        public void Dispose()
        {
            _cache?.Dispose();
        }

        private class EntryFootprint
        {
            public string ActionName { get; set; }
            public int Rows { get; set; }
            public long Bytes { get; set; }
        }

        /// <summary>
        /// A write-only stream that only remembers how long what was written was. Lets the result
        /// be measured through the real JSON serializer without holding a second copy in memory.
        /// </summary>
        private class CountingStream : System.IO.Stream
        {
            private long _length;

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => _length;
            public override long Position { get => _length; set => throw new NotSupportedException(); }

            public override void Write(byte[] buffer, int offset, int count) => _length += count;
            public override void Write(ReadOnlySpan<byte> buffer) => _length += buffer.Length;
            public override void WriteByte(byte value) => _length += 1;
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
