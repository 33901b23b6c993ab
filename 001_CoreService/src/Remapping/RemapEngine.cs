using CoreService.Models;

namespace CoreService.Remapping;

/// <summary>
/// Turns gamepad button presses into keyboard and mouse actions. Bindings maps a button index
/// (GamepadState.Buttons order) to the action it sends; a button sends its action once, when it
/// goes down, not on every poll while it is held. No button is bound by default, so the pad only
/// drives the games until bindings are set.
/// </summary>
public class RemapEngine
{
    private bool[] _lastButtons = new bool[14];

    public Dictionary<int, RemapAction> Bindings { get; } = new();

    public IEnumerable<RemapAction> ProcessInput(GamepadState state)
    {
        var actions = new List<RemapAction>();
        var buttons = state.Buttons;
        for (int i = 0; i < buttons.Length; i++)
        {
            bool wasDown = i < _lastButtons.Length && _lastButtons[i];
            if (buttons[i] && !wasDown && Bindings.TryGetValue(i, out var action))
            {
                actions.Add(action);
            }
        }
        _lastButtons = (bool[])buttons.Clone();
        return actions;
    }
}

/// <summary>
/// KeyCode is a virtual-key code for Keyboard; MouseButton is 1 (left) or 2 (right).
/// </summary>
public class RemapAction
{
    public ActionType Type { get; set; }
    public int KeyCode { get; set; }
    public int MouseButton { get; set; }
}
