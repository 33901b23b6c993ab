/*
 * Shows live gyroscope and accelerometer readings from a GyroGamepadMapper on a 3D gizmo and two
 * concentric circles, and keeps the sensor settings in step with the SignalR hub and the local
 * ConfigService. The constructor builds the mapper, fills the quick-action combos, starts a 16 ms
 * smoothing timer and loads local config, remote group states, profiles and the axis mapping.
 * OnUnloaded tears down the timer, the hub subscription and the mapper, and OnLoaded rebuilds
 * them. Sensor callbacks arrive off the UI thread and pass through the Dispatcher before they
 * touch controls or rotation state. The _isInitializing and _ignoreAlwaysActiveEvent flags stop
 * programmatic control changes from being sent back to the hub, and a 500 ms _lastUserInteraction
 * window stops hub pushes from overwriting a change the user just made.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Pages
{
    public partial class SensorsPage : Page
    {
        /// <summary>
        /// Captured by OnSetReference. In ReferencePoint mode the gizmo shows _currentOrientation
        /// relative to the inverse of this value.
        /// </summary>
        private Quaternion _referenceOrientation = Quaternion.Identity;
        /// <summary>
        /// Integrated from gyro rates in UpdateGizmoReferencePoint and pulled slowly back toward
        /// identity there. It is reset to identity on a mode switch or a viewport click.
        /// </summary>
        private Quaternion _currentOrientation = Quaternion.Identity;
        private const float GravityAlpha = 0.98f; // High-pass filter factor (approx 0.1Hz cutoff @ 100Hz)
        /// <summary>
        /// Gravity estimate, seeded from the first accelerometer sample whose |x|+|y|+|z| exceeds
        /// 0.5. It is dropped again when its squared length falls below 0.01.
        /// </summary>
        private float _gravityX = 0;
        private float _gravityY = 0;
        private float _gravityZ = 0;
        private bool _gravityInitialized = false;
        private float _smoothedMagnitude = 0;
        /// <summary>
        /// Set by casting the combo's SelectedIndex, so the enum order has to match the order of
        /// the combo items.
        /// </summary>
        private VisualizationMode _currentMode = VisualizationMode.Differential;
        private bool _referenceSet = false;
        /// <summary>
        /// Start time for the wall-clock delta in ReferencePoint mode. Because it is set at
        /// construction, the first delta can be long, which is why that delta is capped at 0.1 s.
        /// </summary>
        private DateTime _lastUpdate = DateTime.UtcNow;
        /// <summary>
        /// Nullable because OnUnloaded disposes the mapper and clears this field. OnLoaded treats
        /// null as the signal to rebuild.
        /// </summary>
        private GyroGamepadMapper? _gamepadMapper;
        /// <summary>
        /// While true, the checkbox and combo handlers return without calling the hub. This keeps
        /// values set from config or hub data from being echoed back as user changes.
        /// </summary>
        private bool _isInitializing = true;

        // Differential mode constants
        private const float VISUAL_THRESHOLD = 0.2f; // degrees per second - very sensitive for subtle movements
        /// <summary>
        /// Also used as the accelerometer dead zone in OnGamepadAccelData, where the unit is g
        /// rather than degrees per second.
        /// </summary>
        private const float ACTIVITY_THRESHOLD = 0.05f; // degrees per second - consider intentional movement
        /// <summary>
        /// Measured from _lastSignificantMovement. Once more than 2 s have passed, OnSmoothingTick
        /// starts easing the differential angles back to zero.
        /// </summary>
        private const float SMOOTHING_DELAY = 2.0f; // seconds before starting to return to zero
        /// <summary>
        /// At the assumed 0.016 s tick this is 20 × 0.016 = 0.32 degrees per tick.
        /// </summary>
        private const float RETURN_SPEED = 20.0f; // degrees per second when returning to zero (slower animation)

        // Differential mode state
        private double _currentPitchAngle = 0; // Accumulated pitch angle
        /// <summary>
        /// Display angles, not integrated ones. UpdateGizmoDifferential overwrites them from the
        /// latest rates and OnSmoothingTick shrinks them.
        /// </summary>
        private double _currentYawAngle = 0;   // Accumulated yaw angle
        private double _currentRollAngle = 0;  // Accumulated roll angle
        /// <summary>
        /// Refreshed whenever the summed absolute rate exceeds ACTIVITY_THRESHOLD. This holds off
        /// the return-to-zero animation.
        /// </summary>
        private DateTime _lastSignificantMovement = DateTime.UtcNow;
        /// <summary>
        /// Started in the constructor, stopped in OnUnloaded and started again in OnLoaded.
        /// </summary>
        private DispatcherTimer? _smoothingTimer;

        // Device model settings - loaded from config
        private DeviceSettings _deviceSettings = new DeviceSettings();
        
        // Current axis mapping
        private GyroAxisMapping _currentMapping = new GyroAxisMapping();
        
        // Device service
        private DeviceService _deviceService = new DeviceService();

        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE. Writing under it usually needs elevation, which
        /// OnAutoRotationChanged handles.
        /// </summary>
        private const string AUTO_ROTATION_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation";
        /// <summary>
        /// Starts at MinValue so that the first hub push is never suppressed by the 500 ms window.
        /// </summary>
        private DateTime _lastUserInteraction = DateTime.MinValue;
        /// <summary>
        /// Raised only around the AlwaysActiveCheck assignment in OnConfigUpdated, so
        /// OnAlwaysActiveChanged does not send the pushed value back.
        /// </summary>
        private bool _ignoreAlwaysActiveEvent = false;

        public SensorsPage()
        {
            // Set before InitializeComponent because values assigned in XAML can raise Checked and
            // SelectionChanged handlers while the tree is being built.
            _isInitializing = true;
            InitializeComponent();
            
            // The mapper must exist before LoadSettings runs, because LoadDeviceMapping and
            // LoadRemoteSettings push state into it.
            CreateMapper();
            // The combos are filled before LoadSettings, because CheckActiveProfile and
            // OnConfigUpdated select items by their Tag.
            PopulateAccelActions();
            // Draws the circle from the slider's XAML default. LoadSettings redraws it from the
            // stored sensitivity.
            UpdateThresholdCircle((float)TapSensitivitySlider.Value);
            // This is an async void call, so it returns at its first await. ApplySettingsToMapper
            // runs later, once the model has loaded.
            LoadDeviceModel();

            // 16 ms gives about 60 ticks per second. OnSmoothingTick uses a fixed 0.016 s step
            // that matches this interval rather than measuring elapsed time.
            _smoothingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _smoothingTimer.Tick += OnSmoothingTick;
            _smoothingTimer.Start();

            LoadAutoRotationStatus();
            LoadSettings();
            // Any change to the local config reruns LoadSettings on the UI thread.
            ConfigService.Instance.ConfigChanged += OnConfigChanged;
            // DragCompleted bubbles up from the slider's Thumb. Listening here means the
            // sensitivity is saved once, when the drag ends, rather than on every value change.
            TapSensitivitySlider.AddHandler(Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler(OnSliderDragCompleted));
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;

            // The hub client may not exist. OnUnloaded removes this subscription and OnLoaded adds
            // it back.
            if (App.SignalR != null)
            {
                App.SignalR.ConfigUpdated += OnConfigUpdated;
            }

            // LoadSettings and LoadDeviceModel are still waiting on their awaits at this point.
            // Code that changes controls after those awaits sets and clears this flag itself.
            _isInitializing = false;
        }

        /// <summary>
        /// Invoke is used because the event may be raised off the UI thread. The flag only covers
        /// the synchronous part of LoadSettings; its awaited steps manage the flag themselves.
        /// </summary>
        private void OnConfigChanged()
        {
            Dispatcher.Invoke(() =>
            {
                _isInitializing = true;
                LoadSettings();
                _isInitializing = false;
            });
        }

        /// <summary>
        /// Writes straight into the shared config object and persists it. SaveConfig may in turn
        /// raise ConfigChanged, which reloads the page's settings.
        /// </summary>
        private void OnSliderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            ConfigService.Instance.Config.Accelerometer.Sensitivity = TapSensitivitySlider.Value;
            ConfigService.Instance.SaveConfig();
        }

        /// <summary>
        /// Applies the local sensitivity, then refreshes profiles, the device axis mapping and the
        /// remote group states. LoadGyroProfiles is async void and is not awaited, so it runs
        /// alongside the two awaited loads.
        /// </summary>
        private async void LoadSettings()
        {
            var config = ConfigService.Instance.Config;
            
            // Local settings
            var accel = config.Accelerometer;
            // The null checks let this run even when a named control is missing from the loaded
            // tree.
            if (TapSensitivitySlider != null)
            {
                TapSensitivitySlider.Value = accel.Sensitivity;
                if (TapSensitivityText != null) TapSensitivityText.Text = $"{accel.Sensitivity:F1} g";
                UpdateThresholdCircle((float)accel.Sensitivity);
            }

            // Reload profiles
            LoadGyroProfiles();
            await LoadDeviceMapping();
            await LoadRemoteSettings();
        }

        /// <summary>
        /// Reads the SourceGroups array from the hub's config and mirrors the IsEnabled values of
        /// the "Gyroscope" and "Accelerometer" entries into the checkboxes. Any exception, such as
        /// a failed cast or a wrong JSON kind, ends the sync silently and leaves the remaining
        /// entries unapplied.
        /// </summary>
        private async System.Threading.Tasks.Task LoadRemoteSettings()
        {
            if (App.SignalR == null) return;
            try
            {
                var config = await App.SignalR.InvokeAsync<object>("GetVControllerConfig");
                if (config != null)
                {
                    // The cast assumes the hub client returns a JsonElement. Any other type throws
                    // an InvalidCastException, which the catch below swallows.
                    var root = (System.Text.Json.JsonElement)config;
                    
                    // Sync Visibility & Activation State (Source Groups)
                    if (root.TryGetProperty("SourceGroups", out var groupsEl))
                    {
                        // EnumerateArray throws if SourceGroups is not an array, and the catch
                        // ends the sync.
                        foreach (var g in groupsEl.EnumerateArray())
                        {
                             if (g.TryGetProperty("Name", out var nameEl))
                             {
                                  var name = nameEl.GetString();
                                  // Names are matched case-sensitively. Only the PascalCase
                                  // "IsEnabled" property is read for either group.
                                  if (name == "Gyroscope")
                                  {
                                      if (g.TryGetProperty("IsEnabled", out var enEl))
                                      {
                                          bool isEnabled = enEl.GetBoolean();
                                          // The flag around the assignment keeps
                                          // OnEnableGyroChanged from sending SetGroupEnabled back
                                          // to the hub.
                                          _isInitializing = true;
                                          EnableGyroCheck.IsChecked = isEnabled;
                                          _isInitializing = false;
                                          
                                          // Sync local mapper state
                                          if (isEnabled) _gamepadMapper?.Enable();
                                          else _gamepadMapper?.Disable();
                                      }
                                  }
                                  else if (name == "Accelerometer")
                                  {
                                      if (g.TryGetProperty("IsEnabled", out var enEl))
                                      {
                                          bool isEnabled = enEl.GetBoolean();
                                          _isInitializing = true;
                                          EnableAccelCheck.IsChecked = isEnabled;
                                          _isInitializing = false;
                                      }
                                  }
                             }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        private void OnGyroActiveStateChanged(bool isActive)
        {
            if (AlwaysActiveCheck == null) return;

           Dispatcher.Invoke(() =>
            {
                // Check debounce
                if ((DateTime.UtcNow - _lastUserInteraction).TotalMilliseconds < 500) return;
            });
        }

        /// <summary>
        /// Handles hub pushes: it applies GyroAlwaysOn first and then the Accel_Tap and Accel_Shake
        /// quick actions. JSON parsing runs on the calling thread; only the control updates go
        /// through the Dispatcher.
        /// </summary>
        private void OnConfigUpdated(object config)
        {
            if (AlwaysActiveCheck == null) return;

            try 
            {
                var root = (System.Text.Json.JsonElement)config;

                // Sync AlwaysActive
                bool alwaysOn = false;
                // Either casing is accepted. Only a JSON true turns the checkbox on; false, a
                // missing property or a string value all give false.
                if (root.TryGetProperty("GyroAlwaysOn", out var alwaysOnEl) || root.TryGetProperty("gyroAlwaysOn", out alwaysOnEl))
                {
                    if (alwaysOnEl.ValueKind == System.Text.Json.JsonValueKind.True) alwaysOn = true;
                }
                
                Dispatcher.Invoke(() => {
                    // The push is dropped if the user changed a gyro checkbox within the last 500
                    // ms. This keeps a stale echo from reverting the click.
                    if ((DateTime.UtcNow - _lastUserInteraction).TotalMilliseconds < 500) return;
                    _ignoreAlwaysActiveEvent = true;
                    AlwaysActiveCheck.IsChecked = alwaysOn;
                    _ignoreAlwaysActiveEvent = false;
                });

                // Sync Quick Actions (Tap / Shake)
                if (root.TryGetProperty("OutputMappings", out var mappingsEl))
                {
                    string tapAction = "None";
                    string shakeAction = "None";

                    foreach (var m in mappingsEl.EnumerateArray())
                    {
                        string triggerId = "";
                        // GetString throws when TriggerId is not a string. The outer catch then
                        // skips the combo sync, but the AlwaysActive update has already been
                        // queued.
                        if (m.TryGetProperty("TriggerId", out var tEl) || m.TryGetProperty("triggerId", out tEl)) triggerId = tEl.GetString() ?? "";
                        
                        string val = "";
                        if (m.TryGetProperty("GamepadAction", out var valEl) || m.TryGetProperty("gamepadAction", out valEl)) val = valEl.GetString() ?? "";

                        if (triggerId == "Accel_Tap") tapAction = val;
                        else if (triggerId == "Accel_Shake") shakeAction = val;
                    }
                    // Sanitize
                    if (string.IsNullOrEmpty(tapAction)) tapAction = "None";
                    if (string.IsNullOrEmpty(shakeAction)) shakeAction = "None";

                    Dispatcher.Invoke(() => {
                        if ((DateTime.UtcNow - _lastUserInteraction).TotalMilliseconds < 500) return;
                        _isInitializing = true;
                        // An action not found among the combo Tags falls back to index 0, which is
                        // "None".
                        SetComboSelection(TapActionCombo, tapAction);
                        SetComboSelection(ShakeActionCombo, shakeAction);
                        _isInitializing = false;
                    });
                }
            } 
            catch { }
        }

        /// <summary>
        /// Stamps the interaction time so that hub pushes in the next 500 ms are ignored. It
        /// updates the local mapper before telling the hub, and hub failures are swallowed, so the
        /// checkbox keeps the user's value either way.
        /// </summary>
        private async void OnEnableGyroChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            
            _lastUserInteraction = DateTime.UtcNow;
            
            bool isEnabled = EnableGyroCheck.IsChecked ?? false;
            
            if (isEnabled)
                _gamepadMapper?.Enable();
            else
                _gamepadMapper?.Disable();
                
            if (App.SignalR != null)
            {
                try { await App.SignalR.InvokeAsync("SetGroupEnabled", "Gyroscope", isEnabled); } catch {}
            }
        }

        /// <summary>
        /// Holds no local state. The value goes only to the hub, and the hub's later push arrives
        /// back through OnConfigUpdated.
        /// </summary>
        private async void OnAlwaysActiveChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _ignoreAlwaysActiveEvent) return;
            
            _lastUserInteraction = DateTime.UtcNow;
            
            bool isEnabled = AlwaysActiveCheck.IsChecked ?? false;
            
            if (App.SignalR != null)
            {
                try { await App.SignalR.InvokeAsync("SetGyroAlwaysOn", isEnabled); } catch {}
            }
        }

        /// <summary>
        /// Only the hub is told. No local component reacts to accelerometer enablement here.
        /// </summary>
        private async void OnEnableAccelChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool isEnabled = EnableAccelCheck.IsChecked ?? false;
            if (App.SignalR != null)
            {
                try { await App.SignalR.InvokeAsync("SetGroupEnabled", "Accelerometer", isEnabled); } catch {}
            }
        }

        /// <summary>
        /// A page shown again after OnUnloaded gets its timer, the config updates and a new mapper
        /// back; on the first load the constructor has set them up.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Right after construction the mapper already exists, so the first Loaded returns
            // here. Only after OnUnloaded has cleared the mapper does the rebuild below run.
            if (_gamepadMapper != null) return;

            _smoothingTimer?.Start();
            if (App.SignalR != null) App.SignalR.ConfigUpdated += OnConfigUpdated;
            // CreateMapper enables the new mapper. The stored axis mapping is then applied to it
            // from Config.Gyroscope.
            CreateMapper();
            ApplySettingsToMapper();
        }

        /// <summary>
        /// Creates and enables the mapper and subscribes the three sensor events. OnUnloaded
        /// unsubscribes the same three before disposing it.
        /// </summary>
        private void CreateMapper()
        {
            _gamepadMapper = new GyroGamepadMapper();
            _gamepadMapper.Enable();
            _gamepadMapper.GyroDataReceived += OnGamepadGyroData;
            _gamepadMapper.AccelDataReceived += OnGamepadAccelData;
            _gamepadMapper.GyroActiveStateChanged += OnGyroActiveStateChanged;
        }

        /// <summary>
        /// The mapper is disposed here; OnLoaded makes a new one if the page is shown again.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the timer halts the return-to-zero animation while the page is off screen.
            if (_smoothingTimer != null) _smoothingTimer.Stop();

            if (App.SignalR != null)
            {
                App.SignalR.ConfigUpdated -= OnConfigUpdated;
            }

            if (_gamepadMapper != null)
            {
                _gamepadMapper.GyroDataReceived -= OnGamepadGyroData;
                _gamepadMapper.AccelDataReceived -= OnGamepadAccelData;
                _gamepadMapper.GyroActiveStateChanged -= OnGyroActiveStateChanged;
                _gamepadMapper.Dispose();
                _gamepadMapper = null;
            }
        }

        /// <summary>
        /// Builds a GyroAxisMapping from Config.Gyroscope only when PitchAxis is set and the
        /// mapping passes IsValid. If SetAxisMapping throws, the error is swallowed and the mapper
        /// keeps its previous axes.
        /// </summary>
        private void ApplySettingsToMapper()
        {
            if (_gamepadMapper == null) return;
            
            var settings = ConfigService.Instance.Config.Gyroscope;
            
            // Check if device has stored axis mapping
            if (!string.IsNullOrEmpty(settings.PitchAxis))
            {
                var mapping = new GyroAxisMapping
                {
                    PitchAxis = settings.PitchAxis,
                    PitchInverted = settings.PitchInverted,
                    YawAxis = settings.YawAxis,
                    YawInverted = settings.YawInverted,
                    RollAxis = settings.RollAxis,
                    RollInverted = settings.RollInverted
                };
                
                if (mapping.IsValid())
                {
                    try
                    {
                        _gamepadMapper.SetAxisMapping(mapping);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The tag is passed to the launched app as "--page Gyroscope".
        /// </summary>
        private void OnAdvancedGyroClick(object sender, RoutedEventArgs e)
        {
            LaunchMainApp("Gyroscope"); 
        }
        
        private void OnAdvancedAccelClick(object sender, RoutedEventArgs e)
        {
            LaunchMainApp("Accel");
        }

        /// <summary>
        /// Looks for MainApp.exe next to this app's base directory first, then at a relative
        /// build-output path four levels up. If neither exists nothing happens. After a successful
        /// start, the overlay panel is hidden through ActionDispatcher.
        /// </summary>
        private void LaunchMainApp(string pageTag)
        {
            try 
            { 
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Look for MainApp in same folder (if deployed/single context) or typical build paths
                string exePath = System.IO.Path.Combine(baseDir, "MainApp.exe");
                
                if (!System.IO.File.Exists(exePath))
                {
                    // Dev Environment Path (Standard .NET 9 output)
                    string dev = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, @"..\..\..\..\MainApp\bin\Debug\net9.0-windows\MainApp.exe"));
                    if (System.IO.File.Exists(dev)) exePath = dev;
                }

                if (System.IO.File.Exists(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exePath) { Arguments = $"--page {pageTag}", UseShellExecute = true });
                    // Hide the overlay after launch
                    ActionDispatcher.Instance.Execute("HidePanel");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Rebuilds the profile combo. The first item has blank content and an empty Tag and stands
        /// for the global profile; hub profiles with a non-empty Id follow. A profile with no Name
        /// property shows "Unknown", while a JSON null Name shows as empty. CheckActiveProfile then
        /// picks the selection.
        /// </summary>
        private async void LoadGyroProfiles()
        {
            try
            {
                // Clearing the items raises SelectionChanged with a null SelectedItem, which
                // OnInputProfileChanged ignores.
                InputProfileCombo.Items.Clear();
                // Add Global
                InputProfileCombo.Items.Add(new ComboBoxItem { Content = " ", Tag = "" });
                
                if (App.SignalR != null)
                {
                    var result = await App.SignalR.InvokeAsync<object>("GetGyroReadyProfiles");
                    if (result is System.Text.Json.JsonElement el && el.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var p in el.EnumerateArray())
                        {
                            string id = "";
                            string name = "Unknown";
                            
                            if (p.TryGetProperty("Id", out var idEl) || p.TryGetProperty("id", out idEl)) id = idEl.GetString() ?? "";
                            if (p.TryGetProperty("Name", out var nameEl) || p.TryGetProperty("name", out nameEl)) name = nameEl.GetString() ?? "";

                            // Entries without an Id are skipped. An empty Tag would otherwise
                            // match the global entry during selection.
                            if (!string.IsNullOrEmpty(id))
                            {
                                InputProfileCombo.Items.Add(new ComboBoxItem { Content = name, Tag = id });
                            }
                        }
                    }
                }
                
                // Initial Selection Logic
                await CheckActiveProfile();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fetches the hub config a second time and uses it to select the active profile, the tap
        /// and shake actions, and the text describing what activates the gyro. The flag is set
        /// during the selection and cleared at the end or on any exception, so these selections are
        /// not sent back through the change handlers.
        /// </summary>
        private async System.Threading.Tasks.Task CheckActiveProfile()
        {
            if (App.SignalR == null) return;

            try
            {
                // Fetch full config to get Mappings and ActiveOutputProfileId
                var config = await App.SignalR.InvokeAsync<object>("GetVControllerConfig");
                if (config != null)
                {
                    var root = (System.Text.Json.JsonElement)config;
                    string activeId = "None";
                    
                    // 1. Read Active Profile ID
                    string currentProfileId = "";
                    if (root.TryGetProperty("ActiveOutputProfileId", out var activeEl) || root.TryGetProperty("activeOutputProfileId", out activeEl)) 
                    {
                        // GetString gives null for a JSON null, and the next step turns that into
                        // "". A value of any other non-string kind throws and ends in the catch.
                        currentProfileId = activeEl.GetString();
                    }

                    // 2. Select in Combo
                    if (string.IsNullOrEmpty(currentProfileId)) currentProfileId = ""; // Ensure not null

                    bool found = false;
                    _isInitializing = true;
                    foreach (ComboBoxItem item in InputProfileCombo.Items)
                    {
                        // Matching is on the Tag string, so an empty active id selects the global
                        // entry.
                        if (item.Tag?.ToString() == currentProfileId) // Match "" for Global
                        {
                            InputProfileCombo.SelectedItem = item;
                            found = true;
                            break;
                        }
                    }
                    // Index 0 is the global entry, so an unknown profile id selects global.
                    if (!found && InputProfileCombo.Items.Count > 0)
                    {
                        InputProfileCombo.SelectedIndex = 0; // Fallback to Global
                    }

                    // 3.5 Parse Output Mappings (Specific to Quick Actions)
                    string tapAction = "None";
                    string shakeAction = "None";

                    // Both casings of OutputMappings are accepted here. The last Accel_Tap or
                    // Accel_Shake entry wins, the same as in OnConfigUpdated.
                    if (root.TryGetProperty("OutputMappings", out var outputMappings) || root.TryGetProperty("outputMappings", out outputMappings))
                    {
                        foreach (var m in outputMappings.EnumerateArray())
                        {
                            string triggerId = "";
                            if (m.TryGetProperty("TriggerId", out var tEl) || m.TryGetProperty("triggerId", out tEl)) triggerId = tEl.GetString() ?? "";
                            
                            string val = "";
                            if (m.TryGetProperty("GamepadAction", out var valEl) || m.TryGetProperty("gamepadAction", out valEl)) val = valEl.GetString() ?? "";
                            
                            if (triggerId == "Accel_Tap") tapAction = val;
                            else if (triggerId == "Accel_Shake") shakeAction = val;
                        }
                    }
                    // Sanitize
                    if (string.IsNullOrEmpty(tapAction)) tapAction = "None";
                    if (string.IsNullOrEmpty(shakeAction)) shakeAction = "None";

                    // Update Combos
                    SetComboSelection(TapActionCombo, tapAction);
                    SetComboSelection(ShakeActionCombo, shakeAction);

                    // 3. Find practical MainApp mapping for "ActivateGyroBtn" to update indicator text
                    if (root.TryGetProperty("Mappings", out var mappings) || root.TryGetProperty("mappings", out mappings))
                    {
                        activeId = "Scanning..."; // Feedback that mapping structure was found
                        bool foundGyroKey = false;
                        
                        foreach (var m in mappings.EnumerateArray())
                        {
                            string vId = "";
                            if (m.TryGetProperty("VControlId", out var idEl) || m.TryGetProperty("vControlId", out idEl)) vId = idEl.GetString() ?? "";
                            
                            if (vId.Equals("ActivateGyro", StringComparison.OrdinalIgnoreCase))
                            {
                                foundGyroKey = true;
                                // Read Values (Support Pascal or Lower Case)
                                string GetVal(string name)
                                {
                                    // The fallback property name lower-cases the first letter, so
                                    // "GamepadValue" also matches "gamepadValue".
                                    if (m.TryGetProperty(name, out var pEl) || m.TryGetProperty(name.ToLower()[0] + name.Substring(1), out pEl)) 
                                        return pEl.GetString() ?? "";
                                    return "";
                                }

                                string gp = GetVal("GamepadValue");
                                string kb = GetVal("KeyboardValue");
                                string ms = GetVal("MouseValue");
                                string cu = GetVal("CustomControlValue");

                                // Prioritize Gamepad if present
                                if (!string.IsNullOrEmpty(gp)) activeId = gp;
                                else if (!string.IsNullOrEmpty(kb)) activeId = kb;
                                else if (!string.IsNullOrEmpty(ms)) activeId = "Mouse_" + ms;
                                else if (!string.IsNullOrEmpty(cu)) activeId = cu;
                                else activeId = "Unmapped";

                                break;
                            }
                        }
                        // The array exists but holds no ActivateGyro entry.
                        if (!foundGyroKey) activeId = "Key Missing";
                    }
                    else
                    {
                         activeId = "No Data";
                    }

                    // Update Text Match
                    if (activeId == "LeftTrigger_PseudoDigital") activeId = TranslationManager.Instance.T("Left Trigger (Digital)");
                    if (activeId == "RightTrigger_PseudoDigital") activeId = TranslationManager.Instance.T("Right Trigger (Digital)");
                    
                    if (activeId.StartsWith("Button_")) activeId = activeId.Replace("Button_", "");
                    // The status words set above are translated only after all the id rewrites, so
                    // an id that happens to equal one of them is treated the same way.
                    if (activeId.StartsWith("Key Missing")) activeId = TranslationManager.Instance.T("Key Missing"); 
                    if (activeId.StartsWith("Unmapped")) activeId = TranslationManager.Instance.T("Unmapped"); 
                    if (activeId.StartsWith("No Data")) activeId = TranslationManager.Instance.T("No Data"); 
                    if (activeId.StartsWith("Scanning...")) activeId = TranslationManager.Instance.T("Scanning..."); 
                    
                    if (ActivationTriggerText != null) ActivationTriggerText.Text = activeId;
                }

                // Also reached when the hub returns null, so the flag is never left set on that
                // path.
                _isInitializing = false;
            }
            catch 
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Ignored while the flag is set, so the selection made by CheckActiveProfile is not sent
        /// back as a profile switch.
        /// </summary>
        private async void OnInputProfileChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || InputProfileCombo.SelectedItem == null) return;
            
            if (InputProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is string targetProfileId)
            {
                // The global entry carries an empty Tag, which the service takes as its default.
                if (App.SignalR != null)
                {
                    try { await App.SignalR.InvokeAsync("SetActiveOutputProfile", targetProfileId); } catch {}
                }
            }
        }

        /// <summary>
        /// The Tags hold the raw action ids that are sent with SetAccelQuickActions and matched by
        /// SetComboSelection. Only "None" gets a translated label; the other ids are shown as they
        /// are. Both combos share one list, with "None" at index 0.
        /// </summary>
        private void PopulateAccelActions()
        {
            string[] actions = { 
                "None",
                "Button_A", "Button_B", "Button_X", "Button_Y", "LeftShoulder", "RightShoulder", 
                "LeftTrigger", "RightTrigger", "LStick_Click", "RStick_Click", "Start", "Back", 
                "Guide", "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right" 
            };

            TapActionCombo.Items.Clear();
            ShakeActionCombo.Items.Clear();

            foreach (var a in actions)
            {
                string displayName = a;
                if (a == "None") displayName = TranslationManager.Instance.T("None");
                
                TapActionCombo.Items.Add(new ComboBoxItem { Content = displayName, Tag = a });
                ShakeActionCombo.Items.Add(new ComboBoxItem { Content = displayName, Tag = a });
            }
            TapActionCombo.SelectedIndex = 0;
            ShakeActionCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Selects the first item whose Tag string equals the value, with a second check against
        /// the item's own ToString. If nothing matches, it falls back to index 0, which in the
        /// quick-action combos is "None".
        /// </summary>
        private void SetComboSelection(ComboBox combo, string value)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                 // Check content text or tag
                 // Since we switched Tag to be the raw value (e.g. "LeftTrigger")
                 if (item.Tag != null && item.Tag.ToString() == value)
                 {
                     combo.SelectedItem = item;
                     return;
                 }
                 // Fallback for plain string match if Tag missing
                 if (item.ToString() == value)
                 {
                     combo.SelectedItem = item;
                     return;
                 }
            }
            // Default None if not found
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// The hub call takes both actions at once, so the shake combo's current selection is sent
        /// along with the new tap action. A missing shake selection is sent as "None".
        /// </summary>
        private async void OnTapActionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing || TapActionCombo.SelectedItem == null) return;
            
            string tapVal = "";
            if (TapActionCombo.SelectedItem is ComboBoxItem item && item.Tag is string s) tapVal = s;
            else tapVal = TapActionCombo.SelectedItem.ToString() ?? "";
            
            // We must also send the CURRENT Shake value to avoid overwriting it as "None"
            string shakeVal = "None";
            if (ShakeActionCombo.SelectedItem is ComboBoxItem sItem && sItem.Tag is string ss) shakeVal = ss;
            else if (ShakeActionCombo.SelectedItem != null) shakeVal = ShakeActionCombo.SelectedItem.ToString() ?? "None";

            if (App.SignalR != null)
            {
                try { await App.SignalR.InvokeAsync("SetAccelQuickActions", tapVal, shakeVal); } catch {}
            }
        }

        /// <summary>
        /// Mirrors OnTapActionChanged with the roles swapped: the tap combo's current selection is
        /// sent alongside the new shake action.
        /// </summary>
        private async void OnShakeActionChanged(object sender, SelectionChangedEventArgs e)
        {
             if (_isInitializing || ShakeActionCombo.SelectedItem == null) return;

            string shakeVal = "";
            if (ShakeActionCombo.SelectedItem is ComboBoxItem item && item.Tag is string s) shakeVal = s;
            else shakeVal = ShakeActionCombo.SelectedItem.ToString() ?? "";
            
            string tapVal = "None";
            if (TapActionCombo.SelectedItem is ComboBoxItem tItem && tItem.Tag is string ts) tapVal = ts;
            else if (TapActionCombo.SelectedItem != null) tapVal = TapActionCombo.SelectedItem.ToString() ?? "None";

            if (App.SignalR != null)
            {
                try { await App.SignalR.InvokeAsync("SetAccelQuickActions", tapVal, shakeVal); } catch {}
            }
        }

        /// <summary>
        /// The null check covers SelectionChanged firing during InitializeComponent, before
        /// later-named elements exist. Switching modes clears the orientation and the reference,
        /// but not the differential angles.
        /// </summary>
        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ReferenceControls == null) return;
            
            _currentMode = (VisualizationMode)VisualizationModeCombo.SelectedIndex;
            
            if (_currentMode == VisualizationMode.ReferencePoint)
            {
                ReferenceControls.Visibility = Visibility.Visible;
            }
            else
            {
                ReferenceControls.Visibility = Visibility.Collapsed;
            }
            
            // Reset when switching modes
            _currentOrientation = Quaternion.Identity;
            _referenceOrientation = Quaternion.Identity;
            _referenceSet = false;
            ReferenceStatusText.Text = TranslationManager.Instance.T("Reference: Not Set");
        }

        private void OnSetReference(object sender, RoutedEventArgs e)
        {
            // Quaternion is a struct, so this stores a snapshot. Later integration does not move
            // the reference.
            _referenceOrientation = _currentOrientation;
            _referenceSet = true;
            // The label shows local wall-clock time, while all other timing on the page uses
            // UtcNow.
            ReferenceStatusText.Text = $"{TranslationManager.Instance.T("Reference: Set at")} {DateTime.Now:HH:mm:ss}";
        }
        
        /// <summary>
        /// Reads the DWORD "Enable" value and ticks the checkbox only when it equals 1. A missing
        /// key leaves the checkbox as it is. Any exception, including a failed int cast of a
        /// non-DWORD value, disables the checkbox and relabels it.
        /// </summary>
        private void LoadAutoRotationStatus()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AUTO_ROTATION_KEY))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("Enable");
                        AutoRotationCheck.IsChecked = val != null && (int)val == 1;
                    }
                }
            }
            catch
            {
                AutoRotationCheck.IsEnabled = false;
                AutoRotationCheck.Content = TranslationManager.Instance.T("Windows Auto-Rotation (Requires Admin)");
            }
        }

        /// <summary>
        /// Opens the key for writing and stores 1 or 0 as a DWORD. If access is denied, it shows a
        /// warning and rereads the key so the checkbox returns to the stored state.
        /// </summary>
        private void OnAutoRotationChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(AUTO_ROTATION_KEY, true))
                {
                    if (key != null)
                    {
                        key.SetValue("Enable", (AutoRotationCheck.IsChecked == true) ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                MessageBox.Show(TranslationManager.Instance.T("Requires administrator privileges to change auto-rotation settings."), 
                    TranslationManager.Instance.T("Permission Denied"), MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadAutoRotationStatus(); 
            }
        }

        /// <summary>
        /// Picks a model name, loads and prepares the mesh on the thread pool, then swaps it into
        /// the gizmo on the UI thread and applies the stored axis mapping. An ImagePath takes
        /// precedence over Model, for example ".../Foo.png" gives "Foo". Otherwise the name is the
        /// reported Model or "Unknown".
        /// </summary>
        private async void LoadDeviceModel()
        {
            try
            {
                var machineInfo = await _deviceService.GetMachineInfoAsync();
                var modelName = machineInfo?.Model ?? "Unknown";
                
                // For handheld devices, prefer ImagePath (more specific model name)
                if (!string.IsNullOrEmpty(machineInfo?.ImagePath))
                {
                    modelName = System.IO.Path.GetFileNameWithoutExtension(machineInfo.ImagePath);
                    AppLogger.Log($"Using ImagePath for model name: {modelName}");
                }
                else
                {
                    AppLogger.Log($"Using DeviceModel for model name: {modelName}");
                }
                
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var loader = new DeviceModelLoader();
                        var model = loader.LoadDeviceModel(modelName, "handheld");
                        
                        if (!model.Bounds.IsEmpty)
                        {
                            var bounds = model.Bounds;
                            // Models larger than 3 units are centred on the origin and scaled so
                            // their longest side becomes 3. For example, bounds 6×2×1 give scale
                            // 0.5 and a 3×1×0.5 result. Models that already fit are left without a
                            // transform.
                            double maxDim = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ));
                            double targetSize = 3.0;
                            
                            if (maxDim > targetSize)
                            {
                                double scale = targetSize / maxDim;
                                var transformGroup = new Transform3DGroup();
                                transformGroup.Children.Add(new TranslateTransform3D(
                                    -(bounds.X + bounds.SizeX / 2),
                                    -(bounds.Y + bounds.SizeY / 2),
                                    -(bounds.Z + bounds.SizeZ / 2)));
                                transformGroup.Children.Add(new ScaleTransform3D(scale, scale, scale));
                                model.Transform = transformGroup;
                            }
                            
                            // Force visibility on all materials
                            ForceModelVisibility(model);
                        }
                        
                        // The model was built on a worker thread. WPF only lets such a Freezable
                        // be used from the UI thread once it is frozen.
                        if (model.CanFreeze) model.Freeze();
                        
                        Dispatcher.Invoke(() =>
                        {
                            var content = GizmoModel.Content as Model3DGroup;
                            if (content != null && content.Children.Count > 0)
                            {
                                // Replaces the last child of the gizmo group with the loaded mesh.
                                // An empty group or non-group content leaves the gizmo unchanged.
                                content.Children.RemoveAt(content.Children.Count - 1);
                                content.Children.Add(model);
                            }
                        });
                    }
                    catch (Exception)
                    {
                    }
                });
                
                // Apply Stored Settings after loading
                ApplySettingsToMapper();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rates arrive in degrees per second. Invoke is synchronous, so the sensor thread waits
        /// until the text and the gizmo have been updated. The shutdown check avoids dispatching
        /// while the application is closing.
        /// </summary>
        private void OnGamepadGyroData(float pitch, float yaw, float roll)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted)
                return;
            
            base.Dispatcher.Invoke(() =>
            {
                GyroValuesText.Text = $"{TranslationManager.Instance.T("Pitch")}: {pitch:F1}°/s {TranslationManager.Instance.T("Yaw")}: {yaw:F1}°/s {TranslationManager.Instance.T("Roll")}: {roll:F1}°/s";
                
                if (_currentMode == VisualizationMode.Differential)
                    UpdateGizmoDifferential(pitch, yaw, roll);
                else
                    UpdateGizmoReferencePoint(pitch, yaw, roll);
            });
        }

        /// <summary>
        /// Sums the absolute rates. Any sum above 0.05 counts as activity and postpones the return
        /// to zero. Only a sum above 0.2 redraws the gizmo. For example, pitch 10, yaw −2 and roll
        /// 0 give a sum of 12, and display angles of 2, −0.4 and 0 degrees. A sum between the two
        /// thresholds holds the current pose.
        /// </summary>
        private void UpdateGizmoDifferential(float pitch, float yaw, float roll)
        {
            // Differential control with activity tracking and smoothing for all devices
            float visualThreshold = VISUAL_THRESHOLD;
            float activityThreshold = ACTIVITY_THRESHOLD;
            
            // Track movement activity
            float totalMovement = Math.Abs(pitch) + Math.Abs(yaw) + Math.Abs(roll);
            if (totalMovement > activityThreshold)
            {
                _lastSignificantMovement = DateTime.UtcNow;
            }

            // Apply differential control for visual threshold
            if (totalMovement > visualThreshold)
            {
                // Scale the angular rates into display angles
                _currentPitchAngle = pitch * visualThreshold;
                _currentYawAngle = yaw * visualThreshold;
                _currentRollAngle = roll * visualThreshold;
                
                // Apply the differential rotation directly
                ApplyDifferentialRotation(_currentPitchAngle, _currentYawAngle, _currentRollAngle);
            }
        }

        /// <summary>
        /// A new Transform3DGroup is built on every call. Its rotations about X, then Y, then Z
        /// replace whatever transform the gizmo had, including one left over from ReferencePoint
        /// mode.
        /// </summary>
        private void ApplyDifferentialRotation(double pitch, double yaw, double roll)
        {
            var transformGroup = new Transform3DGroup();
            transformGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), pitch)));
            transformGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yaw)));
            transformGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), roll)));
            GizmoModel.Transform = transformGroup;
        }

        /// <summary>
        /// Runs only in Differential mode, and only once 2 s have passed without activity. It then
        /// moves each angle 0.32 degrees toward zero per tick. For example, 2° becomes 1.68, 1.36,
        /// 1.04, 0.72, 0.40 and 0.08, and snaps to 0 on the seventh tick.
        /// </summary>
        private void OnSmoothingTick(object? sender, EventArgs? e)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted)
                return;

            // Only for differential mode
            if (_currentMode != VisualizationMode.Differential) return;

            float timeSinceMovement = (float)(DateTime.UtcNow - _lastSignificantMovement).TotalSeconds;
            
            // Handle smooth return to zero (all devices)
            if (timeSinceMovement > SMOOTHING_DELAY)
            {
                float deltaTime = 0.016f;
                float returnDelta = RETURN_SPEED * deltaTime;
                
                // Smoothly return angles toward zero
                _currentPitchAngle = LerpToZero(_currentPitchAngle, returnDelta);
                _currentYawAngle = LerpToZero(_currentYawAngle, returnDelta);
                _currentRollAngle = LerpToZero(_currentRollAngle, returnDelta);
                
                // Apply the returning rotation
                ApplyDifferentialRotation(_currentPitchAngle, _currentYawAngle, _currentRollAngle);
            }
        }

        /// <summary>
        /// Moves by a constant step, not a proportional one, and never crosses zero. Values within
        /// 0.1 of zero snap to 0, so a step larger than the remaining value cannot cause
        /// oscillation.
        /// </summary>
        private double LerpToZero(double current, float speed)
        {
            if (Math.Abs(current) < 0.1) return 0;
            
            if (current > 0)
            {
                return Math.Max(0, current - speed);
            }
            else
            {
                return Math.Min(0, current + speed);
            }
        }

        /// <summary>
        /// Integrates the rates over the wall-clock time since the previous call, capped at 0.1 s
        /// so that a single sample after a pause cannot spin the gizmo far. All three rates are
        /// negated. For example, a yaw of 90 °/s over 10 ms gives a change of −0.9°.
        /// </summary>
        private void UpdateGizmoReferencePoint(float pitchVel, float yawVel, float rollVel)
        {
            var now = DateTime.UtcNow;
            float deltaTime = (float)(now - _lastUpdate).TotalSeconds;
            _lastUpdate = now;
            if (deltaTime > 0.1f) deltaTime = 0.1f; // Cap delta
            
            // Convert velocity to angle change (radians)
            // Negate pitch to match user expectation (Gizmo moves opposite to physical handheld)
            float dPitch = -pitchVel * deltaTime * (float)Math.PI / 180f;
            float dYaw = -yawVel * deltaTime * (float)Math.PI / 180f;
            float dRoll = -rollVel * deltaTime * (float)Math.PI / 180f;

            // Create quaternions for each axis rotation
            var qX = new Quaternion(new Vector3D(1, 0, 0), dPitch * 180 / Math.PI);
            var qY = new Quaternion(new Vector3D(0, 1, 0), dYaw * 180 / Math.PI);
            var qZ = new Quaternion(new Vector3D(0, 0, 1), dRoll * 180 / Math.PI);
            
            // Combine rotations: pitch * yaw * roll
            var incremental = Quaternion.Multiply(Quaternion.Multiply(qX, qY), qZ);
            
            // Update current orientation
            _currentOrientation = Quaternion.Multiply(_currentOrientation, incremental);
            // Normalizing after each product keeps floating-point drift from scaling the
            // quaternion. A non-unit quaternion would distort the matrix built in
            // QuaternionToRotation3D.
            _currentOrientation.Normalize();
            
            // Calculate relative orientation
            Quaternion display;
            if (_referenceSet)
            {
                var refInv = _referenceOrientation;
                refInv.Invert();
                // The inverse of the reference is multiplied first, so the reference pose itself
                // is displayed as identity.
                display = Quaternion.Multiply(refInv, _currentOrientation);
            }
            else
            {
                display = _currentOrientation;
            }
            
            // Smooth return to identity (recenter) slowly
            double returnSpeed = 0.2 * deltaTime;
            // The pull toward identity happens after the display value has been computed, so it
            // takes effect from the next sample. At 100 samples per second the slerp fraction is
            // 0.2 × 0.01 = 0.002 per sample.
            _currentOrientation = Quaternion.Slerp(_currentOrientation, Quaternion.Identity, returnSpeed);
            _currentOrientation.Normalize();
            
            // Apply to gizmo
            var rotation = QuaternionToRotation3D(display);
            GizmoModel.Transform = rotation;
        }

        /// <summary>
        /// Builds a quaternion from half-angle sines and cosines. Math.Sin and Math.Cos take
        /// radians, so the inputs must be in radians.
        /// </summary>
        private Quaternion QuaternionFromEuler(float pitch, float yaw, float roll)
        {
            float cy = (float)Math.Cos(yaw * 0.5f);
            float sy = (float)Math.Sin(yaw * 0.5f);
            float cp = (float)Math.Cos(pitch * 0.5f);
            float sp = (float)Math.Sin(pitch * 0.5f);
            float cr = (float)Math.Cos(roll * 0.5f);
            float sr = (float)Math.Sin(roll * 0.5f);

            return new Quaternion(
                cy * cp * sr - sy * sp * cr, // X
                sy * cp * sr + cy * sp * cr, // Y
                sy * cp * cr - cy * sp * sr, // Z
                cy * cp * cr + sy * sp * sr  // W
            );
        }

        /// <summary>
        /// Fills the 3×3 rotation part of the matrix from the quaternion's components and leaves
        /// the fourth row and column as identity, so there is no translation. The formula assumes a
        /// unit quaternion.
        /// </summary>
        private Transform3D QuaternionToRotation3D(Quaternion q)
        {
            double x = q.X, y = q.Y, z = q.Z, w = q.W;
            
            var matrix = new Matrix3D(
                1 - 2 * y * y - 2 * z * z, 2 * x * y - 2 * z * w, 2 * x * z + 2 * y * w, 0,
                2 * x * y + 2 * z * w, 1 - 2 * x * x - 2 * z * z, 2 * y * z - 2 * x * w, 0,
                2 * x * z - 2 * y * w, 2 * y * z + 2 * x * w, 1 - 2 * x * x - 2 * y * y, 0,
                0, 0, 0, 1
            );
            
            return new MatrixTransform3D(matrix);
        }

        /// <summary>
        /// Clears both the differential angles and the integrated orientation. In ReferencePoint
        /// mode the reference is also set to the just-reset identity, and the gizmo is refreshed
        /// with zero rates over the time since the last sample.
        /// </summary>
        private void OnViewportClick(object sender, MouseButtonEventArgs e)
        {
            // Clear accumulated state when user interacts with the gizmo
            _currentPitchAngle = 0;
            _currentYawAngle = 0;
            _currentRollAngle = 0;
            _currentOrientation = Quaternion.Identity;
            
            if (_currentMode == VisualizationMode.Differential)
            {
                // Apply zero rotation immediately
                UpdateGizmoDifferential(0, 0, 0);
            }
            else
            {
                OnSetReference(sender, e);
                // Apply zero rotation immediately
                UpdateGizmoReferencePoint(0, 0, 0);
            }
        }

        /// <summary>
        /// Walks Model3DGroup children recursively and gives each GeometryModel3D a grey diffuse
        /// material with a white specular highlight of power 60, on both front and back faces, so
        /// the mesh is lit from either side. Other Model3D kinds are left unchanged.
        /// </summary>
        private void ForceModelVisibility(Model3D? model)
        {
            if (model is GeometryModel3D geo)
            {
                var mg = new MaterialGroup();
                mg.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(180, 180, 180))));
                mg.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 60));
                geo.Material = mg;
                geo.BackMaterial = mg;
                return;
            }

            if (model is Model3DGroup grp)
            {
                foreach (var child in grp.Children)
                    ForceModelVisibility(child);
            }
        }

        /// <summary>
        /// The values follow the combo's item order: index 0 is Differential and index 1 is
        /// ReferencePoint.
        /// </summary>
        private enum VisualizationMode
        {
            Differential,
            ReferencePoint
        }
        
        /// <summary>
        /// Only updates the label and the threshold circle. Saving happens when a drag completes.
        /// </summary>
        private void OnTapSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TapSensitivityText != null)
            {
                TapSensitivityText.Text = $"{TapSensitivitySlider.Value:F1} g";
                UpdateThresholdCircle((float)TapSensitivitySlider.Value);
            }
        }

        /// <summary>
        /// Axis values are in g. The circle shows how far the vector's length deviates from 1 g.
        /// For example, (0, 0, 1.3) gives a length of 1.3 and a deviation of 0.3, which clears the
        /// 0.05 dead zone and draws a 0.3 / 3 × 200 = 20 px circle. The tap and shake flags come
        /// from the mapper and only drive the LEDs here.
        /// </summary>
        private void OnGamepadAccelData(float x, float y, float z, bool isTap, bool isShake, string sourceId)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted)
                return;
            
            try 
            {
                // Use Dispatcher.Invoke to safely update UI from background thread
                base.Dispatcher.Invoke(() =>
                {
                    if (AccelXText != null) AccelXText.Text = $"{x:F2} g";
                    if (AccelYText != null) AccelYText.Text = $"{y:F2} g";
                    if (AccelZText != null) AccelZText.Text = $"{z:F2} g";
                    
                    // Reset if the stored gravity vector is near zero - handles device removal/disconnection
                    if (_gravityInitialized && (_gravityX*_gravityX + _gravityY*_gravityY + _gravityZ*_gravityZ) < 0.01f)
                    {
                        _gravityInitialized = false; // Force re-calibration on next movement
                    }

                    if (!_gravityInitialized)
                    {
                        // Initialize with actual vector (assuming stationary initially)
                        if (Math.Abs(x) + Math.Abs(y) + Math.Abs(z) > 0.5f)
                        {
                            _gravityX = x;
                            _gravityY = y;
                            _gravityZ = z;
                            _gravityInitialized = true;
                        }
                    }

                    // Deviation of the raw magnitude from 1g at rest
                    float rawMag = (float)Math.Sqrt(x*x + y*y + z*z);
                    float restMag = 1.0f;
                    float deviation = Math.Abs(rawMag - restMag);
                    // Dead Zone (Ignore noise < 0.05g)
                    if (deviation < ACTIVITY_THRESHOLD) deviation = 0.0f;

                    // Update Absolute Magnitude Text (for debugging/check)
                    if (AccelMagnitudeText != null) AccelMagnitudeText.Text = $"{TranslationManager.Instance.T("Mag")}: {rawMag:F2}g";
                    if (SourceText != null) SourceText.Text = $"{TranslationManager.Instance.T("Source")}: {sourceId}";
                    // The threshold is read from the slider's current value rather than from
                    // config, so an unsaved drag takes effect here at once.
                    UpdateMagnitudeCircle(deviation, (float)TapSensitivitySlider.Value);
                    
                    // Trigger UI interactions
                    if (isTap) TriggerSingleTap();
                    // Called on every sample, so the shake LED follows the flag live, while a tap
                    // gives a timed flash.
                    ActivateShake(isShake);
                });
            }
            catch { }
        }
        
        private void ActivateShake(bool isActive)
        {
             if (ShakeLED == null) return;
             if (isActive)
             {
                 ShakeLED.Background = new SolidColorBrush(Color.FromRgb(91, 79, 233)); // Purple
             }
             else
             {
                 ShakeLED.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
             }
        }
        
        /// <summary>
        /// Each tap lights the LED and starts its own one-shot 300 ms timer that restores grey.
        /// When taps overlap, the earliest timer darkens the LED even if a later flash has not
        /// finished.
        /// </summary>
        private void TriggerSingleTap()
        {
            if (SingleTapLED == null) return;
            
            // Flash LED for 300ms
            SingleTapLED.Background = new SolidColorBrush(Color.FromRgb(91, 79, 233));
            
            var timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(300);
            timer.Tick += (s, e) => {
                SingleTapLED.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
                timer.Stop();
            };
            timer.Start();
        }
        
        /// <summary>
        /// Maps 0–3 g onto 0–200 px, clamped at 200, and centres the circle on the 200×200 canvas.
        /// Below the sensitivity the fill fades from white toward red; for example, deviation 0.5
        /// with sensitivity 2.0 gives a ratio of 0.25 and green and blue values of 191. At or above
        /// the sensitivity the fill is green.
        /// </summary>
        private void UpdateMagnitudeCircle(float magnitude, float sensitivity)
        {
            if (MagCircle == null) return;
            // Circle grows from 0 to 200px (on 200x200 canvas, 0-3g displayed as 0-200px)
            
            double size = Math.Min(magnitude / 3.0f, 1.0f) * 200;
            MagCircle.Width = size;
            MagCircle.Height = size;
            Canvas.SetLeft(MagCircle, (200 - size) / 2);
            Canvas.SetTop(MagCircle, (200 - size) / 2);
            
            if (magnitude < sensitivity)
            {
                // Shade from white toward red as it approaches threshold
                float ratio = Math.Min(magnitude / sensitivity, 1.0f);
                byte r = 255;
                byte g = (byte)(255 * (1.0f - ratio));
                byte b = (byte)(255 * (1.0f - ratio));
                MagCircle.Fill = new SolidColorBrush(Color.FromRgb(r, g, b));
            }
            else
            {
                // Triggered and above threshold
                MagCircle.Fill = new SolidColorBrush(Color.FromRgb(0, 255, 0)) ; // LimeGreen
            }
        }
        
        /// <summary>
        /// Uses the same 0–3 g to 0–200 px scale as the magnitude circle so the two can be compared
        /// directly. For example, a sensitivity of 1.5 g gives a 100 px circle.
        /// </summary>
        private void UpdateThresholdCircle(float sensitivity)
        {
            if (SensCircle == null) return;
            
            // Set the outer boundary circle - static, doesn't move
            double size = Math.Min(sensitivity / 3.0f, 1.0f) * 200;
            SensCircle.Width = size;
            SensCircle.Height = size;
            Canvas.SetLeft(SensCircle, (200 - size) / 2);
            Canvas.SetTop(SensCircle, (200 - size) / 2);
        }

        // ---- Device model axis mapping ----

        private async System.Threading.Tasks.Task LoadDeviceMapping()
        {
            // Reads config.json from the roaming application-data folder directly, not through
            // ConfigService. It picks a gyro profile keyed by the machine's Model, falling back to
            // "SelfDevice" and then "Handheld-Internal", with all keys compared ignoring case. The
            // work runs on the thread pool, and a missing file leaves the mapper untouched.
            try
            {
                string deviceModel = "Unknown";
                try 
                {
                    // If the lookup fails, the name stays "Unknown", which only matches a profile
                    // with that literal key.
                    var machineInfo = await _deviceService.GetMachineInfoAsync();
                    if (machineInfo != null && !string.IsNullOrEmpty(machineInfo.Model)) 
                        deviceModel = machineInfo.Model;
                } 
                catch { }

                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var configPath = System.IO.Path.Combine(appDataPath, "AmdHandheldControl", "config.json");

                if (!System.IO.File.Exists(configPath)) return;

                await System.Threading.Tasks.Task.Run(() => 
                {
                    try 
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(configPath));
                        var root = doc.RootElement;
                        
                        // Helper to read option ignoring case
                        string GetStr(System.Text.Json.JsonElement p, string k, string def) {
                            // Tries the PascalCase key and then the camelCase one, so "PitchAxis"
                            // also matches "pitchAxis". GetBool throws for a non-boolean value,
                            // and the catch then drops the whole mapping.
                            if (p.TryGetProperty(k, out var v) || p.TryGetProperty(char.ToLower(k[0]) + k.Substring(1), out v)) return v.GetString() ?? def; return def;
                        }
                        bool GetBool(System.Text.Json.JsonElement p, string k) {
                            if (p.TryGetProperty(k, out var v) || p.TryGetProperty(char.ToLower(k[0]) + k.Substring(1), out v)) return v.GetBoolean(); return false;
                        }

                        if (root.TryGetProperty("Gyroscope", out var gyro) || root.TryGetProperty("gyroscope", out gyro))
                        {
                            if (gyro.TryGetProperty("GyroProfiles", out var profilesEl) || gyro.TryGetProperty("gyroProfiles", out profilesEl))
                            {
                                // A default JsonElement has ValueKind Undefined, which the
                                // fallback checks below treat as "not found".
                                System.Text.Json.JsonElement p = default;
                                // Exact Match 
                                foreach (var prop in profilesEl.EnumerateObject())
                                {
                                    // Profiles Dict key can be anything, but fetching by name
                                    string name = prop.Name;
                                    if (name.Equals(deviceModel, StringComparison.OrdinalIgnoreCase)) { p = prop.Value; break; }
                                }
                                
                                if (p.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                                {
                                    foreach (var prop in profilesEl.EnumerateObject())
                                    {
                                        string name = prop.Name;
                                        if (name.Equals("SelfDevice", StringComparison.OrdinalIgnoreCase)) { p = prop.Value; break; }
                                    }
                                }
                                
                                if (p.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                                {
                                    foreach (var prop in profilesEl.EnumerateObject())
                                    {
                                        string name = prop.Name;
                                        if (name.Equals("Handheld-Internal", StringComparison.OrdinalIgnoreCase)) { p = prop.Value; break; }
                                    }
                                }

                                 if (p.ValueKind != System.Text.Json.JsonValueKind.Undefined)
                                {
                                    // Missing axis fields default to X, Y and Z, not inverted. No
                                    // IsValid check is made here. ApplySettingsToMapper also sets
                                    // the mapping, so whichever of the two runs last decides the
                                    // mapper's axes.
                                    var mapping = new GyroAxisMapping
                                    {
                                        PitchAxis = GetStr(p, "PitchAxis", "X"),
                                        PitchInverted = GetBool(p, "PitchInverted"),
                                        YawAxis = GetStr(p, "YawAxis", "Y"),
                                        YawInverted = GetBool(p, "YawInverted"),
                                        RollAxis = GetStr(p, "RollAxis", "Z"),
                                        RollInverted = GetBool(p, "RollInverted")
                                    };
                                    
                                    // Apply immediately
                                    if (_gamepadMapper != null) _gamepadMapper.SetAxisMapping(mapping);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                });
            }
            catch (Exception) { }
        }
    }
}
