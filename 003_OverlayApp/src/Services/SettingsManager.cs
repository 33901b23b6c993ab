/*
 * Keeps the overlay settings as JSON in a per-user application-data folder. The constructor
 * creates the folder and loads the file once; Settings exposes that single instance for in-place
 * edits, and SaveSettings writes it back. Read and write failures are swallowed, so a missing or
 * unreadable file yields defaults and a failed save leaves the previous file unchanged.
 */
using System;
using System.IO;
using System.Text.Json;

namespace OverlayApp.Services
{
    public class AppSettings
    {
        public bool CaptureHomeButton { get; set; } = false;
        // Release feed the Setup page checks for updates (latest release: tag_name, body, assets).
        // Empty means no update source is configured.
        public string UpdateFeedUrl { get; set; } = "";
    }

    public class SettingsManager
    {
        private readonly string _settingsPath;
        private AppSettings _settings;

        public SettingsManager()
        {
            string appFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            Directory.CreateDirectory(appFolder);
            _settingsPath = Path.Combine(appFolder, "overlay_settings.json");
            _settings = LoadSettings();
        }

        public AppSettings Settings => _settings;

        private AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    // A file containing only the JSON literal null deserializes to null, hence the
                    // fallback.
                    return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                }
            }
            catch { }
            return new AppSettings();
        }

        public void SaveSettings()
        {
            try
            {
                // Writes the whole object, indented. Properties absent from a file keep their
                // initializer defaults on the next load.
                var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch { }
        }
    }
}
