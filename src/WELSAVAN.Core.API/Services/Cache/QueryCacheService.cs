/*
 * Decides per call whether a result may be cached, builds its key, and reads, writes and
 * invalidates entries through the store, turning every store or configuration failure into a plain
 * database run. The caller first asks BuildKey; a null key means no caching, and TryGet and Store
 * then do nothing. After a database run, Store saves the response under that key for the
 * configured TTL, and Invalidate raises the action's generation so keys built earlier no longer
 * match.
 */
using System;
using System.Collections.Generic;
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// Caches the result of a single action call - configuration, key, hit, store and
    /// invalidation - while the actual storage is left to an <see cref="IQueryCacheStore"/>.
    ///
    /// Entries are keyed per user, unless the called procedure itself does not take the user.
    /// That decision is made by the caller rather than guessed here.
    /// </summary>
    public class QueryCacheService
    {
        private readonly QueryCacheConfigurationService _configurations;
        private readonly IQueryCacheStore _store;
        private readonly ILogger<QueryCacheService> _logger;
        private readonly bool _enabled;

        public QueryCacheService(QueryCacheConfigurationService configurations, IQueryCacheStore store, IOptions<AppSettings> appSettings, ILogger<QueryCacheService> logger)
        {
            _configurations = configurations;
            _store = store;
            _logger = logger;
            // Missing settings leave caching on; only an explicit false turns it off.
            _enabled = appSettings?.Value?.QueryCacheEnabled ?? true;
        }

        /// <summary>
        /// Null means this call is not cached (not configured, cache disabled, store
        /// unavailable) - it just executes as it normally would.
        /// </summary>
        public string BuildKey(string actionName, List<Parameter> parameters, string userName, bool procedureTakesUser)
        {
            try
            {
                // Checked first, so a disabled or unavailable store costs no configuration read.
                if (!_enabled || !_store.IsAvailable)
                {
                    return null;
                }

                QueryCacheConfiguration configuration = _configurations.Get(actionName);
                if (configuration == null || !configuration.IsActive)
                {
                    return null;
                }

                // Only unfiltered calls are cached - something with filter parameters is a
                // different result, not the same result cached.
                if (HasFilters(parameters))
                {
                    _logger.LogDebug("{Action} was called with filters, so it is not cached", actionName);
                    return null;
                }

                // The generation is read when the key is built, so a key built before an
                // Invalidate keeps the old generation, and a later Store writes under that old
                // key.
                long generation = _store.GetGeneration(QueryCacheKey.NormalizeActionName(actionName));

                // When the procedure does not take the user, the user is left out and all callers
                // share one entry per parameter set.
                return QueryCacheKey.Build(actionName, parameters, procedureTakesUser ? userName : null, generation);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query cache key could not be built for {Action}", actionName);
                return null;
            }
        }

        /// <summary>
        /// Whether the call has a parameter that would make the result differ from the plain one.
        /// The user parameter does not count.
        /// </summary>
        private static bool HasFilters(IEnumerable<Parameter> parameters)
        {
            if (parameters == null)
            {
                return false;
            }

            foreach (Parameter parameter in parameters)
            {
                // Null values are skipped, as are parameters that are themselves null.
                if (parameter?.Value == null)
                {
                    continue;
                }

                string name = (parameter.Name ?? string.Empty).TrimStart('@');

                // The caller's identity is already part of the cache key - it is the partition, not
                // a filter on the data.
                if (string.Equals(name, "User", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: @Region = " EU " trims to "EU" and counts as a filter; @Active = false
                // becomes "False" and does not; @Year = 0 becomes "0" and does count.
                string value = Convert.ToString(parameter.Value)?.Trim();

                // An empty value is not a filter.
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                // Nor is a value of null or false written as text.
                if (string.Equals(value, "null", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // One real filter is enough; the remaining parameters are not examined.
                return true;
            }

            return false;
        }

        public bool TryGet(string key, out ExecuteResponse response)
        {
            response = null;

            // An empty key is the null-key case from BuildKey and never reaches the store.
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            try
            {
                // A miss and a failure look the same to the caller: false with a null response.
                return _store.TryGet(key, out response);
            }
            catch (Exception ex)
            {
                // A cache read going wrong has to fall back to the database rather than fail the
                // request - the cache is an optimization, not part of the contract.
                _logger.LogWarning(ex, "Query cache read failed, falling back to the database");
                response = null;
                return false;
            }
        }

        public void Store(string key, string actionName, ExecuteResponse response)
        {
            // Null responses and responses with an error are never stored, so a failed call is run
            // again rather than replayed.
            if (string.IsNullOrEmpty(key) || response == null || response.ErrorMessage != null)
            {
                return;
            }

            try
            {
                // The configuration is read again because it may have changed or lapsed since
                // BuildKey; a rule removed in between means nothing is stored, and the TTL used is
                // the current one.
                QueryCacheConfiguration configuration = _configurations.Get(actionName);
                if (configuration == null || !configuration.IsActive)
                {
                    return;
                }

                _store.Set(key, response, TimeSpan.FromSeconds(configuration.TTLSeconds));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query cache write failed for {Action}", actionName);
            }
        }

        /// <summary>
        /// Everything cached for this action is unreachable from now on.
        /// </summary>
        public void Invalidate(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return;
            }

            try
            {
                // No entry is removed here; raising the generation makes every key built before it
                // unmatched by the keys built after.
                _store.BumpGeneration(QueryCacheKey.NormalizeActionName(actionName));
                _logger.LogInformation("Query cache invalidated for {Action}", actionName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query cache invalidation failed for {Action}", actionName);
            }
        }

        /// <summary>
        /// Footprint diagnostics off whichever store is in use. The store is the only thing that
        /// can answer this, since it is what holds the entries.
        /// </summary>
        public QueryCacheStats GetStats()
        {
            try
            {
                return _store.GetStats();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Query cache stats could not be read");
                // A failed read still returns an object, marked not measurable, so callers need no
                // null check.
                return new QueryCacheStats { Store = "unknown", Measurable = false };
            }
        }

        public void ReloadConfiguration()
        {
            // Only the configuration cache is dropped; cached results are not touched.
            _configurations.Invalidate();
        }
    }
}
