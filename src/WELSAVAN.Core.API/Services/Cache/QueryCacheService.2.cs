using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using Microsoft.Extensions.Options;

namespace WELSAVAN.Core.API.Services.Cache;

/// <summary>
/// Caches the answers of the procedures configured in [SYSTEM].[QueryCacheConfiguration].
/// It is a read-side cache, it only runs when the controller calls the procedure itself.
/// </summary>
public class QueryCacheService
{
    private readonly QueryCacheConfigurationService _configurations;
    private readonly IQueryCacheStore _store;
    private readonly ILogger<QueryCacheService> _logger;
    private readonly bool _enabled;

    public QueryCacheService(QueryCacheConfigurationService configurations, IQueryCacheStore store, IOptions<AppSettings>? appSettings, ILogger<QueryCacheService> logger)
    {
        _configurations = configurations;
        _store = store;
        _logger = logger;
        // Caching is on unless the settings explicitly turn it off.
        _enabled = appSettings?.Value?.QueryCacheEnabled ?? true;
    }

    public string? BuildKey(string? actionName, List<Parameter>? parameters, string? userName, bool procedureTakesUser)
    {
        try
        {
            // Null means do not cache; callers then go straight to the database.
            if (!_enabled || !_store.IsAvailable)
            {
                return null;
            }

            var configuration = _configurations.Get(actionName);
            if (configuration == null || !configuration.IsActive)
            {
                return null;
            }
            // Any parameter with a real value counts as a filter, so only unfiltered calls are
            // ever cached.
            if (HasFilters(parameters))
            {
                _logger.LogDebug("{Action} was called with filters, so it is not cached", actionName);
                return null;
            }

            var generation = _store.GetGeneration(QueryCacheKey.NormalizeActionName(actionName));
            // The user goes into the key only when the procedure takes it, so answers that do not
            // depend on the user are shared by everyone.
            return QueryCacheKey.Build(actionName!, parameters, procedureTakesUser ? userName : null, generation);
        }
        catch (Exception ex)
        {
            // The cache is an optimization, never a reason to fail the request.
            _logger.LogWarning(ex, "Query cache key could not be built for {Action}", actionName);
            return null;
        }
    }

    private static bool HasFilters(IEnumerable<Parameter>? parameters)
    {
        if (parameters == null)
        {
            return false;
        }
        foreach (var parameter in parameters)
        {
            if (parameter?.Value == null)
            {
                continue;
            }
            // User is always in the parameters when the procedure takes it and it is not a filter.
            if (string.Equals((parameter.Name ?? string.Empty).TrimStart('@'), "User", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var text = Convert.ToString(parameter.Value)?.Trim();
            // Empty text, "null" and "false" in any case are treated as no filter, so an unchecked
            // flag still allows caching.
            if (!string.IsNullOrEmpty(text) && !string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) && !string.Equals(text, "false", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false on a missing key or any store error, so the caller falls back to the database.
    /// </summary>
    public bool TryGet(string? key, out ExecuteResponse? response)
    {
        response = null;
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        try
        {
            return _store.TryGet(key, out response);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Query cache read failed, falling back to the database");
            response = null;
            return false;
        }
    }

    public void Store(string? key, string? actionName, ExecuteResponse? response)
    {
        // Never cache an error. Whatever produced it might not hold on the next attempt.
        if (string.IsNullOrEmpty(key) || response == null || response.ErrorMessage != null)
        {
            return;
        }

        try
        {
            var configuration = _configurations.Get(actionName);
            // Turned off or removed while waiting for the database,
            // either way the answer that just came must not be kept.
            if (configuration == null || !configuration.IsActive)
            {
                return;
            }

            // A TTLSeconds of 0 or less is passed on as is; what the store does with it is up to
            // the store.
            _store.Set(key, response, TimeSpan.FromSeconds(configuration.TTLSeconds));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Query cache write failed for {Action}", actionName);
        }
    }

    /// <summary>
    /// The names work both as [GetX] and GetX.
    /// </summary>
    public void Invalidate(string? actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return;
        }

        try
        {
            // Bumping the generation changes every later key for this action, so old entries are
            // never read again and age out by their TTL.
            _store.BumpGeneration(QueryCacheKey.NormalizeActionName(actionName));
            _logger.LogInformation("Query cache invalidated for {Action}", actionName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Query cache invalidation failed for {Action}", actionName);
        }
    }

    public QueryCacheStats GetStats()
    {
        try
        {
            return _store.GetStats();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Query cache stats could not be read");
            // Measurable false tells the caller the other counters are not real.
            return new QueryCacheStats { Store = "unknown", Measurable = false };
        }
    }

    public void ReloadConfiguration()
    {
        _configurations.Invalidate();
        // Already cached answers stay as they are, only newly stored ones pick up the
        // time to live.
    }
}

public class QueryCacheStats
{
    public string? Store { get; set; }
    public bool Measurable { get; set; }
    public int Entries { get; set; }
    public int Rows { get; set; }
    public long RowsLimit { get; set; }
    public long DataBytes { get; set; }
    public long ProcessManagedBytes { get; set; }
    public long ProcessWorkingSetBytes { get; set; }
    public List<QueryCacheActionStats> Actions { get; set; } = new();
}

public class QueryCacheActionStats
{
    public string? ActionName { get; set; }
    public int Entries { get; set; }
    public int Rows { get; set; }
    public long DataBytes { get; set; }
}
