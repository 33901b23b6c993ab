/*
 * Holds plain settings and data objects for the overlay, most of them with initializers so a new
 * instance has usable defaults. AppConfig is the root, and it nests the swipe, display,
 * performance, sensor, battery, adaptive, sound and view settings. Some classes carry a
 * System.Text.Json extension-data dictionary, so JSON properties they don't declare are read into
 * it and written back on save. Only three members do real work: GyroAxisMapping's validation, its
 * axis selection, and VoiceCommand's computed Icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace OverlayApp.Models
{
    /// <summary>
    /// The serializer only assigns properties that appear in the input, so a JSON file that lacks a
    /// key keeps the initializer's value. An explicit null in the file, though, replaces the nested
    /// object.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// There is no initializer and no range check, so the value starts at 0.
        /// </summary>
        public int MonitorIndex { get; set; }
        public bool IsTransparent { get; set; }
        public bool AutomaticUpdates { get; set; } = false;
        public bool StartWithWindows { get; set; } = false;
        public string OverlaySide { get; set; } = "Right"; 
        public bool ShowFirstRun { get; set; } = true;
        public bool EnableUiSound { get; set; } = true;
        /// <summary>
        /// Nothing here clamps the value, so whatever was saved is loaded as it stands.
        /// </summary>
        public int UiVolume { get; set; } = 100;
        public SoundEventsConfig SoundEvents { get; set; } = new SoundEventsConfig();
        public double UiScale { get; set; } = 1.0;
        public int SendKeysDelayMs { get; set; } = 100;
        public string AccentColor { get; set; } = "#5B4FE9";
        public double TransparencyLevel { get; set; } = 0.75;
        public string Language { get; set; } = "EN"; 
        public int CoreUpdateIntervalMs { get; set; } = 100;
        public string ShowPanelCombo1 { get; set; } = "Ctrl+Shift+F9";
        public string ShowPanelCombo2 { get; set; } = ""; 
        public List<ComboDefinition> CustomCombos { get; set; } = new List<ComboDefinition>();
        public BatteryConfig BatterySettings { get; set; } = new BatteryConfig();
        public AdaptiveConfig AdaptiveSettings { get; set; } = new AdaptiveConfig();
        public List<TdpProfileConfig> TdpProfiles { get; set; } = new List<TdpProfileConfig>();
        /// <summary>
        /// The keys are display labels. Of the eight default entries, only FPS starts enabled. When
        /// the file contains this property, System.Text.Json replaces the whole dictionary by
        /// default, so any default key missing from the file is not merged back in.
        /// </summary>
        public Dictionary<string, bool> StatisticsToggles { get; set; } = new Dictionary<string, bool> {
            { "FPS", true }, { "CPU Temp", false }, { "GPU Temp", false }, { "CPU Usage", false }, { "GPU Usage", false }, { "Fan Speed", false }, { "PKG Power", false }, { "TDP Actual", false }
        };
        public AccelerometerSettings Accelerometer { get; set; } = new AccelerometerSettings();
        public GyroscopeSettings Gyroscope { get; set; } = new GyroscopeSettings();
        public DisplayConfig Display { get; set; } = new DisplayConfig();
        public PerformanceConfig Performance { get; set; } = new PerformanceConfig();
        public string CurrentViewId { get; set; } = "Advanced";
        public List<ViewConfiguration> CustomViews { get; set; } = new List<ViewConfiguration>();
        public SwipeConfig SwipeGestures { get; set; } = new SwipeConfig();

        /// <summary>
        /// Collects every JSON property that has no matching member here and writes it back on
        /// serialization. It stays null until such a property is read.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class SwipeConfig
    {
        public bool Enabled { get; set; } = true;
        public double TriggerDistance { get; set; } = 150;
        public double EdgeThickness { get; set; } = 50;
        public int ScreenRotation { get; set; } = 0; // 0, 90, 180, 270
        public bool ScreenTranspose { get; set; } = false;
        /// <summary>
        /// Nullable, so null means no size has been stored, which is kept distinct from an explicit
        /// 0.
        /// </summary>
        public int? TouchWidth { get; set; }
        public int? TouchHeight { get; set; }
        public int CalibrationMaxX { get; set; } = 0;
        public int CalibrationMaxY { get; set; } = 0;
        /// <summary>
        /// Starts empty, and nothing here limits which string keys may be added.
        /// </summary>
        public Dictionary<string, EdgeConfig> Edges { get; set; } = new();
    }

    public class EdgeConfig
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// The 1-3 range is only noted in the comment. Nothing in the setter enforces it.
        /// </summary>
        public int AreaCount { get; set; } = 1; // 1-3 sectors
        public Dictionary<string, string> Actions { get; set; } = new(); // Key: "0", "1", "2" (or "Left", "Right")
    }

    public class DisplayConfig
    {
        public bool IsFpsLimitEnabled { get; set; } = false;
        /// <summary>
        /// This value is kept even while IsFpsLimitEnabled is false, so switching the limit back on
        /// restores it.
        /// </summary>
        public int FpsLimit { get; set; } = 60;
        public string ScalingMode { get; set; } = "Native"; // Native, 1080p, 720p, 16:9 Fit, Custom, Off, Magpie
        public bool IsMagpieScalingEnabled { get; set; } = false;
        public bool IsMagpie3DModeEnabled { get; set; } = false;
        public string MagpieScaleMode { get; set; } = "Lanczos"; // FSR, CNN, Lanczos
        public string MagpieQuality { get; set; } = "Balanced"; // Efficiency, Balanced, Performance
    }

    public class PerformanceConfig
    {
        /// <summary>
        /// Unlike MachineInfo's five-digit TDP defaults, this value is two digits, as are the
        /// limits in PerformanceMetrics. Check which scale a caller expects before copying values
        /// between these classes.
        /// </summary>
        public int TdpLimit { get; set; } = 15; 
        public string TdpMode { get; set; } = "Fixed"; // Fixed, RangeMin, RangeMax
        public string ActiveProfile { get; set; } = "Balanced";
        
        public bool EpdEnabled { get; set; } = true;
        public int EpdValue { get; set; } = 50;
        
        public string FanMode { get; set; } = "Auto"; // Auto, Manual
        public int FanSpeedPercent { get; set; } = 50; 
        public string CpuBoostMode { get; set; } = "Auto"; // Auto, Aggressive, Disabled

        // Keeps what the other apps store here (MainApp's BoostThreshold) when the overlay saves.
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class AccelerometerSettings
    {
        public bool EnableGestures { get; set; } = false;
        public string ShakeAction { get; set; } = "None";
        public string TiltLeftAction { get; set; } = "None";
        public string TiltRightAction { get; set; } = "None";

        // Advanced Sensitivity (0.0 to 1.0)
        public double Sensitivity { get; set; } = 0.7; 
        public double IdleThreshold { get; set; } = 0.3; // Deadzone before registering a move
        public int TapWindow { get; set; } = 100; // ms for dual tap
    }

    public class GyroscopeSettings
    {
        public bool EnableMapping { get; set; } = false;
        public string MappingMode { get; set; } = "Mouse"; // Off, Mouse, Emulated
        public int Sensitivity { get; set; } = 50; // 1-100
        /// <summary>
        /// These three start as empty strings, unlike GyroAxisMapping, which defaults to Z, X and
        /// Y. An empty axis passed to GyroAxisMapping.GetAxisValue yields 0, and such a set fails
        /// IsValid.
        /// </summary>
        public string PitchAxis { get; set; } = ""; // "X", "Y", "Z"
        public string YawAxis { get; set; } = "";
        public string RollAxis { get; set; } = "";
        public bool PitchInverted { get; set; } = false;
        public bool YawInverted { get; set; } = false;
        public bool RollInverted { get; set; } = false;

        // Keeps what the other apps store here (MainApp's GyroProfiles) when the overlay saves.
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class BatteryConfig
    {
        public int PollingIntervalMs { get; set; } = 5000;
    }

    public class AdaptiveConfig
    {
        /// <summary>
        /// By default the low threshold sits 7 below the high one (75 against 82). Nothing here
        /// enforces that ordering.
        /// </summary>
        public float HighThreshold { get; set; } = 82.0f; // Emergency
        public float LowThreshold { get; set; } = 75.0f;  // Target zone
        public int StepUp { get; set; } = 3000; // mW per second
        public int StepDown { get; set; } = 1000; // mW per second
        
        public float GpuBottleneckThreshold { get; set; } = 85.0f; // EPP threshold
        public int GpuBottleneckTimeMs { get; set; } = 2000; // Time before ceding power to CPU
        public int MaxGpuFreq { get; set; } = 2200; // MHz

        // Keeps what the other apps store here (SafetyMargin and the intervals) when the overlay saves.
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class SoundEventsConfig
    {
        /// <summary>
        /// Every value is a bare file name with no directory part.
        /// </summary>
        public string ButtonClick { get; set; } = "ui_button_click.wav";
        public string ToggleOn { get; set; } = "ui_toggle_on.wav";
        public string ToggleOff { get; set; } = "ui_toggle_off.wav";
        public string SliderUp { get; set; } = "ui_slider_increase.wav";
        public string SliderDown { get; set; } = "ui_slider_decrease.wav";
        public string Notification { get; set; } = "ui_notification.wav";
        public string PanelShow { get; set; } = "ui_panel_show.wav";
        public string PanelHide { get; set; } = "ui_panel_hide.wav";
        public string VoiceWake { get; set; } = "VoiceWake.wav";
        public string VoiceCommandAck { get; set; } = "run_voice_command.wav";
        public string Swipe { get; set; } = "ui_swipe.wav";
    }

    public class AppNotification
    {
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Set from local time when the object is constructed. Deserialization overwrites it with
        /// the stored value.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string Icon { get; set; } = "ℹ️";
    }

    public class ComboDefinition
    {
        public string Name { get; set; } = "";
        public string InputSequence { get; set; } = ""; 
        public string ActionType { get; set; } = "Launch"; 
        public string ActionParameter { get; set; } = "";
    }

    public class RemapEntry
    {
        public string ControlName { get; set; } = "";
        public string ActionName { get; set; } = "";
    }

    public class GyroAxisMapping
    {
        public string PitchAxis { get; set; } = "Z";
        public string YawAxis { get; set; } = "X";
        public string RollAxis { get; set; } = "Y";
        public bool PitchInverted { get; set; } = false;
        public bool YawInverted { get; set; } = false;
        public bool RollInverted { get; set; } = false;

        /// <summary>
        /// Returns true only when the three axes are distinct and each one is exactly "X", "Y" or
        /// "Z". Z, X, Y passes. X, X, Y fails because Distinct leaves two values. Lowercase "x",
        /// "y", "z" also fails, because this check is case-sensitive even though GetAxisValue is
        /// not.
        /// </summary>
        public bool IsValid()
        {
            var axes = new[] { PitchAxis, YawAxis, RollAxis };
            return axes.Distinct().Count() == 3 && axes.All(a => a == "X" || a == "Y" || a == "Z");
        }

        /// <summary>
        /// Does not read the instance's own properties; the caller passes an axis name and a flag,
        /// for example PitchAxis with PitchInverted. With x=1, y=2, z=3, axis "z" and inverted
        /// true, ToUpper gives "Z", so the result is -3.
        /// </summary>
        public float GetAxisValue(float x, float y, float z, string axis, bool inverted)
        {
            // A null axis makes the ?. expression null, which falls through to the discard arm and
            // gives 0, the same as an unknown letter.
            float value = axis?.ToUpper() switch
            {
                "X" => x,
                "Y" => y,
                "Z" => z,
                _ => 0f
            };
            return inverted ? -value : value;
        }
    }

    public class DeviceSettings
    {
        public string DeviceModel { get; set; } = "";
        public GyroAxisMapping GyroMapping { get; set; } = new GyroAxisMapping();
    }

    public class GameProfile
    {
        /// <summary>
        /// Each construction creates a new GUID. A deserialized profile replaces it with the stored
        /// Id, so only profiles created in code get a fresh one.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "New Profile";
        public string ProcessName { get; set; } = ""; // e.g. "hl2.exe" or "bg3_dx11.exe"
        public int Tdp { get; set; } = 15; // TDP in Watts
        public int FpsLimit { get; set; } = 60; // 0 for unlimited
        public string FanMode { get; set; } = "Auto"; // Auto, CPU, GPU, Manual
        public int FanSpeedPercent { get; set; } = 50; // 0-100
        public bool EpdEnabled { get; set; } = true;
        public int EpdValue { get; set; } = 50; // Percentage floor
    }

    public class RemapProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool IsActive { get; set; }
    }

public class MachineInfo
    {
        public string CpuModel { get; set; } = "Unknown";
        public string GpuModel { get; set; } = "Unknown";
        public double MemoryGB { get; set; }
        public double GpuMemoryGB { get; set; }
        public string Manufacturer { get; set; } = "Unknown";
        public string Model { get; set; } = "Unknown";
        public string DeviceType { get; set; } = "PC";
        public string ImagePath { get; set; } = "";
        /// <summary>
        /// UserMinTdp and UserMaxTdp start equal to MinTdp and MaxTdp. BurstTdp defaults 5000 above
        /// MaxTdp.
        /// </summary>
        public int MinTdp { get; set; } = 5000;
        public int MaxTdp { get; set; } = 30000;
        public int BurstTdp { get; set; } = 35000;
        public int UserMinTdp { get; set; } = 5000;
        public int UserMaxTdp { get; set; } = 30000;
        public bool IsCustom { get; set; }
        public int ScreenRotation { get; set; }
        public bool ScreenTranspose { get; set; }
        public int? TouchWidth { get; set; }
        public int? TouchHeight { get; set; }
    }

    public class PerformanceMetrics
    {
        public int Tdp { get; set; }
        public int TdpLimit { get; set; }
        /// <summary>
        /// These limits default to 8 and 30, on a different scale from MachineInfo's TDP defaults.
        /// </summary>
        public int MinTdp { get; set; } = 8;
        public int MaxTdp { get; set; } = 30;
        public string TdpMode { get; set; } = "Fixed"; // Fixed, RangeMin, RangeMax
        public int FpsLimit { get; set; }
        public bool IsFpsLimitEnabled { get; set; }
        public int GpuClock { get; set; }
        public bool ScalingEnabled { get; set; }
        public string ActiveProfile { get; set; } = "Balanced";
        public string ActiveLayout { get; set; } = ""; // e.g. Quick, Advanced, Pro, or a Profile ID
        public string CpuBoostMode { get; set; } = "Auto"; // Auto, On, Off
        
        public int BatteryPercent { get; set; }
        public bool IsCharging { get; set; }
        /// <summary>
        /// Like BatteryPercent, this starts at 0, which can't be told apart from a reported zero.
        /// </summary>
        public int TimeRemainingMinutes { get; set; }

        public int HapticsIntensity { get; set; }
        public bool SteamInputEnabled { get; set; }
        public bool RumbleEnabled { get; set; }
    }

    public class FanSpeedInfo
    {
        public int Rpm { get; set; }
        public int Percent { get; set; }
    }

    public class PerformanceProfile
    {
        public string Name { get; set; } = "Custom";
        public int TdpLimit { get; set; } = 15;
        public int FpsLimit { get; set; } = 60;
        public bool FanControlAuto { get; set; } = true;
        public int FanSpeedPercent { get; set; } = 50;
        public string CpuBoostMode { get; set; } = "Auto";
    }

    public class AudioSettings
    {
        public int Volume { get; set; } = 50;
        public bool IsMuted { get; set; }
        public int MicrophoneVolume { get; set; } = 80;
        public bool IsMicrophoneMuted { get; set; }
        public string OutputDevice { get; set; } = "Unknown";
        public string InputDevice { get; set; } = "Unknown";
        public bool BassBoostEnabled { get; set; }
        public bool LoudnessEqualizationEnabled { get; set; }
        public bool VirtualSurroundEnabled { get; set; }
        
        // App Sounds Volume (not system audio)
        public int UiSoundVolume { get; set; } = 100;
        public bool UiSoundEnabled { get; set; } = true;
    }

    public class InputSource
    {
        /// <summary>
        /// All the string members here are nullable and stay null until assigned.
        /// </summary>
        public string? Id { get; set; } // GUID or Identifier
        public string? Name { get; set; }
        public string? Type { get; set; } // Keyboard, Mouse, Joystick, Gamepad
        public bool IsEnabled { get; set; }
        public bool IsConnected { get; set; }
        public string? Group { get; set; } // e.g. Select, Gyroscope, Steam Input
        
        // Technical details for advanced users / debugging
        public bool HasMotion { get; set; }
        public bool HasRumble { get; set; }
        public bool HasLed { get; set; }
    }

    public class ViewConfiguration
    {
        /// <summary>
        /// The default Id matches AppConfig.CurrentViewId's default, "Advanced".
        /// </summary>
        public string Id { get; set; } = "Advanced"; 
        public string Name { get; set; } = "Advanced";
        public string Description { get; set; } = "Full access to all features";
        /// <summary>
        /// Starts with no pages. A PageConfig added later is visible by default.
        /// </summary>
        public List<PageConfig> Pages { get; set; } = new List<PageConfig>();
    }

    public class PageConfig
    {
        public string PageId { get; set; } = ""; // Id of the MenuTab/View like "MainPage", "DisplayPage"
        public bool IsVisible { get; set; } = true;
        public string Variant { get; set; } = "Default";
    }

    public class VoiceSettings
    {
        public bool IsEnabled { get; set; } = true;
        public bool IsProcessingEnabled { get; set; } = true; // Background audio processing enabled
        public string Language { get; set; } = ""; // Empty = System Default
        public List<VoiceCommand> Commands { get; set; } = new(); // User-configured voice commands
        /// <summary>
        /// Has no initializer, so it starts at 0, while WakeWordConfidence starts at 0.75.
        /// </summary>
        public float Confidence { get; set; } // 0.0 to 1.0
        public bool WaitForSystemReply { get; set; } = false;
        
        // Wake Word Settings
        public bool UseWakeWord { get; set; } = true;
        public string WakeWord { get; set; } = "Jarvis"; // Default wake phrase
        public float WakeWordConfidence { get; set; } = 0.75f; // Higher threshold for wake word
        
        // UX Settings
        public bool ShowToastNotification { get; set; } = true;
    }

    public class VoiceCommand
    {
        public string Id { get; set; } = "";
        public string Phrase { get; set; } = ""; // e.g., "Open Steam"
        public string ActionType { get; set; } = ""; // Launch, Hotkey, SendKeys, MediaControl, AppCommand
        public string ActionParameter { get; set; } = ""; // e.g., "steam.exe" or "Ctrl+Shift+O"
        public bool IsEnabled { get; set; } = true;

        public string Icon => ActionType switch
        {
            "Launch" => "🚀",
            "Hotkey" => "🔣",
            "SendKeys" => "⌨\uFE0F",
            "MediaControl" => "⏯\uFE0F",
            "AppCommand" => "⚙\uFE0F",
            _ => "❓"
        };
    }

    public class VoiceStatus
    {
        public bool IsListening { get; set; }
        public bool IsProcessingEnabled { get; set; }
        public string LastRecognized { get; set; } = "";
        public float LastConfidence { get; set; }
        /// <summary>
        /// With no initializer, this holds DateTime.MinValue until something is recognized.
        /// </summary>
        public DateTime LastRecognizedTime { get; set; }
        public string CurrentLanguage { get; set; } = "";
        public bool WakeWordDetected { get; set; }
    }
}
