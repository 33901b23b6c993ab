using System;
using System.Text.Json;

namespace OverlayApp.Services
{
    /// <summary>
    /// Maps SignalR sensor events to gyroscope data structure with ID filtering.
    /// </summary>
    public class GyroGamepadMapper : IDisposable
    {
        public event Action<float, float, float>? GyroDataReceived;
        
        // Event with SourceId for filtering
        public event Action<float, float, float, bool, bool, string>? AccelDataReceived; // X, Y, Z, Tap, Shake, SourceId

        // Raised when the virtual controller's IsGyroActive (gyro injection on) changes
        public event Action<bool>? GyroActiveStateChanged;
        private bool? _lastGyroActive;

        private bool _isEnabled = false;
        private Models.GyroAxisMapping _axisMapping = new Models.GyroAxisMapping(); // Default axis mapping

        /// <summary>
        /// Sets the axis mapping configuration for Pitch/Yaw/Roll calculation.
        /// </summary>
        public void SetAxisMapping(Models.GyroAxisMapping mapping)
        {
            // Throws before assigning, so a rejected mapping leaves the previous one in effect.
            if (!mapping.IsValid())
                throw new ArgumentException("Invalid axis mapping - duplicate or invalid axes");
            
            _axisMapping = mapping;
        }

        public void Enable()
        {
            // Prevents a second subscription, which would raise every event twice.
            if (_isEnabled) return;
            
            if (App.SignalR != null)
            {
                App.SignalR.InputStateReceived += OnInputReceived;
                App.SignalR.VControllerStateReceived += OnVControllerStateReceived;
            }
            _isEnabled = true;
        }

        public void Disable()
        {
            if (!_isEnabled) return;

            if (App.SignalR != null)
            {
                App.SignalR.InputStateReceived -= OnInputReceived;
                App.SignalR.VControllerStateReceived -= OnVControllerStateReceived;
            }
            _isEnabled = false;
        }

        /// <summary>
        /// Called when VControllerStateReceived fires; raises GyroActiveStateChanged on a change
        /// </summary>
        private void OnVControllerStateReceived(object state)
        {
            if (state is not JsonElement json || json.ValueKind != JsonValueKind.Object) return;
            if (!json.TryGetProperty("IsGyroActive", out var prop) && !json.TryGetProperty("isGyroActive", out prop)) return;
            if (prop.ValueKind != JsonValueKind.True && prop.ValueKind != JsonValueKind.False) return;

            bool isActive = prop.GetBoolean();
            if (_lastGyroActive == isActive) return;
            _lastGyroActive = isActive;
            GyroActiveStateChanged?.Invoke(isActive);
        }

        /// <summary>
        /// Called when InputStateReceived event fires
        /// </summary>
        private void OnInputReceived(object state)
        {
            ProcessInput(state);
        }

