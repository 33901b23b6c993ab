/*
 * Calls CoreService's MVC controllers directly, with no HTTP host, and reads each OkObjectResult
 * body through a small helper. The tests check four things. Voice commands persist through
 * ConfigService's files. The settings API serializes machine info in camelCase and pushes a
 * performance change down to the TDP target. A display save makes no brightness call. A Core Audio
 * volume notification becomes a whole percentage. Reflection reaches private fields and methods
 * where the services offer no public hook.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CoreService.Controllers;
using CoreService.Hardware;
using CoreService.Models;
using CoreService.Services;
using CoreService.VirtualInput;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.CoreAudioApi;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class ApiControllerTests
{
    /// <summary>
    /// Builds the voice service from null loggers, a real input injector and the given
    /// ConfigService, so a second service made from the same config reads back what the first one
    /// saved.
    /// </summary>
    private static VoiceCommandService Voice(ConfigService config) => new(NullLogger<VoiceCommandService>.Instance,
        NullLogger<VoiceSettingsManager>.Instance, NullLogger<CommandExecutor>.Instance, new InputInjector(), config);

    /// <summary>
    /// Throws InvalidCastException if the action returned anything other than an OkObjectResult,
    /// which makes any other answer fail the test.
    /// </summary>
    private static T Body<T>(ActionResult<T> result) => (T)((OkObjectResult)result.Result!).Value!;

    [Fact]
    public void Voice_commands_are_added_updated_and_deleted_one_at_a_time()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var api = new VoiceController(Voice(config));
        // The count of default commands, taken before any change. The last check expects one
        // fewer, after one add and two deletes.
        int before = Body(api.GetSettings()).Commands.Count;

        // The overlay sends a new command with an empty Id.
        var added = Body(api.AddCommand(new VoiceCommand { Id = "", Phrase = "open steam", ActionType = "Launch", ActionParameter = "steam.exe" }));
        Assert.NotEqual("", added.Id);

        api.UpdateCommand(added.Id, new VoiceCommand { Id = "", Phrase = "steam", ActionType = "Launch", ActionParameter = "steam.exe" });
        // Saved to disk: a new service reads the edited command back.
        var reloaded = new VoiceController(Voice(config));
        Assert.Equal("steam", Assert.Single(Body(reloaded.GetSettings()).Commands, c => c.Id == added.Id).Phrase);

        // Deleting one default command leaves the others.
        var commands = Body(reloaded.GetSettings()).Commands;
        reloaded.DeleteCommand(commands[0].Id);
        reloaded.DeleteCommand(added.Id);
        Assert.Equal(before - 1, Body(reloaded.GetSettings()).Commands.Count);
    }

    [Fact]
    public void Settings_api_reads_machine_info_and_round_trips_performance()
    {
        using var core = new CoreJoin();
        var api = new SettingsController(core.MachineInfo, core.Settings);

        var info = Body(api.GetInfo());
        // The apps read the limits in milliwatts, camelCase as SignalR and MVC write them.
        var json = JsonSerializer.Serialize(info, JsonSerializerOptions.Web);
        Assert.Contains($"\"userMaxTdp\":{info.UserMaxTdp}", json);
        Assert.Contains("\"model\":", json);

        api.SetPerformance(new PerformanceMetrics { TdpLimit = 17, TdpMode = "Fixed", CpuBoostMode = "Off" });
        var performance = Body(api.GetPerformance());
        Assert.Equal((17, "Fixed", "Off"), (performance.TdpLimit, performance.TdpMode, performance.CpuBoostMode));
        // TdpLimit is given in watts and the TDP service's target is kept in milliwatts, so 17
        // becomes 17000.
        Assert.Equal(17000, core.Tdp.UserTargetTdp);
    }

    [Fact]
    public void A_display_save_leaves_the_brightness_alone()
    {
        using var core = new CoreJoin();
        var systemLog = new RecordingLogger<SystemControlService>();
        // Replaces the service's private logger with a recording one, so the test can see whether
        // any brightness write was attempted.
        typeof(SystemControlService).GetField("_logger", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(core.SystemControl, systemLog);
        var api = new SettingsController(core.MachineInfo, core.Settings);

        // The overlay's global save sends its default brightness of 50 with the FPS limit.
        api.SetDisplay(new DisplaySettings { IsFpsLimitEnabled = true, FpsLimit = 40, Brightness = 50 });

        Assert.Equal((true, 40), (core.ActiveProfile.Display.IsFpsLimitEnabled, core.ActiveProfile.Display.FpsLimit));
        // A brightness write would have logged its (here failing) WMI call.
        Assert.Empty(systemLog.Messages);
    }

    [Fact]
    public void A_volume_change_is_reported_rounded_to_the_percent()
    {
        // Made without running its constructor, so none of the constructor's setup happens. Only
        // the event and the private handler are used.
        var systemControl = (SystemControlService)RuntimeHelpers.GetUninitializedObject(typeof(SystemControlService));
        var reported = new List<int>();
        systemControl.VolumeChanged += (_, volume) => reported.Add(volume);

        // Core Audio's notification of a level set as 53 (0.53f, a little under 0.53).
        typeof(SystemControlService).GetMethod("OnVolumeNotification", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(systemControl, new object[] { new AudioVolumeNotificationData(Guid.Empty, false, 0.53f, new[] { 0.53f }, Guid.Empty) });

        // 0.53f times 100 is just under 53, so truncating would give 52. The single reported value
        // of 53 shows the level is rounded.
        Assert.Equal(new[] { 53 }, reported);
    }
}
