using Microsoft.AspNetCore.SignalR;

namespace WELSAVAN.Core.API.Services.RealTime;

public static class RealtimeTopics
{
    /// <summary>
    /// The message that tells the connected clients a procedure's data changed.
    /// </summary>
    public const string Invalidated = "invalidated";

    public static Task NotifyInvalidatedAsync(IHubContext<RealTimeHub> hubContext, string procedureName)
    {
        return hubContext.Clients.All.SendAsync(Invalidated, procedureName);
    }
}
