/*
 * Reads HID input reports from a motion-capable gamepad on a dedicated background thread and turns
 * them into a shared vController snapshot that Poll returns under a lock. The constructor opens
 * the device through Initialize, which tells USB from Bluetooth by the maximum input report
 * length, sends an output report on Bluetooth, and starts ReadLoop. ReadLoop passes each report to
 * ParseReport. ParseReport picks byte offsets from a per-device config or built-in defaults,
 * averages gyro bias over the first samples and smooths motion. It also maps sticks, buttons,
 * D-pad and triggers through GamepadConfigService profiles. A read failure zeroes sticks and
 * triggers, marks the state disconnected and ends the thread.
 */
using CoreService.Models;
using HidSharp;
using System;
using System.Threading;
using System.Diagnostics;
using CoreService.Utils;






namespace CoreService.Services.Input
{
    public class DS4InputProvider : IInputProvider
    {
        private readonly HidDevice _device;
        private HidStream _stream;
        private byte[] _readBuffer;
        /// <summary>
        /// Written by the reader thread under _stateLock and read by Poll under the same lock; only
        /// Initialize writes it without the lock, before the reader thread exists.
        /// </summary>
        private vController _currentState;
        /// <summary>
        /// Created in Initialize just before the reader thread starts; ReadLoop checks it on every
        /// pass, and Dispose and BreakConnection cancel it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Thread _readThread;
        
        // Calibration
        private int _calibrationCount = 0;
        private const int CALIBRATION_SAMPLES = 100;
        /// <summary>
        /// Gyro bias accumulators: the first CALIBRATION_SAMPLES raw readings per axis are summed
        /// here, then divided in place so the fields end up holding the mean offset per axis.
        /// </summary>
        private int _biasGx = 0, _biasGy = 0, _biasGz = 0;
        
        // Smoothing
        private float _smoothGx = 0, _smoothGy = 0, _smoothGz = 0;
        /// <summary>
        /// Filter state carried from one report to the next; when calibration ends, the gyro values
        /// are reset to zero and the accel values are seeded with that report's raw reading.
        /// </summary>
        private float _smoothAx = 0, _smoothAy = 0, _smoothAz = 0;

        private const int VENDOR_SONY = 0x054C;

        // Config Service
        private DeviceConfigService _configService;
        
        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool HasMotion => true;

        // Active Configuration
        private GamepadConfig _activeConfig;

        // Properties
        private bool IsBluetooth { get; set; }
        
        private readonly object _stateLock = new object();
        /// <summary>
        /// Starts true, so the first motion reports only feed the bias sums; ParseReport clears it
        /// after CALIBRATION_SAMPLES reports.
        /// </summary>
        private bool _isCalibrating = true;
        private GamepadConfigService _gamepadConfigService;

        /// <summary>
        /// Opens the device straight away; if opening fails or throws, the provider still exists
        /// but stays disconnected and no reader thread runs.
        /// </summary>
        public DS4InputProvider(HidDevice device, GamepadConfigService gamepadConfigService)

        {
            _device = device;
            _gamepadConfigService = gamepadConfigService;

            Id = device.DevicePath;
            // The product ID is formatted as four uppercase hex digits, e.g. 0x0ABC becomes
            // "0ABC"; Initialize later appends the transport tag.
            Name = $"Sony DualShock 4 ({device.ProductID:X4})";
            _currentState = new vController { IsConnected = false };
            _readBuffer = new byte[128];
            
            _configService = new DeviceConfigService();

            Initialize();
        }

