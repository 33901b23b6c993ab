/*
 * Models one stored game profile: its identity, the process it applies to, whether it is enabled,
 * and nested performance and display settings with their defaults.
 */
namespace CoreService.Models;

/// <summary>
/// One entry of profiles.json. An empty ProcessName marks the global profile.
/// </summary>
public class GameProfile
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, which a deserialized value replaces.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "New Profile";
    public string ProcessName { get; set; } = "";
    /// <summary>
    /// Defaults to false, so a newly created profile stays off until it is enabled.
    /// </summary>
    public bool IsGameProfileEnabled { get; set; }
    public GamePerformanceSettings Performance { get; set; } = new GamePerformanceSettings();
    public GameDisplaySettings Display { get; set; } = new GameDisplaySettings();
}

public class GamePerformanceSettings
{
    /// <summary>
    /// In watts.
    /// </summary>
    public int Tdp { get; set; } = 15;
    public int TdpLimit { get; set; } = 15;
    /// <summary>
    /// This is a free string rather than an enum, so its value must match the mode names the
    /// service compares against.
    /// </summary>
    public string TdpMode { get; set; } = "Fixed";
    public bool EpdEnabled { get; set; } = true;
    public int EpdValue { get; set; } = 50;
    public string FanMode { get; set; } = "Auto";
    public int FanSpeedPercent { get; set; } = 50;
    public string CpuBoostMode { get; set; } = "Auto";
}

public class GameDisplaySettings
{
    public bool IsFpsLimitEnabled { get; set; } = false;
    public int FpsLimit { get; set; } = 60;
    public string ScalingMode { get; set; } = "Native";
    public bool IsMagpieScalingEnabled { get; set; } = false;
    public bool IsMagpie3DModeEnabled { get; set; } = false;
    public string MagpieScaleMode { get; set; } = "Lanczos";
    public string MagpieQuality { get; set; } = "Balanced";
}
