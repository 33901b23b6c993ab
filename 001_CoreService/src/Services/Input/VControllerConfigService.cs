/*
 * Keeps one virtual-controller configuration in memory, saves it as indented JSON in a folder
 * under the user's roaming application data, and raises ConfigChanged when it is replaced or
 * edited. Loading goes through UpdateConfig, which fills empty lists, seeds a default layout when
 * there are no input mappings, adds any missing default mappings, then notifies subscribers and
 * writes the file back. The Set methods edit single fields of the shared instance, then save and
 * notify. Until LoadConfigFromFile or UpdateConfig runs, CurrentConfig is a freshly constructed
 * VControllerConfig that has not been through defaults or repair.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using CoreService.Models;

namespace CoreService.Services.Input
{
    public class VControllerConfigService
    {
        private readonly string _configPath;
        /// <summary>
        /// Every method edits this instance in place. UpdateConfig replaces it with the caller's
        /// own object rather than a copy, so later changes the caller makes to that object show up
        /// here without a save or an event.
        /// </summary>
        private VControllerConfig _config;

        /// <summary>
        /// Returns the live object, not a snapshot. Edits made through it change what SaveConfig
        /// writes but raise no ConfigChanged.
        /// </summary>
        public VControllerConfig CurrentConfig => _config;

        /// <summary>
        /// Raised synchronously on the calling thread with EventArgs.Empty, so subscribers must
        /// read CurrentConfig to learn what changed.
        /// </summary>
        public event EventHandler ConfigChanged;

        public VControllerConfigService()
        {
            // Determine Path: %AppData%\AmdHandheldControl\vcontroller_config.json
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string appPath = Path.Combine(appData, "AmdHandheldControl");
            
            // Creating the folder here lets SaveConfig write the file without checking for the
            // directory itself. An IO failure at this point is not caught and escapes the
            // constructor.
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }

            _configPath = Path.Combine(appPath, "vcontroller_config.json");
            // Starts non-null so CurrentConfig and the Set methods work before any load, although
            // this object has not been through ApplyDefaults or RepairConfig.
            _config = new VControllerConfig();
        }

        public void LoadConfigFromFile()
        {
            try
            {
                // Both branches end in UpdateConfig, so after a successful load the file on disk
                // is rewritten in indented form with any defaults or repaired mappings included.
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    var loadedConfig = JsonSerializer.Deserialize<VControllerConfig>(json);
                    
                    // A file holding the JSON literal null deserializes to null. In that case
                    // nothing changes, nothing is saved and no event fires.
                    if (loadedConfig != null)
                    {
                        UpdateConfig(loadedConfig);
                        Console.WriteLine($"[VControllerConfigService] Loaded config from {_configPath}");
                    }
                }
                else
                {
                    // With no file, an empty config goes through UpdateConfig, which sees zero
                    // mappings, applies the defaults and writes the new file.
                    Console.WriteLine("[VControllerConfigService] Config file not found. Generating Defaults.");
                    // Generate defaults and save
                    UpdateConfig(new VControllerConfig());
                }
            }
            catch (Exception ex)
            {
                // The try also wraps UpdateConfig, so malformed JSON or a ConfigChanged subscriber
                // that throws ends here with only a console message. With malformed JSON, the
                // previous _config stays in use.
                Console.WriteLine($"[VControllerConfigService] Failed to load config: {ex.Message}");
            }
        }

        public void SaveConfig()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(_config, options);
                // WriteAllText replaces the whole file on each call. Because of the catch below, a
                // failed write is only logged and callers cannot tell that it failed.
                File.WriteAllText(_configPath, json);
                Console.WriteLine($"[VControllerConfigService] Config saved to disk.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VControllerConfigService] Failed to save config: {ex.Message}");
            }
        }

        /// <summary>
        /// Adopts the given config and mutates it in place. A null argument throws a
        /// NullReferenceException at the first line, since there is no null check.
        /// </summary>
        public void UpdateConfig(VControllerConfig config)
        {
            if (config.Mappings == null) config.Mappings = new List<InputMapping>();
            if (config.OutputMappings == null) config.OutputMappings = new List<OutputMapping>();
            
            // If it's a fresh/default config with no mappings, apply defaults
            bool isNew = config.Mappings.Count == 0;
            // Example: a config with zero mappings gets all 29 default mappings, the three default
            // source groups and the gyro toggle control. RepairConfig then finds every default id
            // present, and because ApplyDefaults has already filled SourceGroups and
            // CustomControls, it returns false and no repair message is printed. A config with one
            // or more mappings skips this step and relies on RepairConfig alone.
            if (isNew)
            {
                ApplyDefaults(config);
            }

            _config = config;
            
            // Auto-repair on load/update
            if (RepairConfig(_config))
            {
                Console.WriteLine("[VControllerConfigService] Config Repaired immediately.");
            }

            // Here the event fires before the file is written, whereas the Set methods save first
            // and then notify.
            NotifyConfigChanged();
            SaveConfig(); 
        }

        public void SetActiveGyroProfile(string profileId)
        {
            // _config is set in the constructor and only ever replaced with a non-null argument,
            // so this guard never fires.
            if (_config == null) return;
            _config.ActiveGyroProfileId = profileId;
            
            // Do NOT change GyroAlwaysOn here. The user might want to switch profiles while toggled on.

            SaveConfig();
            NotifyConfigChanged();
        }

        public void SetActiveOutputProfile(string profileId, OutputProfile profile)
        {
             if (_config == null) return;
             // A null profile makes the call do nothing: no id change, no save and no event.
             // Otherwise the mappings are copied into a new list, so later adds or removes on the
             // profile's list do not reach the config. A null Mappings list makes the List
             // constructor throw ArgumentNullException.
             if (profile != null)
             {
                 _config.ActiveOutputProfileId = profile.Id;
                 // Map exact profile into Main Config used by Engine
                 _config.OutputMappings = new List<OutputMapping>(profile.Mappings);
                 SaveConfig(); // Save the applied mapping
                 NotifyConfigChanged();
             }
        }

        public void SetGyroToggled(bool enabled)
        {
            if (_config == null) return;
            // Saves and notifies even when the value is unchanged.
            _config.GyroAlwaysOn = enabled;
            SaveConfig();
            NotifyConfigChanged();
        }

        private void NotifyConfigChanged()
        {
            // The null-conditional call makes notifying with no subscribers a no-op.
            ConfigChanged?.Invoke(this, EventArgs.Empty);
        }

        // Returns true if config was modified
        private bool RepairConfig(VControllerConfig config)
        {
            bool changed = false;

            // 1. Check for Nulls and Empties
            if (config.SourceGroups == null) { config.SourceGroups = new List<InputSourceGroup>(); changed = true; }
            if (config.Mappings == null) { config.Mappings = new List<InputMapping>(); changed = true; }
            if (config.CustomControls == null) { config.CustomControls = new List<CustomControl>(); changed = true; }

            // 2. Ensure Default Mappings Exist (Fill missing holes)
            var defaultMappings = GetDefaultMappings();
            foreach (var def in defaultMappings)
            {
                if (!config.Mappings.Any(m => m.VControlId == def.VControlId))
                {
                    config.Mappings.Add(def);
                    changed = true;
                }
            }
            
            return changed;
        }

        /// <summary>
        /// Runs only when Mappings is empty. It adds to existing data instead of replacing it:
        /// groups are set only when null or empty, and the gyro control is added only if no control
        /// with that name exists, so user-defined custom controls survive.
        /// </summary>
        private void ApplyDefaults(VControllerConfig config)
        {
            // A. Ensure Groups
            if (config.SourceGroups == null || config.SourceGroups.Count == 0)
            {
                config.SourceGroups = new List<InputSourceGroup>
                {
                    new InputSourceGroup 
                    { 
                        Name = "Gamepad", 
                        IsEnabled = true, 
                        Sources = new List<VControllerInputSource>() 
                    },
                    new InputSourceGroup 
                    { 
                        Name = "Keyboard", 
                        IsEnabled = false, 
                        Sources = new List<VControllerInputSource>
                        {
                            new VControllerInputSource { Id = "System Keyboard", Name = "System Keyboard", Type = "Keyboard", IsEnabled = true }
                        }
                    },
                    new InputSourceGroup 
                    { 
                        Name = "Mouse", 
                        IsEnabled = false, 
                        Sources = new List<VControllerInputSource>
                        {
                            new VControllerInputSource { Id = "System Mouse", Name = "System Mouse", Type = "Mouse", IsEnabled = true }
                        }
                    }
                };
            }

            // Ensure CustomControls is not null
            if (config.CustomControls == null) config.CustomControls = new List<CustomControl>();

            // B. Ensure System Controls
            if (!config.CustomControls.Any(c => c.Name == "CustomToggleGyro"))
            {
                // The ToggleGyro default mapping refers to this control by name through
                // CustomControlValue, so the two entries belong together.
                config.CustomControls.Add(new CustomControl 
                { 
                    Name = "CustomToggleGyro", 
                    Activator = "Back+LeftTrigger_PseudoDigital", 
                    Passthrough = true
                });
            }

            // C. Default Mappings (Gamepad & Keyboard)
            var defaults = GetDefaultMappings();
            // UpdateConfig has already made Mappings non-null and confirmed it is empty, so this
            // AddRange cannot create duplicate ids.
            config.Mappings.AddRange(defaults);
        }

        private List<InputMapping> GetDefaultMappings()
        {
            // Returns 29 entries in a new list of new objects on each call. The first 25 pair a
            // gamepad control with a keyboard key. The last four use other fields instead: a
            // gamepad trigger value for ActivateGyro, a custom control for ToggleGyro, and
            // accelerometer gestures for the two Accel entries.
            return new List<InputMapping>
            {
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
                new InputMapping { VControlId = "ActivateGyro", GamepadValue = "LeftTrigger_PreAnalog" }, // Default Gyro Activator
                new InputMapping { VControlId = "ToggleGyro", CustomControlValue = "CustomToggleGyro" },
                new InputMapping { VControlId = "Accel_Tap", AccelValue = "Tap" },
                new InputMapping { VControlId = "Accel_Shake", AccelValue = "Shake" }
            };
        }
    }
}
