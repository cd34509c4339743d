/*
 * Declares the operations the controller uses to store, process, track and clean up grade files.
 * The nullable returns for the import log and the demo file signal absence, which the controller
 * turns into a 404.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WELSAVAN.Sample.Models;

namespace WELSAVAN.Sample.Services;

public interface IGradesService
{
    Task<string> UploadGradeFileAsync(Stream fileStream, string fileName);
    Task<string> ProcessGradeFileAsync(string fileId, FileIdRequest request, CancellationToken cancellationToken);
    Task<ProcessGradeStatus> GetProcessingStatusAsync(string jobId);
    Task<string?> GetImportLogAsync(string jobId);
    Task DeleteJobAsync(string jobId);
    Task<int> CleanupOrphanedFilesAsync();
    Task<(byte[] FileContent, string FileName)?> GetDemoFileAsync();
}
