/*
 * Reports a version fingerprint of the deployed front end: the lowercase hex SHA-256 of its
 * index.html plus the file's last write time in UTC. The file is located from
 * SpaStaticFilesOptions.RootPath, which defaults to ClientApp/dist, and a relative root is
 * resolved against the content root. No-cache headers keep caches from handing a polling client an
 * old answer, so a changed hash marks a new build.
 */
using System.Security.Cryptography;
using WELSAVAN.Core.API.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SpaServices.StaticFiles;
using Microsoft.Extensions.Options;

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("frontend")]
public class FrontendVersionController : ControllerBase
{
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<FrontendVersionController> _logger;
    private readonly SpaStaticFilesOptions _spaStaticFilesOptions;

    public FrontendVersionController(
        IWebHostEnvironment environment,
        ILogger<FrontendVersionController> logger,
        IOptions<SpaStaticFilesOptions> spaStaticFilesOptions)
    {
        _environment = environment;
        _logger = logger;
        _spaStaticFilesOptions = spaStaticFilesOptions.Value;
    }

    [HttpGet("version")]
    public IActionResult GetVersion()
    {
        try
        {
            var indexHtmlPath = GetIndexHtmlPath();

            // A missing file gives 404. Any read or hash error gives 500 with a fixed message, and
            // the exception detail goes only to the log.
            if (!System.IO.File.Exists(indexHtmlPath))
            {
                return NotFound(new { ErrorMessage = "Frontend index.html was not found" });
            }

            var hash = ComputeSha256(indexHtmlPath);
            var updatedAtUtc = System.IO.File.GetLastWriteTimeUtc(indexHtmlPath);
            Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            Response.Headers["Pragma"] = "no-cache";
            Response.Headers["Expires"] = "0";

            return Ok(new
            {
                Hash = hash,
                UpdateDateTime = updatedAtUtc
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unable to compute frontend version hash");
            return StatusCode(500, new { ErrorMessage = "Unable to compute frontend version hash" });
        }
    }

    private string GetIndexHtmlPath()
    {
        var rootPath = _spaStaticFilesOptions.RootPath;

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            rootPath = "ClientApp/dist";
        }

        // Example: a root of ClientApp/dist under content root /app gives
        // /app/ClientApp/dist/index.html, while an absolute root is used unchanged.
        var resolvedRootPath = Path.IsPathRooted(rootPath)
            ? rootPath
            : Path.Combine(_environment.ContentRootPath, rootPath);

        return Path.Combine(resolvedRootPath, "index.html");
    }

    /// <summary>
    /// Reads the whole file into memory and returns 64 lowercase hex characters, so any byte change
    /// in index.html changes the result.
    /// </summary>
    private static string ComputeSha256(string filePath)
    {
        var bytes = System.IO.File.ReadAllBytes(filePath);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
