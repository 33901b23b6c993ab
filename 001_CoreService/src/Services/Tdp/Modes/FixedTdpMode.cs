/*
 * Applies one fixed power target with no background loop. UpdateSettings clamps the requested
 * milliwatts into the user range, splits the result into STAPM, slow and fast limits by the
 * benefit profile's ratios, sets CPU boost and reports status. It stores its arguments so that
 * changing CurrentBenefitProfile can replay them with the new ratios.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Hardware;

namespace CoreService.Services.Tdp.Modes
{
    public class FixedTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;

        public string Name => "Fixed";
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;
        
        private string _benefitProfile = "Balanced";
        public string CurrentBenefitProfile 
        { 
            get => _benefitProfile;
            set 
            {
                // A profile change re-applies the last settings, boost mode included, with the new
                // ratios.
                if (_benefitProfile != value)
                {
                    // _lastTdp stays 0 until the first UpdateSettings, so a profile chosen before
                    // that is only stored and used on that first call.
                    _benefitProfile = value;
                    // Re-apply current settings with new profile
                    if (_lastTdp > 0)
                    {
                        UpdateSettings(_lastTdp, _lastMin, _lastMax, _lastBoostMode);
                    }
                }
            }
        }


        private int _lastTdp;
        private int _lastMin;
        private int _lastMax;
        private string _lastBoostMode = "Auto";

        public FixedTdpMode(IHardwareController hardware, TdpProfileManager profileManager)
        {
            _hardware = hardware;
            _profileManager = profileManager;
        }

        /// <summary>
        /// Start and stop have nothing to do: limits are written only when settings arrive.
        /// </summary>
        public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync() => Task.CompletedTask;

        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
             _lastTdp = tdp;
             _lastMin = minTdp;
             _lastMax = maxTdp;
             _lastBoostMode = cpuBoostMode;

             // Example: 40000 with bounds 5000 and 30000 gives 30000, and 3000 gives 5000; if the
             // minimum exceeds the maximum, the minimum wins because Math.Max is outermost.
             int targetMw = Math.Max(minTdp, Math.Min(maxTdp, tdp));
             var behavior = _profileManager.GetProfileBehavior(CurrentBenefitProfile);

             int stapm = (int)(targetMw * behavior.StapmRatio);
             int slow = (int)(targetMw * behavior.SlowRatio);
             int fast = (int)(targetMw * behavior.FastRatio);

             // Slow and fast are only raised, never lowered, which keeps STAPM, slow and fast
             // ascending whatever the ratios.
             if (slow < stapm) 
             {
                 Helpers.TdpDebugLogger.Log($"[Fixed] Correcting: Slow ({slow}) < STAPM ({stapm}), setting Slow = STAPM");
                 slow = stapm;
             }
             if (fast < slow) 
             {
                 Helpers.TdpDebugLogger.Log($"[Fixed] Correcting: Fast ({fast}) < Slow ({slow}), setting Fast = Slow");
                 fast = slow;
             }
             
             _hardware.SetPowerLimitsAsync(stapm, fast, slow, 0);
             
             bool boost = false;
             // Text other than On or Off, compared case-insensitively, counts as Auto and asks the
             // profile manager using the clamped target.
             if (cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase)) boost = true;
             else if (cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase)) boost = false;
             else boost = _profileManager.ShouldEnableBoost(targetMw, minTdp, maxTdp);

             _hardware.SetCpuBoostAsync(boost);
             
             StatusUpdated?.Invoke(this, new TdpStatusEventArgs 
             { 
                 Message = $"Fixed TDP: {targetMw/1000}W",
                 ModeState = "Static"
             });
        }
    }
}
