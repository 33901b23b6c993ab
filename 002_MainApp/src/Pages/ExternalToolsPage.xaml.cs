/*
 * Settings page that finds, shows and stores the locations of three external executables: RTSS,
 * rtss-cli and Magpie. When the page loads it rereads the config and fills any blank path by
 * detection: RTSS from the registry or its default install folder, and the other two from the
 * bundled tools folder. It saves the config only if detection changed something. Each path is
 * shown with a found or missing indicator and a tooltip. The browse handlers store a path the user
 * picks, made relative to the application folder when it lies inside it, and save at once.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class ExternalToolsPage : Page
    {
        public ExternalToolsPage()
        {
            InitializeComponent();
            // Work waits for Loaded rather than the constructor, so the named controls are set up
            // and the config is reread each time the event fires.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // LoadConfig must run first, or LoadSettings would read whatever Config held before.
            ConfigService.Instance.LoadConfig();
            LoadSettings();
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, so callers leave config and UI untouched.
        /// </summary>
        private string? BrowseFile(string fileName, string filter)
        {
            var dialog = new OpenFileDialog { FileName = fileName, Filter = filter, CheckFileExists = true };
            if (dialog.ShowDialog() == true)
            {
                return GetRelativePath(dialog.FileName);
            }
            return null;
        }

        /// <summary>
        /// Example: base C:\App\ and C:\App\tools\Magpie\Magpie.exe give .\tools\Magpie\Magpie.exe.
        /// That .\ prefix is what the development fallback in UpdatePathUI looks for.
        /// </summary>
        private string GetRelativePath(string fullPath)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                var relative = Path.GetRelativePath(baseDir, fullPath);
                // A result that already starts with a dot is returned unchanged, so no second
                // prefix is added.
                if (!Path.IsPathRooted(relative) && !relative.StartsWith("."))
                {
                    return ".\\" + relative;
                }
                return relative;
            }
            // Paths outside the application folder stay absolute.
            return fullPath;
        }

        private void LoadSettings()
        {
            var config = ConfigService.Instance.Config;
            // Tracks whether any blank path was filled by detection, so the config is written at
            // most once per load.
            bool changed = false;

            // RTSS
            var rtssPath = config.ExternalTools.RtssPath;
            if (string.IsNullOrEmpty(rtssPath))
            {
                // DetectRtss returns an empty string when nothing is found, which leaves the
                // config blank and shows the missing indicator.
                rtssPath = DetectRtss();
                if (!string.IsNullOrEmpty(rtssPath))
                {
                    config.ExternalTools.RtssPath = rtssPath;
                    changed = true;
                }
            }
            UpdatePathUI(RtssPathBox, RtssStatus, RtssMissing, rtssPath);

            // RTSS CLI
            var rtssCliPath = config.ExternalTools.RtssCliPath;
            if (string.IsNullOrEmpty(rtssCliPath))
            {
                // Bundled copies are stored as relative paths, so the entry still resolves if the
                // application folder moves.
                var cliDefaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "rtss-cli", "rtss-cli.exe");
                if (File.Exists(cliDefaultPath))
                {
                    rtssCliPath = GetRelativePath(cliDefaultPath);
                    config.ExternalTools.RtssCliPath = rtssCliPath;
                    changed = true;
                }
            }
            UpdatePathUI(RtssCliPathBox, RtssCliStatus, RtssCliMissing, rtssCliPath);

            // Magpie
            var magpiePath = config.ExternalTools.MagpiePath;
            if (string.IsNullOrEmpty(magpiePath))
            {
                var magpieDefaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "Magpie", "Magpie.exe");
                if (File.Exists(magpieDefaultPath))
                {
                    magpiePath = GetRelativePath(magpieDefaultPath);
                    config.ExternalTools.MagpiePath = magpiePath;
                    changed = true;
                }
            }
            UpdatePathUI(MagpiePathBox, MagpieStatus, MagpieMissing, magpiePath);

            // Nothing is written when every path was already set or nothing was detected.
            if (changed) ConfigService.Instance.SaveConfig();
        }

        /// <summary>
        /// Tries the InstallPath value under the 32-bit registry view, then the fixed Program Files
        /// (x86) location. Any exception, or no file at either place, yields an empty string. The
        /// result is absolute, not made relative.
        /// </summary>
        private string DetectRtss()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Unwinder\RTSS");
                if (key != null)
                {
                    var installPath = key.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(installPath))
                    {
                        var rtssPath = Path.Combine(installPath, "RTSS.exe");
                        if (File.Exists(rtssPath)) return rtssPath;
                    }
                }

                string defaultPath = @"C:\Program Files (x86)\RivaTuner Statistics Server\RTSS.exe";
                if (File.Exists(defaultPath)) return defaultPath;
            }
            catch { }
            return "";
        }

        /// <summary>
        /// An empty path leaves exists false, so only the missing indicator shows and the tooltip
        /// reports an empty config path.
        /// </summary>
        private void UpdatePathUI(TextBox box, TextBlock statusFound, TextBlock statusMissing, string path)
        {
            box.Text = path;
            bool exists = false;
            string resolved = path;
            string debugInfo = "";
            if (!string.IsNullOrEmpty(path))
            {
                if (!Path.IsPathRooted(path))
                {
                    // Resolve relative path based on App Base Directory
                    resolved = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                }
                
                // Relative paths are resolved against the application folder, not the process
                // working directory.
                exists = File.Exists(resolved);

                // FALLBACK: Development Environment Check
                // If not found in output dir (e.g., bin/Debug), check if it's a CoreService tool in the source tree
                if (!exists && path.StartsWith(".\\tools", StringComparison.OrdinalIgnoreCase))
                {
                    try 
                    {
                        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                        // Each ".." removes one folder from the base directory, so devRoot lies
                        // five folders above it.
                        string devRoot = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", ".."));
                        
                        // Map .\tools\... to CoreService\bin\Debug\net9.0-windows10.0.19041.0\tools\...
                        string coreServiceBin = Path.Combine(devRoot, "CoreService", "bin", "Debug", "net9.0-windows10.0.19041.0", "tools");
                        
                        if (Directory.Exists(coreServiceBin))
                        {
                            // Relative part after .\tools\
                            string relativePart = path.Substring(7); // Remove .\tools
                            // Example: .\tools\Magpie\Magpie.exe minus its first seven characters
                            // is \Magpie\Magpie.exe. The leading backslash is trimmed because
                            // Path.Combine would otherwise treat that part as rooted and drop
                            // coreServiceBin.
                            string devPath = Path.Combine(coreServiceBin, relativePart.TrimStart('\\'));
                            
                            if (File.Exists(devPath))
                            {
                                exists = true;
                                // Appended to the resolved path in the tooltip to show where the
                                // file was actually found.
                                debugInfo = " (" + TranslationManager.Instance.T("Found in CoreService Dev Folder") + ")";
                                resolved = devPath; // Update resolved path for display/tooltip
                            }
                        }
                    }
                    catch { }
                }
            }

            // Update UI
            statusFound.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
            // Exactly one of the two indicators is visible at any time.
            statusMissing.Visibility = exists ? Visibility.Collapsed : Visibility.Visible;

            // Tooltip Info
            var tooltip = $"{TranslationManager.Instance.T("Config Path")}: {path}\n" +
                          $"{TranslationManager.Instance.T("Resolved Path")}: {resolved}{debugInfo}\n" +
                          $"{TranslationManager.Instance.T("Exists")}: {exists}";

            // The same text goes on both indicators, so it is available whichever one is shown.
            statusFound.ToolTip = tooltip;
            statusMissing.ToolTip = tooltip;
            box.ToolTip = tooltip; // Also set on textbox just in case
        }

        /// <summary>
        /// The UI is refreshed from the chosen path first, then the path is stored and saved
        /// immediately.
        /// </summary>
        private void OnBrowseRtss(object sender, RoutedEventArgs e)
        {
            var path = BrowseFile("RTSS.exe", "RivaTuner Statistics Server|RTSS.exe|Executables|*.exe");
            if (path != null)
            {
                UpdatePathUI(RtssPathBox, RtssStatus, RtssMissing, path);
                // The stored value is the possibly relative form returned by BrowseFile.
                ConfigService.Instance.Config.ExternalTools.RtssPath = path;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void OnBrowseRtssCli(object sender, RoutedEventArgs e)
        {
            var path = BrowseFile("rtss-cli.exe", "rtss-cli|rtss-cli.exe|Executables|*.exe");
            if (path != null)
            {
                UpdatePathUI(RtssCliPathBox, RtssCliStatus, RtssCliMissing, path);
                ConfigService.Instance.Config.ExternalTools.RtssCliPath = path;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void OnBrowseMagpie(object sender, RoutedEventArgs e)
        {
            var path = BrowseFile("Magpie.exe", "Magpie|Magpie.exe|Executables|*.exe");
            if (path != null)
            {
                UpdatePathUI(MagpiePathBox, MagpieStatus, MagpieMissing, path);
                ConfigService.Instance.Config.ExternalTools.MagpiePath = path;
                ConfigService.Instance.SaveConfig();
            }
        }

        /// <summary>
        /// Opens the link with the shell's default handler. UseShellExecute is required for a URL
        /// to open this way in .NET Core. Setting Handled stops the hosting frame from also
        /// navigating. If starting the process throws, the error is ignored and Handled stays
        /// false.
        /// </summary>
        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            }
            catch { }
        }
    }
}
