/*
 * Holds per-device stick and trigger settings plus global trigger thresholds, loads them from two
 * JSON files in an app data folder, reloads them on change, and supplies the math that applies
 * them. The constructor loads both files and starts a FileSystemWatcher. Change events re-arm a
 * 500 ms one-shot timer whose callback reloads both files, replacing GlobalConfig and the profile
 * dictionary. GetProfile serves a device's profile or a fresh default. The static GetTriggerState
 * and ProcessStick turn normalized raw input into output values, and ProcessStick shapes magnitude
 * through ApplyResponseCurve, a cubic Bezier solved by bisection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Diagnostics;

namespace CoreService.Services.Input
{
    /// <summary>
    /// Per-stick shaping used by ProcessStick; Deadzone and OuterThreshold are magnitudes in the
    /// calibrated -1..1 space.
    /// </summary>
    public class StickConfig
    {
        public CoreService.Models.ResponseCurveConfig ResponseCurve { get; set; } = new CoreService.Models.ResponseCurveConfig();
        public double Deadzone { get; set; } = 0.05; // 5%
        public double OuterThreshold { get; set; } = 1.0;         // Default 1.0 (100% max)
        public CalibrationData Calibration { get; set; } = new CalibrationData();
    }

    /// <summary>
    /// Per-axis travel limits; ProcessStick divides positive input by Max and negative input by the
    /// absolute Min, each floored at 0.1.
    /// </summary>
    public class CalibrationData
    {
        public double MinX { get; set; } = -1.0;
        public double MaxX { get; set; } = 1.0;
        public double MinY { get; set; } = -1.0;
        public double MaxY { get; set; } = 1.0;
        public double NoiseRadius { get; set; } = 0.0;
    }

    /// <summary>
    /// Raw trigger window in 0..1 units; GetTriggerState maps MinRange to 0% and MaxRange to 100%.
    /// </summary>
    public class TriggerConfig
    {
        public double MinRange { get; set; } = 0.0; // 0% factory default (Actuation point)
        public double MaxRange { get; set; } = 1.0; // 100% factory default
    }

    /// <summary>
    /// LoadProfiles keys the dictionary by HidPath, and GetProfile looks profiles up by the device
    /// path its caller passes.
    /// </summary>
    public class GamepadProfile
    {
        public string HidPath { get; set; }
        public StickConfig LeftStick { get; set; } = new StickConfig();
        public StickConfig RightStick { get; set; } = new StickConfig();
        public TriggerConfig LeftTrigger { get; set; } = new TriggerConfig();
        public TriggerConfig RightTrigger { get; set; } = new TriggerConfig();
        
    }
    
    /// <summary>
    /// Thresholds in raw-percent units, shared across profiles and read by GetTriggerState.
    /// </summary>
    public class GlobalGamepadConfig
    {
        public double PreAnalogThreshold { get; set; } = 0.4; // Default 0.4
        public bool PreAnalogKeepActive { get; set; } = true;
        public double PseudoDigitalThreshold { get; set; } = 0.1; // Default 0.1 (10%)
    }

    public class GamepadConfigService
    {
        private const string LocalConfigFileName = "gamepad_profiles.json";
        private const string GlobalConfigFileName = "gamepad_global.json";
        
        /// <summary>
        /// Replaced as a whole object on reload, so a caller holding the old instance keeps a
        /// consistent set of values.
        /// </summary>
        public GlobalGamepadConfig GlobalConfig { get; private set; } = new GlobalGamepadConfig();

        /// <summary>
        /// Replaced by a new dictionary on each successful load rather than edited in place, so
        /// GetProfile on the reader thread never sees a partial rebuild.
        /// </summary>
        private Dictionary<string, GamepadProfile> _profiles = new Dictionary<string, GamepadProfile>();
        
        private string _dataDir;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// One-shot debounce timer, created on the first change event and re-armed by later ones.
        /// </summary>
        private System.Threading.Timer _reloadTimer;
        private object _reloadLock = new object();

        /// <summary>
        /// Any failure here is logged and leaves the default GlobalConfig and an empty profile set,
        /// possibly with no watcher running.
        /// </summary>
        public GamepadConfigService()
        {
            try 
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                _dataDir = Path.Combine(appData, "AmdHandheldControl");
                if (!Directory.Exists(_dataDir)) Directory.CreateDirectory(_dataDir);
                
                LoadGlobalConfig();
                LoadProfiles();
                
                // Initialize File Watcher
                _watcher = new FileSystemWatcher(_dataDir);
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime;
                // The wildcard matches both the profile file and the global file, and a change to
                // either one reloads both.
                _watcher.Filter = "gamepad_*.json";
                _watcher.Changed += OnConfigChanged;
                _watcher.Created += OnConfigChanged;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"GamepadConfig Init Error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// A single save can raise several events; each one pushes the timer's due time back to 500
        /// ms, so the reload runs once, 500 ms after the last event.
        /// </summary>
        private void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            // Debounce logic: wait 500ms
            lock (_reloadLock)
            {
                 if (_reloadTimer != null) 
                    _reloadTimer.Change(500, System.Threading.Timeout.Infinite);
                 else
                    _reloadTimer = new System.Threading.Timer((state) => OnReloadTimer(state), null, 500, System.Threading.Timeout.Infinite);
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool thread; reloading both files keeps the pair in step whichever one
        /// changed.
        /// </summary>
        private void OnReloadTimer(object state)
        {
            Debug.WriteLine("[GamepadConfig] Detected config change. Reloading...");
            LoadGlobalConfig();
            LoadProfiles();
        }

        /// <summary>
        /// A missing file, a read error or a parse error each leave the current GlobalConfig in
        /// place; property names match case-insensitively.
        /// </summary>
        private void LoadGlobalConfig()
        {
            string path = Path.Combine(_dataDir, GlobalConfigFileName);
            if (File.Exists(path))
            {
                try
                {
                    // Retry read up to 3 times in case of file locking
                    string json = ReadFileWithRetry(path);
                    JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    GlobalConfig = JsonSerializer.Deserialize<GlobalGamepadConfig>(json, options);
                }
                catch (Exception ex) { Debug.WriteLine($"GlobalConfig Load Error: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Unlike the global file, property names here use JsonSerializer's default case-sensitive
        /// matching. Duplicate HidPath entries collapse to the last one. A null HidPath makes the
        /// indexer throw, so the load is logged as an error and the previous dictionary is kept.
        /// </summary>
        private void LoadProfiles()
        {
            string path = Path.Combine(_dataDir, LocalConfigFileName);
            if (File.Exists(path))
            {
                try
                {
                    // Retry read up to 3 times in case of file locking
                    string json = ReadFileWithRetry(path);
                    
                    var list = JsonSerializer.Deserialize<List<GamepadProfile>>(json);
                    if (list != null)
                    {
                         var newDict = new Dictionary<string, GamepadProfile>();
                         foreach (var p in list) newDict[p.HidPath] = p;
                         _profiles = newDict; // Atomic swap
                    }
                }
                catch (Exception ex) { Debug.WriteLine($"Profile Load Error: {ex.Message}"); }
            }
        }
        
        /// <summary>
        /// Makes three attempts that swallow IOException, each followed by a 100 ms pause, then a
        /// fourth attempt whose exception reaches the caller's catch.
        /// </summary>
        private string ReadFileWithRetry(string path)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            return File.ReadAllText(path); // Last attempt, let exception bubble
        }


        /// <summary>
        /// The defaults returned for an empty or unknown path are new objects on each call and are
        /// not stored, so edits made to them are lost.
        /// </summary>
        public GamepadProfile GetProfile(string hidPath)
        {
            if (string.IsNullOrEmpty(hidPath)) return new GamepadProfile();
            if (_profiles != null && _profiles.TryGetValue(hidPath, out var profile))
                return profile;
            return new GamepadProfile { HidPath = hidPath }; // Return default/empty
        }

        
        // Helper to get Trigger State (Power + Flags)
         public static (double Power, bool IsPreAnalog, bool IsPseudoDigital) GetTriggerState(double rawInput, TriggerConfig local, GlobalGamepadConfig global)
        {
            // A missing local config means a full 0..1 window.
            double min = local?.MinRange ?? 0.0;
            double max = local?.MaxRange ?? 1.0;
            
            // Normalize Raw to 0..1 based on local min/max
            // This gives us the "Raw Percent" of the physical pull.
            double range = max - min;
            // The 0.01 floor prevents division by zero or by a negative span when MaxRange is at
            // or below MinRange.
            if (range < 0.01) range = 0.01;
            
            double rawPercent = 0.0;
            // Input is clamped into the window and then scaled; e.g. MinRange 0.1, MaxRange 0.9
            // and raw 0.5 give (0.5 - 0.1) / 0.8 = 0.5.
            if (rawInput < min) rawPercent = 0.0;
            else if (rawInput > max) rawPercent = 1.0;
            else rawPercent = (rawInput - min) / range;

            // Without a global config, the pre-analog threshold falls back to 0.0, not to
            // GlobalGamepadConfig's default of 0.4.
            double preThreshold = global?.PreAnalogThreshold ?? 0.0;
            double pseudoThreshold = global?.PseudoDigitalThreshold ?? 0.1; // Default 10%
            bool keepActive = global?.PreAnalogKeepActive ?? true; // Default Keep Active

            // Pseudo-Digital: RawPercent > PseudoThreshold
            // This is purely based on RAW percentage (Default: 10%)
            // Independent of Pre-Analog settings.
            bool isDigital = rawPercent > pseudoThreshold;

            // Pre-Analog: RawPercent < PreThreshold
            double power = 0.0;
            bool isPre = false;

            // Any pull above 0.001 is flagged pre-analog while below the threshold, and also above
            // it when keepActive is set; a released trigger clears the flag.
            if (rawPercent > 0.001)
            {
                if (rawPercent < preThreshold)
                {
                    isPre = true;
                }
                else if (keepActive)
                {
                    // If KeepActive is true, the Pre-Analog state stays active
                    // until release (<= 0.001).
                    isPre = true;
                }
            }

            // Power Calculation (Remap from Threshold to Max)
            if (rawPercent < preThreshold)
            {
                // With a threshold of 0.4, a rawPercent of 0.3 gives power 0 but flags pre-analog
                // and, being above 0.1, pseudo-digital as well.
                power = 0.0; // Consumed by pre-analog
            }
            else
            {
                // Remap [Threshold, Max] -> [0, 1]
                double denom = 1.0 - preThreshold;
                // A threshold of 0.99 or more leaves no room to remap, so any pull at or past it
                // is full power; otherwise, e.g. rawPercent 0.5 with threshold 0.4 gives 0.1 / 0.6
                // ≈ 0.167.
                if (denom < 0.01) power = 1.0; 
                else power = (rawPercent - preThreshold) / denom;
            }

            return (power, isPre, isDigital);
        }

        /// <summary>
        /// Takes inputs in -1..1 per axis, and with no config passes them straight through.
        /// Otherwise calibration stretches each half-axis and the magnitude is cut by the inner
        /// deadzone. The magnitude is then rescaled to 0..1 up to OuterThreshold, shaped by the
        /// response curve and put back along the original direction.
        /// </summary>
        public static (double X, double Y) ProcessStick(double rawX, double rawY, StickConfig config)
        {
            if (config == null) return (rawX, rawY);

            // 1. Determine Coordinate Dimensions (Oval)
            // If input is positive, we divide by MaxX. If negative, we divide by abs(MinX).
            // This handles asymmetric oval calibration (e.g. Min: -0.5, Max: 1.0).
            double dimX = rawX >= 0 ? config.Calibration.MaxX : Math.Abs(config.Calibration.MinX);
            double dimY = rawY >= 0 ? config.Calibration.MaxY : Math.Abs(config.Calibration.MinY);

            // Safety (Prevent zero distance)
            if (dimX < 0.1) dimX = 0.1; // Minimum reasonable movement
            if (dimY < 0.1) dimY = 0.1;

            // 2. Normalize to -1..1 range (Logical Space)
            double nx = rawX / dimX;
            // e.g. MinX -0.5 with rawX -0.25 gives dimX 0.5 and nx -0.5, so a short negative
            // half-axis is stretched to full scale.
            double ny = rawY / dimY;

            // 3. Radial Mapping (Angle + Magnitude)
            // Calculate Logical Magnitude
            double mag = Math.Sqrt(nx * nx + ny * ny);

            // 3.1 Inner Deadzone
            if (mag < config.Deadzone) return (0, 0);

            // 3.2 Outer Scaling & Threshold
            double outerThreshold = config.OuterThreshold;
            // Keeps the rescale denominator positive when OuterThreshold is set at or inside the
            // deadzone.
            if (outerThreshold <= config.Deadzone) outerThreshold = config.Deadzone + 0.01;

            // Normalized Magnitude (0..1)
            double normalizedMag;
            // e.g. deadzone 0.05, outer 1.0 and mag 0.5 give (0.5 - 0.05) / 0.95 ≈ 0.474 before
            // the curve; diagonals whose mag exceeds 1 also land at 1.0.
            if (mag >= outerThreshold) 
                normalizedMag = 1.0;
            else 
                normalizedMag = (mag - config.Deadzone) / (outerThreshold - config.Deadzone);
            
            // 3.3 Apply Response Curve
            if (config.ResponseCurve != null)
                normalizedMag = ApplyResponseCurve(normalizedMag, config.ResponseCurve);
            
            // Check before division
            if (mag < 1e-5) return (0, 0);

            // 4. Recompose to Logical Space (Angle x NewMagnitude)
            // We return LOGICAL coordinates (-1..1 scaled).
            double finalX = (nx / mag) * normalizedMag;
            double finalY = (ny / mag) * normalizedMag;

            // The direction comes from dividing by the unshaped mag, and the magnitude is the
            // shaped value; the 1e-5 guard above only matters for a deadzone below 1e-5, such as
            // 0.
            return (finalX, finalY);
        }

        /// <summary>
        /// Treats the curve as a cubic Bezier from (0,0) to (1,1) with control points P1 and P2.
        /// Bisection finds the t where X(t) equals the input, and Y at that t is the output, while
        /// inputs at or beyond 0 and 1 return those endpoints. E.g. with P1 = (1/3, 1/3) and P2 =
        /// (2/3, 2/3), X(t) = t and the output is close to the input.
        /// </summary>
        public static double ApplyResponseCurve(double input, CoreService.Models.ResponseCurveConfig curve)
        {
            if (input <= 0) return 0;
            if (input >= 1) return 1;

            double t0 = 0.0;
            double t1 = 1.0;
            double tGuess = 0.5;
            // Ten halvings narrow the t interval to a width of 1/1024.
            int maxSteps = 10;
            
            // Binary search for t such that Bezier.X(t) = input
            // Bezier.X(t) = 3(1-t)^2*t*P1x + 3(1-t)*t^2*P2x + t^3
            // We assume monotonic X for standard joystick curves.

            for (int i = 0; i < maxSteps; i++)
            {
                tGuess = t0 + (t1 - t0) * 0.5; // Bisect

                double oneMinusTGuess = 1 - tGuess;
                // Calculate Bezier X at tGuess
                double val = 3 * oneMinusTGuess * oneMinusTGuess * tGuess * curve.P1X + 
                             3 * oneMinusTGuess * tGuess * tGuess * curve.P2X + 
                             tGuess * tGuess * tGuess;

                // Lowering t1 when X overshoots, and raising t0 otherwise, keeps the target X
                // between the two bounds.
                if (val > input) t1 = tGuess; // Whether > input or < input determines direction
                else t0 = tGuess;
            }
            
            // Calculate Y at t
            double finalT = 1 - tGuess; 
            // Same cubic form as X, but using the Y control coordinates.
            return 3 * finalT * finalT * tGuess * curve.P1Y + 
                   3 * finalT * tGuess * tGuess * curve.P2Y + 
                   tGuess * tGuess * tGuess;
        }
    }
}
