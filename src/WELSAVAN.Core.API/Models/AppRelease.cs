namespace WELSAVAN.Core.API.Models
{
    public class AppRelease
    {
        public int Id { get; set; }
        public string? AppCode { get; set; }
        public string? Platform { get; set; }
        public string? Version { get; set; }
        public string? Build { get; set; }
        public string? FileName { get; set; }
        public string? Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string? DownloadUrl { get; set; }
        public string? UploadedBy { get; set; }
        public DateTime UploadedAt { get; set; }
    }
}
