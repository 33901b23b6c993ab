using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging.Abstractions;
using OverlayApp.Services;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace OverlayApp;

/// <summary>
/// App.xaml'ın arka planı (code-behind)
/// </summary>
public partial class App : System.Windows.Application
{
    // Uygulama geneli erişim (basit DI)
    public static SignalRService SignalR { get; private set; } = null!;
    public static HomeButtonCaptureService HomeButtonCapture { get; private set; } = null!;
    public static SettingsManager SettingsManager { get; private set; } = null!;
    public static Services.Audio.SoundManager SoundManager { get; private set; } = null!;
    public static StatisticsService Statistics { get; private set; } = null!;

    // Admin check
    public static bool IsRunningAsAdmin { get; private set; } = false;
    public static bool IsDebugMode { get; set; } = false;

    private Mutex? _mutex;
    private DateTime _lastVoiceCommandTime = DateTime.Now;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // --- Tek Instance Kontrolü ---
        _mutex = new Mutex(true, "Global\\AmdHandheldControl_OverlayApp_Mutex", out bool createdNew);
        // The named mutex sits in the Global namespace, so a second launch exits here in any
        // session. The field keeps the owned mutex referenced for the life of the process.
        if (!createdNew)
        {
            // Zaten çalışıyor, çıkış yap
            Shutdown();
            return;
        }

        // Check for --debug flag
        if (e.Args.Contains("--debug"))
        {
            IsDebugMode = true;
        }
        else if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.txt")))
        {
            IsDebugMode = true;
        }

        if (IsDebugMode)
        {
            Services.AppLogger.Log("Debug Mode Enabled");
        }

        // Check for Admin privileges
        IsRunningAsAdmin = CheckIsAdmin();

        SettingsManager = new OverlayApp.Services.SettingsManager();
        
    // Sound Manager Initialize
    SoundManager = new Services.Audio.SoundManager();

    // Apply Accent Color
    var config = Services.ConfigService.Instance.Config;
    if (!string.IsNullOrEmpty(config.AccentColor))
    {
        try
        {
            // This throws on a string that is not a colour. The empty catch then leaves the
            // brushes defined in XAML unchanged.
            var color = (Color)ColorConverter.ConvertFromString(config.AccentColor);
            var brush = new SolidColorBrush(color);
            
            // Create light version (lighten by 30%)
            float amount = 0.3f;
            // Each channel moves 30% of the way toward 255. For example, R=100 gives 155*0.3+100 =
            // 146.5, and the byte cast truncates it to 146. A channel that is already 255 stays
            // 255.
            float r = ((255 - color.R) * amount) + color.R;
            float g = ((255 - color.G) * amount) + color.G;
            float b = ((255 - color.B) * amount) + color.B;
            var lightColor = Color.FromRgb((byte)r, (byte)g, (byte)b);
            var lightBrush = new SolidColorBrush(lightColor);

            // Override Global Resources
            this.Resources["AccentBrush"] = brush;
            this.Resources["SliderThumbBrush"] = brush;
            this.Resources["ToggleAccentBrush"] = brush;
            this.Resources["LightAccentBrush"] = lightBrush;
        }
        catch { }
    }

    // Ses Ayarlarını Yükle
        LoadSoundSettings();
        
        // SignalR Service Initialize
        SignalR = new SignalRService();

        // Initialize Translation Manager (load translations)
        await TranslationManager.Instance.InitializeAsync();

        // Subscribe to VoiceStatus to handle voice commands sent to the app
        SignalR.VoiceStatusReceived += status =>
        {
            // A null or empty command is ignored, so status updates without a command do nothing.
            if (!string.IsNullOrEmpty(status.LastAppCommand))
            {
                // The service sends its voice status again on every change (wake word, listening,
                // settings) with the last command still in it: only a recognition newer than the
                // last one (or than this start) acts. The tray's messages carry no time and always
                // act.
                if (status.LastRecognizedTime != default && status.LastRecognizedTime <= _lastVoiceCommandTime) return;
                if (status.LastRecognizedTime != default) _lastVoiceCommandTime = status.LastRecognizedTime;
                // Execute the command locally
                ActionDispatcher.Instance.Execute(status.LastAppCommand);
            }
        };
        
