/*
 * Joins the core services behind the telemetry hub and drives them through hub calls. CoreJoin
 * builds the TDP service on RecordingHardware, which keeps every power limit, GPU clock and boost
 * change in lists the tests read, then chains tools, game profiles, detection and settings on one
 * shared ConfigService. Hub builds a TelemetryHub whose client targets all lead to the recorder it
 * is given, so answers to the caller are kept apart from broadcasts sent through CoreJoin's own
 * TelemetryHub. The tests cover TDP units, mode and benefit profile switches, game profiles turned
 * on and off, and Magpie scaling settings written to its config.
 */
using System.Runtime.CompilerServices;
using CoreService.Hardware;
using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services;
using CoreService.Services.Tdp;
using CoreService.Services.Tools;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

/// <summary>
/// The services behind the telemetry hub and the settings API, joined as Program.cs joins them.
/// </summary>
internal sealed class CoreJoin : IDisposable
{
    /// <summary>
    /// One ConfigService is handed to the TDP modes, the tools manager, RTSS and SettingsService,
    /// so a value changed on it is seen by all of them.
    /// </summary>
    public ConfigService Config { get; } = new(NullLogger<ConfigService>.Instance);
    public RecordingHardware Hardware { get; } = new();
    public RecordingHubContext<TelemetryHub> TelemetryHub { get; } = new();
    public TdpControlService Tdp { get; }
    public MachineInfoService MachineInfo { get; }
    public ExternalToolsManager Tools { get; }
    public GameProfileManager Games { get; }
    public GameDetectionService Detection { get; }
    public SettingsService Settings { get; }
    /// <summary>
    /// Its constructor opens Core Audio, which this machine lacks; SettingsService only keeps it.
    /// </summary>
    public SystemControlService SystemControl { get; } = (SystemControlService)RuntimeHelpers.GetUninitializedObject(typeof(SystemControlService));

    /// <summary>
    /// Each service is built after the ones it takes: Games needs Tools, Detection needs Games, and
    /// Settings needs them all. BuildTdp starts the TDP profile list empty, so the default profiles
    /// apply.
    /// </summary>
    public CoreJoin()
    {
        (Tdp, _) = TdpTests.BuildTdp(Config, Hardware);
        MachineInfo = new MachineInfoService(NullLogger<MachineInfoService>.Instance,
            new DeviceDictionaryService(NullLogger<DeviceDictionaryService>.Instance, TelemetryHub));
        Tools = new ExternalToolsManager(NullLogger<ExternalToolsManager>.Instance, Config, new MagpieConfigInjector(NullLogger<MagpieConfigInjector>.Instance));
        Games = new GameProfileManager(NullLogger<GameProfileManager>.Instance, Tools);
        Detection = new GameDetectionService(NullLogger<GameDetectionService>.Instance, Games);
        Settings = new SettingsService(NullLogger<SettingsService>.Instance, Games, Tdp, TelemetryHub, SystemControl,
            new RTSSIntegrationService(NullLogger<RTSSIntegrationService>.Instance, Config), Tools, Detection, Config);
    }

    /// <summary>
    /// Each call gives a new hub. Its Clients differ from the recorder SettingsService sends
    /// through, so the caller's list holds only the hub's direct replies.
    /// </summary>
    public TelemetryHub Hub(RecordingHubContext<TelemetryHub> caller) => new(Settings, Games, Detection, MachineInfo, Hardware, Tools,
        new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance)) { Clients = new CallerClients(caller) };

    /// <summary>
    /// With no game profile active, this falls back to the global profile.
    /// </summary>
    public GameProfile ActiveProfile => Games.GetActiveProfile() ?? Games.GetGlobalProfile();

    /// <summary>
    /// Only the config service is disposed.
    /// </summary>
    public void Dispose() => Config.Dispose();
}

/// <summary>
/// Hub clients whose Caller records what the hub answers.
/// </summary>
internal sealed class CallerClients(RecordingHubContext<TelemetryHub> recorder) : IHubCallerClients
{
    /// <summary>
    /// Every audience returns the same recorder, so any send lands in one list whoever it is meant
    /// for.
    /// </summary>
    public IClientProxy Caller => recorder;
    public IClientProxy Others => recorder;
    public IClientProxy OthersInGroup(string groupName) => recorder;
    public IClientProxy All => recorder;
    public IClientProxy AllExcept(IReadOnlyList<string> excludedConnectionIds) => recorder;
    public IClientProxy Client(string connectionId) => recorder;
    public IClientProxy Clients(IReadOnlyList<string> connectionIds) => recorder;
    public IClientProxy Group(string groupName) => recorder;
    public IClientProxy GroupExcept(string groupName, IReadOnlyList<string> excludedConnectionIds) => recorder;
    public IClientProxy Groups(IReadOnlyList<string> groupNames) => recorder;
    public IClientProxy User(string userId) => recorder;
    public IClientProxy Users(IReadOnlyList<string> userIds) => recorder;
}

