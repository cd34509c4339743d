/*
 * Contract for uploading app releases, answering update checks by app code, platform, version and
 * build, and locating downloads.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services;

public interface IAppReleaseService
{
    Task<AppReleaseUploadResult> Upload(AppReleaseUploadRequest request, User user, string baseUrl);
    AppReleaseCheckResponse Check(string appCode, string? platform, string? version, string? build);
    AppReleaseFileLocation? GetDownload(int appReleaseId);
}
