/*
 * Shows live hardware telemetry and lets the user pick a TDP power profile, a TDP control mode and
 * a CPU boost mode. Choices go to the backend through App.SignalR and are stored through
 * UnifiedSettingsManager. The constructor fills the controls from stored settings, then
 * LoadSettings fetches the user TDP range (at most once per process, into static fields) and
 * re-applies the stored values clamped to it. Handlers for telemetry, "ReceiveTdpStatus" and
 * "ProfileLoaded" are attached on each load and detached on unload, and all UI work is marshalled
 * to the dispatcher. IsUpdating stays true from construction until the first ProfileLoaded sync
 * finishes, so OnBoostModeChanged ignores selection changes that come from code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using OverlayApp.Models;
using OverlayApp.UserControls;
using OverlayApp.Services;

namespace OverlayApp.Pages
{
    public partial class PerformancePage : Page, INotifyPropertyChanged
    {
        // Metadata cached at class level to survive page navigations
        private static int _cachedUserMin = 5;
        /// <summary>
        /// Upper slider bound in watts. Like the minimum, it is static so a new page instance
        /// starts from the range fetched by an earlier one instead of the defaults.
        /// </summary>
        private static int _cachedUserMax = 75;
        /// <summary>
        /// Hardware TDP ceiling in watts, converted from the milliwatt value of GetHardwareTdpLimit
        /// and written only when that value is positive.
        /// </summary>
        private static int _cachedHwLimit = 0;
        /// <summary>
        /// Set only when a fetch ends with max above min. If the first backend call throws, it
        /// stays false and the next page instance tries again.
        /// </summary>
        private static bool _machineInfoLoaded = false;


        /// <summary>
        /// True for the duration of OnSimulateProfileClick. While set, OnTdpModeClick still sends
        /// the mode to the backend but neither updates _currentSettings nor stores it.
        /// </summary>
        private bool _suppressSave;

        /// <summary>
        /// Tag of the profile button to highlight. The empty string set for Gradient mode matches
        /// no button, so none is highlighted.
        /// </summary>
        private string _currentProfile = "Balanced";
        /// <summary>
        /// Foreground for the highlighted profile and mode buttons: gold while a game profile is
        /// active, white otherwise. UpdateUiState changes it before it redraws both button groups.
        /// </summary>
        private System.Windows.Media.Brush _currentForegroundBrush = Brushes.White;
        /// <summary>
        /// Working copy of the performance settings. Loads replace it with GetPerformanceSettings,
        /// and click handlers change it in place before they save the same value.
        /// </summary>
        private PerformanceMetrics _currentSettings = new();
        /// <summary>
        /// Compared with button tags for highlighting, and passed to the multi-TDP drawing, which
        /// draws knobs only for "MultiTDP".
        /// </summary>
        private string _currentTdpMode = "Fixed"; // Default
        private readonly UnifiedSettingsManager _settingsManager;
        /// <summary>
        /// Backing field of IsGameProfileActive. OnProfileLoaded writes it directly and then copies
        /// it into the settings manager.
        /// </summary>
        private bool _isGameProfileActive = false;
        /// <summary>
        /// Becomes true once a ProfileLoaded reload completes. Until then LoadCurrentSettings
        /// leaves IsUpdating true.
        /// </summary>
        private bool _hasSyncedOnce = false;
        /// <summary>
        /// Token returned by App.SignalR.On for the "ProfileLoaded" handler; OnUnloaded disposes it
        /// together with the status token below.
        /// </summary>
        private IDisposable? _profileLoadedSubscription;
        private IDisposable? _tdpStatusSubscription;


        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the caller's member name, so the two bindable property
        /// setters need not pass it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Starts true so that selection events raised while the constructor fills the controls do
        /// not reach the save in OnBoostModeChanged.
        /// </summary>
        private bool _isUpdating = true;

        /// <summary>
        /// Because the constructor reads settings before any backend sync, the first thing shown is
        /// whatever the settings manager holds locally.
        /// </summary>
        public PerformancePage()
        {
            InitializeComponent();
            // The XAML binds to this page's own properties, such as IsUpdating and
            // IsGameProfileActive.
            DataContext = this;

            // Has to be assigned before LoadCurrentSettings, which reads performance settings from
            // it.
            _settingsManager = OverlayApp.Services.UnifiedSettingsManager.Instance;
            
            // Load initial settings from local store
            LoadCurrentSettings();
            // Hardware limits, then the saved settings
            LoadSettings();
            
            // Subscriptions are made on Loaded rather than here because OnUnloaded removes them
            // and each new display has to add them back.
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// The handlers are attached on each load and OnUnloaded detaches them, so a page shown
        /// again gets them back and asks for the current profile again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Without a backend connection nothing is subscribed or requested, and the controls
            // keep the values filled in by the constructor.
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived += OnTelemetryReceived;
                // Status pushes arrive off the UI thread, so the profile is applied inside
                // Dispatcher.Invoke. Only a non-empty activeProfile string changes the highlighted
                // button, and nothing is saved from here.
                _tdpStatusSubscription = App.SignalR.On("ReceiveTdpStatus", (object data) =>
                {
                    // Checked before Invoke because Application.Current can be null while the app
                    // is shutting down.
                    if (Application.Current == null || Application.Current.Dispatcher == null) return;
                    try
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            try {
                                // The payload is expected to be a JsonElement. Any other type
                                // throws InvalidCastException, which the empty catch below
                                // absorbs.
                                var json = (System.Text.Json.JsonElement)data;
                                if (json.TryGetProperty("activeProfile", out var pProp))
                                {
                                    var prof = pProp.GetString() ?? "";
                                    if (!string.IsNullOrEmpty(prof))
                                    {
                                        _currentProfile = prof;
                                        UpdateProfileButtons();
                                    }
                                }
                            } catch {}
                        });
                    }
                    catch { }
                });

                // Initial sync
                _profileLoadedSubscription = App.SignalR.On("ProfileLoaded", (object data) =>
                {
                    // Any exception from OnProfileLoaded is swallowed here so that a malformed
                    // payload does not escape into the SignalR callback.
                    try
                    {
                        // After this handler is registered, the page asks the backend for the
                        // active profile, which should trigger ProfileLoaded. It then starts the
                        // machine-info fetch that resets the slider range.
                        OnProfileLoaded(data);
                    }
                    catch (Exception)
                    {
                    }
                });

                // Request current profile
                App.SignalR.InvokeAsync("RequestActiveProfile");

                // Fetch Machine Info for TDP Limits
                InitializeTdpLimits();
            }
        }

        /// <summary>
        /// Runs on every load, unlike the once-per-process fetch in LoadSettings. It deserializes
        /// MachineInfo directly and updates only the slider and its labels, not the static cache.
        /// Whichever of the two finishes last sets the range. All failures are swallowed.
        /// </summary>
        private async void InitializeTdpLimits()
        {
        try
        {
            if (App.SignalR == null) return;
            // Typed deserialization here, in contrast to the raw-JSON reading in LoadSettings. If
            // the backend returns null, nothing changes.
            var info = await App.SignalR.InvokeAsync<MachineInfo>("GetMachineInfo");
                if (info != null)
                {
                    Dispatcher.Invoke(() => {
                        // Milliwatts to whole watts by integer division, so 4500 becomes 4 and
                        // 15999 becomes 15.
                        int min = info.UserMinTdp / 1000;
                        int max = info.UserMaxTdp / 1000;

                        // A missing or sub-watt minimum becomes 5. A maximum below the minimum
                        // becomes minimum plus 10, so a reply with both values at 0 gives a range
                        // of 5 to 15 W.
                        if (min < 1) min = 5;
                        if (max < min) max = min + 10;

                        // Setting Minimum first can coerce the current Value upward. The Maximum
                        // assignment then clamps Value from above.
                        TdpSlider.Minimum = min;
                        TdpSlider.Maximum = max;
                        if (TdpMinText != null) TdpMinText.Text = $"{min}W";
                        if (TdpMaxText != null) TdpMaxText.Text = $"{max}W";
                    });
                }
         }
         catch (Exception) { }
        }

        /// <summary>
        /// Handles a profile switch pushed by the backend. It reads processName and
        /// isGameProfileEnabled, decides between game and global settings, reloads them and redraws
        /// the controls. It runs entirely on the UI dispatcher except for the backend refresh.
        /// </summary>
        private void OnProfileLoaded(object data)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Saving and the IsUpdating gate are both held for the whole reload. Each
                    // success or failure path below releases them, so control changes made while
                    // loading are not written back.
                    _settingsManager.SuspendSaving = true;
                    IsUpdating = true;
                    
                    var json = (System.Text.Json.JsonElement)data;
                    string pName = "";
                    bool gEnabled = false;
                    
                    // Case-insensitive search for properties
                    foreach (var prop in json.EnumerateObject())
                    {
                        // Names are matched case-insensitively because the payload's casing is not
                        // fixed. If a name appears twice, the later value wins.
                        if (prop.Name.Equals("processName", StringComparison.OrdinalIgnoreCase)) 
                        {
                            pName = prop.Value.GetString() ?? "";
                        }
                        else if (prop.Name.Equals("isGameProfileEnabled", StringComparison.OrdinalIgnoreCase)) 
                        {
                            // GetBoolean throws when the value is not a JSON boolean. That
                            // exception ends up in the outer catch.
                            gEnabled = prop.Value.GetBoolean();
                        }
                    }
                    
                    // SIMPLIFIED: No p-state recovery - just reload from disk directly
                    if (string.IsNullOrEmpty(pName)) gEnabled = false;
                    
                    // A game profile counts as active only when a process name came with the flag,
                    // because an empty name forces gEnabled to false above.
                    _isGameProfileActive = gEnabled;
                    _settingsManager.IsGameProfileActive = _isGameProfileActive;
                    
                    AppLogger.Log($"[PERF] Profile switch detected: {pName}, enabled={_isGameProfileActive}");
                    
                    // The game branch runs the backend refresh on the thread pool so that awaiting
                    // it does not block inside this dispatcher Invoke. Each UI step is sent back
                    // through the dispatcher.
                    if (_isGameProfileActive)
                    {
                        // Game profile: wait for backend to reload game profile from disk
                        Task.Run(async () =>
                        {
                            try
                            {
                                await _settingsManager.RefreshFromBackendAsync();
                                AppLogger.Log("[PERF] Refreshed from backend, updating UI");
                                
                                Application.Current?.Dispatcher?.Invoke(() =>
                                {
                                    LoadCurrentSettings();
                                    UpdateUiState(_isGameProfileActive);
                                    // Saving resumes only after the controls show the refreshed
                                    // settings. Otherwise the value changes made by the reload
                                    // could be stored as user edits.
                                    _settingsManager.SuspendSaving = false;
                                    _hasSyncedOnce = true;
                                    IsUpdating = false;
                                });
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Log($"[PERF] Failed to refresh from backend: {ex.Message}");
                                // When the refresh fails, the gates are released but the controls
                                // keep showing the previous settings.
                                Application.Current?.Dispatcher?.Invoke(() =>
                                {
                                    _settingsManager.SuspendSaving = false;
                                    IsUpdating = false;
                                });
                            }
                        });
                    }
                    else
                    {
                        // Returning to global: reload global.json directly (no P-state recovery)
                        AppLogger.Log("[PERF] Returning to global profile, reloading global.json");
                        // The global path reloads synchronously on the UI thread, so the controls
                        // update before this Invoke returns.
                        _settingsManager.LoadGlobalSettings();
                        
                        LoadCurrentSettings();
                        UpdateUiState(_isGameProfileActive);
                        _settingsManager.SuspendSaving = false;
                        _hasSyncedOnce = true;
                        IsUpdating = false;
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Log($"[PERF] Sync Error: {ex.Message}");
                    // Before the first successful sync, a failure releases the IsUpdating gate so
                    // the boost selector does not stay locked. After that, IsUpdating is left as
                    // it is.
                    if (!_hasSyncedOnce) IsUpdating = false;
                }
            });
        }

        /// <summary>
        /// Copies the settings manager's current performance settings into the slider, mode
        /// buttons, TDP card title, profile buttons and boost selector. It keeps IsUpdating raised
        /// during these assignments and releases it only after the first ProfileLoaded sync.
        /// </summary>
        private void LoadCurrentSettings()
        {
            IsUpdating = true;
            
            // Technical settings always come from consolidated manager (THE ONLY SOURCE OF TRUTH)
            _currentSettings = _settingsManager.GetPerformanceSettings();

            // WPF's RangeBase coerces Value into the slider's current Minimum..Maximum, so a
            // stored limit outside that range is shown clamped.
            TdpSlider.Value = _currentSettings.TdpLimit;

            // Set specific modes
            _currentTdpMode = _currentSettings.TdpMode;
            UpdateModeButtons();

            // Update TDP Card Header
            string methodTxt = _currentTdpMode == "Gradient" ? "Interpolated" : _currentTdpMode;
            // The "Gradient" mode is shown under the text key "Interpolated" and then translated.
            // All other mode names are translated as they are.
            string translated = TranslationManager.Instance.T(methodTxt);
            if (TdpCard != null)
            {
                TdpCard.Title = TranslationManager.Instance.T("TDP") + " (" + translated + ")";
            }
            // The stored profile name replaces the highlighted one, including an empty or null
            // name, which matches no button.
            _currentProfile = _currentSettings.ActiveProfile;
            UpdateProfileButtons();

            // Technical settings (CPU Boost, etc.)
            if (BoostModeCombo != null)
            {
                // Selects the first item whose Tag text equals the stored boost mode. If none
                // matches, the previous selection stays.
                foreach (ComboBoxItem item in BoostModeCombo.Items)
                {
                    if (item.Tag.ToString() == _currentSettings.CpuBoostMode)
                    {
                        BoostModeCombo.SelectedItem = item;
                        break;
                    }
                }
            }



            // Before the first sync, IsUpdating stays true, so OnBoostModeChanged keeps ignoring
            // the selection changes made above.
            if (_hasSyncedOnce) IsUpdating = false;
        }

        /// <summary>
        /// Raises a change notification only when the value actually changes.
        /// </summary>
        public bool IsGameProfileActive
        {
            get => _isGameProfileActive;
            set { if (_isGameProfileActive != value) { _isGameProfileActive = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Raises a change notification only when the value actually changes. While true,
        /// OnBoostModeChanged returns without saving.
        /// </summary>
        public bool IsUpdating
        {
            get => _isUpdating;
            set { if (_isUpdating != value) { _isUpdating = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Recolours the page for a game or global profile. The shared foreground brush is
        /// reassigned before both button groups are redrawn, because those redraws read it.
        /// </summary>
        private void UpdateUiState(bool isGameProfile)
        {
            // Cyberpunk/Gold color for User Profiles
            var goldBrush = new SolidColorBrush(System.Windows.Media.Colors.Gold);
            var whiteBrush = Brushes.White;

            // Set Primary State
            _currentForegroundBrush = isGameProfile ? goldBrush : whiteBrush;

            // Update Slider Style specifically
            TdpSlider.Resources["SliderThumbFillBrush"] = (isGameProfile ? goldBrush : whiteBrush);

            // Update Button Visuals
            UpdateModeButtons();
            UpdateProfileButtons();
        }




        /// <summary>
        /// Detaching here stops a page that is no longer shown from receiving telemetry and status
        /// pushes. It also keeps the next OnLoaded from adding a second handler.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived -= OnTelemetryReceived;
                _tdpStatusSubscription?.Dispose();
                _profileLoadedSubscription?.Dispose();
            }
        }

        /// <summary>
        /// Applies one telemetry snapshot. Each field is optional, and a missing field leaves the
        /// matching display unchanged. The method updates text values, then indicator colours, the
        /// package power bar and limit dot, and finally the multi-TDP knobs. Any parsing error
        /// drops the rest of the snapshot silently.
        /// </summary>
        private void OnTelemetryReceived(object telemetry)
        {
            // HasShutdownStarted is checked as well, because invoking on a dispatcher that is
            // shutting down would fail.
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted) return;
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Like the status handler, this assumes the payload arrives as a
                        // JsonElement.
                        var json = (System.Text.Json.JsonElement)telemetry;

                        if (json.TryGetProperty("cpuTemp", out var cpuTempProp))
                            CpuTempCard.Value = $"{cpuTempProp.GetSingle():F0}°C";
                        if (json.TryGetProperty("cpuUsage", out var cpuUsageProp))
                            CpuUsageCard.Value = $"{cpuUsageProp.GetSingle():F0}%";
                        if (json.TryGetProperty("gpuTemp", out var gpuTempProp))
                            GpuTempCard.Value = $"{gpuTempProp.GetSingle():F0}°C";
                        if (json.TryGetProperty("gpuUsage", out var gpuUsageProp))
                            GpuUsageCard.Value = $"{gpuUsageProp.GetSingle():F0}%";
                        if (json.TryGetProperty("cpuClock", out var cpuClockProp))
                            CpuClockCard.Value = $"{cpuClockProp.GetSingle():F0} MHz";
                        if (json.TryGetProperty("gpuClock", out var gpuClockProp))
                            GpuClockCard.Value = $"{gpuClockProp.GetSingle():F0} MHz";

                        // Battery
                        if (json.TryGetProperty("batteryPercent", out var batteryProp))
                        {
                            // The inlines are rebuilt on every tick so that runs from earlier
                            // snapshots do not pile up.
                            int batteryPercent = batteryProp.GetInt32();
                            BatteryText.Inlines.Clear();
                            BatteryText.Inlines.Add(new Run($"🔋 {batteryPercent}%"));

                            if (json.TryGetProperty("batteryPower", out var batteryPowerProp))
                            {
                                float batteryPower = batteryPowerProp.GetSingle();
                                // A power reading of exactly zero adds no wattage run, so only the
                                // percentage is shown.
                                if (batteryPower != 0f)
                                {
                                    var powerRun = new Run($" ({batteryPower:F1}W)")
                                    {
                                        FontSize = 24,
                                        Foreground = (Brush)FindResource("AccentBrush")
                                    };
                                    BatteryText.Inlines.Add(powerRun);
                                }
                            }

                            bool isCharging = false;
                            if (json.TryGetProperty("isCharging", out var chargingProp))
                            {
                                isCharging = chargingProp.GetBoolean();
                                // The icon changes only when the snapshot carries isCharging.
                                // Without it, the icon keeps its last state and the runtime branch
                                // below is used.
                                ChargingIcon.Visibility = isCharging ? Visibility.Visible : Visibility.Collapsed;
                            }

                            if (isCharging)
                            {
                                BatteryLifeText.Text = TranslationManager.Instance.T("CHARGING");
                            }
                            else if (json.TryGetProperty("estimatedRuntime", out var runtimeProp))
                            {
                                float runtimeMinutes = runtimeProp.GetSingle();
                                // Runtime is in minutes, and only values between 0 and 6000
                                // exclusive are formatted. For example, 135.5 gives 2h 15m. Zero,
                                // negative and very large values show the calculating text
                                // instead.
                                if (runtimeMinutes > 0f && runtimeMinutes < 6000f)
                                {
                                    int hours = (int)(runtimeMinutes / 60f);
                                    int minutes = (int)(runtimeMinutes % 60f);
                                    BatteryLifeText.Inlines.Clear();
                                    BatteryLifeText.Inlines.Add(new Run($"{hours}h {minutes}m "));
                                    BatteryLifeText.Inlines.Add(new Run(TranslationManager.Instance.T("PROJECTED BATTERY LIFE")));
                                }
                                else
                                {
                                    BatteryLifeText.Text = TranslationManager.Instance.T("CALCULATING...");
                                }
                            }
                            else
                            {
                                BatteryLifeText.Text = "--";
                            }
                        }

                        // TDP and package power
                        if (json.TryGetProperty("tdpLimit", out var tdpProp))
                        {
                            // The limit arrives in milliwatts and is shown in watts with one
                            // decimal, so 15000 becomes "15.0W".
                            int tdpMw = tdpProp.GetInt32();
                            if (TdpActualText != null) TdpActualText.Text = $"{tdpMw / 1000.0:F1}W";
                            if (TdpCard != null) TdpCard.Value = $"{tdpMw / 1000.0:F1}W";
                        }

                        if (json.TryGetProperty("cpuPower", out var cpuPowerProp))
                        {
                            float cpuPower = cpuPowerProp.GetSingle();
                            PkgPowerCard.Value = $"{cpuPower:F1}W";
                        }

                        // Package power and limit are read again as plain numbers for the drawing
                        // calls below. Either one defaults to 0 when absent.
                        float currentPkg = 0f;
                        if (json.TryGetProperty("cpuPower", out var pkgProp))
                            currentPkg = pkgProp.GetSingle();

                        int tdpLimitMw = 0;
                        if (json.TryGetProperty("tdpLimit", out var limitProp))
                            tdpLimitMw = limitProp.GetInt32();

                        // Colour indicators come first, then the bar and dot positions. All of
                        // them use the slider range as it stands when this snapshot arrives.
                        UpdateBorderColors(json);
                        UpdateTdpAndPkgBorderColors(json);
                        UpdateTdpVisualization(currentPkg, tdpLimitMw);

                        // Multi-TDP steps
                        List<float>? stepPercentages = null;
                        // Steps are collected only when the field is a JSON array. Otherwise the
                        // list stays null and the drawing falls back to the other list or draws
                        // nothing.
                        if (json.TryGetProperty("stepPercentages", out var stepsProp) && stepsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            stepPercentages = new List<float>();
                            foreach (var step in stepsProp.EnumerateArray())
                                stepPercentages.Add(step.GetSingle());
                        }

                        List<int>? stepWatts = null;
                        if (json.TryGetProperty("stepWatts", out var wattsProp) && wattsProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            stepWatts = new List<int>();
                            foreach (var step in wattsProp.EnumerateArray())
                                stepWatts.Add(step.GetInt32());
                        }

                        // The reported limit is passed both as the current TDP and as the limit,
                        // so the active knob is the step within 2 W of the limit.
                        UpdateMultiTdpVisualization(tdpLimitMw, tdpLimitMw, _currentTdpMode, stepPercentages, stepWatts);
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Called from the constructor as async void. The first await hands control back, so the
        /// constructor finishes and the rest runs later on the UI thread. It sets the cached watt
        /// range on the slider, then shows the stored mode, profile and limit clamped to that
        /// range.
        /// </summary>
        private async void LoadSettings()
        {
            // 1. Sync Hardware Limits (once per app session)
            if (!_machineInfoLoaded && App.SignalR != null)
            {
                try 
                {
                    // Read as raw JSON to avoid case-sensitivity/deserialization mismatches
                    var infoObj = await App.SignalR.InvokeAsync<object>("GetMachineInfo");
                    if (infoObj != null)
                    {
                        var json = (System.Text.Json.JsonElement)infoObj;
                        if (json.ValueKind != System.Text.Json.JsonValueKind.Null)
                        {
                            // Support both PascalCase and camelCase for max reliability
                            if (json.TryGetProperty("userMinTdp", out var minProp))
                                _cachedUserMin = minProp.GetInt32() / 1000;
                            else if (json.TryGetProperty("UserMinTdp", out var minPropCap))
                                _cachedUserMin = minPropCap.GetInt32() / 1000;
                                
                            if (json.TryGetProperty("userMaxTdp", out var maxProp))
                                _cachedUserMax = maxProp.GetInt32() / 1000;
                            else if (json.TryGetProperty("UserMaxTdp", out var maxPropCap))
                                _cachedUserMax = maxPropCap.GetInt32() / 1000;
                        }
                    }
                    
                    // Hardware limit fetch
                    int hwLimit = await App.SignalR.InvokeAsync<int>("GetHardwareTdpLimit");
                    // Returned in milliwatts. Zero or negative keeps the previous cached value.
                    if (hwLimit > 0) _cachedHwLimit = hwLimit / 1000;

                    // If the machine-info call returns nothing but this call succeeds, the
                    // defaults 5 and 75 pass this check, and the fetch is not repeated for later
                    // page instances.
                    if (_cachedUserMax > _cachedUserMin) _machineInfoLoaded = true;
                }
                catch (Exception)
                {
                    // Backend timeout or error, will use defaults below
                }
            }

            // Read once the awaits are done: ProfileLoaded may have loaded the real settings meanwhile.
            // Neither the new range's coercion nor the stored value shown below is saved.
            var metrics = _settingsManager.GetPerformanceSettings();
            // The earlier gate state is restored at the end, so this method never ends the
            // suppression window set by the constructor.
            bool wasUpdating = IsUpdating;
            IsUpdating = true;

            // Update Slider Limits for future syncs
            TdpSlider.Minimum = _cachedUserMin;
            TdpSlider.Maximum = _cachedUserMax;
            TdpMinText.Text = $"{_cachedUserMin}W";
            TdpMaxText.Text = $"{_cachedUserMax}W";

            // 2. Every visit, the first included, shows the saved settings without overwriting them
            if (metrics != null)
            {
                if (!string.IsNullOrEmpty(metrics.TdpMode)) _currentTdpMode = metrics.TdpMode;
                if (!string.IsNullOrEmpty(metrics.ActiveProfile)) _currentProfile = metrics.ActiveProfile;

                int activeTdp = metrics.TdpLimit;
                // Clamped for display only. For example, a stored 3 W with a 5 to 75 W range shows
                // 5W, while metrics.TdpLimit itself stays 3.
                if (activeTdp < _cachedUserMin) activeTdp = _cachedUserMin;
                if (activeTdp > _cachedUserMax) activeTdp = _cachedUserMax;

                // The current settings become the manager's object, so later in-place edits by the
                // click handlers change that same instance.
                _currentSettings = metrics;
                TdpSlider.Value = activeTdp;
                TdpTargetText.Text = $"{activeTdp}W";
            }

            // Highlights the mode by name through HighlightModeButton; unlike LoadCurrentSettings,
            // this method does not retitle the TDP card.
            HighlightModeButton(_currentTdpMode);
            UpdateProfileButtons();
            IsUpdating = wasUpdating;
        }

        /// <summary>
        /// Highlights the clicked profile at once and then tells the backend. A backend failure is
        /// swallowed, and the choice is still recorded and stored under the "GameProfile" scope.
        /// Nothing is stored when there is no backend connection.
        /// </summary>
        private async void OnProfileClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string profile)
            {
                _currentProfile = profile;
                
                UpdateProfileButtons();

                if (App.SignalR != null)
                {
                    try { await App.SignalR.InvokeAsync("SetTdpProfile", profile); } catch {}
                    // Reached even when SetTdpProfile threw, because the empty catch lets
                    // execution continue.
                    _currentSettings.ActiveProfile = profile;
                    _settingsManager.SaveSetting("GameProfile", "Performance.ActiveProfile", profile);
                }
            }
        }

        /// <summary>
        /// Highlights the button whose Tag text equals the current profile and resets all other
        /// buttons. An empty profile name leaves every button unhighlighted.
        /// </summary>
        private void UpdateProfileButtons()
        {
            if (ProfileButtonGrid == null) return;

            foreach (var child in ProfileButtonGrid.Children)
            {
                if (child is Button btn)
                {
                    if (btn.Tag.ToString() == _currentProfile)
                    {
                        // A resource reference rather than a fixed brush, so the active background
                        // follows later changes to AccentBrush. Setting Transparent on inactive
                        // buttons replaces that reference.
                        btn.SetResourceReference(Button.BackgroundProperty, "AccentBrush");
                        btn.Foreground = _currentForegroundBrush;
                    }
                    else
                    {
                        btn.Background = Brushes.Transparent;
                        btn.Foreground = (Brush)this.FindResource("TextBrush");
                    }
                }
            }
        }



        /// <summary>
        /// Switches the TDP mode. It updates highlight and card title, sends the mode without
        /// waiting, stores it unless a simulation is running, and enables or disables the profile
        /// buttons depending on the mode.
        /// </summary>
        private async void OnTdpModeClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string mode)
            {
                _currentTdpMode = mode;
                UpdateModeButtons(btn);

                // Update TDP Card Header with Mode Name
                string methodTxt = mode == "Gradient" ? "Interpolated" : mode;
                string translated = TranslationManager.Instance.T(methodTxt);
                if (TdpCard != null)
                {
                    TdpCard.Title = TranslationManager.Instance.T("TDP") + " (" + translated + ")";
                }

                // Apply to hardware
                if (App.SignalR != null)
                {
                    // Fire-and-forget: the result is discarded, so a failure here neither stops
                    // the save below nor raises an error on this thread.
                    _ = App.SignalR.InvokeAsync("SetTdpMode", mode);
                    if (!_suppressSave)
                    {
                        _currentSettings.TdpMode = mode;
                        _settingsManager.SaveSetting("GameProfile", "Performance.TdpMode", mode);
                    }
                }

                // Update Profile Buttons State Directly (Avoid premature save overwrite)
                if (ProfileButtonGrid != null)
                {
                    // Profiles can be picked only in these four modes. Any other tag, such as
                    // "Gradient" or "MultiTDP", disables the grid and dims it to half opacity.
                    bool isManualEnabled = (mode == "Fixed" || mode == "Adaptive" || mode == "PkgFollow" || mode == "Smart");
                    ProfileButtonGrid.IsEnabled = isManualEnabled;
                    ProfileButtonGrid.Opacity = isManualEnabled ? 1.0 : 0.5;
                    
                    // If Gradient mode, discard current profile selection visually
                    if (mode == "Gradient") 
                    {
                        // Clearing the name removes the visual highlight only. The stored
                        // ActiveProfile is not changed here.
                        _currentProfile = "";
                        UpdateProfileButtons();
                    }
                }



                // The button's content text is passed to the toast next to the translated title
                // and the raw mode tag.
                NotificationService.Instance.ShowToast(TranslationManager.Instance.T("TDP Mode"), $"{TranslationManager.Instance.T("Switched to")} {mode}", btn.Content.ToString() ?? "");
                // Refreshes the minimum label from the slider's current Minimum, formatted as a
                // double, so 5 is shown as "5W".
                TdpMinText.Text = $"{TdpSlider.Minimum}W"; // Force update label
            }
        }

        /// <summary>
        /// Marks the mode button whose Tag text equals the name with the accent background and
        /// current foreground. All other mode buttons get a fixed dark grey background.
        /// </summary>
        private void HighlightModeButton(string modeName)
        {
            if (TdpModeGrid == null) return;
            foreach (var child in TdpModeGrid.Children)
            {
                if (child is Button btn)
                {
                    if (btn.Tag.ToString() == modeName)
                    {
                        btn.SetResourceReference(Button.BackgroundProperty, "AccentBrush");
                        btn.Foreground = _currentForegroundBrush;
                    }
                    else
                    {
                        // Use a standard dark grey for inactive buttons
                        btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(48, 48, 48));
                        btn.Foreground = (Brush)this.FindResource("TextBrush");
                    }
                }
            }
        }

        /// <summary>
        /// Stores a boost mode picked by the user. The store goes to the game or global scope
        /// according to IsGameProfileActive, and only when the mode differs from the working copy.
        /// </summary>
        private void OnBoostModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised by LoadCurrentSettings land here too, and this gate is what
            // keeps them from being saved.
            if (IsUpdating) return;
            if (BoostModeCombo.SelectedItem is ComboBoxItem item)
            {
                // Falls back to "EarlyEPP" only when the Tag's ToString returns null.
                string mode = item.Tag.ToString() ?? "EarlyEPP";
                if (_currentSettings.CpuBoostMode != mode)
                {
                    _currentSettings.CpuBoostMode = mode;
                    _settingsManager.SaveSetting(IsGameProfileActive ? "GameProfile" : "Global", "Performance.CpuBoostMode", mode);
                }
            }
        }

        /// <summary>
        /// Highlights by the clicked button's tag. The caller has already stored the same value in
        /// _currentTdpMode.
        /// </summary>
        private void UpdateModeButtons(Button selectedBtn)
        {
            HighlightModeButton(selectedBtn.Tag.ToString()!);
        }

        /// <summary>
        /// Highlights by the stored mode, for callers that have no button in hand.
        /// </summary>
        private void UpdateModeButtons()
        {
            HighlightModeButton(_currentTdpMode);
        }



        /// <summary>
        /// Launches the companion executable on its TDP settings page and hides the panel. It looks
        /// next to this program first, then at a path four directories up from the base directory.
        /// Both a missing file and a start failure are reported in a message box.
        /// </summary>
        private void OnAdvancedViewClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var mainAppPath = Path.Combine(baseDir, "MainApp.exe");

                if (!File.Exists(mainAppPath))
                {
                    // GetFullPath resolves the ".." segments, so the error message shows a plain
                    // absolute path when neither file exists.
                    var altPath = Path.GetFullPath(Path.Combine(baseDir, @"..\..\..\..\MainApp\bin\Debug\net9.0-windows\MainApp.exe"));
                    if (File.Exists(altPath)) mainAppPath = altPath;
                }

                if (File.Exists(mainAppPath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = mainAppPath,
                        Arguments = "--page TdpSettings_General",
                        UseShellExecute = true
                    });
                    // The panel is hidden only after Process.Start returns, so a failed start
                    // leaves it open with the error box.
                    ActionDispatcher.Instance.Execute("HidePanel");
                }
                else
                {
                    MessageBox.Show(TranslationManager.Instance.T("MainApp.exe not found at:") + $"\n{mainAppPath}", TranslationManager.Instance.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(TranslationManager.Instance.T("Failed to launch MainApp:") + $" {ex.Message}", TranslationManager.Instance.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Applies one of three preset combinations of limit, mode, profile and frame cap, sends
        /// them to the backend in sequence, then stores them under the "GameProfile" scope. An
        /// unrecognised tag uses the defaults 15 W, Fixed, frame cap off at 60.
        /// </summary>
        private async void OnSimulateProfileClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string simType)
            {
                // Held until the finally block, so a mode click made while the awaits below are
                // pending still reaches the backend but is not stored.
                _suppressSave = true;
                try
                {
                    int tdp = 15;
                    string mode = "Fixed";
                    bool fpsEnabled = false;
                    int fpsLimit = 60;

                    switch (simType)
                    {
                        case "SimFixed":
                            tdp = 10;
                            mode = "Fixed";
                            fpsEnabled = false;
                            fpsLimit = 75;
                            break;
                        case "SimGradient":
                            tdp = 12;
                            mode = "Gradient";
                            fpsEnabled = true;
                            fpsLimit = 90;
                            break;
                        case "SimPkg":
                            tdp = 15;
                            mode = "PkgFollow";
                            fpsEnabled = false;
                            fpsLimit = 60;
                            break;
                    }

                    // Goes through slider coercion, so the slider can show a clamped value while
                    // the unclamped preset is sent and stored.
                    TdpSlider.Value = tdp;
                    _currentTdpMode = mode;
                    UpdateModeButtons();

                    // Unlike the other title updates, the mode name is translated as it is here,
                    // with no "Interpolated" substitution for Gradient.
                    string translated = TranslationManager.Instance.T(mode);
                    if (TdpCard != null)
                    {
                        TdpCard.Title = TranslationManager.Instance.T("TDP") + " (" + translated + ")";
                    }

                    // Only the SimFixed preset changes the profile. The others keep whatever
                    // profile is current, including an empty one.
                    if (simType == "SimFixed") _currentProfile = "Turbo";
                    UpdateProfileButtons();

                    _currentSettings.TdpLimit = tdp;
                    _currentSettings.TdpMode = mode;
                    _currentSettings.ActiveProfile = _currentProfile;
                    _currentSettings.FpsLimit = fpsLimit;
                    _currentSettings.IsFpsLimitEnabled = fpsEnabled;

                    if (App.SignalR != null)
                    {
                        // The backend takes milliwatts, so 12 W is sent as 12000. If any call
                        // throws, the calls after it and every save below are skipped.
                        await App.SignalR.InvokeAsync("SetTdpValue", tdp * 1000);
                        await App.SignalR.InvokeAsync("SetTdpMode", mode);
                        await App.SignalR.InvokeAsync("SetTdpProfile", _currentProfile);
                    }

                    // The settings are stored only after all three backend calls have completed.
                    _settingsManager.SaveSetting("GameProfile", "Performance.TdpLimit", tdp);
                    _settingsManager.SaveSetting("GameProfile", "Performance.TdpMode", mode);
                    _settingsManager.SaveSetting("GameProfile", "Performance.ActiveProfile", _currentProfile);
                    _settingsManager.SaveSetting("GameProfile", "Performance.FpsLimit", fpsLimit);
                    _settingsManager.SaveSetting("GameProfile", "Performance.IsFpsLimitEnabled", fpsEnabled);

                    NotificationService.Instance.ShowToast(TranslationManager.Instance.T("Profile Loaded"), $"{simType} {TranslationManager.Instance.T("Applied")}", TranslationManager.Instance.T("Simulation"));
                }
                finally
                {
                    _suppressSave = false;
                }
            }
        }

        /// <summary>
        /// Colours each card's indicator by fixed thresholds. Temperatures are blue below 50,
        /// orange below 75 and red from 75, so 62°C is orange. Usage is grey below 30%, orange
        /// below 80% and red from 80%. New brushes are built on every telemetry tick.
        /// </summary>
        private void UpdateBorderColors(System.Text.Json.JsonElement json)
        {
            if (json.TryGetProperty("cpuTemp", out var cpuTempProp))
            {
                float cpuTemp = cpuTempProp.GetSingle();
                CpuTempCard.IndicatorBrush = cpuTemp < 50f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 64, 255)) :     // Blue
                                             cpuTemp < 75f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :     // Orange
                                                          new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));    // Red
            }

            if (json.TryGetProperty("gpuTemp", out var gpuTempProp))
            {
                float gpuTemp = gpuTempProp.GetSingle();
                GpuTempCard.IndicatorBrush = gpuTemp < 50f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 64, 255)) :     // Blue
                                             gpuTemp < 75f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :     // Orange
                                                          new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));    // Red
            }

            if (json.TryGetProperty("cpuUsage", out var cpuUsageProp))
            {
                float cpuUsage = cpuUsageProp.GetSingle();
                // Use standard grey instead of pure black for Dark Mode visibility
                CpuUsageCard.IndicatorBrush = cpuUsage < 30f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 96, 96)) :        // Light Grey
                                              cpuUsage < 80f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :    // Orange
                                                             new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));   // Red
            }

            if (json.TryGetProperty("gpuUsage", out var gpuUsageProp))
            {
                float gpuUsage = gpuUsageProp.GetSingle();
                GpuUsageCard.IndicatorBrush = gpuUsage < 30f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 96, 96)) :        // Light Grey
                                              gpuUsage < 80f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :    // Orange
                                                             new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));   // Red
            }
        }

        /// <summary>
        /// Colours the TDP card by the limit's share of the slider maximum, and the package power
        /// card by power drawn against the limit. Both are green below 70%, orange below 90% and
        /// red at 90% or more.
        /// </summary>
        private void UpdateTdpAndPkgBorderColors(System.Text.Json.JsonElement json)
        {
            // 15000 mW is assumed when the snapshot has no limit, so the power card is still
            // coloured.
            int tdpLimit = 15000;
            if (json.TryGetProperty("tdpLimit", out var tdpProp))
                tdpLimit = tdpProp.GetInt32();

            // TDP Limit Gradient Indicator
            if (tdpLimit > 0 && TdpCard != null)
            {
                // The limit is compared with the slider maximum, not the hardware limit. For
                // example, 15000 mW with a 30 W maximum is 50% and green, while 28 W of 30 W is
                // about 93% and red.
                float tdpPercent = (tdpLimit / 1000f) / (float)TdpSlider.Maximum * 100f;
                TdpCard.IndicatorBrush = tdpPercent < 70f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 255, 64)) :
                                         tdpPercent < 90f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :
                                                           new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));
            }

            // Real Power vs TDP Limit Gradient Indicator
            if (json.TryGetProperty("cpuPower", out var cpuPowerProp) && tdpLimit > 0 && PkgPowerCard != null)
            {
                float cpuPower = cpuPowerProp.GetSingle();
                // For example, 12 W drawn against a 15000 mW limit is 80%, which gives orange.
                float usagePercent = (cpuPower / (tdpLimit / 1000f)) * 100f;
                PkgPowerCard.IndicatorBrush = usagePercent < 70f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(32, 255, 64)) :
                                              usagePercent < 90f ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 170, 0)) :
                                                                  new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 64, 32));
            }
        }

        /// <summary>
        /// Positions the package power bar and the limit dot on the slider track. Both values are
        /// mapped to fractions of Minimum..Maximum and clamped to 0..1, and the dot is placed over
        /// the position the thumb would take for the limit.
        /// </summary>
        private void UpdateTdpVisualization(float currentPkg, int tdpLimitMw)
        {
            if (CurrentTdpCanvas == null || TdpSlider == null || CurrentTdpDot == null) return;

            double min = TdpSlider.Minimum;
            double max = TdpSlider.Maximum;
            double range = max - min;
            // A zero or inverted range is treated as 1 to avoid division by zero.
            if (range <= 0) range = 1;

            // Actual Track Width
            double trackWidth = TdpSlider.ActualWidth;
            // Before layout the slider reports zero width, so the parent's width or 300 is used
            // instead.
            if (trackWidth <= 0) 
            {
                // Fallback: try to get width from parent or assume standard
                var parent = TdpSlider.Parent as FrameworkElement;
                if (parent != null && parent.ActualWidth > 0)
                    trackWidth = parent.ActualWidth;
                else
                    trackWidth = 300; 
            }
            
            // Assumes 15 px of padding on each side of the track, so positions are spread over the
            // width minus 30, starting at 15.
            double sliderPadding = 30; // Total padding (Left 15 + Right 15)
            double activeTrackWidth = trackWidth - sliderPadding;
            double baseOffset = sliderPadding / 2; // Padding on one side

            // 1. Update Package Power Bar (Left to Right)
            double pkgPercent = (currentPkg - min) / range;
            if (pkgPercent < 0) pkgPercent = 0;
            if (pkgPercent > 1) pkgPercent = 1;
            
            if (PkgPowerBar != null)
            {
                PkgPowerBar.Width = pkgPercent * activeTrackWidth;
            }

            // 2. Update Current TDP Limit Dot (Dynamic)
            double tdpPercent = ((tdpLimitMw / 1000f) - min) / range;
            if (tdpPercent < 0) tdpPercent = 0;
            if (tdpPercent > 1) tdpPercent = 1;

            // Slider thumb center: left padding (15) + percent * (Width - 30)
            double thumbCenterX = baseOffset + (tdpPercent * activeTrackWidth);

            // Center the dot (Dot is 10px wide)
            double dotLeft = thumbCenterX - 5;

            // Subtracting 5 centres the 10 px dot on the computed thumb position.
            Canvas.SetLeft(CurrentTdpDot, dotLeft);
        }

        /// <summary>
        /// Draws one 8 px knob per multi-TDP step, but only in "MultiTDP" mode. Steps come from the
        /// watt list when it has entries, otherwise from fractions of the slider value. Knobs above
        /// the limit or outside the drawable range are skipped, and the step closest to the current
        /// TDP is filled white.
        /// </summary>
        public void UpdateMultiTdpVisualization(int currentTdpActual, int tdpLimitMw, string currentMode, List<float>? dynamicSteps = null, List<int>? stepWatts = null)
        {
            if (MultiTdpKnobsCanvas == null || TdpSlider == null) return;

            if (currentMode != "MultiTDP") 
            {
                MultiTdpKnobsCanvas.Visibility = Visibility.Collapsed;
                return;
            }

            MultiTdpKnobsCanvas.Visibility = Visibility.Visible;
            // All knobs are removed and rebuilt on each call, so the canvas reflects only the
            // latest snapshot.
            MultiTdpKnobsCanvas.Children.Clear();

            double min = TdpSlider.Minimum;
            double max = TdpSlider.Maximum;
            // The slider value serves as the upper limit for fraction-based steps and as the
            // cutoff for watt-based steps.
            double userMax = TdpSlider.Value; // Current value is the limit
            double range = max - min;

            double trackWidth = TdpSlider.ActualWidth;
            // Before layout, 500 px is assumed. The bar and dot method uses 300 in the same
            // situation.
            if (trackWidth <= 0) trackWidth = 500; // Approximation if layout not ready

            // Determine which steps to show:
            // Preferred: use explicit large watt steps sent by the backend
            bool useExplicitWatts = stepWatts != null && stepWatts.Count > 0;
            int stepCount = useExplicitWatts
                ? stepWatts!.Count
                : (dynamicSteps?.Count ?? 0);
            
            // With no steps at all, the canvas stays visible but empty, because it was cleared
            // above.
            if (stepCount == 0) return;

            // Identify Active Step
            int activeStepIndex = -1;
            double currentTdpWatts = currentTdpActual / 1000.0;
            for (int i = 0; i < stepCount; i++) {
                double stepAbsWatts = useExplicitWatts 
                    ? stepWatts![i] / 1000.0
                    : userMax * dynamicSteps![i];
                // Any step within 2 W of the current TDP qualifies. The loop does not stop, so the
                // last qualifying step wins when several are close.
                if (Math.Abs(currentTdpWatts - stepAbsWatts) < 2.0) {
                     activeStepIndex = i;
                }
            }

            double sliderPadding = 30;
            double activeTrackWidth = trackWidth - sliderPadding;
            double baseOffset = sliderPadding / 2;

            for (int i = 0; i < stepCount; i++)
            {
                double watts;
                if (useExplicitWatts)
                {
                    watts = stepWatts![i] / 1000.0;
                    // Only draw knobs that are at or below the current TDP limit
                    if (watts > userMax + 0.5) continue;
                }
                else
                {
                    // Legacy percentage-based knobs (0-N)
                    float percent = dynamicSteps![i];
                    // Fractions of 0.99 or more would sit on the thumb itself, so they are not
                    // drawn.
                    if (percent >= 0.99f) continue;
                    watts = userMax * percent;
                }

                if (range <= 0) range = 1;
                double pos = (watts - min) / range;
                // Positions below 2% of the range are skipped as well, so no knob is drawn at the
                // very start of the track.
                if (pos < 0 || pos > 1 || pos < 0.02) continue;

                // For example, an 8000 mW step on a 5 to 25 W range gives 0.15; with a 500 px
                // track the centre is 15 plus 70.5 = 85.5, and the knob's left edge is 81.5.
                double thumbCenterX = baseOffset + (pos * activeTrackWidth);
                
                // Create Visual Knob (Circle)
                var knob = new System.Windows.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = (activeStepIndex == i) ? new SolidColorBrush(System.Windows.Media.Colors.White) : (SolidColorBrush)FindResource("AccentBrush"),
                    Stroke = new SolidColorBrush(System.Windows.Media.Colors.Black),
                    StrokeThickness = 1
                };

                Canvas.SetLeft(knob, thumbCenterX - 4); // Center 8px dot
                // A top offset of 1 places every knob at the same height on the canvas.
                Canvas.SetTop(knob, 1);
                
                MultiTdpKnobsCanvas.Children.Add(knob);
            }
        }
    }
}
