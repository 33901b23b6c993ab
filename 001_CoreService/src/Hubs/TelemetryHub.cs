using Microsoft.AspNetCore.SignalR;

namespace CoreService.Hubs
{
    /// <summary>
    /// The hub at /telemetryHub: telemetry, TDP, profiles and voice status reach the apps here.
    /// </summary>
    public class TelemetryHub : Hub
    {
    }
}
