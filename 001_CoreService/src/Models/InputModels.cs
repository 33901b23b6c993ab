namespace CoreService.Models;

/// <summary>
/// An XInput pad's state. Buttons: A, B, X, Y, LB, RB, Back, Start, L3, R3, DPad up, down, left,
/// right. Sticks -1 to 1, triggers 0 to 1, battery 0 to 100.
/// </summary>
public class GamepadState
{
    public bool IsConnected { get; set; }
    public bool[] Buttons { get; set; } = new bool[14];
    public float LeftStickX { get; set; }
    public float LeftStickY { get; set; }
    public float RightStickX { get; set; }
    public float RightStickY { get; set; }
    public float LeftTrigger { get; set; }
    public float RightTrigger { get; set; }
    public int BatteryLevel { get; set; }
    public string BatteryType { get; set; } = "";
}

public enum ActionType
{
    Keyboard,
    MouseButton,
    MouseMove
}

public enum GestureType
{
    SingleTap,
    DoubleTap,
    Shake,
    TiltLeft,
    TiltRight,
    TiltForward,
    TiltBackward
}

public enum GyroMode
{
    Off,
    Mouse,
    Emulated
}

/// <summary>
/// One IMU sample: acceleration in g, angular velocity in degrees per second.
/// </summary>
public class ImuData
{
    public ImuVector Acceleration { get; set; } = new();
    public ImuVector AngularVelocity { get; set; } = new();
}

public class ImuVector
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float Magnitude => MathF.Sqrt(X * X + Y * Y + Z * Z);
}

/// <summary>
/// An input provider as the apps list it (GetInputSources, GetGamepads; MainApp names the pads by
/// displayName).
/// </summary>
public class InputSource
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string DisplayName => Name;
    public string Type { get; set; } = "";
    public bool IsEnabled { get; set; }
    public bool IsConnected { get; set; }
    public bool HasMotion { get; set; }
}
