/*
 * Runs a named server-side method for the calling user and returns its result. The method name
 * comes from the route and the arguments from the body. After a successful run, it works out which
 * cached procedure results the method affects, drops them from the query cache and pushes a
 * notification for each one through the SignalR hub. That follow-up work runs in the background,
 * so the response does not wait for it. The user is read from HttpContext.Items, and a missing
 * user gets 401.
 */
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using WELSAVAN.Core.API.Services.Cache;
using WELSAVAN.Core.API.Services.RealTime;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("[controller]")]
public class ActionController : ControllerBase
{
    private  IExecutionService executionService;
    private  IExportService exportService;
    private readonly IConfiguration _configuration;
    private  IImportService importService;
    private readonly ILogger<ActionController> logger;
    private readonly IActionDescriptorCollectionProvider actionDescriptorCollectionProvider;
    private FileStorageService _fileStorageService;
    private readonly IHubContext<RealTimeHub> _hubContext;
    private readonly SpInvalidationService _spInvalidationService;
    /// <summary>
    /// Optional because the constructor parameter defaults to null, so the controller still builds
    /// when no query cache is registered; invalidation then only sends notifications.
    /// </summary>
    private readonly QueryCacheService? _queryCache;

    public ActionController(ILogger<ActionController> logger,
        IExecutionService executionService,
        IExportService exportService,
        IImportService importService,
        IActionDescriptorCollectionProvider actionDescriptorCollectionProvider, FileStorageService fileStorageService,
        IConfiguration configuration, IHubContext<RealTimeHub> hubContext,
        SpInvalidationService spInvalidationService, QueryCacheService? queryCache = null)
    {
        this.logger = logger;
        this.executionService = executionService;
        this.exportService = exportService;
        this.importService = importService;
        this.actionDescriptorCollectionProvider =
            actionDescriptorCollectionProvider; // Ensure this is not null in DI setup.
        _fileStorageService = fileStorageService;
        _configuration = configuration;
        _hubContext = hubContext;
        _spInvalidationService = spInvalidationService;
        _queryCache = queryCache;
    }
 

    [Authorize]
    [HttpPost("{method}")]
    public IActionResult Execute(string method, [FromBody] ExecuteRequestV2 model)
    {
        // The target method is taken from the route segment, not the body, and the V2 body is
        // copied into the V1 request shape the execution service accepts.
        var modelV1 = new ExecuteRequest
        {
            Method = method,
            Parameters = model.Parameters,
            CommandTimeout = model.CommandTimeout,
            InvalidateCache = model.InvalidateCache
        };

        try
        {
            var user = (User?)HttpContext.Items["User"];
            if (user == null) return Unauthorized("Not authorized");

            var result = executionService.Execute(modelV1, user);
            // A null ErrorMessage is the success signal; any message becomes a 400 below.
            if (result.ErrorMessage == null)
            {
                // Fire-and-forget the cache invalidation and the SignalR broadcast
                // so post-commit work lands off the response path.
                var shutdownToken = HttpContext.RequestServices
                    .GetRequiredService<IHostApplicationLifetime>()
                    .ApplicationStopping;
                // Ok is returned before this finishes, so a client reading right after the
                // response may still get cached data until the invalidation lands.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (_hubContext == null) return;
                        // Gives the procedure names whose results depend on what this method
                        // changed; an empty list means no invalidation or broadcast.
                        var invalidatedSps = await _spInvalidationService.GetInvalidatedSpsAsync(modelV1.Method);
                        foreach (var spName in invalidatedSps)
                        {
                            // Each stale entry is removed before its notification goes out, so a
                            // client that refetches on the notification does not get the old
                            // cached value.
                            _queryCache?.Invalidate(spName);
                            await RealtimeTopics.NotifyInvalidatedAsync(_hubContext, spName);
                        }
                    }
                    catch (Exception signalREx)
                    {
                        // Nothing awaits this task, so the error is only logged, and any names
                        // left in the loop are skipped.
                        logger.LogError(signalREx, "Error sending SignalR message");
                    }
                }, shutdownToken);

                return Ok(result);
            }

            return BadRequest(new ErrorResponse<string>( result.ErrorMessage));
        }
        catch (Exception ex)
        {
            // The procedure name is logged for tracing, and the exception message goes back to the
            // caller in the 400 body.
            logger.LogError(ex, "Proc: {Proc}", modelV1.Method);

            return BadRequest(new ErrorResponse<string>(ex.Message));
        }
    }

}
