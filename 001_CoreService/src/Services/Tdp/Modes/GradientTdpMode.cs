/*
 * Blends two configured profiles by where the target sits in the user range: the nearer the target
 * is to the maximum, the closer the STAPM, slow and fast ratios come to the end profile.
 * UpdateSettings does all the work at once, with no loop, and reports the blend as a percentage.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Hardware;
using CoreService.Models;

namespace CoreService.Services.Tdp.Modes
{
    public class GradientTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;
        private readonly ConfigService _configService;

        public string Name => "Gradient";
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;

        public GradientTdpMode(IHardwareController hardware, TdpProfileManager profileManager, ConfigService configService)
        {
            _hardware = hardware;
            _profileManager = profileManager;
            _configService = configService;
        }

        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;

        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
            // Calculate Linear Interpolation factor (0.0 to 1.0) exactly based on current TDP
            float range = maxTdp - minTdp;
            // A zero or negative range becomes 1 to avoid dividing by zero; the clamp below then
            // pins the factor to 0 or 1.
            if (range <= 0) range = 1;
            float factor = (float)(tdp - minTdp) / range;
            
            // Clamp between 0.0 and 1.0
            factor = Math.Max(0f, Math.Min(1f, factor));

            // Use Config Settings
            var startCfg = GetBehaviorFromConfig(_configService.Config.GradientSettings.StartProfile);
            var endCfg = GetBehaviorFromConfig(_configService.Config.GradientSettings.EndProfile);

            // LERP the Ratios
            double stapmRatio = Lerp(startCfg.StapmRatio, endCfg.StapmRatio, factor);
            double slowRatio = Lerp(startCfg.SlowRatio, endCfg.SlowRatio, factor);
            double fastRatio = Lerp(startCfg.FastRatio, endCfg.FastRatio, factor);
            
            // Apply to the ACTUAL target watts
            int stapm = (int)(tdp * stapmRatio);
            // The blended ratios scale the unclamped target, so a target outside the range keeps
            // its size while its ratios stop at the nearer profile.
            int slow = (int)(tdp * slowRatio);
            int fast = (int)(tdp * fastRatio);

            // Safety
            if (slow < stapm) slow = stapm;
            if (fast < slow) fast = slow;

            _hardware.SetPowerLimitsAsync(stapm, fast, slow, 0);

            // CPU Boost Auto Logic
            bool boost = false;
            if (cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase)) boost = true;
            else if (cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase)) boost = false;
            else boost = _profileManager.ShouldEnableBoost(tdp, minTdp, maxTdp); // Use actual/target

            _hardware.SetCpuBoostAsync(boost);

            // ModeState shows the factor truncated to a whole percent, so 0.505 appears as 50%.
            StatusUpdated?.Invoke(this, new TdpStatusEventArgs 
            { 
                Message = $"Gradient: {tdp/1000}W",
                ModeState = $"{(int)(factor * 100)}%" 
            });
        }

        /// <summary>
        /// Copies the profile fields into a ProfileBehavior; UpdateSettings reads only the three
        /// ratios from it.
        /// </summary>
        private ProfileBehavior GetBehaviorFromConfig(TdpProfileConfig config)
        {
            return new ProfileBehavior
            {
                StapmRatio = config.StapmRatio,
                SlowRatio = config.SlowRatio,
                FastRatio = config.FastRatio,
                TempLimit = config.TempLimit,
                GpuFreq = config.GpuFreq,
                ApuRatio = config.ApuRatio
            };
        }

        private double Lerp(double start, double end, float amount)
        {
            return start + (end - start) * amount;
        }
    }
}
