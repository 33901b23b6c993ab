using System.Text.Json;
using System.Text.Json.Nodes;
using global::OverlayApp.Models;
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

/// <summary>
/// The overlay shares config.json under ApplicationData with CoreService and MainApp, so these
/// classes join CoreService's file collection (no two at once), and each test puts back the files
/// it found.
/// </summary>
public abstract class OverlayConfigTest : IDisposable
{
    private readonly Dictionary<string, string?> _before = new();

    protected OverlayConfigTest()
    {
        Directory.CreateDirectory(OverlayConfigFiles.Folder);
        foreach (var name in new[] { "config.json", "config.json.bak", "overlay_settings.json" })
        {
            string path = Path.Combine(OverlayConfigFiles.Folder, name);
            _before[path] = File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }

    public void Dispose()
    {
        foreach (var (path, text) in _before)
        {
            if (text == null) File.Delete(path);
            else File.WriteAllText(path, text);
        }
    }
}

internal static class OverlayConfigFiles
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
    public static string ConfigPath => Path.Combine(Folder, "config.json");

    // Writes config.json as another app would and makes the overlay's ConfigService read it.
    public static void WriteAndLoad(string json)
    {
        var service = ConfigService.Instance;
        File.WriteAllText(ConfigPath, json);
        service.LoadConfig();
    }
}

[Collection(global::Suite.Tests.CoreService.CoreServiceFiles.Name)]
public class ConfigServiceTests : OverlayConfigTest
{
    [Fact]
    public void Save_KeepsTheOtherAppsFields()
    {
        OverlayConfigFiles.WriteAndLoad("""
            {
              "UiScale": 1.0,
              "CoreOnlySetting": { "PollMs": 250 },
              "TdpProfiles": [ { "Name": "Eco", "StapmRatio": 0.85, "FastRatio": 1.25, "ApuRatio": 1.3 } ],
              "Gyroscope": { "Sensitivity": 40, "GyroProfiles": { "BMI260": { "PitchAxis": "Y" } } },
              "Performance": { "CpuBoostMode": "Auto", "BoostThreshold": 60 },
              "AdaptiveSettings": { "StepUp": 3000, "SafetyMargin": 3500 }
            }
            """);

        ConfigService.Instance.Config.UiScale = 1.5;
        ConfigService.Instance.SaveConfig();

        var saved = JsonNode.Parse(File.ReadAllText(OverlayConfigFiles.ConfigPath))!;
        Assert.Equal(1.5, saved["UiScale"]!.GetValue<double>());
        Assert.Equal(250, saved["CoreOnlySetting"]!["PollMs"]!.GetValue<int>());
        var eco = saved["TdpProfiles"]![0]!;
        Assert.Equal(1.25, eco["FastRatio"]!.GetValue<double>());
        Assert.Equal(1.3, eco["ApuRatio"]!.GetValue<double>());
        Assert.Equal(40, saved["Gyroscope"]!["Sensitivity"]!.GetValue<int>());
        Assert.Equal("Y", saved["Gyroscope"]!["GyroProfiles"]!["BMI260"]!["PitchAxis"]!.GetValue<string>());
        Assert.Equal(60, saved["Performance"]!["BoostThreshold"]!.GetValue<int>());
        Assert.Equal(3500, saved["AdaptiveSettings"]!["SafetyMargin"]!.GetValue<int>());
    }

