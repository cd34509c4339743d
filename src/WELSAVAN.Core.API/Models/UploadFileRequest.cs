/*
 * Upload request: the files, which must be set at creation, and an optional target folder given by
 * id or by name.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace WELSAVAN.Core.API.Models
{
    public class UploadFileRequest
    {
        public required List<IFormFile> Files { get; set; }

        public int? FolderId { get; set; }

        public string? FolderName { get; set; }
    }
}
