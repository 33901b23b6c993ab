using System;
using System.Collections.Generic;
using System.Numerics;
using Microsoft.Extensions.Logging;
using CoreService.Models;

namespace CoreService.GestureMapping;

/// <summary>
/// Engine responsible for interpreting raw IMU data into gestures and actions
/// </summary>
public class GestureEngine
{
    private readonly ILogger<GestureEngine> _logger;
    private readonly List<GestureBinding> _bindings = new();
    
    // History buffers for gesture detection
    private Queue<(DateTime Time, float Mag)> _accelerationHistory = new();
    private const int HistoryWindowMs = 500;
    private DateTime _lastTapTime = DateTime.MinValue;
    private bool _lastTapWasDouble;

    // Configurable Thresholds (Defaults for Aggressive/Responsive Mode)
    private float _tapThreshold = 1.4f; // G-Force (Delta from 1.0g)
    /// <summary>
    /// A second spike must arrive more than 50 ms and less than this many milliseconds after the
    /// first to count as a double tap.
    /// </summary>
    private int _tapWindowMs = 400;     // Time window for double tap
    private float _shakeThreshold = 0.5f; // G-Force delta for shake

    public GestureEngine(ILogger<GestureEngine> logger)
    {
        _logger = logger;
    }

    public void AddBinding(GestureBinding binding)
    {
        _bindings.Add(binding);
        _logger.LogInformation("Added gesture binding: {Gesture} -> {Action}", binding.Gesture, binding.Action.Type);
    }

    public void ClearBindings()
    {
        _bindings.Clear();
    }

    public void SetThresholds(float tapThreshold, float shakeThreshold, int tapWindowMs)
    {
        _tapThreshold = tapThreshold;
        _shakeThreshold = shakeThreshold;
        _tapWindowMs = tapWindowMs;
        // The log shows both the stored delta and the absolute trigger, for example a 1.4 delta
        // triggers above 2.40 g.
        _logger.LogInformation($"[GestureEngine] Thresholds updated: TapDelta={_tapThreshold:F2}g (Trig: {1.0f + _tapThreshold:F2}g), ShakeDelta={_shakeThreshold:F2}g, Window={_tapWindowMs}ms");
    }

