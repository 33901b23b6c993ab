namespace MainApp.Services
{
    /// <summary>
    /// A device as the service's input hub lists it (GetInputSources). Public, since callers read it
    /// through dynamic.
    /// </summary>
    public class InputSource
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; } // Keyboard, Mouse, Joystick, Gamepad
        public bool IsEnabled { get; set; }
        public bool IsConnected { get; set; }
        public string? Group { get; set; }
        public bool HasMotion { get; set; }
        public bool HasRumble { get; set; }
        public bool HasLed { get; set; }
    }
}
