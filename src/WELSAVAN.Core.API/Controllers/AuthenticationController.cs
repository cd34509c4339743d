/*
 * Handles sign-in and account endpoints. Users can sign in with credentials, with an Azure AD
 * request, with the Windows identity from the "CustomScheme" handler, or with a refresh token.
 * Each path passes its input to the user service and returns that service's response. A null
 * result or any exception becomes a 400 with a fixed generic message, so callers cannot tell a
 * server error from rejected credentials. Other endpoints change passwords, echo ping and user
 * state, and report whether Windows sign-in is enabled.
 */
using WELSAVAN.Core.API.Helpers;
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
 

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("[controller]")]
public class AuthenticationController : ControllerBase
{
    private readonly IUserService userService;
    private readonly ILogger<AuthenticationController> logger; 
    private readonly IOptions<AppSettings> appSettings;

    public AuthenticationController(ILogger<AuthenticationController> logger, IUserService userService,
        IOptions<AppSettings> appSettings
        )
    {
        this.logger = logger;
        this.userService = userService;
        this.appSettings = appSettings;
    }

    [HttpPost("authenticate")]
    public IActionResult Authenticate(AuthenticateRequest model)
    {
        try
        {
            // An invalid model gets the same message as wrong credentials, so the response does
            // not show which check failed.
            if (!ModelState.IsValid) return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));
            var response = userService.Authenticate(model);

            // A null response means the service rejected the credentials.
            if (response == null) return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));

            return Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Authenticate Method");
            // The exception is logged, but the client only gets the generic credentials message.
            return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));
        }
    }


    [HttpPost("authenticate/azure-ad")]
    public async Task<IActionResult> AuthenticateWithAzureAd(AuthenticateWithAzureAdRequest model)
    {
        try
        {
            if (!ModelState.IsValid) return BadRequest(new ErrorResponse<string>("An error occurred"));

            var response = await userService.AuthenticateWithAzureAd(model);
            if (response == null) return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));

            return Ok(response);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Authenticate Method");
            return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));
        }
    }


    /// <summary>
    /// This names the framework attribute and scheme explicitly, so User.Identity below is set by
    /// the CustomScheme handler.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize(AuthenticationSchemes = "CustomScheme")]
    [HttpPost("authenticate/windows")]
    public async Task<IActionResult> AuthenticateWithWindowsAuthentication()
    {

        try
        {


            var identity = User.Identity;

            // The identity from the scheme is passed straight to the service, which decides
            // whether it maps to a known user.
            var response = await userService.AuthenticateWithWindows(identity);
            if (response == null) return BadRequest(new ErrorResponse<string>("Could authenticate with Windows"));

            return Ok(response);

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Authenticate Method");
            return BadRequest(new ErrorResponse<string>("Could not login with Windows Auth"));
        }
    }

    [Authorize]
    [HttpPost("ChangePassword")]
    public IActionResult ChangePassword(ChangePasswordRequest model)
    {
        try
        {
            var user = (User?)HttpContext.Items["User"];
            if (user == null) return Unauthorized("Not authorized");
            // The target account comes from the request body, and the calling user is passed along
            // so the service can decide whether the change is allowed; true is returned whenever
            // no exception is thrown.
            userService.ChangePassword(model.UserId, model.Password, user);
            return Ok(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ChangePassword Controller");
            return BadRequest(new ErrorResponse<string>(ex.Message));
        }
    }

    [HttpGet]
    [Route("echoping")]
    public IActionResult EchoPing()
    {
        // Needs no sign-in, so a client can check that the API is reachable.
        return Ok(true);
    }
    
    [HttpGet("is-windows-auth-enabled")]
    public IActionResult IsWindowsAuthEnabled()
    {
        // IOptions.Value is read on every call, so the setting is returned as currently bound in
        // configuration.
        return Ok(appSettings.Value.WindowsAuthenticationEnabled);
    }

    [Authorize]
    [HttpGet]
    [Route("echouser")]
    public IActionResult EchoUser()
    {
        if (HttpContext.Items["User"] is null) return Unauthorized("Not authorized");
        // Returns the server's local time as proof that the request passed authorization with a
        // resolved user.
        return Ok(DateTime.Now);
    }

    [Authorize]
    [HttpGet]
    [Route("permissions")]
    public IActionResult GetPermissions()
    {
        var user = (User?)HttpContext.Items["User"];
        if (user != null) return Ok(" IPrincipal-user: " + user.FirstName);
        return Unauthorized("Not authorized");
    }


    [Authorize]
    [HttpPost]
    [Route("me")]
    public IActionResult Me()
    {
        var user = (User?)HttpContext.Items["User"];
        if (user != null)
        {
            // Reloads the user from the service by Id instead of returning the object stored in
            // Items.
            return Ok(userService.GetById(user.Id));
        }

        return Unauthorized("Not authorized");
    }


    [Route("refresh")]
    [HttpPost]
    public IActionResult RefreshToken([FromQuery] string refreshToken)
    {
        try
        {
            var newToken = userService.RefreshToken(refreshToken);
            if (newToken == null) return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));

            return Ok(newToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Authenticate Method");
            return BadRequest(new ErrorResponse<string>("Username or password is incorrect"));
        }
    }
}
