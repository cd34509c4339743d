namespace WELSAVAN.Core.API.Models
{
    public class AppReleaseUploadResult
    {
        public int StatusCode { get; set; }
        public string? Message { get; set; }
        public AppRelease? Release { get; set; }
    }
}
