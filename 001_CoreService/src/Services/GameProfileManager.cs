/*
 * Keeps per-game and general settings profiles in memory, saved as indented JSON under the user's
 * application data folder, and picks which one is active as the detected game changes. The
 * constructor loads and repairs the file at once, so the list starts non-empty, and every save
 * rewrites the whole file while _lock is held. HandleGameChange is the main entry point. It
 * matches the process name to a profile, activates that profile or the global one, and starts or
 * stops Magpie through ExternalToolsManager on a background task. Activating a profile raises
 * ProfileChanged, which listeners use to push its settings to the hardware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CoreService.Models;

namespace CoreService.Services
{
    public class GameProfileManager
    {
        private readonly ILogger<GameProfileManager> _logger;
        /// <summary>
        /// Guarded by _lock; LoadProfiles may replace the whole list. Order matters, because the
        /// first profile with an empty ProcessName is treated as the global one.
        /// </summary>
        private List<GameProfile> _profiles = new List<GameProfile>();
        private readonly string _profilesPath;
        private readonly object _lock = new object();
        /// <summary>
        /// Set and read without the lock and never written to disk. It is null until
        /// SetActiveProfile first finds its id, so callers fall back to GetGlobalProfile.
        /// </summary>
        private GameProfile _activeProfile;
        private readonly ExternalToolsManager _externalTools;
        /// <summary>
        /// The executable Magpie was last started for by HandleGameChange. A repeat of the same
        /// path, compared case-insensitively, skips the restart, and StopMagpie clears it.
        /// </summary>
        private string _lastMagpieInjectedExecutable;

        public event EventHandler<GameProfile> ProfileChanged;

        public GameProfileManager(ILogger<GameProfileManager> logger, ExternalToolsManager externalTools)
        {
            _logger = logger;
            _externalTools = externalTools;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _profilesPath = Path.Combine(appData, "AmdHandheldControl", "profiles.json");
            // Runs before any other member can be called, so the list is loaded, repaired and
            // non-empty from the start.
            LoadProfiles();
        }

        public List<GameProfile> GetAllProfiles()
        {
            lock (_lock)
            {
                // ToList gives the caller its own list, but the GameProfile objects are shared, so
                // edits to them change the stored profiles in memory before any save.
                return _profiles.Where(p => p != null).ToList();
            }
        }

        public List<GameProfile> GetProfilesForGame(string processName)
        {
            lock (_lock)
            {
                // Profiles loaded from JSON can carry a null ProcessName; those never match.
                return _profiles.Where(p => p != null && string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        public List<GameProfile> GetGeneralProfiles()
        {
            lock (_lock)
            {
                // A general profile has a null or empty ProcessName. GetGlobalProfile treats the
                // first of these as the global profile.
                return _profiles.Where(p => p != null && string.IsNullOrEmpty(p.ProcessName)).ToList();
            }
        }

        public GameProfile GetProfile(string id)
        {
            lock (_lock)
            {
                // Ids are compared with ==, which is ordinal and case-sensitive.
                return _profiles.FirstOrDefault(p => p != null && p.Id == id);
            }
        }

        public void SaveProfile(GameProfile profile)
        {
            if (profile == null) return;
            lock (_lock)
            {
                // Acts as an upsert keyed by Id. A replaced profile moves to the end of the list.
                // If two general profiles exist, saving the first one makes the other the global
                // profile.
                var existing = _profiles.FirstOrDefault(p => p != null && p.Id == profile.Id);
                if (existing != null)
                {
                    _profiles.Remove(existing);
                }
                _profiles.Add(profile);
                SaveToDisk();
            }
        }

        public void DeleteProfile(string id)
        {
            lock (_lock)
            {
                var profile = _profiles.FirstOrDefault(p => p != null && p.Id == id);
                if (profile != null)
                {
                    _profiles.Remove(profile);
                    SaveToDisk();
                }
            }
        }

        public void SetActiveProfile(string profileId)
        {
            GameProfile profile;
            lock (_lock)
            {
                // Only the lookup takes the lock. The event below is raised after the lock is
                // released, and an unknown id does nothing.
                profile = _profiles.FirstOrDefault(p => p != null && p.Id == profileId);
            }

            if (profile != null)
            {
                _activeProfile = profile;
                ProfileChanged?.Invoke(this, profile);
                _logger.LogInformation($"Active profile set to: {profile.Name}");
            }
        }

        public GameProfile GetActiveProfile()
        {
            return _activeProfile;
        }

        public GameProfile GetGlobalProfile()
        {
            lock (_lock)
            {
                // If no general profile exists, for example after DeleteProfile removed it, one is
                // created and saved. An existing one is always forced back to disabled.
                var global = _profiles.FirstOrDefault(p => p != null && string.IsNullOrEmpty(p.ProcessName));
                if (global == null)
                {
                    global = new GameProfile
                    {
                        Name = "Balanced",
                        ProcessName = "",
                        IsGameProfileEnabled = false
                    };
                    _profiles.Add(global);
                    SaveToDisk();
                }
                else if (global.IsGameProfileEnabled)
                {
                    global.IsGameProfileEnabled = false;
                    SaveToDisk();
                }
                return global;
            }
        }

        public GameProfile CreateProfileFromCurrent(string processName)
        {
            // Copies the active profile, or the global one if none is active. TDP is floored at 15
            // W. For example, a current Tdp of 8 gives 15 for both Tdp and TdpLimit, while a value
            // of 25 is kept.
            var current = _activeProfile ?? GetGlobalProfile();
            int safeTdp = current.Performance.Tdp;
            if (safeTdp < 15) safeTdp = 15; // Ensure safety

            var newProfile = new GameProfile
            {
                Name = processName,
                ProcessName = processName,
                Performance = new GamePerformanceSettings
                {
                    Tdp = safeTdp,
                    TdpLimit = safeTdp,
                    TdpMode = current.Performance.TdpMode,
                    EpdEnabled = current.Performance.EpdEnabled,
                    EpdValue = current.Performance.EpdValue,
                    FanMode = current.Performance.FanMode,
                    FanSpeedPercent = current.Performance.FanSpeedPercent,
                    CpuBoostMode = current.Performance.CpuBoostMode
                },
                Display = new GameDisplaySettings
                {
                    FpsLimit = current.Display.FpsLimit,
                    IsFpsLimitEnabled = current.Display.IsFpsLimitEnabled,
                    ScalingMode = current.Display.ScalingMode,
                    IsMagpieScalingEnabled = current.Display.IsMagpieScalingEnabled,
                    MagpieScaleMode = current.Display.MagpieScaleMode,
                    MagpieQuality = current.Display.MagpieQuality,
                    IsMagpie3DModeEnabled = current.Display.IsMagpie3DModeEnabled
                }
            };
            // Saved straight away, so callers get a profile that is already stored under its Id.
            SaveProfile(newProfile);
            return newProfile;
        }
        public void HandleGameChange(string processName, string executablePath = null)
        {
            _logger.LogInformation($"[GameProfileManager] HandleGameChange called for: '{processName}'");
            
            // A null or empty name means no game. Magpie is stopped and the global profile is
            // activated.
            if (string.IsNullOrEmpty(processName))
            {
                _logger.LogInformation("[GameProfileManager] No game detected. Switching to Global Profile.");
                // No game detected, revert to Global
                StopMagpie();
                SetActiveProfile(GetGlobalProfile().Id);
                return;
            }

            GameProfile profile;
            lock (_lock)
            {
                // Uses the first profile whose process name matches, ignoring case.
                profile = _profiles.FirstOrDefault(p => p != null && string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            }

            if (profile != null)
            {
                _logger.LogInformation($"[GameProfileManager] Profile found for '{processName}'. Enabled: {profile.IsGameProfileEnabled}");
                if (profile.IsGameProfileEnabled)
                {
                    // Apply this profile
                    SetActiveProfile(profile.Id);

                    // Auto-Activate Magpie if enabled in game settings
                    if (profile.Display.IsMagpieScalingEnabled && !string.IsNullOrEmpty(executablePath))
                    {
                         // --- GUARD: Check if already injected ---
                         if (!string.Equals(_lastMagpieInjectedExecutable, executablePath, StringComparison.OrdinalIgnoreCase))
                         {
                             var settings = profile.Display;
                             _lastMagpieInjectedExecutable = executablePath; // Set BEFORE async call to prevent race conditions
                             
                             // This task is not awaited, so HandleGameChange returns before Magpie
                             // restarts and any failure is not seen here.
                             Task.Run(() => 
                             {
                                 // Use RestartMagpieWithConfig to ensure current slider settings are applied
                                 _externalTools.RestartMagpieWithConfig(settings, executablePath);
                             });
                         }
                    }
                    else
                    {
                        // Magpie not requested or executable unknown
                        StopMagpie();
                    }
                }
                else
                {
                    _logger.LogInformation($"[GameProfileManager] Profile for '{processName}' is DISABLED. Switching to Global Profile.");
                    // A profile that exists but is disabled is handled the same way as having no
                    // profile.
                    StopMagpie();
                    SetActiveProfile(GetGlobalProfile().Id);
                }
            }
            else
            {
                // Game found, but no specific profile. Revert to Global.
                _logger.LogInformation($"[GameProfileManager] No profile found for '{processName}'. Switching to Global Profile.");
                StopMagpie();
                SetActiveProfile(GetGlobalProfile().Id);
            }
        }

        /// <summary>
        /// Stops any running Magpie so we fall back to GPU driver scaling. Clearing the guard lets
        /// the next enabled game with Magpie start it again, even if it is the same executable.
        /// </summary>
        private void StopMagpie()
        {
            Task.Run(() => _externalTools.StopMagpie());
            // Cleared on the calling thread right away, without waiting for the stop task to run.
            _lastMagpieInjectedExecutable = null;
        }

        public void EnableGameProfile(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return;
            GameProfile profile;
            lock (_lock)
            {
                profile = _profiles.FirstOrDefault(p => p != null && string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            }

            if (profile == null)
            {
                // CreateProfileFromCurrent already saves the new profile. The code below flags it
                // enabled and saves it a second time.
                profile = CreateProfileFromCurrent(processName);
                _logger.LogInformation($"Created new profile for game: {processName}");
            }

            profile.IsGameProfileEnabled = true;
            SaveProfile(profile);

            // Only raises ProfileChanged. Magpie is not started here; that happens in
            // HandleGameChange.
            SetActiveProfile(profile.Id);
        }

        public void DisableGameProfile(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return;
            GameProfile profile;
            lock (_lock)
            {
                profile = _profiles.FirstOrDefault(p => p != null && string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            }

            if (profile != null)
            {
                profile.IsGameProfileEnabled = false;
                SaveProfile(profile);
            }

            // Always switches to the global profile, even when no profile matched the name.
            SetActiveProfile(GetGlobalProfile().Id);
        }

        private void LoadProfiles()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_profilesPath))
                    {
                        var json = File.ReadAllText(_profilesPath);
                        // A JSON null literal gives an empty list, and null entries are dropped
                        // next. The queries above still filter nulls because SaveProfile takes any
                        // non-null profile.
                        _profiles = JsonSerializer.Deserialize<List<GameProfile>>(json) ?? new List<GameProfile>();
                        _profiles.RemoveAll(p => p == null);
                        
                        // SANITIZATION: Detect and repair corrupt profiles (e.g. Global 3W Limit)
                        bool hasCorruptions = false;
                        foreach (var p in _profiles)
                        {
                            if (p.Performance != null) 
                            {
                                // Check 1: Global/Specific Profile has dangerously low TDP (config error)
                                if (p.Performance.Tdp < 5 && p.Performance.Tdp > 0) 
                                {
                                    _logger.LogWarning($"[ProfileManager] Sanitizing corrupt profile '{p.Name}': TDP {p.Performance.Tdp}W -> 5W");
                                    p.Performance.Tdp = 5; // Set to safe minimum 5W (user can adjust up)
                                    hasCorruptions = true;
                                }
                                
                                // Check 2: Protect limits too
                                if (p.Performance.TdpLimit < 5 && p.Performance.TdpLimit > 0)
                                {
                                    p.Performance.TdpLimit = 5;
                                    hasCorruptions = true;
                                }
                            }
                        }
                        
                        // Ensure we have a valid global profile, not just "any" non-null process profile
                        var globalProfile = _profiles.FirstOrDefault(p => p != null && string.IsNullOrEmpty(p.ProcessName));
                        
                        // Also sanitize Global standard profile if its TDP is below 15W
                        if (globalProfile != null && globalProfile.Performance != null && globalProfile.Performance.Tdp < 15)
                        {
                             _logger.LogWarning($"[ProfileManager] Sanitizing Global Profile TDP {globalProfile.Performance.Tdp}W -> 15W (Safety)");
                             globalProfile.Performance.Tdp = 15; // Reset Global to safe 15W
                             hasCorruptions = true;
                        }

                        if (hasCorruptions)
                        {
                            // Writes the file only when a repair was made.
                            SaveToDisk();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to load profiles");
                    // Any read or parse failure empties the list. The default profile below is
                    // then written over the unreadable file.
                    _profiles = new List<GameProfile>();
                }
                
                // Reached both for a missing file and for an empty or failed one, so the manager
                // always starts with one general profile.
                if (!_profiles.Any())
                {
                    var defaultProfile = new GameProfile
                    {
                        Id = Guid.NewGuid().ToString(),
                        Name = "Balanced",
                        ProcessName = ""
                    };
                    defaultProfile.Performance.Tdp = 15;
                    defaultProfile.Display.FpsLimit = 60;
                    defaultProfile.Performance.FanMode = "Auto";
                    _profiles.Add(defaultProfile);
                    SaveToDisk();
                }
            }
        }

        /// <summary>
        /// Every caller holds _lock. Failures are only logged, so the file can fall behind the
        /// in-memory list.
        /// </summary>
        private void SaveToDisk()
        {
            try
            {
                // Creates the application folder on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(_profilesPath));
                var json = JsonSerializer.Serialize(_profiles, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_profilesPath, json);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save profiles");
            }
        }
    }
}
