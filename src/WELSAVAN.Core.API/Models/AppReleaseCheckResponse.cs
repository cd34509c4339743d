namespace WELSAVAN.Core.API.Models
{
    public class AppReleaseCheckResponse
    {
        /// <summary>
        /// True when Release is newer than the version and build the client sent.
        /// </summary>
        public bool UpdateAvailable { get; set; }
        public AppRelease? Release { get; set; }
    }
}
