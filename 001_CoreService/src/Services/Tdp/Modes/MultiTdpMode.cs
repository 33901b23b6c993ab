/*
 * Steps power through a sorted list of milliwatt levels taken from config, moving one level only
 * after load has stayed past a threshold for a configured time. StartAsync builds the levels,
 * starts at the highest and runs ControlLoop on a pool thread. Each pass reloads config, rebuilds
 * levels, updates the hold timers and calls ApplyTdp when the capped level changes. ApplyTdp picks
 * a profile, derives limits, boost and GPU clock, and caches what it sent so repeated values are
 * not rewritten; StopAsync clears that cache.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CoreService.Hardware;

using CoreService.Models;

using CoreService.Helpers;

namespace CoreService.Services.Tdp.Modes
{
    public class MultiTdpMode : ITdpController
    {
        private readonly IHardwareController _hardware;
        private readonly TdpProfileManager _profileManager;
        private readonly ConfigService _configService;
        private readonly ILogger<MultiTdpMode> _logger;
        private readonly MachineInfoService _machineInfoService;
        
        private CancellationTokenSource? _loopCts;
        private Task? _loopTask;
        
        /// <summary>
        /// Neither constant is read.
        /// </summary>
        private const int MIN_STEP_DISTANCE = 5000; // Safety Metric
        const int ABSOLUTE_MIN_TDP = 5000;
        
        // State
        private int _currentStepIndex = 0;
        /// <summary>
        /// Holds the tdp argument of UpdateSettings and caps every chosen level; all three bounds
        /// are in milliwatts.
        /// </summary>
        private int _userMaxTdp = 15000;
        private int _userMinTdp = 5000;
        private int _machineAbsoluteMaxTdp = 30000;
        private string _cpuBoostMode = "Auto";
        private int _tdpActual;
        /// <summary>
        /// Milliwatt levels, ascending and without duplicates; _currentStepIndex points into this
        /// list and CalculateSteps reselects it whenever the list is replaced.
        /// </summary>
        private System.Collections.Generic.List<int> _calculatedSteps = new();
        private DateTime _lastStateChange = DateTime.MinValue;
        
        // Timer State
        private DateTime _highLoadStartTime = DateTime.MinValue;
        private DateTime _lowLoadStartTime = DateTime.MinValue;

        public string Name => "MultiTDP";
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;
        /// <summary>
        /// -1 and null mean nothing has been sent yet, so the first ApplyTdp after a start writes
        /// every value.
        /// </summary>
        private int _lastAppliedStapm = -1;
        private int _lastAppliedSlow = -1;
        private int _lastAppliedFast = -1;
        private bool? _lastAppliedBoost;
        private int _lastAppliedGpuFreq = -1;
        private int _lastAppliedApuLimit = -1;


        public MultiTdpMode(IHardwareController hardware, TdpProfileManager profileManager, ConfigService configService, ILogger<MultiTdpMode> logger, MachineInfoService machineInfoService)
        {
            _hardware = hardware;
            _profileManager = profileManager;
            _configService = configService;
            _logger = logger;
            _machineInfoService = machineInfoService;
        }

        public Task StartAsync(CancellationToken ct)
        {
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Levels must exist before the loop reads them; after CalculateSteps the list holds at
            // least one entry, so the last index is valid.
            CalculateSteps();
            _currentStepIndex = _calculatedSteps.Count - 1; // Start at MAX
            _tdpActual = _calculatedSteps[_currentStepIndex];
            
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
                    // The loop task can end canceled if cancellation hits its error-path delay,
                    // hence the swallowed exception.
                    try { await _loopTask; } catch (OperationCanceledException) { }
                }
                _loopCts.Dispose();
                _loopCts = null;
            }

            // Clear Cache
            _lastAppliedStapm = -1;
            _lastAppliedSlow = -1;
            _lastAppliedFast = -1;
            _lastAppliedBoost = null;
            _lastAppliedGpuFreq = -1;
            _lastAppliedApuLimit = -1;
        }

        public void UpdateSettings(int tdp, int minTdp, int maxTdp, string cpuBoostMode = "Auto")
        {
            // Only a change in the watt figures recalculates levels; a change in boost mode is
            // applied at once to the running level.
            var changed = _userMaxTdp != tdp || _machineAbsoluteMaxTdp != maxTdp || _userMinTdp != minTdp;
            var boostChanged = _cpuBoostMode != cpuBoostMode;
            
            _userMaxTdp = tdp;
            _machineAbsoluteMaxTdp = maxTdp;
            _userMinTdp = minTdp;
            _cpuBoostMode = cpuBoostMode;
            // Boost is reapplied only while the loop runs; before StartAsync the stored mode takes
            // effect at the first apply.
            if (boostChanged && _loopCts != null) ApplyTdp(_tdpActual);

            if (changed) 
            {
                // The level list is built from config alone, not from these bounds; recalculating
                // picks up config edits, and the index is clamped if the list has shrunk. The
                // status then lists levels as fractions of the new maximum.
                CalculateSteps();
                
                // Keep within bounds
                if (_currentStepIndex >= _calculatedSteps.Count) 
                    _currentStepIndex = _calculatedSteps.Count - 1;

                // Update UI Immediately so user sees new levels instead of "30W"
                StatusUpdated?.Invoke(this, new TdpStatusEventArgs
                {
                    CurrentTdp = _tdpActual > 0 ? _tdpActual : _userMaxTdp,
                    Message = "Updating Configuration...",
                    ModeState = "Configuring",
                    IsLimitReached = false,
                    StepPercentages = _calculatedSteps.Select(s => _userMaxTdp > 0 ? (float)s / _userMaxTdp : 0f).ToList(),
                    StepWatts = _calculatedSteps.ToList()
                });
            }
        }

        /// <summary>
        /// Config gives levels in watts, converted here to milliwatts; without a list the levels
        /// are 5, 15 and 30 W. Duplicates collapse and order is ascending, so [15, 5, 15] becomes
        /// 5000 and 15000.
        /// </summary>
        private void CalculateSteps()
        {
            var settings = _configService.Config.MultiTdpSettings;
            var newSteps = new System.Collections.Generic.List<int>();

            if (settings.TdpSteps != null && settings.TdpSteps.Any())
            {
                newSteps.AddRange(settings.TdpSteps.Select(w => w * 1000));
            }
            else
            {
                // Fallback
                newSteps.Add(5000);   // Low
                newSteps.Add(15000);  // Mid
                newSteps.Add(30000);  // High
            }

            // Sort ascending & Unique
            newSteps = newSteps.Distinct().OrderBy(x => x).ToList();

            // An unchanged list leaves the index untouched, so the reload on every loop pass does
            // not move the level.
            if (!_calculatedSteps.SequenceEqual(newSteps))
            {
                // Calculation Changed! Preserve current "Feeling" of TDP if possible.
                // Get current target (either current step or last known actual)
                int currentTarget = _calculatedSteps.Count > 0 && _currentStepIndex < _calculatedSteps.Count 
                                    ? _calculatedSteps[_currentStepIndex] 
                                    : (_tdpActual > 0 ? _tdpActual : _userMaxTdp);

                // The target was read from the old list. Example: old [5000, 15000, 30000] at
                // index 1 gives 15000; new [8000, 12000, 20000] has distances 7000, 3000 and 5000,
                // so index 1 (12000) is chosen.
                _calculatedSteps = newSteps;

                // Find Best Fit Index for the preserved target
                int newBestIndex = -1;
                int minDiff = int.MaxValue;

                for (int i = 0; i < _calculatedSteps.Count; i++)
                {
                    int diff = Math.Abs(_calculatedSteps[i] - currentTarget);
                    // Strict less-than keeps the first of equal distances, so 15000 against
                    // [10000, 20000] picks the lower level.
                    if (diff < minDiff)
                    {
                        minDiff = diff;
                        newBestIndex = i;
                    }
                }

                _currentStepIndex = newBestIndex >= 0 ? newBestIndex : _calculatedSteps.Count - 1;
            }
        }

        private async Task ControlLoop(CancellationToken ct)
        {
            _logger.LogInformation("MultiTDP Loop Started");

            // Local to the loop and starting at 0, so the first pass applies and reports the
            // starting level.
            int lastAppliedTdp = 0;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // CheckForUpdates runs before the levels are rebuilt, so whatever it changes
                    // in config is read in the same pass.
                    _configService.CheckForUpdates();
                    CalculateSteps(); // Hot Reload Config


                    var telemetry = await _hardware.GetTelemetryAsync();
                    var maxLoad = Math.Max(telemetry.CpuUsage, telemetry.GpuUsage);

                    var config = _configService.Config.MultiTdpSettings;
                    
                    // Logic
                    bool isHighLoad = maxLoad > config.UpThreshold;
                    bool isLowLoad = maxLoad < config.DownThreshold;

                    if (isHighLoad)
                    {
                        // High load clears the low timer, and the high timer must run past
                        // UpTimeMs before one step up. Resetting it after the step makes each
                        // further step wait a full period again; at the top level the timer keeps
                        // running with no effect.
                        _lowLoadStartTime = DateTime.MinValue;
                        if (_highLoadStartTime == DateTime.MinValue) _highLoadStartTime = DateTime.Now;
                        
                        if ((DateTime.Now - _highLoadStartTime).TotalMilliseconds > config.UpTimeMs)
                        {
                             if (_currentStepIndex < _calculatedSteps.Count - 1)
                             {
                                 _currentStepIndex++;
                                 _highLoadStartTime = DateTime.MinValue;
                             }
                        }
                    }
                    else
                    {
                        _highLoadStartTime = DateTime.MinValue;
                    }

                    if (isLowLoad)
                    {
                        if (_lowLoadStartTime == DateTime.MinValue) _lowLoadStartTime = DateTime.Now;
                        
                        // Mirrors the up path with DownThreshold and DownTimeMs; since passes are
                        // about one second apart, hold times act in roughly whole-second units.
                        if ((DateTime.Now - _lowLoadStartTime).TotalMilliseconds > config.DownTimeMs)
                        {
                            if (_currentStepIndex > 0)
                            {
                                _currentStepIndex--;
                                _lowLoadStartTime = DateTime.MinValue;
                            }
                        }
                    }
                    else
                    {
                        _lowLoadStartTime = DateTime.MinValue;
                    }

                    // Apply TDP
                    int selectedTdp = _calculatedSteps[_currentStepIndex];
                    
                    // Clamp to User Max
                    _tdpActual = Math.Min(selectedTdp, _userMaxTdp);

                    // Levels above the user maximum collapse onto it: with levels 5000, 15000 and
                    // 30000 and a 20000 maximum, the top level runs at 20000. Hardware is written
                    // only when this capped value differs from the last pass.
                    if (_tdpActual != lastAppliedTdp)
                    {
                        var profileName = ApplyTdp(_tdpActual);
                        lastAppliedTdp = _tdpActual;

                        // IsLimitReached marks the top level even when the cap lowers it.
                        // StepPercentages divides each level by the user maximum, so 5000 of 15000
                        // gives 0.333 and higher levels exceed 1.
                        StatusUpdated?.Invoke(this, new TdpStatusEventArgs 
                        { 
                            CurrentTdp = _tdpActual, 
                            Message = $"MultiTDP Lvl {_currentStepIndex + 1}/{_calculatedSteps.Count} (Load: {maxLoad:F1}%)",
                            ModeState = isHighLoad ? "Increasing" : (isLowLoad ? "Decreasing" : "Stable"),
                            IsLimitReached = _currentStepIndex == _calculatedSteps.Count - 1,
                            ActiveProfile = profileName,
                            StepPercentages = _calculatedSteps.Select(s => _userMaxTdp > 0 ? (float)s / _userMaxTdp : 0f).ToList(),
                            StepWatts = _calculatedSteps.ToList()
                        });
                    }

                    await Task.Delay(1000, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in MultiTDP loop");
                    await Task.Delay(1000, ct);
                }
            }
        }

        /// <summary>
        /// The profile is chosen from the target's place in the user range, and its ratios give the
        /// truncated limits; an APU limit is derived only when ApuRatio is positive, otherwise 0 is
        /// sent.
        /// </summary>
        private string ApplyTdp(int tdp)
        {
            // Determine Profile based on State
            var profileConfig = _profileManager.GetProfileForTdp(tdp, _userMinTdp, _userMaxTdp);
            var behavior = _profileManager.GetProfileBehavior(profileConfig.Name); // Helper to get ratios
            
            // Calcs
            int stapm = (int)(tdp * behavior.StapmRatio);
            int slow = (int)(tdp * behavior.SlowRatio);
            int fast = (int)(tdp * behavior.FastRatio);
            
            if (slow < stapm) slow = stapm; // Safety
            if (fast < slow) fast = slow;
            
            int apu = behavior.ApuRatio > 0 ? (int)(tdp * behavior.ApuRatio) : 0;

            // Apply if changed
            if (stapm != _lastAppliedStapm || slow != _lastAppliedSlow || fast != _lastAppliedFast || apu != _lastAppliedApuLimit)
            {
                // All four limits are resent together when any one differs from the cache.
                _lastAppliedStapm = stapm;
                _lastAppliedSlow = slow;
                _lastAppliedFast = fast;
                _lastAppliedApuLimit = apu;
                _hardware.SetPowerLimitsAsync(stapm, fast, slow, apu);
            }
            
            // In Auto, any profile name containing Eco, matched case-sensitively and including
            // Super Eco, turns boost off; other names turn it on.
            bool boost = true;
            if (_cpuBoostMode.Equals("On", StringComparison.OrdinalIgnoreCase)) boost = true;
            else if (_cpuBoostMode.Equals("Off", StringComparison.OrdinalIgnoreCase)) boost = false;
            else if (profileConfig.Name.Contains("Eco")) boost = false; // Auto logic
            else boost = true;
            
            // Only Apply Boost if changed
            if (_lastAppliedBoost != boost)
            {
                _lastAppliedBoost = boost;
                _hardware.SetCpuBoostAsync(boost);
            }

            // GPU Frequency Limiting (Only Set if Non-Zero and Changed)
            int gpuFreq = 0;
            // Caps are tied to these three profile names; any other profile lifts the previous
            // cap to the machine's maximum.
            if (profileConfig.Name == "Super Eco") gpuFreq = 400;
            else if (profileConfig.Name == "Eco") gpuFreq = 800;
            else if (profileConfig.Name == "Balanced") gpuFreq = 1200;
            
            // Starting from -1, the first apply writes either the profile's cap or the machine
            // maximum; after that each case writes only when the value changes.
            if (gpuFreq > 0 && gpuFreq != _lastAppliedGpuFreq)
            {
                _lastAppliedGpuFreq = gpuFreq;
                _hardware.SetGpuFrequencyAsync(gpuFreq);
            }
            else if (gpuFreq == 0 && _lastAppliedGpuFreq != 0)
            {
                _lastAppliedGpuFreq = 0;
                _hardware.SetGpuFrequencyAsync(_machineInfoService.GetMaxGpuFreq());
            }

            // The profile name goes back to ControlLoop for the status event.
            return profileConfig.Name;
        }
    }
}
