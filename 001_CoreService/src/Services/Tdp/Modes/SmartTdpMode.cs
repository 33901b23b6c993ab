/*
 * Applies a preset profile picked from where the requested value sits between the minimum and
 * maximum; there is no loop, and all work happens in UpdateSettings. Each update clamps the value,
 * gets the profile and its behavior, and derives the three power limits, the boost flag and a GPU
 * frequency cap. Each of these is sent to the hardware only when it differs from the cached
 * last-sent value. StopAsync clears that cache, so the first update after a stop sends everything
 * again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Hardware;

namespace CoreService.Services.Tdp.Modes
{
    public class SmartTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;
        private readonly MachineInfoService _machineInfoService;
        public string Name => "Smart";
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;

        /// <summary>
        /// -1 and null mean nothing has been sent yet, so the first update sends every value.
        /// </summary>
        private int _lastStapm = -1;
        private int _lastSlow = -1;
        private int _lastFast = -1;
        private int _lastGpuFreq = -1;
        private bool? _lastBoost = null;

        public SmartTdpMode(IHardwareController hardware, TdpProfileManager profileManager, MachineInfoService machineInfoService)
        {
            _hardware = hardware;
            _profileManager = profileManager;
            _machineInfoService = machineInfoService;
        }

        public Task StartAsync(CancellationToken ct)
        {
            return Task.CompletedTask; 
        }

        public Task StopAsync()
        {
             // RESET CACHE: Forzar reaplicación en la próxima actualización
             _lastStapm = -1;
             _lastSlow = -1;
             _lastFast = -1;
             _lastGpuFreq = -1;
             _lastBoost = null;
             return Task.CompletedTask;
        }

        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
             // If the minimum exceeds the maximum, the minimum wins, because Math.Max is applied
             // last.
             int sliderVal = Math.Max(minTdp, Math.Min(maxTdp, tdp));
             var profile = _profileManager.GetProfileForTdp(sliderVal, minTdp, maxTdp);

             // Dynamic Configuration via Manager
             var behavior = _profileManager.GetProfileBehavior(profile.Name);

             // Example: a value of 15000 with ratios 1.0, 1.1 and 1.25 gives 15000, 16500 and
             // 18750; the checks below keep STAPM ≤ slow ≤ fast.
             var tdpStapm = (int)(sliderVal * behavior.StapmRatio);
             var tdpSlow = (int)(sliderVal * behavior.SlowRatio);
             var tdpFast = (int)(sliderVal * behavior.FastRatio);

             // SAFETY: Signal Ordering
             if (tdpSlow < tdpStapm) {
                 tdpSlow = tdpStapm;
             }
             if (tdpFast < tdpSlow) {
                 tdpFast = tdpSlow;
             }
             
             // OPTIMIZACIÓN: Aplicar Power Limits SOLO si cambian
             if (tdpStapm != _lastStapm || tdpFast != _lastFast || tdpSlow != _lastSlow)
             {
                 _lastStapm = tdpStapm;
                 _lastFast = tdpFast;
                 _lastSlow = tdpSlow;
                 // All three limits are sent together when any one changes, and the APU limit is
                 // always 0 in this mode.
                 _hardware.SetPowerLimitsAsync(tdpStapm, tdpFast, tdpSlow, 0);
             }

             // BOOST LOGIC: Profile Specific
             bool enableBoost = true; // Default
             
             if (cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase))
             {
                enableBoost = true;
             }
             else if (cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase))
             {
                enableBoost = false;
             }
             else
             {
                 // Auto: Disable only in Eco
                 if (profile.Name.Contains("Eco")) enableBoost = false;
             }
             
             // OPTIMIZACIÓN: Only send boost if changed
             if (_lastBoost == null || _lastBoost != enableBoost)
             {
                 _lastBoost = enableBoost;
                 _hardware.SetCpuBoostAsync(enableBoost);
             }

             // GPU MAX FREQ LOCK: a profile without a cap lifts the previous one to the machine's
             // maximum.
             int gpuFreq = behavior.GpuFreq;
             // A positive cap is sent when it changes. A cap of 0 sends the machine's maximum once
             // and caches 0, so repeated uncapped updates send nothing. A negative value matches
             // neither branch and sends nothing.
             if (gpuFreq > 0 && gpuFreq != _lastGpuFreq)
             {
                 _lastGpuFreq = gpuFreq;
                 _hardware.SetGpuFrequencyAsync(gpuFreq);
             }
             else if (gpuFreq == 0 && _lastGpuFreq != 0)
             {
                 _lastGpuFreq = 0;
                 _hardware.SetGpuFrequencyAsync(_machineInfoService.GetMaxGpuFreq());
             }
             
             // Raised on every update, even when nothing was sent to the hardware; CurrentTdp is
             // left at its default.
             StatusUpdated?.Invoke(this, new TdpStatusEventArgs { 
                 Message = "Smart: " + profile.Name,
                 ModeState = profile.Name,
                 ActiveProfile = profile.Name
             });
        }
    }
}
