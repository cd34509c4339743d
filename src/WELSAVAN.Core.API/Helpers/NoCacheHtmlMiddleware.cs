/*
 * Stops browsers from caching HTML pages. For page-like paths it registers a callback that, just
 * before headers are sent, adds no-cache headers when the response is text/html. It is registered
 * ahead of static files, so their index.html answers are covered.
 */
using WELSAVAN.Core.API.Helpers;
using Microsoft.AspNetCore.Builder;

namespace WELSAVAN.Core.API.Helpers;

public class NoCacheHtmlMiddleware
{
  private readonly RequestDelegate _next;

  public NoCacheHtmlMiddleware(RequestDelegate next)
  {
    _next = next;
  }

  public async Task InvokeAsync(HttpContext context)
  {
    // Page-like means ending in .html, the root, empty, or containing no dot, so "/orders/5"
    // qualifies and "/app.js" does not.
    if (context.Request.Path.Value.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || context.Request.Path.Value == "/" || string.IsNullOrEmpty(context.Request.Path.Value) || !context.Request.Path.Value.Contains("."))
    {
      // OnStarting is used because the content type is set later by another handler, and headers
      // can no longer change once the response starts.
      context.Response.OnStarting(() =>
      {
        if (context.Response.ContentType?.ToLower().Contains("text/html") ?? false)
        {
          context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
          context.Response.Headers["Pragma"] = "no-cache";
          context.Response.Headers["Expires"] = "0";
        }
        return Task.CompletedTask;
      });
    }
    await _next(context);
  }
}

public static class NoCacheHtmlMiddlewareExtensions
{
  public static IApplicationBuilder UseNoCacheHtml(this IApplicationBuilder builder)
  {
    return builder.UseMiddleware<NoCacheHtmlMiddleware>();
  }
}