    [Fact]
    public void Load_FillsMissingSwipeEdges_AndBacksUpABadFile()
    {
        OverlayConfigFiles.WriteAndLoad("""
            { "SwipeGestures": { "Edges": { "Left": { "Enabled": true, "AreaCount": 1, "Actions": { "1": "Key:Esc" } } } } }
            """);
        var edges = ConfigService.Instance.Config.SwipeGestures.Edges;
        Assert.Equal("Key:Esc", edges["Left"].Actions["1"]);
        Assert.Equal("ShowPanelRight", edges["Right"].Actions["1"]);
        Assert.Equal("Launch:Taskmgr.exe", edges["Bottom"].Actions["2"]);
        Assert.False(edges["Top"].Enabled);

        OverlayConfigFiles.WriteAndLoad("{ not json");
        Assert.Equal("{ not json", File.ReadAllText(OverlayConfigFiles.ConfigPath + ".bak"));
        Assert.Equal(new AppConfig().UiScale, ConfigService.Instance.Config.UiScale);
        Assert.Equal("ShowPanelRight", JsonNode.Parse(File.ReadAllText(OverlayConfigFiles.ConfigPath))!
            ["SwipeGestures"]!["Edges"]!["Right"]!["Actions"]!["1"]!.GetValue<string>());
    }
}

[Collection(global::Suite.Tests.CoreService.CoreServiceFiles.Name)]
public class SettingsManagerTests : OverlayConfigTest
{
    [Fact]
    public void OverlaySettings_RoundTrip_AndABadFileGivesDefaults()
    {
        var first = new SettingsManager();
        first.Settings.CaptureHomeButton = true;
        first.Settings.UpdateFeedUrl = "http://feed.invalid/latest";
        first.SaveSettings();

        var second = new SettingsManager();
        Assert.True(second.Settings.CaptureHomeButton);
        Assert.Equal("http://feed.invalid/latest", second.Settings.UpdateFeedUrl);

        File.WriteAllText(Path.Combine(OverlayConfigFiles.Folder, "overlay_settings.json"), "[broken");
        Assert.False(new SettingsManager().Settings.CaptureHomeButton);
    }
}

[Collection(global::Suite.Tests.CoreService.CoreServiceFiles.Name)]
public class UnifiedSettingsManagerTests : OverlayConfigTest
{
    [Fact]
    public void GlobalSave_ReachesConfigFile_AndLoadGlobalSettingsReadsItBack()
    {
        OverlayConfigFiles.WriteAndLoad("""
            { "Performance": { "TdpLimit": 22, "TdpMode": "Adaptive", "ActiveProfile": "Turbo", "CpuBoostMode": "Enabled" },
              "Display": { "FpsLimit": 45, "IsFpsLimitEnabled": true, "MagpieScaleMode": "FSR" } }
            """);
        var manager = new UnifiedSettingsManager();

        manager.LoadGlobalSettings();
        var perf = manager.GetPerformanceSettings();
        Assert.Equal((22, "Adaptive", "Turbo", "Enabled"), (perf.TdpLimit, perf.TdpMode, perf.ActiveProfile, perf.CpuBoostMode));
        var display = manager.GetDisplaySettings();
        Assert.Equal((45, true, "FSR"), (display.FpsLimit, display.IsFpsLimitEnabled, display.MagpieScaleMode));

        // Without an active game profile, a profile setting is saved globally.
        manager.SaveSetting("GameProfile", "SendKeysDelayMs", 250);
        manager.SaveSetting("Global", "UiScale", 1.25);
        ConfigService.Instance.LoadConfig();
        Assert.Equal(250, ConfigService.Instance.Config.SendKeysDelayMs);
        Assert.Equal(1.25, ConfigService.Instance.Config.UiScale);
    }

    [Fact]
    public void SuspendedOrUnconvertibleSaves_ChangeNothing()
    {
        OverlayConfigFiles.WriteAndLoad("{ \"SendKeysDelayMs\": 100 }");
        var manager = new UnifiedSettingsManager { SuspendSaving = true };

        manager.SaveSetting("Global", "SendKeysDelayMs", 999);
        manager.SuspendSaving = false;
        manager.SaveSetting("Global", "SendKeysDelayMs", "not a number");
        manager.SaveSetting("Unknown", "SendKeysDelayMs", 5);

        ConfigService.Instance.LoadConfig();
        Assert.Equal(100, ConfigService.Instance.Config.SendKeysDelayMs);
    }
}
