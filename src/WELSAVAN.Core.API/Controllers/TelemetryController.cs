/*
 * Accepts client telemetry events from authenticated users and hands each one, with the user, to
 * IClientTelemetryService. A payload needs non-empty ClientId and SessionId GUIDs and a non-blank
 * EventType, otherwise it gets 400. The service's boolean result is returned as Recorded; false
 * still answers 200 and is only logged at debug level.
 */
using WELSAVAN.Core.API.Models;
using WELSAVAN.Core.API.Services;
using Microsoft.AspNetCore.Mvc;

namespace WELSAVAN.Core.API.Controllers;

[ApiController]
[Route("[controller]")]
public class TelemetryController : ControllerBase
{
    private readonly IClientTelemetryService clientTelemetryService;
    private readonly ILogger<TelemetryController> logger;

    public TelemetryController(
        IClientTelemetryService clientTelemetryService,
        ILogger<TelemetryController> logger)
    {
        this.clientTelemetryService = clientTelemetryService;
        this.logger = logger;
    }

    [Authorize]
    [HttpPost]
    [Route("client")]
    public IActionResult Client(ClientTelemetryRequest model)
    {
        // Unlike the actions in the other controllers, no try/catch wraps this one, so an
        // exception from Record is left to the framework's error handling.
        var user = (User)HttpContext.Items["User"]!;
        if (user == null)
        {
            return Unauthorized("Not authorized");
        }

        // A null model covers a missing body, and Guid.Empty counts as a missing id.
        if (model == null || model.ClientId == Guid.Empty || model.SessionId == Guid.Empty || string.IsNullOrWhiteSpace(model.EventType))
        {
            return BadRequest(new { ErrorMessage = "Invalid telemetry payload" });
        }

        var recorded = clientTelemetryService.Record(model, user);
        if (!recorded)
        {
            logger.LogDebug("Client telemetry event was accepted but not recorded: {EventType}", model.EventType);
        }

        return Ok(new { Recorded = recorded });
    }

}
