/*
 * Contract for uploading app releases for a user, checking an app version and build on a platform,
 * and finding a release's download.
 */
using WELSAVAN.Core.API.Models;
using System.Threading.Tasks;

namespace WELSAVAN.Core.API.Services
{
    public interface IAppReleaseService
    {
        Task<AppReleaseUploadResult> Upload(AppReleaseUploadRequest request, User user, string baseUrl);
        AppReleaseCheckResponse Check(string appCode, string platform, string version, string build);
        AppReleaseFileLocation GetDownload(int appReleaseId);
    }
}
