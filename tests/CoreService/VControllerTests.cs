/*
 * Checks that VControllerConfigManager keeps its state when given bad input: an unknown output
 * profile id, or a config file that does not parse. The second test writes vcontroller_config.json
 * under ApplicationData and deletes it afterwards, so other tests in the collection do not find
 * it.
 */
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

        // No profile has this id, so the active id must stay as it was.
        manager.SetActiveOutputProfile("no-such-profile");

        Assert.Equal(before, manager.Config.ActiveOutputProfileId);
    }

    [Fact]
    public void An_unreadable_config_file_leaves_the_defaults_in_use_and_the_file_as_it_is()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "vcontroller_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "{ not json");
        try
        {
            var manager = new VControllerConfigManager(NullLogger.Instance, new RecordingHubContext<InputHub>());

            Assert.Contains(manager.Config.Mappings, m => m.VControlId == "Button_A");
            // The load must not overwrite the unreadable file with defaults.
            Assert.Equal("{ not json", File.ReadAllText(file));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
