/*
 * Holds one named profile's settings as plain mutable properties, with no checks on ranges or on
 * how the values relate.
 */
namespace CoreService.Models;

public class TdpProfileConfig
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string Name { get; set; } = "";
    public double MinPct { get; set; }
    public double MaxPct { get; set; }
    public double StapmRatio { get; set; }
    public double SlowRatio { get; set; }
    public double FastRatio { get; set; }
    public int TempLimit { get; set; }
    public int GpuFreq { get; set; }
    public double ApuRatio { get; set; }
}
