/*
 * Binds the display settings (FPS limit and Magpie scaling options) to the page's controls and
 * keeps them in step with profile, game-status and telemetry messages from App.SignalR.
 * LoadCurrentSettings copies values from UnifiedSettingsManager into the controls while IsUpdating
 * is true, so the change handlers do not write them back. IsUpdating stays true until the first
 * profile message has been applied, and the page requests that message on each load. A profile
 * message selects either a game profile, refreshed from the backend on a worker task, or the
 * global settings. Status and telemetry messages fill the FPS card's title, icon, value and colour
 * indicator.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using OverlayApp.Services;
using OverlayApp.Helpers;
using OverlayApp.Behaviors;

namespace OverlayApp.Pages
{
    public partial class DisplayPage : Page, INotifyPropertyChanged
    {
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Replaced on each LoadCurrentSettings; the FPS clamp and the Magpie button state read it,
        /// and DragCompleted writes the chosen limit back into it.
        /// </summary>
        private DisplaySettings _currentSettings = new DisplaySettings();
        private readonly UnifiedSettingsManager _settingsManager;
        /// <summary>
        /// Starts true, so no control change is saved before the first profile has been applied.
        /// </summary>
        private bool _isUpdating = true;
        private bool _isGameProfileActive = false;
        /// <summary>
        /// Set once a profile message has been fully applied; from then on LoadCurrentSettings
        /// clears IsUpdating itself, and the failure paths leave it alone.
        /// </summary>
        private bool _hasSyncedOnce = false;

        public event PropertyChangedEventHandler? PropertyChanged;



        /// <summary>
        /// Returned by App.SignalR.On for ProfileLoaded; OnUnloaded disposes it alongside detaching
        /// the other two handlers.
        /// </summary>
        private IDisposable? _profileLoadedSubscription;

        public DisplayPage()
        {
            InitializeComponent();
            // The page is its own DataContext, so XAML bindings observe IsUpdating and
            // IsGameProfileActive through PropertyChanged.
            this.DataContext = this;
            IsUpdating = true;
            _settingsManager = UnifiedSettingsManager.Instance;

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Selects the first item whose Content text equals value once both are trimmed; with no
        /// match the selection is left as it was. Each item is cast to ComboBoxItem, so the combo
        /// must hold only those. The SettingsBehavior IsUpdating flag is set on the combo for the
        /// selection and removed with ClearValue afterwards, even if the loop throws.
        /// </summary>
        private void SetComboBoxValue(System.Windows.Controls.ComboBox combo, string value)
        {
            if (combo == null) return;
            OverlayApp.Behaviors.SettingsBehavior.SetIsUpdating(combo, true);
            try
            {
                foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
                {
                    string? content = item.Content?.ToString(); if (content?.Trim() == value?.Trim()) { combo.SelectedItem = item; break; }
                }
            }
            finally
            {
                combo.ClearValue(OverlayApp.Behaviors.SettingsBehavior.IsUpdatingProperty);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (App.SignalR != null)
            {
                // Handler exceptions are swallowed here so a malformed payload never propagates
                // into the SignalR client. The handlers are attached on each load and OnUnloaded
                // detaches them, so a page shown again gets them back.
                _profileLoadedSubscription = App.SignalR.On("ProfileLoaded", data =>
                {
                    try { OnProfileLoaded(data); } catch (Exception) { }
                });
                App.SignalR.TelemetryReceived += OnTelemetryReceived;
                App.SignalR.GameStatusReceived += OnGameStatusReceived;
            }
            // Settings load after the handlers are attached and before RequestActiveProfile is
            // sent, so the reply to that request finds the ProfileLoaded handler in place.
            LoadCurrentSettings();
            if (App.SignalR != null)
                _ = App.SignalR.InvokeAsync("RequestActiveProfile");
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived -= OnTelemetryReceived;
                App.SignalR.GameStatusReceived -= OnGameStatusReceived;
                _profileLoadedSubscription?.Dispose();
            }
        }

        private void OnProfileLoaded(object data)
        {
            if (Application.Current == null || Application.Current.Dispatcher == null) return;
            // Invoke runs the body on the UI thread and blocks the caller until it ends; the
            // global branch completes inside it, while the game-profile branch only starts its
            // worker task here.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Saving stays suspended while the profile is applied; each path below sets it
                    // back to false, the game-profile path only after its worker task ends.
                    _settingsManager.SuspendSaving = true;

                    // Read the profile fields from the received JSON
                    var json = (JsonElement)data;
                    string newProcess = "";
                    bool newIsGameProfile = false;

                    // Names match case-insensitively. A non-JsonElement payload or a non-boolean
                    // isGameProfileEnabled throws, and the outer catch then re-enables saving.
                    foreach (var prop in json.EnumerateObject())
                    {
                        if (prop.Name.Equals("processName", StringComparison.OrdinalIgnoreCase))
                            newProcess = prop.Value.GetString() ?? "";
                        else if (prop.Name.Equals("isGameProfileEnabled", StringComparison.OrdinalIgnoreCase))
                            newIsGameProfile = prop.Value.GetBoolean();
                    }

                    // A profile with no process name is treated as global, e.g.
                    // isGameProfileEnabled true with processName "" takes the else branch.
                    if (string.IsNullOrEmpty(newProcess))
                        newIsGameProfile = false;

                    this.IsGameProfileActive = newIsGameProfile;
                    _settingsManager.IsGameProfileActive = _isGameProfileActive;

                    if (_isGameProfileActive)
                    {
                        // The backend refresh runs off the UI thread, and both outcomes return to
                        // it through Dispatcher.Invoke before touching controls or flags.
                        _ = System.Threading.Tasks.Task.Run(async () =>
                        {
                            try
                            {
                                await _settingsManager.RefreshFromBackendAsync();
                            }
                            catch (Exception)
                            {
                                // On failure the controls keep their values and saving resumes;
                                // IsUpdating is cleared only if nothing was synced before, so
                                // edits can still be saved.
                                Dispatcher.Invoke(() =>
                                {
                                    _settingsManager.SuspendSaving = false;
                                    if (!_hasSyncedOnce)
                                        IsUpdating = false;
                                });
                                return;
                            }
                            Dispatcher.Invoke(() =>
                            {
                                LoadCurrentSettings();
                                OverlayApp.Behaviors.VisualFeedbackBehavior.UpdateAllControls(this, _isGameProfileActive);
                                _settingsManager.SuspendSaving = false;
                                _hasSyncedOnce = true;
                                IsUpdating = false;
                            });
                        });
                    }
                    else
                    {
                        // Global settings are reloaded synchronously on the UI thread before the
                        // controls are refilled.
                        _settingsManager.LoadGlobalSettings();

                        LoadCurrentSettings();
                        OverlayApp.Behaviors.VisualFeedbackBehavior.UpdateAllControls(this, _isGameProfileActive);
                        _settingsManager.SuspendSaving = false;
                        _hasSyncedOnce = true;
                        IsUpdating = false;
                    }
                }
                catch (Exception)
                {
                    _settingsManager.SuspendSaving = false;
                    if (!_hasSyncedOnce)
                    {
                        IsUpdating = false;
                    }
                }
            });
        }

        private void LoadCurrentSettings()
        {
            // Raised before any control is set, so FpsLimitSlider_ValueChanged returns early and
            // these assignments are neither saved nor snapped; a loaded limit of 59 stays 59.
            IsUpdating = true;
            _currentSettings = _settingsManager.GetDisplaySettings();

            // Get hardware limits from the active monitor
            int monitorIndex = OverlayApp.Services.ConfigService.Instance.Config.MonitorIndex;
            // The saved limit is clamped below in this order: 0 or less becomes the current rate,
            // anything above the maximum drops to it, and anything under 30 rises to 30. With a
            // 144 Hz maximum, 0 at 60 Hz gives 60, 200 gives 144 and 20 gives 30.
            int hwRefreshRate = OverlayApp.Helpers.DisplayHelper.GetMaxRefreshRate(monitorIndex);
            int currentRate = OverlayApp.Helpers.DisplayHelper.GetCurrentRefreshRate(monitorIndex);

            // Setup FPS Slider bounds
            FpsLimitSlider.Maximum = hwRefreshRate;
            // Snap to multiples of 5 for a clean UI flow
            FpsLimitSlider.TickFrequency = 5;

            // If they have no saved limit, default it to the current HW rate being used
            if (_currentSettings.FpsLimit <= 0)
                _currentSettings.FpsLimit = currentRate;

            // Constrain their configured limit to what the screen can actually do
            if (_currentSettings.FpsLimit > hwRefreshRate)
                _currentSettings.FpsLimit = hwRefreshRate;
                
            // Ensure it doesn't go below 30
            if (_currentSettings.FpsLimit < 30)
                _currentSettings.FpsLimit = 30;

            FpsLimitToggle.IsChecked = _currentSettings.IsFpsLimitEnabled;
            // The clamped limit goes into _currentSettings but is not saved here; it is saved only
            // when the user moves the slider.
            FpsLimitSlider.Value = _currentSettings.FpsLimit;
            if (FpsLimitText != null)
                FpsLimitText.Text = $"{FpsLimitSlider.Value:F0} {OverlayApp.Services.TranslationManager.Instance.T("FPS")}";
            ScalingToggle.IsChecked = _currentSettings.IsMagpieScalingEnabled;
            SetComboBoxValue(ScaleModeCombo, _currentSettings.MagpieScaleMode);
            Mode3DToggle.IsChecked = _currentSettings.IsMagpie3DModeEnabled;

            UpdateMagpieButtonState();
            // Before the first profile has been applied, IsUpdating stays true and no control
            // change is saved.
            if (_hasSyncedOnce)
                IsUpdating = false;
        }

        private void FpsLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsUpdating) return;

            // Calculate snapped value manually for responsive UI
            double val = e.NewValue;
            double max = FpsLimitSlider.Maximum;
            
            // Snap to nearest multiple of 5
            double snapped = Math.Round(val / 5.0) * 5.0;
            
            // Rounds to the nearest 5, but the maximum wins when the value is within 2.5 of it:
            // with a maximum of 144, 62 becomes 60, 141 becomes 140 and 143 becomes 144.
            if (Math.Abs(val - max) < 2.5) // snap to max if within 2.5
                snapped = max;
            else if (snapped > max)
                snapped = max;

            // A value off the snap point is replaced, which raises ValueChanged again with the
            // snapped value; that second call passes this check, updates the label and saves. E.g.
            // 62 sets 60, then the call with 60 continues.
            if (Math.Abs(val - snapped) > 0.1)
            {
                // Set directly to the snapped value to hide the intermediate label
                FpsLimitSlider.Value = snapped;
                return; // Return early so the change handler fires cleanly again with the visually snapped value
            }

            if (FpsLimitText != null)
                FpsLimitText.Text = $"{snapped:F0} {OverlayApp.Services.TranslationManager.Instance.T("FPS")}";
            // Track clicks and keys are saved at once; a thumb drag is saved once, on release.
            if (System.Windows.Input.Mouse.Captured is not System.Windows.Controls.Primitives.Thumb) FpsLimitSlider_DragCompleted(sender, null);
        }

        /// <summary>
        /// Saving happens once at the end of a drag, and for every other change through
        /// ValueChanged. The cast is exact because the value is already a multiple of 5 or the
        /// integer maximum.
        /// </summary>
        private void FpsLimitSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (FpsLimitSlider == null) return;
            int fpsLimit = (int)FpsLimitSlider.Value;
            _currentSettings.FpsLimit = fpsLimit;
            
            // Stored with key Display.FpsLimit under "GameProfile"; the event args are never read,
            // so ValueChanged can call this with null.
            _settingsManager.SaveSetting("GameProfile", "Display.FpsLimit", fpsLimit);
        }

        private void UpdateMagpieButtonState()
        {
            if (LaunchMagpieBtn != null)
            {
                // The manual launch button is disabled, and dimmed to half opacity, while Magpie
                // scaling is enabled in the loaded settings.
                LaunchMagpieBtn.IsEnabled = !_currentSettings.IsMagpieScalingEnabled;
                LaunchMagpieBtn.Opacity = LaunchMagpieBtn.IsEnabled ? 1.0 : 0.5;
            }
        }

        private void OnLaunchMagpieClick(object sender, RoutedEventArgs e)
        {
            // The task is discarded, so the click neither waits for nor observes the result.
            if (App.SignalR != null)
                _ = App.SignalR.InvokeAsync("LaunchMagpie");
        }

        public bool IsGameProfileActive
        {
            get => _isGameProfileActive;
            set
            {
                // PropertyChanged is raised only on a real change, so setting the same value twice
                // notifies bindings once.
                if (_isGameProfileActive != value)
                {
                    _isGameProfileActive = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsUpdating
        {
            get => _isUpdating;
            set
            {
                if (_isUpdating != value)
                {
                    _isUpdating = value;
                    OnPropertyChanged();
                }
            }
        }




        private void OnGameStatusReceived(object status)
        {
            // Every exception, including the cast of a non-JsonElement payload, is swallowed and
            // leaves the card as it was.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try {
                    System.Text.Json.JsonElement statusDoc = (System.Text.Json.JsonElement)status;
                    if (FpsCard != null) {
                        if (statusDoc.TryGetProperty("processName", out var pn)) {
                            string? pName = pn.GetString();
                            if (!string.IsNullOrEmpty(pName)) {
                                // A trailing ".exe" in any case is cut as four characters, e.g.
                                // "Game.EXE" shows as "Game"; a null or empty name is shown as it
                                // is.
                                if (pName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                    pName = pName.Substring(0, pName.Length - 4);
                            }
                            FpsCard.SecondaryTitle = pName;
                        }
                        // A present iconPath that is empty or names no existing file clears the
                        // icon; an absent iconPath leaves the current icon.
                        if (statusDoc.TryGetProperty("iconPath", out var ip)) {
                            string? path = ip.GetString();
                            if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                // OnLoad reads the whole image during EndInit, so the bitmap does
                                // not keep the file open afterwards.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.UriSource = new Uri(path);
                                bitmap.EndInit();
                                FpsCard.IconSource = bitmap;
                            } else {
                                FpsCard.IconSource = null;
                            }
                        }
                    }
                } catch {}
            });
        }

        private void OnTelemetryReceived(object telemetry)
        {
            // Telemetry is dropped once the dispatcher has begun shutting down, since Invoke could
            // no longer run the update.
            if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.HasShutdownStarted) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                try {
                    var json = (System.Text.Json.JsonElement)telemetry;
                    
                    // Map FPS
                    if (json.TryGetProperty("fps", out var fpsElem)) {
                        float fps = fpsElem.GetSingle();
                        if (json.TryGetProperty("fpsAvg", out var fpsAvgElem)) {
                            float avg = fpsAvgElem.GetSingle();
                            // A positive fpsAvg replaces the instantaneous fps, so 57.4 fps with
                            // an average of 59.6 shows "60".
                            if (avg > 0) fps = avg; // Smooth FPS display
                        }
                        
                        if (FpsCard != null) {
                            FpsCard.Value = $"{fps:F0}";
                            
                            // Card Health Indicator Logic
                            if (FpsLimitToggle.IsChecked == true) {
                                // The indicator compares against the slider's current value: with
                                // a limit of 60, 59.5 gives LimeGreen, 58 gives Yellow (diff 2)
                                // and 50 gives Red; with the limiter off it is dark gray.
                                double limit = FpsLimitSlider.Value;
                                double diff = Math.Abs(fps - limit);
                                if (diff <= 1.0) {
                                    FpsCard.IndicatorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LimeGreen);
                                } else if (diff <= 5.0) {
                                    FpsCard.IndicatorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Yellow);
                                } else {
                                    FpsCard.IndicatorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                                }
                            } else {
                                FpsCard.IndicatorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 64, 64)); // Dark Gray
                            }
                        }


                    }
                } catch {}
            });
        }
    }


}
