namespace WELSAVAN.Core.API.Helpers;

using Microsoft.AspNetCore.Http;

/// <summary>
/// HTTP / URL helpers.
/// </summary>
public static class HttpHelpers
{
    /// <summary>
    /// Build a base URL from an inbound request, e.g.
    /// "http://host.example/app" or
    /// "https://host.example:8443/app".
    /// Omits the port when it is 80 or 443, and treats a PathBase of
    /// "/" as empty to avoid producing "host//topic".
    /// </summary>
    public static string GetBaseUrl(HttpRequest request)
    {
        var scheme = request.Scheme;
        var host = request.Host.Host;
        var port = request.Host.Port ?? (scheme == "https" ? 443 : 80);
        var portSuffix = (port == 80 || port == 443) ? "" : $":{port}";
        string pathBase = request.PathBase;
        if (pathBase == "/") pathBase = "";
        return $"{scheme}://{host}{portSuffix}{pathBase}";
    }
}
