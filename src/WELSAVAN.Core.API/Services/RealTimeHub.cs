using Microsoft.AspNetCore.SignalR;

namespace WELSAVAN.Core.API.Services;

/// <summary>
/// The SignalR hub mapped at /ws; clients listen here for invalidated procedures.
/// </summary>
public class RealTimeHub : Hub
{
}
