/*
 * Monitors and tunes an AMD processor's power: it reads sensors through LibreHardwareMonitor, sets
 * and reads back power limits by running ryzenadj.exe, switches the Windows processor boost with
 * powercfg, and passes fan mode to FanControlService. InitializeAsync must run first, because it
 * opens the shared Computer that GetTelemetryAsync and DebugSensorsAsync walk; Dispose closes it.
 * Every ryzenadj run goes through RunRyzenAdjAsync, which admits one process at a time, and the
 * limit setters clamp their input against the TDP range MachineInfoService reports before they
 * build arguments. GetTelemetryAsync takes a snapshot from LibreHardwareMonitor, then fills
 * missing temperatures from WMI thermal zones, then from a cached ryzenadj reading refreshed in
 * the background, and finally by copying the CPU temperature to the GPU.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CoreService.Models;
using CoreService.Helpers;

using System.Management;
using LibreHardwareMonitor.Hardware;
using Microsoft.Extensions.Logging;

namespace CoreService.Hardware
{
    /// <summary>
    /// The class name ends in "Controller", so this attribute keeps ASP.NET Core MVC from
    /// discovering it as a web controller.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.NonController]
    public class HardwareController : IHardwareController, IDisposable
    {
        private readonly ILogger<HardwareController> _logger;
        private readonly MachineInfoService _machineInfoService;
        private readonly FanControlService _fanControlService;
        /// <summary>
        /// Shared by InitializeAsync, DebugSensorsAsync, GetTelemetryAsync and Dispose; it must be
        /// opened by InitializeAsync before its Hardware list holds anything.
        /// </summary>
        private readonly Computer _computer;

        // RyzenAdj Cache & State
        private float _cachedRyzenCpu = 0;
        /// <summary>
        /// Written only by the background read in ReadRyzenAdjSensorsAsync and returned as is by
        /// later calls; both values start at 0, so the first calls report no reading.
        /// </summary>
        private float _cachedRyzenGpu = 0;
        /// <summary>
        /// Set before the background read starts and cleared in its finally block, so at most one
        /// refresh is started while one is still running.
        /// </summary>
        private bool _isRyzenReading = false;
        private DateTime _lastRyzenAdjCall = DateTime.MinValue;
        private readonly TimeSpan _ryzenAdjCooldown = TimeSpan.FromMilliseconds(500); // 2Hz heavily cached, but enough for live HUD
        private readonly object _ryzenLock = new object();
        /// <summary>
        /// Moved forward only when ryzenadj returned some output, so an empty run leaves the cache
        /// stale and the next call after the flag clears tries again.
        /// </summary>
        private DateTime _lastRyzenReadTime = DateTime.MinValue;
        /// <summary>
        /// Held by RunRyzenAdjAsync around each process run, so limit writes, GPU clock writes and
        /// "-i" reads never overlap.
        /// </summary>
        private readonly SemaphoreSlim _ryzenSemaphore = new SemaphoreSlim(1, 1);
        // One powercfg run at a time, and only for a boost value other than the one last set.
        private readonly SemaphoreSlim _boostSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until the first successful change, so the first SetCpuBoostAsync call always runs
        /// powercfg whichever value it asks for.
        /// </summary>
        private bool? _appliedBoost;

        public HardwareController(ILogger<HardwareController> logger, MachineInfoService machineInfoService, FanControlService fanControlService)
        {
            _logger = logger;
            _machineInfoService = machineInfoService;
            _fanControlService = fanControlService;
            // Network and storage hardware are left off; only the CPU, GPU, memory, motherboard,
            // controller and battery groups are polled on each update.
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsBatteryEnabled = true,
                IsNetworkEnabled = false,
                IsStorageEnabled = false
            };
        }

        public Task InitializeAsync()
        {
            // A failure while opening is logged rather than thrown, so the service keeps running;
            // the ryzenadj check below runs in either case.
            _logger.LogInformation("Initializing Hardware Controller...");
            try 
            {
                _computer.Open();
                _logger.LogInformation("LibreHardwareMonitor initialized successfully");

                foreach (var hardware in _computer.Hardware)
                {
                    // Each device is updated once here so the logged sensor values are real
                    // readings rather than empty.
                    hardware.Update();
                    _logger.LogInformation($"[LHM] Hardware found: {hardware.Name} ({hardware.HardwareType})");
                    
                    foreach (var sensor in hardware.Sensors)
                    {
                         _logger.LogInformation($"   - Sensor: {sensor.Name} ({sensor.SensorType}) Value: {sensor.Value}");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize LibreHardwareMonitor. Run as Administrator.");
            }

            // A missing ryzenadj.exe only produces a warning; later calls still try to run it and
            // fail inside RunRyzenAdjAsync.
            if (!File.Exists(RyzenAdjPath))
            {
                _logger.LogWarning($"ryzenadj.exe not found at {System.IO.Path.GetFullPath(RyzenAdjPath)}. TDP control will fail.");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Updates every top-level device and sends one line per device and per sensor both to the
        /// log, at warning level, and to the broadcast log; an exception stops the listing and its
        /// message is broadcast.
        /// </summary>
        public async Task DebugSensorsAsync()
        {
            try
            {
                await _machineInfoService.BroadcastLog("[LHM] Debugging Sensors...");
                foreach (var hardware in _computer.Hardware)
                {
                    hardware.Update();
                    var msg = $"[LHM] Hardware: {hardware.Name} ({hardware.HardwareType})";
                    _logger.LogWarning(msg);
                    await _machineInfoService.BroadcastLog(msg);

                    foreach (var sensor in hardware.Sensors)
                    {
                         var sensorMsg = $"   - {sensor.Name} ({sensor.SensorType}) = {sensor.Value}";
                         _logger.LogWarning(sensorMsg);
                         await _machineInfoService.BroadcastLog(sensorMsg);
                    }
                }
                await _machineInfoService.BroadcastLog("[LHM] Debugging Complete.");
            }
            catch (Exception ex)
            {
                 _logger.LogError(ex, "Error debugging sensors");
                 await _machineInfoService.BroadcastLog($"[LHM] Error: {ex.Message}");
            }
        }

        public void Dispose()
        {
            _computer.Close();
        }

        /// <summary>
        /// ryzenadj.exe is expected next to the running program, in the application base directory.
        /// </summary>
        private string RyzenAdjPath => System.IO.Path.Combine(AppContext.BaseDirectory, "ryzenadj.exe");

        /// <summary>
        /// The single value in watts becomes milliwatts for all three limits, so 15 W sends STAPM,
        /// fast and slow of 15000, with no APU limit, and then goes through the same clamping as
        /// any other call.
        /// </summary>
        public async Task SetTdpAsync(int watts)
        {
            // Legacy support: simple TDP
            // Maps to STAPM (Long) mostly
            int mW = watts * 1000;
            await SetPowerLimitsAsync(mW, mW, mW, 0);
        }

        private DateTime _lastRyzenAdjAttempt = DateTime.MinValue;

        /// <summary>
        /// All limits are in milliwatts. Each limit is first held inside the machine's reported
        /// range, then slow and fast are raised so that STAPM &lt;= slow &lt;= fast; the raises run
        /// after the caps, so the ordering wins over them.
        /// </summary>
        public async Task SetPowerLimitsAsync(int stapm, int fast, int slow, int apuLimit = 0)
        {
            // BIOS LOCK FIX: Checks if BIOS exists but is unreadable (0).
            // If so, applies FORCE unlock limits.
            var info = _machineInfoService.GetMachineInfo(false);
            // Both the STAPM cap and the slow cap are taken from MaxTdp, while only fast gets the
            // separate burst cap.
            int bMax = info.MaxTdp;
            int bSlow = info.MaxTdp;
            int bBurst = info.BurstTdp; // Boost limit
            int bMin = info.MinTdp;

            // 1. Force Unlock Logic
            // If BIOS reported 0 (Locked), use default limits.
            if (bMax == 0) bMax = 15000;
            if (bSlow == 0) bSlow = 15000;
            if (bBurst == 0) bBurst = 18000;
            if (bMin == 0) bMin = 5000;

            // 2. Apply Clamping (Safety)
            if (stapm > bMax) stapm = bMax;
            if (slow > bSlow) slow = bSlow;
            if (fast > bBurst) fast = bBurst;

            if (stapm < bMin) stapm = bMin;
            if (slow < bMin) slow = bMin;
            if (fast < bMin) fast = bMin;
            
            // *** CRITICAL HIERARCHY ENFORCEMENT ***
            // AMD CPUs require STAPM <= Slow <= Fast
            // If any violation occurs, clamp to prevent invalid state
            if (slow < stapm) {
                Helpers.TdpDebugLogger.Log($"[Hardware] WARNING: Slow ({slow}) < STAPM ({stapm}), clamping Slow = STAPM");
                slow = stapm;
            }
            if (fast < slow) {
                Helpers.TdpDebugLogger.Log($"[Hardware] WARNING: Fast ({fast}) < Slow ({slow}), clamping Fast = Slow");
                fast = slow;
            }
            if (stapm > slow || slow > fast) {
                 Helpers.TdpDebugLogger.Log($"[Hardware] ERROR: Hierarchy violation detected! STAPM:{stapm} Slow:{slow} Fast:{fast}");
                 // Force correct order
                 if (stapm > slow) slow = stapm;
                 if (slow > fast) fast = slow;
            }
            
            // APU Limit Safety
            if (apuLimit > 0)
            {
                if (apuLimit > bBurst + 5000) apuLimit = bBurst + 5000;
                if (apuLimit < fast) {
                     Helpers.TdpDebugLogger.Log($"[Hardware] WARNING: APU ({apuLimit}) < Fast ({fast}), clamping APU = Fast");
                     apuLimit = fast;
                }
            }

            // Apply
            Helpers.TdpDebugLogger.Log($"[Hardware] Applying Limits (Safe) -> STAPM: {stapm}, Fast: {fast}, Slow: {slow}, APU: {apuLimit}");

            // The three limits always go out together in one ryzenadj run; the APU value is passed
            // as the slow PPT limit only when positive.
            string args = $"--stapm-limit={stapm} --fast-limit={fast} --slow-limit={slow}";
            if (apuLimit > 0) {
                args += $" --slow-ppt-limit={apuLimit}";
            }

            // The returned output is discarded, so a failed run is visible only in the logs.
            await RunRyzenAdjAsync(args);
        }

        /// <summary>
        /// Sets Windows' processor boost mode (PERFBOOSTMODE) of the active power scheme, on AC and
        /// on battery, then re-applies the scheme: 2 (Aggressive, Windows' own default) turns the
        /// boost on, 0 (Disabled) turns it off. The modes call this each time they apply their
        /// limits: a value already set runs nothing.
        /// </summary>
        public async Task SetCpuBoostAsync(bool enabled)
        {
            // Taking the semaphore before the comparison makes two overlapping calls run powercfg
            // at most once for the same value.
            await _boostSemaphore.WaitAsync();
            try
            {
                if (_appliedBoost == enabled) return;
                _logger.LogInformation($"SetCpuBoostAsync: {enabled}");
                Helpers.TdpDebugLogger.Log($"[Hardware] SetCpuBoostAsync: {enabled}");
                int boostMode = enabled ? 2 : 0;
                // The three powercfg runs happen off the calling thread in a fixed order: AC
                // value, battery value, then re-activating the current scheme so the new values
                // take effect.
                await Task.Run(() =>
                {
                    foreach (var args in new[] { $"/setacvalueindex scheme_current sub_processor PERFBOOSTMODE {boostMode}",
                        $"/setdcvalueindex scheme_current sub_processor PERFBOOSTMODE {boostMode}", "/setactive scheme_current" })
                        ProcessHelper.RunCommand("powercfg", args);
                });
                // Recorded only after the runs return; if the Task.Run throws, the exception
                // reaches the caller and the old value stays, so the next call tries again.
                _appliedBoost = enabled;
            }
            finally
            {
                _boostSemaphore.Release();
            }
        }

        public async Task SetGpuFrequencyAsync(int freq)
        {
            // --gfx-clk is only supported on newer APUs. 
            // Fallback does nothing or returns error if unsupported.
            string args = $"--gfx-clk={freq}";
            // The frequency is passed through with no range check, and the output is not used.
            await RunRyzenAdjAsync(args);
        }

        /// <summary>
        /// Auto hands the fan back to the embedded controller, the other modes take manual control.
        /// A curve is not supported and is ignored.
        /// </summary>
        public Task SetFanControlAsync(FanControlMode mode, CoreService.Models.FanCurve? curve = null)
        {
             _logger.LogInformation($"Setting Fan Control Mode: {mode}");
            // Only the mode decides the outcome: Auto passes false, every other mode passes true.
            _fanControlService.SetFanControlMode(mode != FanControlMode.Auto);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Never waits for ryzenadj: it returns the values held before this call and, at most,
        /// starts a refresh whose results show up on a later call.
        /// </summary>
        public async Task<(float Cpu, float Gpu)> ReadRyzenAdjSensorsAsync()
        {
            // "Cache First" strategy:
            // Return cached values IMMEDIATELY to avoid blocking UI.
            // Trigger background update if cache is stale.

            float returnCpu = _cachedRyzenCpu;
            float returnGpu = _cachedRyzenGpu;

            // Trigger async update if cache is old (> 2s) AND not already reading
            if ((DateTime.Now - _lastRyzenReadTime).TotalMilliseconds > 2000 && !_isRyzenReading)
            {
                 _isRyzenReading = true;
                 // Fire and forget
                 _ = Task.Run(async () => 
                 {
                     try
                     {
                         // Goes through RunRyzenAdjAsync, so a refresh can wait behind a limit
                         // write already in progress.
                         var output = await RunRyzenAdjAsync("-i");
                         if (!string.IsNullOrEmpty(output))
                         {
                             // Pattern: THM VALUE CORE  |  42.16
                             var matchCpu = Regex.Match(output, @"THM VALUE CORE\s*\|\s*([\d\.]+)", RegexOptions.IgnoreCase);
                             // Parsing uses the invariant culture so the decimal point in "42.16"
                             // is read the same on any system locale.
                             if (matchCpu.Success && float.TryParse(matchCpu.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float cpuVal))
                             {
                                 // A matched CPU value replaces the cache even when it is 0,
                                 // unlike the GPU value below.
                                 _cachedRyzenCpu = cpuVal;
                             }

                             // GPU / dGPU Pattern
                             float gpuVal = 0;
                             var matchDgpu = Regex.Match(output, @"STT VALUE dGPU\s*\|\s*([\d\.]+)", RegexOptions.IgnoreCase);
                             if (matchDgpu.Success && float.TryParse(matchDgpu.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float dgpuVal))
                             {
                                 gpuVal = dgpuVal;
                             }
                             //如果 dGPU 没读到，尝试 APU
                             if (gpuVal == 0)
                             {
                                 var matchApu = Regex.Match(output, @"STT VALUE APU\s*\|\s*([\d\.]+)", RegexOptions.IgnoreCase);
                                 if (matchApu.Success && float.TryParse(matchApu.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float apuVal))
                                 {
                                     gpuVal = apuVal;
                                 }
                             }

                             // The GPU cache is replaced only by a positive reading, so when
                             // neither the dGPU nor the APU line matches, the previous value is
                             // kept.
                             if (gpuVal > 0)
                             {
                                 _cachedRyzenGpu = gpuVal;
                             }

                             _lastRyzenReadTime = DateTime.Now;
                         }
                     }
                     catch (Exception ex)
                     {
                         _logger.LogError(ex, "Error updating RyzenAdj sensor cache");
                     }
                     finally
                     {
                         // Cleared even after an exception, so a failed refresh does not block
                         // later ones.
                         _isRyzenReading = false;
                     }
                 });
            }
            
            return (returnCpu, returnGpu);
        }

        /// <summary>
        /// Returns the current STAPM limit in milliwatts, or 0 when ryzenadj gave no output, the
        /// line is missing, the number does not parse, or the run threw.
        /// </summary>
        public async Task<int> ReadTdpLimitAsync()
        {
            try
            {
                var output = await RunRyzenAdjAsync("-i");
                _logger.LogInformation($"[Hardware] ReadTdpLimit Raw Output: {output}");

                if (string.IsNullOrEmpty(output)) return 0;

                // Parse "STAPM LIMIT  |  18.00"
                var match = Regex.Match(output, @"STAPM LIMIT\s*\|\s*([\d\.]+)", RegexOptions.IgnoreCase);
                if (match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double watts))
                {
                    // Watts to milliwatts: "18.00" gives 18000; the cast truncates any fraction
                    // below one milliwatt.
                    int mw = (int)(watts * 1000);
                    _logger.LogInformation($"[Hardware] Parsed STAPM LIMIT: {watts}W -> {mw}mW");
                    return mw; 
                }
                if (!match.Success) _logger.LogWarning("[Hardware] Could not parse STAPM LIMIT from output.");
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to read TDP limit"); }
            
            return 0;
        }

        /// <summary>
        /// Serialises every ryzenadj run and returns its standard output; an exception from the run
        /// gives an empty string instead of being thrown.
        /// </summary>
        private async Task<string> RunRyzenAdjAsync(string arguments)
        {
            // GLOBAL LOCK to prevent FFI Access Violation crashes
            await _ryzenSemaphore.WaitAsync();
            try
        {
            // OPTIMIZATION: Run process wait on background thread to avoid blocking async/await context if RunCommand blocks
            return await Task.Run(() =>
            {
                // A run is given 2000 ms before the helper gives up on it.
                var (exitCode, output, error) = ProcessHelper.RunCommand(RyzenAdjPath, arguments, timeoutMs: 2000); // Reduced timeout for speed

                // Any other non-zero exit is logged as an error, yet its output is still returned
                // to the caller.
                if (exitCode != 0 && exitCode != -1073741819 && exitCode != 3221225477) // Ignore known crash codes
                {
                    _logger.LogError($"ryzenadj failed with exit code {exitCode}. Error: {error}");
                    return output;
                }
                
                // The two codes logged as an access violation are treated as non-fatal: a warning
                // is written and whatever output exists is returned.
                if (exitCode == -1073741819 || exitCode == 3221225477)
                {
                    _logger.LogWarning($"ryzenadj exited with code {exitCode} (Access Violation). Output might be empty. Raw Output: {output}");
                }
                else
                {
                    _logger.LogInformation($"ryzenadj applied settings successfully. Output: {output}");
                    TdpDebugLogger.Log($"[Hardware] ryzenadj success. Output: {output}");
                }
                return output;
            });
            }
            catch (Exception ex)
            {
                 _logger.LogError(ex, "Error running ryzenadj");
                 TdpDebugLogger.Log($"[Hardware] ryzenadj EXCEPTION: {ex.Message}");
                 return "";
            }
            finally
            {
                // Released in finally, so a thrown run or a non-zero exit never leaves the
                // semaphore held.
                _ryzenSemaphore.Release();
            }
        }


        /// <summary>
        /// Limits the "LHM successfully reading sensors" message to at most one per 60 seconds.
        /// </summary>
        DateTime _lastLhmSuccessLog = DateTime.MinValue;

        /// <summary>
        /// Each call refreshes all hardware, then fills a new snapshot; a field no source could
        /// supply stays 0, and the fallbacks treat 0 as missing.
        /// </summary>
        public async Task<HardwareTelemetry> GetTelemetryAsync()
        {
            var telemetry = new HardwareTelemetry();
            int coreClocks = 0;

            try
            {
                // OPTIMIZATION: Measure LHM update time
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The visitor updates every device and its sub-devices before any sensor is read;
                // a pass over 100 ms is logged as slow.
                _computer.Accept(new UpdateVisitor());
                sw.Stop();
                if (sw.ElapsedMilliseconds > 100) _logger.LogWarning($"Slow LHM UpdateVisitor: {sw.ElapsedMilliseconds}ms");

                foreach (var hardware in _computer.Hardware)
                {
                    if (hardware.HardwareType == HardwareType.Cpu)
                    {
                        foreach (var sensor in hardware.Sensors)
                        {
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                // A Tctl or Tdie sensor always overwrites the CPU temperature, the
                                // last one seen winning; Core or Package sensors only fill it
                                // while it is still 0, so the first non-zero one of those is kept.
                                if (sensor.Name.Contains("Tctl") || sensor.Name.Contains("Tdie")) 
                                    telemetry.CpuTemp = sensor.Value ?? 0;
                                else if (telemetry.CpuTemp == 0 && (sensor.Name.Contains("Core") || sensor.Name.Contains("Package")))
                                    telemetry.CpuTemp = Math.Max(telemetry.CpuTemp, sensor.Value ?? 0);
                            }
                            else if (sensor.SensorType == SensorType.Load && sensor.Name.Contains("Total"))
                            {
                                telemetry.CpuUsage = sensor.Value ?? 0;
                            }
                            else if (sensor.SensorType == SensorType.Power && sensor.Name.Contains("Package"))
                            {
                                telemetry.CpuPower = sensor.Value ?? 0;
                            }
                            // Average Core Clock
                            else if (sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Core"))
                            {
                                // Zero clock readings are skipped and do not increase the count,
                                // so idle or sleeping cores do not pull the mean down.
                                var val = sensor.Value ?? 0;
                                // The mean of the core clocks read so far: 3000, 3000, 4000 gives
                                // 3333.
                                if (val > 0) telemetry.CpuClock += (val - telemetry.CpuClock) / ++coreClocks;
                            }
                        }
                    }
                    else if (hardware.HardwareType == HardwareType.Battery)
                    {
                        // For each battery sensor type the last sensor listed wins; the level is
                        // truncated to a whole percent.
                        foreach (var sensor in hardware.Sensors)
                        {
                            if (sensor.SensorType == SensorType.Power) 
                                telemetry.BatteryPower = sensor.Value ?? 0;

                            if (sensor.SensorType == SensorType.Energy)
                                telemetry.BatteryEnergy = sensor.Value ?? 0; // Wh

                            if (sensor.SensorType == SensorType.Voltage) 
                                telemetry.BatteryVoltage = sensor.Value ?? 0;

                            if (sensor.SensorType == SensorType.Level) 
                                telemetry.BatteryPercent = (int)(sensor.Value ?? 0);
                        }
                    }
                    else if (hardware.HardwareType == HardwareType.GpuNvidia || hardware.HardwareType == HardwareType.GpuAmd)
                    {
                        foreach (var sensor in hardware.Sensors)
                        {
                            // GPU Temp (VR SoC often better than Edge for D3D9)
                            if (sensor.SensorType == SensorType.Temperature)
                            {
                                // Among VR SoC, Hot Spot and Edge sensors the highest is kept; any
                                // other temperature sensor is used only while nothing else has set
                                // a value.
                                if (sensor.Name.Contains("VR SoC") || sensor.Name.Contains("Hot Spot") || sensor.Name.Contains("Edge")) 
                                    telemetry.GpuTemp = Math.Max(telemetry.GpuTemp, sensor.Value ?? 0);
                                else if (telemetry.GpuTemp == 0)
                                    telemetry.GpuTemp = sensor.Value ?? 0;
                            }
                            
                            // GPU Core Load
                            if (sensor.SensorType == SensorType.Load && sensor.Name.Contains("Core"))
                            {
                                telemetry.GpuUsage = sensor.Value ?? 0;
                            }

                            // GPU Fan Speed (RPM)
                            if (sensor.SensorType == SensorType.Fan)
                            {
                                telemetry.FanSpeed = Math.Max(telemetry.FanSpeed, sensor.Value ?? 0);
                            }

                            // GPU Clock
                            if (sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Core"))
                            {
                                // Only the first GPU core clock sensor is kept, so with several
                                // GPUs the first device listed supplies the clock.
                                if (telemetry.GpuClock == 0) telemetry.GpuClock = sensor.Value ?? 0;
                            }
                        }
                    }
                    // Generic fan sensors (BIOS/Fans often report here)
                    foreach (var sensor in hardware.Sensors)
                    {
                        if (sensor.SensorType == SensorType.Fan)
                        {
                            telemetry.FanSpeed = Math.Max(telemetry.FanSpeed, sensor.Value ?? 0);
                        }
                        if (sensor.SensorType == SensorType.Control && sensor.Name.Contains("Fan"))
                        {
                            telemetry.FanSpeedPercent = Math.Max(telemetry.FanSpeedPercent, sensor.Value ?? 0);
                        }
                    }
                }
            }
            catch (Exception ex) { _logger.LogError(ex, "Error reading hardware sensors"); }

            // WMI Fallback for Temps if LHM fails
            if (telemetry.GpuTemp == 0 || telemetry.CpuTemp == 0)
            {
                try 
                {
                    using (var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            // ACPI thermal zones report tenths of a kelvin: 3132 gives 313.2 -
                            // 273.15 = 40.05 degrees Celsius.
                            double temp = Convert.ToDouble(obj["CurrentTemperature"]) / 10.0 - 273.15;
                            // Only readings strictly between 30 and 105 degrees are taken; once a
                            // field is set it is no longer 0, so the first zone in that range
                            // fills both missing temperatures.
                            if (telemetry.GpuTemp == 0 && temp > 30 && temp < 105) 
                                telemetry.GpuTemp = Math.Max(telemetry.GpuTemp, (float)temp);
                            
                            if (telemetry.CpuTemp == 0 && temp > 30 && temp < 105)
                                telemetry.CpuTemp = Math.Max(telemetry.CpuTemp, (float)temp);
                        }
                    }
                }
                catch (Exception) { /* Ignore WMI errors */ }
            }

            // RyzenAdj Fallback (Legacy/Last Resort)
            // WARN: launching external process causes Windows HUD/AV to flicker cursor
            if (telemetry.CpuTemp == 0 || telemetry.GpuTemp == 0)
            {
                _logger.LogWarning("LHM/WMI failed to get temps. Falling back to RyzenAdj (may cause cursor flicker).");
                // Gets the cached ryzenadj pair without waiting; on early calls it can be 0, and
                // such values are ignored by the checks below.
                var (ryzenCpu, ryzenGpu) = await ReadRyzenAdjSensorsAsync();
                
                if (telemetry.CpuTemp == 0 && ryzenCpu > 0) telemetry.CpuTemp = ryzenCpu;
                if (telemetry.GpuTemp == 0 && ryzenGpu > 0) telemetry.GpuTemp = ryzenGpu;
            }
            else if ((DateTime.Now - _lastLhmSuccessLog).TotalSeconds > 60)
            {
                 _logger.LogInformation("LHM successfully reading sensors (RyzenAdj fallback skipped).");
                 _lastLhmSuccessLog = DateTime.Now;
            }
            
            // Final fallback: If GPU is still zero but CPU has temp, assume similar
            if (telemetry.GpuTemp == 0 && telemetry.CpuTemp > 0)
            {
                telemetry.GpuTemp = telemetry.CpuTemp;
            }

            return telemetry;
        }



        /// <summary>
        /// Refreshes the whole device tree when passed to Computer.Accept: the computer hands each
        /// top-level device to VisitHardware, which updates it and recurses into its sub-devices;
        /// sensors and parameters need no work, since a device's Update refreshes its sensors.
        /// </summary>
        private class UpdateVisitor : IVisitor
        {
            public void VisitComputer(IComputer computer)
            {
                computer.Traverse(this);
            }
            public void VisitHardware(IHardware hardware)
            {
                hardware.Update();
                foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
            }
            public void VisitSensor(ISensor sensor) { }
            public void VisitParameter(IParameter parameter) { }
        }
    }
}
