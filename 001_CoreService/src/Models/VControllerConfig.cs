namespace CoreService.Models;

/// <summary>
/// The virtual controller's settings (vcontroller_config.json): which inputs feed which virtual
/// controls, which outputs they trigger, the source groups and the gyro settings.
/// </summary>
public class VControllerConfig
{
    public List<InputMapping> Mappings { get; set; } = new();
    public List<OutputMapping> OutputMappings { get; set; } = new();
    public string ActiveGyroProfileId { get; set; } = "";
    public string ActiveOutputProfileId { get; set; } = "";
    public bool GyroAlwaysOn { get; set; }
    /// <summary>
    /// The output switches MainApp's output mapping page sets; kept here so that saving this file
    /// does not lose them.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool EnableKeyboard { get; set; } = true;
    public bool EnableMouse { get; set; } = true;
    public bool EnableCustom { get; set; } = true;
    public List<InputSourceGroup> SourceGroups { get; set; } = new();
    public List<CustomControl> CustomControls { get; set; } = new();
    /// <summary>
    /// Event id (ToggleGyroOn, ToggleGyroOff, ActivateGyro, CustomControl) to sound file.
    /// </summary>
    public Dictionary<string, string> SoundEvents { get; set; } = new();
    public List<GyroProfile> GyroProfiles { get; set; } = new();
    public VControllerGyroSettings Gyroscope { get; set; } = new();
}

/// <summary>
/// Gyro source (Gyro_X+, Pitch-, ...) to virtual control id.
/// </summary>
public class GyroProfile
{
    public string Id { get; set; } = "";
    public Dictionary<string, string> Mappings { get; set; } = new();
}

public class VControllerGyroSettings
{
    public double SensitivityX { get; set; } = 1.0;
    public double SensitivityY { get; set; } = 1.0;
    public double SensitivityZ { get; set; } = 1.0;
    public double MinOutput { get; set; } = 0.0;
    public ResponseCurveConfig? ResponseCurve { get; set; }
}

/// <summary>
/// Control points of a cubic Bezier from (0,0) to (1,1); the defaults lie on the diagonal, a
/// straight line.
/// </summary>
public class ResponseCurveConfig
{
    public double P1X { get; set; } = 0.25;
    public double P1Y { get; set; } = 0.25;
    public double P2X { get; set; } = 0.75;
    public double P2Y { get; set; } = 0.75;
}

/// <summary>
/// A named set of output mappings that can be made active.
/// </summary>
public class OutputProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<OutputMapping> Mappings { get; set; } = new();
}

/// <summary>
/// What a trigger (a virtual control, a gyro or accelerometer event) sends out.
/// </summary>
public class OutputMapping
{
    public string TriggerId { get; set; } = "";
    public string GamepadAction { get; set; } = "";
    public string KeyboardAction { get; set; } = "";
    public string MouseAction { get; set; } = "";
    public string CustomAction { get; set; } = "";
}

/// <summary>
/// Which physical inputs drive one virtual control.
/// </summary>
public class InputMapping
{
    public string VControlId { get; set; } = "";
    public string GamepadValue { get; set; } = "";
    public string KeyboardValue { get; set; } = "";
    public string MouseValue { get; set; } = "";
    public string GyroValue { get; set; } = "";
    public string AccelValue { get; set; } = "";
    public string CustomControlValue { get; set; } = "";
}

public class InputSourceGroup
{
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public bool IsEnabled { get; set; }
    public List<VControllerInputSource> Sources { get; set; } = new();
}

public class VControllerInputSource
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Type { get; set; } = "";
    public bool IsEnabled { get; set; }
}

/// <summary>
/// A control made of several inputs held together (Activator, e.g. "Back+LeftTrigger").
/// Passthrough leaves those inputs to the standard mappings as well.
/// </summary>
public class CustomControl
{
    public string Name { get; set; } = "";
    public string Activator { get; set; } = "";
    public bool Passthrough { get; set; }
}

/// <summary>
/// One frame of a controller, raw from a device or produced by the mapping: sticks and motion in
/// raw short counts, triggers 0 to 1.
/// </summary>
public class vController
{
    public bool IsConnected { get; set; }
    public long Timestamp { get; set; }

    public bool ButtonA { get; set; }
    public bool ButtonB { get; set; }
    public bool ButtonX { get; set; }
    public bool ButtonY { get; set; }
    public bool Start { get; set; }
    public bool Back { get; set; }
    public bool Guide { get; set; }
    public bool LeftShoulder { get; set; }
    public bool RightShoulder { get; set; }
    public bool LeftThumb { get; set; }
    public bool RightThumb { get; set; }
    public bool DPadUp { get; set; }
    public bool DPadDown { get; set; }
    public bool DPadLeft { get; set; }
    public bool DPadRight { get; set; }

    public float LeftTrigger { get; set; }
    public float RightTrigger { get; set; }
    public float RawLeftTrigger { get; set; }
    public float RawRightTrigger { get; set; }
    public bool IsLeftPreAnalogActive { get; set; }
    public bool IsRightPreAnalogActive { get; set; }
    public bool IsLeftPseudoDigitalActive { get; set; }
    public bool IsRightPseudoDigitalActive { get; set; }

    public short LeftStickX { get; set; }
    public short LeftStickY { get; set; }
    public short RightStickX { get; set; }
    public short RightStickY { get; set; }
    /// <summary>
    /// The sticks as the device reads them, before its deadzone and calibration (MainApp's stick
    /// calibration measures these).
    /// </summary>
    public short RawLeftStickX { get; set; }
    public short RawLeftStickY { get; set; }
    public short RawRightStickX { get; set; }
    public short RawRightStickY { get; set; }

    public short GyroX { get; set; }
    public short GyroY { get; set; }
    public short GyroZ { get; set; }
    public short AccelX { get; set; }
    public short AccelY { get; set; }
    public short AccelZ { get; set; }
    public bool IsTap { get; set; }
    public bool IsShake { get; set; }
    public vSensors? Sensors { get; set; }

    public bool ActivateGyro { get; set; }
    public bool ToggleGyro { get; set; }
    public bool IsGyroActive { get; set; }

    /// <summary>
    /// Custom control name to its value this frame.
    /// </summary>
    public Dictionary<string, double> CustomValues { get; set; } = new();
}

/// <summary>
/// Motion in physical units: angular rates in degrees per second, acceleration in g.
/// </summary>
public class vSensors
{
    public float Pitch { get; set; }
    public float Yaw { get; set; }
    public float Roll { get; set; }
    public float AccelX { get; set; }
    public float AccelY { get; set; }
    public float AccelZ { get; set; }
    public float LinearAccelX { get; set; }
    public float LinearAccelY { get; set; }
    public float LinearAccelZ { get; set; }
    public bool IsTap { get; set; }
    public bool IsShake { get; set; }
}
