using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Helpers.Auth;
using WELSAVAN.Core.API.Services;

using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;
using System;
using System.IO;

namespace WELSAVAN.Core.API.DependencyInjection;

public static class WelsavanRouting
{
    /// <summary>
    /// Shared by all static-file middlewares so model files serve with correct types everywhere.
    /// </summary>
    private static FileExtensionContentTypeProvider GetContentTypeProvider()
    {
        // Some extensions aren't registered in the default ASP.NET
        // content-type provider. Map them explicitly so they serve
        // with the right type.
        //
        // .gltf/.glb: 3D models.
        return new FileExtensionContentTypeProvider
        {
            Mappings =
            {
                [".glb"]  = "model/gltf-binary",
                [".gltf"] = "model/gltf+json",
            },
        };
    }

    public static IApplicationBuilder UseWelsavanRouting(this IApplicationBuilder app, IConfiguration configuration, IWebHostEnvironment env)
    {
        var contentTypeProvider = GetContentTypeProvider();

        // Registered first so timing covers the whole pipeline, including exception handling.
        app.UseMiddleware<RequestLoggingMiddleware>();

        if (env.IsDevelopment() || env.IsStaging())
        {
            app.UseDeveloperExceptionPage();
            app.UseOpenApi();
            app.UseSwaggerUi();
        }
        else
        {
            app.UseExceptionHandler("/Error");
        }

        // Before the static files, which answer /index.html themselves.
        app.UseMiddleware<WELSAVAN.Core.API.Helpers.NoCacheHtmlMiddleware>();

        // The "post-test" environment runs without the client bundle, so static and SPA serving
        // are skipped.
        if (env.EnvironmentName != "post-test")
        {
            app.UseStaticFiles(new StaticFileOptions { ContentTypeProvider = contentTypeProvider });
            app.UseSpaStaticFiles(new StaticFileOptions { ContentTypeProvider = contentTypeProvider });
        }

        // Before routing, so it sees the requests that the endpoints and UseSpa answer.
        app.UseSerilogRequestLogging(options =>
        {
            options.EnrichDiagnosticContext = (context, httpContext) =>
            {
                // The body can be read again only where RequestLoggingMiddleware has buffered it.
                if (httpContext.Request.Body.CanSeek)
                {
                    httpContext.Request.Body.Position = 0;
                    context.Set("RequestBody", new StreamReader(httpContext.Request.Body, leaveOpen: true).ReadToEnd());
                }
            };
        });

        app.UseRouting();
        // The JWT middleware runs before Windows authentication, and both run after routing so
        // endpoint metadata is available.
        app.UseMiddleware<JwtMiddleware>();
        app.UseWindowsAuthenticationWelsavan(configuration);

        app.UseEndpoints(x => x.MapControllers());

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllerRoute(
              name: "default",
              pattern: "{controller}/{action=Index}/{id?}"
            );
        });

        // Serve uploads as static under /uploads (read at startup)
        var uploadsFolder = Path.GetFullPath(Path.Combine(env.ContentRootPath, configuration.GetSection("AppSettings")["UploadsFolder"]));
        if (!Directory.Exists(uploadsFolder)) Directory.CreateDirectory(uploadsFolder);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(uploadsFolder),
            RequestPath = "/uploads",
            ContentTypeProvider = contentTypeProvider
        });

        // The hub path must stay "/ws", since the request logger bypasses requests by that prefix.
        app.UseEndpoints(ep => { ep.MapHub<RealTimeHub>("/ws"); });

        if (env.EnvironmentName != "post-test")
        {
            // UseSpa is a catch-all serving index.html, so it comes last.
            app.UseSpa(spa => {
                spa.Options.SourcePath = "ClientApp";
                if (env.IsDevelopment())
                {
                    spa.UseProxyToSpaDevelopmentServer("http://localhost:3000"); // use this if you want to run react server separately
                }
            });
        }

        return app;
    }
}
