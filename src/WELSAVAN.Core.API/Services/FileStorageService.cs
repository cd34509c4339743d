using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Stores uploaded files below AppSettings:UploadsFolder (served at /uploads) and records them
    /// in the database.
    /// </summary>
    public class FileStorageService
    {
        private readonly IExecutionService executionService;
        private readonly string uploadsRoot;

        public FileStorageService(IExecutionService executionService, IOptions<AppSettings> appSettings, IWebHostEnvironment environment)
        {
            this.executionService = executionService;
            // Resolved like the /uploads static files in UseWelsavanRouting.
            uploadsRoot = Path.GetFullPath(Path.Combine(environment.ContentRootPath, appSettings.Value.UploadsFolder ?? "Uploads"));
        }

        public async Task<ActionResponse> UploadFile(UploadFileRequest request, User user, string baseUrl)
        {
            var folderName = request.FolderName;
            if (request.FolderId != null)
            {
                folderName = (await GetUploadFolders(user)).FirstOrDefault(f => f.folderId == request.FolderId)?.folderName;
                if (folderName == null)
                {
                    return new ActionResponse { Success = false, Result = $"Folder {request.FolderId} does not exist" };
                }
            }

            folderName = Path.GetFileName(folderName ?? string.Empty);
            var uploaded = new List<UploadedFileData>();
            foreach (var file in request.Files)
            {
                var fileName = Path.GetFileName(file.FileName);
                var relativePath = string.IsNullOrEmpty(folderName) ? fileName : folderName + "/" + fileName;
                var fullPath = Path.Combine(uploadsRoot, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                using (var stream = new FileStream(fullPath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }

                var response = executionService.Execute(new ExecuteRequest
                {
                    Method = "SYSTEM.InsertUploadedFile",
                    Parameters = new List<Parameter>
                    {
                        new Parameter { Name = "FileName", Value = fileName },
                        new Parameter { Name = "RelativePath", Value = relativePath },
                        new Parameter { Name = "FolderName", Value = folderName }
                    }
                }, user);
                if (response.ErrorMessage != null)
                {
                    return new ActionResponse { Success = false, Result = response.ErrorMessage };
                }

                uploaded.Add(new UploadedFileData { FileName = fileName, FilePath = baseUrl + "/uploads/" + relativePath, RelativePath = relativePath });
            }

            return new ActionResponse { Success = true, Result = uploaded };
        }

        public Task<List<UploadFolder>> GetUploadFolders(User user)
        {
            var response = executionService.Execute(new ExecuteRequest { Method = "SYSTEM.GetUploadFolders" }, user);
            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }

            return Task.FromResult(response.Tables.FirstOrDefault()?.Rows
                .Select(row => new UploadFolder { folderId = Convert.ToInt32(row["FolderId"]), folderName = row["FolderName"] as string })
                .ToList() ?? new List<UploadFolder>());
        }

        /// <summary>
        /// The full path of a stored file; throws for an unknown id.
        /// </summary>
        public Task<string> DownloadFile(int fileId, User user)
        {
            var response = executionService.Execute(new ExecuteRequest
            {
                Method = "SYSTEM.GetUploadedFile",
                Parameters = new List<Parameter> { new Parameter { Name = "FileId", Value = fileId } }
            }, user);
            if (response.ErrorMessage != null)
            {
                throw new Exception(response.ErrorMessage);
            }

            var relativePath = response.Tables.FirstOrDefault()?.Rows.FirstOrDefault()?.GetValueOrDefault("RelativePath") as string;
            if (relativePath == null)
            {
                throw new FileNotFoundException($"File {fileId} does not exist");
            }

            return Task.FromResult(Path.Combine(uploadsRoot, relativePath));
        }
    }
}
