using System.Runtime.CompilerServices;
using CoreService.Hardware;
using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services;
using CoreService.Services.Tools;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class GameProfileTests
{
    [Fact]
    public void Enabling_a_game_profile_applies_it_and_disabling_returns_to_the_global_profile()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var telemetryHub = new RecordingHubContext<TelemetryHub>();
        var (tdp, _) = TdpTests.BuildTdp(config, hardware);
        var tools = new ExternalToolsManager(NullLogger<ExternalToolsManager>.Instance, config, new MagpieConfigInjector(NullLogger<MagpieConfigInjector>.Instance));
        var games = new GameProfileManager(NullLogger<GameProfileManager>.Instance, tools);
        // Its constructor opens Core Audio, which this machine lacks; SettingsService only keeps it.
        var systemControl = (SystemControlService)RuntimeHelpers.GetUninitializedObject(typeof(SystemControlService));
        _ = new SettingsService(NullLogger<SettingsService>.Instance, games, tdp, telemetryHub, systemControl,
            new RTSSIntegrationService(NullLogger<RTSSIntegrationService>.Instance, config), tools,
            new GameDetectionService(NullLogger<GameDetectionService>.Instance, games));
        var game = "game-" + Guid.NewGuid().ToString("N");

        games.EnableGameProfile(game);

        var profile = Assert.Single(games.GetProfilesForGame(game));
        Assert.True(profile.IsGameProfileEnabled);
        Assert.Equal(profile.Id, games.GetActiveProfile().Id);
        Assert.True(profile.Performance.Tdp >= 15);
        // SettingsService applied it: TDP in milliwatts to the hardware, and the apps were told.
        Assert.Equal(profile.Performance.Tdp * 1000, hardware.PowerLimits.Last().Stapm);
        Assert.Contains(telemetryHub.Sent, m => m.Method == "ProfileLoaded" && ((GameProfile)m.Args[0]!).Id == profile.Id);

        games.DisableGameProfile(game);

        Assert.False(games.GetProfile(profile.Id).IsGameProfileEnabled);
        Assert.Equal("", games.GetActiveProfile().ProcessName);

        // A disabled profile is not applied when its game comes to the front.
        games.HandleGameChange(game);
        Assert.Equal("", games.GetActiveProfile().ProcessName);
    }
}
