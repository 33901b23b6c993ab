/*
 * Keeps the application's settings in memory, read from a JSON file in a per-user application-data
 * folder, and runs a safe mode that swaps in defaults after an unclean exit. The constructor runs
 * crash detection before the first load, so that load already sees IsSafeMode. A marker file is
 * written at startup and removed in Dispose, so a missed shutdown shows up on the next start. A
 * second marker keeps safe mode across restarts until it is deleted. Reloads come from a file
 * watcher or from CheckForUpdates polling, and LoadConfig raises ConfigUpdated so listeners can
 * reapply settings.
 */
using System.Text.Json;
using CoreService.Models;
using Microsoft.Extensions.Logging;

namespace CoreService.Services;

public class ConfigService : IDisposable
{
    private readonly ILogger<ConfigService> _logger;
    private readonly string _configPath;
    private readonly string _lockPath;
    private readonly string _safeModePath;
    /// <summary>
    /// Stays null if SetupWatcher fails, which Dispose tolerates.
    /// </summary>
    private FileSystemWatcher? _watcher;
    
    /// <summary>
    /// LoadConfig sets this on every exit path, so it is non-null once the constructor returns.
    /// </summary>
    public AppConfig Config { get; private set; } = null!;
    public bool IsSafeMode { get; private set; } = false;
    public event Action? ConfigUpdated;

    public ConfigService(ILogger<ConfigService> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folder = Path.Combine(appData, "AmdHandheldControl");
        _configPath = Path.Combine(folder, "config.json");
        _lockPath = Path.Combine(folder, "running.lock");
        _safeModePath = Path.Combine(folder, "safemode.lock");
        // The folder must exist before the lock files are written and before FileSystemWatcher is
        // created on it. CheckCrashState must precede LoadConfig, or the first load would read the
        // user's file instead of defaults.
        Directory.CreateDirectory(folder);
        
        CheckCrashState();
        LoadConfig();
        SetupWatcher(folder);
    }

    /// <summary>
    /// A running.lock left at startup means the previous session never reached Dispose. Errors are
    /// only logged, so a failure here leaves IsSafeMode false and starts normally.
    /// </summary>
    private void CheckCrashState()
    {
        try
        {
            // Check for Develop Mode via Command Line Args
            var args = Environment.GetCommandLineArgs();
            // Develop mode skips both the check and the creation of running.lock, so an existing
            // safemode.lock is ignored for this run.
            if (args.Contains("--develop"))
            {
                _logger.LogInformation("[ConfigService] DEVELOP MODE (--develop detected). Skipping Crash Detection (Lock File).");
                // In Develop Mode, we assume a clean session, so we skip the Safe Mode check.
                return;
            }

            // Check if safemode.lock exists (Persistence across restarts until user explicitly deletes it)
            // Or if running.lock exists (Crash detection)
            if (File.Exists(_lockPath) || File.Exists(_safeModePath))
            {
                _logger.LogWarning("[ConfigService] CRASH DETECTED or SAFE MODE PERSISTENT.");
                _logger.LogWarning("[ConfigService] Entering SAFE MODE.");
                
                IsSafeMode = true;
                // Ensure safemode.lock exists so it persists
                if (!File.Exists(_safeModePath))
                {
                    // Only the file's existence is checked anywhere in this class, so the
                    // timestamp content is informational.
                    File.WriteAllText(_safeModePath, DateTime.Now.ToString());
                }
            }

            // Create running.lock for THIS session
            File.WriteAllText(_lockPath, DateTime.Now.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ConfigService] Error checking crash state");
        }
    }

    /// <summary>
    /// The handler filters by file name itself, so the watcher covers the whole folder. Its events
    /// arrive on a background thread, so OnFileChanged and its LoadConfig call run off the caller's
    /// thread.
    /// </summary>
    private void SetupWatcher(string folder)
    {
        try
        {
            _watcher = new FileSystemWatcher(folder);
            _watcher.Filter = "*.*"; // Watch all to catch config.json and safemode.lock deletion
            // LastWrite reports saves to config.json, and FileName reports the deletion of
            // safemode.lock.
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            _watcher.Changed += OnFileChanged;
            _watcher.Deleted += OnFileChanged;
            _watcher.EnableRaisingEvents = true;
            _logger.LogInformation("[ConfigService] Watching for config changes and lock file.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ConfigService] Failed to setup file watcher");
        }
    }

