/*
 * Checks that GamepadConfigService keeps per-pad profiles and global settings across a new
 * instance that reads the same folder. Create makes each instance over _folder and runs its
 * private loaders, so the second service reads what the first wrote.
 */
using MainApp.Services;

namespace Suite.Tests.MainApp;

public class GamepadConfigServiceTests
{
    /// <summary>
    /// One folder per test instance, shared by every service that Create makes in that test.
    /// </summary>
    private readonly string _folder = Isolated.NewFolder();

    /// <summary>What the constructor does once it has picked the folder.</summary>
    private GamepadConfigService Create()
    {
        var service = Isolated.Create<GamepadConfigService>("_dataDir", _folder);
        // GetMethod returns null if a loader is renamed, and the ! then turns that into a
        // NullReferenceException.
        foreach (var load in new[] { "LoadGlobalConfig", "LoadProfiles" })
            typeof(GamepadConfigService).GetMethod(load, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(service, null);
        return service;
    }

    [Fact]
    public void Per_pad_profiles_and_the_global_settings_survive_a_restart()
    {
        var first = Create();
        var pad = first.GetProfile(@"\\?\hid#vid_045e&pid_028e#1");
        pad.LeftStick.Deadzone = 0.12;
        pad.RightTrigger.MaxRange = 0.8;
        first.UpdateProfile(pad);
        // Requested but never changed; after the reload it must still have the default deadzone
        // 0.05.
        first.GetProfile("other-pad");
        first.GlobalConfig.PreAnalogThreshold = 0.25;
        first.SaveGlobalConfig();

        var second = Create();
        var reloaded = second.GetProfile(@"\\?\hid#vid_045e&pid_028e#1");
        Assert.Equal(0.12, reloaded.LeftStick.Deadzone);
        Assert.Equal(0.8, reloaded.RightTrigger.MaxRange);
        Assert.Equal(0.05, second.GetProfile("other-pad").LeftStick.Deadzone);
        Assert.Equal(0.25, second.GlobalConfig.PreAnalogThreshold);
        Assert.True(File.Exists(Path.Combine(_folder, "gamepad_profiles.json")));
    }

    [Fact]
    public void A_pad_without_a_path_gets_a_profile_that_is_not_stored()
    {
        var service = Create();
        // A pad with an empty path may be changed in memory, but a new service still returns the
        // default 0.05.
        service.GetProfile("").LeftStick.Deadzone = 0.5;

        Assert.Equal(0.05, Create().GetProfile("").LeftStick.Deadzone);
    }
}
