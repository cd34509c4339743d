/*
 * Serves the authenticated backend endpoints. Each one hands the request and the calling user to
 * an execution, import, export or file-storage service, then turns the service's result into an
 * HTTP response. Every action reads the user from HttpContext.Items["User"] and returns 401 when
 * it is absent. A service result without an error gives 200, one with an error gives 400 with an
 * ErrorMessage body, and a thrown exception also gives 400 carrying its message. After a
 * successful Execute, a background task drops cached query results and sends a SignalR
 * notification for each name SpInvalidationService lists for the executed method.
 */
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using WELSAVAN.Core.API.Services.Cache;
using WELSAVAN.Core.API.Services.RealTime;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("[controller]")]
public class BackendController : ControllerBase
{
    private readonly IConfiguration _configuration;
    private IExecutionService executionService;
    private IExportService exportService;
    private IImportService importService;
    private readonly ILogger<BackendController> logger;
    private readonly IActionDescriptorCollectionProvider actionDescriptorCollectionProvider;
    private FileStorageService _fileStorageService;
    private readonly IHubContext<RealTimeHub> _hubContext;
    private readonly SpInvalidationService _spInvalidationService;
    /// <summary>
    /// Optional: the constructor defaults it to null when no QueryCacheService is available, so
    /// every use goes through the null-conditional operator.
    /// </summary>
    private readonly QueryCacheService? _queryCache;

    public BackendController(
        ILogger<BackendController> logger,
        IExecutionService executionService,
        IExportService exportService,
        IImportService importService,
        IActionDescriptorCollectionProvider actionDescriptorCollectionProvider,
        FileStorageService fileStorageService,
        IConfiguration configuration,
        IHubContext<RealTimeHub> hubContext,
        SpInvalidationService spInvalidationService,
        QueryCacheService? queryCache = null)
    {
        this.logger = logger;
        this.executionService = executionService;
        this.exportService = exportService;
        this.importService = importService;
        this.actionDescriptorCollectionProvider = actionDescriptorCollectionProvider;
        _fileStorageService = fileStorageService;
        _configuration = configuration;
        _hubContext = hubContext;
        _spInvalidationService = spInvalidationService;
        _queryCache = queryCache;
    }

    [HttpGet("routes")]
    public IActionResult GetAllRoutes()
    {
        // Only attribute-routed actions are listed. Missing action or controller route values
        // become "n/a", and HttpMethod is the first verb of the first HttpMethodActionConstraint,
        // or null for an action with no verb attribute.
        var routes = actionDescriptorCollectionProvider.ActionDescriptors.Items
    .Where(ad => ad.AttributeRouteInfo != null)  // fiter route path [Route()] and HttpMethod [HttpPost] [HttpGet]
    .Select(x => new
    {
        MethodName = x.RouteValues.ContainsKey("action") ? x.RouteValues["action"] : "n/a",
        Controller = x.RouteValues.ContainsKey("controller") ? x.RouteValues["controller"] : "n/a",
        RouteName = x.AttributeRouteInfo.Name ?? "n/a",
        Path = x.AttributeRouteInfo.Template ?? "n/a",
        HttpMethod = x.ActionConstraints?.OfType<Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint>().FirstOrDefault()?.HttpMethods.First()
    }).ToList();

        return Ok(routes);
    }

