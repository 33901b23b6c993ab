/*
 * Holds the virtual controller configuration as one lazily created shared instance whose Config
 * object callers read and change in place. The constructor makes sure a per-user folder exists,
 * copies a bundled default JSON file there when the user has none, and then calls Load. Load reads
 * the user file and fills in lists it lacks. It merges in built-in default mappings, source groups
 * and sources by key, renames two legacy source names, attaches gyro profiles and pushes the
 * result to the backend. SyncToBackend sends the whole config over App.SignalR, then the ids of
 * the active sources. RefreshSources asks the backend which gamepads and motion sources exist and
 * reconciles three groups with the answer.
 */
using MainApp.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace MainApp.Services {
    public class VControllerConfigService {
        /// <summary>
        /// Filled by Instance on first access, so the folder setup, file copy and Load in the
        /// constructor all run at that moment.
        /// </summary>
        private static VControllerConfigService? _instance;
        /// <summary>
        /// Full path of the user's JSON file, fixed once in the constructor; Load reads only this
        /// path.
        /// </summary>
        private readonly string _configPath;

        public static VControllerConfigService Instance =>
            _instance ??= new VControllerConfigService();

        /// <summary>
        /// Starts out null despite the null! marker, and Load's null check depends on that to tell
        /// a first load from a reload.
        /// </summary>
        public VControllerConfig Config { get; private set; } = null!;

        private VControllerConfigService() {
            // User folder: %AppData%\AmdHandheldControl
            var userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            if (!Directory.Exists(userFolder)) {
                Directory.CreateDirectory(userFolder);
            }
            
            _configPath = Path.Combine(userFolder, "vcontroller_config.json");
            
            // Copy from defaults if user file doesn't exist
            var defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "vcontroller_config.json");
            // The copy happens only when a bundled default exists and the user has no file yet, so
            // an existing user file is never overwritten; a failed copy is swallowed and Load then
            // falls back to the defaults built in code.
            if (File.Exists(defaultPath) && !File.Exists(_configPath)) {
                try {
                    File.Copy(defaultPath, _configPath);
                } catch (Exception) { }
            }
            
            Load();
        }

        public void Load() {
            // Any read or parse failure, and a missing file, leave this null.
            VControllerConfig? loadedConfig = null;
            try {
                if (File.Exists(_configPath)) {
                    var json = File.ReadAllText(_configPath);
                    loadedConfig = JsonSerializer.Deserialize<VControllerConfig>(json);
                }
            } catch (Exception) { }

            // A null result keeps whatever Config already holds, so calling Load again after the
            // file turned bad keeps the previous in-memory config and merges into it.
            if (loadedConfig != null) {
                Config = loadedConfig;
            }
            
            // Only a first load without a usable file takes the built-in defaults; that branch
            // skips merging, gyro profile loading and the backend sync done below.
            if (Config == null) {
                Config = CreateDefaultConfig();
            } else {
                // Ensure default source groups exist
                var defaultConfig = CreateDefaultConfig();
                bool changed = false;

                // Deserialized JSON can leave any of these lists null, and the merge loops below
                // would throw on a null list.
                if (Config.Mappings == null) Config.Mappings = new List<InputMapping>();
                if (Config.SourceGroups == null) Config.SourceGroups = new List<InputSourceGroup>();
                if (Config.CustomControls == null) Config.CustomControls = new List<CustomControl>();
                if (Config.OutputMappings == null) Config.OutputMappings = new List<OutputMapping>();

                // Ensure all default mappings exist
                foreach (var defMap in defaultConfig.Mappings) {
                    // Mappings are matched by VControlId: existing user mappings stay as they are
                    // and only missing ids are appended. For example, a file holding 20 of the 27
                    // default ids gains the other 7.
                    if (!Config.Mappings.Exists((m) => m.VControlId == defMap.VControlId)) {
                        Config.Mappings.Add(defMap);
                        changed = true;
                    }
                }

                // Groups are matched by Name. A missing group is added whole, while an existing
                // group only gains default sources whose Id it lacks, so the user's IsEnabled
                // choices on present sources survive.
                foreach (var defGroup in defaultConfig.SourceGroups) {
                    var group = Config.SourceGroups.Find((g) => g.Name == defGroup.Name);
                    if (group == null) {
                        Config.SourceGroups.Add(defGroup);
                        changed = true;
                    } else {
                        // Ensure all default sources exist in this group
                        foreach (var defSource in defGroup.Sources) {
                            if (!group.Sources.Exists((s) => s.Id == defSource.Id)) {
                                group.Sources.Add(defSource);
                                changed = true;
                            }
                        }
                    }
                }
                
                // Saves once after all merge additions rather than per addition.
                if (changed) {
                    Save();
                }

                // Rename if existing config uses old naming
                var keyboardGroup = Config.SourceGroups.Find((g) => g.Name == "Keyboard");
                if (keyboardGroup != null) {
                    var virtualKb = keyboardGroup.Sources.Find((x) => x.Id == "Keyboard");
                    if (virtualKb != null && virtualKb.Name == "Keyboard") {
                        virtualKb.Name = "System Keyboard";
                        Save();
                    }
                }

                // Same rename rule as the keyboard step: only the Name of the source with Id
                // "Mouse" changes.
                var mouseGroup = Config.SourceGroups.Find((g) => g.Name == "Mouse");
                if (mouseGroup != null) {
                    var systemMouse = mouseGroup.Sources.Find((x) => x.Id == "Mouse");
                    if (systemMouse != null && systemMouse.Name == "Mouse") {
                        systemMouse.Name = "System Mouse";
                        Save();
                    }
                }
                // Ensure gyro profiles are loaded for UI/State
                Config.GyroProfiles = GyroProfileManager.Instance.LoadProfiles();
                // A missing or empty active profile id falls back to "0".
                if (string.IsNullOrEmpty(Config.ActiveGyroProfileId)) {
                    Config.ActiveGyroProfileId = "0";
                }

                SyncToBackend();
            }
        }

        /// <summary>
        /// Null is ignored; the new object is neither saved nor synced here, so a caller must call
        /// Save or SyncToBackend to push it.
        /// </summary>
        public void UpdateConfig(VControllerConfig newConfig) {
            if (newConfig == null) return;
            Config = newConfig;
        }

        /// <summary>
        /// Save only runs SyncToBackend and swallows any exception, so callers always see the task
        /// complete without error.
        /// </summary>
        public async Task Save() {
            try {
                await SyncToBackend();
            } catch (Exception) { }
        }

        /// <summary>
        /// Returns early when Config is null. Otherwise it sends the full config first, then the
        /// active source ids; exceptions from either call reach the caller.
        /// </summary>
        public async Task SyncToBackend() {
            if (Config == null) return;
            
            await App.SignalR.UpdateVControllerConfig(Config);
            
            // Also sync active sources
            var activeSources = new List<string>();
            // A source counts as active only when both its group and the source itself are
            // enabled. For example, a disabled Gyroscope group keeps "Gyro_Any" out of the list
            // even though that source is enabled.
            foreach (var group in Config.SourceGroups) {
                if (group.IsEnabled) {
                    foreach (var source in group.Sources) {
                        if (source.IsEnabled) {
                            activeSources.Add(source.Id);
                        }
                    }
                }
            }
            await App.SignalR.SetActiveSources(activeSources);
        }

        /// <summary>
        /// Builds five groups, each holding one enabled, connected source, plus one mapping for
        /// each of the 27 standard control ids.
        /// </summary>
        private VControllerConfig CreateDefaultConfig() {
            var config = new VControllerConfig();
            
            // Create default source groups
            config.SourceGroups.Add(new InputSourceGroup {
                Name = "Gamepad", Icon = "\uE7FC",
                Sources = new List<VControllerInputSource> {
                    new VControllerInputSource { Id = "Gamepad_Any", Name = "Gamepad (Any)", Type = "Gamepad", Icon = "\uE7FC", IsEnabled = true, IsConnected = true },
                }
            });

            config.SourceGroups.Add(new InputSourceGroup {
                Name = "Gyroscope", Icon = "\uE7AD",
                Sources = new List<VControllerInputSource> {
                    new VControllerInputSource { Id = "Gyro_Any", Name = "Gyroscope (Any)", Type = "Gyroscope", Icon = "\uE7AD", IsEnabled = true, IsConnected = true },
                }
            });

            config.SourceGroups.Add(new InputSourceGroup {
                Name = "Accelerometer", Icon = "\uE9D9",
                Sources = new List<VControllerInputSource> {
                    new VControllerInputSource { Id = "Accel_Any", Name = "Accelerometer (Any)", Type = "Accelerometer", Icon = "\uE9D9", IsEnabled = true, IsConnected = true },
                }
            });
            
            // Both the Id and the Name of the default keyboard source are "System Keyboard"; the
            // same holds for the mouse below.
            config.SourceGroups.Add(new InputSourceGroup {
                Name = "Keyboard", Icon = "\uE765",
                Sources = new List<VControllerInputSource> {
                    new VControllerInputSource { Id = "System Keyboard", Name = "System Keyboard", Type = "Keyboard", Icon = "\uE765", IsEnabled = true, IsConnected = true },
                }
            });

            config.SourceGroups.Add(new InputSourceGroup {
                Name = "Mouse", Icon = "\uE962",
                Sources = new List<VControllerInputSource> {
                    new VControllerInputSource { Id = "System Mouse", Name = "System Mouse", Type = "Mouse", Icon = "\uE962", IsEnabled = true, IsConnected = true },
                }
            });
            
            // Create default mappings for standard Gamepad buttons
            var standardButtons = new[] {
                "Button_A", "Button_B", "Button_X", "Button_Y",
                "Start", "Back", "Guide", "LeftShoulder", "RightShoulder", "LeftTrigger", "RightTrigger",
                "LStick_Click", "RStick_Click",
                "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right",
                "LeftStick_X-", "LeftStick_X+", "LeftStick_Y-", "LeftStick_Y+", // LS Bidirectional
                "RightStick_X-", "RightStick_X+", "RightStick_Y-", "RightStick_Y+", // RS Bidirectional
                "ActivateGyro", "ToggleGyro"
            };
            
            // Each mapping points a control id at the gamepad value of the same name, for example
            // "DPad_Up" to "DPad_Up".
            foreach (var btn in standardButtons) {
                config.Mappings.Add(new InputMapping {
                    VControlId = btn,
                    GamepadValue = btn  // Map to same button name
                });
            }
            
            return config;
        }

        /// <summary>
        /// Changes Config in place but neither saves nor syncs it. The whole body sits in one try,
        /// so a failure partway through keeps the changes made so far and skips the rest.
        /// </summary>
        public async Task RefreshSources() {
            if (Config == null) return;

            try {
                // 1. Get Gamepads
                var gamepads = await App.SignalR.GetGamepads();
                // Groups are found by Name; if a group with that name is absent, its part of the
                // refresh is skipped.
                var gamepadGroup = Config.SourceGroups.Find(g => g.Name == "Gamepad");
                if (gamepadGroup != null) {
                    // Remove old "internal_sensor" hardcoded source
                    gamepadGroup.Sources.RemoveAll(s => s.Id == "internal_sensor");
                    
                    // Ensure Gamepad (Any) exists
                    var any = gamepadGroup.Sources.Find(s => s.Id == "Gamepad_Any");
                    // Recreates the placeholder when it is missing; inserting at index 0 keeps it
                    // first in the list.
                    if (any == null) {
                        any = new VControllerInputSource { Id = "Gamepad_Any", Name = "Gamepad (Any)", Type = "Gamepad", Icon = "\uE7FC", IsEnabled = true, IsConnected = true };
                        gamepadGroup.Sources.Insert(0, any);
                    }
                    any.IsConnected = true;

                    // Track currently connected IDs
                    if (gamepads != null) {
                        var currentIds = new HashSet<string>();
                        // Items are handled as dynamic because they may arrive as JsonElement
                        // values or as other objects.
                        foreach (dynamic gp in gamepads) {
                            string id = ""; string name = "Unknown";
                            
                            // Handle both JsonElement and dynamic
                            if (gp is JsonElement jsonElement) {
                                // Tries the camelCase property name first and then the PascalCase
                                // one; when neither is present the id stays empty and the item is
                                // skipped below.
                                if (jsonElement.TryGetProperty("id", out var idv) || jsonElement.TryGetProperty("Id", out idv)) id = idv.ToString();
                                if (jsonElement.TryGetProperty("displayName", out var dnv) || jsonElement.TryGetProperty("DisplayName", out dnv)) name = dnv.ToString();
                            } else {
                                // Dynamic member access; a missing member raises a binder
                                // exception, which the outer catch takes, ending the whole
                                // refresh.
                                id = gp.Id?.ToString() ?? "";
                                name = gp.DisplayName?.ToString() ?? "Unknown";
                            }

                            // Empty ids are neither tracked nor added. A known source gets its
                            // connection flag and display name updated but keeps its IsEnabled; an
                            // unknown one is added enabled.
                            if (!string.IsNullOrEmpty(id)) {
                                currentIds.Add(id);
                                var source = gamepadGroup.Sources.Find(s => s.Id == id);
                                if (source != null) {
                                    source.IsConnected = true;
                                    source.Name = name;
                                } else {
                                    gamepadGroup.Sources.Add(new VControllerInputSource {
                                        Id = id, Name = name, Type = "Gamepad", Icon = "\uE7FC",
                                        IsEnabled = true, IsConnected = true
                                    });
                                }
                            }
                        }
                        // Remove sources that are no longer present
                        gamepadGroup.Sources.RemoveAll(s => s.Id != "Gamepad_Any" && !currentIds.Contains(s.Id));
                    }
                }

                // 2. Get Motion Sources (Gyro/Accel)
                var inputSources = await App.SignalR.GetInputSources();
                if (inputSources != null) {
                    // The reported sources are copied into a list that both the gyroscope loop and
                    // the accelerometer loop go through.
                    var sources = new List<dynamic>(inputSources);
                    // Gyro
                    var gyroGroup = Config.SourceGroups.Find(g => g.Name == "Gyroscope");
                    if (gyroGroup != null) {
                        // Ensure Gyro (Any) exists
                        var any = gyroGroup.Sources.Find(s => s.Id == "Gyro_Any");
                        if (any == null) {
                            any = new VControllerInputSource { Id = "Gyro_Any", Name = "Gyroscope (Any)", Type = "Gyroscope", Icon = "\uE7AD", IsEnabled = true, IsConnected = true };
                            gyroGroup.Sources.Insert(0, any);
                        }
                        any.IsConnected = true;

                        // Track connected IDs
                        var currentIds = new HashSet<string>();

                        // Add hardware/driver sources
                        foreach (var src in sources) {
                            bool hasMotion = false; string id = ""; string name = "";
                            try {
                                // The cast and the member reads sit in their own try, so an item
                                // lacking HasMotion, Id or Name, or whose HasMotion is not a bool,
                                // is skipped instead of ending the refresh.
                                hasMotion = (bool)src.HasMotion;
                                id = src.Id;
                                name = src.Name;
                            } catch { continue; }
                            // Only sources with motion count, and the accelerometer loop applies
                            // the same test, so a motion device shows up in both groups.
                            if (hasMotion) {
                                currentIds.Add(id);
                                var source = gyroGroup.Sources.Find(s => s.Id == id);
                                if (source != null) {
                                    source.IsConnected = true;
                                    source.Name = name;
                                } else {
                                    gyroGroup.Sources.Add(new VControllerInputSource {
                                        Id = id, Name = name, Type = "Gyroscope", Icon = "\uE7AD",
                                        IsEnabled = true, IsConnected = true
                                    });
                                }
                            }
                        }
                        // Remove stale sources
                        gyroGroup.Sources.RemoveAll(s => s.Id != "Gyro_Any" && !currentIds.Contains(s.Id));
                    }

                    // Accel
                    var accelGroup = Config.SourceGroups.Find(g => g.Name == "Accelerometer");
                    if (accelGroup != null) {
                        // Ensure Accel (Any) exists
                        var any = accelGroup.Sources.Find(s => s.Id == "Accel_Any");
                        if (any == null) {
                            any = new VControllerInputSource { Id = "Accel_Any", Name = "Accelerometer (Any)", Type = "Accelerometer", Icon = "\uE9D9", IsEnabled = true, IsConnected = true };
                            accelGroup.Sources.Insert(0, any);
                        }
                        any.IsConnected = true;
                        
                        // Track connected IDs
                        var currentIds = new HashSet<string>();

                        // Repeats the gyroscope pass over the same source list, with the
                        // Accelerometer type and the "Accel_Any" placeholder.
                        foreach (var src in sources) {
                            bool hasMotion = false; string id = ""; string name = "";
                            try {
                                hasMotion = (bool)src.HasMotion;
                                id = src.Id;
                                name = src.Name;
                            } catch { continue; }
                            if (hasMotion) {
                                currentIds.Add(id);
                                var source = accelGroup.Sources.Find(s => s.Id == id);
                                if (source != null) {
                                    source.IsConnected = true;
                                    source.Name = name;
                                } else {
                                    accelGroup.Sources.Add(new VControllerInputSource {
                                        Id = id, Name = name, Type = "Accelerometer", Icon = "\uE9D9",
                                        IsEnabled = true, IsConnected = true
                                    });
                                }
                            }
                        }
                        // Remove stale sources
                        accelGroup.Sources.RemoveAll(s => s.Id != "Accel_Any" && !currentIds.Contains(s.Id));
                    }
                }
            } catch (Exception) {
                // Ignored - backend might be busy
            }
        }
    }
}
