using Microsoft.AspNetCore.Http;

namespace WELSAVAN.Core.API.Models
{
    public class AppReleaseUploadRequest
    {
        public string? AppCode { get; set; }
        public string? Platform { get; set; }
        public string? Version { get; set; }
        public string? Build { get; set; }
        /// <summary>
        /// The APK itself.
        /// </summary>
        public IFormFile? File { get; set; }
    }
}
