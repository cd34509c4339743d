/*
 * Pairs a folder id with an optional folder name.
 */
namespace WELSAVAN.Core.API.Models
{
    public class UploadFolder
    {
        public int folderId { get; set; }
        public string? folderName { get; set; }
    }
}
