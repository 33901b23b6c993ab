/*
 * Runs a background loop that polls hardware telemetry and moves a milliwatt power target by the
 * busier of CPU and GPU load. It writes STAPM, slow and fast limits and CPU boost derived from
 * that target. StartAsync launches ControlLoop on a pool thread with a linked token, and StopAsync
 * cancels it and waits for it to end. UpdateSettings sets the cap and floor the loop reads.
 * ApplyTdp stamps each write so the loop can rewrite unchanged limits after a configured interval.
 * CheckGpuBottleneck raises the GPU clock once GPU load has stayed high for a configured time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CoreService.Hardware;
using CoreService.Models;

using CoreService.Helpers;

namespace CoreService.Services.Tdp.Modes
{
    public class AdaptiveTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;
        private readonly ILogger<AdaptiveTdpMode> _logger;
        private readonly ConfigService _configService;

        private readonly MachineInfoService _machineInfoService;
        /// <summary>
        /// Linked to the caller's token, so either StopAsync or the outer token ends the loop;
        /// StopAsync nulls it after disposal, so a second stop does nothing.
        /// </summary>
        private CancellationTokenSource? _loopCts;
        private Task? _loopTask;
        
        // Settings
        private int _maxTdpUser;
        private int _minTdpUser;
        private string _cpuBoostMode = "Auto";
        /// <summary>
        /// Current target in milliwatts, shared by UpdateSettings and the loop; ControlLoop
        /// overwrites it when it starts, so a value set before StartAsync does not carry over.
        /// </summary>
        private int _tdpActual;

        // State
        private DateTime _gpuHighLoadStartTime = DateTime.MinValue;
        private bool _isGpuUnlocked;
        /// <summary>
        /// MinValue makes the first unchanged pass exceed any persistence interval, so the starting
        /// target is written on the first pass even when nothing moves.
        /// </summary>
        private DateTime _lastApplyTime = DateTime.MinValue;
        
        // Config
        public string CurrentBenefitProfile { get; set; } = "Balanced";
        
        public string Name => "Adaptive";
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;


        public AdaptiveTdpMode(IHardwareController hardware, TdpProfileManager profileManager, ILogger<AdaptiveTdpMode> logger, ConfigService configService, MachineInfoService machineInfoService)
        {
            _hardware = hardware;
            _profileManager = profileManager;
            _logger = logger;
            _configService = configService;
            _machineInfoService = machineInfoService;
        }

        public Task StartAsync(CancellationToken ct)
        {
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _loopTask = Task.Run(() => ControlLoop(_loopCts.Token));
            return Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (_loopCts != null)
            {
                _loopCts.Cancel();
                if (_loopTask != null) 
                {
                    // StopAsync returns only after the loop has finished its current pass; the
                    // loop task can end canceled if cancellation hits its error-path delay, hence
                    // the swallowed exception.
                    try { await _loopTask; } catch (OperationCanceledException) { }
                }
                _loopCts.Dispose();
                _loopCts = null;
            }
        }

        /// <summary>
        /// Only lowers the running target: if it sits above the new cap it is cut and written at
        /// once, e.g. 20000 with a new cap of 15000 applies 15000, while raising is left to the
        /// loop.
        /// </summary>
        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
            // In Adaptive, 'tdp' is the TARGET MAX.
            // 'minTdp' is the floor (used for safety margin).
            // 'maxTdp' is the Hardware MAX.
            
            _maxTdpUser = tdp;
            _minTdpUser = minTdp;
            _cpuBoostMode = cpuBoostMode;

            if (_tdpActual > _maxTdpUser)
            {
                _tdpActual = _maxTdpUser;
                ApplyTdp(_tdpActual);
            }
        }

        private async Task ControlLoop(CancellationToken ct)
        {
            _logger.LogInformation("Adaptive TDP Loop Started");
            
            // Starts at the user cap, or at 15000 mW when no positive cap is set, so the loop
            // begins at full power and steps down under light load.
            _tdpActual = _maxTdpUser > 0 ? _maxTdpUser : 15000;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var telemetry = await _hardware.GetTelemetryAsync();
                    var cpuLoad = telemetry.CpuUsage;
                    var gpuLoad = telemetry.GpuUsage;
                    var pkgPower = telemetry.CpuPower; 
                    
                    // The busier processor drives every decision, so a GPU-bound load holds power
                    // up even with an idle CPU.
                    var maxLoad = Math.Max(cpuLoad, gpuLoad);
                    
                    // Check for GPU bottleneck (CPU busy, GPU starving)
                    await CheckGpuBottleneck(gpuLoad);

                    // State management
                    bool changed = false;
                    string state = "Stable";
                    // Settings are reread every pass. The floor converts package power from watts
                    // to milliwatts and adds the margin: 8.5 W with a 2000 margin gives 10500,
                    // keeping the limit above current draw.
                    var settings = _configService.Config.AdaptiveSettings;

                    // Dynamic Safety Floor
                    int safeFloorMw = (int)(pkgPower * 1000 + settings.SafetyMargin);

                    // Increase Logic (Scotty Beams Up!)
                    if (maxLoad > settings.HighThreshold)
                    {
                        // Example: target 12000 with StepUp 3000 and cap 14000 gives 15000,
                        // clamped to 14000; once at the cap only the state is reported.
                        if (_tdpActual < _maxTdpUser)
                        {
                            _tdpActual += settings.StepUp; // Jump fast
                            _tdpActual = Math.Min(_tdpActual, _maxTdpUser);
                            changed = true;
                            state = "Increasing";
                        }
                        else
                        {
                            state = "Max Limit Reached";
                        }
                    }
                    // Decrease Logic (Save Battery)
                    else if (maxLoad < settings.LowThreshold)
                    {
                        // With a 10500 floor and StepDown 1000: from 15000 the candidate 14000
                        // stands; from 11000 the candidate 10000 rises to 10500; from 10000 the
                        // target holds. The user minimum then overrides all three.
                        int potentialDown = _tdpActual - settings.StepDown;
                        // Don't go below safety floor or user minimum
                        if (potentialDown < safeFloorMw) 
                        {
                            potentialDown = safeFloorMw;
                            // Only if we are currently above it
                            if (_tdpActual <= safeFloorMw)
                            {
                                potentialDown = _tdpActual; // Hold
                            }
                        }

                        potentialDown = Math.Max(potentialDown, _minTdpUser);
                        
                        if (potentialDown != _tdpActual)
                        {
                            _tdpActual = potentialDown;
                            changed = true;
                            state = "Decreasing";
                        }
                        else
                        {
                             state = "Min/Margin Limit Reached";
                        }
                    }

                    // Safety Margin Enforcer (Even if Stable)
                    if (_tdpActual < safeFloorMw && _tdpActual < _maxTdpUser)
                    {
                         // Runs on every pass, whatever the load: when package draw climbs past
                         // the target, the target jumps to the floor, capped by the user maximum,
                         // instead of waiting for a load step.
                         _tdpActual = Math.Min(safeFloorMw, _maxTdpUser);
                         changed = true;
                         state = "Safety Margin Correction";
                    }

                    // REFRESH MECHANISM (SMU Lock Counter)
                    // If TDP hasn't changed, but X ms passed since last apply, RE-APPLY.
                    if (!changed)
                    {
                        // The same limits are written again once PersistenceIntervalMs has passed;
                        // ApplyTdp restamps _lastApplyTime, restarting the interval.
                        if ((DateTime.Now - _lastApplyTime).TotalMilliseconds > settings.PersistenceIntervalMs)
                        {
                            ApplyTdp(_tdpActual);
                            // Just apply silently.
                        }
                    }

                    if (changed)
                    {
                        ApplyTdp(_tdpActual);
                        // Fires only on changes, not on the periodic rewrite; IsLimitReached is
                        // true at or beyond either user bound.
                        StatusUpdated?.Invoke(this, new TdpStatusEventArgs 
                        { 
                            CurrentTdp = _tdpActual, 
                            Message = $"Adjusting TDP: {_tdpActual/1000}W (Load: {maxLoad:F1}% PKG: {pkgPower:F1}W)",
                            ModeState = state,
                            IsLimitReached = _tdpActual >= _maxTdpUser || _tdpActual <= _minTdpUser
                        });
                    }

                    await Task.Delay(settings.PollingIntervalMs, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in Adaptive TDP loop");
                    // Any other error is logged and retried after one second, so a failing
                    // telemetry read does not end the mode.
                    await Task.Delay(1000, ct);
                }
            }
        }

        /// <summary>
        /// Splits one target into three limits by the profile's ratios, truncating each: ratios
        /// 1.0, 1.2 and 1.5 turn 15000 into 15000, 18000 and 22500. The hardware call takes them in
        /// STAPM, fast, slow order.
        /// </summary>
        private void ApplyTdp(int tdp)
        {
            var behavior = _profileManager.GetProfileBehavior(CurrentBenefitProfile);

            int stapm = (int)(tdp * behavior.StapmRatio);
            int slow = (int)(tdp * behavior.SlowRatio);
            int fast = (int)(tdp * behavior.FastRatio);
            
            // Safety: Ensure Slow >= STAPM and Fast >= Slow (Critical for calculation consistency)
            if (slow < stapm) 
            {
                // Limits are only ever raised to keep STAPM, slow and fast in ascending order, so
                // STAPM always stays as computed.
                TdpDebugLogger.Log($"[Adaptive] Correcting: Slow ({slow}) < STAPM ({stapm}), setting Slow = STAPM");
                slow = stapm;
            }
            if (fast < slow) 
            {
                TdpDebugLogger.Log($"[Adaptive] Correcting: Fast ({fast}) < Slow ({slow}), setting Fast = Slow");
                fast = slow;
            }

            _hardware.SetPowerLimitsAsync(stapm, fast, slow, 0);
            
            // CPU Boost Auto Logic
            bool boost = false;
            // On and Off match case-insensitively; any other text counts as Auto and is decided by
            // the profile manager from the target and both user bounds.
            if (_cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase)) boost = true;
            else if (_cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase)) boost = false;
            else // Auto
            {
                 boost = _profileManager.ShouldEnableBoost(tdp, _minTdpUser, _maxTdpUser);
            }
            
            _hardware.SetCpuBoostAsync(boost);

            _lastApplyTime = DateTime.Now;
        }

        /// <summary>
        /// Called once per poll, so its timing resolution is the polling interval. With a 3000 ms
        /// requirement, the first high reading starts the clock and the first poll at least 3000 ms
        /// later sets the GPU clock once.
        /// </summary>
        private async Task CheckGpuBottleneck(float gpuLoad)
        {
            var settings = _configService.Config.AdaptiveSettings;

             // GPU Bottleneck Detection: Unchained Mode
            if (gpuLoad > settings.GpuBottleneckThreshold) 
            {
                 if (_gpuHighLoadStartTime == DateTime.MinValue) 
                 {
                    _gpuHighLoadStartTime = DateTime.Now;
                    _logger.LogDebug($"[GPU-BOTTLENECK] High GPU load detected: {gpuLoad:F1}%");
                 }
                 
                 var highLoadDuration = (DateTime.Now - _gpuHighLoadStartTime).TotalMilliseconds;
                 
                 if (highLoadDuration >= settings.GpuBottleneckTimeMs && !_isGpuUnlocked) 
                 {
                    // A configured MaxGpuFreq of 0 means the value comes from the machine info
                    // service instead.
                    int targetGpuFreq = settings.MaxGpuFreq;

                    // Auto-Discovery Logic
                    if (targetGpuFreq == 0)
                    {
                        targetGpuFreq = _machineInfoService.GetMaxGpuFreq();
                        _logger.LogDebug($"[Adaptive] Using Auto MaxGpuFreq: {targetGpuFreq}");
                    }
                    
                    _logger.LogInformation($"[GPU-BOTTLENECK] Sustained high load ({highLoadDuration/1000.0:F1}s), unlocking GPU to {targetGpuFreq}MHz");
                    await _hardware.SetGpuFrequencyAsync(targetGpuFreq); 
                    
                    _isGpuUnlocked = true;
                 }
            }
            else 
            {
                // GPU load dropped below threshold, reset counter
                if (_gpuHighLoadStartTime != DateTime.MinValue)
                {
                    _logger.LogDebug($"[GPU-BOTTLENECK] GPU load dropped to {gpuLoad:F1}%, resetting");
                }
                // Clearing both the timer and the flag lets a later sustained episode raise the
                // GPU clock again.
                _gpuHighLoadStartTime = DateTime.MinValue;
                _isGpuUnlocked = false;
            }
        }
    }
}
