/*
 * Builds a hardware and identity snapshot of the host by querying several WMI classes in turn. An
 * optional registry setting can then override manufacturer, model and CPU, and the device
 * dictionary is asked to match the result against known devices. A match replaces the model with
 * its commercial name and copies image, TDP, GPU clock, gyro, screen and touch settings into the
 * snapshot. Each probe has its own try block, so a failing query only leaves its fields at their
 * earlier values. The snapshot is cached until a caller forces a refresh, and GetMaxGpuFreq reads
 * through that cache.
 */
using System.Management;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using CoreService.Services;

namespace CoreService.Hardware;

/// <summary>
/// Holds one cached MachineInfo per service instance; every public member ends up reading or
/// rebuilding that single object.
/// </summary>
public class MachineInfoService
{
    private readonly ILogger<MachineInfoService> _logger;
    /// <summary>
    /// Null until the first GetMachineInfo call; afterwards it always points at the most recently
    /// built snapshot, even if that build failed partway.
    /// </summary>
    private Models.MachineInfo? _cachedInfo;
    /// <summary>
    /// Used twice over: as the source of known-device data and as the channel that forwards probe
    /// messages through BroadcastLog.
    /// </summary>
    private readonly DeviceDictionaryService _deviceDictionary;

    public MachineInfoService(ILogger<MachineInfoService> logger, DeviceDictionaryService deviceDictionary)
    {
        _logger = logger;
        _deviceDictionary = deviceDictionary;
    }

    public Models.MachineInfo GetMachineInfo(bool forceRefresh = false)
    {
        // Returns the same instance on repeat calls, so callers share and can see one another's
        // edits to it; pass forceRefresh to rebuild.
        if (_cachedInfo != null && !forceRefresh) return _cachedInfo;

        // Assigned before probing starts, so if the outer catch fires, the partly filled object is
        // cached and returned, and later calls reuse it until forceRefresh is passed.
        _cachedInfo = new Models.MachineInfo();

        try
        {
            // CPU Info
            try 
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, MaxClockSpeed FROM Win32_Processor");
                // On a multi-socket machine each processor row overwrites the last, so the final
                // row's name and clock win.
                foreach (ManagementObject obj in searcher.Get())
                {
                    _cachedInfo.CpuModel = obj["Name"]?.ToString() ?? "Unknown CPU";
                    if (obj["MaxClockSpeed"] != null)
                    {
                        // MaxClockSpeed is reported in MHz; it is only set when present, so a
                        // missing value keeps the snapshot's existing value.
                        _cachedInfo.MaxCpuFreq = Convert.ToInt32(obj["MaxClockSpeed"]);
                    }
                }
            }
            catch (Exception ex) 
            { 
                _logger.LogError(ex, "WMI Error: Win32_Processor"); 
                _deviceDictionary.BroadcastLog($"[Error] WMI Win32_Processor: {ex.Message}");
            }

            // GPU Info
            try 
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
                var gpus = new List<(string Name, ulong Ram)>();

                foreach (ManagementObject obj in searcher.Get())
                {
                    string name = obj["Name"]?.ToString() ?? "";
                    string msg = $"[WMI] Found GPU: {name}";
                    _logger.LogWarning(msg); // Force visibility
                    _deviceDictionary.BroadcastLog(msg);

                    // Adapters whose names contain any of these substrings are skipped,
                    // case-insensitively, before ranking; they are still logged above.
                    if (name.Contains("Virtual", StringComparison.OrdinalIgnoreCase) || 
                        name.Contains("Remote", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase))
                        continue;
                    
                    ulong ram = 0;
                    // AdapterRAM is in bytes and stays 0 when absent, which later leaves
                    // GpuMemoryGB untouched.
                    if (obj["AdapterRAM"] != null) ram = Convert.ToUInt64(obj["AdapterRAM"]);

                    _logger.LogWarning($"[WMI] GPU {name} VRAM: {ram}"); // Force visibility
                    gpus.Add((name, ram));
                }

                // Ranks names by the first vendor substring they contain (3, 2, 1, else 0);
                // OrderByDescending is stable, so ties keep WMI order. For example, adapters
                // listed as a rank-1 name then a rank-2 name give the rank-2 one.
                var bestGpu = gpus.OrderByDescending(g => 
                    g.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? 3 : 
                    g.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? 2 :
                    g.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? 1 : 0
                ).FirstOrDefault();

                // FirstOrDefault on an empty list yields the default tuple (null name, 0), whereas
                // any collected entry has at least an empty-string name, so this comparison only
                // fails when no adapter survived the filter.
                if (bestGpu != default)
                {
                    _cachedInfo.GpuModel = bestGpu.Name;
                    // Bytes to GiB at one decimal: 4294967296 / 1024 / 1024 / 1024 = 4.0.
                    if (bestGpu.Ram > 0) _cachedInfo.GpuMemoryGB = Math.Round(bestGpu.Ram / 1024.0 / 1024.0 / 1024.0, 1);
                }
            }
            catch (Exception ex) 
            { 
                _logger.LogError(ex, "WMI Error: Win32_VideoController"); 
                _deviceDictionary.BroadcastLog($"[Error] WMI Win32_VideoController: {ex.Message}");
            }

