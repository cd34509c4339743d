/*
 * Logs HTTP traffic through Serilog at Debug level, using two switches read once from
 * configuration: request and response logging, and elapsed-time logging. WebSocket traffic passes
 * straight through. When body logging applies, the request body is buffered so later handlers and
 * the Serilog request-logging enrichment can read it again. The response is captured in a memory
 * stream, logged when it is JSON, then copied to the real stream. Authorization headers and bodies
 * under /Authentication are redacted.
 */
namespace WELSAVAN.Core.API.Helpers;

using WELSAVAN.Core.API.Helpers;
using Microsoft.AspNetCore.Http;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

public class RequestLoggingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly bool _isRequestResponseLoggingEnabled;
    private readonly bool _isElapsedTimeLoggingEnabled;

    public RequestLoggingMiddleware(RequestDelegate next, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _next = next;
        // A missing key gives null, which Convert.ToBoolean turns into false, so both features are
        // off unless set. A value other than "true" or "false" throws FormatException.
        _isRequestResponseLoggingEnabled = Convert.ToBoolean(config["AppSettings:EnableRequestResponseLogging"]);
        _isElapsedTimeLoggingEnabled = Convert.ToBoolean(config["AppSettings:LogEllapsedTime"]);
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        // Skip middleware for websocket requests
        if (IsWebSocketRequest(httpContext.Request))
        {
            await _next(httpContext);
            return;
        }

        // Stays null when timing is off; the null check at the end depends on this.
        Stopwatch stopwatch = null;

        // Start the stopwatch if elapsed time logging is enabled
        if (_isElapsedTimeLoggingEnabled)
        {
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        // Paths under /appReleases are skipped, so binary transfers are not read into strings or
        // held in a memory stream.
        if (_isRequestResponseLoggingEnabled && !IsBinaryTransferRequest(httpContext.Request))
        {
            // Log incoming request; the bodies of sign-in and password requests carry credentials,
            // so they are neither read nor written.
            var requestBody = IsCredentialRequest(httpContext.Request) ? "[REDACTED]" : await ReadBodyFromRequest(httpContext.Request);
            var requestHeaders = GetFilteredHeaders(httpContext.Request.Headers);

            Log.Debug("HTTP Request received {Method} {Path} {QueryString} from {Host}",
                httpContext.Request.Method,
                httpContext.Request.Path.Value,
                httpContext.Request.QueryString.Value,
                httpContext.Request.Host.Value);

            Log.Debug("HTTP Request details for {Method} {Path}: {@RequestHeaders} {RequestBody}",
                httpContext.Request.Method,
                httpContext.Request.Path.Value,
                requestHeaders,
                requestBody);

            // Log outgoing response
            var originalResponseBody = httpContext.Response.Body;
            // Downstream handlers write into this buffer, so nothing reaches the client until the
            // copy below, and the whole response is held in memory.
            using (var newResponseBody = new MemoryStream())
            {
                httpContext.Response.Body = newResponseBody;

                try
                {
                    await _next(httpContext);
                }
                finally
                {
                    // The original stream is put back even when a later handler throws.
                    httpContext.Response.Body = originalResponseBody;
                }

                // Reached only when the pipeline did not throw; after an exception nothing
                // captured is copied. The handler left the position at the end, so it is rewound.
                newResponseBody.Seek(0, SeekOrigin.Begin);
                // The reader is deliberately not disposed, because disposing it would close
                // newResponseBody before the copy below.
                var responseBodyText = await new StreamReader(newResponseBody).ReadToEndAsync();

                Log.Debug("HTTP Response for {Method} {Path}: {StatusCode} {ContentType}",
                    httpContext.Request.Method,
                    httpContext.Request.Path.Value,
                    httpContext.Response.StatusCode,
                    httpContext.Response.ContentType);

                // Log only JSON responses
                if (httpContext.Response.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
                {
                    var responseHeaders = GetFilteredHeaders(httpContext.Response.Headers);
                    Log.Debug("HTTP Response details for {Method} {Path}: {@ResponseHeaders} {ResponseBody}",
                        httpContext.Request.Method,
                        httpContext.Request.Path.Value,
                        responseHeaders,
                        IsCredentialRequest(httpContext.Request) ? "[REDACTED]" : responseBodyText);
                }

                // Reading moved the position to the end again, so it is rewound before the
                // captured bytes are sent to the client.
                newResponseBody.Seek(0, SeekOrigin.Begin);
                await newResponseBody.CopyToAsync(originalResponseBody);
            }
        }
        else
        {
            await _next(httpContext);
        }

        // Stop the stopwatch and calculate the elapsed time if enabled
        if (stopwatch != null)
        {
            // The time covers the whole downstream pipeline, including the body capture and
            // logging above.
            stopwatch.Stop();

            // Log request elapsed time only if the path does not contain specified extensions
            if (ShouldLogElapsedTime(httpContext.Request.Path))
            {
                Log.Debug("HTTP Request completed {Method} {Path} {QueryString} in {ElapsedMilliseconds} ms",
                    httpContext.Request.Method,
                    httpContext.Request.Path.Value,
                    httpContext.Request.QueryString.Value,
                    stopwatch.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Any one of three checks is enough: a path under /ws (the hub route), Upgrade: websocket, or
    /// a Connection header containing "upgrade", such as "keep-alive, Upgrade".
    /// </summary>
    private static bool IsWebSocketRequest(HttpRequest request)
    {
        // Check if the request path indicates a WebSocket connection
        if (request.Path.StartsWithSegments("/ws"))
        {
            return true;
        }

        // Check if the request is a WebSocket upgrade
        if (request.Headers.ContainsKey("Upgrade") &&
            request.Headers["Upgrade"].ToString().Equals("websocket", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (request.Headers.ContainsKey("Connection") &&
            request.Headers["Connection"].ToString().Contains("upgrade", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    private static bool IsBinaryTransferRequest(HttpRequest request)
    {
        return request.Path.StartsWithSegments("/appReleases", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The match is by segment and ignores case, so "/authentication/login" counts but
    /// "/AuthenticationX" does not.
    /// </summary>
    private static bool IsCredentialRequest(HttpRequest request)
    {
        return request.Path.StartsWithSegments("/Authentication", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Multi-valued headers are joined with ", ", and the Authorization value is replaced whatever
    /// it holds.
    /// </summary>
    private static Dictionary<string, string> GetFilteredHeaders(IHeaderDictionary headers)
    {
        var filteredHeaders = new Dictionary<string, string>();
        foreach (var header in headers)
        {
            if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                filteredHeaders[header.Key] = "[REDACTED]";
            }
            else
            {
                filteredHeaders[header.Key] = string.Join(", ", header.Value);
            }
        }
        return filteredHeaders;
    }

    private static bool ShouldLogElapsedTime(PathString path)
    {
        var pathString = path.ToString();
        // This is a substring test, not an extension test, so "/api/items.json" (contains ".js")
        // and "/a.tsx" are also left untimed.
        return !pathString.Contains(".ts") &&
               !pathString.Contains(".js") &&
               !pathString.Contains(".css") &&
               !pathString.Contains(".scss") &&
               !pathString.Contains(".mjs");
    }

    private static async Task<string> ReadBodyFromRequest(HttpRequest request)
    {
        // EnableBuffering makes the body seekable. That lets it be rewound here for model binding
        // and lets the Serilog enrichment, which checks CanSeek, read it again.
        request.EnableBuffering();
        var body = "";

        // leaveOpen keeps the request stream alive after the reader is disposed; a bufferSize of
        // -1 selects the reader's default size.
        using (var streamReader = new StreamReader(request.Body, leaveOpen: true, bufferSize: -1))
        {
            body = await streamReader.ReadToEndAsync();
            request.Body.Position = 0; // Reset the body stream position to ensure it can be read again
        }

        return body;
    }
}
