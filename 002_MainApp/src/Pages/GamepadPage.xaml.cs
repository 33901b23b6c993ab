/*
 * Shows a live picture of the selected gamepad and lets the user open calibration panels for its
 * triggers and sticks. The page loads the device list from App.SignalR into GamepadSourceCombo; on
 * each selection it subscribes to that device's sensor stream and loads its profile from
 * GamepadConfigService. Sensor events are moved to the UI thread and filtered by device id. Fields
 * are read through GetVal and GetValDouble, normalised, run through the profile's calibration, and
 * pushed to Visualizer and to whatever ConfigPanel holds. _activeView and the enabled state of the
 * four config buttons together record which panel is open, and SwitchToDashboard restores both.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MainApp.Services;
using MainApp.Controls;

namespace MainApp.Pages
{
    public partial class GamepadPage : Page
    {
        private const string FrontImagePath = @"D:\Develop-AI\AmdHandheldControl\Resources\White_Gamepad_Front.png";
        private const string BackImagePath = @"D:\Develop-AI\AmdHandheldControl\Resources\White_Gamepad_Back.png";

        /// <summary>
        /// Created once in the constructor; supplies per-device profiles and the GlobalConfig
        /// shared by trigger processing, the dashboard and trigger calibration.
        /// </summary>
        private GamepadConfigService _configService;
        /// <summary>
        /// Null until a device is selected or a calibration button calls EnsureProfileExists; while
        /// null, UpdateVisualFeedback shows uncalibrated values.
        /// </summary>
        private GamepadProfile? _currentProfile;
        /// <summary>
        /// Always the same object as ConfigPanel.Content; UpdateVisualFeedback type-tests it to
        /// decide where live input goes.
        /// </summary>
        private UserControl? _activeView;
        /// <summary>
        /// Device id currently subscribed on App.SignalR, or null when none; compared against the
        /// selection so reselecting the same device does not subscribe twice.
        /// </summary>
        private string? _currentSubscriptionId;

        /// <summary>
        /// Item type for GamepadSourceCombo, built by RefreshGamepadList from either JSON or plain
        /// objects returned by the backend.
        /// </summary>
        public class GamepadInfo
        {
            public string Id { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            /// <summary>
            /// A list control with no item template shows ToString, so the combo displays the name
            /// while selection logic works on Id.
            /// </summary>
            public override string ToString() => DisplayName;
        }

        public GamepadPage()
        {
            InitializeComponent();
            _configService = new GamepadConfigService();
            Loaded += GamepadPage_Loaded;
            Unloaded += GamepadPage_Unloaded;
        }

        private async void GamepadPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a connection the page stays inert: no handlers, no device list and no
            // dashboard.
            if (App.SignalR == null) return;

            // Loaded can fire again after Unloaded when a page is shown again; the matching
            // removals in GamepadPage_Unloaded keep each handler attached once.
            App.SignalR.InputSourcesChanged += OnInputSourcesChanged;
            App.SignalR.SensorDataReceived += OnSensorDataReceived;

            // Awaited so the combo holds the new items and any restored selection before the
            // dashboard is set up.
            await RefreshGamepadList();
            
            // Initial State: Show visualizer (Dashboard) and empty panel
            SwitchToDashboard();
        }

        private void GamepadPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.SignalR != null)
            {
                App.SignalR.InputSourcesChanged -= OnInputSourcesChanged;
                App.SignalR.SensorDataReceived -= OnSensorDataReceived;
                // Clearing the id means that after a reload the next selection sees a different id
                // and subscribes again, even for the same device.
                if (!string.IsNullOrEmpty(_currentSubscriptionId))
                {
                    App.SignalR.UnsubscribeFromSensor(_currentSubscriptionId);
                    _currentSubscriptionId = null;
                }
            }
        }

        private async void OnInputSourcesChanged()
        {
            // The refresh touches the combo, so it is queued on the page's Dispatcher rather than
            // run on the thread that raised the event.
            await Dispatcher.InvokeAsync(async () => await RefreshGamepadList());
        }

        /// <summary>
        /// Runs the update synchronously on the UI thread and drops frames for any device other
        /// than the selected one, so events still arriving for a previous subscription change
        /// nothing. Exceptions are swallowed.
        /// </summary>
        private void OnSensorDataReceived(string id, object state)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (GamepadSourceCombo.SelectedItem is GamepadInfo selectedGP && selectedGP.Id == id)
                    {
                        UpdateVisualFeedback(state);
                    }
                });
            }
            catch { }
        }

        private void UpdateVisualFeedback(object state)
        {
            try
            {
                // Buttons are copied straight through; triggers and sticks are normalised,
                // calibrated when a profile is loaded, then sent to Visualizer and the active
                // panel. Any exception ends the frame silently, leaving controls already set this
                // frame updated.
                if (Visualizer != null)
                {
                    // 1. Update Face Buttons
                    Visualizer.SetButtonState("ButtonA", GetVal(state, "ButtonA"));
                    Visualizer.SetButtonState("ButtonB", GetVal(state, "ButtonB"));
                    Visualizer.SetButtonState("ButtonX", GetVal(state, "ButtonX"));
                    Visualizer.SetButtonState("ButtonY", GetVal(state, "ButtonY"));

                    // 2. Update D-Pad
                    Visualizer.SetButtonState("DPadUp", GetVal(state, "DPadUp"));
                    Visualizer.SetButtonState("DPadDown", GetVal(state, "DPadDown"));
                    Visualizer.SetButtonState("DPadLeft", GetVal(state, "DPadLeft"));
                    Visualizer.SetButtonState("DPadRight", GetVal(state, "DPadRight"));

                    // 3. Update System Buttons
                    Visualizer.SetButtonState("Start", GetVal(state, "Start"));
                    Visualizer.SetButtonState("Back", GetVal(state, "Back"));
                    Visualizer.SetButtonState("Guide", GetVal(state, "Guide"));

                    // 4. Update Shoulders & Thumbs
                    Visualizer.SetButtonState("LeftShoulder", GetVal(state, "LeftShoulder"));
                    Visualizer.SetButtonState("RightShoulder", GetVal(state, "RightShoulder"));
                    Visualizer.SetButtonState("LeftThumb", GetVal(state, "LeftThumb"));
                    Visualizer.SetButtonState("RightThumb", GetVal(state, "RightThumb"));

                    // 4. Update Triggers (Robust Fallback)
                    double rawLeft = GetValDouble(state, "RawLeftTrigger");
                    double rawRight = GetValDouble(state, "RawRightTrigger");
                    
                    // Fallback if Raw is 0 or missing
                    if (rawLeft == 0 && rawRight == 0) {
                        double leftFallback = GetValDouble(state, "LeftTrigger");
                        double rightFallback = GetValDouble(state, "RightTrigger");
                        // The fallback replaces both triggers together and only when at least one
                        // processed value is positive, so if just one raw trigger is pressed the
                        // other keeps its raw zero rather than mixing sources.
                        if (leftFallback > 0 || rightFallback > 0) { rawLeft = leftFallback; rawRight = rightFallback; }
                    }
                    
                    // Normalize 0-255 to 0-1 if needed
                    if (rawLeft > 1.0) rawLeft /= 255.0;
                    if (rawRight > 1.0) rawRight /= 255.0;
                    
                    rawLeft = Math.Clamp(rawLeft, 0.0, 1.0);
                    rawRight = Math.Clamp(rawRight, 0.0, 1.0);

                    // 5. Update Sticks (Robust Fallback)
                    double lsx = GetValDouble(state, "RawLeftStickX") / 32768.0;
                    double lsy = GetValDouble(state, "RawLeftStickY") / 32768.0;
                    double rsx = GetValDouble(state, "RawRightStickX") / 32768.0;
                    double rsy = GetValDouble(state, "RawRightStickY") / 32768.0;

                    // Fallback if Raw is 0 or missing
                    if (lsx == 0 && lsy == 0 && rsx == 0 && rsy == 0) {
                        // Processed axes are tried only when all four raw axes are zero, and each
                        // is then accepted or rejected on its own.
                        double lsx_val = GetValDouble(state, "LeftStickX") / 32768.0;
                        double lsy_val = GetValDouble(state, "LeftStickY") / 32768.0;
                        double rsx_val = GetValDouble(state, "RightStickX") / 32768.0;
                        double rsy_val = GetValDouble(state, "RightStickY") / 32768.0;
                        
                        // If Processed values are non-zero, use them; otherwise keep sticks at 0 (center)
                        if (Math.Abs(lsx_val) > 0.01) lsx = lsx_val;
                        if (Math.Abs(lsy_val) > 0.01) lsy = lsy_val;
                        if (Math.Abs(rsx_val) > 0.01) rsx = rsx_val;
                        if (Math.Abs(rsy_val) > 0.01) rsy = rsy_val;
                    }

                    // Clamp to valid range just in case of noise
                    lsx = Math.Clamp(lsx, -1.0, 1.0);
                    lsy = Math.Clamp(lsy, -1.0, 1.0);
                    rsx = Math.Clamp(rsx, -1.0, 1.0);
                    rsy = Math.Clamp(rsy, -1.0, 1.0);

                    // 6. Apply Calibration
                    double finalLt = rawLeft;
                    double finalRt = rawRight;
                    double finalLsx = lsx;
                    double finalLsy = lsy;
                    double finalRsx = rsx;
                    double finalRsy = rsy;

                    // With no profile the final values equal the normalised raw ones;
                    // ProcessTrigger also takes GlobalConfig, while ProcessStick uses only that
                    // stick's own settings.
                    if (_currentProfile != null && _configService != null)
                    {
                        finalLt = GamepadConfigService.ProcessTrigger(rawLeft, _currentProfile.LeftTrigger, _configService.GlobalConfig);
                        finalRt = GamepadConfigService.ProcessTrigger(rawRight, _currentProfile.RightTrigger, _configService.GlobalConfig);
                        
                        (finalLsx, finalLsy) = GamepadConfigService.ProcessStick(lsx, lsy, _currentProfile.LeftStick);
                        (finalRsx, finalRsy) = GamepadConfigService.ProcessStick(rsx, rsy, _currentProfile.RightStick);
                    }

                    // Apply to Visualizer
                    Visualizer.LeftStickOffsetX = finalLsx * 20;
                    Visualizer.LeftStickOffsetY = finalLsy * -20;
                    Visualizer.RightStickOffsetX = finalRsx * 20;
                    Visualizer.RightStickOffsetY = finalRsy * -20;
                    Visualizer.LeftTrigger = finalLt;
                    Visualizer.RightTrigger = finalRt;

                    // Update Dashboard Values
                    if (_activeView is GamepadDashboardControl dashboard)
                    {
                        // Handle Trigger State for Dashboard
                        var (ltActive, ltTrigger) = GamepadConfigService.GetTriggerState(rawLeft, _currentProfile?.LeftTrigger, _configService?.GlobalConfig);
                        var (rtActive, rtTrigger) = GamepadConfigService.GetTriggerState(rawRight, _currentProfile?.RightTrigger, _configService?.GlobalConfig);

                        // Update Dashboard
                        dashboard.Update(
                            finalLsx, finalLsy, finalRsx, finalRsy, 
                            finalLt, finalRt, 
                            ltActive, ltTrigger, rtActive, rtTrigger
                        );
                    }
                    // Handle Stick Calibration Modal Updates
                    else if (_activeView is StickCalibrationControl stickCal)
                    {
                        // A disabled config button marks the calibration panel that is open;
                        // ResetButtons re-enables all four when it closes. Calibration panels get
                        // the pre-calibration values lsx/rsx and rawLeft/rawRight, not the processed
                        // ones.
                        if (!BtnConfigLs.IsEnabled) // Left Stick active
                        {
                            stickCal.UpdateLivePosition(lsx, lsy);
                        }
                        else if (!BtnConfigRs.IsEnabled) // Right Stick active
                        {
                            stickCal.UpdateLivePosition(rsx, rsy);
                        }
                    }
                    // Handle Trigger Calibration Modal Updates
                    else if (_activeView is TriggerCalibrationControl trigCal)
                    {
                        if (!BtnConfigL2.IsEnabled) // Left Trigger active
                        {
                            // The trigger panel receives the normalised 0..1 value from before
                            // ProcessTrigger, i.e. the input that calibration acts on.
                            trigCal.RawInput = rawLeft;
                        }
                        else if (!BtnConfigR2.IsEnabled) // Right Trigger active
                        {
                            trigCal.RawInput = rawRight; 
                        }
                    }
                }
            }
            catch { }
        }

        // Raw Property Access Helper (Dynamic or JsonElement)
        internal static bool GetVal(dynamic s, string prop) {
            // JSON is tried with the exact name, then with the first letter lowered (ButtonA
            // becomes buttonA); an absent field gives false. For other objects a public property
            // is read by reflection: a missing property gives false, and a value that is not a
            // bool fails the cast and also returns false.
            if (s is JsonElement elem) {
                // Try exact match (PascalCase)
                if (elem.TryGetProperty(prop, out var val)) return val.GetBoolean();
                // Try camelCase
                // prop is PascalCase (e.g. ButtonA), need camelCase (buttonA)
                char firstChar = char.ToLower(prop[0]);
                var camelCase = firstChar + prop.Substring(1);
                if (elem.TryGetProperty(camelCase, out var valCamel)) return valCamel.GetBoolean();
                
                return false;
            }
            // Object Property
            try { return (bool)(s.GetType().GetProperty(prop)?.GetValue(s) ?? false); } 
            catch { return false; }
        }

        internal static double GetValDouble(dynamic s, string prop) {
             if (s is JsonElement elem) {
                 // Try exact match (PascalCase) but check if exists first
                 if (elem.TryGetProperty(prop, out var val)) return val.GetDouble();

                 // Try camelCase (needed for Trigger/Stick event args)
                 char firstChar = char.ToLower(prop[0]);
                 var camelCase = firstChar + prop.Substring(1);
                 if (elem.TryGetProperty(camelCase, out var valCamel)) return valCamel.GetDouble();

                return 0.0;
             }
             try { return Convert.ToDouble(s.GetType().GetProperty(prop)?.GetValue(s)); }
             catch { return 0.0; }
        }

        private async void GamepadSourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
             // The choice is stored in UiStateService so RefreshGamepadList can restore it later.
             // The subscription only changes when the id differs, and the old one is awaited
             // unsubscribed before the new one starts; the profile is reloaded every time, even
             // for the same id.
             var selected = GamepadSourceCombo.SelectedItem as GamepadInfo;
             if (selected != null)
             {
                 UiStateService.LastGamepadId = selected.Id;
                 if (_currentSubscriptionId != selected.Id)
                 {
                     if (!string.IsNullOrEmpty(_currentSubscriptionId))
                     {
                         await App.SignalR.UnsubscribeFromSensor(_currentSubscriptionId);
                     }
                     // Stored before SubscribeToSensor is awaited, so a second selection arriving
                     // during that await already sees this id as current.
                     _currentSubscriptionId = selected.Id;
                     await App.SignalR.SubscribeToSensor(_currentSubscriptionId);
                 }
                 LoadProfileForCurrent();
             }
        }

        private void LoadProfileForCurrent()
        {
             var selected = GamepadSourceCombo.SelectedItem as GamepadInfo;
             if (selected != null)
             {
                 // Replacing the profile and returning to the dashboard closes any open
                 // calibration panel, which still holds settings objects from the previous
                 // profile.
                 _currentProfile = _configService.GetProfile(selected.Id);
                 SwitchToDashboard();
             }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshGamepadList();
        }

        private async Task RefreshGamepadList()
        {
             // Errors are swallowed: a failure while fetching the list leaves the combo's previous
             // items and selection in place.
             try
             {
                 // Get fresh list from backend
                 var sources = await App.SignalR.GetGamepads();
                 var newItems = new List<GamepadInfo>();

                 if (sources != null)
                 {
                     foreach (var s in sources)
                     {
                         try
                         {
                             // Defaults keep a source listed even when its fields are missing:
                             // empty id and type, name "Unknown".
                             string id = "", type = "";
                             string display = "Unknown";

                             if (s is System.Text.Json.JsonElement el)
                             {
                                 // camelCase is checked before PascalCase; ToString on a JSON
                                 // string element gives its text without quotes.
                                 if (el.TryGetProperty("id", out var idProp) || el.TryGetProperty("Id", out idProp)) id = idProp.ToString();
                                 if (el.TryGetProperty("displayName", out var dnProp) || el.TryGetProperty("DisplayName", out dnProp)) display = dnProp.ToString();
                                 if (el.TryGetProperty("type", out var tyProp) || el.TryGetProperty("Type", out tyProp)) type = tyProp.ToString();
                             }
                             else
                             {
                                 // Any other object is read through dynamic binding; if a member
                                 // is missing the per-item catch drops that one source and keeps
                                 // the rest.
                                 dynamic d = s;
                                 id = d.Id?.ToString() ?? "";
                                 display = d.DisplayName?.ToString() ?? "Unknown";
                                 type = d.Type?.ToString() ?? "";
                             }
                             
                             newItems.Add(new GamepadInfo { Id = id, DisplayName = display, Type = type });
                         }
                         catch { }
                     }
                 }

                 // Store selection to restore
                 var currentId = (GamepadSourceCombo.SelectedItem as GamepadInfo)?.Id;

                 GamepadSourceCombo.ItemsSource = newItems;
                 
                 // On an empty list nothing is selected and the persisted id is kept for a later
                 // refresh.
                 if (newItems.Count > 0)
                 {
                     // Restore from persistence if possible, then current selection
                     string? targetId = !string.IsNullOrEmpty(UiStateService.LastGamepadId) 
                                        ? UiStateService.LastGamepadId 
                                        : (!string.IsNullOrEmpty(currentId) ? currentId : newItems[0].Id);
                                        
                     var targetItem = newItems.Find(x => x.Id == targetId);
                     
                     if (targetItem != null)
                         GamepadSourceCombo.SelectedItem = targetItem;
                     else 
                     {
                         GamepadSourceCombo.SelectedIndex = 0;
                         UiStateService.LastGamepadId = newItems[0].Id;
                     }
                 }
             }
             catch { }
        }

        // --- Navigation & Dashboard Logic ---

        private void ResetButtons()
        {
            // Re-enables all four config buttons, clearing the marker of the open calibration
            // panel; every panel switch calls this first.
            BtnConfigL2.IsEnabled = true;
            BtnConfigLs.IsEnabled = true;
            BtnConfigRs.IsEnabled = true;
            BtnConfigR2.IsEnabled = true;
        }

        private void SwitchToDashboard()
        {
            // Buttons are always re-enabled, but a new dashboard is built only when one is not
            // already shown, so repeated calls keep the existing instance and its GlobalConfig
            // initialisation.
            ResetButtons();
            if (!(_activeView is GamepadDashboardControl))
            {
                var dashboard = new GamepadDashboardControl();
                dashboard.Initialize(_configService.GlobalConfig);
                _activeView = dashboard; 
                ConfigPanel.Content = dashboard;
            }
        }

        // --- Click Handlers ---

        private void BtnConfigL2_Click(object sender, RoutedEventArgs e) 
        {
             // Calibration edits settings objects inside _currentProfile, so a profile must exist
             // even before any device is selected.
             EnsureProfileExists();
             ResetButtons();
             BtnConfigL2.IsEnabled = false;

             var ctrl = new TriggerCalibrationControl();
             // The save callback writes the profile and also GlobalConfig, which trigger
             // calibration receives alongside the trigger settings.
             ctrl.Initialize(_currentProfile.LeftTrigger, _configService.GlobalConfig, () => {
                 _configService.UpdateProfile(_currentProfile);
                 _configService.SaveGlobalConfig();
             });
             // Closing returns to the dashboard, which re-enables this button.
             ctrl.CloseAction = () => SwitchToDashboard();
             _activeView = ctrl;
             ConfigPanel.Content = ctrl;
        }

        private void BtnConfigR2_Click(object sender, RoutedEventArgs e)
        {
             EnsureProfileExists();
             ResetButtons();
             BtnConfigR2.IsEnabled = false;

             var ctrl = new TriggerCalibrationControl();
             // Mirrors the left trigger handler with the right trigger's settings and button.
             ctrl.Initialize(_currentProfile.RightTrigger, _configService.GlobalConfig, () => {
                 _configService.UpdateProfile(_currentProfile);
                 _configService.SaveGlobalConfig();
             });
             ctrl.CloseAction = () => SwitchToDashboard();
             _activeView = ctrl;
             ConfigPanel.Content = ctrl;
        }

        private void BtnConfigLs_Click(object sender, RoutedEventArgs e)
        {
             EnsureProfileExists();
              // ResetButtons() must be called FIRST to clear disabled flags for others
             ResetButtons();
             BtnConfigLs.IsEnabled = false; // Disable to prevent clicking again while active

             var ctrl = new StickCalibrationControl();
             // Stick calibration is not given GlobalConfig, so its callback saves only the
             // profile.
             ctrl.Initialize(_currentProfile.LeftStick, () => {
                 _configService.UpdateProfile(_currentProfile); 
             });
             ctrl.CloseAction = () => SwitchToDashboard();
             _activeView = ctrl; 
             
             ConfigPanel.Content = ctrl;
        }

        private void BtnConfigRs_Click(object sender, RoutedEventArgs e)
        {
             EnsureProfileExists();
              // ResetButtons() must be called FIRST to clear disabled flags for others
             ResetButtons();
             BtnConfigRs.IsEnabled = false; // Disable to prevent clicking again while active

             var ctrl = new StickCalibrationControl();
             // Mirrors the left stick handler with the right stick's settings; closing re-enables
             // BtnConfigRs through SwitchToDashboard.
             ctrl.Initialize(_currentProfile.RightStick, () => {
                 _configService.UpdateProfile(_currentProfile);
             });
             ctrl.CloseAction = () => SwitchToDashboard();
             _activeView = ctrl; 
             
             ConfigPanel.Content = ctrl;
        }

        private void EnsureProfileExists()
        {
            if (_currentProfile == null)
            {
                 // Fallback id used while no device profile is loaded, so calibration done before
                 // any selection is stored under this profile.
                 _currentProfile = _configService.GetProfile("default_unknown");
            }
        }
    }
}
