using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MainApp.Models;

namespace MainApp.Services
{
    /// <summary>
    /// Reads the gyro profiles (gyro input to virtual control) kept beside the virtual controller
    /// config. A missing or unreadable file gives an empty list.
    /// </summary>
    public class GyroProfileManager
    {
        private static GyroProfileManager? _instance;
        public static GyroProfileManager Instance => _instance ??= new GyroProfileManager();

        private readonly string _profilesPath;

        private GyroProfileManager()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl");
            _profilesPath = Path.Combine(folder, "gyro_profiles.json");
        }

        public List<GyroProfile> LoadProfiles()
        {
            try
            {
                if (File.Exists(_profilesPath))
                    return JsonSerializer.Deserialize<List<GyroProfile>>(File.ReadAllText(_profilesPath)) ?? new List<GyroProfile>();
            }
            catch (Exception ex)
            {
                AppLogger.Log($"[GyroProfileManager] Error loading profiles: {ex.Message}");
            }
            return new List<GyroProfile>();
        }
    }
}