        private void Initialize()
        {
             try
             {
                if (_device.TryOpen(out _stream))
                {
                    // Caps how long each blocking Read in ReadLoop waits, in milliseconds.
                    _stream.ReadTimeout = 3000;
                    
                    // Detect connection type
                    int maxInputLen = _device.GetMaxInputReportLength();
                    // Bluetooth has a larger report length than USB (64)
                    IsBluetooth = maxInputLen > 64;
                    // Appended only after a successful open, e.g. the name gains " [BT]" when the
                    // input report length exceeds 64.
                    Name += IsBluetooth ? " [BT]" : " [USB]";
                    
                    Debug.WriteLine($"[DS4] Connected. InputLen={maxInputLen}, BT={IsBluetooth}");

                    if (IsBluetooth)
                    {
                        // Sent before the reader thread starts; a failed send is logged inside
                        // SendBluetoothActivation and startup carries on.
                        SendBluetoothActivation();
                    }

                    // Replaces the disconnected state made by the constructor; this happens before
                    // the reader thread exists, so it needs no lock.
                    _currentState = new vController { IsConnected = true };
                    // 重置校准状态
                    _isCalibrating = true;
                    _calibrationCount = 0;
                    
                    // Must exist before Start, because ReadLoop reads IsCancellationRequested on
                    // its first pass.
                    _cancellationTokenSource = new CancellationTokenSource();
                    // A background thread does not keep the process alive on exit, and its
                    // scheduling priority is raised above normal.
                    _readThread = new Thread(ReadLoop)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.AboveNormal,
                        Name = "DS4_Reader_" + Id
                    };
                    _readThread.Start();
                }
                else
                {
                    // No stream means no reader thread, so the state stays disconnected until
                    // something else replaces this provider.
                    _currentState.IsConnected = false;
                }
             }
             catch (Exception ex)
             {
                 Debug.WriteLine($"[DS4] Error: {ex.Message}");
                 _currentState.IsConnected = false;
             }
        }

