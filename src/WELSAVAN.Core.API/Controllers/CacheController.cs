/*
 * Lets an authenticated user read query cache statistics and drop the cached results of one
 * action, named directly or found by its numeric id. An id is resolved by running
 * SYSTEM.GetQueryCacheConfigurations through the execution service without a user and searching
 * the second result table for a matching row. Both actions return 401 without a user in
 * HttpContext.Items and 400 with the exception message on failure.
 */
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using WELSAVAN.Core.API.Services.Cache;
using Microsoft.AspNetCore.Mvc;

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("[controller]")]
public class CacheController : ControllerBase
{
    private readonly QueryCacheService _queryCache;
    private readonly IExecutionService _executionService;
    private readonly ILogger<CacheController> _logger;

    public CacheController(
        QueryCacheService queryCache,
        IExecutionService executionService,
        ILogger<CacheController> logger)
    {
        _queryCache = queryCache;
        _executionService = executionService;
        _logger = logger;
    }

    [Authorize]
    [HttpGet("stats")]
    public IActionResult Stats()
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
                return Unauthorized("Not authorized");

            return Ok(_queryCache.GetStats());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Query cache stats");
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    /// <summary>
    /// With no route template, this action answers POST to the controller route itself.
    /// </summary>
    [Authorize]
    [HttpPost]
    public IActionResult Invalidate([FromBody] InvalidateCacheRequest? model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
                return Unauthorized("Not authorized");

            // A non-blank ActionName takes precedence: ActionId is looked up only when the name is
            // blank, so an id sent with a name is never checked against it.
            if (model == null || (string.IsNullOrWhiteSpace(model.ActionName) && model.ActionId is null))
                return BadRequest(new { ErrorMessage = "Either ActionName or ActionId is required" });

            var actionName = string.IsNullOrWhiteSpace(model.ActionName)
                ? ResolveActionName(model.ActionId!.Value)
                : model.ActionName;

            // A blank result means no row matched the id; since this path needs a blank
            // ActionName, ActionId is non-null in the message.
            if (string.IsNullOrWhiteSpace(actionName))
                return BadRequest(new { ErrorMessage = $"ActionId {model.ActionId} does not exist" });

            _queryCache.Invalidate(actionName);
            _logger.LogInformation(
                "User {User} invalidated the query cache for {Action}",
                user.Username,
                actionName);

            // DateTime.Now gives server local time, not UTC.
            return Ok(new { ActionName = actionName, InvalidatedAt = DateTime.Now });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Invalidate cache");
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    /// <summary>
    /// Example: if the second table holds a row with ActionId 7 and ActionName "A",
    /// ResolveActionName(7) returns "A". A missing table, no matching row or a non-string
    /// ActionName gives null, while an ActionId value Convert.ToInt32 cannot convert throws into
    /// the caller's catch.
    /// </summary>
    private string? ResolveActionName(int actionId)
    {
        var response = _executionService.ExecuteWithoutUser(new ExecuteRequest
        {
            Method = "SYSTEM.GetQueryCacheConfigurations",
            Parameters = new List<Parameter>()
        });

        // Index 1 is the second table, and ElementAtOrDefault gives null instead of throwing when
        // fewer tables come back.
        var table = response?.Tables?.ElementAtOrDefault(1);
        var row = table?.Rows?.FirstOrDefault(r =>
            r.TryGetValue("ActionId", out var id) && id != null && Convert.ToInt32(id) == actionId);

        return row?.TryGetValue("ActionName", out var name) == true ? name as string : null;
    }
}
