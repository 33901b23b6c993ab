/*
 * Detects the machine model through WMI, maps it to a fixed table of embedded-controller port and
 * offset settings, and then reads and writes fan registers through raw port I/O. InitializeAsync
 * must run first: it fills _boardInfo and sets _isInitialized, and every public method returns 0
 * or does nothing until both are set. Each register access goes through ReadEcRam or WriteEcRam,
 * which drive the board's address and data port pair through WritePort and ReadPort. Those pick
 * the 64-bit or 32-bit native library by process bitness. The setters retry up to three times when
 * a port write throws, then give up without throwing.
 */
using System.Runtime.InteropServices;
using System.Management;
using Microsoft.Win32;

namespace CoreService.Hardware
{
    public class FanControlService
    {
        private readonly ILogger<FanControlService> _logger;
        /// <summary>
        /// Null until InitializeAsync matches a model. ReadEcRam and WriteEcRam dereference it
        /// without a check, so they may only run after a public method's guard has passed.
        /// </summary>
        private GpdBoardInfo? _boardInfo;
        /// <summary>
        /// Set only when detection finishes within the timeout and yields a known board. It is
        /// never cleared, so every public method also checks _boardInfo.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// There are two pairs of imports with the same entry points: WritePort and ReadPort use
        /// the inpoutx64 pair in a 64-bit process and the inpout32 pair otherwise. The library is
        /// loaded on first call, so a missing DLL surfaces only when a port is first touched.
        /// </summary>
        [DllImport("inpoutx64.dll", EntryPoint = "DlPortWritePortUchar")]
        private static extern void DlPortWritePortUchar(ushort PortAddress, byte Data);

        [DllImport("inpoutx64.dll", EntryPoint = "DlPortReadPortUchar")]
        private static extern byte DlPortReadPortUchar(ushort PortAddress);

        [DllImport("inpout32.dll", EntryPoint = "DlPortWritePortUchar")]
        private static extern void DlPortWritePortUchar32(ushort PortAddress, byte Data);

        [DllImport("inpout32.dll", EntryPoint = "DlPortReadPortUchar")]
        private static extern byte DlPortReadPortUchar32(ushort PortAddress);

        public FanControlService(ILogger<FanControlService> logger)
        {
            _logger = logger;
        }