    [Authorize]
    [HttpPost]
    [Route("Execute")]
    public IActionResult Execute(ExecuteRequest model)
    {
        try
        {
            // A missing item casts to a null User instead of throwing, and the check below turns
            // that into 401; every action in this controller repeats this pattern.
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            ExecuteResponse response = executionService.Execute(model, user);
            // A null ErrorMessage is the only success signal the service gives; any non-null text,
            // even an empty one, leads to 400.
            if (response.ErrorMessage == null)
            {
                // Task.Run uses this token only to keep the work from starting once shutdown has
                // begun; it does not stop a task that is already running.
                var cancellationToken = HttpContext.RequestServices
                    .GetRequiredService<IHostApplicationLifetime>()
                    .ApplicationStopping;

                // The task is not awaited, so the 200 response goes out before invalidation or
                // notification finishes, and their failures are only logged by the catch below,
                // never reported to the caller.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (_hubContext != null)
                        {
                            var spsToInvalidate = await _spInvalidationService.GetInvalidatedSpsAsync(model.Method);
                            foreach (var sp in spsToInvalidate)
                            {
                                // The cached entry is dropped before clients are notified, so a
                                // client that refetches on the notification does not get the old
                                // cached result.
                                _queryCache?.Invalidate(sp);
                                await RealtimeTopics.NotifyInvalidatedAsync(_hubContext, sp);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error sending SignalR message");
                    }
                }, cancellationToken);
                return Ok(response);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            // Any exception thrown in the try block becomes 400 with the raw exception message,
            // and the requested method name is logged.
            logger.LogError(ex, "Proc: {Proc}", model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("ExecuteJSON")]
    [Produces("application/json")]
    public IActionResult ExecuteJSON(ExecuteRequest model)        
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // Same flow as Execute, but through ExecuteJSON and without the background cache
            // invalidation and notification.
            ExecuteJSONReponse response = executionService.ExecuteJSON(model, user);
            if (response.ErrorMessage == null)
            {
                return Ok(response);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Proc: {Proc}", model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("Import")]
    public IActionResult Import([FromForm] ImportRequest model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // The model is bound from form fields rather than from a JSON body, because of
            // [FromForm] on the parameter.
            ImportResponse response = importService.Import(model, user);
            if (response.ErrorMessage == null)
            {
                return Ok(response);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Import Method: " + model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("Export")]
    public IActionResult Export(ExportRequest model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            ExportResponse response = exportService.Export(model, user);
            if (response.ErrorMessage == null)
            {
                // On success the service's stream is sent as an attachment named by the request's
                // FileName, and the file result disposes the stream after writing it.
                return File(response.Stream!, "application/force-download", model.FileName);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Export Proc: {Proc}", model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("ExportExcel")]
    public IActionResult ExportExcel(ExportComplexRequest model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // Same response handling as Export, but with the ExportComplexRequest model.
            ExportResponse response = exportService.Export(model, user);
            if (response.ErrorMessage == null)
            {
                return File(response.Stream!, "application/force-download", model.FileName);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ExportExcel Proc: {Proc}", model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("ExportExcelJSON")]
    public IActionResult ExportExcelJSON(ExportComplexRequest model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // Calling ExportFromJSON is the only difference from ExportExcel; the log message
            // below reuses the ExportExcel label.
            ExportResponse response = exportService.ExportFromJSON(model, user);
            if (response.ErrorMessage == null)
            {
                return File(response.Stream!, "application/force-download", model.FileName);
            }
            return BadRequest(new { ErrorMessage = response.ErrorMessage });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ExportExcel Proc: {Proc}", model.Method);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpPost]
    [Route("uploadFiles")]
    public async Task<IActionResult> UploadFile([FromForm] UploadFileRequest model)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            string baseUrl = HttpHelpers.GetBaseUrl(Request);
            ActionResponse response = await _fileStorageService.UploadFile(model, user, baseUrl);
            // Unlike the other actions, failure here is signalled by Success being false with the
            // error text in Result, and exceptions are returned without being logged.
            if (response.Success)
            {
                return Ok(response);
            }
            return BadRequest(new { ErrorMessage = response.Result });
        }
        catch (Exception ex)
        {
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpGet]
    [Route("uploadFolders")]
    public async Task<IActionResult> GetUploadFolders()
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // Whatever the service returns is sent as 200; only an exception gives 400.
            var result = await _fileStorageService.GetUploadFolders(user);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpGet("files/{fileId}/download")]
    public async Task<IActionResult> DownloadFile(int fileId)
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // The service resolves fileId for this user to a path on disk, and any exception it
            // throws ends up in the catch below as 400.
            string filePath = await _fileStorageService.DownloadFile(fileId, user);

            // Read file to MemoryStream FIRST, before returning the IActionResult
            // This ensures the stream is completely independent and won't be disposed
            var memoryStream = new MemoryStream();
            // The whole file is buffered in memory, so memory use grows with file size, and
            // FileMode.Open throws if the file no longer exists at that path.
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                await fileStream.CopyToAsync(memoryStream);
            }
            memoryStream.Position = 0; // Reset position for reading

            // Now return the File result with the independent MemoryStream
            return File(memoryStream, "application/octet-stream", Path.GetFileName(filePath));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to download fileId {FileId}", fileId);
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }

    [Authorize]
    [HttpGet("ih-path")]
    public IActionResult GetIh100020Path()
    {
        try
        {
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
            {
                return Unauthorized("Not authorized");
            }

            // The null-forgiving operator only silences the compiler; a missing setting still puts
            // a null value into the 200 response.
            string path = _configuration["AppSettings:IH_100020_DB_Path"]!;
            return Ok(path);
        }
        catch (Exception ex)
        {
            return BadRequest(new { ErrorMessage = ex.Message });
        }
    }
}
