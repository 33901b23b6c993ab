// Stand-in for SharpDX.XInput (XInput gamepads; not served by any package registry here).
// Only the members CoreService's GamepadMonitor calls. No pad is ever connected. UserIndex runs
// One = 0 to Four = 3, XInput's own user indices, which GamepadMonitor's callers use as they are.
namespace SharpDX.XInput;

public enum UserIndex { One = 0, Two = 1, Three = 2, Four = 3 }

[Flags]
public enum GamepadButtonFlags : short
{
    DPadUp = 0x0001,
    DPadDown = 0x0002,
    DPadLeft = 0x0004,
    DPadRight = 0x0008,
    Start = 0x0010,
    Back = 0x0020,
    LeftThumb = 0x0040,
    RightThumb = 0x0080,
    LeftShoulder = 0x0100,
    RightShoulder = 0x0200,
    A = 0x1000,
    B = 0x2000,
    X = 0x4000,
    Y = unchecked((short)0x8000)
}

public enum BatteryDeviceType { Gamepad }

public enum BatteryLevel { Empty, Low, Medium, Full }

public enum BatteryType { Disconnected, Wired, Alkaline, Nimh, Unknown }

public struct Gamepad
{
    public GamepadButtonFlags Buttons;
    public byte LeftTrigger;
    public byte RightTrigger;
    public short LeftThumbX;
    public short LeftThumbY;
    public short RightThumbX;
    public short RightThumbY;
}

public struct State
{
    public Gamepad Gamepad;
}

public struct BatteryInformation
{
    public BatteryType BatteryType;
    public BatteryLevel BatteryLevel;
}

public class Controller
{
    public Controller(UserIndex userIndex) => UserIndex = userIndex;

    public UserIndex UserIndex { get; }

    public bool IsConnected => false;

    public State GetState() => throw new InvalidOperationException($"No controller connected at {UserIndex}.");

    public BatteryInformation GetBatteryInformation(BatteryDeviceType deviceType) =>
        throw new InvalidOperationException($"No controller connected at {UserIndex}.");
}
