using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// App releases: APKs stored below the uploads folder, recorded through the APP procedures.
    /// </summary>
    public class AppReleaseService : IAppReleaseService
    {
        private const string UploadProcedure = "APP.InsertAppRelease";

        private readonly IExecutionService executionService;
        private readonly string releasesRoot;

        public AppReleaseService(IExecutionService executionService, IOptions<AppSettings> appSettings, IWebHostEnvironment environment)
        {
            this.executionService = executionService;
            releasesRoot = Path.GetFullPath(Path.Combine(environment.ContentRootPath, appSettings.Value.UploadsFolder ?? "Uploads", "releases"));
        }

        public async Task<AppReleaseUploadResult> Upload(AppReleaseUploadRequest request, User user, string baseUrl)
        {
            var allowed = executionService.IsUserAllowedTo(UploadProcedure, user);
            if (!allowed.IsAllowed)
            {
                return new AppReleaseUploadResult { StatusCode = 403, Message = allowed.ErrorMessage ?? "Not allowed to publish releases" };
            }

            if (request?.File == null || request.File.Length == 0)
            {
                return new AppReleaseUploadResult { StatusCode = 400, Message = "An APK file is required" };
            }

            if (string.IsNullOrWhiteSpace(request.AppCode) || string.IsNullOrWhiteSpace(request.Platform) || string.IsNullOrWhiteSpace(request.Version) || string.IsNullOrWhiteSpace(request.Build))
            {
                return new AppReleaseUploadResult { StatusCode = 400, Message = "AppCode, Platform, Version and Build are required" };
            }

            var fileName = Path.GetFileName($"{request.AppCode}-{request.Platform}-{request.Version}-{request.Build}.apk");
            Directory.CreateDirectory(releasesRoot);
            var fullPath = Path.Combine(releasesRoot, fileName);
            string sha256;
            using (var stream = new FileStream(fullPath, FileMode.Create))
            {
                await request.File.CopyToAsync(stream);
                stream.Position = 0;
                sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
            }

            var response = executionService.ExecuteWithoutUser(new ExecuteRequest
            {
                Method = UploadProcedure,
                Parameters = new List<Parameter>
                {
                    new Parameter { Name = "AppCode", Value = request.AppCode },
                    new Parameter { Name = "Platform", Value = request.Platform },
                    new Parameter { Name = "Version", Value = request.Version },
                    new Parameter { Name = "Build", Value = request.Build },
                    new Parameter { Name = "FileName", Value = fileName },
                    new Parameter { Name = "Sha256", Value = sha256 },
                    new Parameter { Name = "SizeBytes", Value = request.File.Length },
                    new Parameter { Name = "BaseUrl", Value = baseUrl },
                    new Parameter { Name = "User", Value = user.Username }
                }
            });
            if (response.ErrorMessage != null)
            {
                return new AppReleaseUploadResult { StatusCode = 400, Message = response.ErrorMessage };
            }

            return new AppReleaseUploadResult { StatusCode = 200, Message = "Release uploaded", Release = ReadReleases(response).FirstOrDefault() };
        }

        public AppReleaseCheckResponse Check(string appCode, string? platform, string? version, string? build)
        {
            var latest = ReadReleases(Run("APP.GetLatestAppRelease", new Parameter { Name = "AppCode", Value = appCode }, new Parameter { Name = "Platform", Value = platform })).FirstOrDefault();
            return new AppReleaseCheckResponse { Release = latest, UpdateAvailable = latest != null && IsNewer(latest, version, build) };
        }

        public AppReleaseFileLocation? GetDownload(int appReleaseId)
        {
            var release = ReadReleases(Run("APP.GetAppRelease", new Parameter { Name = "Id", Value = appReleaseId })).FirstOrDefault();
            return release == null ? null : new AppReleaseFileLocation
            {
                Release = release,
                FullPath = Path.Combine(releasesRoot, release.FileName),
                DownloadFileName = release.FileName
            };
        }

        /// <summary>
        /// Versions compare as versions (1.10 is after 1.9), then builds as numbers.
        /// </summary>
        private static bool IsNewer(AppRelease release, string? version, string? build)
        {
            if (!System.Version.TryParse(version, out var current) || !System.Version.TryParse(release.Version, out var latest))
            {
                return !string.Equals(release.Version, version, StringComparison.OrdinalIgnoreCase);
            }

            if (latest != current)
            {
                return latest > current;
            }

            return long.TryParse(release.Build, out var latestBuild) && long.TryParse(build, out var currentBuild) && latestBuild > currentBuild;
        }

        private ExecuteResponse Run(string procedure, params Parameter[] parameters)
        {
            var response = executionService.ExecuteWithoutUser(new ExecuteRequest { Method = procedure, Parameters = parameters.ToList() });
            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }

            return response;
        }

        private static IEnumerable<AppRelease> ReadReleases(ExecuteResponse response)
        {
            return (response.Tables.FirstOrDefault()?.Rows ?? new List<Dictionary<string, object>>()).Select(row => new AppRelease
            {
                Id = Convert.ToInt32(row["Id"]),
                AppCode = row["AppCode"] as string,
                Platform = row["Platform"] as string,
                Version = row["Version"] as string,
                Build = row["Build"] as string,
                FileName = row["FileName"] as string,
                Sha256 = row["Sha256"] as string,
                SizeBytes = Convert.ToInt64(row["SizeBytes"]),
                DownloadUrl = row["DownloadUrl"] as string,
                UploadedBy = row["UploadedBy"] as string,
                UploadedAt = Convert.ToDateTime(row["UploadedAt"])
            });
        }
    }
}
