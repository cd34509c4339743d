/*
 * Fetches a file from a configured remote origin and streams it back to the caller under a new
 * name. The url query value is percent-decoded when it contains '%'. It is then accepted only when
 * it parses as an absolute URI whose origin is listed, and the remote body is passed through as
 * octet-stream.
 */
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace WELSAVAN.Core.API.Controllers;

/// <summary>
/// [Controller] is used rather than [ApiController], so invalid model state gives no automatic 400
/// and the simple parameters bind from query, route or form values.
/// </summary>
[Controller]
[Route("files")]
public class FileController : ControllerBase
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<FileController> _logger;
    private FileStorageService _fileStorageService;

    public FileController(ILogger<FileController> logger, FileStorageService fileStorageService, IConfiguration configuration)
    {
        _logger = logger;
        _fileStorageService = fileStorageService;
        _configuration = configuration;
    }

    [HttpGet("GetAndRename")]
    public async Task<IActionResult> GetAndRename(string url, string newFilename)
    {
        try
        {
            // Decode URL if it contains encoded characters to prevent errors
            if (url.Contains("%"))
            {
                url = Uri.UnescapeDataString(url);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to decode URL: {Url}, Error: {Error}", url, ex.Message);
            // Continue with original URL if decoding fails
        }

        // Only the origins that AppSettings:DownloadOrigins lists are fetched, and redirects are not
        // followed, so a caller cannot reach other hosts through the server.
        var allowedOrigins = _configuration.GetSection("AppSettings:DownloadOrigins").Get<string[]>() ?? new string[] { };
        // GetLeftPart(UriPartial.Authority) yields scheme, host and any non-default port with no
        // trailing slash, so configured entries must be written in that form; the comparison
        // ignores case.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !allowedOrigins.Contains(uri.GetLeftPart(UriPartial.Authority), StringComparer.OrdinalIgnoreCase))
        {
            return BadRequest();
        }

        using var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

        // With redirects off, a 3xx from the origin is not a success status and ends as 404, as do
        // 4xx and 5xx answers.
        if (!response.IsSuccessStatusCode)
        {
            return NotFound();
        }

        _logger.LogInformation("File downloaded. {FileName} - {url}", newFilename, url);
        // ResponseHeadersRead left the body unread, so this stream is copied to the client as it
        // arrives, without being buffered first.
        var stream = await response.Content.ReadAsStreamAsync();
        return File(stream, "application/octet-stream", newFilename);
    }
}
