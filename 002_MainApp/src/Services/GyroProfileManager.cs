using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MainApp.Models;

namespace MainApp.Services
{
    /// <summary>
    /// Reads the gyro profiles (gyro input to virtual control) that the service keeps in the virtual
    /// controller config, vcontroller_config.json. A missing or unreadable file gives an empty list.
    /// </summary>
    public class GyroProfileManager
    {
        private static GyroProfileManager? _instance;
        public static GyroProfileManager Instance => _instance ??= new GyroProfileManager();

        private readonly string _profilesPath;

        private GyroProfileManager()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            _profilesPath = Path.Combine(folder, "vcontroller_config.json");
        }

        public List<GyroProfile> LoadProfiles()
        {
            try
            {
                if (File.Exists(_profilesPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(_profilesPath));
                    if (doc.RootElement.TryGetProperty("GyroProfiles", out var profiles))
                        return profiles.Deserialize<List<GyroProfile>>() ?? new List<GyroProfile>();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[GyroProfileManager] Error loading profiles: {ex.Message}");
            }
            return new List<GyroProfile>();
        }
    }
}
