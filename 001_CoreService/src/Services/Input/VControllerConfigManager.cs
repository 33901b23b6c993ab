/*
 * Keeps the virtual-controller configuration in a JSON file under the user's roaming application
 * data folder. It loads the file on construction, fills in defaults, repairs missing pad-control
 * mappings and writes the result back. Alongside the config it tracks which input sources count as
 * active: RefreshActiveSources filters hardware ids reported through SetActiveSources against the
 * enabled source groups, and adds enabled keyboard and mouse sources from the config alone. The
 * setters for groups, sources, gyro and output profiles edit the shared config object in place and
 * save it. They then signal listeners through the ConfigChanged or ConfigReloaded events, or
 * through SignalR broadcasts to all hub clients. Output profiles live in an OutputProfileManager
 * this class creates itself, and selecting one copies its mappings into the config's
 * OutputMappings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using CoreService.Models;
using Microsoft.AspNetCore.SignalR;
using CoreService.Hubs;

namespace CoreService.Services.Input
{
    public class VControllerConfigManager
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IHubContext<InputHub> _hubContext;
        /// <summary>
        /// Created by the constructor, not injected; every profile read, save and delete below goes
        /// through this one instance.
        /// </summary>
        private readonly OutputProfileManager _outputProfileManager;

        private readonly string _configPath;
        /// <summary>
        /// Null until the first load succeeds, and most setters below return early while it is
        /// null. UpdateConfig replaces it wholesale, while the other setters edit this same object
        /// in place, so anyone holding Config sees those later edits.
        /// </summary>
        private VControllerConfig _config;
        
        // Exposed for Soul to read current state; Property now stores HashSet for fast lookup
        public HashSet<string> ActiveSources { get; private set; } = new HashSet<string>();
        
        // Keeps track of what is actually connected, before applying Group logic
        private HashSet<string> _connectedSources = new HashSet<string>();

        // Public Getter
        public VControllerConfig Config => _config;
        /// <summary>
        /// The config with the names of vcontroller_config.json (PascalCase), as the overlay reads
        /// it (SourceGroups, OutputMappings); the hub's own JSON would camelCase them.
        /// </summary>
        public JsonElement ConfigJson => JsonSerializer.SerializeToElement(_config);
        /// <summary>
        /// Raised only from UpdateConfig, before RepairConfig runs and before the save, so handlers
        /// see the config before missing pad controls are filled in.
        /// </summary>
        public event Action ConfigReloaded;
        /// <summary>
        /// Raised by every RefreshActiveSources call and by SetActiveGyroProfile, with this manager
        /// as sender; SetGyroToggled and the output-profile setters do not raise it.
        /// </summary>
        public event EventHandler ConfigChanged;

        /// <summary>
        /// The folder is created before loading so that SaveConfig, which UpdateConfig calls during
        /// this load, can write the file even on first run. No handler can be attached yet, so the
        /// ConfigReloaded raised during this load reaches no one, while the hub message from
        /// RefreshActiveSources may still go out if the loaded config yields active sources.
        /// </summary>
        public VControllerConfigManager(Microsoft.Extensions.Logging.ILogger logger, IHubContext<InputHub> hubContext)
        {
            _logger = logger;
            _hubContext = hubContext;
            _outputProfileManager = new OutputProfileManager();
            
            // Resolve Config Path (AppData/Roaming/AmdHandheldControl/vcontroller_config.json)
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string configDir = Path.Combine(appData, "AmdHandheldControl");
            
            if (!Directory.Exists(configDir)) Directory.CreateDirectory(configDir);
            
            _configPath = Path.Combine(configDir, "vcontroller_config.json");
            
            LoadConfigFromFile();
        }

        public void LoadConfigFromFile()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // Deserialization uses default options, so the file must carry the same
                    // property names SaveConfig writes; a file holding just null is skipped and
                    // leaves the current config as it is.
                    var config = JsonSerializer.Deserialize<VControllerConfig>(json);
                    if (config != null)
                    {
                        // UpdateConfig also saves, so a successful load rewrites the file with
                        // defaults and repairs applied.
                        UpdateConfig(config); // Process and set as active
                        Console.WriteLine($"[VControllerConfigManager] Loaded config from {_configPath}");
                    }
                }
                else
                {
                    Console.WriteLine("[VControllerConfigManager] Config file not found. Generating Defaults.");
                    UpdateConfig(new VControllerConfig()); // Triggers ApplyDefaults
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VControllerConfigManager] Failed to load config: {ex.Message}");
                // Only a failure while no config exists falls back to defaults; a reload that
                // fails after a good one keeps the earlier config. This path skips ConfigReloaded,
                // RepairConfig and the save.
                if (_config == null)
                {
                    // Use in-memory defaults so the service keeps working; the file is left as it is
                    _config = new VControllerConfig();
                    ApplyDefaults(_config);
                    RefreshActiveSources();
                }
            }
        }

        /// <summary>
        /// Order matters here: lists are made non-null and defaults filled before the config
        /// becomes current, then sources are recomputed against the new groups, listeners are told,
        /// and RepairConfig adds any missing pad controls. The result is saved whether or not the
        /// repair changed anything. Defaults run only when Mappings is empty, so a config that has
        /// mappings but no SourceGroups keeps null groups and yields no active sources.
        /// </summary>
        public void UpdateConfig(VControllerConfig config)
        {
            // 0. Ensure Lists are initialized
            if (config.Mappings == null) config.Mappings = new List<InputMapping>();
            
            if (config.OutputMappings == null) config.OutputMappings = new List<OutputMapping>();

            // APPLY DEFAULTS IF EMPTY
            if (config.Mappings.Count == 0)
            {
                // Mappings is empty at this point, so the defaults appended here cannot duplicate
                // existing entries.
                ApplyDefaults(config);
            }
            
            _config = config;

            RefreshActiveSources();
            Console.WriteLine($"[VControllerConfigManager] Config Updated & Sources Synced. Active Count: {ActiveSources.Count}");
            
            ConfigReloaded?.Invoke();

            // AUTO-REPAIR: Check for missing mappings on load
            if (RepairConfig(_config))
            {
                Console.WriteLine($"[VControllerConfigManager] Config Repaired immediately.");
            }

            SaveConfig();
        }

        /// <summary>
        /// Fills three things independently: source groups only when there are none, the
        /// CustomToggleGyro control only when no control has that name, and the default mappings
        /// unconditionally. The starting Gamepad group is enabled but holds no sources. Keyboard
        /// and Mouse hold enabled system sources inside disabled groups, so neither counts as
        /// active until its group is switched on.
        /// </summary>
        private void ApplyDefaults(VControllerConfig config)
        {
            // Populate Source Groups if empty
            if (config.SourceGroups == null || config.SourceGroups.Count == 0)
            {
                config.SourceGroups = new List<InputSourceGroup>
                {
                    new InputSourceGroup { Name="Gamepad", Icon="", IsEnabled=true, Sources = new List<VControllerInputSource>() },
                    new InputSourceGroup { Name="Keyboard", Icon="", IsEnabled=false, Sources = new List<VControllerInputSource> { new VControllerInputSource { Id = "System Keyboard", Name = "System Keyboard", Icon = "", Type = "Keyboard", IsEnabled = true } } },
                    new InputSourceGroup { Name="Mouse", Icon="", IsEnabled=false, Sources = new List<VControllerInputSource> { new VControllerInputSource { Id = "System Mouse", Name = "System Mouse", Icon = "", Type = "Mouse", IsEnabled = true } } }
                };
            }

            if (config.CustomControls == null) config.CustomControls = new List<CustomControl>();

            // Ensure Internal Custom Controls Exist
            if (!config.CustomControls.Any(c => c.Name == "CustomToggleGyro"))
            {
                config.CustomControls.Add(new CustomControl { 
                    Name = "CustomToggleGyro", 
                    Activator = "Back+LeftTrigger_PseudoDigital", 
                    Passthrough = true 
                });
            }

            // The first 25 entries cover exactly the ids in Controls, each mapped to itself on the
            // pad and to a key on the keyboard, so RepairConfig finds nothing to add after
            // defaults. ToggleGyro refers by name to the CustomToggleGyro control added above, and
            // the two accelerometer entries carry only AccelValue.
            var defaults = new List<InputMapping>
            {
                // Direct 1:1 Map (For Calibration)
                new InputMapping { VControlId = "Button_A", GamepadValue = "Button_A", KeyboardValue = "Space" },
                new InputMapping { VControlId = "Button_B", GamepadValue = "Button_B", KeyboardValue = "LeftCtrl" },
                new InputMapping { VControlId = "Button_X", GamepadValue = "Button_X", KeyboardValue = "LeftAlt" },
                new InputMapping { VControlId = "Button_Y", GamepadValue = "Button_Y", KeyboardValue = "LeftShift" },
                new InputMapping { VControlId = "LeftShoulder", GamepadValue = "LeftShoulder", KeyboardValue = "Q" },
                new InputMapping { VControlId = "RightShoulder", GamepadValue = "RightShoulder", KeyboardValue = "E" },
                new InputMapping { VControlId = "LeftTrigger", GamepadValue = "LeftTrigger", KeyboardValue = "D1" },
                new InputMapping { VControlId = "RightTrigger", GamepadValue = "RightTrigger", KeyboardValue = "D2" },
                new InputMapping { VControlId = "LStick_Click", GamepadValue = "LStick_Click", KeyboardValue = "Z" },
                new InputMapping { VControlId = "RStick_Click", GamepadValue = "RStick_Click", KeyboardValue = "C" },
                new InputMapping { VControlId = "Start", GamepadValue = "Start", KeyboardValue = "Return" },
                new InputMapping { VControlId = "Back", GamepadValue = "Back", KeyboardValue = "Tab" },
                new InputMapping { VControlId = "Guide", GamepadValue = "Guide", KeyboardValue = "Home" },
                
                new InputMapping { VControlId = "LeftStick_Y+", GamepadValue = "LeftStick_Y+", KeyboardValue = "W" },
                new InputMapping { VControlId = "LeftStick_Y-", GamepadValue = "LeftStick_Y-", KeyboardValue = "S" },
                new InputMapping { VControlId = "LeftStick_X-", GamepadValue = "LeftStick_X-", KeyboardValue = "A" },
                new InputMapping { VControlId = "LeftStick_X+", GamepadValue = "LeftStick_X+", KeyboardValue = "D" },
                new InputMapping { VControlId = "RightStick_Y+", GamepadValue = "RightStick_Y+", KeyboardValue = "I" },
                new InputMapping { VControlId = "RightStick_Y-", GamepadValue = "RightStick_Y-", KeyboardValue = "K" },
                new InputMapping { VControlId = "RightStick_X-", GamepadValue = "RightStick_X-", KeyboardValue = "J" },
                new InputMapping { VControlId = "RightStick_X+", GamepadValue = "RightStick_X+", KeyboardValue = "L" },
                
                new InputMapping { VControlId = "DPad_Up", GamepadValue = "DPad_Up", KeyboardValue = "Up" },
                new InputMapping { VControlId = "DPad_Down", GamepadValue = "DPad_Down", KeyboardValue = "Down" },
                new InputMapping { VControlId = "DPad_Left", GamepadValue = "DPad_Left", KeyboardValue = "Left" },
                new InputMapping { VControlId = "DPad_Right", GamepadValue = "DPad_Right", KeyboardValue = "Right" },
                
                // Combo / Custom Actions
                new InputMapping { VControlId = "ActivateGyro", GamepadValue = "LeftTrigger_PreAnalog" },
                // CUSTOM TOGGLE
                new InputMapping { VControlId = "ToggleGyro", CustomControlValue = "CustomToggleGyro" },
                
new InputMapping { VControlId = "Accel_Tap", AccelValue = "Tap" },
                new InputMapping { VControlId = "Accel_Shake", AccelValue = "Shake" }
            };

            config.Mappings.AddRange(defaults);
        }

        /// <summary>
        /// Replaces the record of connected hardware, with duplicate ids collapsed by the set, and
        /// recomputes ActiveSources. Nothing is saved, because the connected list is not part of
        /// the config. Ids reported here that no group lists become active only through the
        /// category rules in RefreshActiveSources.
        /// </summary>
        public void SetActiveSources(List<string> sourceIds)
        {
            _connectedSources = new HashSet<string>(sourceIds);
            RefreshActiveSources();
        }

        /// <summary>
        /// An exact id match wins first; otherwise the five category names match by substring using
        /// ordinal, case-sensitive Contains, so "internal_sensor" does not count as "Sensor".
        /// Example: with ActiveSources {"XInput_1"}, IsSourceActive("Gamepad") is true, while
        /// IsSourceActive("XInput") is false because it is neither an exact id nor a category. An
        /// id containing "Sensor" counts for both Gyroscope and Accelerometer.
        /// </summary>
        public bool IsSourceActive(string sourceId)
        {
            if (ActiveSources.Contains(sourceId)) return true;

            // Fuzzy Match for Categories
            if (sourceId == "Gamepad") 
                return ActiveSources.Any(s => s.StartsWith("Gamepad") || s.Contains("XInput") || s.Contains("DualSense") || s.Contains("Controller")); // Generous catch-all for device types
            
            if (sourceId == "Gyroscope") // Handles IMU or MoboSensors
                return ActiveSources.Any(s => s.Contains("Gyro") || s.Contains("Sensor") || s.Contains("Mobo")); 

            if (sourceId == "Accelerometer")
                return ActiveSources.Any(s => s.Contains("Accel") || s.Contains("Sensor") || s.Contains("Mobo"));
            
            if (sourceId == "Keyboard")
                return ActiveSources.Any(s => s.Contains("Keyboard") || s.Contains("Key"));

            if (sourceId == "Mouse")
                return ActiveSources.Any(s => s.Contains("Mouse"));

            return false;
        }

        /// <summary>
        /// Builds a fresh set from two inputs: connected hardware ids that pass the group rules,
        /// and enabled Keyboard or Mouse sources in enabled groups, which need no hardware report.
        /// With no config or no SourceGroups, the result is empty. The new set replaces
        /// ActiveSources rather than editing it, so a reference taken earlier keeps the old
        /// contents.
        /// </summary>
        private void RefreshActiveSources()
        {
            var validSources = new HashSet<string>();

            if (_config != null && _config.SourceGroups != null)
            {
                // 1. Process Physical Sources (Hardware Detected)
                foreach (var srcId in _connectedSources)
                {
                    // Check if explicitly defined in a group
                    bool isExplicitlyConfigured = false;
                    foreach(var group in _config.SourceGroups) {
                        // A match needs both the source and its group enabled; a source that is
                        // listed but disabled finds no match here and still falls through to the
                        // category check below.
                        if(group.Sources.Any(s => s.Id == srcId && s.IsEnabled && group.IsEnabled)) {
                            isExplicitlyConfigured = true;
                            break;
                        }
                    }

                    // IF NOT Configured, check "Default Enabled Groups" (Implicit Inclusion)
                    // This ensures new hardware appears if the Group is ON (e.g. Hardware -> Gyroscope group is checked by default)
                    if (!isExplicitlyConfigured)
                    {
                        string category = "";
                        // Branch order decides overlaps: an id holding both "Gyro" and "Accel"
                        // goes to Gyroscope. An id matching none of these, such as the lowercase
                        // "internal_sensor", gets no category and stays inactive unless a group
                        // lists it explicitly. "Controller" alone does not give the Gamepad
                        // category here, unlike in IsSourceActive.
                        if (srcId.StartsWith("Gamepad") || srcId.Contains("XInput") || srcId.Contains("DualSense")) category = "Gamepad";
                        else if (srcId.Contains("Gyro") || srcId.Contains("Sensor")) category = "Gyroscope"; // Usually sensors are named Gyro... or we guess
                        else if (srcId.Contains("Accel")) category = "Accelerometer";
                        
                        if (!string.IsNullOrEmpty(category))
                        {
                            // The first group whose name equals the category ignoring case, or
                            // contains it case-sensitively, decides. Example: a connected
                            // "DualSense_2" with an enabled group named "Gamepad" is admitted even
                            // though no group lists it.
                            var group = _config.SourceGroups.FirstOrDefault(g => g.Name.Equals(category, StringComparison.OrdinalIgnoreCase) || g.Name.Contains(category));
                            if (group != null && group.IsEnabled)
                            {
                                isExplicitlyConfigured = true; // Implicitly Allowed
                            }
                        }
                    }

                    if (isExplicitlyConfigured) validSources.Add(srcId);
                }

                // 2. Add Virtual/System Sources (Keyboard/Mouse) if their Group is Enabled
                // These don't come from hardware probes usually, so we verify them from config
                foreach(var group in _config.SourceGroups)
                {
                    if (!group.IsEnabled) continue;

                    foreach(var s in group.Sources)
                    {
                        if (!s.IsEnabled) continue;
                        
                        // Treat Keyboard/Mouse as always "Active" if enabled in config
                        if (s.Type == "Keyboard" || s.Type == "Mouse")
                        {
                            validSources.Add(s.Id);
                        }
                    }
                }
            }

            // The apps reload their source lists on this message and push their config back
            // (UpdateVControllerConfig, SetActiveSources), so it goes out only when the set really
            // changed. Fire-and-forget: a send failure is not seen here.
            if (!validSources.SetEquals(ActiveSources)) _hubContext.Clients.All.SendAsync("InputSourcesChanged");

            ActiveSources = validSources;
            // Raised on every refresh, even when the set is unchanged, unlike the hub message
            // above.
            NotifyConfigChanged();
        }

        private void NotifyConfigChanged()
        {
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves and raises ConfigChanged but sends no hub message, the reverse of SetGyroToggled.
        /// The id is stored as given, without checking that such a profile exists.
        /// </summary>
        public void SetActiveGyroProfile(string profileId)
        {
            if (_config == null) return;
            _config.ActiveGyroProfileId = profileId;
            SaveConfig();
            NotifyConfigChanged();

            // DEBUG: Check loaded Custom Controls
            if (_config.CustomControls.Count > 0)
            {
                Console.WriteLine($"[VControllerConfigManager] Config has {_config.CustomControls.Count} Custom Controls loaded.");
                foreach (var cc in _config.CustomControls)
                {
                    Console.WriteLine($"   - {cc.Name}: {cc.Activator}");
                }
            }
        }

        /// <summary>
        /// Null, empty or "0" selects the fallback: the profile named "Default", else the first
        /// stored profile, else a new "Default" with a fresh Guid that is saved to the profile
        /// manager. Any other id must exist there; an unknown id changes, saves and broadcasts
        /// nothing. On success the profile's mappings go into a new list, so adding or removing
        /// entries in OutputMappings later leaves the profile's own list alone.
        /// </summary>
        public void SetActiveOutputProfile(string profileId)
        {
            if (_config == null) return;
            
            // Allow Clearing (None)
            if (string.IsNullOrEmpty(profileId) || profileId == "0") 
            {
                // Fallback to Default 
                var profiles = _outputProfileManager.GetProfiles();
                var defaultProfile = profiles.FirstOrDefault(p => p.Name == "Default") ?? profiles.FirstOrDefault();
                 
                if (defaultProfile == null)
                {
                     defaultProfile = new OutputProfile { Id = Guid.NewGuid().ToString(), Name = "Default" };
                     _outputProfileManager.SaveProfile(defaultProfile);
                }
                 
                if (defaultProfile != null)
                {
                    _config.ActiveOutputProfileId = defaultProfile.Id;
                    _config.OutputMappings = new List<OutputMapping>(defaultProfile.Mappings);
                    SaveConfig(); // Persist selection
                    _hubContext.Clients.All.SendAsync("VControllerConfigUpdated", ConfigJson);
                }
                return;
            }

            var profile = _outputProfileManager.GetProfile(profileId);
            if (profile != null)
            {
                _config.ActiveOutputProfileId = profile.Id;
                // This makes the 'OutputMappings' list match the selected Profile's mapping
                _config.OutputMappings = new List<OutputMapping>(profile.Mappings);
                SaveConfig(); // Persist
                
                // Broadcast change to ensure FE picks it up immediately
                _hubContext.Clients.All.SendAsync("VControllerConfigUpdated", ConfigJson);
            }
        }

        public List<OutputProfile> GetOutputProfiles()
        {
            return _outputProfileManager.GetProfiles();
        }

        /// <summary>
        /// A profile qualifies when at least one of its mappings has a TriggerId starting with
        /// "Gyro_", ignoring case, and any of the four actions set. Example: a mapping with
        /// TriggerId "gyro_Left" and only MouseAction set qualifies; one with TriggerId "Gyro_Left"
        /// and no action does not. If an exception occurs, it is logged and the profiles collected
        /// so far are returned.
        /// </summary>
        public List<OutputProfile> GetGyroReadyProfiles()
        {
            var all = _outputProfileManager.GetProfiles();
            var gyroReady = new List<OutputProfile>();

            try
            {
                foreach (var profile in all)
                {
                    bool isTrick = false;
                    if (profile.Mappings != null)
                    {
                        foreach (var m in profile.Mappings) {
                            // Check for Gyro Trick: Triggered by Gyro_ AND has an output action
                            bool isGyroTrigger = !string.IsNullOrEmpty(m.TriggerId) && m.TriggerId.StartsWith("Gyro_", StringComparison.OrdinalIgnoreCase);
                            
                            bool hasOutput = !string.IsNullOrEmpty(m.GamepadAction) || 
                                             !string.IsNullOrEmpty(m.KeyboardAction) || 
                                             !string.IsNullOrEmpty(m.MouseAction) || 
                                             !string.IsNullOrEmpty(m.CustomAction);

                            if (isGyroTrigger && hasOutput) {
                                isTrick = true;
                            }
                        }
                    }
                    
                    if (isTrick) gyroReady.Add(profile);
                }
            }
            catch(Exception ex) { Console.WriteLine("Error in GetGyroReadyProfiles: " + ex.Message); }

            return gyroReady;
        }

        public void SaveOutputProfile(OutputProfile profile)
        {
            _outputProfileManager.SaveProfile(profile);
        }

        /// <summary>
        /// Falls back only when the deleted id was the active one; SetActiveOutputProfile("0") then
        /// picks "Default", another remaining profile or a newly created one, and overwrites
        /// OutputMappings with its mappings.
        /// </summary>
        public void DeleteOutputProfile(string id)
        {
            _outputProfileManager.DeleteProfile(id);
            // If we deleted the active one, revert to default
            if (_config.ActiveOutputProfileId == id) SetActiveOutputProfile("0");
        }

        /// <summary>
        /// Looks first for a group named exactly "Gyroscope", ignoring case, then for any name
        /// containing "Gyro". Unlike SetGroupEnabled, it creates nothing when neither exists, so
        /// the call then has no effect. ConfigChanged, and any InputSourcesChanged message, fire
        /// inside RefreshActiveSources before the removal below, so listeners saw the set with
        /// "internal_sensor" still in it.
        /// </summary>
        public void SetGyroGroupEnabled(bool enabled)
        {
            if (_config == null) return;
            
            var gyroGroup = _config.SourceGroups.FirstOrDefault(g => g.Name.Equals("Gyroscope", StringComparison.OrdinalIgnoreCase)) 
                         ?? _config.SourceGroups.FirstOrDefault(g => g.Name.Contains("Gyro", StringComparison.OrdinalIgnoreCase));

            if (gyroGroup != null)
            {
                gyroGroup.IsEnabled = enabled;
                RefreshActiveSources();
                SaveConfig();
                
                // If disabled, ensure internal_sensor is not active
                if (!enabled && ActiveSources.Contains("internal_sensor"))
                {
                    // This removal happens after the refresh, so the next RefreshActiveSources
                    // recomputes the set and may bring "internal_sensor" back.
                    ActiveSources.Remove("internal_sensor");
                }
            }
        }

        /// <summary>
        /// The second lookup matches a substring while ignoring case, so "Gyro" finds "Gyroscope"
        /// and a short name can hit a longer group. A missing group is created under that name. For
        /// "Accelerometer" or "Gyroscope" it gets an enabled "internal_sensor" source, which
        /// RefreshActiveSources admits only when hardware reports that id through SetActiveSources,
        /// since its type is neither Keyboard nor Mouse.
        /// </summary>
        public void SetGroupEnabled(string groupName, bool enabled)
        {
            if (_config == null) return;
            var group = _config.SourceGroups.FirstOrDefault(g => g.Name.Equals(groupName, StringComparison.OrdinalIgnoreCase)) 
                     ?? _config.SourceGroups.FirstOrDefault(g => g.Name.Contains(groupName, StringComparison.OrdinalIgnoreCase));
            
            if (group != null)
            {
                group.IsEnabled = enabled;
                RefreshActiveSources();
                SaveConfig();
            }
            else
            {
                // Create group if missing (ex: Accelerometer didn't exist)
                var newGroup = new InputSourceGroup { Name = groupName, IsEnabled = enabled, Sources = new List<VControllerInputSource>() };
                
                // Add Implicit Sensor (Ensures user sees it)
                if (groupName.Equals("Accelerometer", StringComparison.OrdinalIgnoreCase))
                {
                    newGroup.Sources.Add(new VControllerInputSource { Id = "internal_sensor", Type = "Accelerometer", IsEnabled = true, Name="Internal Sensor" });
                }
                else if (groupName.Equals("Gyroscope", StringComparison.OrdinalIgnoreCase))
                {
                     newGroup.Sources.Add(new VControllerInputSource { Id = "internal_sensor", Type = "Gyroscope", IsEnabled = true, Name="Internal Sensor" });
                }

                _config.SourceGroups.Add(newGroup);
                
                RefreshActiveSources();
                SaveConfig();
            }
        }

        /// <summary>
        /// Changes only the first source with this id, in group order, so a copy in a later group
        /// keeps its state. An unknown id returns without refreshing or saving.
        /// </summary>
        public void SetSourceEnabled(string sourceId, bool enabled)
        {
             if (_config == null) return;
             
             foreach(var group in _config.SourceGroups)
             {
                 var src = group.Sources.FirstOrDefault(s => s.Id == sourceId);
                 if (src != null)
                 {
                     src.IsEnabled = enabled;
                     RefreshActiveSources();
                     SaveConfig();
                     return;
                 }
             }
        }

        /// <summary>
        /// Uses default naming, so the file keeps the PascalCase names LoadConfigFromFile expects;
        /// only indentation is set. A failed write is logged and swallowed, leaving memory and disk
        /// out of step until the next successful save.
        /// </summary>
        public void SaveConfig()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_config, options);
                File.WriteAllText(_configPath, json);
                Console.WriteLine($"[VControllerConfigManager] Config saved to disk.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VControllerConfigManager] Failed to save config: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores GyroAlwaysOn, saves and broadcasts the whole config to all clients, but raises no
        /// ConfigChanged event.
        /// </summary>
        public void SetGyroToggled(bool enabled)
        {
            if (_config == null) return;
            _config.GyroAlwaysOn = enabled;
            Console.WriteLine($"[VControllerConfigManager] Gyro Toggled state set to: {enabled}");
            SaveConfig();
            
            _hubContext.Clients.All.SendAsync("VControllerConfigUpdated", ConfigJson);
        }

        /// <summary>
        /// Writes tap and shake as gamepad actions on the output mappings whose TriggerId is
        /// "Accel_Tap" or "Accel_Shake", the same ids the default input mappings use. Example: with
        /// no such mappings yet, ("Button_A", "None") adds one Accel_Tap mapping with GamepadAction
        /// "Button_A" and adds nothing for shake. Clearing an existing mapping empties its
        /// GamepadAction but keeps the entry and its other actions.
        /// </summary>
        public void SetAccelQuickActions(string tapAction, string shakeAction)
        {
           // Update OutputMappings
           void UpdateOutput(string triggerId, string action)
           {
               // Only the first mapping with this trigger is edited; any later duplicates are left
               // as they are.
               var m = _config.OutputMappings.FirstOrDefault(x => x.TriggerId == triggerId);
               if (m == null)
               {
                   if (string.IsNullOrEmpty(action) || action == "None") return; // Don't create empty if nothing
                                   m = new OutputMapping { 
                        TriggerId = triggerId
                   };
                   _config.OutputMappings.Add(m);
               }
               
               // If "None" or Empty, clear the action
               if (string.IsNullOrEmpty(action) || action == "None")
               {
                   m.GamepadAction = ""; 
               }
               else
               {
                   // Update Action as a Gamepad action
                   // Frontend sends just the Name (e.g. "Button_A").
                   m.GamepadAction = action; 
               }
           }

           if (_config == null) return;
           if (_config.OutputMappings == null) _config.OutputMappings = new List<OutputMapping>();

           UpdateOutput("Accel_Tap", tapAction);
           UpdateOutput("Accel_Shake", shakeAction);
           
           SaveConfig();
           _hubContext.Clients.All.SendAsync("VControllerConfigUpdated", ConfigJson);
        }

        /// <summary>
        /// The virtual controls of a pad: RepairConfig makes every config map each, and the input
        /// pipeline sends one out as itself while no output mapping names it as trigger.
        /// </summary>
        public static readonly string[] Controls = new[] { 
                "Button_A", "Button_B", "Button_X", "Button_Y",
                "Start", "Back", "Guide",
                "LeftShoulder", "RightShoulder",
                "LeftTrigger", "RightTrigger",
                "LStick_Click", "RStick_Click",
                "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right",
                "LeftStick_X-", "LeftStick_X+", "LeftStick_Y-", "LeftStick_Y+",
                "RightStick_X-", "RightStick_X+", "RightStick_Y-", "RightStick_Y+"
            };

        /// <summary>
        /// Works on the given object in place and returns whether it added or changed anything;
        /// UpdateConfig uses the result only for logging. Mappings outside Controls, such as
        /// ToggleGyro, are never checked. Example: a Button_A mapping with only CustomControlValue
        /// set counts as having no output, since that field is not checked, and gets GamepadValue
        /// "Button_A".
        /// </summary>
        private bool RepairConfig(VControllerConfig config)
        {
            if (config.Mappings == null) config.Mappings = new List<InputMapping>();
            bool changed = false;
            
            // List of essential VControlIds that MUST exist
            string[] required = Controls;

            var existingIds = new HashSet<string>(config.Mappings.Select(m => m.VControlId));

            // Missing required mappings default to their Gamepad output
            foreach (var req in required)
            {
                if (!existingIds.Contains(req))
                {
                    // Only add GamepadValue. By doing so, we FORCE it to activate as Gamepad.
                    config.Mappings.Add(new InputMapping { VControlId = req, GamepadValue = req });
                    changed = true;
                }
                else
                {
                    // With duplicate ids, only the first mapping for a control is checked or
                    // changed.
                    var m = config.Mappings.First(x => x.VControlId == req);
                    
                    // Check if mapping has ANY output defined
                    bool hasOutput = !string.IsNullOrEmpty(m.GamepadValue) || 
                                     !string.IsNullOrEmpty(m.KeyboardValue) || 
                                     !string.IsNullOrEmpty(m.MouseValue) || 
                                     !string.IsNullOrEmpty(m.GyroValue) || 
                                     !string.IsNullOrEmpty(m.AccelValue);

                    if (!hasOutput)
                    {
                        // If we somehow have a mapping with NO actions, force it to gamepad to ensure functionality
                        m.GamepadValue = req;
                        changed = true;
                    }
                }
            }
            return changed;
        }
    }
}
