/*
 * Drives a WPF page that shows live gyroscope rates from a chosen motion-capable input source on a
 * rotating 3D model, and edits how those rates are mapped and scaled. Sensors come from
 * App.SignalR. Choosing one subscribes to it, points the GyroGamepadMapper at it, and loads an
 * axis-mapping profile plus the 3D model that profile names. Mapper events arrive in
 * OnGamepadGyroData, which marshals to the UI thread and feeds either the differential view,
 * pulled back to center by a 16 ms timer, or the quaternion-accumulating reference view. Slider
 * and curve edits write ConfigService's gyroscope settings and, after a 500 ms pause, save them
 * and copy them into the VController config sent to the backend.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MainApp.Models;
using MainApp.Services;
using Quaternion = System.Windows.Media.Media3D.Quaternion;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace MainApp.Pages
{
    public partial class GyroscopePage : Page
    {
        // Auto-rotation registry key (HKLM)
        private const string AUTO_ROTATION_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AutoRotation";

        // Visualization mode
        private enum VisualizationMode
        {
            Differential,  // Delta-based rotation
            ReferencePoint // Orientation-based rotation
        }

        /// <summary>
        /// Set by OnModeChanged. OnGamepadGyroData and OnSmoothingTick branch on it, and the
        /// smoothing timer does nothing outside Differential.
        /// </summary>
        private VisualizationMode _currentMode = VisualizationMode.Differential;
        private DeviceSettings _deviceSettings = new DeviceSettings();
        /// <summary>
        /// Axis permutation and inversions currently in effect. LoadGyroProfile and OnResetMapping
        /// replace it, and OnAxisMappingChanged edits it in place. It is handed both to the gamepad
        /// mapper and to the backend.
        /// </summary>
        private GyroAxisMapping _currentMapping = new GyroAxisMapping();
        /// <summary>
        /// Used only for the internal sensor, to read the machine model that selects a
        /// device-specific profile.
        /// </summary>
        private DeviceService _deviceService = new DeviceService();
        /// <summary>
        /// True while code, not the user, is setting controls; the slider, toggle and axis handlers
        /// return early while it holds. It starts true so that events raised during
        /// InitializeComponent and LoadSettings are ignored.
        /// </summary>
        private bool _isInitializing = true;

        // Reference point mode
        private Quaternion _referenceOrientation = Quaternion.Identity;
        /// <summary>
        /// False until OnSetReference. While false, the reference view shows the accumulated
        /// orientation itself rather than its difference from a stored pose.
        /// </summary>
        private bool _referenceSet = false;
        /// <summary>
        /// Orientation integrated in reference mode from rate samples, and decayed toward identity
        /// on each update.
        /// </summary>
        private Quaternion _currentOrientation = Quaternion.Identity;
        /// <summary>
        /// Time of the previous reference-mode update, used to turn °/s rates into per-update
        /// angles.
        /// </summary>
        private DateTime _lastUpdate = DateTime.UtcNow;

        // Differential mode with smoothing
        private const float VISUAL_THRESHOLD = 0.2f;  // Minimum value to register as movement
        private const float ACTIVITY_THRESHOLD = 0.05f; // Minimum value to consider "active"
        private const float SMOOTHING_DELAY = 2.0f; // Seconds before returning to center
        /// <summary>
        /// With the 16 ms tick, each centering step moves an angle 20 × 0.016 = 0.32 degrees toward
        /// zero.
        /// </summary>
        private const float RETURN_SPEED = 20.0f;  // Degrees per second return speed

        /// <summary>
        /// In differential mode these hold degrees of model tilt: rate × 0.2, set on each strong
        /// sample and bled off by OnSmoothingTick.
        /// </summary>
        private double _currentPitchAngle = 0;  // Current smoothed pitch angle
        private double _currentYawAngle = 0;    // Current smoothed yaw angle
        private double _currentRollAngle = 0;   // Current smoothed roll angle
        /// <summary>
        /// Refreshed whenever the summed rate exceeds ACTIVITY_THRESHOLD; auto-centering waits
        /// until it is older than SMOOTHING_DELAY. A viewport click also resets it.
        /// </summary>
        private DateTime _lastSignificantMovement = DateTime.UtcNow;
        private DispatcherTimer _smoothingTimer;

        // Gamepad input
        private Services.GyroGamepadMapper _gamepadMapper;
        /// <summary>
        /// Source object of the current selection. OnSaveMapping needs its Name and Id to pick the
        /// profile key and does nothing while it is null.
        /// </summary>
        private InputSource? _currentInputSource;
        /// <summary>
        /// Set while code writes a toggle's IsChecked, so that toggle's Changed handler does not
        /// treat the change as a user action.
        /// </summary>
        private bool _isUpdatingToggle;
        /// <summary>
        /// Id of the sensor this page is subscribed to. It is kept so the next selection can
        /// unsubscribe it first, and so a recreated mapper can be pointed back at it.
        /// </summary>
        private string? _currentSensorId;
        /// <summary>
        /// Restarted on every setting change, so the save happens only once edits pause for its
        /// whole interval.
        /// </summary>
        private DispatcherTimer? _saveDebounceTimer;

        public GyroscopePage()
        {
            // InitializeComponent must come first because every later step touches named controls.
            // The debouncer is built before LoadSettings so that CurveEditor can be handed
            // SaveConfigDebounced.
            InitializeComponent();
            InitializeSaveDebouncer();

            // Initialize Gamepad Mapper
            _gamepadMapper = new Services.GyroGamepadMapper();
            _gamepadMapper.Enable();
            _gamepadMapper.GyroDataReceived += OnGamepadGyroData;
            
            // Initialize Frequency Display
            if (_gamepadMapper != null)
            {
                FrequencyText.Text = $"Frequency: {_gamepadMapper.CurrentGyroFrequency}Hz";
            }

            // Initialize smoothing timer
            _smoothingTimer = new DispatcherTimer();
            _smoothingTimer.Interval = TimeSpan.FromMilliseconds(16); // ~60fps for smooth animation
            _smoothingTimer.Tick += OnSmoothingTick;
            _smoothingTimer.Start();

            // Runs while _isInitializing is still true, so setting AutoRotationCard here does not
            // write the value back to the registry.
            LoadAutoRotationStatus();

            // Load saved config
            LoadSettings();

            // Cleanup on unload
            Unloaded += OnUnloaded;

            // Done initializing - allow saves
            _isInitializing = false;

            // Load available sensors
            Loaded += async (s, e) =>
            {
                // Unload stops this timer and disposes and nulls the mapper. A page shown again
                // therefore restarts the timer and rebuilds the mapper with the current mapping
                // and sensor. On the first load the constructor's mapper is still set, so the
                // rebuild is skipped.
                _smoothingTimer.Start();
                if (_gamepadMapper == null)
                {
                    _gamepadMapper = new Services.GyroGamepadMapper();
                    _gamepadMapper.Enable();
                    _gamepadMapper.GyroDataReceived += OnGamepadGyroData;
                    _gamepadMapper.SetAxisMapping(_currentMapping);
                    if (_currentSensorId != null)
                        _gamepadMapper.SetTargetSensor(_currentSensorId);
                }

                // Awaited before the SignalR handlers are attached, so a source-change push that
                // arrives during this first load does not start a second load alongside it.
                await LoadSensors();
                
                // Subscribe to changes
                App.SignalR.InputSourcesChanged += OnInputSourcesChanged;
                App.SignalR.Connected += OnSignalRConnected;
                if (App.SignalR.IsConnected)
                {
                    // If the connection was already up before this handler was attached, its
                    // Connected event has already passed, so the mapping is sent directly.
                    OnSignalRConnected();
                }
            };

            // Detaches the SignalR handlers that the Loaded handler attached, so each load/unload
            // cycle holds one subscription of each.
            Unloaded += (s, e) => 
            {
                App.SignalR.InputSourcesChanged -= OnInputSourcesChanged;
                App.SignalR.Connected -= OnSignalRConnected;
            };
        }

        private void OnSignalRConnected()
        {
             // When connect, send current mapping (in case it was loaded locally but not synced)
             SendMappingToCore();
        }

        /// <summary>
        /// Runs when the backend reports changed input sources. It first reloads the VController
        /// config from disk, so the gyro group's enabled state that LoadSensors reads is current.
        /// It then repopulates the sensor list on the UI thread.
        /// </summary>
        private async void OnInputSourcesChanged()
        {
            // Config was pushed from backend — reload from disk
            Services.VControllerConfigService.Instance.Load();
            await Dispatcher.InvokeAsync(async () => 
            {
                await LoadSensors();
            });
        }

        /// <summary>
        /// Fills the sensor combo with motion-capable sources and selects one. Setting the
        /// selection raises OnSensorSelectionChanged, which does the subscribing and profile
        /// loading. Errors are logged; a failed SignalR call leaves the combo as it was.
        /// </summary>
        private async Task LoadSensors()
        {
            try
            {
                var sensors = (await App.SignalR.GetInputSources())
                    .Where(s => s.HasMotion)
                    .ToList();

                // With no sensors the selection block below is skipped, and the existing
                // subscription stays as it was.
                SensorSelectionCombo.ItemsSource = sensors;

                if (sensors.Count > 0)
                {
                    // Use persistent state, then current session state, then first available
                    string? targetId = !string.IsNullOrEmpty(UiStateService.LastGyroId) ? UiStateService.LastGyroId :
                                       !string.IsNullOrEmpty(_currentSensorId) ? _currentSensorId :
                                       sensors[0].Id;

                    // Priority is persisted id, then session id, then first sensor. Example:
                    // LastGyroId is "pad1" but only "internal_sensor" is listed. No match is
                    // found, so index 0 is selected and LastGyroId is overwritten with that id.
                    var targetSensor = sensors.FirstOrDefault(s => s.Id == targetId);
                    if (targetSensor != null)
                    {
                        SensorSelectionCombo.SelectedItem = targetSensor;
                    }
                    else
                    {
                        // Fallback to first available if target not found
                        SensorSelectionCombo.SelectedIndex = 0;
                        UiStateService.LastGyroId = sensors[0].Id;
                    }

                    // Sync UI with source state
                    var gyroGroup = Services.VControllerConfigService.Instance.Config.SourceGroups
                        .FirstOrDefault(g => g.Name.Equals("Gyroscope", StringComparison.OrdinalIgnoreCase) || g.Name.Contains("Gyro"));

                    if (gyroGroup != null && EnableGyroCard != null)
                    {
                        // The group lookup above accepts "Gyroscope" in any case or any name
                        // containing "Gyro". The flag around this assignment stops
                        // OnEnableGyroChanged from sending the loaded state back to the backend.
                        _isUpdatingToggle = true;
                        EnableGyroCard.IsChecked = gyroGroup.IsEnabled;
                        _isUpdatingToggle = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Services.AppLogger.Log("[GyroPage] Failed to load sensors: " + ex.Message);
            }
        }

        /// <summary>
        /// Switches the live sensor. It unsubscribes the old one, records the new one for the
        /// mapper and the persisted UI state, and subscribes. It then loads the sensor's mapping
        /// profile and the 3D model that profile names.
        /// </summary>
        private async void OnSensorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection change that only removes items needs no work.
            if (e.AddedItems.Count == 0) return;

            Services.AppLogger.Log("[GyroPage] Selection Changed. Item Type: " + e.AddedItems[0]?.GetType().FullName);
            
            object selected = SensorSelectionCombo.SelectedItem;
            
            if (selected is InputSource source)
            {
                Services.AppLogger.Log($"[GyroPage] Selected Source: {source.Id} ({source.Name})");
                
                // Unsubscribe from previous if any
                if (_currentSensorId != null)
                {
                   // Done before _currentSensorId is overwritten, because that id is the only
                   // record of the old subscription.
                   await App.SignalR.UnsubscribeFromSensor(_currentSensorId);
                }

                _currentSensorId = source.Id;
                _currentInputSource = source; // No casting needed
                
                // Save selection to UI State
                UiStateService.LastGyroId = source.Id;
                
                _gamepadMapper?.SetTargetSensor(source.Id); // Update gamepad mapper target
                await App.SignalR.SubscribeToSensor(source.Id);
                
                // Determine lookup key for profile
                string? lookupName = null;
                string providerKey = source.Name;

                // Profiles are keyed by source name, except for the internal sensor. It uses the
                // fixed key "SelfDevice" plus the machine model as lookupName; every other source
                // passes no lookupName.
                if (source.Id == "internal_sensor")
                {
                    // Internal Sensor: Use "SelfDevice" as provider name
                    providerKey = "SelfDevice";
                    
                    // Get current device model for specific profile match
                    var machineInfo = await _deviceService.GetMachineInfoAsync();
                    // If machine info cannot be read, lookupName stays null and only the provider
                    // key is used.
                    if (machineInfo != null)
                    {
                        lookupName = machineInfo.Model;
                    }
                    Services.AppLogger.Log("[GyroPage] Internal Sensor detected. Lookup: " + lookupName);
                }

                // Load Mapping Profile
                if (!string.IsNullOrEmpty(providerKey))
                {
                    Services.AppLogger.Log("[GyroPage] Loading Profile for Key: " + providerKey);
                   LoadGyroProfile(providerKey, lookupName);
                }
                
                // Load 3D Model based on ImageKey
                // LoadGyroProfile updates _currentMapping.ImageKey
                if(_currentMapping != null)
                {
                    // LoadGyroProfile has just replaced _currentMapping, so the model key comes
                    // from the new profile. An empty key becomes "cube" inside Load3DModel.
                    Load3DModel(_currentMapping.ImageKey);
                }
                else
                {
                    Load3DModel("gamepad");
                }
            }
            else
            {
                Services.AppLogger.Log("[GyroPage] ERROR: Selected item is NOT InputSource. It is: " + SensorSelectionCombo.SelectedItem?.GetType().FullName);
            }
        }

        /// <summary>
        /// Copies stored gyroscope settings into the sliders and the curve editor. _isInitializing
        /// is forced true so the slider ValueChanged handlers neither write back nor schedule
        /// saves. It is cleared again at the end, which also ends the constructor's initializing
        /// period.
        /// </summary>
        private void LoadSettings()
        {
            _isInitializing = true;
            var gyroSettings = Services.ConfigService.Instance.Config.Gyroscope;
            
            // Set sliders from config
            if (SensitivityXSlider != null)
            {
                SensitivityXSlider.Value = gyroSettings.SensitivityX;
                SensitivityXText.Text = gyroSettings.SensitivityX.ToString("F1");
            }
            if (SensitivityYSlider != null)
            {
                SensitivityYSlider.Value = gyroSettings.SensitivityY;
                SensitivityYText.Text = gyroSettings.SensitivityY.ToString("F1");
            }
            if (SensitivityZSlider != null)
            {
                SensitivityZSlider.Value = gyroSettings.SensitivityZ;
                SensitivityZText.Text = gyroSettings.SensitivityZ.ToString("F1");
            }
            if (MinOutputSlider != null)
            {
                MinOutputSlider.Value = gyroSettings.MinOutput;
            }

            // Curve Editor
            if (CurveEditor != null)
            {
                // A missing curve is created here so the editor and later syncs have an object to
                // work on. It reaches disk only when something triggers a save.
                if (gyroSettings.ResponseCurve == null)
                    gyroSettings.ResponseCurve = new ResponseCurveConfig();

                // The editor gets SaveConfigDebounced as its change callback, so curve edits
                // follow the same 500 ms save-and-sync path as the sliders.
                CurveEditor.Initialize(gyroSettings.ResponseCurve, SaveConfigDebounced);
            }

            _isInitializing = false;
        }

        /// <summary>
        /// Each sensitivity handler writes the new value straight into the shared ConfigService
        /// settings and defers only the disk save and backend sync. The label shows one decimal, so
        /// 1.26 shows as "1.3".
        /// </summary>
        private void OnSensitivityXChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (SensitivityXText != null)
                SensitivityXText.Text = e.NewValue.ToString("F1");
            
            Services.ConfigService.Instance.Config.Gyroscope.SensitivityX = e.NewValue;
            SaveConfigDebounced();
        }

        private void OnSensitivityYChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (SensitivityYText != null)
                SensitivityYText.Text = e.NewValue.ToString("F1");
            
            Services.ConfigService.Instance.Config.Gyroscope.SensitivityY = e.NewValue;
            SaveConfigDebounced();
        }

        private void OnResetCurve(object sender, RoutedEventArgs e)
        {
            if (CurveEditor != null)
            {
                CurveEditor.Reset();
                MappingStatusText.Text = "Response Curve reset to linear.";
            }
        }

        private void OnSensitivityZChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (SensitivityZText != null)
                SensitivityZText.Text = e.NewValue.ToString("F1");
            
            Services.ConfigService.Instance.Config.Gyroscope.SensitivityZ = e.NewValue;
            SaveConfigDebounced();
        }

        /// <summary>
        /// MinOutput has no text label, so only the config value changes.
        /// </summary>
        private void OnMinOutputChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            Services.ConfigService.Instance.Config.Gyroscope.MinOutput = e.NewValue;
            SaveConfigDebounced();
        }

        // Debounced save: waits 500ms after last change before saving to disk
        private void InitializeSaveDebouncer()
        {
            // Each tick stops the timer first, so one burst of edits gives a single save and sync
            // rather than one every 500 ms.
            _saveDebounceTimer = new DispatcherTimer();
            _saveDebounceTimer.Interval = TimeSpan.FromMilliseconds(500);
            _saveDebounceTimer.Tick += (s, e) =>
            {
                _saveDebounceTimer.Stop();
                Services.ConfigService.Instance.SaveConfig();
                // Also sync gyro settings to backend for real-time processing
                SyncGyroSettingsToBackend();
            };
        }

        private void SaveConfigDebounced()
        {
            // Stop followed by Start restarts the 500 ms interval. Slider moves at 0, 200 and 400
            // ms therefore produce one save at about 900 ms.
            _saveDebounceTimer?.Stop();
            _saveDebounceTimer?.Start();
        }

        /// <summary>
        /// Copies the page's gyroscope settings into the VController config's gyroscope block,
        /// creating the block if absent, and pushes the whole config over SignalR. The curve is
        /// copied into a new ResponseCurveConfig holding the two control points. Later edits to the
        /// local curve object therefore reach the backend config only on the next sync.
        /// </summary>
        private void SyncGyroSettingsToBackend()
        {
            var gyroSettings = Services.ConfigService.Instance.Config.Gyroscope;
            var cfg = Services.VControllerConfigService.Instance.Config;
            if (cfg.Gyroscope == null)
                cfg.Gyroscope = new VControllerGyroSettings();
            cfg.Gyroscope.SensitivityX  = gyroSettings.SensitivityX;
            cfg.Gyroscope.SensitivityY  = gyroSettings.SensitivityY;
            cfg.Gyroscope.SensitivityZ  = gyroSettings.SensitivityZ;
            cfg.Gyroscope.MinOutput     = gyroSettings.MinOutput;
            // If the local curve is null, the VController config keeps whatever curve it already
            // held.
            if (gyroSettings.ResponseCurve != null)
                cfg.Gyroscope.ResponseCurve = new ResponseCurveConfig
                {
                    P1X = gyroSettings.ResponseCurve.P1X, P1Y = gyroSettings.ResponseCurve.P1Y,
                    P2X = gyroSettings.ResponseCurve.P2X, P2Y = gyroSettings.ResponseCurve.P2Y
                };

            App.SignalR.UpdateVControllerConfig(cfg);
        }

        /// <summary>
        /// Ignores changes made by code. Otherwise it tells the backend to enable or disable the
        /// "Gyroscope" group and mirrors the state into the local VController config, where
        /// LoadSensors reads it back. The local config is not written to disk here.
        /// </summary>
        private void OnEnableGyroChanged(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingToggle) return;
            if (_isInitializing) return;

            if (EnableGyroCard != null)
            {   
                bool isEnabled = EnableGyroCard.IsChecked;
                Services.AppLogger.Log($"[GyroPage] Toggle changed to: {isEnabled}");

                // 1. Send to Backend (Handles source enable/disable)
                App.SignalR.SetGroupEnabled("Gyroscope", isEnabled);

                // 2. Update Local Config (for UI persistence)
                var gyroGroup = Services.VControllerConfigService.Instance.Config.SourceGroups
                    .FirstOrDefault(g => g.Name.Equals("Gyroscope", StringComparison.OrdinalIgnoreCase)); 
                    
                // Only an exact "Gyroscope" name, in any case, is updated. If no such group
                // exists, the backend call has still been made.
                if (gyroGroup != null) 
                {
                    gyroGroup.IsEnabled = isEnabled;
                }
            }
        }

        /// <summary>
        /// Runs on page leave. It flushes any pending debounced change to the backend, saves to
        /// disk, stops the animation timer and disposes the mapper.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Save config immediately on page leave; a change still waiting for the timer goes to
            // the service too
            if (_saveDebounceTimer?.IsEnabled == true) SyncGyroSettingsToBackend();
            // Stopped only after the check above, because IsEnabled is what shows that a change is
            // still waiting.
            _saveDebounceTimer?.Stop();
            // Saved whether or not anything changed.
            Services.ConfigService.Instance.SaveConfig();

            if (_smoothingTimer != null)
                _smoothingTimer.Stop();

            // Cleanup gamepad mapper
            if (_gamepadMapper != null)
            {
                _gamepadMapper.GyroDataReceived -= OnGamepadGyroData;
                _gamepadMapper.Dispose();
                // Nulled so the Loaded handler builds a fresh mapper when the page is shown again;
                // null! only silences the nullable warning.
                _gamepadMapper = null!;
            }
        }

        /// <summary>
        /// Writes the card state to the Enable DWORD, 1 when checked and 0 when unchecked. Changes
        /// made by code are ignored.
        /// </summary>
        private void OnAutoRotationChanged(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || _isUpdatingToggle) return;
            try
            {
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + AUTO_ROTATION_KEY, "Enable", AutoRotationCard.IsChecked ? 1 : 0, RegistryValueKind.DWord);
            }
            catch
            {
                // Writing under HKLM needs administrator rights; without them the card shows the
                // stored state again.
                _isUpdatingToggle = true;
                LoadAutoRotationStatus();
                _isUpdatingToggle = false;
            }
        }

        /// <summary>
        /// Checks the card only when the Enable value is an integer, and checks it only for exactly
        /// 1. A missing key, a missing value, a non-integer value or a read error leaves the card
        /// untouched.
        /// </summary>
        private void LoadAutoRotationStatus()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(AUTO_ROTATION_KEY);
                if (key != null)
                {
                    var val = key.GetValue("Enable");
                    if (val is int iVal)
                    {
                       // Checked = Enabled (1)
                       AutoRotationCard!.IsChecked = iVal == 1;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the mapping in the three combos, updates the warning text and sends the mapping to
        /// the backend. Setting SelectedItem can raise OnAxisMappingChanged, which returns at once
        /// while _isInitializing is true, as it is when called from that handler.
        /// </summary>
        private void UpdateMappingUI()
        {
            SetComboSelection(PitchAxisCombo, _currentMapping.PitchAxis, _currentMapping.PitchInverted);
            SetComboSelection(YawAxisCombo, _currentMapping.YawAxis, _currentMapping.YawInverted);
            SetComboSelection(RollAxisCombo, _currentMapping.RollAxis, _currentMapping.RollInverted);
            ValidateMapping();
            SendMappingToCore();
        }

        /// <summary>
        /// async void, so callers go on without waiting for the send. With no SignalR client,
        /// nothing is sent.
        /// </summary>
        private async void SendMappingToCore()
        {
            if (App.SignalR != null)
            {
                await App.SignalR.SetSensorMapping(_currentMapping);
            }
        }

        /// <summary>
        /// Applies one combo's choice and keeps the three axes a permutation by swapping. Example:
        /// Pitch=X, Yaw=Y, Roll=Z. Choosing Y for Pitch finds Yaw using Y and gives Yaw the old X,
        /// leaving Pitch=Y, Yaw=X, Roll=Z.
        /// </summary>
        private void OnAxisMappingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing) return;
            _isInitializing = true; // Prevent recursion

            // Each early exit clears the flag again; leaving it set would silence every guarded
            // handler on the page.
            if (sender is not ComboBox combo) { _isInitializing = false; return; }
            if (combo.SelectedItem is not ComboBoxItem selectedItem) { _isInitializing = false; return; }

            // Tags have the form axis|inverted, for example "Y|true". SetComboSelection builds the
            // same form with a lower-case boolean.
            string tagValue = selectedItem.Tag?.ToString() ?? "";
            var parts = tagValue.Split('|');
            if (parts.Length != 2) { _isInitializing = false; return; }

            string selectedAxis = parts[0];
            bool selectedInverted = bool.Parse(parts[1]);

            // Invariant Logic: Infer others
            // 1. Check if this selection was already used by another axis (Conflict)
            // 2. If so, swap that other axis to the CURRENT axis's old value.
            // 3. This maintains the "permutation" invariant (every axis used exactly once).

            if (combo == PitchAxisCombo)
            {
                // Conflict Resolution
                if (_currentMapping.YawAxis == selectedAxis)
                {
                    // Yaw was using this axis, so Yaw takes Pitch's old axis
                    _currentMapping.YawAxis = _currentMapping.PitchAxis;
                    // Inversions are not swapped along with the axes.
                }
                else if (_currentMapping.RollAxis == selectedAxis)
                {
                    _currentMapping.RollAxis = _currentMapping.PitchAxis;
                }

                _currentMapping.PitchAxis = selectedAxis;
                _currentMapping.PitchInverted = selectedInverted;
            }
            else if (combo == YawAxisCombo)
            {
                // Same swap as for pitch, seen from yaw: whichever axis held the chosen value
                // takes yaw's old axis.
                if (_currentMapping.PitchAxis == selectedAxis)
                {
                    _currentMapping.PitchAxis = _currentMapping.YawAxis;
                }
                else if (_currentMapping.RollAxis == selectedAxis)
                {
                    _currentMapping.RollAxis = _currentMapping.YawAxis;
                }

                _currentMapping.YawAxis = selectedAxis;
                _currentMapping.YawInverted = selectedInverted;
            }
            else if (combo == RollAxisCombo)
            {
                if (_currentMapping.PitchAxis == selectedAxis)
                {
                    _currentMapping.PitchAxis = _currentMapping.RollAxis;
                }
                else if (_currentMapping.YawAxis == selectedAxis)
                {
                    _currentMapping.YawAxis = _currentMapping.RollAxis;
                }

                _currentMapping.RollAxis = selectedAxis;
                _currentMapping.RollInverted = selectedInverted;
            }

            // Runs with the flag still set, so the combo updates it makes do not re-enter this
            // handler. It also validates the mapping and sends it to the backend.
            UpdateMappingUI();
            
            
            if (_gamepadMapper != null)
            {
                // Updating the mapper here means the local preview follows the same mapping the
                // backend was just sent.
                _gamepadMapper.SetAxisMapping(_currentMapping);
            }
            

            _isInitializing = false;
        }

        /// <summary>
        /// Replaces _currentMapping with the profile ConfigService returns for the provider key and
        /// optional lookup name, then refreshes the combos, the backend and the mapper. Does
        /// nothing for an empty key.
        /// </summary>
        public void LoadGyroProfile(string providerName, string? lookupName = null)
        {
            if (string.IsNullOrEmpty(providerName)) return;

            _currentMapping = Services.ConfigService.Instance.GetGyroProfile(providerName, lookupName);
            UpdateMappingUI();

            
            if (_gamepadMapper != null)
            {
                _gamepadMapper.SetAxisMapping(_currentMapping);
            }
            

            // Written after UpdateMappingUI, so any invalid-mapping warning it set is replaced by
            // this message.
            MappingStatusText.Text = "Loaded profile for " + providerName;
        }

        /// <summary>
        /// Saves under the same key OnSensorSelectionChanged loads with: the source name, or
        /// "SelfDevice" for the internal sensor. The machine model used as lookupName on load is
        /// not passed here.
        /// </summary>
        private void OnSaveMapping(object sender, RoutedEventArgs e)
        {
            if (_currentInputSource == null) return;

            // Profiles are keyed by source name (provider).
            
            string keyToSave = _currentInputSource.Name; // e.g. "Wireless Controller"
            
            // Special handling for Internal Sensor ID
            if (_currentInputSource.Id == "internal_sensor")
            {
                keyToSave = "SelfDevice";
            }

            Services.ConfigService.Instance.SaveGyroProfile(keyToSave, _currentMapping);
            
            Services.AppLogger.Log($"[Gyro] Saved profile for {keyToSave} (Source: {_currentInputSource.Name})");
            MappingStatusText.Text = "Saved profile for " + keyToSave;
        }

        private void OnResetMapping(object sender, RoutedEventArgs e)
        {
            // A new GyroAxisMapping supplies the defaults. It goes through the same path as a
            // loaded profile, but nothing is saved until the user saves.
            _currentMapping = new GyroAxisMapping(); // Default
            UpdateMappingUI();
            
            
            if (_gamepadMapper != null)
            {
                _gamepadMapper.SetAxisMapping(_currentMapping);
            }
            
            MappingStatusText.Text = "Mapping reset to defaults";
        }

        /// <summary>
        /// Clearing the text on a valid mapping also removes any earlier status message.
        /// </summary>
        private void ValidateMapping()
        {
            if (_currentMapping.IsValid())
            {
                MappingStatusText.Text = "";
            }
            else
            {
                MappingStatusText.Text = "Warning: Invalid mapping. Each axis (X, Y, Z) must be used exactly once.";
            }
        }


        /// <summary>
        /// Loads the model for imageKey with a fixed "handheld" argument and centers it on the
        /// origin so the gizmo rotates about its middle. It shrinks the model if it is larger than
        /// 3 units. Example: bounds 0..6 by 0..2 by 0..1 are shifted by (-3,-1,-0.5) and then
        /// scaled by 3/6 = 0.5. A null or empty-bounded result leaves the current model shown.
        /// </summary>
        public void Load3DModel(string imageKey)
        {
            if (string.IsNullOrEmpty(imageKey)) imageKey = "cube";
            
            // Use DeviceModelLoader
            var loader = new DeviceModelLoader();
            var model = loader.LoadDeviceModel(imageKey, "handheld");
            
            if (model != null && !model.Bounds.IsEmpty)
            {
                // The loaded model might have offset bounds, so center it manually
                // since RotatableGizmo is the pivot: get bounds, calculate center, apply counter translate.
                
                var bounds = model.Bounds;
                
                // Auto-scale: shrink to fit in ~3 world units
                double maxDimension = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ));
                double targetSize = 3.0;
                
                // Group children apply in order, so translation happens before scaling and the
                // scale is about the already-centered origin.
                var transform = new Transform3DGroup();
                
                // 1. Center it
                transform.Children.Add(new TranslateTransform3D(
                    -(bounds.X + bounds.SizeX / 2),
                    -(bounds.Y + bounds.SizeY / 2),
                    -(bounds.Z + bounds.SizeZ / 2)
                ));

                // 2. Scale it (Uniform)
                if (maxDimension > targetSize)
                {
                    double scale = targetSize / maxDimension;
                    transform.Children.Add(new ScaleTransform3D(scale, scale, scale));
                }

                model.Transform = transform;
                
                // Force visual properties
                ForceModelVisibility(model);
                
                // Setup Visuals
                if (GizmoModel != null)
                    GizmoModel.Content = model;
            }
        }

        /// <summary>
        /// Recursively gives every GeometryModel3D one light-gray diffuse plus white specular
        /// material on front and back, so the model shows lit from either side whatever materials
        /// it loaded with. Other Model3D kinds, such as lights, are left as they are.
        /// </summary>
        private void ForceModelVisibility(Model3D model)
        {
            if (model is GeometryModel3D geoModel)
            {
                // Create a bright metallic material
                var material = new MaterialGroup();
                material.Children.Add(new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(180, 180, 180))));
                material.Children.Add(new SpecularMaterial(new SolidColorBrush(Colors.White), 60));
                
                geoModel.Material = material;
                geoModel.BackMaterial = material;
            }
            else if (model is Model3DGroup group)
            {
                foreach (var child in group.Children)
                {
                    ForceModelVisibility(child);
                }
            }
        }

        // Viewport click to reset reference


        private void OnViewportClick(object sender, MouseButtonEventArgs e)
        {
            // Hard reset for both modes
            _currentPitchAngle = 0;
            // Clears both the differential angles and the reference-mode state. Marking now as the
            // last movement delays auto-centering for another SMOOTHING_DELAY.
            _currentYawAngle = 0;
            _currentRollAngle = 0;
            _currentOrientation = Quaternion.Identity;
            _referenceOrientation = Quaternion.Identity;
            _referenceSet = false;
            _lastSignificantMovement = DateTime.UtcNow;

            if (ReferenceStatusText != null)
            {
                ReferenceStatusText.Text = "Reference: Not Set";
            }
            
            // Refresh the visualization
            UpdateReferenceVisualization(0, 0, 0);
        }

        // Gamepad gyro data event handler
        private void OnGamepadGyroData(float pitch, float yaw, float roll)
        {
            // Update UI on dispatcher thread
            Dispatcher.Invoke(() =>
            {
                // Check button states
                // Use property access safely
                if (PitchToggle is { IsChecked: false }) pitch = 0;
                // Dispatcher.Invoke blocks the mapper's calling thread until this block has run on
                // the UI thread. A toggled-off axis is zeroed before display, so it no longer
                // counts toward the activity check either.
                if (YawToggle is { IsChecked: false }) yaw = 0;
                if (RollToggle is { IsChecked: false }) roll = 0;
                
                // Update current values display
                if (GyroValuesText != null)
                {
                    GyroValuesText.Text = $"Pitch: {pitch:F1}°/s  Yaw: {yaw:F1}°/s  Roll: {roll:F1}°/s";
                }

                // Update 3D visualization based on current mode
                if (_currentMode == VisualizationMode.Differential)
                {
                    // Both branches get the same °/s rates. The differential view turns them into
                    // tilt angles, and the reference view integrates them over time.
                    UpdateDifferentialVisualization(pitch, yaw, roll);
                }
                else
                {
                    UpdateReferenceVisualization(pitch, yaw, roll);
                }

                // Update status text (useful for debugging frozen state)
                var timeSinceMove = (DateTime.UtcNow - _lastSignificantMovement).TotalSeconds;
                // SMOOTHING_DELAY is also when centering starts, so the status text agrees with it.
                string statusStr = timeSinceMove > SMOOTHING_DELAY ? "Auto-Centering" : "Active";
                if (GyroStatusText != null)
                    GyroStatusText.Text = $"Gyrometer: {statusStr} (Idle: {timeSinceMove:F1}s)";

                // Update last update time
                if (LastUpdateText != null)
                {
                    // Local wall-clock time; the idle timing above uses UTC.
                    LastUpdateText.Text = $"Last Update: {DateTime.Now:HH:mm:ss}";
                }
            });
        }

        /// <summary>
        /// Sets the tilt directly from the latest rates rather than integrating them: angle = rate
        /// × 0.2, so a 50°/s pitch gives 10 degrees. Samples whose summed magnitude is 0.2 or less
        /// leave the last angles in place for OnSmoothingTick to bring back. Samples above 0.05
        /// still postpone centering.
        /// </summary>
        private void UpdateDifferentialVisualization(float pitch, float yaw, float roll)
        {
            // Use a fixed visual gain (lower = more subtle)
            float visualGain = VISUAL_THRESHOLD;
            
            // Calculate magnitude of movement
            float totalMagnitude = Math.Abs(pitch) + Math.Abs(yaw) + Math.Abs(roll);
            bool isMoving = totalMagnitude > ACTIVITY_THRESHOLD;
            
            // Update last movement time if significant
            if (isMoving)
            {
                _lastSignificantMovement = DateTime.UtcNow;
            }
            
            // Apply minimal threshold to filter noise
            if (totalMagnitude > VISUAL_THRESHOLD)
            {
                // Update current angle values directly from gyroscope
                _currentPitchAngle = pitch * visualGain;
                _currentYawAngle = yaw * visualGain;
                _currentRollAngle = roll * visualGain;
                
                // Apply the rotation immediately
                ApplyDifferentialRotation(_currentPitchAngle, _currentYawAngle, _currentRollAngle);
            }
        }

        /// <summary>
        /// Builds a fresh transform on each call from absolute angles in degrees. Group children
        /// apply in order: pitch about X, then yaw about Y, then roll about Z.
        /// </summary>
        private void ApplyDifferentialRotation(double pitch, double yaw, double roll)
        {
            // Create rotation around each axis
            if (RotatableGizmo != null)
            {
                var transformGroup = new Transform3DGroup();
                
                // Rotate around X-axis (pitch)
                var pitchRotation = new AxisAngleRotation3D(new Vector3D(1, 0, 0), pitch);
                transformGroup.Children.Add(new RotateTransform3D(pitchRotation));
                
                // Rotate around Y-axis (yaw)
                var yawRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), yaw);
                transformGroup.Children.Add(new RotateTransform3D(yawRotation));
                
                // Rotate around Z-axis (roll)
                var rollRotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), roll);
                transformGroup.Children.Add(new RotateTransform3D(rollRotation));
                
                RotatableGizmo.Transform = transformGroup;
            }
        }

        // Timer to smoothly return to center after device stops
        private void OnSmoothingTick(object sender, EventArgs e)
        {
            // Reference mode has its own decay, so this timer does nothing there.
            if (_currentMode != VisualizationMode.Differential) return;

            // Only start smoothing if device has been still for a while
            if ((DateTime.UtcNow - _lastSignificantMovement).TotalSeconds > SMOOTHING_DELAY)
            {
                // Smoothly reduce angles toward zero
                double deltaTime = 0.016; // 16ms timer interval
                // The step uses the nominal 16 ms rather than measured time, so a late tick still
                // moves 0.32 degrees.
                double reduction = RETURN_SPEED * deltaTime;
                
                // Reduce pitch angle toward zero
                _currentPitchAngle = LerpToZero(_currentPitchAngle, reduction);
                _currentYawAngle = LerpToZero(_currentYawAngle, reduction);
                _currentRollAngle = LerpToZero(_currentRollAngle, reduction);
                
                // Apply the smoothed rotation
                ApplyDifferentialRotation(_currentPitchAngle, _currentYawAngle, _currentRollAngle);
            }
        }

        /// <summary>
        /// Moves a value toward zero by speed without crossing it, and snaps anything within 0.1 of
        /// zero to zero. Example: 0.5 with speed 0.32 gives 0.18, then 0 on the next step; -0.05
        /// returns 0 at once.
        /// </summary>
        private double LerpToZero(double current, double speed)
        {
            if (Math.Abs(current) < 0.1) // Close enough to zero
                return 0;
            
            if (current > 0)
                return Math.Max(0, current - speed);
            else
                return Math.Min(0, current + speed);
        }

        private void OnAxisToggleChanged(object sender, RoutedEventArgs e)
        {
            // Axis inputs are now controlled directly in OnGamepadGyroData
            // based on toggle button state
        }

        /// <summary>
        /// Index 0 is Differential and any other index is ReferencePoint. The accumulated state of
        /// the mode left behind is kept, not reset.
        /// </summary>
        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (VisualizationModeCombo.SelectedIndex == 0)
            {
                _currentMode = VisualizationMode.Differential;
                if (ReferenceControls != null)
                    ReferenceControls.Visibility = Visibility.Collapsed;
            }
            else
            {
                _currentMode = VisualizationMode.ReferencePoint;
                if (ReferenceControls != null)
                    ReferenceControls.Visibility = Visibility.Visible;
            }
        }



        /// <summary>
        /// Stores the current orientation as the zero pose. The zero-rate update right after then
        /// displays identity and applies one step of decay.
        /// </summary>
        private void OnSetReference(object sender, RoutedEventArgs e)
        {
            // Store current orientation as reference
            _referenceOrientation = _currentOrientation;
            _referenceSet = true;
            
            ReferenceStatusText.Text = "Reference: Set";
            
            // Update visualization to show change from new reference
            UpdateReferenceVisualization(0, 0, 0);
        }

        /// <summary>
        /// Integrates rates into _currentOrientation. Each axis angle is -rate × Δt degrees,
        /// combined as pitch·yaw·roll and multiplied on the right, so the delta is in the model's
        /// own frame. Example: yaw 90°/s over 0.02 s gives a -1.8° turn about Y. The shown pose is
        /// taken before the decay step.
        /// </summary>
        private void UpdateReferenceVisualization(float pitch, float yaw, float roll)
        {
            // Calculate time delta
            var now = DateTime.UtcNow;
            // Δt is measured between calls of either kind, including the zero-rate calls from
            // resets. It is capped at 0.1 s, so a long gap such as the first sample after
            // switching modes adds at most a tenth of a second of rotation.
            double deltaTime = (now - _lastUpdate).TotalSeconds;
            _lastUpdate = now;

            // Clamp delta time to prevent huge jumps
            if (deltaTime > 0.1) deltaTime = 0.1;

            // Convert gyroscope rates (°/s) to angle change per frame
            double pitchRad = -pitch * deltaTime * Math.PI / 180.0;
            double yawRad = -yaw * deltaTime * Math.PI / 180.0;
            double rollRad = -roll * deltaTime * Math.PI / 180.0;

            // --- LOCAL ROTATION ACCUMULATION ---
            // Create quaternions for each rotation
            var pitchQuat = new Quaternion(new Vector3D(1, 0, 0), pitchRad * 180.0 / Math.PI);
            var yawQuat = new Quaternion(new Vector3D(0, 1, 0), yawRad * 180.0 / Math.PI);
            var rollQuat = new Quaternion(new Vector3D(0, 0, 1), rollRad * 180.0 / Math.PI);
            
            // Combine rotations: first apply roll, then yaw, then pitch
            var deltaQuat = Quaternion.Multiply(Quaternion.Multiply(pitchQuat, yawQuat), rollQuat);

            // APPLY TO CURRENT ORIENTATION (Local Space)
            // current = current * delta
            _currentOrientation = Quaternion.Multiply(_currentOrientation, deltaQuat);
            // Renormalizing each step stops rounding from drifting the quaternion off unit length,
            // which would distort the model as well as rotate it.
            _currentOrientation.Normalize();

            // --- VISUALIZATION ---
            Quaternion displayRotation;
            if (_referenceSet)
            {
                // Calculate rotation FROM reference TO current
                // final = inverse(reference) * current
                var invRef = _referenceOrientation;
                // Invert works on this local copy because Quaternion is a struct, so the stored
                // reference is unchanged.
                invRef.Invert();
                displayRotation = Quaternion.Multiply(invRef, _currentOrientation);
            }
            else
            {
                 displayRotation = _currentOrientation;
            }

            // --- DECAY ---
            double reductionRate = 0.2;
            // Slerps 0.2 × Δt of the way toward identity; at Δt = 0.016 s that is 0.0032 per
            // update.
            double lerpAmount = reductionRate * deltaTime;
            _currentOrientation = Quaternion.Slerp(_currentOrientation, Quaternion.Identity, lerpAmount);
            _currentOrientation.Normalize();

            if (RotatableGizmo != null)
            {
                RotatableGizmo.Transform = QuaternionToRotation3D(displayRotation);
            }
        }

        /// <summary>
        /// Expands the quaternion into a 3×3 rotation matrix with no translation. The formula
        /// assumes unit length, which the caller's Normalize provides.
        /// </summary>
        private Transform3D QuaternionToRotation3D(Quaternion q)
        {
            // Convert quaternion to 3x3 rotation matrix
            double xx = q.X * q.X;
            double xy = q.X * q.Y;
            double xz = q.X * q.Z;
            double xw = q.X * q.W;
            double yy = q.Y * q.Y;
            double yz = q.Y * q.Z;
            double yw = q.Y * q.W;
            double zz = q.Z * q.Z;
            double zw = q.Z * q.W;

            return new MatrixTransform3D(new Matrix3D(
                1 - 2 * yy - 2 * zz, 2 * xy - 2 * zw, 2 * xz + 2 * yw, 0,
                2 * xy + 2 * zw, 1 - 2 * xx - 2 * zz, 2 * yz - 2 * xw, 0,
                2 * xz - 2 * yw, 2 * yz + 2 * xw, 1 - 2 * xx - 2 * yy, 0,
                0, 0, 0, 1
            ));
        }

        /// <summary>
        /// Selects the item whose Tag equals "axis|inverted" with a lower-case boolean, for example
        /// "Z|false". If no item matches, the current selection is left as it is.
        /// </summary>
        internal static void SetComboSelection(ComboBox combo, string axis, bool inverted)
        {
            if (combo == null) return;

            string tag = axis + "|" + inverted.ToString().ToLower();
            foreach (ComboBoxItem item in combo.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
