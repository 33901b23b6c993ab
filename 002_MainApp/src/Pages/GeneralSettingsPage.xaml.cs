/*
 * A settings page that copies values from the shared ConfigService configuration into its controls
 * when constructed, then writes each later edit straight back and saves the whole configuration on
 * every change. It also manages other state: a safe-mode lock file under the roaming AppData
 * folder, a per-user Windows Run registry entry that starts CoreService.exe at login, and the UI
 * language, where a change rebuilds the page. A hidden debug log panel appears when
 * App.IsDebugMode is set; five quick clicks on the title toggle that flag. The constructor builds
 * controls, then logs, settings, languages and safe-mode visibility, in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class GeneralSettingsPage : Page
    {
        /// <summary>
        /// Title click streak used by Title_MouseLeftButtonDown; the streak is kept only while each
        /// click follows the previous one within one second.
        /// </summary>
        private int _debugClickCount = 0;
        private DateTime _lastDebugClick = DateTime.MinValue;

        public GeneralSettingsPage()
        {
            InitializeComponent();
            InitializeLogs();
            LoadSettings();
            PopulateLanguages();
            // Handlers that fire while LoadSettings fills the combo boxes find the config already
            // equal to the text and so skip saving.
            CheckSafeMode();
        }

        /// <summary>
        /// Shows the safe-mode section only while the lock file exists; any error reading the path
        /// leaves the visibility as it was.
        /// </summary>
        private void CheckSafeMode()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string lockFile = Path.Combine(appData, "AmdHandheldControl", "safemode.lock");
                if (File.Exists(lockFile))
                {
                    SafeModeSection.Visibility = Visibility.Visible;
                }
                else
                {
                    SafeModeSection.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void OnUnlockSafeModeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string lockFile = Path.Combine(appData, "AmdHandheldControl", "safemode.lock");
                if (File.Exists(lockFile))
                {
                    // Deleting the file and then calling CheckSafeMode again hides the section; if
                    // the file is already gone, nothing happens and no message appears.
                    File.Delete(lockFile);
                    
                    MessageBox.Show(TranslationManager.Instance.T("Safe Mode Unlocked. Configuration reloaded."), 
                                    TranslationManager.Instance.T("Success"), 
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Refresh UI visibility
                    CheckSafeMode();
                }
            }
            catch (Exception ex)
            {
                // The fixed text is translated, but the exception message is appended as is.
                MessageBox.Show(TranslationManager.Instance.T($"Failed to unlock") + ": " + ex.Message,
                    TranslationManager.Instance.T("Error"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadSettings()
        {
            // Fills each control from the current config object; the change handlers below write
            // the values back.
            var config = ConfigService.Instance.Config;
            SendKeysDelayBox.Text = config.SendKeysDelayMs.ToString();
            StartWithWindowsToggle.IsChecked = config.StartWithWindows;
            Combo1Box.Text = config.ShowPanelCombo1;
            Combo2Box.Text = config.ShowPanelCombo2;
            CoreUpdateRateCard.Value = config.CoreUpdateIntervalMs;
        }

        private void PopulateLanguages()
        {
            var langs = TranslationManager.Instance.AvailableLanguages;
            LanguageCombo.ItemsSource = langs;

            string current = TranslationManager.Instance.CurrentLanguage;
            // Selection falls back in order: the current language, then "Default", then the first
            // entry; with an empty list nothing is selected.
            if (langs.Contains(current))
            {
                LanguageCombo.SelectedItem = current;
            }
            else if (langs.Contains("Default"))
            {
                 LanguageCombo.SelectedItem = "Default";
            }
            else if (langs.Count > 0)
            {
                LanguageCombo.SelectedIndex = 0;
            }
        }

        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LanguageCombo.SelectedItem is string lang)
            {
                // Setting SelectedItem in PopulateLanguages during construction raises this event
                // before the page is hosted, when NavigationService is null. Returning here keeps
                // that initial selection from saving or navigating, including on the fresh page
                // created below.
                if (NavigationService == null) return;

                var config = ConfigService.Instance.Config;
                if (config.Language != lang)
                {
                    config.Language = lang;
                    ConfigService.Instance.SaveConfig();
                    TranslationManager.Instance.CurrentLanguage = lang;
                    // Navigating to a new instance rebuilds every control and string in the newly
                    // selected language.
                    NavigationService.Navigate(new GeneralSettingsPage());
                }
            }
        }

        private void StartWithWindowsToggle_Click(object sender, RoutedEventArgs e)
        {
            bool? isChecked = StartWithWindowsToggle.IsChecked;
            // An indeterminate (null) toggle state counts as off.
            bool enable = isChecked.HasValue && isChecked.Value;

            var config = ConfigService.Instance.Config;
            // The registry is touched only when the value differs from config; config is saved
            // first, so if the registry write fails the config still holds the new value.
            if (config.StartWithWindows != enable)
            {
                config.StartWithWindows = enable;
                ConfigService.Instance.SaveConfig();
                SetStartWithWindows(enable);
            }
        }

        private void SetStartWithWindows(bool enable)
        {
            try
            {
                string runKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                // The Run value name below is the one this method writes and deletes.
                string appName = "AmdHandheldControl";

                // Use the current executable directory
                string? currentExe = Process.GetCurrentProcess().MainModule?.FileName;
                // The suite starts from CoreService (which opens the overlay), built into the same
                // folder as the running executable.
                string exePath = Path.Combine(Path.GetDirectoryName(currentExe) ?? "", "CoreService.exe");

                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(runKeyPath, true))
                {
                    // If the Run key cannot be opened, the method returns without changing
                    // anything or showing a message.
                    if (key == null) return;

                    if (enable)
                    {
                        // Enclose path in quotes
                        string safePath = "\"" + exePath + "\"";
                        // The quoted path keeps a folder name with spaces intact when Windows
                        // reads the Run entry at login.
                        key.SetValue(appName, safePath);
                    }
                    else
                    {
                        // Passing false means no exception is thrown when the value does not
                        // exist.
                        key.DeleteValue(appName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(TranslationManager.Instance.T($"Failed to update startup settings") + ": " + ex.Message,
                                TranslationManager.Instance.T("Error"),
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RecCombo1_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the current combo; on cancel the text stays, on success the
            // new text raises Combo1Box_TextChanged, which saves it.
            var dialog = new Dialogs.InputRecorderDialog(Combo1Box.Text);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                Combo1Box.Text = dialog.ResultCombo;
            }
        }

        private void RecCombo2_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Dialogs.InputRecorderDialog(Combo2Box.Text);
            dialog.Owner = Window.GetWindow(this);
            if (dialog.ShowDialog() == true)
            {
                Combo2Box.Text = dialog.ResultCombo;
            }
        }

        private void Combo1Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            var config = ConfigService.Instance.Config;
            if (config.ShowPanelCombo1 != Combo1Box.Text)
            {
                // Saves on every text change, so each keystroke that alters the text writes the
                // config.
                config.ShowPanelCombo1 = Combo1Box.Text;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void Combo2Box_TextChanged(object sender, TextChangedEventArgs e)
        {
            var config = ConfigService.Instance.Config;
            if (config.ShowPanelCombo2 != Combo2Box.Text)
            {
                config.ShowPanelCombo2 = Combo2Box.Text;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void CoreUpdateRateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so 250.7 is stored as 250.
            int val = (int)e.NewValue;
            var config = ConfigService.Instance.Config;
            if (config.CoreUpdateIntervalMs != val)
            {
                config.CoreUpdateIntervalMs = val;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void SendKeysDelayBox_TextChanged(object sender, TextChangedEventArgs e)
        {
             // Empty, non-numeric or out-of-int-range text is ignored and config keeps its last
             // value. Parsed values are clamped to 0–60000, so typing 75000 saves 60000 while the
             // box still shows 75000.
             if (int.TryParse(SendKeysDelayBox.Text, out int val))
             {
                 if (val < 0) val = 0;
                 if (val > 60000) val = 60000; 
                 var config = ConfigService.Instance.Config;
                 if (config.SendKeysDelayMs != val)
                 {
                     config.SendKeysDelayMs = val;
                     ConfigService.Instance.SaveConfig();
                 }
             }
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            // Any typed text containing a non-digit is rejected, so a minus sign cannot be typed.
            e.Handled = regex.IsMatch(e.Text);
        }

        // --- Debug Logs Methods ---
        private void InitializeLogs() 
        {
            if (App.IsDebugMode) 
            {
                LogsSection.Visibility = Visibility.Visible;
                // Removing before adding keeps a single subscription when this runs again from the
                // debug toggle.
                AppLogger.OnLog -= OnAppLog;
                AppLogger.OnLog += OnAppLog;
                LogsTextBox.Text = AppLogger.GetLogs();
                LogsTextBox.ScrollToEnd();
            }
        }

        private void OnAppLog(string message)
        {
            // Invoke runs the update on the page's dispatcher thread whatever thread raised the
            // log. The visibility check stops appends after debug mode is turned off, because the
            // subscription is left in place.
            Dispatcher.Invoke(() => {
                if (LogsSection.Visibility == Visibility.Visible)
                {
                    LogsTextBox.AppendText(message + Environment.NewLine);
                    LogsTextBox.ScrollToEnd();
                }
            });
        }

        private void OnRefreshLogsClick(object sender, RoutedEventArgs e)
        {
            // Replaces the box contents with the full log text rather than appending.
            LogsTextBox.Text = AppLogger.GetLogs();
            LogsTextBox.ScrollToEnd();
        }

        private void Title_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // For example, clicks 0.5 s apart toggle debug mode on the fifth; a gap over 1 s
            // restarts the streak at 1.
            if ((DateTime.Now - _lastDebugClick).TotalSeconds > 1) _debugClickCount = 0;
            _debugClickCount++;
            _lastDebugClick = DateTime.Now;

            if (_debugClickCount >= 5)
            {
                _debugClickCount = 0;
                // Enabling re-runs InitializeLogs to show the panel and load the logs; disabling
                // only hides the panel.
                App.IsDebugMode = !App.IsDebugMode;
                if (App.IsDebugMode)
                {
                    InitializeLogs();
                    MessageBox.Show("Debug Logs Enabled", "Debug Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    LogsSection.Visibility = Visibility.Collapsed;
                    MessageBox.Show("Debug Logs Disabled", "Debug Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
    }
}
