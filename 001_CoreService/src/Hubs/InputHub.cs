using Microsoft.AspNetCore.SignalR;

namespace CoreService.Hubs
{
    /// <summary>
    /// The hub at /inputHub: the virtual controller's config, input sources and app commands.
    /// </summary>
    public class InputHub : Hub
    {
    }
}
