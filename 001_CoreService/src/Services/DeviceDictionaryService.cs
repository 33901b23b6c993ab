/*
 * Matches the running machine's manufacturer, model and CPU strings against a JSON device list and
 * returns that entry's hardware defaults. The list is loaded once in the constructor. A registry
 * flag can redirect it to a customdevices.json beside the executable; otherwise it comes from an
 * embedded resource. Load failures are only logged and leave the dictionary null, so
 * IdentifyDevice then returns null. Search progress also goes to every SignalR client as
 * "ReceiveLog" messages, the same channel BroadcastLog uses for arbitrary text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR;
using CoreService.Hubs;
using CoreService.Models;

namespace CoreService.Services
{
    public class DeviceDictionaryService
    {
        private readonly ILogger<DeviceDictionaryService> _logger;
        private readonly IHubContext<TelemetryHub> _hubContext;
        /// <summary>
        /// This stays null until a load succeeds. A JSON file whose root is the literal null also
        /// leaves it null.
        /// </summary>
        private DeviceDictionary? _dictionary;

        public DeviceDictionaryService(ILogger<DeviceDictionaryService> logger, IHubContext<TelemetryHub> hubContext)
        {
            _logger = logger;
            _hubContext = hubContext;
            LoadDictionary();
        }

        private void LoadDictionary()
        {
            try
            {
                // Check Registry Config for Custom Machine Dictionary
                bool useCustom = false;
                // The registry read has its own try, so a failure such as a missing hive or denied
                // access only disables the custom path.
                try 
                {
                    using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    // Software path: HKLM\SOFTWARE\ZENMELIN.Projects
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\ZENMELIN.Projects"))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("EnableCustomMachine");
                            // Only an integer value of exactly 1, as a REG_DWORD reads back,
                            // enables the custom file. A string "1" or a QWORD does not.
                            if (val is int i && i == 1)
                            {
                                useCustom = true;
                            }
                        }
                    }
                }
                catch { /* Ignore registry errors, fallback to default */ }

                if (useCustom)
                {
                    var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "customdevices.json");
                    if (File.Exists(path))
                    {
                        var jsonStr = File.ReadAllText(path);
                        // Case-insensitive binding lets the JSON use either camelCase or
                        // PascalCase keys.
                        _dictionary = JsonSerializer.Deserialize<DeviceDictionary>(jsonStr, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        _logger.LogInformation($"[Custom] Loaded custom device dictionary from {path} with {_dictionary?.Devices?.Count ?? 0} entries");
                        // Returning here skips the embedded list even when the custom file
                        // deserialized to null.
                        return;
                    }
                    else
                    {
                        _logger.LogWarning($"[Custom] EnableCustomMachine is 1 but {path} not found. Falling back to embedded.");
                    }
                }

                // Standard Loading Logic
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // A manifest resource name is the default namespace plus the folder path and file
                // name, joined by dots.
                var resourceName = "CoreService.Data.devices.json";

                using (Stream? stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using StreamReader reader = new StreamReader(stream);
                        string jsonString = reader.ReadToEnd();
                        _dictionary = JsonSerializer.Deserialize<DeviceDictionary>(jsonString, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        _logger.LogInformation($"Loaded device dictionary with {_dictionary?.Devices?.Count ?? 0} entries");
                    }
                    else
                    {
                        _logger.LogWarning($"Embedded resource '{resourceName}' not found.");
                    }
                }
            }
            catch (JsonException jsonEx)
            {
                // JsonException.LineNumber counts from zero.
                _logger.LogError(jsonEx, $"JSON Deserialization Error in devices.json at line {jsonEx.LineNumber}: {jsonEx.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load device dictionary");
            }
        }

        /// <summary>
        /// Null inputs become empty strings and all inputs are trimmed. The machine's string must
        /// contain the entry's value, not the reverse. Example: a reported model "XY-100 Pro"
        /// matches an entry "XY-100", and so does "XY-1000". An entry with an empty Manufacturer or
        /// ModelId matches any machine. When several entries match, list order decides within each
        /// preference tier.
        /// </summary>
        public DeviceInfo? IdentifyDevice(string manufacturer, string model, string cpuName)
        {
            if (_dictionary?.Devices == null) return null;

            manufacturer = manufacturer?.Trim() ?? "";
            model = model?.Trim() ?? "";
            cpuName = cpuName?.Trim() ?? "";

            // Debug Logging
            var searchMsg = $"[IdentifyDevice] Searching for: Manuf='{manufacturer}', Model='{model}', CPU='{cpuName}'";
            _logger.LogWarning(searchMsg);
            // The send is discarded rather than awaited, so identification never waits on clients.
            _ = _hubContext.Clients.All.SendAsync("ReceiveLog", searchMsg);

            var dictMsg = $"[IdentifyDevice] Dictionary contains {_dictionary.Devices.Count} entries.";
            _logger.LogWarning(dictMsg);
            _ = _hubContext.Clients.All.SendAsync("ReceiveLog", dictMsg);

            // 1. Filter by Manufacturer (contains check)
            // 2. Filter by Model (contains check)
            var potentialMatches = _dictionary.Devices.Where(d => 
                manufacturer.Contains(d.Manufacturer, StringComparison.OrdinalIgnoreCase) &&
                model.Contains(d.ModelId, StringComparison.OrdinalIgnoreCase)
            ).ToList();

            var matchMsg = $"[IdentifyDevice] Found {potentialMatches.Count} potential matches.";
            _logger.LogWarning(matchMsg);
            _ = _hubContext.Clients.All.SendAsync("ReceiveLog", matchMsg);

            if (!potentialMatches.Any()) 
            {
                return null;
            }

            // 3. Refine by CPU: look for a CPU match in CpuPattern.
            
            var exactCpuMatch = potentialMatches.FirstOrDefault(d => 
                !string.IsNullOrEmpty(d.CpuPattern) && 
                cpuName.Contains(d.CpuPattern, StringComparison.OrdinalIgnoreCase)
            );

            // The first entry whose non-empty CpuPattern occurs in the CPU name wins over any
            // generic entry.
            if (exactCpuMatch != null) return exactCpuMatch;

            // Prefer the one with empty CpuPattern (Generic)
            var genericFallback = potentialMatches.FirstOrDefault(d => string.IsNullOrEmpty(d.CpuPattern));
            if (genericFallback != null) return genericFallback;
            
            // Otherwise just take the first one
            return potentialMatches.First();
        }
        public async Task BroadcastLog(string message)
        {
            if (_hubContext != null)
            {
                await _hubContext.Clients.All.SendAsync("ReceiveLog", message);
            }
        }
    }

    /// <summary>
    /// Mirrors a JSON root of the form {"Devices": [...]}.
    /// </summary>
    public class DeviceDictionary
    {
        public List<DeviceInfo> Devices { get; set; } = new();
    }

    public class DeviceInfo
    {
        public string Manufacturer { get; set; } = "";
        public string ModelId { get; set; } = "";
        public string CommercialName { get; set; } = "";
        public string SupportUrl { get; set; } = "";
        public string ImageKey { get; set; } = "";
        /// <summary>
        /// A null or empty pattern marks the entry as generic for its manufacturer and model.
        /// </summary>
        public string? CpuPattern { get; set; }
        
        // Hardware Fallbacks
        public int? MaxGpuFreq { get; set; }
        public bool RealTested { get; set; }
        
        // Default Settings
        public TdpLimits? TdpLimits { get; set; }
        public GyroAxisMapping? GyroMapping { get; set; }
        public int ScreenRotation { get; set; }
        public bool ScreenTranspose { get; set; }
        public int? TouchWidth { get; set; }
        public int? TouchHeight { get; set; }
        public string? DefaultCombo1 { get; set; }
        public string? DefaultCombo2 { get; set; }
    }
    public class TdpLimits
    {
        public int Min { get; set; }
        public int Max { get; set; }
        public int Burst { get; set; }
        public int? UserMin { get; set; }
        public int? UserMax { get; set; }
    }
}
