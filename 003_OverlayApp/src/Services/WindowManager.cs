/*
 * Connects the overlay's main window to the desktop shell: a tray icon with a context menu, a
 * window message hook that toggles the window on WM_HOTKEY, and sizing and docking of the window
 * on a chosen monitor. Initialize must be given the window first, because every public method
 * except Dispose returns early while no window is set. RegisterHotKey attaches the hook to the
 * window's HwndSource, so it needs a window that already has a handle; UnregisterHotKey and
 * Dispose remove that hook and release both hotkey ids. The tray menu labels are set once at setup
 * and translated again on every LanguageChanged event.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Media;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using Hardcodet.Wpf.TaskbarNotification;

namespace OverlayApp.Services
{
    public class WindowManager : IDisposable
    {
        private static WindowManager _instance;
        /// <summary>
        /// Set by Initialize; it stays null until then, and the methods that check it do nothing.
        /// </summary>
        private MainWindow _mainWindow;
        private TaskbarIcon _trayIcon;
        /// <summary>
        /// Kept so that UnregisterHotKey removes the hook from the same source it was added to.
        /// </summary>
        private HwndSource _source;
        /// <summary>
        /// The menu items are fields so UpdateTrayTranslations can relabel them after a language
        /// change.
        /// </summary>
        private System.Windows.Controls.MenuItem _showItem;
        private System.Windows.Controls.MenuItem _openMainItem;
        private System.Windows.Controls.MenuItem _exitPanelItem;
        private System.Windows.Controls.MenuItem _exitItem;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Ids shared by the Win32 register and unregister calls and matched in HwndHook; a
        /// WM_HOTKEY with either id toggles the window.
        /// </summary>
        private const int HOTKEY_ID_1 = 9000;
        private const int HOTKEY_ID_2 = 9001;
        /// <summary>
        /// Win32 hotkey modifier flags, combined with bitwise OR into the fsModifiers argument.
        /// </summary>
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_WIN = 0x0008;

        public static WindowManager Instance => _instance ?? (_instance = new WindowManager());

        private WindowManager() { }

        public void Initialize(MainWindow window)
        {
            _mainWindow = window;
            SetupTrayIcon();
        }

        public void RegisterHotKey()
        {
            // Without a window there is no handle to hook.
            if (_mainWindow == null) return;

            // Called first so that repeated calls remove the previous hook instead of stacking a
            // second one on the window.
            UnregisterHotKey();

            var helper = new WindowInteropHelper(_mainWindow);
            _source = HwndSource.FromHwnd(helper.Handle);
            // FromHwnd yields null when the handle has no HwndSource; the null check then skips
            // hooking.
            _source?.AddHook(HwndHook);
        }

        private void RegisterCombo(IntPtr handle, int id, string combo)
        {
            if (string.IsNullOrWhiteSpace(combo)) return;
            try
            {
                uint modifiers = 0;
                uint key = 0;
                var parts = combo.Split('+');
                foreach (var p in parts)
                {
                    var part = p.Trim();
                    if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
                        modifiers |= MOD_CONTROL;
                    else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                        modifiers |= MOD_ALT;
                    else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                        modifiers |= MOD_SHIFT;
                    else if (part.Equals("Win", StringComparison.OrdinalIgnoreCase) || part.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                        modifiers |= MOD_WIN;
                    else
                    {
                        if (Enum.TryParse<Keys>(part, true, out var k))
                        {
                            key = (uint)k;
                        }
                    }
                }

                if (key != 0)
                {
                    RegisterHotKey(handle, id, modifiers, key);
                }
            }
            catch (Exception) { }
        }

        public void UnregisterHotKey()
        {
            if (_mainWindow == null) return;

            // Removes the hook from the source saved by the last RegisterHotKey, then frees both
            // ids on the window's current handle. The Win32 return values are ignored, so an id
            // that was never registered causes no error.
            _source?.RemoveHook(HwndHook);
            var helper = new WindowInteropHelper(_mainWindow);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_1);
            UnregisterHotKey(helper.Handle, HOTKEY_ID_2);
        }

        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == 0x0312) // WM_HOTKEY
                {
                    // For WM_HOTKEY, wParam carries the id that was given when the hotkey was
                    // registered.
                    var id = wParam.ToInt32();
                    if (id == HOTKEY_ID_1 || id == HOTKEY_ID_2)
                    {
                        ToggleVisibility();
                        // Marks the message handled so later hooks on this window do not process
                        // it.
                        handled = true;
                    }
                }
            }
            catch (Exception) { }
            // Exceptions are swallowed so that a failing toggle does not escape into the window's
            // message loop.
            return IntPtr.Zero;
        }

        public void ToggleVisibility()
        {
            try
            {
                if (_mainWindow == null) return;

                // Flips on the current IsVisible state, so the hotkey, the menu item and a double
                // click all act as a toggle.
                if (_mainWindow.IsVisible)
                {
                    _mainWindow.Hide();
                }
                else
                {
                    _mainWindow.Show();
                }
            }
            catch (Exception) { }
        }

        private void SetupTrayIcon()
        {
            System.Drawing.Icon trayIcon;
            try
            {
                // Uses the executable's own icon; when the path is unavailable or extraction
                // throws, the generic application icon is used.
                string processPath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath))
                {
                    trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                }
                else
                {
                    trayIcon = System.Drawing.SystemIcons.Application;
                }
            }
            catch
            {
                trayIcon = System.Drawing.SystemIcons.Application;
            }

            // The tooltip text is set once and is not changed by UpdateTrayTranslations.
            _trayIcon = new TaskbarIcon
            {
                Icon = trayIcon,
                ToolTipText = "AMD Handheld Control"
            };

            var contextMenu = new System.Windows.Controls.ContextMenu();

            _showItem = new System.Windows.Controls.MenuItem { Header = "Toggle Panel" };
            _showItem.Click += (s, e) => ToggleVisibility();
            contextMenu.Items.Add(_showItem);

            _openMainItem = new System.Windows.Controls.MenuItem { Header = "Open Main App" };
            _openMainItem.Click += (s, e) =>
            {
                try {
                    // Looks for MainApp.exe in this process's base directory; if the file is
                    // missing, nothing is launched and the panel stays open.
                    string mainAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainApp.exe");
                    if (File.Exists(mainAppPath)) {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = mainAppPath,
                            Arguments = "",
                            UseShellExecute = true
                        });
                        
                        // Close panel after launching main app
                        OverlayApp.Services.ActionDispatcher.Instance.Execute("HidePanel");
                    }
                } catch (Exception) { }
            };
            contextMenu.Items.Add(_openMainItem);

            _exitPanelItem = new System.Windows.Controls.MenuItem { Header = "Exit QAM" };
            _exitPanelItem.Click += (s, e) =>
            {
                // Terminate only Panel (this process)
                System.Windows.Application.Current.Shutdown();
            };
            contextMenu.Items.Add(_exitPanelItem);
            contextMenu.Items.Add(new System.Windows.Controls.Separator());

            _exitItem = new System.Windows.Controls.MenuItem { Header = "Exit" };
            _exitItem.Click += async (s, e) =>
            {
                // Full exit: first closes MainApp, then asks the backend to shut down over SignalR
                // if a connection exists, and only then ends this process. The call is awaited
                // before Shutdown so the request is sent while this process is still running; a
                // failed request is ignored so the exit still happens.
                CloseMainApp();
                if (App.SignalR != null)
                {
                    try
                    {
                        // Ask backend headless Agent to shutdown completely
                        await App.SignalR.InvokeAsync("RequestShutdown");
                    }
                    catch (Exception) { }
                }
                System.Windows.Application.Current.Shutdown();
            };
            contextMenu.Items.Add(_exitItem);

            _trayIcon.ContextMenu = contextMenu;

            // A double click on the tray icon does the same as the Toggle Panel item.
            _trayIcon.TrayMouseDoubleClick += (s, e) => ToggleVisibility();

            // Hands the same tray icon to NotificationService.
            Services.NotificationService.Instance.TrayIcon = _trayIcon;

            // Applies the current language now; the subscription repeats it on each later change.
            UpdateTrayTranslations();
            TranslationManager.Instance.LanguageChanged += UpdateTrayTranslations;
        }

        private void UpdateTrayTranslations()
        {
            // The null checks cover calls made before SetupTrayIcon has created the items.
            if (_showItem != null) _showItem.Header = TranslationManager.Instance.T("Toggle Panel");
            if (_openMainItem != null) _openMainItem.Header = TranslationManager.Instance.T("Open Main App");
            if (_exitPanelItem != null) _exitPanelItem.Header = TranslationManager.Instance.T("Exit QAM");
            if (_exitItem != null) _exitItem.Header = TranslationManager.Instance.T("Exit");
        }

        private void CloseMainApp()
        {
            try
            {
                var processes = Process.GetProcessesByName("MainApp");
                foreach (var p in processes)
                {
                    try
                    {
                        // Asks each MainApp process to close its main window, waits up to 500 ms,
                        // then kills it. The try inside the loop lets one failing process not stop
                        // the others.
                        p.CloseMainWindow();
                        if (!p.WaitForExit(500))
                        {
                            p.Kill();
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        public void RefreshScale(ScaleTransform scaleTransform, string sideOverride = null)
        {
            if (_mainWindow == null) return;
            var cfg = ConfigService.Instance.Config;
            
            if (scaleTransform != null)
            {
                // Scales both axes by the same UiScale; the window width computed below uses that
                // factor too, so placement is redone right after.
                scaleTransform.ScaleX = cfg.UiScale;
                scaleTransform.ScaleY = cfg.UiScale;
            }
            
            UpdateWindowPosition(sideOverride);
        }

        public void UpdateWindowPosition(string sideOverride = null)
        {
            if (_mainWindow == null) return;
            
            var cfg = ConfigService.Instance.Config;
            var screens = Screen.AllScreens;
            var targetScreen = Screen.PrimaryScreen;
            // A MonitorIndex outside 0..count-1 (for example -1 or a disconnected monitor) falls
            // back to the primary screen.
            if (cfg.MonitorIndex >= 0 && cfg.MonitorIndex < screens.Length)
            {
                targetScreen = screens[cfg.MonitorIndex];
            }
            if (targetScreen == null) return;

            var dpi = VisualTreeHelper.GetDpi(_mainWindow);
            // The X scale from the main window's DPI converts the screen's pixel bounds to WPF
            // device-independent units on both axes.
            double dpiScale = dpi.DpiScaleX;

            // Example: a 1920x1080 screen at 150% gives dpiScale 1.5 and 1280x720 units; with
            // UiScale 1.25 the width is 460*1.25 = 575.
            double screenHeight = targetScreen.Bounds.Height / dpiScale;
            double screenWidth = targetScreen.Bounds.Width / dpiScale;
            double screenX = targetScreen.Bounds.Left / dpiScale;
            double screenY = targetScreen.Bounds.Top / dpiScale;

            double unscaledWidth = 460;
            double scale = cfg.UiScale;

            _mainWindow.Height = screenHeight;
            _mainWindow.Width = unscaledWidth * scale;

            var side = sideOverride ?? cfg.OverlaySide;
            // The override wins over the configured side. Only "Left" docks left; any other value,
            // including null, docks right, which in the example above sets Left to 0 + 1280 - 575
            // = 705.
            if (side == "Left")
            {
                _mainWindow.Left = screenX;
            }
            else
            {
                _mainWindow.Left = screenX + screenWidth - _mainWindow.Width;
            }
            
            // The window always spans the full screen height from the screen's top edge.
            _mainWindow.Top = screenY;
        }

        public void Dispose()
        {
            // Removes the hook and both hotkey ids before releasing the tray icon.
            UnregisterHotKey();
            _trayIcon?.Dispose();
        }
    }
}
