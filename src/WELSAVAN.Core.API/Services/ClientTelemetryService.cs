using WELSAVAN.Core.API.Models;

namespace WELSAVAN.Core.API.Services
{
    /// <summary>
    /// Writes client telemetry events through SYSTEM.WriteClientTelemetry.
    /// </summary>
    public class ClientTelemetryService : IClientTelemetryService
    {
        private readonly IExecutionService executionService;
        private readonly ILogger<ClientTelemetryService> logger;

        public ClientTelemetryService(IExecutionService executionService, ILogger<ClientTelemetryService> logger)
        {
            this.executionService = executionService;
            this.logger = logger;
        }

        public bool Record(ClientTelemetryRequest request, User user)
        {
            var parameters = typeof(ClientTelemetryRequest).GetProperties()
                .Select(property => new Parameter { Name = property.Name, Value = property.GetValue(request) })
                .ToList();

            var response = executionService.Execute(new ExecuteRequest { Method = "SYSTEM.WriteClientTelemetry", Parameters = parameters }, user);
            if (response.ErrorMessage != null)
            {
                logger.LogWarning("Client telemetry not written: {Error}", response.ErrorMessage);
                return false;
            }

            return true;
        }
    }
}
