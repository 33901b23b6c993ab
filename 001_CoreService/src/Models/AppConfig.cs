using System.Text.Json;
using System.Text.Json.Serialization;

namespace CoreService.Models;

/// <summary>
/// Base for every settings class stored in the shared config.json. The three apps each read and
/// rewrite that one file, and each knows only part of it: fields this service does not know are
/// kept here on load and written back on save, so no app wipes another's settings.
/// </summary>
public abstract class SharedSettings
{
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// The part of config.json that CoreService reads. Names and defaults match the overlay's own
/// AppConfig where both hold a field.
/// </summary>
public class AppConfig : SharedSettings
{
    public string Language { get; set; } = "EN";
    public int CoreUpdateIntervalMs { get; set; } = 100;
    public string ShowPanelCombo1 { get; set; } = "Ctrl+Shift+F9";
    public string ShowPanelCombo2 { get; set; } = "";
    /// <summary>
    /// Pause between the steps of a voice SendKeys command, in milliseconds.
    /// </summary>
    public int SendKeysDelayMs { get; set; } = 100;
    public List<TdpProfileConfig> TdpProfiles { get; set; } = new List<TdpProfileConfig>();
    public PerformanceConfig Performance { get; set; } = new PerformanceConfig();
    public AdaptiveConfig AdaptiveSettings { get; set; } = new AdaptiveConfig();
    public GradientConfig GradientSettings { get; set; } = new GradientConfig();
    public MultiTdpConfig MultiTdpSettings { get; set; } = new MultiTdpConfig();
    public PkgFollowConfig PkgFollowSettings { get; set; } = new PkgFollowConfig();
    public ExternalToolsConfig ExternalTools { get; set; } = new ExternalToolsConfig();
    public GyroscopeSettings Gyroscope { get; set; } = new GyroscopeSettings();
    public AccelerometerSettings Accelerometer { get; set; } = new AccelerometerSettings();
    public SwipeConfig SwipeGestures { get; set; } = new SwipeConfig();
}

public class PerformanceConfig : SharedSettings
{
    /// <summary>
    /// Position in the TDP range, 0 to 100, above which Auto boost turns the CPU boost on.
    /// </summary>
    public double BoostThreshold { get; set; } = 70;
    /// <summary>
    /// The global boost mode MainApp's TDP page sets: Auto, Disabled, Enabled, ...
    /// </summary>
    public string CpuBoostMode { get; set; } = "Auto";
}

/// <summary>
/// Adaptive mode: loads are percentages, steps and margins milliwatts.
/// </summary>
public class AdaptiveConfig : SharedSettings
{
    public float HighThreshold { get; set; } = 82.0f;
    public float LowThreshold { get; set; } = 75.0f;
    public int StepUp { get; set; } = 3000;
    public int StepDown { get; set; } = 1000;
    public float GpuBottleneckThreshold { get; set; } = 85.0f;
    public int GpuBottleneckTimeMs { get; set; } = 2000;
    public int MaxGpuFreq { get; set; } = 2200;
    /// <summary>
    /// Headroom kept above the measured package power, in milliwatts.
    /// </summary>
    public int SafetyMargin { get; set; } = 2000;
    public int PollingIntervalMs { get; set; } = 1000;
    /// <summary>
    /// The same limits are written again after this long without a change.
    /// </summary>
    public int PersistenceIntervalMs { get; set; } = 4000;
}

/// <summary>
/// Gradient mode blends the ratios of StartProfile (at the minimum TDP) into EndProfile (at the
/// maximum).
/// </summary>
public class GradientConfig : SharedSettings
{
    public TdpProfileConfig StartProfile { get; set; } = new TdpProfileConfig { Name = "Start", StapmRatio = 0.85, SlowRatio = 1.00, FastRatio = 1.25, TempLimit = 80, GpuFreq = 0, ApuRatio = 1.3 };
    public TdpProfileConfig EndProfile { get; set; } = new TdpProfileConfig { Name = "End", StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 2.00, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 };
}

public class MultiTdpConfig : SharedSettings
{
    /// <summary>
    /// The levels in watts, as the settings app shows them.
    /// </summary>
    public List<int> TdpSteps { get; set; } = new List<int> { 8, 15, 25 };
    public float UpThreshold { get; set; } = 85.0f;
    public float DownThreshold { get; set; } = 50.0f;
    public int UpTimeMs { get; set; } = 2000;
    public int DownTimeMs { get; set; } = 5000;
}

/// <summary>
/// PkgFollow mode: power values in milliwatts, loads in percent, times in milliseconds.
/// </summary>
public class PkgFollowConfig : SharedSettings
{
    public int BaseSafetyMargin { get; set; } = 2000;
    public float DynamicMarginFactor { get; set; } = 0.4f;
    public int BoostJump { get; set; } = 5000;
    public float HighLoadThreshold { get; set; } = 90.0f;
    public float LowLoadThreshold { get; set; } = 60.0f;
    public int HighLoadTimeMs { get; set; } = 1000;
    public int LowLoadTimeMs { get; set; } = 5000;
    public int RecalibrationCooldownMs { get; set; } = 10000;
    public int StabilizationTimeMs { get; set; } = 2000;
    public int SmoothingWindow { get; set; } = 5;
    /// <summary>
    /// Largest standard deviation, in watts, at which the package power counts as stable.
    /// </summary>
    public float StabilityThreshold { get; set; } = 1.0f;
    public int MinRecalibrationDistance { get; set; } = 2000;
    public int MinRecalibrationChange { get; set; } = 1000;
    public int MinMaxDistance { get; set; } = 2000;
    public int ShortCooldownMs { get; set; } = 3000;
    public int LoopIntervalMs { get; set; } = 500;
    public float GpuBottleneckThreshold { get; set; } = 85.0f;
    public int GpuBottleneckTimeMs { get; set; } = 2000;
    public int MaxGpuFreq { get; set; } = 2200;
}

/// <summary>
/// Where the helper tools sit, relative to the service's folder.
/// </summary>
public class ExternalToolsConfig : SharedSettings
{
    public string RtssCliPath { get; set; } = "";
    public string MagpiePath { get; set; } = "";
}

/// <summary>
/// Empty axes mean "not set yet"; the device's own mapping is then applied at start.
/// </summary>
public class GyroscopeSettings : SharedSettings
{
    public string PitchAxis { get; set; } = "";
    public string YawAxis { get; set; } = "";
    public string RollAxis { get; set; } = "";
    public bool PitchInverted { get; set; } = false;
    public bool YawInverted { get; set; } = false;
    public bool RollInverted { get; set; } = false;
    /// <summary>
    /// The axis mapping MainApp saves per sensor provider, by the provider's name.
    /// </summary>
    public Dictionary<string, GyroAxisMapping> GyroProfiles { get; set; } = new();
}

/// <summary>
/// Tap and shake detection, as the apps' sensor pages set it: Sensitivity is the tap threshold and
/// IdleThreshold the shake threshold, in g; TapWindow the double-tap window in milliseconds.
/// </summary>
public class AccelerometerSettings : SharedSettings
{
    public double Sensitivity { get; set; } = 0.7;
    public double IdleThreshold { get; set; } = 0.3;
    public int TapWindow { get; set; } = 100;
}

public class SwipeConfig : SharedSettings
{
    public int ScreenRotation { get; set; } = 0; // 0, 90, 180, 270
    public int? TouchWidth { get; set; }
    public int? TouchHeight { get; set; }
}