        public async Task InitializeAsync()
        {
            Console.WriteLine("[DEBUG] FanControlService.InitializeAsync START");
            try
            {
                // Run model detection on a separate thread with timeout to avoid hanging on service connect
                var detectionTask = Task.Run(() => {
                    // Any exception inside the task becomes "Unknown". That matches no key in
                    // GetBoardInfo, so it ends as an unsupported device rather than an
                    // initialization error.
                    try { 
                        var m = GetSystemModel();
                        Console.WriteLine($"[DEBUG] FanControlService Detected Model: {m}");
                        _logger.LogInformation($"Detected System Model: {m}");
                        return m;
                    }
                    catch (Exception ex) { 
                        Console.WriteLine($"[DEBUG] FanControlService WMI Error: {ex.Message}");
                        return "Unknown"; 
                    }
                });

                // Whichever task finishes first wins. On timeout the detection task is not
                // cancelled and keeps running in the background, but its result is ignored and the
                // service stays uninitialized.
                var completed = await Task.WhenAny(detectionTask, Task.Delay(5000));
                
                if (completed == detectionTask)
                {
                    // The task has already completed here, so the await only unwraps the model
                    // string.
                    var model = await detectionTask;
                    _boardInfo = GetBoardInfo(model);
                    
                    if (_boardInfo != null)
                    {
                        _isInitialized = true;
                        _logger.LogInformation($"Fan control initialized for board: {_boardInfo.Name}");
                        Console.WriteLine($"[DEBUG] FanControlService Initialized for: {_boardInfo.Name}");
                    }
                    else
                    {
                        _logger.LogWarning($"Unsupported device for GPD fan control.");
                        Console.WriteLine($"[DEBUG] FanControlService: Unsupported device");
                    }
                }
                else
                {
                    _logger.LogError("FanControlService initialization timed out (WMI hang)");
                    Console.WriteLine("[DEBUG] FanControlService: WMI TIMEOUT");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize FanControlService");
                Console.WriteLine($"[DEBUG] FanControlService Initialize ERROR: {ex.Message}");
            }
            Console.WriteLine("[DEBUG] FanControlService.InitializeAsync END");
        }

        public int GetFanSpeedRpm()
        {
            if (!_isInitialized || _boardInfo == null) return 0;
            
            try
            {
                // The two bytes at RpmReadAddr and the next offset are combined high byte first.
                // ReadPort turns read failures into 0, so a failed read yields a low RPM rather
                // than reaching the catch below; only a thrown port write gets there.
                byte high = ReadEcRam(_boardInfo.RpmReadAddr);
                byte low = ReadEcRam((ushort)(_boardInfo.RpmReadAddr + 1));
                
                // Example: high 0x0B and low 0xB8 give (0x0B << 8) | 0xB8 = 0x0BB8 = 3000.
                int rpm = (high << 8) | low;
                _logger.LogDebug($"Fan RPM Read: High={high:X2}, Low={low:X2}, Result={rpm}");
                return rpm;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading fan RPM");
                return 0;
            }
        }

        public int GetFanSpeedPercent()
        {
            if (!_isInitialized || _boardInfo == null) return 0;

            try
            {
                byte pwm = ReadEcRam(_boardInfo.PwmWriteAddr);
                // The result comes from the current PWM register, not from a stored setting.
                // Example with PwmMax 0xF4 (244): PWM 122 gives 122 / 244 * 100 = 50. The cast
                // truncates, so 121 gives 49.
                int percent = (int)((float)pwm / _boardInfo.PwmMax * 100);
                _logger.LogDebug($"Fan Percent Read: PWM={pwm}, Max={_boardInfo.PwmMax}, Result={percent}%");
                return percent;
            }
            catch
            {
                return 0;
            }
        }

        public void SetFanControlMode(bool manual)
        {
            if (!_isInitialized || _boardInfo == null) return;

            // Only exceptions from WritePort trigger a retry. After three failures, 50 ms apart,
            // the loop ends and the method returns without throwing.
            int retries = 0;
            int maxRetries = 3;
            
            while (retries < maxRetries)
            {
                try
                {
                    if (manual)
                    {
                        // Enable manual mode (stop EC from driving PWM)
                        if (_boardInfo.ManualControlEnableAddr != 0)
                        {
                            WriteEcRam(_boardInfo.ManualControlEnableAddr, 1);
                        }
                    }
                    else
                    {
                        // Disable manual mode (let EC control PWM)
                        if (_boardInfo.ManualControlEnableAddr != 0)
                        {
                            WriteEcRam(_boardInfo.ManualControlEnableAddr, 0);
                        }
                        else
                        {
                            // For boards without separate enable register, set PWM to 0 to give EC control
                            WriteEcRam(_boardInfo.PwmWriteAddr, 0);
                        }
                    }
                    break; // Success - exit retry loop
                }
                catch (Exception ex)
                {
                    retries++;
                    _logger.LogError(ex, $"Error setting fan control mode (Attempt {retries}/{maxRetries})");
                    Thread.Sleep(50);
                }
            }
        }

        public void SetFanSpeedPercent(int percent)
        {
            if (!_isInitialized || _boardInfo == null) return;

            int retries = 0;
            int maxRetries = 3;

            while (retries < maxRetries)
            {
                try
                {
                    // Example: 150 clamps to 100 and -5 clamps to 0. Repeating the clamp on a
                    // retry changes nothing.
                    percent = Math.Clamp(percent, 0, 100);
                    // Example with PwmMax 0x7F (127): 50 percent gives 0.5 * 127 = 63.5, truncated
                    // to PWM 63, and 100 gives 127. The manual-mode write runs before the PWM
                    // write. On boards whose enable and PWM offsets are the same, the PWM value is
                    // what stays in that register.
                    byte pwm = (byte)((percent / 100f) * _boardInfo.PwmMax);
                    
                    // Ensure manual mode first
                    SetFanControlMode(true);
                    
                    // Write PWM; 'duo' also takes the value at the next address
                    WriteEcRam(_boardInfo.PwmWriteAddr, pwm);
                    if (_boardInfo.Name == "duo")
                    {
                        WriteEcRam((ushort)(_boardInfo.PwmWriteAddr + 1), pwm);
                    }
                    
                    // SetFanControlMode retries and swallows its own failures, so a failure there
                    // never reaches this loop's catch.
                    break; // Success
                }
                catch (Exception ex)
                {
                    retries++;
                    _logger.LogError(ex, $"Error setting fan speed (Attempt {retries}/{maxRetries})");
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Selects an EC RAM offset and reads one byte from it by a fixed sequence of port writes.
        /// Each step writes 0x2E or 0x2F to the address port and then a value to the data port. The
        /// sequence sends a selector, the offset's high byte, another selector, the low byte and a
        /// final selector before the data byte is read. Example: offset 0xC880 sends 0xC8 and then
        /// 0x80. WriteEcRam repeats the same sequence, so the two must be changed together.
        /// </summary>
        private byte ReadEcRam(ushort offset)
        {
            ushort addrPort = _boardInfo.AddrPort;
            ushort dataPort = _boardInfo.DataPort;

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x11);
            
            WritePort(addrPort, 0x2F);
            WritePort(dataPort, (byte)(offset >> 8));

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x10);

            WritePort(addrPort, 0x2F);
            WritePort(dataPort, (byte)(offset & 0xFF));

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x12);

            WritePort(addrPort, 0x2F);
            // A failed read returns 0 here instead of throwing, because ReadPort swallows errors.
            return ReadPort(dataPort);
        }

        /// <summary>
        /// Uses the same selection sequence as ReadEcRam. Only the last step differs: it writes the
        /// value to the data port instead of reading it.
        /// </summary>
        private void WriteEcRam(ushort offset, byte value)
        {
            ushort addrPort = _boardInfo.AddrPort;
            ushort dataPort = _boardInfo.DataPort;

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x11);
            
            WritePort(addrPort, 0x2F);
            WritePort(dataPort, (byte)(offset >> 8));

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x10);

