using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services.Input;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class VControllerTests
{
    [Fact]
    public void Output_profiles_are_saved_activated_and_deleted()
    {
        var hub = new RecordingHubContext<InputHub>();
        var manager = new VControllerConfigManager(NullLogger.Instance, hub);
        var profile = new OutputProfile
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Racing",
            Mappings = new List<OutputMapping> { new OutputMapping { TriggerId = "Button_A", KeyboardAction = "Space" } }
        };

        manager.SaveOutputProfile(profile);
        manager.SetActiveOutputProfile(profile.Id);

        Assert.Equal(profile.Id, manager.Config.ActiveOutputProfileId);
        Assert.Equal("Space", Assert.Single(manager.Config.OutputMappings).KeyboardAction);
        Assert.Contains(hub.Sent, m => m.Method == "VControllerConfigUpdated");
        // Both the profile and the choice are kept on disk.
        var reloaded = new VControllerConfigManager(NullLogger.Instance, hub);
        Assert.Equal(profile.Id, reloaded.Config.ActiveOutputProfileId);
        Assert.Contains(reloaded.GetOutputProfiles(), p => p.Id == profile.Id);

        manager.DeleteOutputProfile(profile.Id);

        Assert.DoesNotContain(manager.GetOutputProfiles(), p => p.Id == profile.Id);
        // The active profile falls back to an existing one (a Default profile is made if needed).
        Assert.Contains(manager.GetOutputProfiles(), p => p.Id == manager.Config.ActiveOutputProfileId);
    }

    [Fact]
    public void Activating_an_unknown_output_profile_changes_nothing()
    {
        var manager = new VControllerConfigManager(NullLogger.Instance, new RecordingHubContext<InputHub>());
        var before = manager.Config.ActiveOutputProfileId;

        manager.SetActiveOutputProfile("no-such-profile");

        Assert.Equal(before, manager.Config.ActiveOutputProfileId);
    }
}
