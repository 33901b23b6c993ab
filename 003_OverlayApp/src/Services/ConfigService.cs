/*
 * Loads the application's JSON settings file from the user's roaming application data folder,
 * keeps the result in Config, and reloads it when the file changes on disk. Change detection has
 * two paths, a FileSystemWatcher and a 2-second poll of the last write time. Both funnel through
 * OnFileChanged, which debounces on the WPF dispatcher before reloading and raising ConfigChanged.
 * Each successful load fills in missing default swipe-edge entries and saves if it added any.
 * SaveConfig writes the whole config back and raises ConfigChanged directly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows; // Added for Application.Current
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    public class ConfigService
    {
        private static ConfigService _instance;
        /// <summary>
        /// Lazily created; the first access loads the file and starts watching it.
        /// </summary>
        public static ConfigService Instance => _instance ?? (_instance = new ConfigService());

        public AppConfig Config { get; private set; }
        
        private readonly string _configPath;
        private FileSystemWatcher _watcher;
        private System.Timers.Timer _pollingTimer;
        // We need to retain the last write time to detect actual changes in the poller
        private DateTime _lastWriteTime = DateTime.MinValue; 
        /// <summary>
        /// Built on the first change event and restarted by each later one rather than recreated.
        /// </summary>
        private DispatcherTimer _debounceTimer;
        /// <summary>
        /// Set when Config came from the file, from a missing file or from a reset after bad
        /// content; it gates the defaults migration.
        /// </summary>
        private bool _loadSuccess = false;

        public event Action ConfigChanged;

        private ConfigService()
        {
            var appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            Directory.CreateDirectory(appData);
            // The folder is created first so the watcher below has a directory to watch and saves
            // have somewhere to write.
            _configPath = System.IO.Path.Combine(appData, "config.json");
            
            // LoadConfig runs before SetupWatcher, so a save made by the defaults migration during
            // construction raises no watcher event.
            LoadConfig();
            SetupWatcher(appData);
        }

        private void SetupWatcher(string folder)
        {
            try
            {
                _watcher = new FileSystemWatcher(folder, "config.json")
                {
                    NotifyFilter = NotifyFilters.LastWrite
                };
                _watcher.Changed += OnFileChanged;
                _watcher.EnableRaisingEvents = true;
                
                // Polling Fallback: FileSystemWatcher is unreliable for cross-process writes
                _pollingTimer = new System.Timers.Timer(2000);
                // Elapsed fires on a thread-pool thread, which is why OnFileChanged marshals to
                // the dispatcher.
                _pollingTimer.Elapsed += (s, e) => CheckForUpdates();
                _pollingTimer.Start();
            }
            catch (Exception)
            {
                // Failed to start file watcher
            }
        }

        private void CheckForUpdates()
        {
            try 
            {
                if (File.Exists(_configPath))
                {
                    var time = File.GetLastWriteTimeUtc(_configPath);
                    // _lastWriteTime only advances on a successful read, so while the file stays
                    // newer the poll keeps scheduling reloads every 2 seconds; a write by
                    // SaveConfig also leaves the file newer, so the poll schedules a reload of it.
                    if (time > _lastWriteTime)
                    {
                        // File HAS changed. 
                        // We trigger the standard reload flow.
                        OnFileChanged(null, null);
                    }
                }
            }
            catch {}
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
             // Without a running WPF application there is no dispatcher, and changes are ignored.
             if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_debounceTimer == null)
                    {
                        _debounceTimer = new DispatcherTimer();
                        _debounceTimer.Interval = TimeSpan.FromMilliseconds(500);
                        _debounceTimer.Tick += (s, args) =>
                        {
                            // Stopped first so the timer fires only once per burst.
                            _debounceTimer.Stop();
                            ReloadAndNotify();
                        };
                    }
                    // Stopping and restarting makes each trigger push the reload out by 500 ms, so
                    // a burst of watcher and poll events within that window yields one reload.
                    _debounceTimer.Stop();
                    _debounceTimer.Start();
                });
            }
        }

        private void ReloadAndNotify()
        {
            LoadConfig();
            ConfigChanged?.Invoke();
        }

        public void LoadConfig()
        {
            // Up to three attempts: an IOException, such as a lock held by a writer, waits 100 ms
            // and retries; any other exception ends the loop at once.
            _loadSuccess = false;
            int retries = 3;
            while (retries > 0)
            {
                try
                {
                    if (File.Exists(_configPath))
                    {
                         // FileShare.ReadWrite allows opening the file while another process still
                         // has it open for writing.
                         using (var fs = new FileStream(_configPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                         using (var reader = new StreamReader(fs))
                         {
                             // Read content using the file stream
                             string json = reader.ReadToEnd();
                             var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                             
                             // JSON whose content is the literal null deserializes to null and is
                             // replaced by defaults.
                             Config = JsonSerializer.Deserialize<AppConfig>(json, options) ?? new AppConfig();
                             _lastWriteTime = File.GetLastWriteTimeUtc(_configPath);
                             _loadSuccess = true;
                         }
                    }
                    else
                    {
                         Config = new AppConfig();
                         _loadSuccess = true;
                    }
                    
                    break; // Success
                }
                catch (IOException)
                {
                    // File locked, retry
                    retries--;
                    // After the third locked attempt _loadSuccess stays false, so the defaults
                    // migration below is skipped and nothing is saved.
                    if (retries == 0) 
                    {
                        // Fallback: Keep existing config (Last Known Good) instead of defaults
                        // If Config is null (first run), then use defaults, but otherwise we want to retain
                        if (Config == null) Config = new AppConfig(); 
                        // Else: Keep Config as is (no change)
                    }
                    else System.Threading.Thread.Sleep(100);
                }
                catch (Exception)
                {
                    // Back up the corrupt file
                    try {
                        if (File.Exists(_configPath))
                        {
                            // The copy overwrites any earlier .bak and preserves the unreadable
                            // file before the migration below saves defaults over it.
                            File.Copy(_configPath, _configPath + ".bak", true);
                        }
                    } catch {}

                    // File was readable but content was bad: reset to defaults
                    Config = new AppConfig();
                    _loadSuccess = true; 
                    break;
                }
            }
            
            // Config Migration
            if (_loadSuccess)
            {
                CheckAndApplyDefaults();
            }
        }
        
        private void CheckAndApplyDefaults()
        {
            bool changed = false;

            // Edits Config in place: Left, Right and Bottom are replaced when missing or when
            // their action map is empty, while Top is only added when missing, so an existing Top
            // with no actions is kept.
            var edges = Config.SwipeGestures.Edges;
            if (!edges.ContainsKey("Left") || edges["Left"].Actions.Count == 0) 
            {
                // Action strings use ActionDispatcher's formats: "Key:(Win+E)" is a chord macro,
                // while "ShowPanelRight" matches no prefix and reaches OnAction subscribers.
                edges["Left"] = new EdgeConfig 
                { 
                    Enabled = true, 
                    AreaCount = 2, 
                    Actions = new Dictionary<string, string> { {"1", "Key:(Win+E)"}, {"2", "Key:(Win+Tab)"} } 
                };
                changed = true;
            }

            if (!edges.ContainsKey("Right") || edges["Right"].Actions.Count == 0) 
            {
                edges["Right"] = new EdgeConfig 
                { 
                    Enabled = true, 
                    AreaCount = 1, 
                    Actions = new Dictionary<string, string> { {"1", "ShowPanelRight"} } 
                };
                changed = true;
            }

            // Bottom Slice with on-screen keyboard action
            if (!edges.ContainsKey("Bottom") || edges["Bottom"].Actions.Count == 0) 
            {
                // dynamic detection of TabTip location
                string osk = "Launch:osk.exe";
                string tabtip = @"C:\Program Files\Common Files\microsoft shared\ink\TabTip.exe";
                // The TabTip path is checked at migration time; without it the Bottom slot uses
                // osk.exe, resolved by the shell.
                if (File.Exists(tabtip))
                {
                    osk = "Launch:" + tabtip;
                }

                edges["Bottom"] = new EdgeConfig 
                { 
                    Enabled = true, 
                    AreaCount = 3, 
                    Actions = new Dictionary<string, string> { {"1", "Key:Win"}, {"2", "Launch:Taskmgr.exe"}, {"3", osk} } 
                };
                changed = true;
            }

            // Ensure 'Top' exists
            if (!edges.ContainsKey("Top"))
            {
                edges["Top"] = new EdgeConfig { Enabled = false, AreaCount = 1, Actions = new Dictionary<string, string>() };
                changed = true;
            }
            
            // Saves once, however many edges were added, and only when one was.
            if (changed) SaveConfig();
        }

        public void SaveConfig()
        {
            try 
            {
                // The watcher is paused during the write so this save does not come back as a
                // change event; the finally block re-enables it even when serialization or writing
                // fails.
                if (_watcher != null) _watcher.EnableRaisingEvents = false;
                
                // Written indented with default property names; LoadConfig reads
                // case-insensitively, so either casing loads.
                var json = JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(_configPath, json);
                
                // Notify all other components (Sensors, Views) that the ground truth has changed
                ConfigChanged?.Invoke();
            }
            catch (Exception)
            {
                // Ignore failures
            }
            finally
            {
                 if (_watcher != null) _watcher.EnableRaisingEvents = true;
            }
        }
        
        public async Task SetCurrentViewIdAsync(string viewId)
        {
            // Updates Config and saves synchronously; the returned task is already complete.
            Config.CurrentViewId = viewId;
            SaveConfig();
            await Task.CompletedTask;
        }
    }
}
