namespace CoreService.Hardware;

/// <summary>
/// The hardware the TDP modes and the hardware API drive. Power limits are milliwatts, except
/// SetTdpAsync, which takes watts.
/// </summary>
public interface IHardwareController
{
    Task<HardwareTelemetry> GetTelemetryAsync();
    Task SetTdpAsync(int watts);
    Task SetPowerLimitsAsync(int stapm, int fast, int slow, int apuLimit = 0);
    Task SetCpuBoostAsync(bool enabled);
    Task SetGpuFrequencyAsync(int freq);
    Task SetFanControlAsync(FanControlMode mode, CoreService.Models.FanCurve? curve = null);
    Task<int> ReadTdpLimitAsync();
}

/// <summary>
/// One sensor sweep. Temperatures in °C, loads and fan percent 0 to 100, clocks in MHz, power in W,
/// fan speed in RPM, battery energy in Wh. A sensor that could not be read stays 0.
/// </summary>
public class HardwareTelemetry
{
    public float CpuTemp { get; set; }
    public float CpuUsage { get; set; }
    public float CpuClock { get; set; }
    public float CpuPower { get; set; }
    public float GpuTemp { get; set; }
    public float GpuUsage { get; set; }
    public float GpuClock { get; set; }
    public float FanSpeed { get; set; }
    public float FanSpeedPercent { get; set; }
    public float BatteryPower { get; set; }
    public float BatteryEnergy { get; set; }
    public float BatteryVoltage { get; set; }
    public int BatteryPercent { get; set; }

    // Filled in by TelemetryWorker before each broadcast: the TDP limit in use (mW) and mode from
    // TdpControlService with the MultiTDP step lists, and Windows' power status (runtime in minutes,
    // 0 while unknown).
    public int TdpLimit { get; set; }
    public string TdpMode { get; set; } = "";
    public List<float>? StepPercentages { get; set; }
    public List<int>? StepWatts { get; set; }
    public bool IsCharging { get; set; }
    public float EstimatedRuntime { get; set; }
}

public enum FanControlMode
{
    Auto,
    Manual,
    Curve
}