    /// <summary>
    /// Called once per IMU sample; history and tap timing are per-instance state, so one engine
    /// should serve a single sensor stream.
    /// </summary>
    public List<GestureType> DetectGestures(ImuData imuData)
    {
        var detected = new List<GestureType>();
        
        // Use MAGNITUDE for tap detection (works for any orientation)
        // Gravity = 1.0g, so tap = magnitude significantly above resting state
        float accelMag = imuData.Acceleration.Magnitude;
        
        // 1. Record History
        var now = DateTime.UtcNow;
        // The history holds only the last 500 ms of magnitudes and feeds shake detection.
        _accelerationHistory.Enqueue((now, accelMag));
        
        // Clean old history
        while (_accelerationHistory.Count > 0 && (now - _accelerationHistory.Peek().Time).TotalMilliseconds > HistoryWindowMs)
        {
            _accelerationHistory.Dequeue();
        }

        // 2. Detect Tap/Double Tap (using magnitude)
        // Tap = sudden acceleration spike above gravity
        // Threshold is delta from 1.0g (gravity)
        if (accelMag > 1.0f + _tapThreshold) 
        {
            // With _lastTapTime at DateTime.MinValue the gap is huge, so the first spike always
            // registers as a single tap.
            double timeSinceLastTap = (now - _lastTapTime).TotalMilliseconds;
            
            // Samples within 50 ms of a tap fall through both branches, so one physical spike
            // spread over several samples is not counted twice.
            if (!_lastTapWasDouble && timeSinceLastTap > 50 && timeSinceLastTap < _tapWindowMs) // Debounce > 50ms
            {
                detected.Add(GestureType.DoubleTap);
                _logger.LogInformation("Gesture Detected: DoubleTap");
                // Marking the double tap makes a third spike start a new single tap instead of
                // chaining another double tap.
                _lastTapTime = now;
                _lastTapWasDouble = true;
            }
            else if (timeSinceLastTap > _tapWindowMs || (_lastTapWasDouble && timeSinceLastTap > 50)) // Valid new tap
            {
                detected.Add(GestureType.SingleTap);
                _logger.LogInformation($"Gesture Detected: SingleTap (Mag: {accelMag:F2} > {1.0f + _tapThreshold:F2})");
                _lastTapTime = now;
                _lastTapWasDouble = false;
            }
        }

        // 3. Detect Shake (using magnitude variance)
        if (_accelerationHistory.Count > 5)
        {
            // Counts jumps between neighbouring samples larger than the shake delta; more than
            // three in 500 ms counts as a shake.
            int changes = 0;
            var previous = _accelerationHistory.ToArray()[0].Mag;
            
            // Count significant changes between consecutive magnitudes
            foreach (var item in _accelerationHistory)
            {
                // On the first iteration the item is compared with itself, so it never counts as a
                // change.
                float diff = Math.Abs(item.Mag - previous);
                if (diff > _shakeThreshold)
                {
                    changes++;
                }
                previous = item.Mag;
            }

            // Shake can be reported on every sample while the jumps stay inside the window, not
            // once per shake.
            if (changes > 3)
            {
                detected.Add(GestureType.Shake);
                _logger.LogInformation("Gesture Detected: Shake");
            }
        }

        // 4. Tilt Gestures (Static orientation - these DO need axis awareness)
        // Tilt right/left based on X acceleration beyond gravity
        if (Math.Abs(imuData.Acceleration.X) > 0.5f)
        {
             // Tilts are reported on every sample while the axis exceeds 0.5 g, and one sample can
             // yield a tilt on both axes.
             if (imuData.Acceleration.X > 0) detected.Add(GestureType.TiltRight);
             else detected.Add(GestureType.TiltLeft);
        }
        
        if (Math.Abs(imuData.Acceleration.Y) > 0.5f)
        {
             if (imuData.Acceleration.Y > 0) detected.Add(GestureType.TiltForward);
             else detected.Add(GestureType.TiltBackward);
        }

        return detected;
    }

    /// <summary>
    /// Processes Gyroscope input for mouse control
    /// Returns suggested mouse delta (dx, dy)
    /// </summary>
    public (float X, float Y) ProcessGyroInput(ImuData imuData, GyroMapping config)
    {
        // A disabled mapping returns zero movement rather than null, so callers can always add the
        // result.
        if (!config.Enabled)
            return (0, 0);

        // Get raw angular velocity
        float velocityX = imuData.AngularVelocity.Y; // Yaw maps to Mouse X
        float velocityY = imuData.AngularVelocity.X; // Pitch maps to Mouse Y

        // Apply Deadzone
        if (Math.Abs(velocityX) < config.DeadZone) velocityX = 0;
        if (Math.Abs(velocityY) < config.DeadZone) velocityY = 0;

        // Apply Sensitivity
        velocityX *= config.Sensitivity;
        velocityY *= config.Sensitivity;

        // Invert if needed
        if (config.InvertX) velocityX *= -1;
        if (config.InvertY) velocityY *= -1;

        return (velocityX, velocityY);
    }
}

public class GestureAction
{
    public ActionType Type { get; set; }
    public string? KeyCode { get; set; } // e.g. "VK_SPACE"
    public int? ButtonIndex { get; set; } // 0-11 for controller buttons
    public GyroMapping? GyroConfig { get; set; }
}

public class GyroMapping
{
    public bool Enabled { get; set; }
    public float Sensitivity { get; set; } = 1.0f;
    public bool InvertX { get; set; }
    public bool InvertY { get; set; }
    public float DeadZone { get; set; } = 0.1f;
    public GyroMode Mode { get; set; }
}

public class GestureBinding
{
    public GestureType Gesture { get; set; }
    public GestureAction Action { get; set; } = new();
    /// <summary>
    /// Not read by GestureEngine; detection uses the engine-wide thresholds from SetThresholds.
    /// </summary>
    public float Threshold { get; set; } = 2.5f;
    public bool Enabled { get; set; } = true;
}