            WritePort(addrPort, 0x2F);
            WritePort(dataPort, (byte)(offset & 0xFF));

            WritePort(addrPort, 0x2E);
            WritePort(dataPort, 0x12);

            WritePort(addrPort, 0x2F);
            WritePort(dataPort, value);
        }

        /// <summary>
        /// A write failure is thrown on to the retry loops in the callers.
        /// </summary>
        private void WritePort(ushort port, byte value)
        {
            // Process bitness decides which native library is called, because a 64-bit process
            // cannot load a 32-bit DLL.
            if (Environment.Is64BitProcess)
                DlPortWritePortUchar(port, value);
            else
                DlPortWritePortUchar32(port, value);
        }

        /// <summary>
        /// Unlike WritePort, any failure is swallowed and reported as byte 0, so callers cannot
        /// tell an error from a register that holds zero.
        /// </summary>
        private byte ReadPort(ushort port)
        {
            try
            {
                if (Environment.Is64BitProcess)
                    return DlPortReadPortUchar(port);
                else
                    return DlPortReadPortUchar32(port);
            }
            catch
            {
                return 0;
            }
        }

        private string GetSystemModel()
        {
            try
            {
                // Only the first returned product is used, and its Name becomes the model string,
                // or "Unknown" if Name is null. With no rows or on any WMI error, the method also
                // returns "Unknown".
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject product in searcher.Get())
                {
                    var name = product["Name"]?.ToString() ?? "Unknown";
                    _logger.LogInformation("WMI System Product Name: " + name);
                    return name;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting system model");
            }

            return "Unknown";
        }


        /// <summary>
        /// Matches by case-insensitive substring in the order shown, so the first key found in the
        /// model string wins. Example: "ABC-G1618-04" is lowered to "abc-g1618-04", contains
        /// "g1618" and yields the win4 settings. A string with no key, including "Unknown", returns
        /// null.
        /// </summary>
        private GpdBoardInfo? GetBoardInfo(string model)
        {
            // Normalize
            model = model.ToLower();

            if (model.Contains("g1617")) return new GpdBoardInfo {
                Name = "win_mini",
                AddrPort = 0x4E,
                DataPort = 0x4F,
                ManualControlEnableAddr = 0x047A,
                RpmReadAddr = 0x0478,
                PwmWriteAddr = 0x047A,
                PwmMax = 0xF4
            };
            if (model.Contains("g1618")) return new GpdBoardInfo {
                Name = "win4",
                AddrPort = 0x2E,
                DataPort = 0x2F,
                ManualControlEnableAddr = 0xC311,
                RpmReadAddr = 0xC880,
                PwmWriteAddr = 0xC311,
                PwmMax = 0x7F
            };
            if (model.Contains("g1619")) return new GpdBoardInfo {
                Name = "wm2",
                AddrPort = 0x4E,
                DataPort = 0x4F,
                ManualControlEnableAddr = 0x0275,
                RpmReadAddr = 0x0218,
                PwmWriteAddr = 0x1809,
                PwmMax = 0xB8
            };
            // duo shares every value with win_mini except Name. The only difference in behaviour
            // is the extra PWM write in SetFanSpeedPercent.
            if (model.Contains("g1622")) return new GpdBoardInfo {
                Name = "duo",
                AddrPort = 0x4E,
                DataPort = 0x4F,
                ManualControlEnableAddr = 0x047A,
                RpmReadAddr = 0x0478,
                PwmWriteAddr = 0x047A,
                PwmMax = 0xF4
            };

            return null;
        }

        /// <summary>
        /// Holds fixed per-board settings: the port pair used for every EC access, the EC offsets
        /// for the manual-mode switch, the RPM bytes and the PWM register, and PwmMax, the raw PWM
        /// value treated as 100 percent.
        /// </summary>
        private class GpdBoardInfo
        {
            public string Name { get; set; } = "";
            public ushort AddrPort { get; set; }
            public ushort DataPort { get; set; }
            public ushort ManualControlEnableAddr { get; set; }
            public ushort RpmReadAddr { get; set; }
            public ushort PwmWriteAddr { get; set; }
            public byte PwmMax { get; set; }
        }
    }
}
