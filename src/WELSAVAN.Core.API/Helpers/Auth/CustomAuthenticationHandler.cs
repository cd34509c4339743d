/*
 * Authenticates a request with whichever credential it carries, trying the Negotiate (Windows)
 * scheme first and falling back to the JWT bearer scheme.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

using System;
using System.Threading.Tasks;


namespace WELSAVAN.Core.API.Helpers.Auth;


public class CustomAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public CustomAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, Microsoft.Extensions.Logging.ILoggerFactory logger, System.Text.Encodings.Web.UrlEncoder encoder)
        : base(options, logger, encoder)
    {}

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Try Windows authentication first
        var windowsAuthResult = await Context.AuthenticateAsync("Negotiate");
        // A failed or absent Windows result is dropped rather than returned. The JWT result is
        // returned as it is, even when it also fails, so the caller sees the bearer scheme's
        // outcome.
        if (windowsAuthResult.Succeeded)
        {
            return windowsAuthResult;
        }

        // Fall back to JWT authentication
        return await Context.AuthenticateAsync(JwtBearerDefaults.AuthenticationScheme);
    }
}
