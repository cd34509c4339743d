/*
 * Exposes the grade-file import workflow as HTTP endpoints under api/grades and hands every
 * operation to the injected IGradesService. An upload returns a fileId, and the process-file
 * endpoint requires that id. The status, import-log and delete endpoints pass a route jobId
 * straight through to the service. Each action turns results and exceptions into responses: an
 * ArgumentException becomes a 400 carrying its message, and a FileNotFoundException during
 * processing becomes a 404. Any other exception is logged and returned as a 500 with a fixed
 * message, so exception details never reach the client.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using WELSAVAN.Sample.Models;
using WELSAVAN.Sample.Services;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WELSAVAN.Sample.Controllers;

[ApiController]
[Route("api/grades")]
public class GradesController : Controller
{
    private readonly ILogger<GradesController> _logger;
    private readonly IGradesService _gradesService;

    public GradesController(
        ILogger<GradesController> logger,
        IGradesService gradesService)
    {
        // Null dependencies fail when the controller is constructed instead of on the first
        // request.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gradesService = gradesService ?? throw new ArgumentNullException(nameof(gradesService));
    }

    [AuthorizeAttribute]
    [HttpPost]
    public async Task<IActionResult> UploadGradeFile([FromForm] IFormFile file)
    {
        // A zero-length upload is rejected the same way as a missing one, so the service is never
        // handed an empty stream.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { success = false, message = "No file uploaded" });
        }

        try
        {
            // The service reads the upload stream directly, and the id it returns is the value
            // clients must later send as FileIdRequest.FileId.
            var fileId = await _gradesService.UploadGradeFileAsync(file.OpenReadStream(), file.FileName);
            return Ok(new { fileId, success = true, message = "File uploaded successfully" });
        }
        catch (ArgumentException ex)
        {
            // The service's validation message goes back to the client unchanged; this catch has
            // to come before the general Exception catch, or the code would not compile.
            return BadRequest(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error uploading grade file");
            return StatusCode(500, new { success = false, message = "An error occurred while uploading the file" });
        }
    }

    [AuthorizeAttribute]
    [HttpPost("process-file")]
    public async Task<IActionResult> ProcessGradeFile([FromBody] FileIdRequest request)
    {
        // Whitespace-only ids are treated as missing, so they never reach the service.
        if (request == null || string.IsNullOrWhiteSpace(request.FileId))
        {
            return BadRequest(new { success = false, message = "FileId is required" });
        }

        try
        {
            // The whole request object goes to the service along with the id, so options such as
            // ProcessAllRows reach it; the returned string becomes the response message.
            var statusMessage = await _gradesService.ProcessGradeFileAsync(request.FileId, request, CancellationToken.None);

            return Ok(new { success = true, message = statusMessage });
        }
        catch (FileNotFoundException)
        {
            // A file id with no stored file is reported as 404, separately from validation
            // failures.
            return NotFound(new { success = false, message = "File not found" });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { success = false, message = ex.Message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing grade file");
            return StatusCode(500, new { success = false, message = "An error occurred while processing the file" });
        }
    }

    [AuthorizeAttribute]
    [HttpGet("processing-status/{jobId}")]
    public async Task<IActionResult> GetProcessingStatus(string jobId)
    {
        try
        {
            // The jobId is not checked here; the service alone decides what a valid id is.
            var status = await _gradesService.GetProcessingStatusAsync(jobId);

            // If status is null, the job either doesn't exist or was deleted after completion
            if (status == null)
            {
                return NotFound(new { success = false, message = "Job not found or already completed." });
            }

            // The status object is serialized as-is, so this body has ProgressPercent,
            // CurrentStatus, IsComplete and Result instead of the success/message envelope the
            // other actions use.
            return Ok(status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting processing status for job {JobId}", jobId);
            return StatusCode(500, new { success = false, message = "An error occurred while getting the processing status" });
        }
    }

    [AuthorizeAttribute]
    [HttpGet("import-log/{jobId}")]
    public async Task<IActionResult> DownloadImportLog(string jobId)
    {
        try
        {
            var logContent = await _gradesService.GetImportLogAsync(jobId);
            // A null log yields a bare 404 with no JSON body, unlike the other not-found
            // responses.
            if (logContent == null)
            {
                return NotFound();
            }

            // The log text is encoded as UTF-8 and sent as an attachment named after the job, so
            // job "abc" downloads as import_log_abc.txt.
            var bytes = System.Text.Encoding.UTF8.GetBytes(logContent);
            return File(bytes, "text/plain", $"import_log_{jobId}.txt");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading import log for job {JobId}", jobId);
            return StatusCode(500, new { success = false, message = "An error occurred while downloading the import log" });
        }
    }

    [AuthorizeAttribute]
    [HttpDelete("job/{jobId}")]
    public async Task<IActionResult> DeleteJob(string jobId)
    {
        try
        {
            // Returns 200 with no body whenever the service call completes; this action does not
            // tell apart a missing job from a deleted one.
            await _gradesService.DeleteJobAsync(jobId);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting job {JobId}", jobId);
            return StatusCode(500, new { success = false, message = "An error occurred while deleting the job" });
        }
    }

    [AuthorizeAttribute]
    [HttpPost("cleanup-orphaned-files")]
    public async Task<IActionResult> CleanupOrphanedFiles()
    {
        try
        {
            var deletedCount = await _gradesService.CleanupOrphanedFilesAsync();
            // The count appears both as a field and in the message, so 3 gives "Cleaned up 3
            // orphaned files".
            return Ok(new { success = true, deletedCount, message = $"Cleaned up {deletedCount} orphaned files" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning up orphaned files");
            return StatusCode(500, new { success = false, message = "An error occurred while cleaning up orphaned files" });
        }
    }

    [AuthorizeAttribute]
    [HttpGet("download-demo")]
    public async Task<IActionResult> DownloadDemo()
    {
        try
        {
            var result = await _gradesService.GetDemoFileAsync();
            // The result is a nullable tuple; null means there is no demo file, so Value is only
            // read after this check.
            if (result == null)
            {
                return NotFound(new { success = false, message = "Demo file not found" });
            }

            return File(result.Value.FileContent, "text/csv", result.Value.FileName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error downloading demo file");
            return StatusCode(500, new { success = false, message = "An error occurred while downloading the demo file" });
        }
    }
}