    /// <summary>
    /// UTC write time of config.json at the last successful read. MinValue makes a file created
    /// after startup count as newer.
    /// </summary>
    private DateTime _lastWriteTime = DateTime.MinValue;

    /// <summary>
    /// A polling path beside the watcher. It reloads only when the file's write time is newer than
    /// the last read and more than 500 ms old. Example: a save at t=0 polled at t=300 ms is
    /// skipped; at t=700 ms it reloads, and the updated _lastWriteTime makes later polls skip it.
    /// </summary>
    public void CheckForUpdates()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var lastWrite = File.GetLastWriteTimeUtc(_configPath);
                if (lastWrite > _lastWriteTime)
                {
                    // Check if write is at least 500ms old to ensure save is complete
                    if ((DateTime.UtcNow - lastWrite).TotalMilliseconds > 500)
                    {
                        _logger.LogInformation("[ConfigService] Detected external config change via polling.");
                        LoadConfig();
                    }
                }
            }
        }
        catch 
        {
            // Ignore polling errors
        }
    }

    /// <summary>
    /// In safe mode, edits to config.json are ignored. Only deleting safemode.lock leads back to
    /// the user's file.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (e.Name == "config.json" && e.ChangeType == WatcherChangeTypes.Changed)
        {
            if (IsSafeMode)
            {
                _logger.LogInformation("[ConfigService] Config changed but SAFE MODE is active. Ignoring.");
                return; 
            }

            // Debounce slightly to ensure write is complete
            System.Threading.Thread.Sleep(100);
            LoadConfig();
        }
        else if (e.Name == "safemode.lock" && e.ChangeType == WatcherChangeTypes.Deleted)
        {
            _logger.LogInformation("[ConfigService] Safe Mode flag deleted. Exiting Safe Mode and reloading config...");
            // IsSafeMode is cleared before the reload, so LoadConfig reads the file even without
            // forceReload.
            IsSafeMode = false;
            System.Threading.Thread.Sleep(100);
            LoadConfig(true);
        }
    }

    /// <summary>
    /// Makes up to three attempts. Only IOException is retried, with 100 ms between attempts.
    /// Example: locked twice and then free gives two sleeps and a successful third read. Other
    /// exceptions, such as malformed JSON, fall straight to defaults. forceReload reads the file
    /// even in safe mode, and a successful read then leaves safe mode.
    /// </summary>
    public void LoadConfig(bool forceReload = false)
    {
        int retries = 3;
        while(retries > 0)
        {
            try
            {
                if (IsSafeMode && !forceReload)
                {
                    _logger.LogWarning("[ConfigService] SAFE MODE ACTIVE: Using default configuration.");
                    Config = new AppConfig(); // Defaults
                    // This return leaves the method without raising ConfigUpdated and without
                    // touching _lastWriteTime.
                    return; 
                }

                if (File.Exists(_configPath))
                {
                    // FileShare.ReadWrite lets the file open while another process still holds it
                    // for writing, which would otherwise fail with a sharing IOException.
                    using var fs = new FileStream(_configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    var json = sr.ReadToEnd();
                    
                    // A file containing the JSON literal null deserializes to null, so defaults
                    // are used.
                    Config = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                    // Recording this time stops CheckForUpdates from reloading the same content
                    // again.
                    _lastWriteTime = File.GetLastWriteTimeUtc(_configPath);
                    _logger.LogInformation($"[ConfigService] Loaded config. Interval: {Config.CoreUpdateIntervalMs}ms");

                    if (IsSafeMode && forceReload)
                    {
                        IsSafeMode = false;
                        _logger.LogInformation("[ConfigService] Safe Mode Deactivated. Configuration applied.");
                    }
                }
                else
                {
                    _logger.LogWarning("[ConfigService] Config file not found, using defaults.");
                    Config = new AppConfig();
                }
            }
            catch (IOException)
            {
                // File locked, retry
                retries--;
                if (retries == 0) 
                {
                    // Config is null here only on the first load from the constructor. On later
                    // loads the previous settings stay in place.
                    _logger.LogError("[ConfigService] Failed to load config after retries (File Locked). Keeping existing config or defaults.");
                    // Fallback if initial load fails
                    if (Config == null) Config = new AppConfig();
                }
                else
                {
                    System.Threading.Thread.Sleep(100);
                }
                // continue skips the break below, so the loop tries again.
                continue;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ConfigService] Failed to load config (Deserialization error?)");
                // Only the in-memory copy falls back to defaults. The broken file on disk is left
                // unchanged.
                Config = new AppConfig();
            }
            break; // Success
        }
        ConfigUpdated?.Invoke();
    }

    /// <summary>
    /// In safe mode Config holds defaults, so nothing is written over the user's file.
    /// </summary>
    public void SaveConfig()
    {
        if (IsSafeMode)
        {
            _logger.LogWarning("[ConfigService] SAFE MODE ACTIVE: Config not saved.");
            return;
        }
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(Config, options);
            // The whole file is overwritten. This write also moves its write time past
            // _lastWriteTime, so the watcher and the next poll reload the content just saved.
            File.WriteAllText(_configPath, json);
            _logger.LogInformation("[ConfigService] Config saved.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ConfigService] Failed to save config");
        }
    }
    
    /// <summary>
    /// Applies device-specific defaults from the machine info to the config.
    /// </summary>
    public void UpdateMachineConfig(MachineInfo info)
    {
        // ScreenRotation always takes the device value. The gyro mapping is copied only when the
        // config has none, and touch size only when the device supplies both dimensions. Any
        // change is saved once at the end. In safe mode SaveConfig refuses, so the changes live
        // only in the in-memory defaults.
        bool changed = false;

        // Check Screen Rotation
        // Rule: If the Machine setting differs from the config, we apply the Machine setting.
        
        if (Config.SwipeGestures.ScreenRotation != info.ScreenRotation)
        {
            Config.SwipeGestures.ScreenRotation = info.ScreenRotation;
            _logger.LogInformation($"[ConfigService] Updated ScreenRotation to {info.ScreenRotation} from MachineInfo.");
            changed = true;
        }

        // Check Gyro Mapping
        // If PitchAxis is empty/unknown in config, apply Device Default
        if (info.GyroMapping != null && string.IsNullOrEmpty(Config.Gyroscope.PitchAxis))
        {
             Config.Gyroscope.PitchAxis = info.GyroMapping.PitchAxis;
             Config.Gyroscope.PitchInverted = info.GyroMapping.PitchInverted;
             Config.Gyroscope.YawAxis = info.GyroMapping.YawAxis;
             Config.Gyroscope.YawInverted = info.GyroMapping.YawInverted;
             Config.Gyroscope.RollAxis = info.GyroMapping.RollAxis;
             Config.Gyroscope.RollInverted = info.GyroMapping.RollInverted;
             _logger.LogInformation("[ConfigService] Applied Default Gyro Mapping from Device: " + info.Model);
             changed = true;
        }

        // Check Touch Resolution
        // If the device provides both values and they differ from the config, apply them
        if (info.TouchWidth.HasValue && info.TouchHeight.HasValue)
        {
            if (Config.SwipeGestures.TouchWidth != info.TouchWidth || Config.SwipeGestures.TouchHeight != info.TouchHeight)
            {
                Config.SwipeGestures.TouchWidth = info.TouchWidth;
                Config.SwipeGestures.TouchHeight = info.TouchHeight;
                _logger.LogInformation($"[ConfigService] Updated Touch Resolution to {info.TouchWidth}x{info.TouchHeight}");
                changed = true;
            }
        }

        if (changed)
        {
            SaveConfig();
        }
    }
    /// <summary>
    /// Deleting running.lock is what marks a clean exit. If the process ends without this call, the
    /// next start enters safe mode. safemode.lock is left in place.
    /// </summary>
    public void Dispose()
    {
        // Graceful Shutdown: No crashes
        try
        {
            if (File.Exists(_lockPath))
            {
                File.Delete(_lockPath);
                _logger.LogInformation("[ConfigService] Lock file removed (Graceful Shutdown).");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ConfigService] Failed to remove lock file");
        }
        
        _watcher?.Dispose();
    }
}
