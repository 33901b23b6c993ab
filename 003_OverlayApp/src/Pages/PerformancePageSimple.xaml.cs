/*
 * Shows live hardware telemetry (temperatures, usage, clocks, package power, TDP limit, battery)
 * and lets the user set a TDP limit and toggle adaptive TDP, writing both into the "GameProfile"
 * settings scope. On load it subscribes to telemetry and "ProfileLoaded" messages over App.SignalR
 * and to ConfigService changes, then shows the stored settings and fetches the machine's TDP
 * range; on unload it detaches the same handlers. The _isUpdating flag is raised whenever code
 * itself moves the controls, so the toggle and slider handlers only save changes the user makes. A
 * ProfileLoaded message decides whether a game profile is active, reloads settings from the
 * matching source and tints the labels gold. Each telemetry message is marshalled to the UI
 * thread, where it fills the cards, recolours their borders and places the package-power bar and
 * current-TDP dot against the slider's range.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OverlayApp.Services;
using OverlayApp.Models;
using UserControl = System.Windows.Controls.UserControl;

namespace OverlayApp.Pages
{
    public partial class PerformancePageSimple : System.Windows.Controls.Page
    {
        /// <summary>
        /// Shared settings instance: values are read through GetPerformanceSettings and written
        /// through SaveSetting with the "GameProfile" scope.
        /// </summary>
        private readonly UnifiedSettingsManager _settingsManager;
        // Starts true so the slider's changes while the XAML loads are not saved. LoadSettings
        // clears it.
        private bool _isUpdating = true;
        /// <summary>
        /// Set from the most recent ProfileLoaded message and used to choose the gold or white
        /// styling.
        /// </summary>
        private bool _isGameProfileActive = false;
        /// <summary>
        /// Registration of the ProfileLoaded handler, kept so OnUnloaded can dispose it.
        /// </summary>
        private IDisposable? _profileLoadedSubscription;

        /// <summary>
        /// Event wiring is deferred to Loaded and Unloaded, so subscriptions exist only while the
        /// page is in the visual tree.
        /// </summary>
        public PerformancePageSimple()
        {
            InitializeComponent();
            _settingsManager = UnifiedSettingsManager.Instance;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // With no SignalR connection, no backend handlers are attached and no profile is
            // requested, but the page still shows the locally stored settings.
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived += OnTelemetryReceived;
                // Handlers are attached on each load and OnUnloaded detaches them, so a page
                // shown again gets them back.
                _profileLoadedSubscription = App.SignalR.On("ProfileLoaded", data =>
                {
                    // Exceptions from a malformed payload are swallowed, so one bad message cannot
                    // escape the handler.
                    try { OnProfileLoaded(data); } catch (Exception) { }
                });
                // Not awaited; the backend's answer is expected to arrive through the
                // ProfileLoaded handler registered above.
                App.SignalR.InvokeAsync("RequestActiveProfile");
            }
            // Listen for external config changes (e.g. default profile from main menu)
            ConfigService.Instance.ConfigChanged += OnConfigChanged;
            // LoadSettings runs first and clears _isUpdating; the TDP range from
            // InitializeTdpLimits arrives later, asynchronously.
            LoadSettings();
            InitializeTdpLimits();
        }

        /// <summary>
        /// ConfigChanged may be raised off the UI thread, and LoadSettings touches controls, so it
        /// is run on this page's dispatcher.
        /// </summary>
        private void OnConfigChanged()
        {
            Dispatcher.Invoke(() => LoadSettings());
        }

        /// <summary>
        /// async void, so every exception is caught here rather than reaching the dispatcher; on
        /// any failure the slider keeps the range defined in XAML.
        /// </summary>
        private async void InitializeTdpLimits()
        {
            try
            {
                // Get machine info with user limits preserved
                if (App.SignalR == null) return;

                var machineInfo = await App.SignalR.InvokeAsync<MachineInfo>("GetMachineInfo");
                if (machineInfo != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // User limits arrive in milliwatts and are divided by 1000 to get watts,
                        // e.g. UserMaxTdp 28000 becomes 28.
                        var minW = machineInfo.UserMinTdp / 1000;
                        var maxW = machineInfo.UserMaxTdp / 1000;

                        // Fallbacks for unusable limits: a minimum below 1 W (e.g. 0 when unset)
                        // becomes 5, and a maximum below the minimum becomes minimum + 10, so 0
                        // and 0 give a 5–15 W range.
                        if (minW < 1) minW = 5;
                        if (maxW < minW) maxW = minW + 10;

                        if (TdpSlider != null)
                        {
                            // Minimum is set before Maximum. A new range can coerce Value, which
                            // raises ValueChanged; _isUpdating keeps that from being saved.
                            _isUpdating = true;
                            TdpSlider.Minimum = minW;
                            TdpSlider.Maximum = maxW;
                            _isUpdating = false;
                        }
                        if (TdpMinText != null) TdpMinText.Text = $"{minW}W";
                        if (TdpMaxText != null) TdpMaxText.Text = $"{maxW}W";
                    });
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Mirrors OnLoaded, so a page unloaded and loaded again does not end up with duplicate
        /// handlers.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ConfigService.Instance.ConfigChanged -= OnConfigChanged;
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived -= OnTelemetryReceived;
                // The field is not cleared; the next OnLoaded overwrites it with a new
                // registration.
                _profileLoadedSubscription?.Dispose();
            }
        }

        /// <summary>
        /// Copies the stored performance settings into the controls while _isUpdating is true, so
        /// the Checked, Unchecked and ValueChanged handlers return without writing them back.
        /// </summary>
        private void LoadSettings()
        {
            _isUpdating = true;

            var settings = _settingsManager.GetPerformanceSettings();

            // Load Auto TDP toggle state based on mode
            bool isAdaptive = settings.TdpMode == "Adaptive";
            AutoTdpToggle.IsChecked = isAdaptive;

            // Load TDP Limit
            TdpSlider.Value = settings.TdpLimit;
            UpdateTdpText(settings.TdpLimit);

            // Always keep controls enabled for editing
            TdpSlider.IsEnabled = true;

            _isUpdating = false;
        }

        /// <summary>
        /// Expects data to be a JsonElement object; any other type makes the cast throw, and the
        /// catch below drops the message.
        /// </summary>
        private void OnProfileLoaded(object data)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    var json = (JsonElement)data;
                    string processName = "";
                    bool isGameProfileEnabled = false;

                    // Property names are matched case-insensitively, and missing keys keep the
                    // defaults, i.e. no process and profile disabled.
                    foreach (var prop in json.EnumerateObject())
                    {
                        if (prop.Name.Equals("processName", StringComparison.OrdinalIgnoreCase))
                            processName = prop.Value.GetString() ?? "";
                        else if (prop.Name.Equals("isGameProfileEnabled", StringComparison.OrdinalIgnoreCase))
                            isGameProfileEnabled = prop.Value.GetBoolean();
                    }

                    // A profile flagged as enabled but with no process name counts as inactive.
                    if (string.IsNullOrEmpty(processName)) isGameProfileEnabled = false;
                    _isGameProfileActive = isGameProfileEnabled;
                    _settingsManager.IsGameProfileActive = _isGameProfileActive;

                    if (_isGameProfileActive)
                    {
                        // Game-profile path: the backend refresh is awaited on a worker thread so
                        // the UI thread is not blocked, then settings and styling are applied back
                        // on the dispatcher; the task is discarded, so its exceptions never reach
                        // the catch below.
                        _ = Task.Run(async () =>
                        {
                            await _settingsManager.RefreshFromBackendAsync();
                            Dispatcher.Invoke(() =>
                            {
                                LoadSettings();
                                UpdateUiState(_isGameProfileActive);
                            });
                        });
                    }
                    else
                    {
                        // Non-game path runs synchronously on the UI thread: global settings are
                        // reloaded into the manager and then shown.
                        _settingsManager.LoadGlobalSettings();
                        LoadSettings();
                        UpdateUiState(_isGameProfileActive);
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Gold marks values that come from an active game profile, white the global ones; the
        /// thumb colour is set as a resource entry on the slider, which affects whatever inside the
        /// slider looks up that key.
        /// </summary>
        private void UpdateUiState(bool isGameProfile)
        {
            var goldBrush = new SolidColorBrush(Colors.Gold);
            var whiteBrush = Brushes.White;

            if (AutoTdpLabel != null)
                AutoTdpLabel.Foreground = isGameProfile ? goldBrush : whiteBrush;

            if (TdpLimitLabel != null)
                TdpLimitLabel.Foreground = isGameProfile ? goldBrush : whiteBrush;

            if (TdpSlider != null)
                TdpSlider.Resources["SliderThumbFillBrush"] = isGameProfile ? goldBrush : whiteBrush;
        }

        /// <summary>
        /// Ignored while _isUpdating; a user check stores "Adaptive" mode together with the
        /// "Balanced" active profile in the game-profile scope.
        /// </summary>
        private void AutoTdpToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            _settingsManager.SaveSetting("GameProfile", "Performance.TdpMode", "Adaptive");

            // Ensure Adaptive profile is saved into the Game Profile override
            _settingsManager.SaveSetting("GameProfile", "Performance.ActiveProfile", "Balanced");

            TdpSlider.IsEnabled = true; // Keep enabled for editing
        }

        /// <summary>
        /// A user uncheck stores "Smart" mode only; the saved TdpLimit is left as it is.
        /// </summary>
        private void AutoTdpToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            // When unchecked, switch to Smart mode (which uses manual TdpLimit if set, or just smart defaults)
            _settingsManager.SaveSetting("GameProfile", "Performance.TdpMode", "Smart");
            TdpSlider.IsEnabled = true;
        }

        /// <summary>
        /// ValueChanged also fires when code sets Value or the range; the _isUpdating guard in
        /// SaveTdpLimit keeps those changes from being saved, while the text is updated in every
        /// case.
        /// </summary>
        private void TdpSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so 14.7 is shown as "14W".
            UpdateTdpText((int)e.NewValue);
            // Track clicks and keys are saved at once; a thumb drag is saved once, on release.
            if (System.Windows.Input.Mouse.Captured is not System.Windows.Controls.Primitives.Thumb) SaveTdpLimit(sender, e);
        }

        /// <summary>
        /// Handles the thumb's DragCompleted, and every other change through ValueChanged.
        /// </summary>
        private void SaveTdpLimit(object sender, RoutedEventArgs e)
        {
            // Same guard as the toggle handlers: changes made by LoadSettings or
            // InitializeTdpLimits are not saved.
            if (_isUpdating) return;
            // Truncated to whole watts, the same value the text shows.
            int tdp = (int)TdpSlider.Value;
            _settingsManager.SaveSetting("GameProfile", "Performance.TdpLimit", tdp);

            // If the current mode is neither Adaptive nor Smart, fall back to Smart
            var settings = _settingsManager.GetPerformanceSettings();
            // Mode is re-read after the save; any mode other than Adaptive or Smart, e.g. "Fixed",
            // is switched to Smart, while Adaptive and Smart are left alone.
            if (settings.TdpMode != "Adaptive" && settings.TdpMode != "Smart")
            {
                _settingsManager.SaveSetting("GameProfile", "Performance.TdpMode", "Smart");
            }
        }

        private void UpdateTdpText(int value)
        {
            if (TdpValueText != null)
                TdpValueText.Text = $"{value}W";
        }

        /// <summary>
        /// async void click handler; if the main window is not a MainWindow, the view ID is still
        /// stored but nothing navigates.
        /// </summary>
        private async void OnSwitchToAdvancedClick(object sender, RoutedEventArgs e)
        {
            // Update config FIRST so UpdateNavigationVisibility reads the correct view ID
            await ConfigService.Instance.SetCurrentViewIdAsync("Advanced");

            // Update sidebar and navigate to advanced page
            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.UpdateNavigationVisibility();
                // A new PerformancePage instance is created on each switch.
                mainWindow.ContentFrame.Navigate(new PerformancePage());
            }
        }

        /// <summary>
        /// Updates are skipped once application shutdown has begun; Invoke is synchronous, so the
        /// thread raising telemetry waits until the UI updates finish.
        /// </summary>
        private void OnTelemetryReceived(object telemetry)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted)
                return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Every field is optional and an absent one leaves its card as it was; a value
                    // of the wrong JSON type throws, and the catch then skips the rest of this
                    // message, border colours included.
                    var json = (JsonElement)telemetry;

                    // Update metrics
                    if (json.TryGetProperty("cpuTemp", out var cpuTemp))
                        CpuTempCard.Value = $"{cpuTemp.GetSingle():F0}°C";

                    if (json.TryGetProperty("gpuTemp", out var gpuTemp))
                        GpuTempCard.Value = $"{gpuTemp.GetSingle():F0}°C";

                    if (json.TryGetProperty("cpuUsage", out var cpuUsage))
                        CpuUsageCard.Value = $"{cpuUsage.GetSingle():F0}%";

                    if (json.TryGetProperty("gpuUsage", out var gpuUsage))
                        GpuUsageCard.Value = $"{gpuUsage.GetSingle():F0}%";

                    if (json.TryGetProperty("cpuClock", out var cpuClock))
                        CpuClockCard.Value = $"{cpuClock.GetSingle():F0} MHz";

                    if (json.TryGetProperty("gpuClock", out var gpuClock))
                        GpuClockCard.Value = $"{gpuClock.GetSingle():F0} MHz";

                    // TDP & Power
                    if (json.TryGetProperty("cpuPower", out var pkgPwr))
                    {
                        var pkgVal = pkgPwr.GetSingle();
                        PkgPowerCard.Value = $"{pkgVal:F1}W";
                        UpdateTdpVisualization(pkgVal);
                    }

                    if (json.TryGetProperty("tdpLimit", out var tLimit))
                    {
                        var w = tLimit.GetInt32();
                        // tdpLimit is in milliwatts: 15000 shows "15.0W" and places the dot at 15
                        // W.
                        if (TdpCard != null) TdpCard.Value = $"{w / 1000.0:F1}W";

                        // Move the current TDP dot on the slider
                        UpdateCurrentTdpDot(w / 1000.0);
                    }

                    if (json.TryGetProperty("tdpMode", out var tMode))
                    {
                        // A null mode is shown as "Fixed" and "Adaptive" as "Auto"; other names
                        // appear unchanged, e.g. "TDP (Smart)".
                        var mode = tMode.GetString() ?? "Fixed";
                        if (mode == "Adaptive") mode = "Auto";
                        if (TdpCard != null) TdpCard.Title = $"TDP ({mode})";
                    }

                    // Battery
                    if (json.TryGetProperty("batteryPercent", out var batP))
                    {
                        var percent = batP.GetInt32();
                        // The inlines are rebuilt on each message, so the wattage run does not
                        // pile up.
                        BatteryText.Inlines.Clear();
                        BatteryText.Inlines.Add(new System.Windows.Documents.Run($"🔋 {percent}%"));

                        // Power Watts (if available)
                        if (json.TryGetProperty("batteryPower", out var batW))
                        {
                            var watts = batW.GetSingle();
                            // Only show if non-zero
                            if (watts != 0)
                            {
                                var run = new System.Windows.Documents.Run($" ({watts:F1}W)");
                                run.FontSize = 24;
                                // FindResource throws if AccentBrush cannot be found, which ends
                                // this message's updates through the catch.
                                run.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush"); // Use same accent color
                                BatteryText.Inlines.Add(run);
                            }
                        }

                        // Charging state
                        bool isCharging = false;
                        if (json.TryGetProperty("isCharging", out var batC))
                        {
                            isCharging = batC.GetBoolean();
                            // The icon changes only when isCharging is present; without it the
                            // icon keeps its last state while isCharging stays false here.
                            ChargingIcon.Visibility = isCharging ? Visibility.Visible : Visibility.Collapsed;
                        }

                        if (isCharging)
                        {
                            BatteryLifeText.Text = "CHARGING";
                        }
                        else
                        {
                            // Try to get runtime from backend calculation
                            if (json.TryGetProperty("estimatedRuntime", out var estRuntime))
                            {
                                var minutes = estRuntime.GetSingle();
                                // Example: 135.5 minutes gives "2h 15m REMAINING"; a value outside
                                // 0–6000 leaves whatever text was there before.
                                if (minutes > 0 && minutes < 6000) // Sanity check < 100 hours
                                {
                                    var hours = (int)(minutes / 60);
                                    var mins = (int)(minutes % 60);
                                    BatteryLifeText.Text = $"{hours}h {mins}m REMAINING";
                                }
                            }
                        }
                    }

                    // Update border colors
                    UpdateBorderColors(json);

                    // Update additional border colors for TDP and PKG Power
                    UpdateTdpAndPkgBorderColors(json);
                }
                catch { }
            });
        }

        /// <summary>
        /// Temperatures below 50 are blue, below 75 amber, otherwise red; usage below 30 is grey,
        /// below 80 amber, otherwise red. The comparisons are strict, so exactly 75 °C is red.
        /// </summary>
        private void UpdateBorderColors(JsonElement json)
        {
            // CPU Temperature border color
            if (json.TryGetProperty("cpuTemp", out var cpuTemp))
            {
                var temp = cpuTemp.GetSingle();
                CpuTempCard.IndicatorBrush = temp < 50 ? new SolidColorBrush(Color.FromRgb(32, 64, 255)) :
                                             temp < 75 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) :
                                             new SolidColorBrush(Color.FromRgb(255, 64, 32));
            }

            // GPU Temperature border color
            if (json.TryGetProperty("gpuTemp", out var gpuTemp))
            {
                var temp = gpuTemp.GetSingle();
                GpuTempCard.IndicatorBrush = temp < 50 ? new SolidColorBrush(Color.FromRgb(32, 64, 255)) :
                                             temp < 75 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) :
                                             new SolidColorBrush(Color.FromRgb(255, 64, 32));
            }

            // CPU Usage border color
            if (json.TryGetProperty("cpuUsage", out var cpuUsage))
            {
                var usage = cpuUsage.GetSingle();
                CpuUsageCard.IndicatorBrush = usage < 30 ? new SolidColorBrush(Color.FromRgb(96, 96, 96)) :
                                              usage < 80 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) :
                                              new SolidColorBrush(Color.FromRgb(255, 64, 32));
            }

            // GPU Usage border color
            if (json.TryGetProperty("gpuUsage", out var gpuUsage))
            {
                var usage = gpuUsage.GetSingle();
                GpuUsageCard.IndicatorBrush = usage < 30 ? new SolidColorBrush(Color.FromRgb(96, 96, 96)) :
                                              usage < 80 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) :
                                              new SolidColorBrush(Color.FromRgb(255, 64, 32));
            }
        }


        /// <summary>
        /// Without a tdpLimit field, 15000 mW is assumed. The TDP card is rated against the
        /// slider's maximum (20 W of 28 W is 71.4%, amber); package power against the current limit
        /// (13.5 W of 15 W is exactly 90%, red, since amber needs under 90).
        /// </summary>
        private void UpdateTdpAndPkgBorderColors(JsonElement json)
        {
            // Get current TDP limit - using actual state TDP
            int currentTdpMilliwatts = 15000;
            if (json.TryGetProperty("tdpLimit", out var tLimit))
            {
                currentTdpMilliwatts = tLimit.GetInt32();
            }

            // Update TDP card border based on TDP percentage (against max supported range)
            if (currentTdpMilliwatts > 0 && TdpCard != null)
            {
                var tdpWatts = currentTdpMilliwatts / 1000f;
                var percent = (tdpWatts / (float)TdpSlider.Maximum) * 100f; // Percentage of max power
                TdpCard.IndicatorBrush = percent < 70 ? new SolidColorBrush(Color.FromRgb(32, 255, 64)) : // Green
                                         percent < 90 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) : // Amber
                                         new SolidColorBrush(Color.FromRgb(255, 64, 32)); // Red
            }

            // Update PKG Power card border based on PKG power percentage (against current TDP)
            if (json.TryGetProperty("cpuPower", out var pkgPwr) && currentTdpMilliwatts > 0 && PkgPowerCard != null)
            {
                var pkgVal = pkgPwr.GetSingle();
                var currentTdpWatts = currentTdpMilliwatts / 1000f;
                var percent = (pkgVal / currentTdpWatts) * 100; // Percentage of current TDP limit
                PkgPowerCard.IndicatorBrush = percent < 70 ? new SolidColorBrush(Color.FromRgb(32, 255, 64)) : // Green
                                              percent < 90 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) : // Amber
                                              new SolidColorBrush(Color.FromRgb(255, 64, 32)); // Red
            }
        }

        /// <summary>
        /// Maps package power onto the slider's pixel width, e.g. range 5–28 W, width 230 px and
        /// 16.5 W give 230 × 11.5 / 23 = 115 px; power above the maximum fills the whole width.
        /// </summary>
        private void UpdateTdpVisualization(float currentPkg)
        {
            if (TdpSlider == null || PkgPowerBar == null) return;

            // Get slider range
            var minValue = TdpSlider.Minimum;
            var maxValue = TdpSlider.Maximum;
            var range = maxValue - minValue;

            // Calculate width per unit
            var sliderWidth = TdpSlider.ActualWidth;
            // ActualWidth is 0 before the first layout pass, so no bar is drawn until the slider
            // has been measured.
            if (sliderWidth <= 0) return;

            // Clamp current value to slider range
            var clampedPkg = Math.Max(minValue, Math.Min(maxValue, currentPkg));

            // Calculate bar width as proportion of slider width
            var barWidth = (sliderWidth * (clampedPkg - minValue)) / range;

            // If value is below minimum, don't show any bar
            if (currentPkg < minValue)
            {
                barWidth = 0;
            }

            PkgPowerBar.Width = barWidth;
        }

        /// <summary>
        /// Uses the same mapping as the power bar; with range 5–28 W and width 230 px, a 15 W limit
        /// lands at 100 px.
        /// </summary>
        private void UpdateCurrentTdpDot(double currentTdp)
        {
            if (TdpSlider == null || CurrentTdpDot == null) return;

            // Get slider range
            var minValue = TdpSlider.Minimum;
            var maxValue = TdpSlider.Maximum;
            var range = maxValue - minValue;

            // Calculate position based on slider width
            var sliderWidth = TdpSlider.ActualWidth;
            if (sliderWidth <= 0) return;

            // Clamp current value to slider range
            var clampedTdp = Math.Max(minValue, Math.Min(maxValue, currentTdp));

            // Calculate dot position (center at value position)
            var dotPosition = (sliderWidth * (clampedTdp - minValue)) / range;

            // Set dot position (centered at calculated position)
            Canvas.SetLeft(CurrentTdpDot, dotPosition - 5); // -5 to center the 10px dot
        }
    }
}
