/*
 * Fetches machine info from a local HTTP service and stores per-device settings as indented JSON
 * under settings/devices, relative to the working directory. Every method swallows errors. A
 * failed fetch gives null, a failed load gives defaults holding only the model name, and a failed
 * save does nothing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using OverlayApp.Models;

namespace OverlayApp.Services
{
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
        /// Get machine info from the local settings service
        /// </summary>
        public async Task<MachineInfo> GetMachineInfoAsync()
        {
            try
            {
                // Any failure, such as the service being down or the JSON being invalid, becomes
                // null below, so callers must check for null.
                return await _httpClient.GetFromJsonAsync<MachineInfo>($"{BaseUrl}/info");
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Load device settings from file
        /// </summary>
        public DeviceSettings LoadDeviceSettings(string deviceModel)
        {
            try
            {
                var fileName = SanitizeFileName(deviceModel);
                var path = Path.Combine(DEVICE_SETTINGS_DIR, $"{fileName}.json");
                
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    var settings = JsonSerializer.Deserialize<DeviceSettings>(json);
                    // A file holding the JSON literal null deserializes to null, which is replaced
                    // with defaults here.
                    return settings ?? new DeviceSettings { DeviceModel = deviceModel };
                }
            }
            catch { }
            
            // Return defaults
            return new DeviceSettings { DeviceModel = deviceModel };
        }
        
        /// <summary>
        /// Save device settings to file
        /// </summary>
        public void SaveDeviceSettings(DeviceSettings settings)
        {
            try
            {
                System.IO.Directory.CreateDirectory(DEVICE_SETTINGS_DIR);
                var fileName = SanitizeFileName(settings.DeviceModel);
                var path = Path.Combine(DEVICE_SETTINGS_DIR, $"{fileName}.json");
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(path, json);
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Splits on characters the file system forbids and rejoins the pieces with underscores.
        /// Empty pieces are dropped, so "a//b" gives "a_b". Unlike the model loader, this keeps
        /// spaces and case.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            return string.Join("_", fileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
