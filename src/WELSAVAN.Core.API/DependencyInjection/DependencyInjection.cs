/*
 * Registers and enables request authentication only when AppSettings:WindowsAuthenticationEnabled
 * is true. At service setup, AddWindowsAuthenticationServices adds three schemes: a custom scheme
 * handled by CustomAuthenticationHandler, a JWT bearer scheme and Negotiate.
 * UseWindowsAuthenticationWelsavan later reads the same flag to add authentication, authorization
 * and CORS to the pipeline. Both methods must see the same configuration so that the registered
 * schemes and the middleware match.
 */
using System;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Security;

using System.Text;
using WELSAVAN.Core.API.Helpers.Auth;

using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authentication.Negotiate;

namespace WELSAVAN.Core.API.DependencyInjection;

public static class DependencyInjection 
{
    public static IServiceCollection AddWindowsAuthenticationServices(this IServiceCollection services, IConfiguration configuration)
    {
        var appSettings = configuration.GetSection("AppSettings");
        // A missing key counts as false, but bool.Parse throws on text such as "yes" or "1", so a
        // malformed flag makes startup fail.
        bool isWindowsAuthenticationEnabled =
            bool.Parse(appSettings["WindowsAuthenticationEnabled"] ?? "false");

        if (isWindowsAuthenticationEnabled)
        {
            // The signing key is the UTF-8 bytes of AppSettings:Secret, and tokens must also carry
            // exactly the issuer and audience strings below and be unexpired.
            services.AddAuthentication()
                .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, CustomAuthenticationHandler>("CustomScheme", options =>
                {
                    // A request without credentials is answered with Negotiate's challenge.
                    options.ForwardChallenge = NegotiateDefaults.AuthenticationScheme;
                })
                .AddJwtBearer("Bearer", options =>
                {
                    // Configure JWT options, e.g., token validation parameters
                    options.TokenValidationParameters = new TokenValidationParameters
                    {
                        ValidateIssuer = true,
                        ValidateAudience = true,
                        ValidateLifetime = true,
                        ValidateIssuerSigningKey = true,
                        ValidIssuer = "YourIssuer",
                        ValidAudience = "YourAudience",
                        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(appSettings["Secret"]))
                    };
                }).AddNegotiate();

        }

        return services;
    }
    public static IApplicationBuilder UseWindowsAuthenticationWelsavan(this IApplicationBuilder app, IConfiguration configuration)
    {
        if (app == null)
            throw new ArgumentNullException(nameof(app));


        // When the flag is false nothing is added, so neither the CORS nor the authentication
        // middleware runs.
        if (bool.Parse(configuration.GetSection("AppSettings")["WindowsAuthenticationEnabled"] ?? "false"))
        {
            // Authentication runs before authorization so that the user is known when policies are
            // checked.
            app.UseAuthentication();
            app.UseAuthorization();

            // Only the client origins that AppSettings:ApiClients lists may call with credentials.
            app.UseCors(x => x.WithOrigins(configuration.GetSection("AppSettings:ApiClients").Get<string[]>() ?? new string[] { }).AllowAnyMethod().AllowAnyHeader().AllowCredentials());

            return app; // Return the updated app
        }


        return app; // Return the original app if the condition is not met

    }
}
