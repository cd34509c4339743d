/*
 * Contract that records one client telemetry request on behalf of a user.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services;

public interface IClientTelemetryService
{
    bool Record(ClientTelemetryRequest request, User user);
}
