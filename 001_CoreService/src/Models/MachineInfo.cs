/*
 * Holds what is known about the machine: hardware names and sizes, its TDP range, sensor axis
 * mapping and screen and touch geometry, each with a fallback default.
 */
namespace CoreService.Models;

/// <summary>
/// What the service knows of the machine. TDP values are milliwatts.
/// </summary>
public class MachineInfo
{
    public string CpuModel { get; set; } = "Unknown";
    public string GpuModel { get; set; } = "Unknown";
    public double MemoryGB { get; set; }
    public double GpuMemoryGB { get; set; }
    public string Manufacturer { get; set; } = "Unknown";
    public string Model { get; set; } = "Unknown";
    public string DeviceType { get; set; } = "PC";
    public string ImagePath { get; set; } = "";
    public string SupportUrl { get; set; } = "";
    public int MaxCpuFreq { get; set; }
    public int MaxGpuFreq { get; set; }
    /// <summary>
    /// In milliwatts, the defaults are a 5 W minimum, a 30 W maximum and a 35 W burst.
    /// </summary>
    public int MinTdp { get; set; } = 5000;
    public int MaxTdp { get; set; } = 30000;
    public int BurstTdp { get; set; } = 35000;
    /// <summary>
    /// The user range starts equal to the hardware range, 5000 to 30000.
    /// </summary>
    public int UserMinTdp { get; set; } = 5000;
    public int UserMaxTdp { get; set; } = 30000;
    public bool IsCustom { get; set; }
    public bool RealTested { get; set; }
    /// <summary>
    /// Null when no device mapping is known.
    /// </summary>
    public GyroAxisMapping? GyroMapping { get; set; }
    public int ScreenRotation { get; set; }
    public bool ScreenTranspose { get; set; }
    /// <summary>
    /// Null means the size is not set.
    /// </summary>
    public int? TouchWidth { get; set; }
    public int? TouchHeight { get; set; }
}

/// <summary>
/// Inheriting SharedSettings keeps JSON fields this class does not declare when it is saved. The
/// default axes are pitch Z, yaw X and roll Y.
/// </summary>
public class GyroAxisMapping : SharedSettings
{
    public string PitchAxis { get; set; } = "Z";
    public string YawAxis { get; set; } = "X";
    public string RollAxis { get; set; } = "Y";
    public bool PitchInverted { get; set; } = false;
    public bool YawInverted { get; set; } = false;
    public bool RollInverted { get; set; } = false;
}
