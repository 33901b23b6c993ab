/*
 * Exercises MainApp's ConfigService on a config.json in its own folder. xUnit makes a new class
 * instance per test, so every test gets a fresh folder and service. Isolated.Create sets
 * _configPath without running the constructor. Tests write JSON, call LoadConfig, inspect Config,
 * and either call SaveConfig or let the load write. The file is then parsed with JsonNode.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MainApp.Services;

namespace Suite.Tests.MainApp;

public class ConfigServiceTests
{
    /// <summary>
    /// Field initializers run before the constructor body, so ConfigPath is already set when the
    /// constructor creates Service.
    /// </summary>
    private readonly string ConfigPath = Path.Combine(Isolated.NewFolder(), "config.json");
    private readonly ConfigService Service;

    public ConfigServiceTests() => Service = Isolated.Create<ConfigService>("_configPath", ConfigPath);

    private void WriteConfig(string json) => File.WriteAllText(ConfigPath, json);

    /// <summary>
    /// A complete TDP profile, reused wherever a test needs a well-formed TdpProfiles entry.
    /// </summary>
    private const string ValidProfile = """{ "Name": "Balanced", "MinPct": 0.41, "MaxPct": 0.6, "StapmRatio": 1.0, "SlowRatio": 1.0, "FastRatio": 1.5, "TempLimit": 85, "GpuFreq": 1200, "ApuRatio": 1.5 }""";

    [Fact]
    public void Saving_keeps_the_fields_of_the_service_and_the_overlay()
    {
        // With $$, {{ValidProfile}} is interpolated and single braces stay literal JSON.
        WriteConfig($$"""
        {
          "MonitorIndex": 2,
          "Language": "DE",
          "SwipeGestures": { "Enabled": false },
          "Gyroscope": { "PitchAxis": "Y", "SensitivityX": 2.5 },
          "Performance": { "TdpLimit": 20, "CpuBoostMode": "Aggressive" },
          "TdpProfiles": [ {{ValidProfile}} ]
        }
        """);

        Service.LoadConfig();
        Assert.Equal("DE", Service.Config.Language);
        Assert.Equal(2.5, Service.Config.Gyroscope.SensitivityX);
        Assert.Equal("Aggressive", Service.Config.Performance.CpuBoostMode);

        Service.Config.Language = "FR";
        Service.Config.Performance.BoostThreshold = 70;
        // After the save, the fields this test never touched (MonitorIndex, SwipeGestures.Enabled,
        // PitchAxis, TdpLimit) must still be in the file next to the changed Language and the new
        // BoostThreshold.
        Service.SaveConfig();

        var saved = JsonNode.Parse(File.ReadAllText(ConfigPath))!;
        Assert.Equal("FR", (string?)saved["Language"]);
        Assert.Equal(2, (int?)saved["MonitorIndex"]);
        Assert.False((bool?)saved["SwipeGestures"]!["Enabled"]);
        Assert.Equal("Y", (string?)saved["Gyroscope"]!["PitchAxis"]);
        Assert.Equal(20, (int?)saved["Performance"]!["TdpLimit"]);
        Assert.Equal(70, (int?)saved["Performance"]!["BoostThreshold"]);
        Assert.Single(saved["TdpProfiles"]!.AsArray());
    }

    [Fact]
    public void Broken_profiles_with_a_default_name_are_reset_and_saved_others_are_kept()
    {
        // "Eco" is a default profile name and has StapmRatio 0, while "Mine" is a custom name.
        WriteConfig("""
        {
          "TdpProfiles": [
            { "Name": "Eco", "StapmRatio": 0, "SlowRatio": 1.0, "FastRatio": 1.25 },
            { "Name": "Mine", "StapmRatio": 1.5, "SlowRatio": 1.0, "FastRatio": 1.25 }
          ]
        }
        """);

        Service.LoadConfig();

        var eco = Service.Config.TdpProfiles[0];
        // Eco is reset to all four default ratios, including ApuRatio, which the file did not
        // have; Mine keeps its 1.5.
        Assert.Equal((0.85, 1.0, 1.25, 1.3), (eco.StapmRatio, eco.SlowRatio, eco.FastRatio, eco.ApuRatio));
        Assert.Equal(1.5, Service.Config.TdpProfiles[1].StapmRatio);
        var saved = JsonNode.Parse(File.ReadAllText(ConfigPath))!;
        // The repair is written during LoadConfig, with no SaveConfig call.
        Assert.Equal(0.85, (double?)saved["TdpProfiles"]![0]!["StapmRatio"]);
    }

    [Fact]
    public void A_corrupt_file_is_backed_up_and_replaced_by_defaults()
    {
        WriteConfig("{ not json");

        Service.LoadConfig();

        // The broken text is kept in config.json.bak, and both memory and file hold the 5 default
        // profiles.
        Assert.Equal("{ not json", File.ReadAllText(ConfigPath + ".bak"));
        Assert.Equal(5, Service.Config.TdpProfiles.Count);
        Assert.Equal(5, JsonNode.Parse(File.ReadAllText(ConfigPath))!["TdpProfiles"]!.AsArray().Count);
    }

    [Fact]
    public void A_first_start_makes_the_settings_folder_and_writes_the_defaults()
    {
        // The AmdHandheldControl subfolder does not exist yet, so LoadConfig must create it.
        var path = Path.Combine(Isolated.NewFolder(), "AmdHandheldControl", "config.json");
        var service = Isolated.Create<ConfigService>("_configPath", path);

        service.LoadConfig();

        Assert.Equal(5, JsonNode.Parse(File.ReadAllText(path))!["TdpProfiles"]!.AsArray().Count);
    }

    [Fact]
    public void A_reload_while_the_file_stays_locked_keeps_the_loaded_settings()
    {
        WriteConfig($$"""{ "Language": "DE", "TdpProfiles": [ {{ValidProfile}} ] }""");
        Service.LoadConfig();

        // FileShare.None stops the second load from reading, and Language "DE" from the first load
        // must survive.
        using (new FileStream(ConfigPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Service.LoadConfig();

        Assert.Equal("DE", Service.Config.Language);
    }

    [Fact]
    public void Gyro_profiles_come_from_the_embedded_lists_and_are_stored_per_provider()
    {
        WriteConfig($$"""{ "TdpProfiles": [ {{ValidProfile}} ] }""");
        Service.LoadConfig();

        // A lookup by provider name and model, checked against the embedded axis lists.
        var device = Service.GetGyroProfile("SelfDevice", "RC71L");
        Assert.Equal(("X", "Z", "Y", true), (device.PitchAxis, device.YawAxis, device.RollAxis, device.YawInverted));
        Assert.Equal("rog_ally", device.ImageKey);

        var pad = Service.GetGyroProfile("Sony DualSense Wireless Controller");
        Assert.Equal(("X", "Y", "Z", "dualsense"), (pad.PitchAxis, pad.YawAxis, pad.RollAxis, pad.ImageKey));

        // An unknown name falls back to X/Y/Z axes and the "gamepad" image.
        var unknown = Service.GetGyroProfile("Some Sensor");
        Assert.Equal(("X", "Y", "Z", "gamepad"), (unknown.PitchAxis, unknown.YawAxis, unknown.RollAxis, unknown.ImageKey));

        // Every lookup is stored under its provider name in Gyroscope.GyroProfiles, the unknown
        // sensor included.
        var stored = JsonNode.Parse(File.ReadAllText(ConfigPath))!["Gyroscope"]!["GyroProfiles"]!;
        Assert.Equal("rog_ally", (string?)stored["SelfDevice"]!["ImageKey"]);
        Assert.NotNull(stored["Some Sensor"]);
    }
}
