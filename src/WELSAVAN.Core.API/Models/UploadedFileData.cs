/*
 * Name, full path and relative path of one uploaded file.
 */
namespace WELSAVAN.Core.API.Models
{
    public class UploadedFileData
    {
        public string? FileName { get; set; }

        public string? FilePath { get; set; }

        public string? RelativePath { get; set; }
    }
}