[Collection(CoreServiceFiles.Name)]
public class TelemetryHubTests
{
    [Fact]
    public void A_tdp_value_in_milliwatts_is_kept_in_watts_and_applied_in_milliwatts()
    {
        using var core = new CoreJoin();
        var hub = core.Hub(new RecordingHubContext<TelemetryHub>());

        // 22000 mW becomes 22 W in the profile; the TDP service and the STAPM limit keep 22000.
        hub.SetTdpValue(22000);

        Assert.Equal(22, core.ActiveProfile.Performance.Tdp);
        Assert.Equal(22000, core.Tdp.UserTargetTdp);
        Assert.Equal(22000, core.Hardware.PowerLimits.Last().Stapm);
    }

    [Fact]
    public async Task Mode_and_benefit_profile_switch_and_the_caller_reads_them_back()
    {
        using var core = new CoreJoin();
        var caller = new RecordingHubContext<TelemetryHub>();
        var hub = core.Hub(caller);
        // 20 W lies inside the default 5-30 W range, so it is not clamped.
        hub.SetTdpValue(20000);

        await hub.SetTdpMode("Smart");
        hub.SetTdpProfile("Turbo");

        Assert.Equal("Smart", core.Tdp.CurrentModeName);
        Assert.Equal("Turbo", core.Tdp.CurrentBenefitProfile);
        Assert.Equal("Smart", core.ActiveProfile.Performance.TdpMode);
        Assert.Equal(20, core.ActiveProfile.Performance.Tdp);

        await hub.RequestActiveProfile();
        // SetTdpMode and SetTdpProfile sent nothing to the caller, so the profile request's reply
        // is the only entry.
        var (method, args) = Assert.Single(caller.Sent);
        Assert.Equal("ProfileLoaded", method);
        Assert.Equal("Smart", ((GameProfile)args[0]!).Performance.TdpMode);
    }

    [Fact]
    public void A_game_profile_is_enabled_applied_and_disabled_over_the_hub()
    {
        using var core = new CoreJoin();
        var hub = core.Hub(new RecordingHubContext<TelemetryHub>());
        // A new GUID per run keeps profiles left in profiles.json by earlier runs from matching
        // this game.
        var game = "game-" + Guid.NewGuid().ToString("N");
        // profiles.json may hold a profile with a null ProcessName; it matches no game.
        var unnamed = new GameProfile { Name = "Unnamed", ProcessName = null! };
        // The unnamed profile is saved before the game is enabled, so matching runs past a null
        // ProcessName; it is deleted at the end.
        core.Games.SaveProfile(unnamed);

        hub.EnableGameProfile(game);

        var profile = Assert.Single(core.Games.GetProfilesForGame(game));
        Assert.True(profile.IsGameProfileEnabled);
        Assert.Equal(profile.Id, core.ActiveProfile.Id);
        // SettingsService applied it: TDP in milliwatts to the hardware, and the apps were told.
        Assert.Equal(profile.Performance.Tdp * 1000, core.Hardware.PowerLimits.Last().Stapm);
        // The ProfileLoaded broadcast goes through CoreJoin's TelemetryHub, not through the hub's
        // caller.
        Assert.Contains(core.TelemetryHub.Sent, m => m.Method == "ProfileLoaded" && ((GameProfile)m.Args[0]!).Id == profile.Id);

        hub.DisableGameProfile(game);

        Assert.False(core.Games.GetProfile(profile.Id).IsGameProfileEnabled);
        // After disabling, the active profile is the global one, whose ProcessName is empty.
        Assert.Equal("", core.ActiveProfile.ProcessName);

        // A disabled profile is not applied when its game comes to the front.
        core.Games.HandleGameChange(game);
        Assert.Equal("", core.ActiveProfile.ProcessName);
        core.Games.DeleteProfile(unnamed.Id);
    }

    [Fact]
    public void A_games_scaling_goes_into_the_config_of_the_Magpie_chosen_in_MainApp()
    {
        using var core = new CoreJoin();
        // The Magpie folder is taken from MagpiePath, and the injector writes into
        // config/config.json beneath it.
        var chosen = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ChosenMagpie");
        var configFile = Path.Combine(Directory.CreateDirectory(Path.Combine(chosen, "config")).FullName, "config.json");
        // Lanczos is index 0 and "FSR 1" index 1; the check below expects the requested "FSR"
        // scaling to be stored as 1.
        File.WriteAllText(configFile, """{ "scalingModes": [ { "name": "Lanczos" }, { "name": "FSR 1" } ] }""");
        core.Config.Config.ExternalTools.MagpiePath = Path.Combine(chosen, "Magpie.exe");

        core.Tools.RestartMagpieWithConfig(new GameDisplaySettings { IsMagpieScalingEnabled = true, MagpieScaleMode = "FSR" }, @"C:\Games\game.exe");

        // The first entry of the written profiles array should carry the game's path and the
        // chosen index.
        var profile = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(configFile))!["profiles"]![0]!;
        Assert.Equal((@"C:\Games\game.exe", 1), (profile["pathRule"]!.GetValue<string>(), profile["scalingMode"]!.GetValue<int>()));
    }
}