        // The handler is attached before connecting, so statuses pushed as soon as the connection
        // opens are not missed.
        await SignalR.ConnectAsync();

        // Statistics Service Initialize (Offline)
        Statistics = new OverlayApp.Services.StatisticsService();
        Statistics.Initialize();
        
        // Native Input Service Initialize (if Admin)
        if (IsRunningAsAdmin && SettingsManager.Settings.CaptureHomeButton)
        {
            // This is created only when running as admin with the setting on. Otherwise
            // HomeButtonCapture stays null, so callers must null-check it.
            HomeButtonCapture = new HomeButtonCaptureService(NullLogger<HomeButtonCaptureService>.Instance);
            HomeButtonCapture.Enable();
        }

        // Don't auto-shutdown when the main window closes
        // OverlayApp will keep running as background service
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var mainWindow = new MainWindow();
        mainWindow.Show();

        // Open directly to panel if requested
        if (e.Args.Contains("--show-panel"))
        {
            // This runs after MainWindow is shown, so the panel opens on top of an existing
            // window.
            ActionDispatcher.Instance.Execute("ShowPanel");
        }

        // Sync device settings in background (after startup)
        InitializeDeviceSettingsAsync();
    }

    /// <summary>
    /// This is fire-and-forget async void. The catch below stops an exception from escaping to the
    /// dispatcher, and failures leave the config untouched.
    /// </summary>
    private async void InitializeDeviceSettingsAsync()
    {
        try
        {
            // Wait a bit for services to be fully available
            await Task.Delay(1000);
            
            var deviceService = new DeviceService();
            var machineInfo = await deviceService.GetMachineInfoAsync();
            
            if (machineInfo != null)
            {
                var config = Services.ConfigService.Instance.Config;
                bool changed = false;

                // Screen Rotation
                if (config.SwipeGestures.ScreenRotation != machineInfo.ScreenRotation)
                {
                    config.SwipeGestures.ScreenRotation = machineInfo.ScreenRotation;
                    changed = true;
                    Services.AppLogger.Log($"[App] Auto-configured Screen Rotation to {machineInfo.ScreenRotation}");
                }

                // Screen Transpose
                if (config.SwipeGestures.ScreenTranspose != machineInfo.ScreenTranspose)
                {
                    config.SwipeGestures.ScreenTranspose = machineInfo.ScreenTranspose;
                    changed = true;
                    Services.AppLogger.Log($"[App] Auto-configured Screen Transpose to {machineInfo.ScreenTranspose}");
                }

                // Touch Width/Height
                if (config.SwipeGestures.TouchWidth != machineInfo.TouchWidth)
                {
                    config.SwipeGestures.TouchWidth = machineInfo.TouchWidth;
                    changed = true;
                }
                if (config.SwipeGestures.TouchHeight != machineInfo.TouchHeight)
                {
                    config.SwipeGestures.TouchHeight = machineInfo.TouchHeight;
                    changed = true;
                }

                // The config is written only when at least one device value differs from the
                // stored one.
                if (changed)
                {
                    Services.ConfigService.Instance.SaveConfig();
                }
            }
        }
        catch (Exception)
        {
            // Silently ignore - this is background initialization
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        HomeButtonCapture?.Dispose();
        // OnExit also runs after the early Shutdown of a second instance. SignalR and
        // HomeButtonCapture are still null at that point despite their null! initialisers.

        // The cleanup runs off this thread and is waited for, at most two seconds: a hub handler
        // waiting for this thread's dispatcher would hold the disposal up for good.
        Task.Run(async () =>
        {
            if (SignalR != null) await SignalR.DisposeAsync();

            // Save translations and clean up
            await TranslationManager.Instance.DisposeAsync();
        }).Wait(TimeSpan.FromSeconds(2));
        
        base.OnExit(e);
    }

    private bool CheckIsAdmin()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to read the identity counts as not admin, which also disables home
            // button capture.
            return false;
        }
    }

    private void LoadSoundSettings()
    {
        try
        {
            var config = Services.ConfigService.Instance.Config;
            SoundManager.GlobalEnabled = config.EnableUiSound;
            // UiVolume is read as a percentage, so 75 becomes 0.75.
            SoundManager.Volume = config.UiVolume / 100.0;
        }
        catch
        {
        }
    }
}
