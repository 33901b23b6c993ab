/*
 * Links the profile store to the hardware services: it applies settings from profiles and stores
 * changes made through its setters back into them. Most setters change the active profile, or the
 * global one when none is active, save it through GameProfileManager, then push the value to
 * TdpControlService, RTSSIntegrationService or Magpie. ProfileChanged applies a whole profile and
 * broadcasts it to SignalR clients as ProfileLoaded. ConfigUpdated copies the boost mode from
 * config.json into the global profile. TDP is in watts on the profile side and in thousandths of a
 * watt on the way to TdpControlService.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CoreService.Models;
using CoreService.Hardware;
using CoreService.Hubs;
using Microsoft.AspNetCore.SignalR;
using CoreService.Services.Tdp;

namespace CoreService.Services
{
    public class SettingsService
    {
        private readonly ILogger<SettingsService> _logger;
        private readonly GameProfileManager _profileManager;
        private readonly TdpControlService _tdpControlService;
        private readonly IHubContext<TelemetryHub> _hubContext;
        private readonly SystemControlService _systemControl;
        private readonly RTSSIntegrationService _rtssService;
        private readonly ExternalToolsManager _externalToolsManager;
        private readonly GameDetectionService _gameDetectionService;
        private readonly ConfigService _configService;
        /// <summary>
        /// The boost mode config.json held when last read; null until the first read, which counts
        /// as a change.
        /// </summary>
        private string? _configBoostMode;
        public SettingsService(
            ILogger<SettingsService> logger, 
            GameProfileManager profileManager, 
            TdpControlService tdpControlService,
            IHubContext<TelemetryHub> hubContext,
            SystemControlService systemControl,
            RTSSIntegrationService rtssService,
            ExternalToolsManager externalToolsManager,
            GameDetectionService gameDetectionService,
            ConfigService configService)
        {
            _logger = logger;
            _profileManager = profileManager;
            _tdpControlService = tdpControlService;
            _hubContext = hubContext;
            _systemControl = systemControl;
            _rtssService = rtssService;
            _externalToolsManager = externalToolsManager;
            _gameDetectionService = gameDetectionService;
            _configService = configService;

            // Both handlers are attached in the constructor, so profile switches and config
            // reloads apply from the moment the service exists.
            _profileManager.ProfileChanged += OnProfileChanged;
            _configService.ConfigUpdated += OnConfigUpdated;
            // A mode MainApp saved while the service was down is taken as a change (safe mode reads
            // the defaults, not the file).
            if (!configService.IsSafeMode) OnConfigUpdated();
        }

        /// <summary>
        /// MainApp's TDP page writes the global boost mode into config.json alone. A change there
        /// goes into the global profile, and on to the TDP modes while that profile is in use.
        /// </summary>
        private void OnConfigUpdated()
        {
            var mode = _configService.Config.Performance.CpuBoostMode;
            // A string comparison. A later reload with the same mode changes nothing, even if the
            // profile was edited in between.
            if (mode == _configBoostMode) return;
            _configBoostMode = mode;

            var global = _profileManager.GetGlobalProfile();
            // GetGlobalProfile returns the stored object itself, so this edit and the save below
            // change the live global profile.
            global.Performance.CpuBoostMode = mode;
            _profileManager.SaveProfile(global);
            // When nothing is active yet, the global profile counts as active. If a game profile
            // is active, the mode is only stored and reaches the hardware later, through
            // ProfileChanged, once the global profile is activated again.
            if ((_profileManager.GetActiveProfile() ?? global).Id == global.Id) _tdpControlService.SetCpuBoostMode(mode);
        }

        /// <summary>
        /// async void: an exception cannot reach the caller of the event, so it is logged here. The
        /// watt value is scaled by 1000 for SetTdp; for example, 15 becomes 15000.
        /// </summary>
        private async void OnProfileChanged(object sender, GameProfile profile)
        {
            try
            {
                _logger.LogInformation($"[SettingsService] Applying profile: {profile.Name}");
            
                // Apply Performance
                _tdpControlService.SetTdp(profile.Performance.Tdp * 1000);
                await _tdpControlService.SetModeAsync(profile.Performance.TdpMode);
                _tdpControlService.SetCpuBoostMode(profile.Performance.CpuBoostMode);

                // Apply Display
                int fpsLimit = profile.Display.IsFpsLimitEnabled ? profile.Display.FpsLimit : 0;
                _rtssService.SetFpsLimit(fpsLimit);
            
                // Clients are told only after the hardware calls succeed. A throw above skips the
                // broadcast and lands in the catch.
                await _hubContext.Clients.All.SendAsync("ProfileLoaded", profile);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SettingsService] Error applying profile");
            }
        }

        public void SetTdp(int tdp)
        {
            try
            {
                if (_profileManager == null) {
                    _logger.LogError("[SettingsService] _profileManager is null");
                    return;
                }

                // Takes watts. The profile is saved before the hardware call, so for example 20 is
                // stored as 20 and sent as 20000.
                var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
                if (profile != null)
                {
                    if (profile.Performance == null) {
                        _logger.LogWarning($"[SettingsService] Profile '{profile.Name}' has null Performance settings. Re-initializing.");
                        profile.Performance = new GamePerformanceSettings();
                    }
                    profile.Performance.Tdp = tdp;
                    _profileManager.SaveProfile(profile);
                }
                else
                {
                    _logger.LogWarning("[SettingsService] No active or global profile found.");
                }
                
                // If the TDP service is missing, the new value has already been saved to the
                // profile but does not reach the hardware.
                if (_tdpControlService == null) {
                    _logger.LogError("[SettingsService] _tdpControlService is null");
                    return;
                }
                _tdpControlService.SetTdp(tdp * 1000);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"[SettingsService] Error in SetTdp");
                // Rethrown after logging, so the caller still sees the failure.
                throw;
            }
        }

        public void SetTdpRange(int min, int max)
        {
            // The range is sent to the hardware only and is not stored in any profile. For
            // example, 5 and 30 become 5000 and 30000.
            _tdpControlService.SetRange(min * 1000, max * 1000);
        }

        public async Task SetTdpMode(string mode)
        {
            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            profile.Performance.TdpMode = mode;
            _profileManager.SaveProfile(profile);
            
            // The mode is saved before it is applied, so it stays in the profile even if
            // SetModeAsync fails.
            await _tdpControlService.SetModeAsync(mode);
        }

        public void SetFpsLimit(int fps, bool enabled)
        {
            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            profile.Display.FpsLimit = fps;
            profile.Display.IsFpsLimitEnabled = enabled;
            _profileManager.SaveProfile(profile);
            
            int fpsLimit = enabled ? fps : 0;
            _rtssService.SetFpsLimit(fpsLimit);
        }

        public void SetPerformance(PerformanceMetrics metrics)
        {
            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            // metrics.TdpLimit goes into the profile's Tdp, not its TdpLimit, matching how
            // GetPerformance reads it back.
            profile.Performance.Tdp = metrics.TdpLimit;
            profile.Performance.TdpMode = metrics.TdpMode;
            profile.Performance.CpuBoostMode = metrics.CpuBoostMode;
            _profileManager.SaveProfile(profile);

            _tdpControlService.SetTdp(metrics.TdpLimit * 1000);
            // The mode task is started but not awaited, so SetPerformance returns without waiting
            // for it.
            _tdpControlService.SetModeAsync(metrics.TdpMode);
            _tdpControlService.SetCpuBoostMode(metrics.CpuBoostMode);
        }

        public PerformanceMetrics GetPerformance()
        {
            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            return new PerformanceMetrics
            {
                TdpLimit = profile.Performance.Tdp,
                TdpMode = profile.Performance.TdpMode,
                CpuBoostMode = profile.Performance.CpuBoostMode
            };
        }

        public DisplaySettings GetDisplay()
        {
            // Every display field comes from the profile except Brightness, which is read live
            // from the system.
            var display = (_profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile()).Display;
            return new DisplaySettings
            {
                FpsLimit = display.FpsLimit,
                IsFpsLimitEnabled = display.IsFpsLimitEnabled,
                ScalingMode = display.ScalingMode,
                IsMagpieScalingEnabled = display.IsMagpieScalingEnabled,
                MagpieScaleMode = display.MagpieScaleMode,
                MagpieQuality = display.MagpieQuality,
                IsMagpie3DModeEnabled = display.IsMagpie3DModeEnabled,
                Brightness = _systemControl.GetBrightness()
            };
        }

        public void SetDisplay(DisplaySettings settings)
        {
            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            profile.Display.FpsLimit = settings.FpsLimit;
            profile.Display.IsFpsLimitEnabled = settings.IsFpsLimitEnabled;
            profile.Display.ScalingMode = settings.ScalingMode;
            profile.Display.IsMagpieScalingEnabled = settings.IsMagpieScalingEnabled;
            profile.Display.MagpieScaleMode = settings.MagpieScaleMode;
            profile.Display.MagpieQuality = settings.MagpieQuality;
            profile.Display.IsMagpie3DModeEnabled = settings.IsMagpie3DModeEnabled;
            _profileManager.SaveProfile(profile);

            // --- Magpie Control Block ---
            if (profile.IsGameProfileEnabled && !string.IsNullOrEmpty(profile.ProcessName))
            {
                if (settings.IsMagpieScalingEnabled)
                {
                    var gameStatus = _gameDetectionService.LastValidGameStatus;
                    string exePath = null;
                    // The executable path is taken from the last detected game, and only when its
                    // process name matches this profile's.
                    if (gameStatus != null && gameStatus.ProcessName.Equals(profile.ProcessName, StringComparison.OrdinalIgnoreCase))
                    {
                        exePath = gameStatus.ExecutablePath;
                    }

                    if (!string.IsNullOrEmpty(exePath))
                    {
                        // Fire and forget restart
                        System.Threading.Tasks.Task.Run(() => {
                            // Calls ExternalToolsManager directly, so GameProfileManager's record
                            // of the last injected executable is not updated.
                            _externalToolsManager.RestartMagpieWithConfig(profile.Display, exePath);
                        });
                    }
                    else
                    {
                         _logger.LogWarning($"[SettingsService] Cannot enable Magpie: Executable path unknown for {profile.ProcessName}");
                    }
                }
                else
                {
                     // Turning Magpie scaling off stops Magpie for the enabled game profile.
                     System.Threading.Tasks.Task.Run(() => {
                         _externalToolsManager.StopMagpie();
                     });
                }
            }
            // --- End Magpie Block ---

            // Apply to hardware
            int fpsLimit = settings.IsFpsLimitEnabled ? settings.FpsLimit : 0;
            _rtssService.SetFpsLimit(fpsLimit);
            // Brightness is left as it is: no app has a brightness control, and the overlay's
            // saves always send its default 50.
        }
        public void SetBenefitProfile(string profileName)
        {
            _tdpControlService.SetBenefitProfile(profileName);
            
            // --- SYNC TO PROFILE ---
            // Crucial: Re-read values AFTER the service has updated them to match the profile.
            int newTdpWatts = _tdpControlService.UserTargetTdp / 1000;
            string newMode = _tdpControlService.CurrentModeName;

            var profile = _profileManager.GetActiveProfile() ?? _profileManager.GetGlobalProfile();
            profile.Performance.Tdp = newTdpWatts;
            profile.Performance.TdpMode = newMode;
            _profileManager.SaveProfile(profile);
            // The broadcast is not awaited, so the method returns before clients receive it.
            _hubContext.Clients.All.SendAsync("ProfileLoaded", profile);
        }
    }
}
