/*
 * Contract for recording a user's client telemetry request, returning success as a bool.
 */
using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    public interface IClientTelemetryService
    {
        bool Record(ClientTelemetryRequest request, User user);
    }
}