            try 
            {
                using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // TotalVisibleMemorySize is in kilobytes; for example 16658796 KB / 1024 /
                    // 1024 ≈ 15.887, stored as 15.9.
                    ulong kb = Convert.ToUInt64(obj["TotalVisibleMemorySize"]);
                    double gb = kb / 1024.0 / 1024.0;
                    _cachedInfo.MemoryGB = Math.Round(gb, 1);
                }
            }
            catch (Exception ex) 
            { 
                _logger.LogError(ex, "WMI Error: Win32_OperatingSystem"); 
                _deviceDictionary.BroadcastLog($"[Error] WMI Win32_OperatingSystem: {ex.Message}");
            }

            // Manufacturer & Model
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    int count = 0;
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        count++;
                        var manuf = obj["Manufacturer"]?.ToString();
                        var model = obj["Model"]?.ToString();
                        _logger.LogWarning($"[WMI] Win32_ComputerSystem: Manuf='{manuf}', Model='{model}'");
                        _deviceDictionary.BroadcastLog($"[WMI] Win32_ComputerSystem: Manuf='{manuf}', Model='{model}'");

                        // Blank or whitespace-only WMI values are ignored, so they never overwrite
                        // whatever the snapshot already held.
                        if (!string.IsNullOrWhiteSpace(manuf)) _cachedInfo.Manufacturer = manuf;
                        if (!string.IsNullOrWhiteSpace(model)) _cachedInfo.Model = model;
                    }
                    
                    // An empty result raises no exception, so it is logged here to tell it apart
                    // from a query failure.
                    if (count == 0) 
                    {
                        _logger.LogWarning("[WMI] Win32_ComputerSystem returned NO items.");
                        _deviceDictionary.BroadcastLog("[WMI] Win32_ComputerSystem returned NO items.");
                    }
                }
            }
            catch (Exception ex) 
            { 
                _logger.LogError(ex, "WMI Error: Win32_ComputerSystem"); 
                _deviceDictionary.BroadcastLog($"[Error] WMI Win32_ComputerSystem: {ex.Message}");
            }

            try
            {
                // The baseboard fallback runs only when either field still contains the text
                // "Unknown"; its Product value fills Model.
                if (_cachedInfo.Manufacturer.Contains("Unknown") || _cachedInfo.Model.Contains("Unknown"))
                {
                    _logger.LogWarning("[WMI] Falling back to Win32_BaseBoard...");
                    _deviceDictionary.BroadcastLog("[WMI] Falling back to Win32_BaseBoard...");
                    using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            var manuf = obj["Manufacturer"]?.ToString();
                            var prod = obj["Product"]?.ToString();
                            _logger.LogWarning($"[WMI] Win32_BaseBoard: Manuf='{manuf}', Product='{prod}'");
                            _deviceDictionary.BroadcastLog($"[WMI] Win32_BaseBoard: Manuf='{manuf}', Product='{prod}'");
                            // Each field is filled only while it still reads as unknown, so a good
                            // value from Win32_ComputerSystem is never replaced by a baseboard
                            // value.
                            if (_cachedInfo.Manufacturer.Contains("Unknown") && !string.IsNullOrWhiteSpace(manuf)) _cachedInfo.Manufacturer = manuf;
                            if (_cachedInfo.Model.Contains("Unknown") && !string.IsNullOrWhiteSpace(prod)) _cachedInfo.Model = prod;
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                _logger.LogError(ex, "WMI Error: Win32_BaseBoard");
                _deviceDictionary.BroadcastLog($"[Error] WMI Win32_BaseBoard: {ex.Message}");
            }

            // Check for Custom Machine Simulation (Registry)
            try
            {
                // Opens the 64-bit view explicitly, so the same key is read whether this process
                // runs as 32- or 64-bit.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\ZENMELIN.Projects"))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("EnableCustomMachine");
                        // Only an integer value of exactly 1 enables the override; a string "1" or
                        // any other number leaves the WMI results in place.
                        if (val is int i && i == 1)
                        {
                            var manuf = key.GetValue("Manufacturer")?.ToString();
                            var model = key.GetValue("Model")?.ToString();
                            var proc = key.GetValue("Processor")?.ToString();

                            // Empty override values are skipped field by field, so a partial
                            // override keeps WMI data for the rest; because this runs before
                            // identification, the overridden values drive the dictionary lookup.
                            if (!string.IsNullOrEmpty(manuf)) _cachedInfo.Manufacturer = manuf;
                            if (!string.IsNullOrEmpty(model)) _cachedInfo.Model = model;
                            if (!string.IsNullOrEmpty(proc)) _cachedInfo.CpuModel = proc;

                            _cachedInfo.IsCustom = true;
                            _cachedInfo.RealTested = true; // Assume fully compatible for testing purposes
                            _logger.LogWarning($"[Custom] Simulating Machine: {_cachedInfo.Manufacturer} {_cachedInfo.Model} ({_cachedInfo.CpuModel})");
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to check Registry for custom machine simulation"); }

            // Device Identification Logic (Nested Dictionary)
            var deviceInfo = _deviceDictionary.IdentifyDevice(_cachedInfo.Manufacturer, _cachedInfo.Model, _cachedInfo.CpuModel);

            // Enforce realTested flag
            if (deviceInfo != null && !deviceInfo.RealTested)
            {
                // Entries not marked as really tested are dropped here, so the machine goes down
                // the generic branch exactly as if it had not been matched.
                _logger.LogWarning($"Device {deviceInfo.CommercialName} identified but RealTested=false. Ignoring dictionary entry.");
                deviceInfo = null; // Treat as unknown/generic
            }

            if (deviceInfo != null)
            {
                _logger.LogInformation($"Device Identified: {deviceInfo.CommercialName}");
                // Model is replaced by the commercial name before image naming and the device-type
                // check below, so both work on the dictionary name rather than the WMI model.
                _cachedInfo.Model = deviceInfo.CommercialName;
                _cachedInfo.SupportUrl = deviceInfo.SupportUrl;
                
                // Use dictionary key if available (e.g. GPD_WIN_MAX_2), otherwise sanitize CommercialName
                if (!string.IsNullOrEmpty(deviceInfo.ImageKey))
                {
                    _cachedInfo.ImagePath = $"{deviceInfo.ImageKey}.png"; // PNG for transparency
                }
                else
                {
                    // Manufacturer comes from WMI or the override, while Model is already the
                    // commercial name at this point.
                    string cleanMan = SanitizeFilename(_cachedInfo.Manufacturer);
                    string cleanMod = SanitizeFilename(_cachedInfo.Model);
                    _cachedInfo.ImagePath = $"{cleanMan}_{cleanMod}.png";
                }

                _cachedInfo.RealTested = true; // Confirmed by dictionary
                
                // Apply TDP Limits
                if (deviceInfo.TdpLimits != null)
                {
                    _cachedInfo.MinTdp = deviceInfo.TdpLimits.Min;
                    _cachedInfo.MaxTdp = deviceInfo.TdpLimits.Max;
                    _cachedInfo.BurstTdp = deviceInfo.TdpLimits.Burst;
                    // When the entry gives no user bounds, the user range defaults to the full
                    // hardware range, e.g. Min 5 and Max 30 with no user values give UserMin 5 and
                    // UserMax 30.
                    _cachedInfo.UserMinTdp = deviceInfo.TdpLimits.UserMin ?? deviceInfo.TdpLimits.Min; // Default to Min if not set
                    _cachedInfo.UserMaxTdp = deviceInfo.TdpLimits.UserMax ?? deviceInfo.TdpLimits.Max; // Default to Max if not set
                    _logger.LogInformation($"Applied Dynamic TDP Limits: Min={_cachedInfo.MinTdp}, Max={_cachedInfo.MaxTdp}, Burst={_cachedInfo.BurstTdp}");
                }

                // Apply GPU Freq
                if (deviceInfo.MaxGpuFreq.HasValue)
                {
                    _cachedInfo.MaxGpuFreq = deviceInfo.MaxGpuFreq.Value;
                    _logger.LogInformation($"Applied Max GPU Freq from Dictionary: {_cachedInfo.MaxGpuFreq} MHz");
                }

                // Apply Gyro Mapping
                if (deviceInfo.GyroMapping != null)
                {
                    _cachedInfo.GyroMapping = deviceInfo.GyroMapping;
                    _logger.LogInformation("Applied Default Gyro Mapping from Device Dictionary");
                }

                // Apply Screen Rotation
                if (deviceInfo.ScreenRotation != 0)
                {
                    // Zero means no rotation in the entry, so the snapshot's existing value is
                    // only overwritten by a non-zero angle.
                    _cachedInfo.ScreenRotation = deviceInfo.ScreenRotation;
                    _logger.LogInformation($"Applied Screen Rotation: {_cachedInfo.ScreenRotation} degrees");
                }

                // Apply Screen Transpose
                if (deviceInfo.ScreenTranspose)
                {
                    _cachedInfo.ScreenTranspose = true;
                    _logger.LogInformation($"Applied Screen Transpose: True");
                }

                // Apply Explicit Touch Resolution
                if (deviceInfo.TouchWidth.HasValue && deviceInfo.TouchHeight.HasValue)
                {
                    // Both dimensions must be present; an entry with only one leaves touch
                    // resolution unset.
                    _cachedInfo.TouchWidth = deviceInfo.TouchWidth;
                    _cachedInfo.TouchHeight = deviceInfo.TouchHeight;
                    _logger.LogInformation($"Applied Explicit Touch Resolution: {_cachedInfo.TouchWidth}x{_cachedInfo.TouchHeight}");
                }
            }
            else
            {
                // Standard PNG naming for unknown
                string cleanMan = SanitizeFilename(_cachedInfo.Manufacturer);
                // Unknown machines get an image name built from raw manufacturer and model, e.g.
                // "Acme Corp" and "Model X" give "Acme_Corp_Model_X.png".
                string cleanMod = SanitizeFilename(_cachedInfo.Model);
                _cachedInfo.ImagePath = $"{cleanMan}_{cleanMod}.png";
            }

            // Determine Device Type
            if (_cachedInfo.Model.Contains("GPD") || _cachedInfo.Manufacturer.Contains("GPD")) _cachedInfo.DeviceType = "Handheld";
            else if (System.Text.RegularExpressions.Regex.IsMatch(_cachedInfo.CpuModel, @"\d(U|H|HX)\b")) _cachedInfo.DeviceType = "Laptop";
            else _cachedInfo.DeviceType = "Desktop";

            // The device-type test above is case-sensitive on the vendor text; otherwise the CPU
            // name decides, e.g. "Model 1234H" matches a digit followed by H at a word boundary
            // and gives Laptop, while "Model 1234" gives Desktop.
            _logger.LogInformation($"Machine Info: {_cachedInfo.Manufacturer} {_cachedInfo.Model}, {_cachedInfo.CpuModel}, Image: {_cachedInfo.ImagePath}");
        }
        catch (Exception ex) { _logger.LogError(ex, "Failed to get machine info"); }

        return _cachedInfo;
    }

    /// <summary>
    /// Turns spaces into underscores and then keeps only letters, digits, hyphens and underscores,
    /// e.g. "Foo Bar (2)" becomes "Foo_Bar_2".
    /// </summary>
    private string SanitizeFilename(string name)
    {
        // Null or empty input maps to "Unknown", but a name made only of dropped characters, such
        // as "()", returns an empty string.
        if (string.IsNullOrEmpty(name)) return "Unknown";
        // Replace spaces with underscores
        name = name.Replace(" ", "_");
        // Remove invalid chars
        var sb = new System.Text.StringBuilder();
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The machine's maximum GPU clock in MHz, or 2000 when machine info gives none.
    /// </summary>
    public int GetMaxGpuFreq()
    {
        // Passing false reuses the cached snapshot, so the first call here runs the full probe
        // when nothing has been built yet.
        var maxGpuFreq = GetMachineInfo(false).MaxGpuFreq;
        return maxGpuFreq > 0 ? maxGpuFreq : 2000;
    }

    public async Task BroadcastLog(string message)
    {
        // Forwards to the dictionary service so callers of this class can reach the same log
        // channel that the probe messages use.
        await _deviceDictionary.BroadcastLog(message);
    }
}
