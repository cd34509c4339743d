using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace WELSAVAN.Core.API.Controllers;

/// <summary>
/// Application release (browser-client version) management: upload an APK,
/// check for a newer release, and download the APK.
/// </summary>
[Controller]
[Route("appReleases")]
public class AppReleasesController : ControllerBase
{
    // 300 MB upload limit.
    private const long MaxApkBytes = 300L * 1024L * 1024L;
    private const string ApkContentType = "application/vnd.android.package-archive";

    private readonly IAppReleaseService _appReleaseService;
    private readonly ILogger<AppReleasesController> _logger;

    public AppReleasesController(IAppReleaseService appReleaseService, ILogger<AppReleasesController> logger)
    {
        _appReleaseService = appReleaseService;
        _logger = logger;
    }

    /// <summary>
    /// Upload an application APK on behalf of the current user.
    /// </summary>
    [Authorize]
    [HttpPost]
    [RequestSizeLimit(MaxApkBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxApkBytes)]
    public async Task<IActionResult> Upload([FromForm] AppReleaseUploadRequest model)
    {
        try
        {
            // The user object is read from the request items rather than from the claims
            // principal, so this endpoint depends on whatever earlier step stores it under the
            // "User" key.
            var user = (User)HttpContext.Items["User"]!;
            if (user == null)
                return Unauthorized("Not authorized");

            var baseUrl = WELSAVAN.Core.API.Helpers.HttpHelpers.GetBaseUrl(Request);
            var result = await _appReleaseService.Upload(model, user, baseUrl);
            // Only 200 and 403 from the service map to their own status codes; every other result,
            // including 404-like failures, reaches the client as 400 with the service message.
            return result.StatusCode switch
            {
                200 => Ok(result.Release),
                403 => StatusCode(403, new Response<string>(result.Message)),
                _ => BadRequest(new Response<string>(result.Message))
            };
        }
        catch (Exception ex)
        {
            // The model may be null when form binding fails, hence the null-conditional access in
            // the log arguments.
            _logger.LogError(ex, "App release upload failed for {AppCode} {Version}", model?.AppCode, model?.Version);
            return BadRequest(new Response<string>(ex.Message));
        }
    }

    /// <summary>
    /// Check for an application release update for appCode + platform, given
    /// the client's current version and build.
    /// </summary>
    [Authorize]
    [HttpGet("check")]
    public IActionResult Check(
        [FromQuery] string appCode,
        [FromQuery] string platform,
        [FromQuery] string? version,
        [FromQuery] string? build)
    {
        // Release checks must never be served from a cache.
        Response.Headers[HeaderNames.CacheControl] = "no-store";

        // Version and build may be absent, but appCode and platform are needed to select a release
        // line.
        if (string.IsNullOrWhiteSpace(appCode) || string.IsNullOrWhiteSpace(platform))
            return BadRequest(new Response<string>("appCode and platform are required"));

        try
        {
            var update = _appReleaseService.Check(appCode, platform, version, build);
            return Ok(update);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "App release check failed for {AppCode} {Platform}", appCode, platform);
            return StatusCode(500, new Response<string>("Release check failed"));
        }
    }

    /// <summary>
    /// Download an application APK by id; served as an APK so the client sees
    /// the standard Android package content-type and filename.
    /// </summary>
    [Authorize]
    [HttpGet("{id:int}/download")]
    public IActionResult Download(int id)
    {
        AppReleaseFileLocation? location;
        try
        {
            location = _appReleaseService.GetDownload(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "App release download lookup failed for {AppReleaseId}", id);
            return StatusCode(500, new Response<string>("Release download failed"));
        }

        // A null location means no release with this id; lookup errors are already answered with
        // 500 above.
        if (location == null)
            return NotFound(new Response<string>($"Release {id} not found"));

        // The SHA-256 of the release is sent as a strong ETag and the file's write time as
        // Last-Modified, so a client can revalidate or resume a partial download; range processing
        // lets an interrupted 300 MB transfer continue instead of restarting.
        return PhysicalFile(
            location.FullPath,
            contentType: ApkContentType,
            fileDownloadName: location.DownloadFileName,
            lastModified: new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(location.FullPath)),
            entityTag: new EntityTagHeaderValue($"\"{location.Release.Sha256}\""),
            enableRangeProcessing: true);
    }

}
