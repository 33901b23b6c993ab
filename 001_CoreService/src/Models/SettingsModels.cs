namespace CoreService.Models;

/// <summary>
/// Performance settings as the apps send them; TdpLimit is in watts.
/// </summary>
public class PerformanceMetrics
{
    public int TdpLimit { get; set; }
    public string TdpMode { get; set; } = "Fixed";
    public string CpuBoostMode { get; set; } = "Auto";
}

public class DisplaySettings
{
    public bool IsFpsLimitEnabled { get; set; }
    public int FpsLimit { get; set; } = 60;
    public int Brightness { get; set; } = 50;
    public string ScalingMode { get; set; } = "Native";
    public bool IsMagpieScalingEnabled { get; set; }
    public bool IsMagpie3DModeEnabled { get; set; }
    public string MagpieScaleMode { get; set; } = "Lanczos";
    public string MagpieQuality { get; set; } = "Balanced";
}

public class AudioSettings
{
    public int Volume { get; set; } = 50;
    public bool IsMuted { get; set; }
    public int MicrophoneVolume { get; set; } = 80;
    public bool IsMicrophoneMuted { get; set; }
    public string OutputDevice { get; set; } = "Unknown";
    public string InputDevice { get; set; } = "Unknown";
}

/// <summary>
/// The fan curve api/hardware/fan hands to the hardware, which ignores it (it only logs the mode).
/// </summary>
public class FanCurve
{
}
