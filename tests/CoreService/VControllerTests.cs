using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services.Input;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class VControllerTests
{
    [Fact]
    public void Activating_an_unknown_output_profile_changes_nothing()
    {
        var manager = new VControllerConfigManager(NullLogger.Instance, new RecordingHubContext<InputHub>());
        var before = manager.Config.ActiveOutputProfileId;

        manager.SetActiveOutputProfile("no-such-profile");

        Assert.Equal(before, manager.Config.ActiveOutputProfileId);
    }
}
