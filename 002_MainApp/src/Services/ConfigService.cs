/*
 * Keeps one shared AppConfig loaded from config.json under the user's roaming ApplicationData
 * folder, reloads it when the file changes on disk, and writes it back on request. Creating the
 * instance loads the file and then starts a FileSystemWatcher; change events are moved onto the
 * WPF dispatcher and debounced by a 500 ms DispatcherTimer before LoadConfig runs and
 * ConfigChanged fires. Every load ends in EnsureValidProfiles, which swaps TDP profiles with
 * out-of-order ratios for the built-in default of the same name and saves if anything changed.
 * Gyro axis mappings are looked up per provider name: first in the saved config, then in embedded
 * gamepad and device JSON resources, then as a plain X/Y/Z mapping.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using MainApp.Models;

using System.Windows.Threading;

namespace MainApp.Services
{
    public class ConfigService
    {
        private static ConfigService? _instance;
        /// <summary>
        /// Creates the single instance on first access; because the constructor is private, this is
        /// the only way to get one.
        /// </summary>
        public static ConfigService Instance => _instance ??= new ConfigService();

        private readonly string _configPath;
        /// <summary>
        /// Each load assigns a new object here, so code holding an older reference keeps the old
        /// values.
        /// </summary>
        public AppConfig Config { get; private set; }

        private FileSystemWatcher? _watcher;
        /// <summary>
        /// Created on the first change event and reused afterwards; restarting it on every event
        /// collapses a burst of writes into one reload.
        /// </summary>
        private DispatcherTimer? _debounceTimer;
        /// <summary>
        /// Raised after a debounced reload, on the dispatcher thread, and after each successful
        /// SaveConfig, on whatever thread called it.
        /// </summary>
        public event Action? ConfigChanged;

        private ConfigService()
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            _configPath = Path.Combine(appData, "config.json");
            
            // Loading comes first, so Config is set before any change event can arrive. If
            // LoadConfig saves during repair, SaveConfig finds _watcher still null and skips
            // pausing it.
            LoadConfig();
            SetupWatcher(appData);
        }

        private void SetupWatcher(string folder)
        {
            try
            {
                // FileSystemWatcher throws if the folder does not exist yet; the catch then leaves
                // _watcher null, and no live reload happens for this instance.
                _watcher = new FileSystemWatcher(folder, "config.json");
                _watcher.NotifyFilter = NotifyFilters.LastWrite;
                _watcher.Changed += OnFileChanged;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                // Fallback silently if watcher fails
            }
        }

        /// <summary>
        /// Runs on a watcher thread. Invoke blocks that thread until the dispatcher has run the
        /// lambda, so the timer is created on the UI dispatcher and its Tick runs there.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // With no current WPF Application, the change is dropped without a reload.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_debounceTimer == null)
                    {
                        _debounceTimer = new DispatcherTimer();
                        _debounceTimer.Interval = TimeSpan.FromMilliseconds(500);
                        _debounceTimer.Tick += (s, args) =>
                        {
                            // Stopped first so that one burst of writes gives one reload, not a
                            // reload every 500 ms.
                            _debounceTimer.Stop();
                            // Logic to reload and notify
                            LoadConfig();
                            ConfigChanged?.Invoke();
                        };
                    }
                    
                    // Stop then Start resets the countdown: events at 0, 200 and 400 ms produce a
                    // single tick at about 900 ms.
                    _debounceTimer.Stop();
                    _debounceTimer.Start();
                });
            }
        }

        /// <summary>
        /// Opening with FileShare.ReadWrite lets the read succeed while another process holds the
        /// file open for writing.
        /// </summary>
        public void LoadConfig()
        {
            // Retry logic for locking issues
            int retries = 3;
            // Three attempts with a 100 ms sleep between them. Three IOExceptions cost two sleeps,
            // about 200 ms, on the calling thread; that is the UI thread when reached through the
            // debounce timer.
            while (retries > 0)
            {
                try
                {
                    if (File.Exists(_configPath))
                    {
                        // Use FileShare.ReadWrite to ensure we can read even if the service is writing
                        using (var fs = new FileStream(_configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs))
                        {
                            string json = sr.ReadToEnd();
                            var options = new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            };
                            // Case-insensitive matching binds both the PascalCase names SaveConfig
                            // writes and other casings. A document containing just null gives a
                            // fresh AppConfig.
                            Config = JsonSerializer.Deserialize<AppConfig>(json, options) ?? new AppConfig();
                        }
                    }
                    else
                    {
                        // A missing file yields a new AppConfig. If that object has no profiles,
                        // EnsureValidProfiles fills them and saves, which creates the file.
                        Config = new AppConfig();
                    }
                    break; // Success
                }
                catch (IOException)
                {
                    // File locked, wait and retry
                    retries--;
                    // On the third IOException the existing Config is kept; only when none was
                    // ever loaded does it become a new AppConfig with the default profiles.
                    if (retries == 0) 
                    {
                       // Failed to read, keep current or default
                       Config ??= new AppConfig { TdpProfiles = GetDefaultProfiles() };
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                catch (Exception)
                {
                    // JSON error or other, backup bad file and reset
                    try 
                    {
                        // Any other exception, such as a JsonException from malformed content,
                        // copies the current file to config.json.bak, overwriting an earlier
                        // backup. A save during the following repair then replaces the original,
                        // so its content survives only in the backup.
                        if (File.Exists(_configPath))
                        {
                            string backup = _configPath + ".bak";
                            File.Copy(_configPath, backup, true);
                        }
                    }
                    catch {}
                    // Unlike the IOException path, this discards any previously loaded Config.
                    Config = new AppConfig();
                    break; 
                }
            }
            
            // Migration: Fix corrupted profiles (bad ratios)
            EnsureValidProfiles();
        }

        private void EnsureValidProfiles()
        {
            // A null or empty list is replaced by the whole default set, which is saved at once.
            if (Config.TdpProfiles == null || Config.TdpProfiles.Count == 0)
            {
                Config.TdpProfiles = GetDefaultProfiles();
                SaveConfig();
                return;
            }

            bool dirty = false;
            var defaults = GetDefaultProfiles();

            for (int i = 0; i < Config.TdpProfiles.Count; i++)
            {
                var p = Config.TdpProfiles[i];
                bool isBroken = false;

                // Check for logical fallacies or 0 ratios
                if (p.StapmRatio <= 0.01 || p.SlowRatio <= 0.01 || p.FastRatio <= 0.01) isBroken = true; // Invalid 0
                if (p.StapmRatio > p.SlowRatio + 0.01) isBroken = true; // STAPM > Slow
                if (p.SlowRatio > p.FastRatio + 0.01) isBroken = true;  // Slow > Fast
                if (p.ApuRatio > 0.1 && p.ApuRatio < p.FastRatio - 0.01) isBroken = true; // APU < Fast

                if (isBroken)
                {
                    // Replace with proper default if name matches
                    var defaultP = defaults.Find(d => d.Name == p.Name); // Match by name (Turbo, Balanced, etc.)
                    if (defaultP != null)
                    {
                        Config.TdpProfiles[i] = defaultP; // Hard reset to safe defaults
                        dirty = true;
                    }
                }
            }

            // Saves only when something was replaced, so a valid file is not rewritten on every
            // reload.
            if (dirty)
            {
                SaveConfig();
            }
        }

        /// <summary>
        /// Five profiles whose MinPct–MaxPct bands run from 0 to 1.0. Each passes the checks in
        /// EnsureValidProfiles; for example, Eco has 0.85 ≤ 1.0 ≤ 1.25, and its ApuRatio 1.3 is not
        /// below 1.24.
        /// </summary>
        private List<TdpProfileConfig> GetDefaultProfiles()
        {
           return new List<TdpProfileConfig> 
            {
                new TdpProfileConfig { Name = "Super Eco", MinPct = 0, MaxPct = 0.2, StapmRatio = 0.7, SlowRatio = 1.0, FastRatio = 1.0, TempLimit = 75, GpuFreq = 400, ApuRatio = 1.2 },
                new TdpProfileConfig { Name = "Eco", MinPct = 0.21, MaxPct = 0.4, StapmRatio = 0.85, SlowRatio = 1.0, FastRatio = 1.25, TempLimit = 80, GpuFreq = 800, ApuRatio = 1.3 },
                new TdpProfileConfig { Name = "Balanced", MinPct = 0.41, MaxPct = 0.6, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 1.5, TempLimit = 85, GpuFreq = 1200, ApuRatio = 1.5 },
                new TdpProfileConfig { Name = "Performance", MinPct = 0.61, MaxPct = 0.8, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 1.75, TempLimit = 90, GpuFreq = 0, ApuRatio = 1.75 },
                new TdpProfileConfig { Name = "Turbo", MinPct = 0.81, MaxPct = 1.0, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 2.0, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 }
            };
        }

        /// <summary>
        /// Writes indented JSON with the default property names. Errors are logged, not thrown, and
        /// the finally re-enables the watcher even after a failure.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                // Temporarily disable watcher to avoid self-trigger
                if (_watcher != null) _watcher.EnableRaisingEvents = false;

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(Config, options);
                // Creates the settings folder if it is absent, so the first save works on a fresh
                // profile.
                Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
                File.WriteAllText(_configPath, json);
                
                // Explicitly notify listeners that config saved
                ConfigChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[ConfigService] Error saving config: {ex.Message}");
            }
            finally
            {
                // Re-enable watcher
                if (_watcher != null) _watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Once a profile is found past the first step, it is stored under providerName and saved,
        /// so later calls return from the first step without parsing resources. The fallback is
        /// saved too, so a resource entry added later is not picked up for a name that already has
        /// one.
        /// </summary>
        public GyroAxisMapping GetGyroProfile(string providerName, string? lookupName = null)
        {
            // 1. Check User Config (Persisted)
            if (Config.Gyroscope.GyroProfiles.ContainsKey(providerName))
                return Config.Gyroscope.GyroProfiles[providerName];

            // 2. Load from Default JSON
            var jsonProfile = LoadDefaultGyroProfile(providerName, lookupName);
            if (jsonProfile != null)
            {
                // Stored under providerName even when the match came through lookupName.
                Config.Gyroscope.GyroProfiles[providerName] = jsonProfile; // Save default to config
                SaveConfig();
                return jsonProfile;
            }

            // 3. Fallback
            var defaultProfile = new GyroAxisMapping
            {
                PitchAxis="X", PitchInverted=false,
                YawAxis="Y", YawInverted=false,
                RollAxis="Z", RollInverted=false,
                ImageKey = "gamepad"
            };
            Config.Gyroscope.GyroProfiles[providerName] = defaultProfile;
            SaveConfig();
            return defaultProfile;
        }

        /// <summary>
        /// Adds the profile or overwrites the existing entry, then saves the whole config.
        /// </summary>
        public void SaveGyroProfile(string providerName, GyroAxisMapping profile)
        {
            if (Config.Gyroscope.GyroProfiles.ContainsKey(providerName))
                Config.Gyroscope.GyroProfiles[providerName] = profile;
            else
                Config.Gyroscope.GyroProfiles.Add(providerName, profile);
            
            SaveConfig();
        }

        /// <summary>
        /// Returns null when neither resource matches or when reading or parsing throws. Errors are
        /// logged and swallowed, so the caller falls back to the default mapping.
        /// </summary>
        private GyroAxisMapping? LoadDefaultGyroProfile(string providerName, string? lookupName)
        {
             try 
             {
                 string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                 
                 // 1. Try gamepads.json (Priority for Controllers)
                 using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MainApp.Data.gamepads.json"))
                 {
                     // A missing resource stream is skipped rather than treated as an error.
                     if (stream != null)
                     {
                         using (var r = new StreamReader(stream))
                         {
                             string json = r.ReadToEnd();
                             using var doc = System.Text.Json.JsonDocument.Parse(json);
                             
                             if (doc.RootElement.TryGetProperty("Gamepads", out var gamepads))
                             {
                                 foreach (var gp in gamepads.EnumerateArray())
                                 {
                                     // Each gamepad entry needs a Name property; without one,
                                     // GetProperty throws and the whole lookup ends in the catch.
                                     // The first entry in array order whose Name appears
                                     // case-insensitively inside providerName wins; lookupName
                                     // plays no part here.
                                     var name = gp.GetProperty("Name").GetString();
                                     // Match Logic: Driver Name contains Friendly Name
                                     if (!string.IsNullOrEmpty(name) && 
                                         (providerName.Contains(name, StringComparison.OrdinalIgnoreCase)))
                                     {
                                         string img = "gamepad";
                                         // If ImageKey is present but holds JSON null, img becomes
                                         // null.
                                         if (gp.TryGetProperty("ImageKey", out var key)) img = key.GetString();

                                         // A gamepad match always gets non-inverted X/Y/Z axes;
                                         // only the image key comes from the resource.
                                         return new GyroAxisMapping
                                         {
                                             PitchAxis = "X", YawAxis = "Y", RollAxis = "Z",
                                             ImageKey = img
                                         }; 
                                     }
                                 }
                             }
                         }
                     }
                 }

                 // 2. Try devices.json (Fallback for full devices)
                 using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("MainApp.Data.devices.json"))
                 {
                     if (stream != null)
                     {
                         using (var r = new StreamReader(stream))
                         {
                             string json = r.ReadToEnd();
                             using var doc = System.Text.Json.JsonDocument.Parse(json);

                             if (doc.RootElement.TryGetProperty("devices", out var devices))
                             {
                                 foreach (var dev in devices.EnumerateArray())
                                 {
                                     // Missing fields become empty strings.
                                     var commercialName = dev.TryGetProperty("commercialName", out var cn) ? cn.GetString() : "";
                                     var modelId = dev.TryGetProperty("modelId", out var mid) ? mid.GetString() : "";

                                     // Match Logic
                                     bool match = commercialName == providerName;
                                     
                                     // Fallback: Check if lookupName matches ModelId or arguments contain it
                                     if (!match && !string.IsNullOrEmpty(lookupName))
                                     {
                                         // Matching with lookupName is tried in this order: it
                                         // equals commercialName or modelId; commercialName
                                         // contains it; it contains commercialName, both
                                         // case-insensitive. Example: lookupName "Abc Pro 2"
                                         // matches commercialName "ABC Pro" by the last rule. That
                                         // rule requires a non-empty commercialName, since every
                                         // string contains the empty string.
                                         match = commercialName == lookupName || modelId == lookupName;
                                         if (!match && !string.IsNullOrEmpty(lookupName)) match = commercialName.Contains(lookupName, StringComparison.OrdinalIgnoreCase);
                                         if (!match && !string.IsNullOrEmpty(lookupName) && !string.IsNullOrEmpty(commercialName)) match = lookupName.Contains(commercialName, StringComparison.OrdinalIgnoreCase);
                                     }

                                     // A matching device without gyroMapping is skipped, and the
                                     // search goes on.
                                     if (match && dev.TryGetProperty("gyroMapping", out var gm))
                                     {
                                         string img = "gamepad";
                                         // imageKey takes priority; otherwise the image path's
                                         // file name without its extension is used, so
                                         // "images/unit.png" gives "unit".
                                         if (dev.TryGetProperty("imageKey", out var k)) img = k.GetString();
                                         else if (dev.TryGetProperty("imagePath", out var ip) && !string.IsNullOrEmpty(ip.GetString())) img = Path.GetFileNameWithoutExtension(ip.GetString());

                                         // All six gyroMapping fields are required. A missing
                                         // field or a wrong JSON type throws, and the lookup
                                         // returns null through the catch.
                                         return new GyroAxisMapping
                                         {
                                             PitchAxis = gm.GetProperty("pitchAxis").GetString(),
                                             PitchInverted = gm.GetProperty("pitchInverted").GetBoolean(),
                                             YawAxis = gm.GetProperty("yawAxis").GetString(),
                                             YawInverted = gm.GetProperty("yawInverted").GetBoolean(),
                                             RollAxis = gm.GetProperty("rollAxis").GetString(),
                                             RollInverted = gm.GetProperty("rollInverted").GetBoolean(),
                                             ImageKey = img
                                         };
                                     }
                                 }
                             }
                         }
                     }
                 }

                 // Reached only when no entry in either resource produced a mapping.
                 AppLogger.Log($"[ConfigService] Warning: specific profile not found for '{providerName}' (Lookup: '{lookupName}'). Using fallback.");
             }
             catch (Exception ex)
             {
                 AppLogger.Log($"[ConfigService] Error loading default profile for {providerName}: {ex.Message}");
             }
             return null;
        }

    }
}
