/*
 * Settings page for the overlay: it fills its controls from ConfigService, and it writes each user
 * change back to the config and pushes it live to the main window, the sound manager,
 * EdgeGestureService or UpdateService. The field _isUpdating is shared by every handler. Code that
 * sets controls itself (the constructor, LoadSettings, the view combo rebuild, server-driven
 * toggles) raises it so the handlers return early instead of writing the same values back. While
 * the page is loaded it listens for the SignalR game status and profile messages and asks the
 * server for both, and unloading disposes those listeners. It also runs update checks and
 * downloads, a hidden debug log panel, and the launch of a separate executable.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OverlayApp.Services;
using OverlayApp.Models;
using System.Text.RegularExpressions;

namespace OverlayApp.Pages
{
    public partial class SetupPage : Page
    {
        /// <summary>
        /// Persists the UI sound on/off state and volume; App.SoundManager is updated alongside it
        /// so the change is heard at once.
        /// </summary>
        private readonly AudioService _audioService;
        /// <summary>
        /// Counts rapid clicks on the version text; five clicks in a row, each within one second of
        /// the previous one, toggle debug mode.
        /// </summary>
        private int _debugClickCount = 0;
        /// <summary>
        /// Handles returned by App.SignalR.On, disposed in OnUnloaded and recreated in OnLoaded
        /// through SubscribeToEvents.
        /// </summary>
        private System.IDisposable? _profileLoadedSubscription;
        private System.IDisposable? _gameStatusSubscription;
        /// <summary>
        /// Owned by this page; its status, progress and availability events are hooked in the
        /// constructor and in LoadSettings.
        /// </summary>
        private readonly UpdateService _updateService;
   

        public SetupPage()
        {
            // _isUpdating starts as true, so selection and value events raised while
            // InitializeComponent builds the controls return early.
            InitializeComponent();
            _audioService = new AudioService();
            _updateService = new UpdateService();
            _updateService.StatusChanged += OnUpdateStatusChanged;
            _updateService.ProgressChanged += OnUpdateProgressChanged;
            
            // Order matters: the monitor and view combos must hold their items before LoadSettings
            // searches them for the saved MonitorIndex and CurrentViewId.
            LoadMonitors();
            InitializeViewCombo();
            // InitializeViewCombo clears _isUpdating in its finally block, so LoadSettings raises
            // it again itself.
            LoadSettings();

            InitializeLogs();

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
            // Placeholder until a ReceiveGameStatus message with a non-empty process name arrives.
            GameNameText.Text = TranslationManager.Instance.T("No Game Detected");
        }

        /// <summary>
        /// The handlers are attached on each load and OnUnloaded detaches them, so a page shown
        /// again gets them back and asks for the current game and profile again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            SubscribeToEvents();
            ViewManager.Instance.ViewsChanged += OnViewsChanged;
            if (App.SignalR != null)
            {
                _ = App.SignalR.InvokeAsync("RequestGameStatus");
                _ = App.SignalR.InvokeAsync("RequestActiveProfile");
            }
        }

        private void OnViewsChanged()
        {
            // ViewsChanged can be raised off the UI thread, and the synchronous Invoke rebuilds
            // the combo on the page's dispatcher before returning.
            Dispatcher.Invoke(() => InitializeViewCombo());
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
             // Unsubscribing here keeps the view manager and SignalR from calling back into a page
             // that is no longer shown.
             ViewManager.Instance.ViewsChanged -= OnViewsChanged;
             _gameStatusSubscription?.Dispose();
             _profileLoadedSubscription?.Dispose();
        }

        private void InitializeViewCombo()
        {
            // Clearing and refilling the items raises SelectionChanged, and this flag keeps
            // ViewCombo_SelectionChanged from saving those transient selections.
            _isUpdating = true;
            try
            {
                // Preserve selection if possible
                var currentTag = (ViewCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? ConfigService.Instance.Config.CurrentViewId ?? "Advanced";
                
                // currentTag was read before this line because clearing drops the selected item.
                ViewCombo.Items.Clear();
                
                foreach (var view in ViewManager.Instance.AvailableViews)
                {
                    var item = new ComboBoxItem { Content = view.Name, Tag = view.Id, ToolTip = view.Description };
                    ViewCombo.Items.Add(item);
                    
                    if (view.Id == currentTag)
                    {
                        ViewCombo.SelectedItem = item;
                    }
                }
                
                // Reached when the previous view id no longer exists among AvailableViews; if
                // "Advanced" is also absent, nothing is selected.
                if (ViewCombo.SelectedItem == null)
                {
                     // Fallback selection
                     var item = ViewCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == "Advanced");
                     if (item != null) ViewCombo.SelectedItem = item;
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void LoadMonitors()
        {
            MonitorCombo.Items.Clear();
            // The Tag holds the position in Screen.AllScreens, and the label numbers screens from
            // 1. For example, a non-primary second screen of 1920x1080 reads "Display 2  -
            // 1920x1080", with two spaces where "(Primary)" would be.
            var screens = System.Windows.Forms.Screen.AllScreens;
            
            for (int i = 0; i < screens.Length; i++)
            {
                var screen = screens[i];
                string name = $"Display {i + 1} {(screen.Primary ? "(Primary)" : "")} - {screen.Bounds.Width}x{screen.Bounds.Height}";
                var item = new ComboBoxItem { Content = name, Tag = i };
                MonitorCombo.Items.Add(item);
                
                // This runs during the constructor while _isUpdating is true, so the selection is
                // not saved; LoadSettings then moves it to the configured monitor if a matching
                // index exists.
                if (screen.Primary)
                    MonitorCombo.SelectedItem = item;
            }
        }

        private async void ViewCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (ViewCombo.SelectedItem is ComboBoxItem item && item.Tag is string viewId)
            {
                // The view id is saved first, so the main window reads the new view when it
                // recomputes which navigation entries are visible.
                await ConfigService.Instance.SetCurrentViewIdAsync(viewId);
                if (Application.Current.MainWindow is MainWindow mainWin)
                {
                    mainWin.UpdateNavigationVisibility();
                }
            }
        }

        private void MonitorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (MonitorCombo.SelectedItem is ComboBoxItem item && item.Tag is int index)
            {
                // Stores the screen index only; the overlay is not moved from here.
                ConfigService.Instance.Config.MonitorIndex = index;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void SideCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Any index other than 1 maps to "Right", including -1 when nothing is selected.
            string side = SideCombo.SelectedIndex == 1 ? "Left" : "Right"; // 1 is Left
            ConfigService.Instance.Config.OverlaySide = side;
            ConfigService.Instance.SaveConfig();
        }

        private void AccentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating) return;
            // The accent is changed live by replacing four application-wide brush resources;
            // lookups of these keys return the new brushes from then on.
            if (AccentCombo.SelectedItem is ComboBoxItem item && item.Tag is string colorHex)
            {
                // An unparsable Tag makes ColorConverter throw. The empty catch then leaves the
                // resources and config unchanged.
                try 
                {
                    // Apply Live
                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex);
                    var brush = new System.Windows.Media.SolidColorBrush(color);
                    // The light variant moves each channel 30% of the way toward white; see
                    // LightenColor.
                    var lightBrush = new System.Windows.Media.SolidColorBrush(LightenColor(color, 0.3f));

                    // Update App Resources
                    Application.Current.Resources["AccentBrush"] = brush;
                    Application.Current.Resources["SliderThumbBrush"] = brush;
                    Application.Current.Resources["ToggleAccentBrush"] = brush;
                    Application.Current.Resources["LightAccentBrush"] = lightBrush;

                    // Save Config
                    ConfigService.Instance.Config.AccentColor = colorHex;
                    ConfigService.Instance.SaveConfig();
                    
                    // Update Settings Icon to reflect new color only if active
                    UpdateSettingsIconColor(UseGameProfileToggle.IsChecked == true);
                }
                catch {}
            }
        }

        private System.Windows.Media.Color LightenColor(System.Windows.Media.Color color, float factor)
        {
            // Each channel moves toward 255 by the given fraction. For example, R=100 with factor
            // 0.3 gives 155*0.3+100 = 146.5, which the byte cast truncates to 146. A factor of 0
            // returns the color unchanged, and a factor of 1 gives white.
            float r = (255 - color.R) * factor + color.R;
            float g = (255 - color.G) * factor + color.G;
            float b = (255 - color.B) * factor + color.B;
            return System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Starts true so no handler reacts while the constructor populates controls; each code
        /// path that sets controls programmatically raises it and lowers it again.
        /// </summary>
        private bool _isUpdating = true;
        /// <summary>
        /// Shared by the scale slider and the swipe distance slider; it tells their ValueChanged
        /// handlers whether the mouse is currently dragging.
        /// </summary>
        private bool _isDragging = false;
        private System.DateTime _lastDebugClick = System.DateTime.MinValue;

        public void ScaleSlider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDragging = true;
        }

        public void ScaleSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // A mouse drag saves the scale and refreshes the window once, here on release, with
            // the unrounded slider value.
            _isDragging = false;
            ApplyScale(ScaleSlider.Value);
        }

        private void ScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
             // The null check covers ValueChanged firing during InitializeComponent before
             // ScaleText exists.
             if (ScaleText != null)
             {
                // The label and the applied value are rounded to one decimal: 1.26 shows "1.3x"
                // and applies 1.3. Keyboard or track clicks apply at once because no drag is
                // active.
                double val = Math.Round(e.NewValue, 1);
                ScaleText.Text = $"{val:F1}x";
                
                if (!_isDragging && !_isUpdating)
                {
                    ApplyScale(val);
                }
             }
        }

        private void ApplyScale(double value)
        {
            // Guards the DragCompleted path too, which has no check of its own.
            if (_isUpdating) return;
            ConfigService.Instance.Config.UiScale = value;
            ConfigService.Instance.SaveConfig();
            
            if (Application.Current.MainWindow is MainWindow mw)
            {
                // The config is saved before RefreshScale so the window reads the new UiScale.
                mw.RefreshScale();
            }
        }

        private async void SoundToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            await _audioService.SetUiSoundEnabledAsync(true);
            // SoundManager may be null, in which case only the persisted setting changes.
            if (App.SoundManager != null) App.SoundManager.GlobalEnabled = true;
        }

        private async void SoundToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            await _audioService.SetUiSoundEnabledAsync(false);
            if (App.SoundManager != null) App.SoundManager.GlobalEnabled = false;
        }

        private async void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VolumeText != null)
            {
                // The value is truncated to a whole percent: 37.8 becomes 37, shown as "37%", and
                // SoundManager gets 0.37. The label is updated even while _isUpdating is set, so
                // it follows programmatic changes.
                int val = (int)e.NewValue;
                VolumeText.Text = $"{val}%";
                
                if (_isUpdating) return;
                
                await _audioService.SetUiSoundVolumeAsync(val);
                if (App.SoundManager != null) App.SoundManager.Volume = val / 100.0;
            }
        }

        private void InitializeLogs()
        {
            if (App.IsDebugMode)
            {
                LogsSection.Visibility = Visibility.Visible;
                // Removing before adding keeps a single subscription when debug mode is toggled on
                // again and this runs a second time.
                AppLogger.OnLog -= OnAppLog;
                AppLogger.OnLog += OnAppLog;
                // Load existing logs
                LogsTextBox.Text = AppLogger.GetLogs();
                LogsTextBox.ScrollToEnd();
            }
        }

        private void OnAppLog(string message)
        {
             // Log events can arrive from any thread. Invoke appends on the UI thread and blocks
             // the logging thread until that is done.
             Dispatcher.Invoke(() => 
             {
                 // While hidden, messages are not appended; they only come back through GetLogs on
                 // refresh or re-enable.
                 if (LogsSection.Visibility == Visibility.Visible)
                 {
                    LogsTextBox.AppendText(message + Environment.NewLine);
                    LogsTextBox.ScrollToEnd();
                 }
             });
        }

        private void OnRefreshLogsClick(object sender, RoutedEventArgs e)
        {
            LogsTextBox.Text = AppLogger.GetLogs();
            LogsTextBox.ScrollToEnd();
        }

        private async void OnTestDeviceIdClick(object sender, RoutedEventArgs e)
        {
             try 
             {
                 LogsTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] Requesting Device Identification...\n");
                 // If App.SignalR is null, the resulting NullReferenceException is caught below
                 // and its message is written to the log box like any other error.
                 await App.SignalR!.InvokeAsync("TestIdentification");
             }
             catch (Exception ex)
             {
                 LogsTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] Error: {ex.Message}\n");
             }
        }

        private void VersionText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A gap of more than one second resets the count before this click is counted, so the
            // click itself starts a new series at 1.
            if ((DateTime.Now - _lastDebugClick).TotalSeconds > 1)
            {
                _debugClickCount = 0;
            }

            _debugClickCount++;
            _lastDebugClick = DateTime.Now;

            if (_debugClickCount >= 5)
            {
                _debugClickCount = 0;
                // The toggle is global; disabling only hides the section, and OnAppLog then stops
                // appending.
                App.IsDebugMode = !App.IsDebugMode;
                
                if (App.IsDebugMode)
                {
                    InitializeLogs();
                    NotificationService.Instance.ShowToast(TranslationManager.Instance.T("Debug Mode"), TranslationManager.Instance.T("Logs Enabled"), TranslationManager.Instance.T("Developer"), true);
                }
                else
                {
                    LogsSection.Visibility = Visibility.Collapsed;
                    NotificationService.Instance.ShowToast(TranslationManager.Instance.T("Debug Mode"), TranslationManager.Instance.T("Logs Disabled"), TranslationManager.Instance.T("Developer"), true);
                }
            }
        }

        private void SubscribeToEvents()
        {
            if (App.SignalR != null)
            {
                // Each payload is marshalled onto the application dispatcher. processName and
                // windowTitle must be present, because GetProperty throws on a missing property
                // and the empty catch drops the message; iconPath is optional.
                _gameStatusSubscription = App.SignalR.On("ReceiveGameStatus", (object data) =>
                {
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        try
                        {
                            if (data is System.Text.Json.JsonElement json)
                            {
                                string processName = json.GetProperty("processName").GetString() ?? "";
                                string windowTitle = json.GetProperty("windowTitle").GetString() ?? "";
                                string? iconPath = json.TryGetProperty("iconPath", out var iconPathProp) ? iconPathProp.GetString() : null;
                                
                                UpdateGameInfo(processName, windowTitle, iconPath);
                            }
                        }
                        catch { }
                    });
                });
                 // Property names are matched case-insensitively here. A non-boolean
                 // isGameProfileEnabled makes GetBoolean throw, and the whole message is then
                 // ignored.
                 _profileLoadedSubscription = App.SignalR.On("ProfileLoaded", (object data) =>
                 {
                     try 
                     {
                         if (System.Windows.Application.Current == null || System.Windows.Application.Current.Dispatcher == null) return;

                         Dispatcher.Invoke(() => // Unified dispatch
                         {
                             try 
                             {
                                 if (data is System.Text.Json.JsonElement json)
                                 {
                                     string pName = "";
                                     bool isEnabled = false;
                                     
                                     foreach (var prop in json.EnumerateObject())
                                     {
                                         if (prop.Name.Equals("processName", StringComparison.OrdinalIgnoreCase))
                                             pName = prop.Value.GetString() ?? "";
                                         else if (prop.Name.Equals("isGameProfileEnabled", StringComparison.OrdinalIgnoreCase))
                                             isEnabled = prop.Value.GetBoolean();
                                     }

                                     // A profile without a process name is always shown as
                                     // disabled, whatever flag was sent.
                                     if (string.IsNullOrEmpty(pName)) isEnabled = false;

                                     // The flag stops OnUseGameProfileChecked and
                                     // OnUseGameProfileUnchecked from sending EnableGameProfile or
                                     // DisableGameProfile back for a state that came from the
                                     // server.
                                     _isUpdating = true;
                                     if (UseGameProfileToggle != null) UseGameProfileToggle.IsChecked = isEnabled;
                                     UpdateSettingsIconColor(isEnabled);
                                     _isUpdating = false;
                                 }
                             }
                             catch {}
                         });
                     }
                     catch (Exception) { }
                 });
            }
        }

        /// <summary>
        /// Process name of the last game shown. OnUseGameProfileChecked and
        /// OnUseGameProfileUnchecked use it to address the server, and only send when it is
        /// non-empty.
        /// </summary>
        private string _currentGameProcess = "";
        private string? _currentGameIconPath = null;

        private void UpdateGameInfo(string processName, string windowTitle, string? iconPath)
        {
            // Repeated status messages for the same process are ignored, title and icon included.
            // Because the field starts empty, an empty process name is ignored until another game
            // has been shown.
            if (_currentGameProcess == processName) return;
            
            _currentGameProcess = processName;
            _currentGameIconPath = iconPath;
            
            if (GameNameText != null)
                GameNameText.Text = !string.IsNullOrEmpty(windowTitle) ? windowTitle : processName;
            if (ProcessNameText != null)
                ProcessNameText.Text = processName;
            
            // Update game icon
            if (!string.IsNullOrEmpty(iconPath) && System.IO.File.Exists(iconPath))
            {
                try
                {
                    if (GameIcon != null)
                        GameIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
                }
                catch
                {
                    if (GameIcon != null)
                        GameIcon.Source = null;
                }
            }
            else
            {
                if (GameIcon != null)
                    GameIcon.Source = null;
            }
        }

        private void OnUseGameProfileChecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            // The icon color changes even when no game is known and nothing is sent to the server.
            UpdateSettingsIconColor(true);
            
            if (App.SignalR != null && !string.IsNullOrEmpty(_currentGameProcess))
            {
                _ = App.SignalR.InvokeAsync("EnableGameProfile", _currentGameProcess);
            }
        }

        private void OnUseGameProfileUnchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            UpdateSettingsIconColor(false);

            if (App.SignalR != null && !string.IsNullOrEmpty(_currentGameProcess))
            {
                _ = App.SignalR.InvokeAsync("DisableGameProfile", _currentGameProcess);
            }
        }

        private void UpdateSettingsIconColor(bool enabled)
        {
            if (Application.Current.MainWindow is MainWindow mw)
            {
                // Use theme-aware default color when disabled
                var defaultColor = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                mw.SetSettingsButtonIconColor(enabled ? System.Windows.Media.Brushes.Gold : defaultColor);
            }
        }

        private void SwipeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            // The current slider value is saved along with the flag, because UpdateSwipeSettings
            // writes all gesture fields together.
            UpdateSwipeSettings(true, SwipeDistanceSlider.Value);
        }

        private void SwipeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            UpdateSwipeSettings(false, SwipeDistanceSlider.Value);
        }

        public void SwipeDistanceSlider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Sets the shared drag flag so ValueChanged takes its live-preview branch, and forces
            // the edge visualizer on at the current width.
            _isDragging = true;
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.UpdateSwipeVisualizer(SwipeDistanceSlider.Value, true);
            }
        }

        public void SwipeDistanceSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            if (Application.Current.MainWindow is MainWindow mw)
            {
                // The visualizer is hidden first, then the final unrounded slider value is saved.
                mw.UpdateSwipeVisualizer(SwipeDistanceSlider.Value, false);
            }
            UpdateSwipeSettings(SwipeToggle.IsChecked == true, SwipeDistanceSlider.Value);
        }

        private void SwipeDistanceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (SwipeDistanceText != null)
            {
                // The width is rounded to whole pixels: 12.6 shows "13px" and saves 13.
                double val = Math.Round(e.NewValue, 0);
                SwipeDistanceText.Text = $"{val:F0}px";
                
                // Update live if not dragging but adjusted (e.g. via keyboard or direct set), or if dragging
                if (!_isDragging && !_isUpdating) // _isUpdating check prevents loop
                {
                    UpdateSwipeSettings(SwipeToggle.IsChecked == true, val);
                }
                else if (_isDragging)
                {
                     // Live update - Force show while dragging
                     if (Application.Current.MainWindow is MainWindow mw)
                     {
                         // While dragging, every change both moves the visualizer and saves the
                         // config, so gestures use the new width during the drag.
                         mw.UpdateSwipeVisualizer(val, true);
                     }
                     UpdateSwipeSettings(SwipeToggle.IsChecked == true, val);
                }
            }
        }

        private void UpdateSwipeSettings(bool enabled, double edgeWidth)
        {
            var config = ConfigService.Instance.Config;
            config.SwipeGestures.Enabled = enabled;
            // TriggerDistance is reset to 150 on every save; this page only controls the enabled
            // flag and the edge thickness.
            config.SwipeGestures.TriggerDistance = 150;
            config.SwipeGestures.EdgeThickness = edgeWidth;
            ConfigService.Instance.SaveConfig();
            // The service is told to reload after the save so it picks up the stored values.
            EdgeGestureService.Instance.UpdateSettings();
        }

        private void OnSwipeStateChanged(bool isEnabled)
        {
             // Mirrors enable changes reported by EdgeGestureService onto the toggle. _isUpdating
             // keeps the Checked and Unchecked handlers from saving the same state again.
             Dispatcher.Invoke(() => 
             {
                 _isUpdating = true;
                 if (SwipeToggle != null) SwipeToggle.IsChecked = isEnabled;
                 _isUpdating = false;
             });
        }

        private void AutoUpdateToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            ConfigService.Instance.Config.AutomaticUpdates = true;
            ConfigService.Instance.SaveConfig();
            // The same 30-minute interval is used when LoadSettings starts the check for a saved
            // AutomaticUpdates setting.
            _updateService.StartBackgroundCheck(TimeSpan.FromMinutes(30));
        }

        private void AutoUpdateToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isUpdating) return;
            ConfigService.Instance.Config.AutomaticUpdates = false;
            ConfigService.Instance.SaveConfig();
            _updateService.StopBackgroundCheck();
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check, so a second click cannot start an
            // overlapping check.
            BtnCheckUpdate.IsEnabled = false;
            bool found = await _updateService.CheckForUpdatesAsync(false);
            BtnCheckUpdate.IsEnabled = true;
            
            // When nothing is found the buttons stay as they are; any message reaches the user
            // only through StatusChanged.
            if (found)
            {
                ShowUpdateAvailableUI();
            }
        }

        private void ShowUpdateAvailableUI()
        {
            // Replaces the check button with download and release-notes buttons; nothing here
            // switches them back.
            BtnDownloadUpdate.Visibility = Visibility.Visible;
            BtnCheckUpdate.Visibility = Visibility.Collapsed;
            BtnUpdateNotes.Visibility = Visibility.Visible;
        }

        private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            BtnDownloadUpdate.IsEnabled = false;
            UpdateProgressBar.Visibility = Visibility.Visible;
            
            await _updateService.DownloadUpdateAsync();

            // Success is detected from the status text, so this depends on UpdateService raising
            // StatusChanged with text equal to this translated string before the await completes.
            if (UpdateStatusText.Text == TranslationManager.Instance.T("Download complete."))
            {
                BtnDownloadUpdate.Visibility = Visibility.Collapsed;
                UpdateProgressBar.Visibility = Visibility.Collapsed;
                // The update is applied only after a download that matched the completion text.
                _updateService.ApplyUpdate();
            }
            else
            {
                // On any other final status the button is re-enabled for a retry, and the progress
                // bar stays visible with its last value.
                BtnDownloadUpdate.IsEnabled = true;
            }
        }

        private void OnUpdateStatusChanged(string status)
        {
             // Both update handlers use Invoke because the service's events may be raised off the
             // UI thread.
             Dispatcher.Invoke(() => UpdateStatusText.Text = status);
        }

        private void OnUpdateProgressChanged(double progress)
        {
             Dispatcher.Invoke(() => UpdateProgressBar.Value = progress);
        }

        private void BtnUpdateNotes_Click(object sender, RoutedEventArgs e)
        {
            string notes = _updateService.LatestUpdateNotes;
            double scale = ConfigService.Instance.Config.UiScale;
            // The notes window is modal and receives the current UI scale, so it matches the
            // overlay's size.
            var win = new OverlayApp.Views.UpdateNotesWindow(notes, scale);
            win.ShowDialog();
        }

        private void LoadSettings()
        {
            // Every control below is set with _isUpdating raised, so none of the Checked or
            // ValueChanged handlers write the loaded values back or call services.
            _isUpdating = true;
            try
            {
                var config = ConfigService.Instance.Config;

                // Mirrors the mapping in SideCombo_SelectionChanged: "Left" is index 1, and any
                // other value selects index 0.
                SideCombo.SelectedIndex = config.OverlaySide == "Left" ? 1 : 0;
                
                // When the saved MonitorIndex matches no screen, the primary screen chosen in
                // LoadMonitors stays selected.
                foreach (ComboBoxItem item in MonitorCombo.Items)
                {
                    if (item.Tag is int idx && idx == config.MonitorIndex)
                    {
                        MonitorCombo.SelectedItem = item;
                        break;
                    }
                }
                
                SoundToggle.IsChecked = config.EnableUiSound;
                VolumeSlider.Value = config.UiVolume;
                // Labels are set explicitly because assigning a slider its current value raises no
                // ValueChanged event.
                VolumeText.Text = $"{config.UiVolume}%";
                 
                if (App.SoundManager != null)
                {
                    App.SoundManager.GlobalEnabled = config.EnableUiSound;
                    App.SoundManager.Volume = config.UiVolume / 100.0;
                }

                // Swipe Gestures
                SwipeToggle.IsChecked = EdgeGestureService.Instance.IsEnabled;
                SwipeDistanceSlider.Value = config.SwipeGestures.EdgeThickness;
                SwipeDistanceText.Text = $"{config.SwipeGestures.EdgeThickness:F0}px"; // Show as number + px
                
                // Subscribe to service changes safely
                EdgeGestureService.Instance.OnEnabledChanged -= OnSwipeStateChanged;
                EdgeGestureService.Instance.OnEnabledChanged += OnSwipeStateChanged;

                ScaleSlider.Value = config.UiScale;
                ScaleText.Text = $"{config.UiScale:F1}x";
                SendKeysDelayBox.Text = config.SendKeysDelayMs.ToString();

                // View Selection (safely inside updating flag)
                string targetViewId = config.CurrentViewId ?? "Advanced";
                foreach (ComboBoxItem item in ViewCombo.Items)
                {
                    if (item.Tag is string tag && tag == targetViewId)
                    {
                        ViewCombo.SelectedItem = item;
                        break;
                    }
                }
                // Accent Color
                string targetColor = config.AccentColor ?? "#5B4FE9"; // Default Purple
                foreach (ComboBoxItem item in AccentCombo.Items)
                {
                    if (item.Tag is string colorTag && colorTag == targetColor)
                    {
                        AccentCombo.SelectedItem = item;
                        break;
                    }
                }

                // Transparency
                TransparentToggle.IsChecked = config.IsTransparent;
                TransparencySlider.Value = config.TransparencyLevel;
                // The level is shown as a truncated percent: 0.75 shows "75%", and 0.999 shows
                // "99%".
                TransparencyText.Text = $"{(int)(config.TransparencyLevel * 100)}%";

                // Automatic Updates
                AutoUpdateToggle.IsChecked = config.AutomaticUpdates;
                if (config.AutomaticUpdates)
                {
                    _updateService.StartBackgroundCheck(TimeSpan.FromMinutes(30));
                }

                // Subscribed once, because LoadSettings only runs from the constructor. An
                // available update swaps the buttons here and shows the main window's indicator.
                _updateService.UpdateAvailable += (isAvailable) => 
                {
                     if (isAvailable) 
                     {
                         ShowUpdateAvailableUI();
                         if (Application.Current.MainWindow is MainWindow mw)
                         {
                             mw.SetUpdateIndicatorVisible(true);
                         }
                     }
                };

                // Version Info
                var (ver, date) = _updateService.GetLocalVersionInfo();
                // An empty date leaves only the version, for example "Version 1.2".
                if (!string.IsNullOrEmpty(date))
                {
                    VersionText.Text = $"Version {ver} ({date})";
                }
                else
                {
                    VersionText.Text = "Version " + ver;
                }
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void SendKeysDelayBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Empty text and numbers that overflow int fail to parse and are not saved.
            if (int.TryParse(SendKeysDelayBox.Text, out int val))
            {
                // Values are clamped to 0 through 60000 ms before saving: typing 70000 saves 60000
                // while the box still shows 70000.
                val = Math.Clamp(val, 0, 60000);
                ConfigService.Instance.Config.SendKeysDelayMs = val;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Typed input is rejected when it contains any non-digit character, so a minus sign or
            // decimal point cannot be entered by typing.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TransparentToggle_Checked(object sender, RoutedEventArgs e)
        {
             if (_isUpdating) return;
             UpdateTransparencySettings(true);
        }

        private void TransparentToggle_Unchecked(object sender, RoutedEventArgs e)
        {
             if (_isUpdating) return;
             UpdateTransparencySettings(false);
        }

        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
             // This return also skips the label, which is why LoadSettings sets TransparencyText
             // itself.
             if (_isUpdating) return;
             if (TransparencyText != null)
             {
                 TransparencyText.Text = $"{(int)(e.NewValue * 100)}%";
                 // The new level goes into the config before UpdateTransparency runs, and the
                 // config is saved afterwards.
                 ConfigService.Instance.Config.TransparencyLevel = e.NewValue;
                 if (Application.Current.MainWindow is MainWindow mw)
                 {
                     mw.UpdateTransparency();
                 }
                 ConfigService.Instance.SaveConfig();
             }
        }

        private void UpdateTransparencySettings(bool isTransparent)
        {
            // Saved before the main window is refreshed, so UpdateTransparency runs against the
            // stored flag.
            ConfigService.Instance.Config.IsTransparent = isTransparent;
            ConfigService.Instance.SaveConfig();
            
            if (Application.Current.MainWindow is MainWindow mw)
            {
                mw.UpdateTransparency();
            }
        }

        private void OnOpenQamConfigClick(object sender, RoutedEventArgs e)
        {
            // The page tag is passed through to the launched program as its --page argument.
            LaunchMainApp("M2Config");
        }



        private void LaunchMainApp(string pageTag)
        {
             try 
             {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                // The executable is looked up first next to this application's base directory.
                string exePath = System.IO.Path.Combine(currentDir, "MainApp.exe");
                
                if (!System.IO.File.Exists(exePath))
                {
                    // The fallback is a debug build path four directories up, used only if that
                    // file exists.
                    string devPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(currentDir, @"..\..\..\..\MainApp\bin\Debug\net9.0-windows\MainApp.exe"));
                    if (System.IO.File.Exists(devPath)) exePath = devPath;
                }

                // If neither path exists, nothing happens and no message is shown.
                if (System.IO.File.Exists(exePath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = $"--page {pageTag}",
                        UseShellExecute = true
                    });
                    // The panel is hidden only after the process starts. If Process.Start throws,
                    // the empty catch leaves the panel open.
                    OverlayApp.Services.ActionDispatcher.Instance.Execute("HidePanel");
                }
             }
             catch (Exception)
             {
             }
        }

    }
}
