using CoreService.Hardware;
using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services;
using CoreService.Services.Tdp;
using CoreService.Services.Tdp.Modes;
using LibreHardwareMonitor.Hardware;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class TdpTests
{
    /// <summary>
    /// Builds TdpControlService with its six modes, as Program.cs registers them, on a fresh
    /// default profile list.
    /// </summary>
    internal static (TdpControlService Service, TdpProfileManager Profiles) BuildTdp(ConfigService config, IHardwareController hardware)
    {
        config.Config.TdpProfiles = new List<TdpProfileConfig>();
        var profiles = new TdpProfileManager(config);
        var machineInfo = Machine();
        var modes = new ITdpController[]
        {
            new FixedTdpMode(hardware, profiles),
            new SmartTdpMode(hardware, profiles, machineInfo),
            new GradientTdpMode(hardware, profiles, config),
            new AdaptiveTdpMode(hardware, profiles, NullLogger<AdaptiveTdpMode>.Instance, config, machineInfo),
            new PkgFollowTdpMode(hardware, profiles, NullLogger<PkgFollowTdpMode>.Instance, config),
            new MultiTdpMode(hardware, profiles, config, NullLogger<MultiTdpMode>.Instance, machineInfo)
        };
        var service = new TdpControlService(modes, NullLogger<TdpControlService>.Instance, hardware, machineInfo, config);
        return (service, profiles);
    }

    internal static MachineInfoService Machine() => new(NullLogger<MachineInfoService>.Instance,
        new DeviceDictionaryService(NullLogger<DeviceDictionaryService>.Instance, new RecordingHubContext<TelemetryHub>()));

    [Fact]
    public async Task Modes_compute_limits_and_apply_them_to_the_hardware()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (tdp, _) = BuildTdp(config, hardware);

        // No mode is active yet: the first value switches to Fixed, under the default Balanced
        // profile (fast x1.5).
        tdp.SetTdp(20000);
        Assert.Equal("Fixed", tdp.CurrentModeName);
        Assert.Equal((20000, 30000, 20000, 0), hardware.PowerLimits.Last());

        // Turbo doubles the fast limit.
        tdp.SetBenefitProfile("Turbo");
        Assert.Equal((20000, 40000, 20000, 0), hardware.PowerLimits.Last());

        // Smart: 20 W of 5-30 W lies in the Balanced band, fast x1.5 and the GPU capped at 1200 MHz.
        await tdp.SetModeAsync("Smart");
        Assert.Equal("Smart", tdp.CurrentModeName);
        Assert.Equal((20000, 30000, 20000, 0), hardware.PowerLimits.Last());
        Assert.Equal(1200, hardware.GpuFrequencies.Last());
        Assert.True(hardware.Boost.Last());
    }

    [Fact]
    public void Targets_are_clamped_to_the_range_and_eco_bands_lower_stapm_and_boost()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (tdp, profiles) = BuildTdp(config, hardware);

        tdp.SetTdp(50000);
        Assert.Equal(30000, tdp.UserTargetTdp);
        Assert.Equal((30000, 45000, 30000, 0), hardware.PowerLimits.Last());

        new SmartTdpMode(hardware, profiles, Machine()).UpdateSettings(1000, 5000, 30000);
        // 5 W is the floor of the range and falls in Super Eco: STAPM at 70 %, 400 MHz, no boost.
        Assert.Equal((3500, 5000, 5000, 0), hardware.PowerLimits.Last());
        Assert.Equal(400, hardware.GpuFrequencies.Last());
        Assert.False(hardware.Boost.Last());
    }

    [Fact]
    public void Boost_modes_the_apps_name_Enabled_Aggressive_and_Disabled_turn_the_boost_on_and_off()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (tdp, _) = BuildTdp(config, hardware);

        // 30 W is the top of the range, where Auto turns the boost on.
        tdp.SetTdp(30000);
        tdp.SetCpuBoostMode("Disabled");
        Assert.False(hardware.Boost.Last());

        tdp.SetTdp(5000);
        tdp.SetCpuBoostMode("Enabled");
        Assert.True(hardware.Boost.Last());

        tdp.SetCpuBoostMode("Disabled");
        tdp.SetCpuBoostMode("Aggressive");
        Assert.True(hardware.Boost.Last());
    }

    [Fact]
    public void Gradient_blends_the_start_and_end_ratios_by_position_in_the_range()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (_, profiles) = BuildTdp(config, hardware);
        config.Config.GradientSettings.StartProfile = new TdpProfileConfig { StapmRatio = 0.8, SlowRatio = 1.0, FastRatio = 1.2 };
        config.Config.GradientSettings.EndProfile = new TdpProfileConfig { StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 2.0 };

        new GradientTdpMode(hardware, profiles, config).UpdateSettings(17500, 5000, 30000);

        // Halfway: STAPM x0.9, fast x1.6; slow is raised to STAPM when below it.
        Assert.Equal((15750, 28000, 17500, 0), hardware.PowerLimits.Last());
    }

    [Fact]
    public void Profile_manager_fills_defaults_when_the_list_is_empty()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        config.Config.TdpProfiles = new List<TdpProfileConfig>();

        var profiles = new TdpProfileManager(config);

        Assert.Equal(new[] { "Super Eco", "Eco", "Balanced", "Performance", "Turbo" }, profiles.GetProfiles().Select(p => p.Name));
        Assert.Equal("Balanced", profiles.GetProfileForTdp(20000, 5000, 30000).Name);
        Assert.Equal(17625, profiles.GetDefaultTdpForProfile("Balanced", 5000, 30000));
        // Unknown names get neutral ratios.
        Assert.Equal(1.0, profiles.GetProfileBehavior("Balanceado").FastRatio);
    }

    [Fact]
    public void Profile_manager_replaces_broken_known_profiles_and_keeps_custom_ones()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var custom = new TdpProfileConfig { Name = "Mine", StapmRatio = 2.0, SlowRatio = 1.0, FastRatio = 1.0 };
        config.Config.TdpProfiles = new List<TdpProfileConfig>
        {
            new TdpProfileConfig { Name = "Eco", StapmRatio = 0, SlowRatio = 1.0, FastRatio = 1.25 },
            new TdpProfileConfig { Name = "Turbo", StapmRatio = 1.0, SlowRatio = 1.5, FastRatio = 1.2 },
            custom
        };

        var profiles = new TdpProfileManager(config).GetProfiles();

        Assert.Equal(0.85, profiles[0].StapmRatio);
        Assert.Equal(2.0, profiles[1].FastRatio);
        Assert.Same(custom, profiles[2]);
    }

    [Fact]
    public async Task Hardware_api_rejects_tdp_outside_5_to_50_watts()
    {
        var hardware = new RecordingHardware();
        var controller = new global::CoreService.Controllers.HardwareController(hardware, NullLogger<global::CoreService.Controllers.HardwareController>.Instance);

        Assert.IsType<BadRequestObjectResult>(await controller.SetTdp(4));
        Assert.IsType<BadRequestObjectResult>(await controller.SetTdp(51));
        Assert.IsType<OkObjectResult>(await controller.SetTdp(15));

        Assert.Equal(new[] { 15 }, hardware.TdpWatts);
    }

    [Fact]
    public void A_new_mode_starts_with_the_current_benefit_profile()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (tdp, _) = BuildTdp(config, hardware);

        tdp.SetBenefitProfile("Turbo");
        // The first value starts Fixed, which runs Turbo's fast x2.
        tdp.SetTdp(20000);

        Assert.Equal((20000, 40000, 20000, 0), hardware.PowerLimits.Last());
    }

    [Fact]
    public async Task The_users_boost_mode_outlasts_a_profile_change_and_a_change_of_it_alone_is_applied()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (tdp, _) = BuildTdp(config, hardware);

        // 30 W is the top of the range, where Auto would turn the boost on.
        tdp.SetTdp(30000);
        tdp.SetCpuBoostMode("Disabled");
        tdp.SetBenefitProfile("Eco");
        Assert.Equal(25500, hardware.PowerLimits.Last().Stapm);
        Assert.False(hardware.Boost.Last());

        // MultiTDP applies its top level (boost on under Auto), then the boost mode alone changes.
        tdp.SetCpuBoostMode("Auto");
        int sent = hardware.Boost.Count;
        await tdp.SetModeAsync("MultiTDP");
        Assert.True(SpinWait.SpinUntil(() => hardware.Boost.Count > sent, 5000));
        Assert.True(hardware.Boost.Last());
        tdp.SetCpuBoostMode("Disabled");
        Assert.False(hardware.Boost.Last());
        await tdp.StopAsync();
    }

    [Fact]
    public void A_profile_without_a_gpu_cap_lifts_the_previous_cap()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (_, profiles) = BuildTdp(config, hardware);
        var smart = new SmartTdpMode(hardware, profiles, Machine());

        // 12 W of 5-30 W is Eco, capped at 800 MHz; 30 W is Turbo, which has no cap.
        smart.UpdateSettings(12000, 5000, 30000);
        Assert.Equal(800, hardware.GpuFrequencies.Last());
        smart.UpdateSettings(30000, 5000, 30000);
        // This machine's model is in no device list, so the maximum is the 2000 MHz fallback.
        Assert.Equal(2000, hardware.GpuFrequencies.Last());
    }

    [Fact]
    public async Task PkgFollows_short_cooldown_waits_ShortCooldownMs_not_the_recalibration_time()
    {
        using var config = new ConfigService(NullLogger<ConfigService>.Instance);
        var hardware = new RecordingHardware();
        var (_, profiles) = BuildTdp(config, hardware);
        config.Config.PkgFollowSettings.ShortCooldownMs = 0;
        var mode = new PkgFollowTdpMode(hardware, profiles, NullLogger<PkgFollowTdpMode>.Instance, config);
        Task Run(string method, params object[] args) =>
            (Task)typeof(PkgFollowTdpMode).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(mode, args)!;

        // A high-load trigger at (or near) the user's maximum starts the short cooldown.
        await Run("ActivarCooldownCorto");
        await Run("ProcesarEstadoCooldown", 95f, 0f, 95f, 0f, CancellationToken.None);

        // The 10 s recalibration cooldown would still hold.
        Assert.Equal("NORMAL", typeof(PkgFollowTdpMode).GetField("_estadoActual", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(mode)!.ToString());
    }

    [Fact]
    public async Task The_cpu_clock_is_the_mean_of_the_core_clocks()
    {
        var hardware = new global::CoreService.Hardware.HardwareController(NullLogger<global::CoreService.Hardware.HardwareController>.Instance,
            Machine(), new FanControlService(NullLogger<FanControlService>.Instance));
        var computer = (Computer)typeof(global::CoreService.Hardware.HardwareController).GetField("_computer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(hardware)!;
        // Temperatures from the sensors keep the WMI and ryzenadj fallbacks out of the sweep.
        computer.Hardware.Add(new SensorHardware(HardwareType.Cpu, ("Tctl/Tdie", SensorType.Temperature, 60),
            ("Core #1", SensorType.Clock, 3000), ("Core #2", SensorType.Clock, 3000), ("Core #3", SensorType.Clock, 4000)));
        computer.Hardware.Add(new SensorHardware(HardwareType.GpuAmd, ("GPU VR SoC", SensorType.Temperature, 55)));

        var telemetry = await hardware.GetTelemetryAsync();

        Assert.Equal(3333, (int)telemetry.CpuClock);
    }

    [Fact]
    public void In_safe_mode_the_start_writes_nothing_over_the_users_config()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
        var configPath = Path.Combine(Directory.CreateDirectory(folder).FullName, "config.json");
        var safeModePath = Path.Combine(folder, "safemode.lock");
        const string users = """{ "Language": "ES", "OverlayTheme": "Dark" }""";
        File.WriteAllText(configPath, users);
        File.WriteAllText(safeModePath, "");
        try
        {
            using var config = new ConfigService(NullLogger<ConfigService>.Instance);
            Assert.True(config.IsSafeMode);

            // The start's saves: the device's screen rotation, and the TDP profiles filled in.
            config.UpdateMachineConfig(new MachineInfo { ScreenRotation = 270 });
            _ = new TdpProfileManager(config);

            Assert.Equal(users, File.ReadAllText(configPath));
        }
        finally
        {
            File.Delete(safeModePath);
            File.Delete(configPath);
        }
    }

    [Fact]
    public void MainApps_boost_mode_in_config_json_reaches_the_modes()
    {
        using var core = new CoreJoin();
        // 30 W is the top of the range, where Auto turns the boost on.
        core.Tdp.SetTdp(30000);
        Assert.True(core.Hardware.Boost.Last());

        // MainApp's TDP page saves the choice into config.json, and the service reloads it.
        core.Config.Config.Performance.CpuBoostMode = "Disabled";
        core.Config.SaveConfig();
        core.Config.LoadConfig();

        Assert.False(core.Hardware.Boost.Last());
        Assert.Equal("Disabled", core.Games.GetGlobalProfile().Performance.CpuBoostMode);
    }

    [Fact]
    public void A_boost_mode_MainApp_saved_while_the_service_was_down_is_applied_at_start()
    {
        static void SaveConfigBoostMode(string mode)
        {
            using var config = new ConfigService(NullLogger<ConfigService>.Instance);
            config.Config.Performance.CpuBoostMode = mode;
            config.SaveConfig();
        }
        using (var before = new CoreJoin())
        {
            var global = before.Games.GetGlobalProfile();
            global.Performance.CpuBoostMode = "Auto";
            before.Games.SaveProfile(global);
        }
        // MainApp's TDP page saves its choice into config.json while the service is down.
        SaveConfigBoostMode("Enabled");
        try
        {
            using var core = new CoreJoin();
            // 5 W is the bottom of the range, where Auto would leave the boost off.
            core.Tdp.SetTdp(5000);

            Assert.True(core.Hardware.Boost.Last());
            Assert.Equal("Enabled", core.Games.GetGlobalProfile().Performance.CpuBoostMode);
        }
        finally
        {
            SaveConfigBoostMode("Auto");
        }
    }

    /// <summary>
    /// A sensor source for HardwareController's sweep.
    /// </summary>
    private sealed class SensorHardware(HardwareType type, params (string Name, SensorType Type, float Value)[] sensors) : IHardware
    {
        public string Name => type.ToString();
        public HardwareType HardwareType => type;
        public ISensor[] Sensors { get; } = sensors.Select(s => (ISensor)new Sensor(s.Name, s.Type, s.Value)).ToArray();
        public IHardware[] SubHardware { get; } = [];
        public void Update() { }
        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        private sealed record Sensor(string Name, SensorType SensorType, float? Value) : ISensor;
    }
}
