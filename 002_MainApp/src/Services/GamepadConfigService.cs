using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace MainApp.Services
{
    public class StickConfig
    {
        public double Deadzone { get; set; } = 0.05; // 0.0 - 1.0
        public double OuterThreshold { get; set; } = 1.0; // Point where 100% reached
        public MainApp.Models.ResponseCurveConfig ResponseCurve { get; set; } = new MainApp.Models.ResponseCurveConfig();
        public CalibrationData Calibration { get; set; } = new CalibrationData();
    }

    public class CalibrationData
    {
        public double MinX { get; set; } = -1.0;
        public double MaxX { get; set; } = 1.0;
        public double MinY { get; set; } = -1.0;
        public double MaxY { get; set; } = 1.0;
        public double NoiseRadius { get; set; } = 0.0;
    }

    public class TriggerConfig
    {
        public double MinRange { get; set; } = 0.0;
        public double MaxRange { get; set; } = 1.0;
    }

    public class GamepadProfile
    {
        public string? HidPath { get; set; }
        public StickConfig LeftStick { get; set; } = new StickConfig();
        public StickConfig RightStick { get; set; } = new StickConfig();
        public TriggerConfig LeftTrigger { get; set; } = new TriggerConfig();
        public TriggerConfig RightTrigger { get; set; } = new TriggerConfig();
    }

    public class GlobalGamepadConfig
    {
        // Quantization Settings
        // Pre-Analog: Threshold at which trigger activates to "Pre-Analog" state (0.0-1.0)
        public double PreAnalogThreshold { get; set; } = 0.4;
        public bool PreAnalogKeepActive { get; set; } = true; // Once active, stays active over the whole travel
        
        // Pseudo-Digital: Threshold for "Digital" binary state (0.0-1.0) (e.g. 0.1 covers Pre-Analog usually)
        public double PseudoDigitalThreshold { get; set; } = 0.1;
    }

    public class GamepadConfigService
    {
        private const string LocalConfigFileName = "gamepad_profiles.json";
        private const string GlobalConfigFileName = "gamepad_global.json";
        
        // Config stored in AppData (not in the installation directory)
        private string _dataDir;
        private Dictionary<string, GamepadProfile> _profiles;
        public GlobalGamepadConfig GlobalConfig { get; private set; }

        /// <summary>
        /// Migration must run before both loads so that copied files are the ones read. Old files
        /// are copied, not moved.
        /// </summary>
        public GamepadConfigService()
        {
            // Use AppData for config storage instead of install directory
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _dataDir = Path.Combine(appData, "AmdHandheldControl");

            if (!Directory.Exists(_dataDir))
            {
                Directory.CreateDirectory(_dataDir);
            }

            // Migrate from old location (install directory) if files exist there
            string oldDataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            MigrateFile(oldDataDir, LocalConfigFileName);
            MigrateFile(oldDataDir, GlobalConfigFileName);

            LoadGlobalConfig();
            LoadProfiles();
        }

        private void MigrateFile(string oldDir, string fileName)
        {
            string oldPath = Path.Combine(oldDir, fileName);
            string newPath = Path.Combine(_dataDir, fileName);

            // An existing file in the new location is never overwritten. If the copy fails, the
            // defaults below apply.
            if (File.Exists(oldPath) && !File.Exists(newPath))
            {
                try
                {
                    File.Copy(oldPath, newPath);
                }
                catch (Exception)
                {
                }
            }
        }

        private void LoadGlobalConfig()
        {
            string filePath = Path.Combine(_dataDir, GlobalConfigFileName);
            
            if (File.Exists(filePath))
            {
                try
                {
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var json = File.ReadAllText(filePath);
                    GlobalConfig = JsonSerializer.Deserialize<GlobalGamepadConfig>(json, options);
                }
                catch
                {
                    GlobalConfig = new GlobalGamepadConfig();
                }
            }
            else
            {
                GlobalConfig = new GlobalGamepadConfig();
                // Only a missing file is recreated with defaults. An unreadable file falls back to
                // defaults in memory and is left untouched on disk.
                SaveGlobalConfig();
            }
        }

        /// <summary>
        /// Unlike the loaders, write errors propagate to the caller.
        /// </summary>
        public void SaveGlobalConfig()
        {
            string filePath = Path.Combine(_dataDir, GlobalConfigFileName);

            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(GlobalConfig, options);
            File.WriteAllText(filePath, json);
        }

        private void LoadProfiles()
        {
            _profiles = new Dictionary<string, GamepadProfile>();
            string filePath = Path.Combine(_dataDir, LocalConfigFileName);
            
            if (File.Exists(filePath))
            {
                try
                {
                    string json = File.ReadAllText(filePath);
                    var list = JsonSerializer.Deserialize<List<GamepadProfile>>(json);
                    if (list != null)
                    {
                        foreach (var p in list)
                        {
                            // When two entries share a HidPath, the later one replaces the earlier
                            // one.
                            _profiles[p.HidPath] = p;
                        }
                    }
                }
                catch
                {
                    // Keep a copy of the unreadable file, since the next save replaces it.
                    try { File.Copy(filePath, filePath + ".bak", true); } catch { }
                }
            }
        }

        public void SaveProfiles()
        {
            string filePath = Path.Combine(_dataDir, LocalConfigFileName);

            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(_profiles.Values.ToList(), options);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Récupère ou crée un profil pour une manette spécifique (par Path HID)
        /// </summary>
        public GamepadProfile GetProfile(string hidPath)
        {
            // A null or empty path gets a fresh profile that is neither stored nor saved, so
            // changes to it are lost.
            if (string.IsNullOrEmpty(hidPath)) return new GamepadProfile(); // Default volatile

            // Returns the cached instance itself. Caller edits change it in memory, but they reach
            // disk only on the next SaveProfiles.
            if (_profiles.TryGetValue(hidPath, out var profile))
            {
                return profile;
            }

            // Création nouveau profil
            var newProfile = new GamepadProfile { HidPath = hidPath };
            
            _profiles[hidPath] = newProfile;
            SaveProfiles();
            
            return newProfile;
        }

        public void UpdateProfile(GamepadProfile profile)
        {
            // Profiles without a HidPath are silently ignored.
            if (string.IsNullOrEmpty(profile.HidPath)) return;
            _profiles[profile.HidPath] = profile;
            SaveProfiles();
        }
        
        /// <summary>
        /// Applique les réglages globaux + profil aux valeurs brutes de trigger (0.0-1.0)
        /// Puis calcule l'état Hybride.
        /// </summary>
        public static double ProcessTrigger(double rawInput, TriggerConfig local, GlobalGamepadConfig global)
        {
            // 1. Min/Max Mapping (Calibration locale)
            double min = local?.MinRange ?? 0.0;
            double max = local?.MaxRange ?? 1.0;
            double range = max - min;
            // If max is not above min, the range floors at 0.01. The mapping then acts almost as a
            // step at min.
            if (range < 0.01) range = 0.01; // Éviter division par zero

            double mappedInput = 0.0;
            // Input outside [min, max] clamps to 0 or 1.
            if (rawInput < min) mappedInput = 0.0;
            else if (rawInput > max) mappedInput = 1.0; 
            else mappedInput = (rawInput - min) / range;

            // 2. Hybrid Threshold Logic
            // Zone Morte Pré-Analogique
            double preThreshold = global?.PreAnalogThreshold ?? 0.0;
            if (mappedInput < preThreshold)
            {
                return 0.0;
            }

            // Remapping Pré-Analogique : [Threshold -> 1.0] devient [0.0 -> 1.0]
            double denom = (1.0 - preThreshold);
            // A threshold of 0.99 or more makes any input past it give full output.
            if (denom < 0.01) return 1.0; // Prévenir division par zero si threshold est 1.0

            // Example: min 0.1, max 0.9, raw 0.5 maps to 0.5. With a threshold of 0.4, the output
            // is (0.5 - 0.4) / 0.6 ≈ 0.167.
            return (mappedInput - preThreshold) / denom;
        }

        /// <summary>
        /// Retourne les états Pseudo-Digital et Pre-Analog pour la logique de bouton.
        /// Utilise les valeurs calibrées (Min/Max) comme source de vérité.
        /// </summary>
        public static (bool PreAnalog, bool PseudoDigital) GetTriggerState(double rawInput, TriggerConfig local, GlobalGamepadConfig global)
        {
            // 1. Calibration (Min/Max)
            double min = local?.MinRange ?? 0.0;
            // This calibration step must stay identical to ProcessTrigger so the button states
            // match the analog value.
            double max = local?.MaxRange ?? 1.0;
            double range = max - min;
            if (range < 0.01) range = 0.01;

            double mappedInput = 0.0;
            if (rawInput < min) mappedInput = 0.0;
            else if (rawInput > max) mappedInput = 1.0; 
            else mappedInput = (rawInput - min) / range;

            // 2. Logique Binaire
            
            // Configurations
            double preThreshold = global?.PreAnalogThreshold ?? 0.4;
            bool preKeepActive = global?.PreAnalogKeepActive ?? false;
            double pseudoThreshold = global?.PseudoDigitalThreshold ?? 0.1;
            
            // A) Pre-Analog (BindPreanalogTriggers)
            // Condition de base : Détection du début de la zone pré-analogique
            bool currentPreState = (mappedInput >= 0.01 && mappedInput <= preThreshold);
            
            // KeepActive : l'état reste actif sur toute la course dès le début de l'appui.
            bool hasLatch = (preKeepActive && mappedInput >= 0.01); 

            // With threshold 0.4, mapped 0.3 is Pre-Analog either way. Mapped 0.6 is Pre-Analog
            // only with KeepActive. Below 0.01 it is never set.
            bool pre = currentPreState || hasLatch;

            // B) Pseudo-Digital : simple seuil
            bool pseudo = (mappedInput > pseudoThreshold); // Simple scalar check (> 0.1)
            
            return (pre, pseudo);
        }

        public static (double x, double y) ProcessStick(double rawX, double rawY, StickConfig config)
        {
            // A null config passes raw values through unchanged.
            if (config == null) return (rawX, rawY);

            // 1. Normalisation calibrée
            double maxX = (rawX >= 0) ? config.Calibration.MaxX : Math.Abs(config.Calibration.MinX);
            // Each sign uses its own calibrated extent. Example: MinX -0.8 with raw -0.4 gives
            // -0.5. The 0.1 floor below caps the gain at 10x and avoids division by zero.
            double maxY = (rawY >= 0) ? config.Calibration.MaxY : Math.Abs(config.Calibration.MinY);

            // Protection
            if (maxX < 0.1) maxX = 0.1;
            if (maxY < 0.1) maxY = 0.1;

            double normalizedX = rawX / maxX;
            double normalizedY = rawY / maxY;

            // 2. Calcul Magnitude
            double magnitude = Math.Sqrt((normalizedX * normalizedX) + (normalizedY * normalizedY));

            // The deadzone is radial, tested on the combined magnitude rather than per axis.
            if (magnitude < config.Deadzone)
            {
                return (0.0, 0.0);
            }

            // 3. Gestion Réponse / Outer Bounds
            double pct = config.OuterThreshold;
            // Keeps the denominator below positive when OuterThreshold is not above Deadzone.
            if (pct <= config.Deadzone) pct = config.Deadzone + 0.01;
            
            // Progression linéaire simple entre Deadzone et OuterBound
            // output = (input - dz) / (out - dz)
            double linearizedMag;
            if (magnitude >= pct) 
            {
                linearizedMag = 1.0;
            }
            else 
            {
                // Example: deadzone 0.05, outer 1.0, magnitude 0.525 gives 0.5.
                linearizedMag = (magnitude - config.Deadzone) / (pct - config.Deadzone);
            }

            // 3.5 Response Curve (Bezier) -> Applique sur le net (0-1)
            if (config.ResponseCurve != null)
            {
                linearizedMag = ApplyResponseCurve(linearizedMag, config.ResponseCurve);
            }

            // Reached with zero input only when Deadzone is 0 or less. It guards the division by
            // magnitude.
            if (magnitude < 0.00001) return (0.0, 0.0);
            // Direction is kept and the output length equals the curve result.
            double unitX = normalizedX / magnitude;
            double unitY = normalizedY / magnitude;

            // Ici on renvoie un double (direction unitaire * magnitude)
            double finalX = unitX * linearizedMag;
            double finalY = unitY * linearizedMag;

            return (finalX, finalY);
        }

        private static double ApplyResponseCurve(double input, Models.ResponseCurveConfig curve)
        {
             // The curve's ends are fixed at (0,0) and (1,1), so inputs outside (0,1) clamp.
             if (input <= 0) return 0; // Should be handled by deadzone actually
             if (input >= 1.0) return 1.0;
             
             // Solve Bezier X(t) = input to find t
             double t = SolveBezierX(input, curve.P1X, curve.P2X);
             
             // Evaluate Y(t)
             // Formula: (1-t)^3*0 + 3(1-t)^2*t*P1Y + 3(1-t)*t^2*P2Y + t^3*1
             double invT = 1 - t;
             // The P0 = (0,0) and P3 = (1,1) terms reduce to 0 and t³.
             double y = (3 * invT * invT * t * curve.P1Y) + 
                        (3 * invT * t * t * curve.P2Y) + 
                        (t*t*t);
             
             return y;
        }

        /// <summary>
        /// Bisection on t in [0,1]. It assumes X(t) rises with t.
        /// </summary>
        private static double SolveBezierX(double targetX, double p1x, double p2x)
        {
            // Recherche binaire (X supposé monotone)
            
            // NOTE: x(t) = 3(1-t)^2*t*p1x + 3(1-t)*t^2*p2x + t^3 (since p0x=0, p3x=1)
            // We want to solve x(t) - targetX = 0
            
            double t0 = 0.0;
            double t1 = 1.0;
            double t = 0.5;
            
            // Each pass halves the interval, so 15 passes leave it 1/32768 ≈ 3e-5 wide.
            for (int i = 0; i < 15; i++) // 15 iterations give high precision approx
            {
                t = t0 + (t1 - t0) * 0.5;
                double invT = 1.0 - t;
                double currentX = (3 * invT * invT * t * p1x) + 
                                  (3 * invT * t * t * p2x) + 
                                  (t * t * t);
                
                if (currentX > targetX) t1 = t;
                else t0 = t;
            }
            
            return t;
        }
    }
}
