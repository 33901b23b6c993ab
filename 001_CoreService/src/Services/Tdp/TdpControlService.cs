/*
 * Holds the TDP state shared by a set of interchangeable mode controllers and decides how a new
 * power target reaches whichever one is active. StartAsync must run first. It sets the min and max
 * limits from machine info and seeds the current and user targets from a hardware read. When
 * IsSafeMode is set, it also installs the controller named Fixed at half of MaxTdp. SetTdp either
 * hands the target to the active controller at once or starts RampTdpAsync, which steps CurrentTdp
 * toward the target every 500 ms; mode switches requested during a ramp are queued and applied
 * when it ends. Status events from the active controller are relayed to StatusUpdated subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Helpers;
using CoreService.Hardware;
using CoreService.Models;
using Microsoft.Extensions.Logging;

namespace CoreService.Services.Tdp
{
    /// <summary>
    /// All TDP values are in milliwatts, so 15000 is 15 W; log messages divide by 1000 to show
    /// whole watts.
    /// </summary>
    public class TdpControlService
    {
        private readonly IEnumerable<ITdpController> _controllers;
        private readonly ILogger<TdpControlService> _logger;
        /// <summary>
        /// Stays null until StartAsync installs Fixed under IsSafeMode or a mode switch assigns a
        /// controller; while it is null, CurrentModeName reports Fixed.
        /// </summary>
        private ITdpController? _activeController;
        /// <summary>
        /// Replaced in StartAsync by a source linked to the host token; every controller started
        /// afterwards runs on its token until StopAsync cancels it.
        /// </summary>
        private CancellationTokenSource _cts = new();

        // Ramp Control
        private CancellationTokenSource? _rampCts;
        /// <summary>
        /// The final target, while CurrentTdp may sit at an intermediate ramp step; controllers
        /// receive this value except during the steps of a ramp.
        /// </summary>
        private int _userTargetTdp = 15000; // What user selected
        /// <summary>
        /// True for the whole of RampTdpAsync up to its finally block; SetModeAsync reads it to
        /// decide whether to queue a mode change.
        /// </summary>
        private bool _isRamping = false;
        /// <summary>
        /// Only the last mode requested during a ramp is kept, because each new request overwrites
        /// this field.
        /// </summary>
        private string? _queuedModeName; // Queue mode change during ramp
        
        public int CurrentTdp { get; private set; } = 15000; // Default 15W safe
        public int UserTargetTdp => _userTargetTdp; // Expose for UI
        public int MinTdp { get; private set; } = 5000;  // Default 5W
        public int MaxTdp { get; private set; } = 30000; // Default 30W
        public string CurrentModeName => _activeController?.Name ?? "Fixed"; // Expose current mode
        public string CurrentBenefitProfile { get; private set; } = "Balanced";
        public string CurrentCpuBoostMode { get; private set; } = "Auto";

        private readonly IHardwareController _hardware;  // Hardware Abstraction Layer
        private readonly MachineInfoService _machineInfoService;
        private readonly ConfigService _configService;

        public void SetCpuBoostMode(string mode)
        {
            // The apps' boost lists name On "Enabled" or "Aggressive", and Off "Disabled"; the modes
            // read On, Off and anything else (Early EPP among them) as Auto.
            CurrentCpuBoostMode = mode switch { "Enabled" or "Aggressive" => "On", "Disabled" => "Off", _ => mode };
            // Passes the final target rather than CurrentTdp, so a change made mid-ramp briefly
            // sends the full target until the next ramp step overrides it.
            _activeController?.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
        }


        /// <summary>
        /// Stores the name and copies it onto the active controller when that controller is one of
        /// the three known mode types. ApplyModeChangeAsync calls this with the unchanged value to
        /// push it to a newly started controller.
        /// </summary>
        public void SetBenefitProfile(string profileName)
        {
            CurrentBenefitProfile = profileName;
            _logger.LogInformation($"[TdpControl] Benefit Profile Changed to: {profileName}");
            TdpDebugLogger.Log($"[TdpControl] Benefit Profile set to {profileName}");
            
            // Propagate to active controllers (they need this for internal decisions)
            if (_activeController is Modes.AdaptiveTdpMode adaptive) adaptive.CurrentBenefitProfile = profileName;
            else if (_activeController is Modes.PkgFollowTdpMode pkgFollow) pkgFollow.CurrentBenefitProfile = profileName;
            else if (_activeController is Modes.FixedTdpMode fixedMode) fixedMode.CurrentBenefitProfile = profileName;
        }

        /// <summary>
        /// Raised by OnControllerStatusUpdated, which relays events from whichever controller is
        /// active.
        /// </summary>
        public event EventHandler<TdpStatusEventArgs>? StatusUpdated;
        /// <summary>
        /// Null until the first controller status arrives.
        /// </summary>
        public List<float> CurrentStepPercentages { get; private set; }
        public List<int> CurrentStepWatts { get; private set; }


        /// <summary>
        /// No controller is active after construction, and CurrentTdp starts at 18000, overriding
        /// the 15000 initializer; limits and targets are read only in StartAsync.
        /// </summary>
        public TdpControlService(IEnumerable<ITdpController> controllers, ILogger<TdpControlService> logger, IHardwareController hardware, MachineInfoService machineInfoService, ConfigService configService)
        {
            _controllers = controllers;
            _logger = logger;
            _hardware = hardware;
            _machineInfoService = machineInfoService;
            _configService = configService;
            _activeController = null;
            CurrentTdp = 18000; // Default until hardware read
        }

        public async Task StartAsync(CancellationToken ct)
        {
            try 
            {
                 var info = _machineInfoService.GetMachineInfo(false); 
                 if (info != null)
                {
                    // User-set limits take precedence over machine-reported ones, which take
                    // precedence over the 5000/30000 defaults, and a value of zero or less counts
                    // as unset. Example: UserMinTdp 0 and MinTdp 4000 give 4000, which the floor
                    // below then raises to 5000.
                    MinTdp = info.UserMinTdp > 0 ? info.UserMinTdp : (info.MinTdp > 0 ? info.MinTdp : 5000);
                    MaxTdp = info.UserMaxTdp > 0 ? info.UserMaxTdp : (info.MaxTdp > 0 ? info.MaxTdp : 30000);
                    if (MinTdp < 5000) { MinTdp = 5000; _logger.LogWarning($"[TdpControl] Enforcing Safety Floor: MinTdp = {MinTdp/1000}W"); }
                    // With a reported max of 15000, the range becomes 5000 to 18000.
                    if (MaxTdp < 18000) { MaxTdp = 18000; _logger.LogWarning($"[TdpControl] Enforcing Safety Floor: MaxTdp = {MaxTdp/1000}W (Critical Fallback)"); }
                    _logger.LogInformation($"[TdpControl] Initialized Limits: Min={MinTdp/1000}W, Max={MaxTdp/1000}W");
                }
                else { MinTdp = 5000; MaxTdp = 30000; _logger.LogWarning("[TdpControl] MachineInfo null. Using Defaults: 5-30W"); }
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to initialize machine limits"); }
            
            try 
            {
                int hwTdp = await _hardware.ReadTdpLimitAsync();
                // A reading of 4000 or less is treated as invalid and replaced by 18000, and a
                // reading from 4001 to 14999 is also raised to 18000. Example: 10000 yields 18000,
                // while 25000 is kept as both the current and the user target.
                if (hwTdp > 4000) 
                {
                     if (hwTdp < 15000) { _logger.LogWarning($"[TdpControl] Hardware returned low TDP ({hwTdp/1000}W). Forcing safe default of 18W."); hwTdp = 18000; }
                     CurrentTdp = hwTdp; _userTargetTdp = hwTdp;
                     _logger.LogInformation($"[TdpControl] Initialized CurrentTdp from Hardware: {hwTdp/1000}W");
                     TdpDebugLogger.Log($"[TdpControl] Initialized CurrentTdp from Hardware: {hwTdp/1000}W");
                }
                else  {
                    _logger.LogWarning($"[TdpControl] Hardware returned unsafe/zero TDP ({hwTdp}mW). Forcing safe default of 18W.");
                    CurrentTdp = 18000; _userTargetTdp = 18000;
                }
            }
            catch (Exception ex) { _logger.LogWarning($"[TdpControl] Failed to read initial hardware TDP: {ex.Message}"); if (CurrentTdp < 18000) CurrentTdp = 18000; }

            // Linked so that either the host token or StopAsync can cancel the controllers started
            // with _cts.Token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            
            // SAFE MODE INTERCEPT
            if (_configService.IsSafeMode)
            {
                // 50% Max Power, Fixed Mode.
                int safeTdpMw = MaxTdp / 2; // 50%
                
                // Uses integer division: MaxTdp 25000 gives 12500 mW, logged as 12 W. If no
                // controller is named Fixed, nothing is installed and no controller starts here.
                _logger.LogWarning($"[TdpControl] SAFE MODE: Forcing Fixed TDP to {safeTdpMw/1000}W (50% of Max)");
                TdpDebugLogger.Log($"[TdpControl] SAFE MODE: Forcing Fixed TDP to {safeTdpMw/1000}W");
                
                // Find Fixed Controller
                var fixedCtrl = _controllers.FirstOrDefault(c => c.Name.Equals("Fixed", StringComparison.OrdinalIgnoreCase));
                if (fixedCtrl != null)
                {
                    _activeController = fixedCtrl;
                    // The handler is attached in this branch, so the block below skips attaching
                    // it under IsSafeMode and the handler runs once per event.
                    _activeController.StatusUpdated += OnControllerStatusUpdated;
                    _userTargetTdp = safeTdpMw;
                    CurrentTdp = safeTdpMw;
                    // Apply limits immediately
                    _activeController.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
                }
            }

            // Without IsSafeMode, a controller exists here only if one was installed before
            // StartAsync ran.
            if (_activeController != null)
            {
                if (!_configService.IsSafeMode)
                {
                    _activeController.StatusUpdated += OnControllerStatusUpdated;
                }
                await _activeController.StartAsync(_cts.Token);
            }
        }

        /// <summary>
        /// Detaches and stops the active controller before cancelling the linked token.
        /// _activeController stays assigned, and any running ramp is not cancelled here.
        /// </summary>
        public async Task StopAsync()
        {
            if (_activeController != null)
            {
                _activeController.StatusUpdated -= OnControllerStatusUpdated;
                await _activeController.StopAsync();
            }
            _cts?.Cancel();
        }

        /// <summary>
        /// Names are matched case-insensitively, and an unknown name or the already active
        /// controller is ignored.
        /// </summary>
        public async Task SetModeAsync(string modeName)
        {
            var newController = _controllers.FirstOrDefault(c => c.Name.Equals(modeName, StringComparison.OrdinalIgnoreCase));
            if (newController == null || newController == _activeController) return;

            // If ramping, queue the mode change
            if (_isRamping)
            {
                _queuedModeName = modeName;
                _logger.LogInformation($"Mode change queued: {modeName} (ramp in progress)");
                TdpDebugLogger.Log($"[Service] Mode change QUEUED: {modeName} (will apply after ramp)");
                return;
            }

            // Apply immediately if not ramping
            await ApplyModeChangeAsync(modeName);
        }

        /// <summary>
        /// The lookup is repeated because a queued name is applied later, when the active
        /// controller may have changed in the meantime.
        /// </summary>
        private async Task ApplyModeChangeAsync(string modeName)
        {
            var newController = _controllers.FirstOrDefault(c => c.Name.Equals(modeName, StringComparison.OrdinalIgnoreCase));
            if (newController == null || newController == _activeController) return;

            _logger.LogInformation($"Switching TDP Mode: {CurrentModeName} -> {newController.Name}");
            TdpDebugLogger.Log($"[Service] Switching Mode: {CurrentModeName} -> {newController.Name}");

            // Perform smooth transition if jumping a large gap.
            int targetTdp = _userTargetTdp; 
            // Example: a target of 25000 with CurrentTdp at 15000 gives a gap of 10000, which
            // exceeds 2000, so the old controller ramps before the switch.
            int gap = Math.Abs(targetTdp - CurrentTdp);

            // Don't instant-jump if gap is significant (>2W)
            if (gap > 2000)
            {
                TdpDebugLogger.Log($"[Service] Mode switch requires TDP ramp: {CurrentTdp/1000}W -> {targetTdp/1000}W");
                // Cancels any ramp that SetTdp started, so only this ramp drives CurrentTdp.
                _rampCts?.Cancel();
                _rampCts = new CancellationTokenSource();
                var previousController = _activeController;
                // Awaited, so the outgoing controller receives each intermediate step before it is
                // stopped.
                await RampTdpAsync(targetTdp, _rampCts.Token);
                // A mode queued during the ramp is the later request and has already been applied.
                if (_activeController != previousController) return;
            }

            // Stop Old
            if (_activeController != null)
            {
                // Unsubscribed before stopping, so a late status from the old controller no longer
                // changes CurrentTdp or reaches subscribers.
                _activeController.StatusUpdated -= OnControllerStatusUpdated;
                await _activeController.StopAsync();
            }

            // Start New
            _activeController = newController;
            _activeController.StatusUpdated += OnControllerStatusUpdated;
            // The new controller gets the current benefit profile, then the full target, not an
            // intermediate ramp step.
            SetBenefitProfile(CurrentBenefitProfile);
            _activeController.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode); // Sync state
            
            // Controllers started here share the token from StartAsync and stop when StopAsync
            // cancels it.
            if (_cts != null) await _activeController.StartAsync(_cts.Token);
            
            TdpDebugLogger.Log($"[Service] Mode switch complete: {newController.Name} at {CurrentTdp/1000}W");
        }

        /// <summary>
        /// Clamps the target into MinTdp..MaxTdp, then applies it at once or ramps to it; the
        /// method returns without waiting for any ramp or mode switch it starts.
        /// </summary>
        public void SetTdp(int targetTdp)
        {
            // SAFETY CLAMP
            if (targetTdp < MinTdp) 
            {
                TdpDebugLogger.Log($"[Service] SetTdp Clamped: {targetTdp} -> {MinTdp} (Min limit)");
                targetTdp = MinTdp;
            }
            if (targetTdp > MaxTdp) targetTdp = MaxTdp;

            // Cancel any active ramp
            _rampCts?.Cancel();
            // A fresh source on each call lets the next SetTdp cancel the ramp that this call may
            // start.
            _rampCts = new CancellationTokenSource();

            // CRITICAL: Pass the TARGET to controller, not current value!
            // Controller will ramp CurrentTdp separately from UserTargetTdp
            
            if (_activeController == null)
            {
                _logger.LogWarning("SetTdp called with no active controller. Switching to Fixed.");
                _userTargetTdp = targetTdp;
                CurrentTdp = targetTdp;
                // Fire-and-forget. Because both values are set first, the gap in
                // ApplyModeChangeAsync is zero, and Fixed receives this target through
                // UpdateSettings without a ramp.
                _ = SetModeAsync("Fixed");
                return;
            }

            // OPTIMIZATION: For Adaptive/PkgFollow modes, the algorithm is NON-LINEAR.
            // Interpolation (Start->Target) causes jitters.
            // Small/Medium changes should be instant to allow the algorithm to adjust naturally.
            int delta = Math.Abs(CurrentTdp - targetTdp);
            // Example in Fixed mode: 15000 to 16500 is a delta of 1500 and applies at once, while
            // 15000 to 25000 ramps. The three named modes always apply immediately, whatever the
            // delta.
            if (delta < 2000 || _activeController.Name == "Adaptive" || _activeController.Name == "PkgFollow" || _activeController.Name == "MultiTDP")
            {
                TdpDebugLogger.Log($"[Service] SetTdp (Immediate): {targetTdp} (Current: {CurrentTdp}, Mode: {_activeController.Name})");
                _userTargetTdp = targetTdp;
                CurrentTdp = targetTdp; 
                
                _activeController?.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
            }
            else
            {
                TdpDebugLogger.Log($"[Service] SetTdp (Ramp Start): {CurrentTdp} -> {targetTdp}");
                _userTargetTdp = targetTdp;
                // Not awaited. CurrentTdp moves in steps while _userTargetTdp already holds the
                // final value.
                _ = RampTdpAsync(targetTdp, _rampCts.Token);
            }
        }


        /// <summary>
        /// Moves CurrentTdp from its present value to targetTdp in equal steps 500 ms apart, sends
        /// each step to the active controller, then sends the exact target. Example: 15000 to 25000
        /// is 10 W, which gives 3.0 s and 6 steps of 1666 mW. That reaches 24996 before the final
        /// set to 25000.
        /// </summary>
        private async Task RampTdpAsync(int targetTdp, CancellationToken ct)
        {
            _isRamping = true;
            try
            {
                int startTdp = CurrentTdp;
                int delta = Math.Abs(targetTdp - startTdp);
                
                // Calculate ramp time: proportional to TDP change
                // 0.3 seconds per watt, capped at 5s
                double rampTimeSeconds = Math.Min((delta / 1000.0) * 0.3, 5.0);
                // A delta under about 1.67 W gives less than 0.5 s and therefore zero steps, which
                // is raised to one; the 5 s cap limits a ramp to at most 10 steps.
                int steps = (int)(rampTimeSeconds / 0.5); // Update every 500ms
                
                if (steps < 1) steps = 1;
                
                // Integer division truncates toward zero, so the last step can fall short of the
                // target by fewer than `steps` mW; the finalize block closes that gap.
                int stepSize = (targetTdp - startTdp) / steps;
                
                _logger.LogInformation($"Starting TDP Ramp: {startTdp/1000}W -> {targetTdp/1000}W over {rampTimeSeconds:F1}s ({steps} steps)");
                
                for (int i = 1; i <= steps; i++)
                {
                    if (ct.IsCancellationRequested) 
                    {
                        break;
                    }
                    
                    int stepTdp = startTdp + (stepSize * i);
                    CurrentTdp = stepTdp;
                    
                    // Влияние на контроллеры: передаем текущий Ramp TDP как цель для плавного изменения
                    _activeController?.UpdateSettings(stepTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
                    
                    // Cancellation during the delay throws OperationCanceledException, so the loop
                    // usually ends through the catch rather than the break. In both cases
                    // CurrentTdp stays at the last step.
                    await Task.Delay(500, ct);
                }
                
                // Finalize: set exact target
                if (!ct.IsCancellationRequested)
                {
                    // Reached only when the run was not cancelled; after a cancelled ramp, the
                    // caller that cancelled it sets the target.
                    _userTargetTdp = targetTdp;
                    CurrentTdp = targetTdp;
                    _activeController?.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
                    _logger.LogInformation($"TDP Ramp Complete: {CurrentTdp/1000}W");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during TDP ramp");
            }
            finally
            {
                // Cleared first, since ApplyModeChangeAsync below may start a ramp of its own that
                // sets the flag again.
                _isRamping = false;
                
                // Apply queued mode change if any
                if (_queuedModeName != null)
                {
                    // Copied and cleared before the await, so a name queued during that switch is
                    // kept for the next time a ramp ends.
                    var queuedMode = _queuedModeName;
                    _queuedModeName = null;
                    
                    TdpDebugLogger.Log($"[Service] Ramp complete, applying queued mode: {queuedMode}");
                    await ApplyModeChangeAsync(queuedMode);
                }
            }
        }



        /// <summary>
        /// Sets the limits without clamping CurrentTdp or the target into them and without the
        /// floors that StartAsync enforces. The controller receives the new range with the
        /// unchanged target.
        /// </summary>
        public void SetRange(int min, int max)
        {
            MinTdp = min;
            MaxTdp = max;
            _activeController?.UpdateSettings(_userTargetTdp, MinTdp, MaxTdp, CurrentCpuBoostMode);
        }

        /// <summary>
        /// CurrentTdp follows controller reports only in the three dynamic modes; in the other
        /// modes, only SetTdp and the ramp set it.
        /// </summary>
        private void OnControllerStatusUpdated(object? sender, TdpStatusEventArgs e)
        {
            // Sync external CurrentTdp prop from controller status
            if (_activeController.Name == "Adaptive" || _activeController.Name == "PkgFollow" || _activeController.Name == "MultiTDP")
                CurrentTdp = e.CurrentTdp;
            
            // Sync Chart Metadata
            CurrentStepPercentages = e.StepPercentages;
            CurrentStepWatts = e.StepWatts;
            
            // Forward
            StatusUpdated?.Invoke(this, e);
        }
    }
}
