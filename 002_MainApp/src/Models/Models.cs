using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace MainApp.Models
{
    /// <summary>
    /// The settings file shared with the service and the overlay. Property names follow their
    /// classes, so the same JSON reads the same in every app. Each settings class keeps the JSON
    /// properties it does not declare in ExtensionData and writes them back on save, so saving here
    /// never wipes another app's settings.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Missing JSON properties keep the defaults set here. A value written as JSON null
        /// replaces a default list or object with null.
        /// </summary>
        public bool IsTransparent { get; set; }
        public bool StartWithWindows { get; set; } = false;
        public int SendKeysDelayMs { get; set; } = 100;
        public double TransparencyLevel { get; set; } = 0.75;
        public string Language { get; set; } = "EN";
        public int CoreUpdateIntervalMs { get; set; } = 100;
        /// <summary>
        /// In the form InputRecorderDialog produces. Clearing in that dialog stores an empty
        /// string.
        /// </summary>
        public string ShowPanelCombo1 { get; set; } = "Ctrl+Shift+F9";
        public string ShowPanelCombo2 { get; set; } = "";
        public AdaptiveConfig AdaptiveSettings { get; set; } = new AdaptiveConfig();
        public GradientConfig GradientSettings { get; set; } = new GradientConfig();
        public PkgFollowConfig PkgFollowSettings { get; set; } = new PkgFollowConfig();
        public MultiTdpConfig MultiTdpSettings { get; set; } = new MultiTdpConfig();
        public List<TdpProfileConfig> TdpProfiles { get; set; } = new List<TdpProfileConfig>();
        public AccelerometerSettings Accelerometer { get; set; } = new AccelerometerSettings();
        public GyroscopeSettings Gyroscope { get; set; } = new GyroscopeSettings();
        public PerformanceConfig Performance { get; set; } = new PerformanceConfig();
        public ExternalToolsConfig ExternalTools { get; set; } = new ExternalToolsConfig();
        public List<ViewConfiguration> CustomViews { get; set; } = new List<ViewConfiguration>();

        /// <summary>
        /// Undeclared properties land here as JsonElement values and are serialized back at the
        /// same level.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class PerformanceConfig
    {
        /// <summary>
        /// Stored as text, so a misspelled mode is read back as written and not rejected.
        /// </summary>
        public string CpuBoostMode { get; set; } = "Auto"; // Auto, Aggressive, Disabled
        /// <summary>Position in the TDP range, 0 to 100, above which Auto boost turns the CPU boost on.</summary>
        public int BoostThreshold { get; set; } = 70;
        /// <summary>Lets the TDP editors change the slow limit apart from STAPM.</summary>
        public bool IsSlowEditable { get; set; } = false;

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class AccelerometerSettings
    {
        public double Sensitivity { get; set; } = 0.7;
        public double IdleThreshold { get; set; } = 0.3;
        /// <summary>
        /// Longest gap, in ms, between the two taps of a dual tap.
        /// </summary>
        public int TapWindow { get; set; } = 100; // ms for dual tap

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class GyroscopeSettings
    {
        public double SensitivityX { get; set; } = 1.0;
        public double SensitivityY { get; set; } = 1.0;
        public double SensitivityZ { get; set; } = 1.0;
        public double MinOutput { get; set; } = 0.0;
        public ResponseCurveConfig ResponseCurve { get; set; } = new ResponseCurveConfig();
        /// <summary>Axis mapping per sensor provider ("SelfDevice" for the built-in sensor).</summary>
        public Dictionary<string, GyroAxisMapping> GyroProfiles { get; set; } = new Dictionary<string, GyroAxisMapping>();

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class ExternalToolsConfig
    {
        public string RtssPath { get; set; } = "";
        public string RtssCliPath { get; set; } = "";
        public string MagpiePath { get; set; } = "";

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class AdaptiveConfig
    {
        public float HighThreshold { get; set; } = 82.0f; // Emergency
        public float LowThreshold { get; set; } = 75.0f;  // Target zone
        public int StepUp { get; set; } = 3000; // mW per second
        public int StepDown { get; set; } = 1000; // mW per second
        public int SafetyMargin { get; set; } = 2000; // mW above package power
        public float GpuBottleneckThreshold { get; set; } = 85.0f;
        public int GpuBottleneckTimeMs { get; set; } = 2000;
        public int MaxGpuFreq { get; set; } = 2200; // MHz
        public int PollingIntervalMs { get; set; } = 1000;
        public int PersistenceIntervalMs { get; set; } = 4000;

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class GradientConfig
    {
        /// <summary>
        /// MinPct and MaxPct are left at 0 in both default profiles.
        /// </summary>
        public TdpProfileConfig StartProfile { get; set; } = new TdpProfileConfig { Name = "Start", StapmRatio = 0.85, SlowRatio = 1.00, FastRatio = 1.25, TempLimit = 80, GpuFreq = 0, ApuRatio = 1.3 };
        public TdpProfileConfig EndProfile { get; set; } = new TdpProfileConfig { Name = "End", StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 2.00, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 };

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    public class PkgFollowConfig
    {
        public int BaseSafetyMargin { get; set; } = 2000; // mW
        public float DynamicMarginFactor { get; set; } = 0.4f;
        public int BoostJump { get; set; } = 5000; // mW
        public float HighLoadThreshold { get; set; } = 90f;
        public float LowLoadThreshold { get; set; } = 60f;
        public int HighLoadTimeMs { get; set; } = 1000;
        public int LowLoadTimeMs { get; set; } = 5000;
        public int RecalibrationCooldownMs { get; set; } = 10000;
        public int StabilizationTimeMs { get; set; } = 2000;
        public int SmoothingWindow { get; set; } = 5;
        public float StabilityThreshold { get; set; } = 1.0f;
        public int MinRecalibrationDistance { get; set; } = 2000; // mW above the user minimum
        public int MinRecalibrationChange { get; set; } = 1000; // mW
        public int MinMaxDistance { get; set; } = 2000; // mW below the user maximum
        public int ShortCooldownMs { get; set; } = 3000;
        public int LoopIntervalMs { get; set; } = 500;
        public float GpuBottleneckThreshold { get; set; } = 85f;
        public int GpuBottleneckTimeMs { get; set; } = 2000;
        public int MaxGpuFreq { get; set; } = 2200; // MHz

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    /// <summary>
    /// A JSON null turns this into null, so readers must handle a missing list as well as an empty
    /// one.
    /// </summary>
    public class MultiTdpConfig
    {
        /// <summary>Steps in watts.</summary>
        public List<int>? TdpSteps { get; set; } = new List<int> { 8, 15, 25 };
        public float DownThreshold { get; set; } = 50f;
        public float UpThreshold { get; set; } = 85f;
        public int UpTimeMs { get; set; } = 2000;
        public int DownTimeMs { get; set; } = 5000;
        public bool ScaleStepsWithSlider { get; set; } = false;

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    /// <summary>
    /// There is no ExtensionData here, so JSON properties this class does not declare are not kept
    /// for a single profile.
    /// </summary>
    public class TdpProfileConfig
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The file comment gives the percentages as names only, so no range can be read from this
        /// class.
        /// </summary>
        public double MinPct { get; set; }
        public double MaxPct { get; set; }
        public double StapmRatio { get; set; }
        public double SlowRatio { get; set; }
        public double FastRatio { get; set; }
        public int TempLimit { get; set; }
        public int GpuFreq { get; set; }
        public double ApuRatio { get; set; }
    }

    /// <summary>Bezier control points of a response curve, each 0..1.</summary>
    public class ResponseCurveConfig
    {
        /// <summary>
        /// The defaults lie on the diagonal, which gives a straight response curve.
        /// </summary>
        public double P1X { get; set; } = 0.25;
        public double P1Y { get; set; } = 0.25;
        public double P2X { get; set; } = 0.75;
        public double P2Y { get; set; } = 0.75;
    }

    public class GyroAxisMapping
    {
        public string PitchAxis { get; set; } = "Z";
        public string YawAxis { get; set; } = "X";
        public string RollAxis { get; set; } = "Y";
        public bool PitchInverted { get; set; } = false;
        public bool YawInverted { get; set; } = false;
        public bool RollInverted { get; set; } = false;
        /// <summary>Picture or 3D model shown for the device this mapping belongs to.</summary>
        public string ImageKey { get; set; } = "gamepad";

        /// <summary>
        /// True only for a permutation of exactly "X", "Y" and "Z".
        /// </summary>
        public bool IsValid()
        {
            var axes = new[] { PitchAxis, YawAxis, RollAxis };
            // Checked with exact, case-sensitive strings. A null axis fails, and so does "x", even
            // though GetAxisValue accepts lower case.
            return axes.Distinct().Count() == 3 && axes.All(a => a == "X" || a == "Y" || a == "Z");
        }

        /// <summary>
        /// A null axis, or one that is not X, Y or Z, reads as 0.
        /// </summary>
        public float GetAxisValue(float x, float y, float z, string axis, bool inverted)
        {
            // Case is ignored here, so "y" reads the Y value.
            float value = axis?.ToUpper() switch
            {
                "X" => x,
                "Y" => y,
                "Z" => z,
                _ => 0f
            };
            // Inverting negates the value, so an unknown axis stays at 0 either way.
            return inverted ? -value : value;
        }
    }

    public class DeviceSettings
    {
        public string DeviceModel { get; set; } = "";
        public GyroAxisMapping GyroMapping { get; set; } = new GyroAxisMapping();
    }

    public class ViewConfiguration
    {
        /// <summary>
        /// The defaults describe the full view. A new ViewConfiguration starts with no page
        /// entries.
        /// </summary>
        public string Id { get; set; } = "Advanced";
        public string Name { get; set; } = "Advanced";
        public string Description { get; set; } = "Full access to all features";
        public List<PageConfig> Pages { get; set; } = new List<PageConfig>();
    }

    public class PageConfig
    {
        public string PageId { get; set; } = "";
        public bool IsVisible { get; set; } = true;
        public string Variant { get; set; } = "Default";
    }

    /// <summary>Base of the models whose values the pages show live.</summary>
    public abstract class NotifyingModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void Set<T>(ref T field, T value, string name)
        {
            // Equal values raise no event, judged by the type's default comparer. For double, a
            // NaN set over NaN counts as equal.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // The field is written before the event, so handlers read the new value.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The virtual controller's settings, kept in vcontroller_config.json by the service.</summary>
    public class VControllerConfig
    {
        public List<InputSourceGroup> SourceGroups { get; set; } = new List<InputSourceGroup>();
        public List<InputMapping> Mappings { get; set; } = new List<InputMapping>();
        public List<CustomControl> CustomControls { get; set; } = new List<CustomControl>();
        public List<OutputMapping> OutputMappings { get; set; } = new List<OutputMapping>();
        /// <summary>
        /// Refers to a GyroProfile Id as text. It is not checked against GyroProfiles.
        /// </summary>
        public string ActiveGyroProfileId { get; set; } = "0";
        public string ActiveOutputProfileId { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public bool EnableKeyboard { get; set; } = true;
        public bool EnableMouse { get; set; } = true;
        public bool EnableCustom { get; set; } = true;
        public bool GyroAlwaysOn { get; set; } = false;
        public List<GyroProfile> GyroProfiles { get; set; } = new List<GyroProfile>();
        public VControllerGyroSettings Gyroscope { get; set; } = new VControllerGyroSettings();

        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }
    }

    /// <summary>Gyro input to virtual control, e.g. "Gyro_X" to "MouseLeft".</summary>
    public class GyroProfile
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// Keys and values are the input and control names as stored, e.g. "Gyro_X" to "MouseLeft".
        /// </summary>
        public Dictionary<string, string> Mappings { get; set; } = new Dictionary<string, string>();
    }

    public class VControllerGyroSettings
    {
        public double SensitivityX { get; set; } = 1.0;
        public double SensitivityY { get; set; } = 1.0;
        public double SensitivityZ { get; set; } = 1.0;
        public double MinOutput { get; set; } = 0.0;
        public ResponseCurveConfig ResponseCurve { get; set; } = new ResponseCurveConfig();
    }

    public class InputSourceGroup
    {
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public List<VControllerInputSource> Sources { get; set; } = new List<VControllerInputSource>();
    }

    /// <summary>
    /// Only UI_IsInteractive raises PropertyChanged. Changes to the other properties are not seen
    /// by bound views.
    /// </summary>
    public class VControllerInputSource : NotifyingModel
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string Icon { get; set; } = "";
        public bool IsEnabled { get; set; }
        public bool IsConnected { get; set; }

        private bool _uiIsInteractive = true;
        /// <summary>Whether the source's box can be clicked; worked out by the page, never stored.</summary>
        [JsonIgnore]
        public bool UI_IsInteractive { get => _uiIsInteractive; set => Set(ref _uiIsInteractive, value, nameof(UI_IsInteractive)); }
    }

    /// <summary>
    /// Only CurrentValue notifies and it is never saved. The mapping strings are saved but raise no
    /// change events.
    /// </summary>
    public class InputMapping : NotifyingModel
    {
        public string VControlId { get; set; } = "";
        public string GamepadValue { get; set; } = "";
        public string GyroValue { get; set; } = "";
        public string AccelValue { get; set; } = "";
        public string KeyboardValue { get; set; } = "";
        public string MouseValue { get; set; } = "";
        public string CustomControlValue { get; set; } = "";

        private double _currentValue;
        /// <summary>Live level 0..1 of this control, shown in the mapping grid.</summary>
        [JsonIgnore]
        public double CurrentValue { get => _currentValue; set => Set(ref _currentValue, value, nameof(CurrentValue)); }
    }

    /// <summary>
    /// IsActive and Value are live state. They notify and are not saved, while Name, Activator and
    /// Passthrough are saved.
    /// </summary>
    public class CustomControl : NotifyingModel
    {
        public string Name { get; set; } = "";
        /// <summary>Inputs joined by '+', e.g. "Back+LeftTrigger".</summary>
        public string Activator { get; set; } = "";
        public bool Passthrough { get; set; }

        private bool _isActive;
        [JsonIgnore]
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value, nameof(IsActive)); }

        private double _value;
        [JsonIgnore]
        public double Value { get => _value; set => Set(ref _value, value, nameof(Value)); }
    }

    public class OutputMapping
    {
        public string TriggerId { get; set; } = "";
        public string GamepadAction { get; set; } = "";
        public string KeyboardAction { get; set; } = "";
        public string MouseAction { get; set; } = "";
        public string CustomAction { get; set; } = "";
    }

    public class OutputProfile
    {
        /// <summary>
        /// A fresh Id is made on every construction. When the JSON carries an Id, deserialization
        /// replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public List<OutputMapping> Mappings { get; set; } = new List<OutputMapping>();
    }
}
