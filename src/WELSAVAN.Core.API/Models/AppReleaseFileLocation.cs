namespace WELSAVAN.Core.API.Models
{
    public class AppReleaseFileLocation
    {
        public AppRelease Release { get; set; }
        public string FullPath { get; set; }
        public string DownloadFileName { get; set; }
    }
}