        /// <summary>
        /// Extracts gyroscope and accelerometer data from SignalR state
        /// </summary>
        private void ProcessInput(object state)
        {
            // Local helper to get value regardless of case (PascalCase or camelCase)
            float GetFloatSafe(JsonElement element, string name)
            {
                // Try lower case first char
                char first = char.ToLower(name[0]);
                // The camelCase name is tried before PascalCase. A missing or non-numeric field
                // reads as 0 rather than failing.
                if (element.TryGetProperty(first + name.Substring(1), out var prop) && prop.ValueKind == JsonValueKind.Number)
                    return (float)prop.GetDouble();

                if (element.TryGetProperty(name, out prop) && prop.ValueKind == JsonValueKind.Number)
                    return (float)prop.GetDouble();

                return 0f;
            }

            bool GetBoolSafe(JsonElement element, string name)
            {
                // Matches the exact name only. Callers check "isTap" inside sensors and "IsTap" at
                // the top level; other spellings read as false.
                if (element.TryGetProperty(name, out var prop))
                {
                    if (prop.ValueKind == JsonValueKind.True || prop.ValueKind == JsonValueKind.False)
                        return prop.GetBoolean();
                }
                return false;
            }

            try
            {
                // A state that is not a boxed JsonElement throws here, and the message is dropped
                // by the empty catch below.
                var json = (JsonElement)state;

                if (json.ValueKind == JsonValueKind.Object)
                {
                    // Extract SourceId for filtering
                    string sourceId = "-";
                    // A non-string SourceId makes GetString throw, which drops the whole message.
                    if (json.TryGetProperty("SourceId", out var srcProp) || json.TryGetProperty("sourceId", out srcProp))
                    {
                        sourceId = srcProp.GetString() ?? "-";
                    }

                    // DETECT FORMAT: New Float Sensors vs Legacy Int16
                    if ((json.TryGetProperty("sensors", out var sensorsElem) || json.TryGetProperty("Sensors", out sensorsElem)) 
                        && sensorsElem.ValueKind == JsonValueKind.Object)
                    {
                        // === NEW FORMAT: Float Sensors ===
                        float pitch = GetFloatSafe(sensorsElem, "Pitch");
                        // The new format passes values through as given, with no scaling and no
                        // axis mapping.
                        float yaw = GetFloatSafe(sensorsElem, "Yaw");
                        float roll = GetFloatSafe(sensorsElem, "Roll");
                        
                        float accelX = GetFloatSafe(sensorsElem, "AccelX");
                        float accelY = GetFloatSafe(sensorsElem, "AccelY");
                        float accelZ = GetFloatSafe(sensorsElem, "AccelZ");
                        
                        // Tap/Shake flags (top-level or in sensors)
                        bool isTap = false;
                        bool isShake = false;
                        
                        if (GetBoolSafe(sensorsElem, "isTap") || GetBoolSafe(json, "IsTap")) isTap = true;
                        if (GetBoolSafe(sensorsElem, "isShake") || GetBoolSafe(json, "IsShake")) isShake = true;

                        // Direct pass-through - no conversion needed
                        GyroDataReceived?.Invoke(pitch, yaw, roll);
                        AccelDataReceived?.Invoke(accelX, accelY, accelZ, isTap, isShake, sourceId);
                        return;
                    }
                    else
                    {
                        // === LEGACY FORMAT: Int16 (Retro compatibility) ===
                        short gx = json.GetProperty("gyroX").GetInt16();
                        // A missing field or a value outside the Int16 range throws, and the whole
                        // message is dropped.
                        short gy = json.GetProperty("gyroY").GetInt16();
                        short gz = json.GetProperty("gyroZ").GetInt16();

                        short ax = json.GetProperty("accelX").GetInt16();
                        short ay = json.GetProperty("accelY").GetInt16();
                        short az = json.GetProperty("accelZ").GetInt16();

                        // Tap/Shake flags
                        bool isTap = false;
                        bool isShake = false;

                        // Legacy flags are read only at the top level, with camelCase preferred. A
                        // non-boolean value throws.
                        if (json.TryGetProperty("isTap", out var tapProp)) isTap = tapProp.GetBoolean();
                        else if (json.TryGetProperty("IsTap", out tapProp)) isTap = tapProp.GetBoolean();

                        if (json.TryGetProperty("isShake", out var shakeProp)) isShake = shakeProp.GetBoolean();
                        else if (json.TryGetProperty("IsShake", out shakeProp)) isShake = shakeProp.GetBoolean();

                        const float GYRO_SCALE = 0.06103702f;
                        const float ACCEL_SCALE = 6.1035156E-05f;

                        // Example: gx = 1000 gives xr ≈ 61.04. The axis mapping then picks among
                        // these scaled axes, while accelerometer axes keep their raw order.
                        float xr = gx * GYRO_SCALE;
                        float yr = gy * GYRO_SCALE;
                        float zr = gz * GYRO_SCALE;

                        float ax_out = ax * ACCEL_SCALE;
                        float ay_out = ay * ACCEL_SCALE;
                        float az_out = az * ACCEL_SCALE;
                        
                        // Apply axis mapping for legacy format
                        float pitch = _axisMapping.GetAxisValue(xr, yr, zr, _axisMapping.PitchAxis, _axisMapping.PitchInverted);
                        float yaw = _axisMapping.GetAxisValue(xr, yr, zr, _axisMapping.YawAxis, _axisMapping.YawInverted);
                        float roll = _axisMapping.GetAxisValue(xr, yr, zr, _axisMapping.RollAxis, _axisMapping.RollInverted);
                        
                        GyroDataReceived?.Invoke(pitch, yaw, roll); 
                        AccelDataReceived?.Invoke(ax_out, ay_out, az_out, isTap, isShake, sourceId);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only unsubscribes, so calling Enable afterwards subscribes again.
        /// </summary>
        public void Dispose()
        {
            Disable();
        }
    }
}
