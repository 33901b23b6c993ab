/*
 * Fetches the machine description from a local HTTP settings endpoint and stores per-device
 * settings as indented JSON files under settings/devices in the application base directory.
 * Reading and writing share SanitizeFileName, so a model name saved by SaveDeviceSettings is found
 * again by LoadDeviceSettings. All three operations catch their own errors: the fetch and the load
 * report failure as null, and the save drops it silently.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using MainApp.Services;
using MainApp.Models;
using System.IO;
using System.Text.Json;

namespace MainApp.Services
{
    /// <summary>
    /// Shape of the JSON returned by the info endpoint. Missing string properties keep their empty
    /// defaults, DeviceType falls back to "handheld", and GyroMapping stays null when absent.
    /// </summary>
    public class MachineInfo
    {
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";
        public string Product { get; set; } = "";
        public string CpuModel { get; set; } = "";
        public string GpuModel { get; set; } = "";
        public double MemoryGB { get; set; }
        public double GpuMemoryGB { get; set; }
        public bool IsCustom { get; set; }
        public int UserMaxTdp { get; set; }
        public string ImagePath { get; set; } = "";
        public string DeviceType { get; set; } = "handheld"; // "handheld" or "laptop"
        public GyroAxisMapping? GyroMapping { get; set; } // Nullable, pour rétrocompatibilité avec configs anciennes
    }

    public class DeviceService
    {
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "http://localhost:5000/api/settings";
        private const string DEVICE_SETTINGS_DIR = "settings/devices";

        public DeviceService()
        {
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Returns null both when the response body is JSON null and when the request or
        /// deserialization throws. Callers can only tell these cases apart through the log.
        /// </summary>
        public async Task<MachineInfo?> GetMachineInfoAsync()
        {
            try
            {
                // URL : /api/settings/info
                var url = "http://localhost:5000/api/settings/info";
                AppLogger.Log($"Requesting machine info from {url}");
                var info = await _httpClient.GetFromJsonAsync<MachineInfo>(url);
                if (info != null)
                {
                    AppLogger.Log($"Received Machine Info: Model={info.Model}, ImagePath={info.ImagePath}");
                }
                else 
                {
                    AppLogger.Log("Received null Machine Info");
                }
                return info;
            }
            catch (Exception ex)
            {
                AppLogger.Log($"Error getting machine info: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Charge les paramètres spécifiques pour un modèle donné
        /// </summary>
        /// <param name="deviceModel">Modèle de l'appareil</param>
        /// <returns>Paramètres de l'appareil ou null si non trouvés</returns>
        public DeviceSettings? LoadDeviceSettings(string deviceModel)
        {
            try
            {
                string sanitized = SanitizeFileName(deviceModel);
                string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DEVICE_SETTINGS_DIR);
                string filePath = Path.Combine(configDir, $"{sanitized}.json");

                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    var settings = JsonSerializer.Deserialize<DeviceSettings>(json);
                    // A file that deserializes to null (the literal null) still yields a settings
                    // object tagged with the requested model. A missing file, or any read or parse
                    // error, returns null instead.
                    return settings ?? new DeviceSettings { DeviceModel = deviceModel };
                }
            }
            catch
            {
                // Ignorer les erreurs et retourner null
            }

            return null;
        }

        /// <summary>
        /// Sauvegarde les paramètres spécifiques pour un modèle donné
        /// </summary>
        /// <param name="settings">Paramètres à sauvegarder</param>
        public void SaveDeviceSettings(DeviceSettings settings)
        {
            try
            {
                string configDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DEVICE_SETTINGS_DIR);
                // Creates the folder on the first save and does nothing when it already exists.
                Directory.CreateDirectory(configDir);

                string sanitized = SanitizeFileName(settings.DeviceModel);
                string filePath = Path.Combine(configDir, $"{sanitized}.json");

                var jsonOptions = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string json = JsonSerializer.Serialize(settings, jsonOptions);
                File.WriteAllText(filePath, json);
            }
            catch (Exception)
            {
                // Ignorer les erreurs (évite crash UI/Read-only)
            }
        }

        /// <summary>
        /// Splits on characters the file system forbids in names, drops empty pieces and rejoins
        /// with '_'. So "A/B" and "A//B" both become "A_B", and "/A" becomes "A". Case and spaces
        /// are kept, unlike the model loader's stricter stem.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
