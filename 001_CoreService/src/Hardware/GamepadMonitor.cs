/*
 * Probes the four XInput slots, keeps one chosen controller, and converts its raw state into a
 * GamepadState of button flags and normalized floats. InitializeAsync and SetActiveGamepad set
 * _activeController and _activeUserIndex together. GetCurrentState and GamepadConnected read only
 * that controller. GetConnectedGamepads probes every slot afresh and flags the one that matches
 * _activeUserIndex. If the chosen slot disconnects, state reports disconnected until that slot is
 * live again or another slot is chosen.
 */
using SharpDX.XInput;
using CoreService.Models;

namespace CoreService.Hardware
{
    /// <summary>
    /// Tracks a single active XInput controller. XInput slots are UserIndex One to Four, whose
    /// values are the zero-based indices 0 to 3 that callers use.
    /// </summary>
    public class GamepadMonitor
    {
        private readonly ILogger<GamepadMonitor> _logger;
        private Controller? _activeController;
        /// <summary>
        /// Defaults to UserIndex.One, value 0, before any controller is chosen, so
        /// GetConnectedGamepads flags slot 0 as active even then.
        /// </summary>
        private UserIndex _activeUserIndex;

        public bool GamepadConnected => _activeController?.IsConnected ?? false;

        public GamepadMonitor(ILogger<GamepadMonitor> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Picks the lowest-numbered connected slot; later connections are not noticed here. The
        /// work is synchronous and is returned as a completed task.
        /// </summary>
        public Task InitializeAsync()
        {
            // Find first connected gamepad
            for (UserIndex index = UserIndex.One; index <= UserIndex.Four; index++)
            {
                var controller = new Controller(index);
                if (controller.IsConnected)
                {
                    _activeController = controller;
                    _activeUserIndex = index;
                    _logger.LogInformation("Gamepad detected at index {Index}", (int)index);
                    break;
                }
            }

            if (_activeController == null)
            {
                _logger.LogWarning("No gamepad detected");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Index and Name both use the zero-based slot value, so the first slot is listed as
        /// "Controller 0".
        /// </summary>
        public List<GamepadInfo> GetConnectedGamepads()
        {
            var gamepads = new List<GamepadInfo>();

            for (UserIndex index = UserIndex.One; index <= UserIndex.Four; index++)
            {
                var controller = new Controller(index);
                if (controller.IsConnected)
                {
                    gamepads.Add(new GamepadInfo
                    {
                        Index = (int)index,
                        Name = $"Controller {(int)index}",
                        IsActive = index == _activeUserIndex
                    });
                }
            }

            return gamepads;
        }

        /// <summary>
        /// The int is cast straight to UserIndex and range-checked. Any value outside 0 to 3, or a
        /// slot with nothing connected, logs a warning, returns false and leaves the current choice
        /// unchanged. Example: 2 with a pad in slot 2 selects it, while 5 is rejected.
        /// </summary>
        public bool SetActiveGamepad(int index)
        {
            var userIndex = (UserIndex)index;
            
            if (userIndex >= UserIndex.One && userIndex <= UserIndex.Four)
            {
                var controller = new Controller(userIndex);
                if (controller.IsConnected)
                {
                    _activeController = controller;
                    _activeUserIndex = userIndex;
                    _logger.LogInformation("Active gamepad set to index {Index}", index);
                    return true;
                }
            }

            _logger.LogWarning("Invalid gamepad index: {Index}", index);
            return false;
        }

        /// <summary>
        /// Returns a state with IsConnected false and default values when no controller is chosen
        /// or the chosen one is gone. If reading fails after that check, the error is logged and
        /// the partly filled state is returned with IsConnected still true.
        /// </summary>
        public GamepadState GetCurrentState()
        {
            var state = new GamepadState
            {
                IsConnected = _activeController?.IsConnected ?? false
            };

            if (_activeController == null || !_activeController.IsConnected)
            {
                return state;
            }

            try
            {
                var xinputState = _activeController.GetState();
                var gamepad = xinputState.Gamepad;

                // Map XInput buttons to our button array
                state.Buttons[0] = (gamepad.Buttons & GamepadButtonFlags.A) != 0;
                // Button flags go to fixed positions 0 to 13 in this order: A, B, X, Y, the two
                // shoulders, Back, Start, the two stick clicks, then D-pad up, down, left and
                // right. This order defines what each index of Buttons means.
                state.Buttons[1] = (gamepad.Buttons & GamepadButtonFlags.B) != 0;
                state.Buttons[2] = (gamepad.Buttons & GamepadButtonFlags.X) != 0;
                state.Buttons[3] = (gamepad.Buttons & GamepadButtonFlags.Y) != 0;
                state.Buttons[4] = (gamepad.Buttons & GamepadButtonFlags.LeftShoulder) != 0;
                state.Buttons[5] = (gamepad.Buttons & GamepadButtonFlags.RightShoulder) != 0;
                state.Buttons[6] = (gamepad.Buttons & GamepadButtonFlags.Back) != 0;
                state.Buttons[7] = (gamepad.Buttons & GamepadButtonFlags.Start) != 0;
                state.Buttons[8] = (gamepad.Buttons & GamepadButtonFlags.LeftThumb) != 0;
                state.Buttons[9] = (gamepad.Buttons & GamepadButtonFlags.RightThumb) != 0;
                state.Buttons[10] = (gamepad.Buttons & GamepadButtonFlags.DPadUp) != 0;
                state.Buttons[11] = (gamepad.Buttons & GamepadButtonFlags.DPadDown) != 0;
                state.Buttons[12] = (gamepad.Buttons & GamepadButtonFlags.DPadLeft) != 0;
                state.Buttons[13] = (gamepad.Buttons & GamepadButtonFlags.DPadRight) != 0;

                // Normalize analog values
                state.LeftStickX = gamepad.LeftThumbX / 32768.0f;
                // Thumb axes are signed 16-bit values from -32768 to 32767, so dividing by 32768
                // gives -1.0 up to just under 1.0. For example, 16384 gives 0.5.
                state.LeftStickY = gamepad.LeftThumbY / 32768.0f;
                state.RightStickX = gamepad.RightThumbX / 32768.0f;
                state.RightStickY = gamepad.RightThumbY / 32768.0f;
                // Triggers run from 0 to 255, so 255 gives 1.0 and 128 gives about 0.502.
                state.LeftTrigger = gamepad.LeftTrigger / 255.0f;
                state.RightTrigger = gamepad.RightTrigger / 255.0f;

                // Get battery information
                try
                {
                    // Only the four named levels map to a percentage. Any other level becomes 0,
                    // as does a failed query.
                    var batteryInfo = _activeController.GetBatteryInformation(BatteryDeviceType.Gamepad);
                    state.BatteryLevel = batteryInfo.BatteryLevel switch
                    {
                        BatteryLevel.Empty => 0,
                        BatteryLevel.Low => 25,
                        BatteryLevel.Medium => 50,
                        BatteryLevel.Full => 100,
                        _ => 0
                    };
                    state.BatteryType = batteryInfo.BatteryType.ToString();
                }
                catch
                {
                    // Battery info might not be available on all controllers
                    state.BatteryLevel = 0;
                    state.BatteryType = "Unknown";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading gamepad state");
            }

            return state;
        }
    }
}
