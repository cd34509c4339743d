/*
 * Holds the values of the AppSettings configuration section: a secret, API client names, a
 * connection string, folder paths and feature switches. The query cache is on by default and
 * capped at 500000 rows.
 */
namespace WELSAVAN.Core.API.Helpers;

public class AppSettings
{
    public string Secret { get; set; }
    /// <summary>
    /// Defaults to an empty array, so reading it without configuration yields no entries rather
    /// than null.
    /// </summary>
    public string[] ApiClients { get; set; } = new string[] { };
    public string MESConnectionString { get; set; }
    public string TemplatesFolder { get; set; }
    /// <summary>
    /// Resolved against the content root at startup, created if missing, and served under /uploads.
    /// </summary>
    public string UploadsFolder { get; set; }
    public string DownloadsFolder { get; set; }
    public bool LogEllapsedTime { get; set; }
    public bool WindowsAuthenticationEnabled { get; set; }
    public string IH_100020_DB_Path { get; set; }
    // Query cache settings (appsettings.json -> AppSettings:QueryCache*)
    public bool QueryCacheEnabled { get; set; } = true;
    public int QueryCacheMaxRows { get; set; } = 500000;
}
