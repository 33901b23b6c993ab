/*
 * Hidden form that owns the notification-area icon and its context menu on the tray service's UI
 * thread. The icon is shown only while no OverlayApp process exists, which a two-second
 * thread-pool timer re-checks and applies through Invoke. Menu items start the overlay, broadcast
 * VoiceStatus commands to all TelemetryHub clients, or stop the host. Menu texts pass through T,
 * which maps English keys to the configured language. They are refreshed on each config update and
 * before each right-click menu.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using CoreService.Hubs;
using CoreService.Services.Translation;
using CoreService.Services;
using CoreService.Models;
using System.Threading.Tasks;

namespace CoreService.Services
{
    public class TrayWindow : Form
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Its callback runs on a thread-pool thread, which is why CheckOverlayStatus marshals UI
        /// changes through Invoke.
        /// </summary>
        private System.Threading.Timer _checkTimer;
        private bool _isOverlayRunning = false;
        /// <summary>
        /// The action the tray service passes in, which stops the host application.
        /// </summary>
        private readonly Action _onExit;

        // Services for Translation
        private readonly IHubContext<TelemetryHub> _hubContext;
        private readonly TranslationRepository _translationRepo;
        private readonly ConfigService _configService;
        
        // Menu Items for Updates
        private ToolStripMenuItem _toggleItem;
        private ToolStripMenuItem _hideItem;
        private ToolStripMenuItem _exitItem;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// GetProcessesByName takes the name without an extension, while the launch path needs the
        /// file name with .exe.
        /// </summary>
        private readonly string _overlayProcessName = "OverlayApp";
        private readonly string _overlayExecutable = "OverlayApp.exe";

        public TrayWindow(Microsoft.Extensions.Logging.ILogger logger, Action onExit, IHubContext<TelemetryHub> hubContext, TranslationRepository translationRepo, Services.ConfigService configService)
        {
            _logger = logger;
            _onExit = onExit;
            _hubContext = hubContext;
            _translationRepo = translationRepo;
            _configService = configService;
            
            _logger.LogInformation("[DEBUG] TrayWindow initializing...");

            // Hide the main window immediately
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Opacity = 0;
            this.Size = new Size(0, 0);

            // Forces the window handle to exist without showing the form. Invoke, InvokeRequired
            // and SetForegroundWindow all need a handle, and the form is never shown.
            this.CreateHandle();

            InitializeTrayIcon();
            
            // Subscribe to Config Updates here (live updates)
            if (_configService != null)
            {
                // The event can be raised off the UI thread, so the handler goes through
                // OnConfigUpdated, which marshals the update.
                _configService.ConfigUpdated += OnConfigUpdated;
            }
        }

        private void OnConfigUpdated()
        {
             // Must invoke on UI Thread
             if (this.InvokeRequired)
             {
                 // Invoke blocks the thread that raised the event until the menu texts are
                 // updated.
                 this.Invoke(new Action(UpdateTranslations));
             }
             else
             {
                 UpdateTranslations();
             }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Passing false whatever the requested value keeps the form invisible even if Show is
            // called on it.
            base.SetVisibleCore(false);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a Windows shutdown stops the host from here. Any other close reason just closes
            // the form.
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                _logger.LogInformation("[DEBUG] Windows Shutdown detected in TrayWindow. Triggering graceful exit...");
                _onExit?.Invoke();
            }
            base.OnFormClosing(e);
        }

        private void InitializeTrayIcon()
        {
            try
            {
                _notifyIcon = new NotifyIcon();
                
                // MainModule can be null or the path empty, in which case the generic application
                // icon is used.
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                _logger.LogInformation("[DEBUG] ExePath for icon: " + exePath);

                if (!string.IsNullOrEmpty(exePath))
                {
                    try
                    {
                        _notifyIcon.Icon = Icon.ExtractAssociatedIcon(exePath);
                        _logger.LogInformation("[DEBUG] Icon extracted successfully");
                    }
                    catch (Exception iconEx)
                    {
                        _logger.LogError("[DEBUG] Failed to extract icon: " + iconEx.Message);
                        // Fallback to a default Application icon
                        _notifyIcon.Icon = SystemIcons.Application; 
                    }
                }
                else
                {
                     _notifyIcon.Icon = SystemIcons.Application;
                }

                _notifyIcon.Text = "AmdHandheldControl CoreService";
                _notifyIcon.Visible = false; // Always start hidden. CheckOverlayStatus will show it if needed.

                var contextMenu = new ContextMenuStrip();
                
                // Initialize Menu Items
                _toggleItem = new ToolStripMenuItem(T("Toggle Panel"));
                // The TogglePanel broadcast goes out even when LaunchOverlay skips the launch
                // because the overlay is already running, so a running overlay still gets the
                // command.
                _toggleItem.Click += async (s, e) => { 
                     LaunchOverlay();
                     
                     // Send Notification via SignalR
                     await _hubContext.Clients.All.SendAsync("ReceiveVoiceStatus", new Models.VoiceStatus 
                     { 
                         LastAppCommand = "TogglePanel" 
                     });
                };
                
                // This item starts nothing and only broadcasts HidePanel.
                _hideItem = new ToolStripMenuItem(T("Exit QAM"));
                _hideItem.Click += async (s, e) => { 
                     // Send Notification via SignalR
                     await _hubContext.Clients.All.SendAsync("ReceiveVoiceStatus", new Models.VoiceStatus 
                     { 
                         LastAppCommand = "HidePanel" 
                     });
                };

                _exitItem = new ToolStripMenuItem(T("Exit"));
                _exitItem.Click += async (s, e) => { 
                    // The icon is hidden first so it disappears at once, before the awaited
                    // broadcast and delay.
                    _notifyIcon.Visible = false;
                    
                    // Send Notification via SignalR
                    await _hubContext.Clients.All.SendAsync("ReceiveVoiceStatus", new Models.VoiceStatus 
                    { 
                        LastAppCommand = "ExitApp" 
                    });
                    
                    // Give a small delay for the message to potentially route
                    await Task.Delay(500);

                    // Call the graceful exit to stop the web host and hardware polling
                    _onExit?.Invoke();
                    
                    // Shutdown UI thread if possible
                    Application.Exit();
                };
                // Populate Menu
                contextMenu.Items.Add(_toggleItem);
                contextMenu.Items.Add(_hideItem);
                contextMenu.Items.Add(new ToolStripSeparator());
                contextMenu.Items.Add(_exitItem);
                
                // Left button launches the overlay, right button opens the menu, and any other
                // button is only logged.
                _notifyIcon.MouseUp += (s, e) => 
                {
                    _logger.LogInformation($"[DEBUG] MouseUp Event: {e.Button}");

                    if (e.Button == MouseButtons.Left)
                    {
                        // Left Click: Toggle Overlay
                        LaunchOverlay();
                    }
                    else if (e.Button == MouseButtons.Right)
                    {
                        // Bring to Foreground (Critical for correct Focus/Click handling)
                        SetForegroundWindow(this.Handle);
                        
                        // The texts are refreshed right before showing the menu, so a language
                        // change takes effect even without a config event.
                        UpdateTranslations();
                        contextMenu.Show(Cursor.Position);
                    }
                };

                // The timer repeats every 2000 ms starting at once on a pool thread. The direct
                // call also sets visibility before the constructor returns.
                _checkTimer = new System.Threading.Timer(CheckOverlayStatus, null, 0, 2000);
                CheckOverlayStatus(null);
                _logger.LogInformation("[DEBUG] TrayWindow initialized.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize TrayWindow");
            }
        }

        private void CheckOverlayStatus(object? state)
        {
            try
            {
                // Check for external OverlayApp process
                var procs = Process.GetProcessesByName(_overlayProcessName);
                // Any process with that name counts, whoever started it.
                bool isRunning = procs.Any();
                
                // If the overlay is NOT running, we MUST show the tray icon so the user can find the app
                bool shouldBeVisible = !isRunning;

                // Visibility is only changed, and logged, on a transition. For example, when the
                // overlay starts, isRunning becomes true and shouldBeVisible false, so the icon is
                // hidden once and stays hidden on later ticks.
                if (_notifyIcon.Visible != shouldBeVisible)
                {
                    if (this.InvokeRequired)
                    {
                        this.Invoke(new Action(() => {
                            _notifyIcon.Visible = shouldBeVisible;
                        }));
                    }
                    else
                    {
                        _notifyIcon.Visible = shouldBeVisible;
                    }
                    _logger.LogInformation($"[DEBUG] Tray Visibility Updated: {shouldBeVisible}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking overlay status");
            }
        }

        private void LaunchOverlay()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string localPath = Path.Combine(basePath, _overlayExecutable);
                
                // When the executable is missing next to the service, nothing is launched and
                // nothing is logged.
                if (File.Exists(localPath))
                {
                     // SINGLE INSTANCE CHECK
                     var procs = Process.GetProcessesByName(_overlayProcessName);
                     // Launch is skipped when any OverlayApp process exists, so a click never
                     // starts a second instance.
                     if (procs.Any())
                     {
                         _logger.LogInformation("[DEBUG] OverlayApp is already running. Skipping launch.");
                         return;
                     }

                     // Pass "--show-panel" so OverlayApp knows to show its panel
                     ProcessStartInfo startInfo = new ProcessStartInfo();
                     startInfo.FileName = localPath;
                     startInfo.Arguments = "--show-panel";
                     startInfo.UseShellExecute = true;
                     Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch OverlayApp");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is disposed before the icon it updates.
                _checkTimer?.Dispose();
                _notifyIcon?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void UpdateTranslations()
        {
            // The items are null if InitializeTrayIcon threw before creating them, and a config
            // update can still call this method.
            if (_toggleItem != null) _toggleItem.Text = T("Toggle Panel");
            if (_hideItem != null) _hideItem.Text = T("Exit QAM");
            if (_exitItem != null) _exitItem.Text = T("Exit");
        }

        /// <summary>
        /// Looks up key in the repository and takes the entry at the index of the current language
        /// in the available-language list. For example, with languages [EN, DE] and "Exit" mapped
        /// to ["Exit", "Beenden"], language DE gives index 1 and so "Beenden". A missing key, an
        /// unlisted language, a short array, an empty entry or any exception returns the key.
        /// </summary>
        private string T(string key)
        {
            try
            {
                if (_configService == null || _translationRepo == null) return key;
                
                // Get current language
                string lang = _configService.Config.Language;
                
                // If Default or EN, return key (assuming Key is EN) or check dictionary 
                if (string.IsNullOrEmpty(lang) || lang == "Default" || lang == "EN") return key;

                // The full dictionary and the language list are fetched again on every call.
                var dict = _translationRepo.GetAllTranslations();
                if (dict.TryGetValue(key, out var values))
                {
                    var langs = _translationRepo.GetAvailableLanguages();
                    int idx = langs.IndexOf(lang);
                    // The index is bounds-checked because a translation array may hold fewer
                    // entries than there are languages.
                    if (idx >= 0 && idx < values.Length)
                    {
                        string val = values[idx];
                        if (!string.IsNullOrEmpty(val)) return val;
                    }
                }
                return key;
            }
            catch
            {
                return key;
            }
        }
    }
}
