/*
 * Plain settings record for one named profile: MinPct and MaxPct, four ratio values, TempLimit and
 * GpuFreq, with no validation or logic.
 */
namespace OverlayApp.Models
{
    public class TdpProfileConfig
    {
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
}
