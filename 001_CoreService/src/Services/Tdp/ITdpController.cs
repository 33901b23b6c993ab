namespace CoreService.Services.Tdp;

/// <summary>
/// One TDP mode. UpdateSettings takes milliwatts: the user's target, then the allowed range.
/// </summary>
public interface ITdpController
{
    string Name { get; }
    event EventHandler<TdpStatusEventArgs>? StatusUpdated;
    void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto");
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
}

public class TdpStatusEventArgs : EventArgs
{
    public string Message { get; set; } = "";
    public string ModeState { get; set; } = "";
    public string ActiveProfile { get; set; } = "";
    /// <summary>
    /// The limit in use, in milliwatts.
    /// </summary>
    public int CurrentTdp { get; set; }
    public bool IsLimitReached { get; set; }
    public List<float> StepPercentages { get; set; } = new();
    public List<int> StepWatts { get; set; } = new();
}

/// <summary>
/// How a profile turns one TDP value into the three limits (and the APU limit), with its
/// temperature limit and GPU clock cap (0 = none).
/// </summary>
public class ProfileBehavior
{
    public double StapmRatio { get; set; }
    public double SlowRatio { get; set; }
    public double FastRatio { get; set; }
    public double ApuRatio { get; set; }
    public int TempLimit { get; set; }
    public int GpuFreq { get; set; }
}
