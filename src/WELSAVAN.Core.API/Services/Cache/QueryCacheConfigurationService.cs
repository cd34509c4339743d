/*
 * Loads the active query cache rules through a stored procedure and keeps them as one dictionary
 * in the memory cache. Get looks up a normalized action name there, and when the cached dictionary
 * is missing GetAll reads the whole table again; Invalidate removes the entry so the next Get
 * reloads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Logging;

namespace WELSAVAN.Core.API.Services.Cache
{
    /// <summary>
    /// Reads the cache configuration table from the database. It is needed on every request, so it
    /// is kept in a cache itself with a short lifetime: a change to the table takes effect within
    /// minutes. There is no change signal from the database to react to.
    /// </summary>
    public class QueryCacheConfigurationService
    {
        private const string CacheKey = "QueryCacheConfigurations";

        private static readonly TimeSpan ConfigurationLifetime = TimeSpan.FromMinutes(5);

        private readonly IMemoryCache _cache;
        private readonly IConfiguration _configuration;
        private readonly ILogger<QueryCacheConfigurationService> _logger;

        public QueryCacheConfigurationService(IMemoryCache cache, IConfiguration configuration, ILogger<QueryCacheConfigurationService> logger)
        {
            _cache = cache;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// The configured cache rule for an action, or null when the action is not configured.
        /// Every action not configured here, is left alone (not cached - it just goes through normally).
        /// </summary>
        public QueryCacheConfiguration Get(string actionName)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return null;
            }

            // Keys are stored under the same normalization, and the dictionary ignores case, so
            // "[dbo].[GetX]" and "DBO.getx " find the same rule.
            return GetAll().TryGetValue(QueryCacheKey.NormalizeActionName(actionName), out QueryCacheConfiguration configuration)
                ? configuration
                : null;
        }

        /// <summary>
        /// Forces the configuration to be re-read on the next request.
        /// </summary>
        public void Invalidate()
        {
            _cache.Remove(CacheKey);
        }

        private Dictionary<string, QueryCacheConfiguration> GetAll()
        {
            // Two requests that miss at the same time each read the database and each Set their
            // result; the later one replaces the earlier.
            if (_cache.TryGetValue(CacheKey, out Dictionary<string, QueryCacheConfiguration> cached))
            {
                return cached;
            }

            var configurations = new Dictionary<string, QueryCacheConfiguration>(StringComparer.OrdinalIgnoreCase);

            try
            {
                using (var connection = new SqlConnection(_configuration.GetConnectionString("MES")))
                {
                    connection.Open();

                    using (var command = new SqlCommand("[SYSTEM].[GetQueryCacheConfigurations]", connection))
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // Only active rows are asked for, yet IsActive is still read per row, and
                        // QueryCacheService checks it again on every use.
                        command.Parameters.AddWithValue("@OnlyActive", true);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string actionName = reader["ActionName"] as string;
                                // A row without a name cannot be keyed and is dropped rather than
                                // stored under the empty string.
                                if (string.IsNullOrWhiteSpace(actionName))
                                {
                                    continue;
                                }

                                // Rows whose names normalize alike, ignoring case, overwrite one
                                // another and the last one read wins; a DBNull in ActionId,
                                // TTLSeconds or IsActive makes Convert throw, and the catch then
                                // handles the whole read as failed.
                                configurations[QueryCacheKey.NormalizeActionName(actionName)] = new QueryCacheConfiguration
                                {
                                    ActionId = Convert.ToInt32(reader["ActionId"]),
                                    ActionName = actionName,
                                    TTLSeconds = Convert.ToInt32(reader["TTLSeconds"]),
                                    IsActive = Convert.ToBoolean(reader["IsActive"])
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here must not take the actual query execution down with it - an empty
                // configuration just means nothing gets cached until the configuration is read again.
                _logger.LogWarning(ex, "Could not read the query cache configuration, caching is disabled for now");
                // Clearing drops the rows read before the failure, so a partial configuration is
                // never cached.
                configurations.Clear();
            }

            // Success or failure, the result is cached for ConfigurationLifetime, so after a
            // failed read nothing is cached until the five minutes pass or Invalidate is called.
            _cache.Set(CacheKey, configurations, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = ConfigurationLifetime
            });

            return configurations;
        }
    }
}
