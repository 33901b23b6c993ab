namespace CoreService.Services.Input;

/// <summary>
/// Handed to VControllerInputManager, which reads the keyboard by polling key state and calls
/// nothing on this service.
/// </summary>
public class KeyboardHookService
{
}
