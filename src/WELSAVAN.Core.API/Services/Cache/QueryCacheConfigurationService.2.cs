/*
 * Loads the active query cache configuration rows through one stored procedure and keeps them in
 * IMemoryCache as a dictionary keyed by normalized action name. Get reads that dictionary, loading
 * it first when it is absent or expired, and Invalidate removes it so the next Get reloads from
 * the database.
 */
using System.Data;
using System.Data.SqlClient;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace WELSAVAN.Core.API.Services.Cache;

/// <summary>
/// It reads [SYSTEM].[QueryCacheConfiguration] through [SYSTEM].[GetQueryCacheConfigurations]
/// with a plain SqlConnection and the connection string from appsettings.
/// </summary>
public class QueryCacheConfigurationService
{
    private const string CacheKey = "QueryCacheConfigurations";
    /// <summary>
    /// After five minutes the dictionary expires and the next Get rereads the table, so edits show
    /// up within that time unless Invalidate is called.
    /// </summary>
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
    /// Returns null for a blank name or an action without a row; [GetX] and GetX reach the same row
    /// because both sides are normalized.
    /// </summary>
    public QueryCacheConfiguration? Get(string? actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return null;
        }

        return GetAll().TryGetValue(QueryCacheKey.NormalizeActionName(actionName), out var configuration) ? configuration : null;
    }

    public void Invalidate()
    {
        _cache.Remove(CacheKey);
    }

    private Dictionary<string, QueryCacheConfiguration> GetAll()
    {
        if (_cache.TryGetValue(CacheKey, out Dictionary<string, QueryCacheConfiguration>? existing))
        {
            return existing!;
        }

        // OrdinalIgnoreCase makes getx and GetX one key, so lookups ignore case.
        var configurations = new Dictionary<string, QueryCacheConfiguration>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var connectionString = _configuration.GetConnectionString("MES");
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            using var command = new SqlCommand("[SYSTEM].[GetQueryCacheConfigurations]", connection);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@OnlyActive", true);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                    // A row without a name could never be looked up, so it is skipped.
                    var actionName = reader["ActionName"] as string;
                    if (string.IsNullOrWhiteSpace(actionName))
                    {
                        continue;
                    }

                    // Indexer assignment rather than Add: if two rows normalize alike, such as
                    // [GetX] and GetX, the later row wins instead of throwing.
                    configurations[QueryCacheKey.NormalizeActionName(actionName)] = new QueryCacheConfiguration
                    {
                        ActionId = Convert.ToInt32(reader["ActionId"]),
                        ActionName = actionName,
                        TTLSeconds = Convert.ToInt32(reader["TTLSeconds"]),
                        IsActive = Convert.ToBoolean(reader["IsActive"])
                    };
            }
        }
        catch (Exception ex)
        {
            // An empty list only means every action is uncached, so a failed read must not break the request.
            _logger.LogWarning(ex, "Could not read the query cache configuration, caching is disabled for now");
            // Rows read before the failure are dropped so a partial set never stands in for the
            // whole configuration.
            configurations.Clear();
        }

        // The empty result of a failure is cached too, so an outage costs one database attempt per
        // five minutes rather than one per request.
        _cache.Set(CacheKey, configurations, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = ConfigurationLifetime });
        return configurations;
    }
}