        /// <summary>
        /// Builds a 79-byte buffer whose first byte is a header used only for the CRC, and fills in
        /// the leading report bytes. It computes CRC-32 over bytes 0..74 and stores it in bytes
        /// 75..78 in BitConverter's byte order. It then writes bytes 1..78 as a 78-byte report that
        /// starts with the report ID.
        /// </summary>
        private void SendBluetoothActivation()
        {
            try
            {
                // Format for DS4 BT Output Report 0x11
                // Size 79 (1 Transaction Header + 78 Payload incl. CRC32)
                
                byte[] report = new byte[79]; 
                report[0] = 0xA2; // HID Transaction Header (Informative)
                report[1] = 0x11; // Report ID
                report[2] = 0x80; // Flags
                report[3] = 0x00; 
                report[4] = 0xFF; // Enable all features
                
                // Calculate CRC32
                CoreService.Utils.Crc32 crc32 = new CoreService.Utils.Crc32();
                // The CRC covers the header byte plus the report up to the CRC field, so the
                // header must be in place before Compute even though it is not sent.
                uint crc = crc32.Compute(report, 0, 75);
                byte[] crcBytes = BitConverter.GetBytes(crc);
                
                report[75] = crcBytes[0];
                report[76] = crcBytes[1];
                report[77] = crcBytes[2];
                report[78] = crcBytes[3];

                byte[] payload = new byte[78];
                // Drops the header byte, so the written payload starts with the report ID and ends
                // with the CRC.
                Array.Copy(report, 1, payload, 0, 78);
                _stream.Write(payload);
                
                // Delays the return to Initialize by 50 ms, so the reader thread starts only after
                // this pause.
                Thread.Sleep(50);
                Debug.WriteLine("[DS4] Sent Full BT Output Report (0x11) with CRC.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[DS4] BT Send Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads _currentState under _stateLock, the lock that ParseReport and ReadLoop hold while
        /// writing it.
        /// </summary>
        public vController Poll()
        {
            lock (_stateLock)
            {
                return _currentState; 
            }
        }

        /// <summary>
        /// Cancels the loop and closes the stream; ReadLoop leaves at its next cancellation check,
        /// or through its catch if the pending Read fails on the closed stream.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            _stream?.Close();
        }

        /// <summary>
        /// Runs on the reader thread until it is cancelled or Read throws; a zero-byte read is
        /// ignored and the loop reads again.
        /// </summary>
        private void ReadLoop()
        {
            // Owned by this thread; ParseReport consumes it fully before the next Read overwrites
            // it.
            byte[] localBuffer = new byte[128];
            
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // 阻塞读取
                    int bytesRead = _stream.Read(localBuffer, 0, localBuffer.Length);
                    
                    if (bytesRead > 0)
                    {
                        ParseReport(localBuffer, bytesRead);
                        // Set after ParseReport returns, so a report that only feeds calibration,
                        // or one that ParseReport rejects, still marks the pad connected.
                        lock (_stateLock) { _currentState.IsConnected = true; }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[DS4] ReadLoop Exception: {ex.Message}");
                    
                    // 失联时清零摇杆 - 防止左摇杆漂移
                    lock (_stateLock)
                    {
                        // Only the connection flag, triggers and sticks are reset; buttons, D-pad
                        // and motion keep their last values.
                        _currentState.IsConnected = false;
                        _currentState.LeftTrigger = 0;
                        _currentState.RightTrigger = 0;
                        _currentState.LeftStickX = 0;
                        _currentState.LeftStickY = 0;
                        _currentState.RightStickX = 0;
                        _currentState.RightStickY = 0;
                    }
                    // Cancels the token and closes the stream; only the constructor calls
                    // Initialize, so nothing in this class reopens the device afterwards.
                    BreakConnection();
                    break;
                }
            }
        }

        /// <summary>
        /// Shared teardown for a failed read; any exception from Close is swallowed so the reader
        /// thread can still exit.
        /// </summary>
        private void BreakConnection()
        {
             _cancellationTokenSource?.Cancel();
             try 
             {
                _stream?.Close();
             } 
             catch {}
        }

        /// <summary>
        /// Runs on the reader thread for each non-empty report; data holds the report with its ID
        /// in byte 0, and length is the byte count returned by Read.
        /// </summary>
        private void ParseReport(byte[] data, int length)
        {
            byte reportId = data[0];

            // Fetch the config on first report or when the report ID changes (e.g. BT <-> USB switch)
            if (_activeConfig == null || !_activeConfig.ReportId.Equals($"0x{reportId:X2}", StringComparison.OrdinalIgnoreCase))
            {
                string transport = IsBluetooth ? "Bluetooth" : "USB";
                // Looked up by vendor, product, transport name and report ID; if this yields null,
                // _activeConfig stays null and the lookup repeats on the next report.
                _activeConfig = _configService.GetConfig(_device.VendorID, _device.ProductID, transport, reportId);
            }
            
            // Resolve Offsets & Mapping
            int baseOffset = 0;
            
            // Default Gyro Mapping (DS4 Standard)
            AxisDefinition gyX = new AxisDefinition { Index = 13, Scale = 1.0f };
            AxisDefinition gyY = new AxisDefinition { Index = 15, Scale = 1.0f };
            AxisDefinition gyZ = new AxisDefinition { Index = 17, Scale = 1.0f };
            // Bias-corrected gyro counts smaller than this in magnitude are zeroed; e.g. with 40,
            // a corrected 35 becomes 0 while 45 passes.
            int gyDeadzone = 40;

            // Default Accel Mapping (DS4 Standard)
            AxisDefinition acX = new AxisDefinition { Index = 19, Scale = 8192.0f };
            AxisDefinition acY = new AxisDefinition { Index = 21, Scale = 8192.0f };
            AxisDefinition acZ = new AxisDefinition { Index = 23, Scale = 8192.0f };

            // With a config, only the mappings it defines replace the defaults, and any report ID
            // is accepted. Without one, report 0x11 is parsed with offset 2 and forces
            // IsBluetooth, and on USB report 0x01 is parsed with offset 0. Any other report
            // returns before touching state.
            if (_activeConfig != null)
            {
                baseOffset = _activeConfig.BaseOffset;
                
                if (_activeConfig.GyroMapping != null)
                {
                    gyX = _activeConfig.GyroMapping.Parse(_activeConfig.GyroMapping.X);
                    gyY = _activeConfig.GyroMapping.Parse(_activeConfig.GyroMapping.Y);
                    gyZ = _activeConfig.GyroMapping.Parse(_activeConfig.GyroMapping.Z);
                    gyDeadzone = _activeConfig.GyroMapping.Deadzone;
                }

                if (_activeConfig.AccelMapping != null)
                {
                    acX = _activeConfig.AccelMapping.Parse(_activeConfig.AccelMapping.X);
                    acY = _activeConfig.AccelMapping.Parse(_activeConfig.AccelMapping.Y);
                    acZ = _activeConfig.AccelMapping.Parse(_activeConfig.AccelMapping.Z);
                }
            }
            else
            {
                // Fallback Logic if no config is available
                if (reportId == 0x11) { baseOffset = 2; IsBluetooth = true; }
                else if (!IsBluetooth && reportId == 0x01) { baseOffset = 0; }
                else 
                { 
                   // Unknown report
                   return;
                }
            }

            // Check Motion Enable Bit in BT (H1 Flag)
            if (IsBluetooth && (data[1] & 0x80) != 0x80) 
            {
                // Packet doesn't have motion data
                return;
            }

            // Extraction (Offsets relative to BaseOffset)
            short gx = BitConverter.ToInt16(data, baseOffset + gyX.Index);
            // On Bluetooth, reaching this point means bit 0x80 of data[1] was set, because reports
            // without it return earlier, buttons included. Each axis is a signed 16-bit value in
            // BitConverter's byte order at baseOffset + Index; e.g. the fallback for report 0x11
            // reads gyro X at 2 + 13 = 15.
            short gy = BitConverter.ToInt16(data, baseOffset + gyY.Index);
            short gz = BitConverter.ToInt16(data, baseOffset + gyZ.Index);

            short ax = BitConverter.ToInt16(data, baseOffset + acX.Index);
            short ay = BitConverter.ToInt16(data, baseOffset + acY.Index);
            short az = BitConverter.ToInt16(data, baseOffset + acZ.Index);

            // Scaling
            // Gyro: 32768 / 2000dps = 16.384
            // Accel: 32768 / 4g = 8192

            lock (_stateLock)
            {
                // 1. Calibration Phase
                if (_isCalibrating)
                {
                    // The mean of whatever the pad reports during these samples becomes the zero
                    // point for each gyro axis.
                    _biasGx += gx;
                    _biasGy += gy;
                    _biasGz += gz;
                    _calibrationCount++;
                    
                    if (_calibrationCount >= CALIBRATION_SAMPLES)
                    {
                        // Integer division truncates toward zero, e.g. a sum of 1500 over 100
                        // samples gives a bias of 15.
                        _biasGx /= CALIBRATION_SAMPLES;
                        _biasGy /= CALIBRATION_SAMPLES;
                        _biasGz /= CALIBRATION_SAMPLES;
                        _isCalibrating = false; // Done
                        
                        // Init filter
                        _smoothGx = 0; _smoothGy = 0; _smoothGz = 0;
                        // Seeding accel with the current reading avoids a ramp up from zero; gyro
                        // starts at zero because it is already bias-corrected.
                        _smoothAx = ax; _smoothAy = ay; _smoothAz = az;
                    }
                    else
                    {
                        // Returning here also skips sticks, buttons and triggers, so they keep
                        // their initial values until calibration ends; the report that completes
                        // calibration goes on and is the first one published.
                        return; // Skip updates while calibrating
                    }
                }

                // 2. Remove Bias & Dead Zone
                int dx = gx - _biasGx;
                if (Math.Abs(dx) < gyDeadzone) dx = 0;

                int dy = gy - _biasGy;
                if (Math.Abs(dy) < gyDeadzone) dy = 0;

                int dz = gz - _biasGz;
                if (Math.Abs(dz) < gyDeadzone) dz = 0;

                // 3. Low Pass Filter (Alpha = 0.5 -> 50% current, 50% previous)
                // Adjust alpha for desired smoothness vs latency. 0.5 is decently snappy.
                const float alpha = 0.5f; 

                // Each output moves halfway toward the new value; e.g. a steady dx of 100 starting
                // from 0 gives 50, 75 and then 87.5 on successive reports.
                _smoothGx = (alpha * dx) + ((1 - alpha) * _smoothGx);
                _smoothGy = (alpha * dy) + ((1 - alpha) * _smoothGy);
                _smoothGz = (alpha * dz) + ((1 - alpha) * _smoothGz);

                // Accel is smoothed straight from raw counts, with no bias or deadzone step.
                _smoothAx = (alpha * ax) + ((1 - alpha) * _smoothAx);
                _smoothAy = (alpha * ay) + ((1 - alpha) * _smoothAy);
                _smoothAz = (alpha * az) + ((1 - alpha) * _smoothAz);

                // 4. Update State
                _currentState.GyroX = (short)_smoothGx;
                // These casts truncate the filtered floats toward zero, e.g. 87.5 is stored as 87.
                _currentState.GyroY = (short)_smoothGy;
                _currentState.GyroZ = (short)_smoothGz;
                _currentState.AccelX = (short)_smoothAx;
                _currentState.AccelY = (short)_smoothAy;
                _currentState.AccelZ = (short)_smoothAz;

                // Calibrated physical values
                if (_currentState.Sensors == null) _currentState.Sensors = new vSensors();
                // Gyro X, Y and Z feed Pitch, Yaw and Roll in that order; e.g. 1638.4 smoothed
                // counts give 100 for Pitch, and 8192 accel counts give 1.0 for AccelX.
                _currentState.Sensors.Pitch = _smoothGx / 16.384f;
                _currentState.Sensors.Yaw = _smoothGy / 16.384f;
                _currentState.Sensors.Roll = _smoothGz / 16.384f;
                _currentState.Sensors.AccelX = _smoothAx / 8192.0f;
                _currentState.Sensors.AccelY = _smoothAy / 8192.0f;
                _currentState.Sensors.AccelZ = _smoothAz / 8192.0f;
                // UTC ticks at the time of processing, not a timestamp taken from the report.
                _currentState.Timestamp = DateTime.UtcNow.Ticks;

                // Digital (Buttons + Sticks), relative to BaseOffset
                if (length > baseOffset + 5)
                {
                    // Sticks, through the pad's deadzone, outer threshold and calibration
                    GamepadProfile profile = _gamepadConfigService.GetProfile(this.Id);
                    // The profile is fetched by device path on every report, so a reloaded profile
                    // file takes effect on the next report. Raw values hold the unprocessed stick,
                    // e.g. byte 128 maps to 0 and byte 0 on a Y axis maps to 32767.
                    _currentState.RawLeftStickX = ScaleByteToShort(data[baseOffset + 1]);
                    _currentState.RawLeftStickY = ScaleByteToShortInverted(data[baseOffset + 2]);
                    _currentState.RawRightStickX = ScaleByteToShort(data[baseOffset + 3]);
                    _currentState.RawRightStickY = ScaleByteToShortInverted(data[baseOffset + 4]);
                    (_currentState.LeftStickX, _currentState.LeftStickY) = ProcessStick(_currentState.RawLeftStickX, _currentState.RawLeftStickY, profile.LeftStick);
                    (_currentState.RightStickX, _currentState.RightStickY) = ProcessStick(_currentState.RawRightStickX, _currentState.RawRightStickY, profile.RightStick);

                    // 5. Digital
                    // +5 is the first byte of digital buttons in HID report (after LX, LY, RX, RY)
                    
                    byte hi = data[baseOffset + 5];
                    _currentState.ButtonY = (hi & 0x80) != 0;
                    _currentState.ButtonB = (hi & 0x40) != 0;
                    _currentState.ButtonA = (hi & 0x20) != 0;
                    _currentState.ButtonX = (hi & 0x10) != 0;

                    // The low nibble is the hat direction; any value outside 0..7 clears all four
                    // D-pad flags.
                    int dpadRaw = hi & 0x0F;
                    
                    // 0x08 is Neutral
                    // Up: 0x00, 0x01, 0x07
                    // Right: 0x01, 0x02, 0x03
                    // Down: 0x03, 0x04, 0x05
                    // Left: 0x05, 0x06, 0x07
                    // Note: Setting all to false on neutral is critical for angles like 0x01 (Up-Right)
                    _currentState.DPadUp    = (dpadRaw == 0x07 || dpadRaw == 0x00 || dpadRaw == 0x01);
                    _currentState.DPadRight = (dpadRaw == 0x01 || dpadRaw == 0x02 || dpadRaw == 0x03);
                    _currentState.DPadDown  = (dpadRaw == 0x03 || dpadRaw == 0x04 || dpadRaw == 0x05);
                    _currentState.DPadLeft  = (dpadRaw == 0x05 || dpadRaw == 0x06 || dpadRaw == 0x07);

                    // Second button byte; the third, at +7, is used only for bit 0x01.
                    byte lo = data[baseOffset + 6];
                    _currentState.LeftShoulder = (lo & 0x01) != 0;
                    _currentState.RightShoulder = (lo & 0x02) != 0;
                    _currentState.Back = (lo & 0x10) != 0;
                    _currentState.Start = (lo & 0x20) != 0;
                    _currentState.LeftThumb = (lo & 0x40) != 0;
                    _currentState.RightThumb = (lo & 0x80) != 0;
                    
                    byte b3 = data[baseOffset + 7];
                    _currentState.Guide = (b3 & 0x01) != 0;

                    // Triggers
                    // DS4: +8, +9
                    // These are raw analog (0-255)
                    if (length > baseOffset + 9) 
                    {
                        // Divided by 255, so 0 maps to 0.0 and 255 to 1.0; e.g. 128 gives about
                        // 0.502.
                        double rawLeft = data[baseOffset + 8] / 255.0;
                        double rawRight = data[baseOffset + 9] / 255.0;
                        
                        _currentState.RawLeftTrigger = (float)rawLeft;
                        _currentState.RawRightTrigger = (float)rawRight;
                        
                        // Process using Local + Global Config
                        GlobalGamepadConfig global = _gamepadConfigService.GlobalConfig;
                        
                        // With a null profile, the ?. passes null and GetTriggerState falls back
                        // to a full 0..1 window.
                        var leftState = GamepadConfigService.GetTriggerState(rawLeft, profile?.LeftTrigger, global);
                        var rightState = GamepadConfigService.GetTriggerState(rawRight, profile?.RightTrigger, global);
                        
                        // Power has the pre-analog band removed, so a pull inside that band
                        // publishes 0 while IsLeftPreAnalogActive is true.
                        _currentState.LeftTrigger = (float)leftState.Power;
                        _currentState.IsLeftPreAnalogActive = leftState.IsPreAnalog;
                        _currentState.IsLeftPseudoDigitalActive = leftState.IsPseudoDigital;
                        
                        _currentState.RightTrigger = (float)rightState.Power;
                        _currentState.IsRightPreAnalogActive = rightState.IsPreAnalog;
                        _currentState.IsRightPseudoDigitalActive = rightState.IsPseudoDigital;
                    }
                }
            }
        }

        /// <summary>
        /// GamepadConfigService.ProcessStick on a stick's raw counts, as -1..1 in and out.
        /// </summary>
        private static (short X, short Y) ProcessStick(short x, short y, StickConfig config)
        {
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1; on the way
            // back, a result of 1.0 would be 32768, so the clamp holds it at 32767.
            var (px, py) = GamepadConfigService.ProcessStick(x / 32768.0, y / 32768.0, config);
            return ((short)Math.Clamp(px * 32768, -32768, 32767), (short)Math.Clamp(py * 32768, -32768, 32767));
        }

        private short ScaleByteToShort(byte value)
        {
            // 0..255 -> -32768..32767
            // (val - 128) * 256
            // 255 -> 127 * 256 = 32512 (close to 32767)
            // 0 -> -128 * 256 = -32768
            return (short)((value - 128) * 256);
        }

        private short ScaleByteToShortInverted(byte value)
        {
            // Y-Axis: Up is usually 0 in HID, but Up should be Positive in Controller Logic
            // So Invert: 128 is Center.
            // Raw 0 (Up) -> Should be 32767
            // Raw 255 (Down) -> Should be -32768
            int invVal = (128 - value) * 256;
            // Only raw 0 reaches a clamp: (128 - 0) * 256 = 32768 becomes 32767, while 255 gives
            // -32512, so no byte hits the lower clamp.
            if (invVal > 32767) invVal = 32767;
            if (invVal < -32768) invVal = -32768;
            return (short)invVal;
        }
    }
}
