/*
 * Builds each frame of a virtual controller from one raw controller frame plus live keyboard and
 * mouse state. Process first copies gyro and accelerometer data and runs a gravity filter. It then
 * evaluates the custom-control activators, which are AND-combinations of keys, gamepad buttons,
 * mouse buttons and trigger axes, and records the inputs they consume. Next it merges each
 * standard mapping's sources by maximum and injects the result, then applies gyro toggling,
 * activation and gyro-to-control mappings, and finally schedules sounds. Parsed activators and key
 * combos are cached per string and cleared on config reload. Cross-frame state lives in fields, so
 * one instance serves one stream of frames.
 */
using CoreService.Services.Audio;
using CoreService.Models;
using System.Windows.Input;
using System.Linq;
using System;

using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CoreService.Services.Input
{
    /// <summary>
    /// Process must be called once per frame and in order: the toggle and activation edges, the
    /// gravity estimate, the set of custom controls active last frame and the custom-sound
    /// countdown all carry over from one call to the next.
    /// </summary>
    public class VControllerInputManager
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly CoreService.Services.Audio.SoundService _soundService;
        /// <summary>
        /// Supplies the live Config, the IsSourceActive checks that gate every input source, the
        /// ActiveSources list, SetGyroToggled, and the ConfigReloaded event that empties both
        /// caches.
        /// </summary>
        private readonly VControllerConfigManager _configManager;

        private readonly KeyboardHookService _keyboardHookService;
        private bool _isGyroToggledOn = false;

        // State tracking
        private bool _wasToggleGyroPressed = false;
        /// <summary>
        /// Holds the ToggleGyro output of the previous frame, so a toggle fires only on the frame
        /// the control goes from off to on; holding it for many frames flips the gyro once.
        /// </summary>
        private bool _lastToggleGyroInput = false;
        private bool _lastGeneratedGyroActive = false;
        /// <summary>
        /// Holds the previous frame's output.ActivateGyro, so the ActivateGyro sound plays only on
        /// the frame the switch turns on. This includes the frame where GyroAlwaysOn first forces
        /// it on.
        /// </summary>
        private bool _lastEffectiveActivateGyro = false;

        // Gravity Estimation State (Low-Pass Filter)
        private float _gravityX = 0, _gravityY = 0, _gravityZ = 0;
        /// <summary>
        /// Each frame the gravity estimate keeps 80% of its old value and takes 20% of the new
        /// reading. With a steady reading of 1.0 starting from 0, gravity goes 0.2, 0.36, 0.488…,
        /// so linear acceleration reads 0.8, 0.64, 0.512… and decays toward 0.
        /// </summary>
        private const float GRAVITY_ALPHA = 0.8f; // Cutoff frequency for gravity extraction

        // Sound Logic State
        private bool _customSoundPending = false;
        private int _customSoundDelayCounter = 0;
        /// <summary>
        /// The countdown is set to this value on a rising edge and decremented in the same frame.
        /// Traced: 5→4 on the trigger frame, then 3, 2, 1, 0, so the sound plays four frames after
        /// the trigger unless something restarts or cancels the countdown.
        /// </summary>
        private const int CUSTOM_SOUND_DELAY_FRAMES = 5;

        /// <summary>
        /// Reads the physical key or mouse-button state at the moment of the call, whichever window
        /// has focus. The high bit (0x8000) of the result means the key is down now.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern short GetAsyncKeyState(int vKey);

        // Caches for performance
        private readonly Dictionary<string, List<Key>> _comboCache = new();
        /// <summary>
        /// Both caches are keyed by the exact configuration text, so "Ctrl+A" and "ctrl+a" are
        /// parsed and stored separately. The constructor's ConfigReloaded handler empties them.
        /// </summary>
        private readonly Dictionary<string, List<ActivatorComponent>> _activatorCache = new();

        // Custom controls that were active in the previous frame
        private HashSet<string> _lastActiveCustoms = new();

        // Helper structure for Activator parsing
        private class ActivatorComponent
        {
            public CompType Type;
            /// <summary>
            /// Holds the boxed Key for Key parts and the part text itself ("Button_A", "Button_1",
            /// "LeftTriggerRaw") for GamepadButton, MouseButton and Axis parts. It is left null for
            /// the flag.
            /// </summary>
            public object Value; // Key, string (ControlID), int (MouseIndex)

            public enum CompType
            {
                Key,            // Keyboard Key
                GamepadButton,  // Xbox Button
                MouseButton,    // Mouse Button
                Axis,           // Analog Axis
                /// <summary>
                /// Carries no value; it only changes how CheckActivator scores the other parts of
                /// the same activator.
                /// </summary>
                PseudoDigitalFlag // Special Flag
            }
        }

        /// <summary>
        /// Subscribing to ConfigReloaded keeps parsed activators and combos from outliving the
        /// config text they came from. The handler keeps this instance referenced for as long as
        /// the config manager holds the event.
        /// </summary>
        public VControllerInputManager(
            Microsoft.Extensions.Logging.ILogger logger, 
            CoreService.Services.Audio.SoundService soundService,
            VControllerConfigManager configManager,
            KeyboardHookService keyboardHookService)
        {
            _logger = logger;
            _soundService = soundService;
            _configManager = configManager;
            _keyboardHookService = keyboardHookService;
            
            _configManager.ConfigReloaded += () => {
                _comboCache.Clear();
                _activatorCache.Clear();
                Console.WriteLine("[VControllerInputManager] Cleared Caches due to Config Reload.");
            };
        }

        /// <summary>
        /// Takes object so it can receive the boxed Key stored in ActivatorComponent.Value.
        /// Unboxing throws InvalidCastException if the value is anything other than a Key.
        /// </summary>
        private bool IsKeyPressed(object key)
        {
            int vk = KeyInterop.VirtualKeyFromKey((Key)key);
            return (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// Matching is case-insensitive, so "Left", "LEFT" and "button_1" all read the left button.
        /// Any other name leaves vk at 0 and returns false without calling the API.
        /// </summary>
        private bool CheckMouse(string button)
        {
            int vk = 0;
            // Support both "button_1" and "Left"
            switch (button.ToLower())
            {
                case "left": case "button_1": vk = 0x01; break; // VK_LBUTTON
                case "right": case "button_2": vk = 0x02; break; // VK_RBUTTON
                case "middle": case "button_3": vk = 0x04; break; // VK_MBUTTON
                case "x1": case "button_4": vk = 0x05; break; // VK_XBUTTON1
                case "x2": case "button_5": vk = 0x06; break; // VK_XBUTTON2
            }
            return vk != 0 && (GetAsyncKeyState(vk) & 0x8000) != 0;
        }

        /// <summary>
        /// Each '+'-separated part is classified in a fixed order: the PseudoDigital flag, then a
        /// known gamepad name or any text containing "Trigger", then Button_&lt;integer&gt; as a
        /// mouse button, then a keyboard key. For example, "(Button_A+LeftTriggerRaw)" yields a
        /// GamepadButton "Button_A" and an Axis "LeftTriggerRaw". Trim only strips parentheses at
        /// the two ends.
        /// </summary>
        private List<ActivatorComponent> ParseActivator(string activator)
        {
            List<ActivatorComponent> components = new List<ActivatorComponent>();
            
            // Remove outer parens if any
            string content = activator.Trim('(', ')');
            // Split keeps empty entries. "A++B" therefore gives an empty middle part, which the
            // loop skips.
            string[] parts = content.Split('+');

            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                string p = part.Trim();

                // 1. Check PseudoDigital
                if (p.Equals("PseudoDigital", StringComparison.OrdinalIgnoreCase))
                {
                    components.Add(new ActivatorComponent { Type = ActivatorComponent.CompType.PseudoDigitalFlag });
                    continue;
                }

                // 2. Check Gamepad Buttons
                if (IsGamepadButton(p) || p.Contains("Trigger"))
                {
                    // Distinguish Button vs Axis
                    if (p.Contains("Trigger"))
                        components.Add(new ActivatorComponent { Type = ActivatorComponent.CompType.Axis, Value = p });
                    else
                        components.Add(new ActivatorComponent { Type = ActivatorComponent.CompType.GamepadButton, Value = p });
                    continue;
                }

                // 3. Check Mouse Buttons ("Button_1", "Button_2"...)
                if (p.StartsWith("Button_") && int.TryParse(p.Substring(7), out int mIdx))
                {
                    // Only the case-sensitive "Button_" prefix and an integer suffix are checked
                    // here. Any number is accepted, but CheckMouse recognises only 1 to 5, so a
                    // part like "Button_9" never reads as pressed.
                    components.Add(new ActivatorComponent { Type = ActivatorComponent.CompType.MouseButton, Value = p });
                    continue;
                }

                // 4. Check Keyboard Keys
                object? key = ParseKey(p);
                
                // Parts that name nothing known are dropped silently; an activator left with no
                // part to check never fires (CheckActivator).
                if (key != null)
                {
                    // The stored value is the boxed Key that ParseKey returned; CheckActivator
                    // later turns it into the name "Key_" plus the enum name.
                    components.Add(new ActivatorComponent { Type = ActivatorComponent.CompType.Key, Value = key });
                }
            }
            return components;
        }

        /// <summary>
        /// A key part as the recorders write it: Ctrl, Shift, Alt and Win stand for the left keys,
        /// anything else is a WPF Key name (e.g. "F1"). The Key comes boxed, null for no key, so
        /// that activators with no key part never load WPF's Key type.
        /// </summary>
        private static object? ParseKey(string part)
        {
            // The short modifier names are matched case-insensitively and always mean the
            // left-hand key. A right-hand modifier must be written by its Key name, for example
            // "RightCtrl".
            if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) return Key.LeftCtrl;
            if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase)) return Key.LeftShift;
            if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase)) return Key.LeftAlt;
            if (part.Equals("Win", StringComparison.OrdinalIgnoreCase)) return Key.LWin;
            // Enum.TryParse is called with ignoreCase, so "f1" and "F1" both give Key.F1. A result
            // of Key.None is reported as no key.
            return Enum.TryParse(part, true, out Key key) && key != Key.None ? key : null;
        }

        /// <summary>
        /// Returns true when every non-flag part is active. The value is the smallest part value:
        /// 1.0 for a key, button or mouse part, and the trigger reading for an axis part. Each part
        /// also needs its source enabled. activeComponents collects names such as "Key_LeftCtrl",
        /// "Gamepad_Button_A", "Mouse_Button_1" or "Gamepad_LeftTriggerRaw". Process adds these to
        /// the consumed set, which standard mappings check before reading an input.
        /// </summary>
        private bool CheckActivator(string activator, vController? rawInput, out double value, out List<string> activeComponents)
        {
            value = 0;
            activeComponents = new List<string>();

            // Both out parameters are assigned before this return, so a null or empty activator
            // gives value 0, an empty list and false.
            if (string.IsNullOrEmpty(activator)) return false;

            // 1. Get/Parse Components
            if (!_activatorCache.TryGetValue(activator, out var components))
            {
                components = ParseActivator(activator);
                // Each distinct string is parsed once; later frames reuse the same list instance
                // until a config reload clears the cache.
                _activatorCache[activator] = components; // Cache it
            }

            // 2. Evaluate Logic (AND)
            double minVal = 1.0;
            bool allPressed = true;
            
            // Check for PseudoDigital flag first
            bool hasPseudoFlag = components.Any(c => c.Type == ActivatorComponent.CompType.PseudoDigitalFlag);

            foreach (var comp in components)
            {
                // The flag part is skipped here so it never lowers the result or marks the
                // activator as not pressed.
                if (comp.Type == ActivatorComponent.CompType.PseudoDigitalFlag) continue; // Flag only

                double compVal = 0;
                string compName = ""; // Identifier for active components

                switch (comp.Type)
                {
                    case ActivatorComponent.CompType.Key:
                        // The source check sits inside each part, so turning the keyboard source
                        // off makes every key part read as unpressed. That drives the whole
                        // activator's value to 0.
                        if (_configManager.IsSourceActive("Keyboard") && IsKeyPressed(comp.Value))
                        {
                            compVal = 1.0;
                            compName = $"Key_{comp.Value}";
                        }
                        break;

                    case ActivatorComponent.CompType.GamepadButton:
                        // This cast holds because ParseActivator stores the part text for
                        // GamepadButton parts. The names are then matched exactly by
                        // CheckGamepadButton.
                        var btn = (string)comp.Value;
                        // Raw Input Check (Tap and Shake are the frame's accelerometer gestures)
                        if (rawInput != null && _configManager.IsSourceActive(btn is "Tap" or "Shake" ? "Accelerometer" : "Gamepad") && CheckGamepadButton(rawInput, btn))
                        {
                            compVal = 1.0;
                            compName = $"Gamepad_{btn}";
                        }
                        break;

                    case ActivatorComponent.CompType.MouseButton:
                        var mBtn = (string)comp.Value;
                        // The part text (e.g. "Button_2") goes to CheckMouse, which lowercases it
                        // and maps it to the right-button code.
                        if (_configManager.IsSourceActive("Mouse") && CheckMouse(mBtn))
                        {
                            compVal = 1.0;
                            compName = $"Mouse_{mBtn}";
                        }
                        break;

                    // A plain "LeftTrigger" part passes IsGamepadButton but also contains
                    // "Trigger", so ParseActivator stores it as an Axis. It therefore contributes
                    // its analog reading here rather than a pressed/not-pressed check.
                    case ActivatorComponent.CompType.Axis:
                        var axis = (string)comp.Value;
                        if (rawInput != null && _configManager.IsSourceActive("Gamepad"))
                        {
                            // Get Raw Value (0-1 usually)
                            float rawVal = 0;
                            // The suffix picks the reading: Raw gives the raw trigger value,
                            // PseudoDigital and PreAnalog give 1 or 0 from the flags, and any
                            // other text gives the processed trigger. For example,
                            // "RightTriggerPreAnalog" gives 1.0 while its pre-analog flag is set.
                            // A part that contains "Trigger" but starts with neither side's name
                            // leaves rawVal at 0.
                            if (axis.StartsWith("LeftTrigger"))
                            {
                                if (axis.EndsWith("Raw", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.RawLeftTrigger;
                                else if (axis.EndsWith("PseudoDigital", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.IsLeftPseudoDigitalActive ? 1.0f : 0.0f;
                                else if (axis.EndsWith("PreAnalog", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.IsLeftPreAnalogActive ? 1.0f : 0.0f;
                                else rawVal = rawInput.LeftTrigger;
                            }
                            else if (axis.StartsWith("RightTrigger"))
                            {
                                if (axis.EndsWith("Raw", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.RawRightTrigger;
                                else if (axis.EndsWith("PseudoDigital", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.IsRightPseudoDigitalActive ? 1.0f : 0.0f;
                                else if (axis.EndsWith("PreAnalog", StringComparison.OrdinalIgnoreCase)) rawVal = rawInput.IsRightPreAnalogActive ? 1.0f : 0.0f;
                                else rawVal = rawInput.RightTrigger;
                            }

                            compVal = rawVal;
                            // If value is meaningful, identify it
                            if (compVal > 0)
                            {
                                // The name is built from the full axis text ("Gamepad_LeftTriggerRaw");
                                // Process clears the trigger for each of its forms.
                                compName = $"Gamepad_{axis}"; // e.g. Gamepad_LeftTrigger
                            }
                        }
                        break;
                }

                if (compVal > 0)
                {
                    // With the PseudoDigital flag every pressed part counts as 1.0, so the result
                    // is either 0 or exactly 1.
                    if (hasPseudoFlag) compVal = 1.0; // Binary override
                    activeComponents.Add(compName);
                }
                else
                {
                    allPressed = false;
                }

                // The weakest part decides: two triggers at 0.5 and 0.8 give 0.5, and any inactive
                // part makes the result 0.
                minVal = Math.Min(minVal, compVal);
            }

            // An activator with no part to check (none known, or only the flag) never fires.
            value = components.Any(c => c.Type != ActivatorComponent.CompType.PseudoDigitalFlag) ? minVal : 0;
            return value > 0;
        }

        /// <summary>
        /// Names are compared exactly and case-sensitively. Both the short and long stick-click
        /// spellings read the same thumb button. Tap and Shake read the frame's top-level gesture
        /// flags.
        /// </summary>
        private bool CheckGamepadButton(vController raw, string button)
        {
            switch (button)
            {
                case "Button_A": return raw.ButtonA;
                case "Button_B": return raw.ButtonB;
                case "Button_X": return raw.ButtonX;
                case "Button_Y": return raw.ButtonY;
                case "LeftShoulder": return raw.LeftShoulder;
                case "RightShoulder": return raw.RightShoulder;
                case "Start": return raw.Start;
                case "Back": return raw.Back;
                case "Guide": return raw.Guide;
                case "LStick_Click":
                case "LeftStick_Click": return raw.LeftThumb; // Using LeftThumb
                case "RStick_Click":
                case "RightStick_Click": return raw.RightThumb; // Using RightThumb
                case "Tap": return raw.IsTap;
                case "Shake": return raw.IsShake;
                case "DPad_Up": return raw.DPadUp;
                case "DPad_Down": return raw.DPadDown;
                case "DPad_Left": return raw.DPadLeft;
                case "DPad_Right": return raw.DPadRight;
                // A trigger counts as pressed only when strictly above half travel, so a reading
                // of exactly 0.5 is not pressed.
                case "LeftTrigger": return raw.LeftTrigger > 0.5f;
                case "RightTrigger": return raw.RightTrigger > 0.5f;
            }
            return false;
        }
        
        /// <summary>
        /// The comparison is case-sensitive, so "button_a" is not treated as a gamepad name. It
        /// also fails the case-sensitive mouse prefix and the key parse, so ParseActivator drops
        /// it.
        /// </summary>
        private bool IsGamepadButton(string s)
        {
            if (s == "Button_A" || s == "Button_B" || s == "Button_X" || s == "Button_Y" ||
                s == "LeftShoulder" || s == "RightShoulder" || s == "Start" || s == "Back" || s == "Guide" ||
                s == "LeftStick_Click" || s == "RightStick_Click" || s == "LStick_Click" || s == "RStick_Click" ||
                s == "Tap" || s == "Shake" ||
                s == "DPad_Up" || s == "DPad_Down" || s == "DPad_Left" || s == "DPad_Right")
                return true;
            if (s == "LeftTrigger" || s == "RightTrigger")
                return true;
            return false;
        }

        /// <summary>
        /// The axis is chosen by substring, tried in the order X/Pitch, Y/Yaw, Z/Roll; a source
        /// matching none leaves the angle at 0, and the result is 0. The angle goes through
        /// ProcessGyroValue with that axis's sensitivity. A trailing "+" or "-" keeps one direction
        /// and returns its size as a positive number.
        /// </summary>
        private double GetGyroValue(vController raw, string source)
        {
            // Helper to get degrees (Sensors preferred, else parse Raw)
            double GetDeg(float? sensorVal, short rawVal) 
            {
                // A sensor reading of exactly 0 is treated like a missing one, so the raw count is
                // used instead. For example, a raw count of 16384 gives 16384 / 32767 × 2000 ≈
                // 1000.03.
                if (sensorVal.HasValue && sensorVal.Value != 0) return sensorVal.Value;
                // Fallback to raw conversion if sensor returns 0 (or null)
                return (rawVal / 32767.0) * 2000.0;
            }

            // Process passes rawInput here even when it is null, so this check makes gyro mappings
            // yield 0 on frames without raw input.
            if (raw == null) return 0;
            
            double sensX = _configManager.Config.Gyroscope.SensitivityX; // Pitch Scale
            double sensY = _configManager.Config.Gyroscope.SensitivityY; // Yaw Scale
            double sensZ = _configManager.Config.Gyroscope.SensitivityZ; // Roll Scale

            double rawAngle = 0;
            double axisSens = 1.0;

            // Mapping Local Axes to Gamepad Axes for Gyro
            // Raw 'X' = Pitch (Vertical) -> Gamepad Y Axis (Up/Down)
            // Raw 'Y' = Yaw (Horizontal) -> Gamepad X Axis (Left/Right)
            // Raw 'Z' = Roll (Tilt)
            
            if (source.Contains("Gyro_X") || source.Contains("Pitch"))
            {
                // Pitch
                rawAngle = GetDeg(raw.Sensors?.Pitch, raw.GyroX);
                // SensitivityX scales pitch, SensitivityY scales yaw and SensitivityZ scales roll,
                // the same pairing that GetGamepadValue's Gyro_ cases use.
                axisSens = sensX; 
            }
            else if (source.Contains("Gyro_Y") || source.Contains("Yaw"))
            {
                // Yaw
                rawAngle = GetDeg(raw.Sensors?.Yaw, raw.GyroY);
                axisSens = sensY;
            }
            else if (source.Contains("Gyro_Z") || source.Contains("Roll"))
            {
                // Roll
                rawAngle = GetDeg(raw.Sensors?.Roll, raw.GyroZ);
                axisSens = sensZ;
            }

            // Direction Check
            if (source.EndsWith("+")) 
            {
                 // For example, a processed value of -0.4 gives 0 for "Gyro_X+" and 0.4 for
                 // "Gyro_X-". A source with no direction suffix returns the signed value, and
                 // Process injects only values above 0, so negative readings from such sources are
                 // dropped.
                 double res = ProcessGyroValue(rawAngle, axisSens, _configManager.Config.Gyroscope);
                 return res > 0 ? res : 0;
            }
            if (source.EndsWith("-")) 
            {
                 double res = ProcessGyroValue(rawAngle, axisSens, _configManager.Config.Gyroscope);
                 return res < 0 ? -res : 0;
            }

            // Non-directional source (e.g. "Gyro_X")
            return ProcessGyroValue(rawAngle, axisSens, _configManager.Config.Gyroscope);
        }

        #region Injection Logic (All Axes)
        /// <summary>
        /// Merges a value into the target without ever clearing anything. Buttons are only set
        /// true, above 0.5, so a later lower value cannot release them. Triggers keep the larger
        /// value, and stick directions add onto the current axis. Process calls this once per
        /// active mapping and per gyro mapping, so several sources aimed at one control combine
        /// this way. An unknown controlId changes nothing.
        /// </summary>
        public void InjectProperty(vController target, string controlId, double value)
        {
             switch (controlId)
             {
                case "Button_A": if (value > 0.5) target.ButtonA = true; break;
                case "Button_B": if (value > 0.5) target.ButtonB = true; break;
                case "Button_X": if (value > 0.5) target.ButtonX = true; break;
                case "Button_Y": if (value > 0.5) target.ButtonY = true; break;
                
                case "LeftShoulder": if (value > 0.5) target.LeftShoulder = true; break;
                case "RightShoulder": if (value > 0.5) target.RightShoulder = true; break;
                case "Start": if (value > 0.5) target.Start = true; break;
                case "Back": if (value > 0.5) target.Back = true; break;
                case "Guide": if (value > 0.5) target.Guide = true; break;
                case "LStick_Click":
                case "LeftStick_Click": if (value > 0.5) target.LeftThumb = true; break; // Note: Model uses LeftThumb
                case "RStick_Click":
                case "RightStick_Click": if (value > 0.5) target.RightThumb = true; break;
                
                case "DPad_Up": if (value > 0.5) target.DPadUp = true; break;
                case "DPad_Down": if (value > 0.5) target.DPadDown = true; break;
                case "DPad_Left": if (value > 0.5) target.DPadLeft = true; break;
                case "DPad_Right": if (value > 0.5) target.DPadRight = true; break;

                // These two entries are switches rather than gamepad outputs: Process reads them
                // after all mappings to decide gyro toggling and activation.
                case "ActivateGyro": if (value > 0.5) target.ActivateGyro = true; break;
                case "ToggleGyro": if (value > 0.5) target.ToggleGyro = true; break;

                // With two mappings on one trigger, the stronger wins, e.g. 0.3 and 0.7 give 0.7.
                case "LeftTrigger": target.LeftTrigger = Math.Max(target.LeftTrigger, (float)value); break;
                case "RightTrigger": target.RightTrigger = Math.Max(target.RightTrigger, (float)value); break;

                // LeftStick Additive Logic
                case "LeftStick_X+": 
                    if (value > 0) 
                    {
                        // Positive directions scale to 32767 and negative ones to -32768, so full
                        // deflection reaches each end exactly. A value of 0.5 adds 16383 here
                        // (16383.5 truncated). The sum is formed in int and clamped before
                        // narrowing, so 20000 + 20000 becomes 32767 instead of wrapping.
                        int add = (int)(value * 32767);
                        target.LeftStickX = (short)Math.Clamp((int)target.LeftStickX + add, -32768, 32767);
                    }
                    break;
                case "LeftStick_X-": 
                    if (value > 0) 
                    {
                        // Because directions add, X+ at 1.0 and X- at 1.0 in the same frame give
                        // 32767 − 32768 = -1, close to centre.
                        int add = (int)(value * -32768);
                        target.LeftStickX = (short)Math.Clamp((int)target.LeftStickX + add, -32768, 32767);
                    }
                    break;
                case "LeftStick_Y+": 
                    if (value > 0) 
                    {
                        int add = (int)(value * 32767);
                        target.LeftStickY = (short)Math.Clamp((int)target.LeftStickY + add, -32768, 32767);
                    }
                    break;
                case "LeftStick_Y-": 
                    if (value > 0) 
                    {
                        int add = (int)(value * -32768);
                        target.LeftStickY = (short)Math.Clamp((int)target.LeftStickY + add, -32768, 32767);
                    }
                    break;

                // RightStick Additive Logic
                case "RightStick_X+": 
                    if (value > 0) 
                    {
                        int add = (int)(value * 32767);
                        target.RightStickX = (short)Math.Clamp((int)target.RightStickX + add, -32768, 32767);
                    }
                    break;
                case "RightStick_X-": 
                    if (value > 0) 
                    {
                        int add = (int)(value * -32768);
                        target.RightStickX = (short)Math.Clamp((int)target.RightStickX + add, -32768, 32767);
                    }
                    break;
                case "RightStick_Y+": 
                    if (value > 0) 
                    {
                        int add = (int)(value * 32767);
                        target.RightStickY = (short)Math.Clamp((int)target.RightStickY + add, -32768, 32767);
                    }
                    break;
                case "RightStick_Y-": 
                    if (value > 0) 
                    {
                        int add = (int)(value * -32768);
                        target.RightStickY = (short)Math.Clamp((int)target.RightStickY + add, -32768, 32767);
                    }
                    break;
             }
        }
        #endregion

        /// <summary>
        /// Converts one control id into a value from the raw frame. Buttons give 0 or 1, triggers
        /// their reading, and each stick half its own 0..1 magnitude. Unknown ids give 0. Process
        /// treats any non-zero result as an active mapping.
        /// </summary>
        public double GetGamepadValue(vController raw, string id)
        {
            if (raw == null) return 0;
            
            // 1. Digital Buttons
            switch (id)
            {
                case "Button_A": return raw.ButtonA ? 1.0 : 0;
                case "Button_B": return raw.ButtonB ? 1.0 : 0;
                case "Button_X": return raw.ButtonX ? 1.0 : 0;
                case "Button_Y": return raw.ButtonY ? 1.0 : 0;
                case "LeftShoulder": return raw.LeftShoulder ? 1.0 : 0;
                case "RightShoulder": return raw.RightShoulder ? 1.0 : 0;
                case "Start": return raw.Start ? 1.0 : 0;
                case "Back": return raw.Back ? 1.0 : 0;
                case "Guide": return raw.Guide ? 1.0 : 0;
                case "LStick_Click":
                case "LeftStick_Click": return raw.LeftThumb ? 1.0 : 0;
                case "RStick_Click":
                case "RightStick_Click": return raw.RightThumb ? 1.0 : 0;
                case "DPad_Up": return raw.DPadUp ? 1.0 : 0;
                case "DPad_Down": return raw.DPadDown ? 1.0 : 0;
                case "DPad_Left": return raw.DPadLeft ? 1.0 : 0;
                case "DPad_Right": return raw.DPadRight ? 1.0 : 0;
                
                // Analog Triggers
                case "LeftTrigger": return raw.LeftTrigger;
                case "RightTrigger": return raw.RightTrigger;

                // PreAnalog
                case "LeftTrigger_PreAnalog":
                // Both spellings, with and without the underscore, are accepted for each trigger
                // flag.
                case "LeftTriggerPreAnalog":
                    return raw.IsLeftPreAnalogActive ? 1.0 : 0;

                // PseudoDigital
                case "LeftTrigger_PseudoDigital":
                case "LeftTriggerPseudoDigital":
                    return raw.IsLeftPseudoDigitalActive ? 1.0 : 0;

                case "RightTriggerPreAnalog":
                case "RightTrigger_PreAnalog": return raw.IsRightPreAnalogActive ? 1.0 : 0;

                case "RightTriggerPseudoDigital":
                case "RightTrigger_PseudoDigital": return raw.IsRightPseudoDigitalActive ? 1.0 : 0;

                // Directional Sticks
                case "LeftStick_X+":
                {
                    // Each half divides by its own extreme, so both ends give exactly 1.0. For
                    // example, LeftStickX 16384 gives about 0.5 for X+ and 0 for X-, and -32768
                    // gives 1.0 for X-.
                    double val = raw.LeftStickX / 32767.0;
                    return val > 0 ? val : 0;
                }
                case "LeftStick_X-":
                {
                    double val = raw.LeftStickX / -32768.0; // Negate
                    return val > 0 ? val : 0;
                }
                case "LeftStick_Y+":
                {
                    double val = raw.LeftStickY / 32767.0;
                    return val > 0 ? val : 0;
                }
                case "LeftStick_Y-":
                {
                    double val = raw.LeftStickY / -32768.0; // Negate
                    return val > 0 ? val : 0;
                }
                case "RightStick_X+":
                {
                    double val = raw.RightStickX / 32767.0;
                    return val > 0 ? val : 0;
                }
                case "RightStick_X-":
                {
                    double val = raw.RightStickX / -32768.0; // Negate
                    return val > 0 ? val : 0;
                }
                case "RightStick_Y+":
                {
                    double val = raw.RightStickY / 32767.0;
                    return val > 0 ? val : 0;
                }
                case "RightStick_Y-":
                {
                    double val = raw.RightStickY / -32768.0; // Negate
                    return val > 0 ? val : 0;
                }

                // Gyro Axes
                case "Gyro_Pitch+":
                {
                     // These cases read only the Sensors angles and use 0 when Sensors is null,
                     // with no fallback to the raw gyro counts as in GetGyroValue.
                     double val = ProcessGyroValue(raw.Sensors?.Pitch ?? 0, _configManager.Config.Gyroscope.SensitivityX, _configManager.Config.Gyroscope);
                     return val > 0 ? val : 0; // Positive Tilt
                }
                case "Gyro_Pitch-": 
                {
                     double val = ProcessGyroValue(raw.Sensors?.Pitch ?? 0, _configManager.Config.Gyroscope.SensitivityX, _configManager.Config.Gyroscope);
                     return val < 0 ? -val : 0; // Negative Tilt returned as positive magnitude
                }
                case "Gyro_Roll+":
                {
                     double val = ProcessGyroValue(raw.Sensors?.Roll ?? 0, _configManager.Config.Gyroscope.SensitivityZ, _configManager.Config.Gyroscope);
                     return val > 0 ? val : 0;
                }
                case "Gyro_Roll-":
                {
                     double val = ProcessGyroValue(raw.Sensors?.Roll ?? 0, _configManager.Config.Gyroscope.SensitivityZ, _configManager.Config.Gyroscope);
                     return val < 0 ? -val : 0;
                }
                case "Gyro_Yaw+":
                {
                     double val = ProcessGyroValue(raw.Sensors?.Yaw ?? 0, _configManager.Config.Gyroscope.SensitivityY, _configManager.Config.Gyroscope);
                     return val > 0 ? val : 0;
                }
                case "Gyro_Yaw-":
                {
                     double val = ProcessGyroValue(raw.Sensors?.Yaw ?? 0, _configManager.Config.Gyroscope.SensitivityY, _configManager.Config.Gyroscope);
                     return val < 0 ? -val : 0;
                }

                // Accelerometer Axes
                case "Accel_X": return raw.Sensors?.AccelX ?? 0;
                // The plain accelerometer cases return the sensor reading unscaled and signed. A
                // negative reading is non-zero, so it still marks a mapping active in Process, but
                // it loses the max against 0.
                case "Accel_Y": return raw.Sensors?.AccelY ?? 0;
                case "Accel_Z": return raw.Sensors?.AccelZ ?? 0;
                // Gravity taken out, as MainApp's output grid shows them
                case "Accel_X_Norm": return raw.Sensors?.LinearAccelX ?? 0;
                case "Accel_Y_Norm": return raw.Sensors?.LinearAccelY ?? 0;
                case "Accel_Z_Norm": return raw.Sensors?.LinearAccelZ ?? 0;

                // A null Sensors object makes both gestures read 0.
                case "Accel_Tap": return (raw.Sensors?.IsTap == true) ? 1.0 : 0.0;
                case "Accel_Shake": return (raw.Sensors?.IsShake == true) ? 1.0 : 0.0;
            }
            
            return 0;
        }

        /// <summary>
        /// Uses the same splitting as activators but keeps only keyboard parts; "(Ctrl+F1)" yields
        /// LeftCtrl and F1. The cached list itself is returned, so callers must not modify it.
        /// </summary>
        private List<Key> ParseCombo(string combo)
        {
            if (_comboCache.TryGetValue(combo, out var keys)) return keys;

            var list = new List<Key>();
            string clean = combo.Trim().Trim('(', ')');
            string[] parts = clean.Split('+');

            foreach (var p in parts)
            {
                if (ParseKey(p.Trim()) is Key k) list.Add(k);
            }
            _comboCache[combo] = list;
            return list;
        }

        /// <summary>
        /// Every listed key must be down. A combo with no recognised key returns false, so it never
        /// fires. The keyboard source check is left to the caller.
        /// </summary>
        private bool CheckCombo(string combo)
        {
            var keys = ParseCombo(combo);
            if (keys.Count == 0) return false;
            foreach (var k in keys) 
            {
                if (!IsKeyPressed(k)) return false; 
            }
            return true;
        }
        /// <summary>
        /// Names are built the same way as CheckActivator's "Key_" names, so "Ctrl" on either side
        /// becomes "Key_LeftCtrl". One shared key blocks the whole combo: while a custom control on
        /// "Ctrl+A" is active, a mapping on "Ctrl+F1" is skipped even when both keys are down.
        /// </summary>
        private bool IsComboConsumed(string combo, HashSet<string> consumed)
        {
            // A combo is consumed if ANY of its constituent keys have been consumed.
            // e.g. Combo "Ctrl+Alt" -> Key "LeftCtrl", Key "LeftAlt"
            
            var keys = ParseCombo(combo);
            foreach (var k in keys)
            {
                // Key naming in consumed set is "Key_" + k.ToString() (e.g. "Key_LeftCtrl")
                // Note: ParseCombo returns LeftCtrl explicitly for "Ctrl".
                string keyName = $"Key_{k.ToString()}";
                
                if (consumed.Contains(keyName)) return true;
            }
            return false;
        }
        /// <summary>
        /// Nothing plays when SoundEvents is null or has no entry for the id. Process uses the ids
        /// ToggleGyroOn, ToggleGyroOff, ActivateGyro and CustomControl.
        /// </summary>
        private void PlaySound(string eventId)
        {
            if (_configManager.Config.SoundEvents != null && 
                _configManager.Config.SoundEvents.TryGetValue(eventId, out var file))
            {
                _soundService.Play(file);
            }
        }
        /// <summary>
        /// Group membership overrides the root list. An id listed in any group is active only if
        /// some group containing it is enabled and its entry there is enabled; the root
        /// ActiveSources list is consulted only for ids in no group. For example, an id in a
        /// disabled group and an enabled group is active.
        /// </summary>
        public bool IsDeviceIdActive(string id)
        {
            var config = _configManager.Config;
            if (config != null && config.SourceGroups != null)
            {
                bool found = false;
                foreach (var group in config.SourceGroups)
                {
                    var src = group.Sources.FirstOrDefault(s => s.Id == id);
                    if (src != null)
                    {
                        found = true;
                        if (group.IsEnabled && src.IsEnabled) return true;
                    }
                }
                // If found in groups but disabled, return false. Else check root list.
                if (found) return false;
            }
            return _configManager.ActiveSources.Contains(id);
        }

        /// <summary>
        /// Always builds a fresh output. With a null rawInput, keyboard, mouse and custom-control
        /// mappings still apply, while IsConnected and the sensor fields keep their defaults.
        /// </summary>
        public vController Process(vController? rawInput)
        {
            vController output = new vController();


            bool eventOccurred = false;
            var config = _configManager.Config;

            // 1. Pass-through / Clone Raw Input
            if (rawInput != null)
            {
                // Standard Info
                output.IsConnected = true;
                
                // Gyro Passthrough (if active)
                if (_configManager.IsSourceActive("Gyroscope"))
                {
                    // With the gyroscope source off, the output's gyro counts and Sensors are not
                    // copied here. Sensors can still be set by the accelerometer block below.
                    output.GyroX = rawInput.GyroX;
                    output.GyroY = rawInput.GyroY;
                    output.GyroZ = rawInput.GyroZ;
                    output.Sensors = rawInput.Sensors;
                }

                // Accelerometer Passthrough (if active)
                if (_configManager.IsSourceActive("Accelerometer"))
                {
                    output.AccelX = rawInput.AccelX;
                    output.AccelY = rawInput.AccelY;
                    output.AccelZ = rawInput.AccelZ;
                    output.IsTap = rawInput.IsTap;
                    output.IsShake = rawInput.IsShake;

                    // The filter advances only on frames where the accelerometer source is on and
                    // Sensors is present. Otherwise the estimate is kept, so after a pause it
                    // resumes from the old gravity value.
                    if (rawInput.Sensors != null)
                    {
                        float ax = rawInput.Sensors.AccelX;
                        float ay = rawInput.Sensors.AccelY;
                        float az = rawInput.Sensors.AccelZ;

                        // Low Pass Filter for Gravity
                        _gravityX = GRAVITY_ALPHA * _gravityX + (1 - GRAVITY_ALPHA) * ax;
                        _gravityY = GRAVITY_ALPHA * _gravityY + (1 - GRAVITY_ALPHA) * ay;
                        _gravityZ = GRAVITY_ALPHA * _gravityZ + (1 - GRAVITY_ALPHA) * az;

                        // Inject Linear Acceleration into the Sensors model
                        output.Sensors = rawInput.Sensors;
                        output.Sensors.LinearAccelX = ax - _gravityX;
                        output.Sensors.LinearAccelY = ay - _gravityY;
                        output.Sensors.LinearAccelZ = az - _gravityZ;
                    }
                }
            }

            // Global Debug 
            if (DateTime.Now.Second % 2 == 0) // Occasional
            {
               // Logging happens only in even-numbered seconds and only during the first 20 ms of
               // such a second. Whether a line appears therefore depends on when frames happen to
               // land.
               if (DateTime.Now.Millisecond < 20) // 50Hz sample
               {
                  bool gpOn = _configManager.IsSourceActive("Gamepad");
                  int mapCnt = config.Mappings?.Count ?? 0;
                  string raw = rawInput != null ? $"Conn={rawInput.IsConnected} BtnA={rawInput.ButtonA} LT={rawInput.LeftTrigger:F2}" : "NULL";
                  Console.WriteLine($"[InputMgr] SrcGP={gpOn} Maps={mapCnt} Raw={raw}");
               }
            }

            // Tracks inputs consumed by Custom Controls so that Standard Mappings ignore them
            HashSet<string> consumedInputs = new HashSet<string>();

            // ---------------------------------------------------------
            // 1.5 Process Custom Controls
            // ---------------------------------------------------------
            if (config.CustomControls != null)
            {
                // Custom controls run in config order before any mapping, and each reads input
                // directly. Consumption therefore affects only standard mappings, and two custom
                // controls sharing a key can both fire.
                foreach (var ctrl in config.CustomControls)
                {
                    if (string.IsNullOrEmpty(ctrl.Activator)) continue;
                    
                    if (CheckActivator(ctrl.Activator, rawInput, out double val, out var activeComponents))
                    {
                         // Only active controls get an entry. An inactive control is absent, which
                         // the mapping and sound steps below treat as 0.
                         output.CustomValues[ctrl.Name] = val;
                         
                         // Mark as Consumed
                         if (!ctrl.Passthrough) // Only Non-Passthrough consume inputs
                         {
                             // Passthrough controls still publish their value, but the inputs they
                             // read stay available to standard mappings.
                             foreach (var k in activeComponents) consumedInputs.Add(k);
                         }
                    }
                    // else: Not Active, so doesn't consume anything.
                }
            }

            // Consumed triggers are not passed on, whichever form (Raw, PseudoDigital, PreAnalog)
            // the activator named: the trigger's own mapping then skips it.
            if (consumedInputs.Any(c => c.StartsWith("Gamepad_LeftTrigger"))) consumedInputs.Add("Gamepad_LeftTrigger");
            // Only the plain trigger name is added. A mapping reading a specific form, such as
            // LeftTriggerPreAnalog, is skipped only when an activator consumed that exact form.
            if (consumedInputs.Any(c => c.StartsWith("Gamepad_RightTrigger"))) consumedInputs.Add("Gamepad_RightTrigger");

            // ---------------------------------------------------------
            // 2. Standard Mappings
            // ---------------------------------------------------------
            if (config.Mappings != null)
            {
                // Each mapping combines its optional sources by taking the maximum. A mapping is
                // active when any source fires, and the winning value is injected into VControlId.
                foreach (var mapping in config.Mappings)
                {
                    bool mapIsActive = false;
                    double maxValue = 0;

                    // 1. Gamepad
                    if (rawInput != null && !string.IsNullOrEmpty(mapping.GamepadValue) && _configManager.IsSourceActive("Gamepad"))
                    {
                        // Skip if consumed by a Custom Control
                        if (!consumedInputs.Contains($"Gamepad_{mapping.GamepadValue}"))
                        {
                            // The consumed-name check compares spellings exactly. An activator
                            // part "LStick_Click" consumes "Gamepad_LStick_Click", but a mapping
                            // written "LeftStick_Click" is still read.
                            double val = GetGamepadValue(rawInput, mapping.GamepadValue);
                            if (val != 0) 
                            {
                                mapIsActive = true;
                                maxValue = Math.Max(maxValue, val);
                            }
                        }
                    }
                    
                    // 2. Keyboard
                    if (_configManager.IsSourceActive("Keyboard") && !string.IsNullOrEmpty(mapping.KeyboardValue))
                    {
                        // A keyboard combo is all-or-nothing and contributes 1.0 when every key is
                        // down.
                        if (!IsComboConsumed(mapping.KeyboardValue, consumedInputs)) // Skip if consumed by a Custom Control
                        {
                            if (CheckCombo(mapping.KeyboardValue))
                            {
                                mapIsActive = true;
                                maxValue = Math.Max(maxValue, 1.0);
                            }
                        }
                    }

                     // 3. Mouse
                    if (_configManager.IsSourceActive("Mouse") && !string.IsNullOrEmpty(mapping.MouseValue))
                    {
                         // Check Consumption
                         if (!consumedInputs.Contains($"Mouse_{mapping.MouseValue}"))
                         {
                             // Mouse consumption also compares spellings exactly. An activator
                             // using "Button_1" consumes "Mouse_Button_1", so a mapping written
                             // "Left" for the same button is not skipped.
                             if (CheckMouse(mapping.MouseValue)) 
                             {
                                mapIsActive = true;
                                maxValue = Math.Max(maxValue, 1.0);
                             }
                         }
                    }

                    // 4. Custom Control Dependency (values resolved above)
                    if (!string.IsNullOrEmpty(mapping.CustomControlValue))
                    {
                        // The value is the current frame's, because custom controls were resolved
                        // above. A name with no entry leaves the mapping unaffected.
                        if (output.CustomValues.TryGetValue(mapping.CustomControlValue, out double cVal))
                        {
                             if (cVal > 0)
                             {
                                 mapIsActive = true;
                                 // Custom values are capped at 1.0 here, though 0..1 inputs
                                 // already keep the value within range.
                                 maxValue = Math.Max(maxValue, cVal > 1.0 ? 1.0 : cVal);
                             }
                        }
                    }

                    // 5. Accelerometer
                     if (rawInput != null && _configManager.IsSourceActive("Accelerometer") && !string.IsNullOrEmpty(mapping.AccelValue))
                    {
                        // Tap and Shake read the raw frame's top-level flags, are not subject to
                        // consumption, and contribute 1.0.
                        if (mapping.AccelValue == "Tap" && rawInput.IsTap)
                        {
                            mapIsActive = true;
                            maxValue = Math.Max(maxValue, 1.0);
                        }
                        else if (mapping.AccelValue == "Shake" && rawInput.IsShake)
                        {
                            mapIsActive = true;
                            maxValue = Math.Max(maxValue, 1.0);
                        }
                    }

                    // Inject if Active
                    if (mapIsActive)
                    {
                        // Several mappings aimed at the same VControlId merge here as
                        // InjectProperty describes; stick directions from different mappings add
                        // up.
                        InjectProperty(output, mapping.VControlId, maxValue);
                    }
                }
            }

            // --------------------------------------------------------------------------
            // GYRO ACTIVATION & TOGGLE LOGIC (ActivateGyro / IsGyroActive)
            // --------------------------------------------------------------------------

            // 1. Toggle Logic
            if (output.ToggleGyro && !_lastToggleGyroInput)
            {
                // On the rising edge, the negation of the current GyroAlwaysOn is passed to
                // SetGyroToggled, and the matching On/Off sound plays. Setting eventOccurred
                // cancels any custom-control sound this frame.
                bool newVal = !config.GyroAlwaysOn;
                _configManager.SetGyroToggled(newVal);
                
                if (newVal) PlaySound("ToggleGyroOn");
                 else PlaySound("ToggleGyroOff");
                 
                 eventOccurred = true;
            }
            // This is updated every frame whether or not a toggle fired, so holding the control
            // through many frames produces one toggle.
            _lastToggleGyroInput = output.ToggleGyro;

            // 2. GyroAlwaysOn Override (Force Physical Switch to TRUE)
            if (config.GyroAlwaysOn)
            {
               // The switch is forced on after all mappings, so mappings can only add to it.
               // Without GyroAlwaysOn, ActivateGyro comes only from this frame's mappings.
               output.ActivateGyro = true;
            }

            // 3. Inject Gyro Values
            // Condition: IsSourceActive("Gyroscope") && ActivateGyro
            if (output.ActivateGyro && _configManager.IsSourceActive("Gyroscope"))
            {
                // 1. Check Profile Mappings
                bool useProfile = !string.IsNullOrEmpty(config.ActiveGyroProfileId) && config.ActiveGyroProfileId != "0";
                // A profile is used only when the id is non-empty, not "0", and matches an entry
                // in GyroProfiles. In every other case the per-mapping GyroValue entries are used.
                var profile = useProfile ? config.GyroProfiles.FirstOrDefault(p => p.Id == config.ActiveGyroProfileId) : null;

                if (profile != null)
                {
                     // Profile Mode
                     foreach (var kvp in profile.Mappings)
                     {
                         // The key is a gyro source name in GetGyroValue's format (e.g.
                         // "Gyro_Yaw+"); the value is the control id handed to InjectProperty.
                         string gyroSrc = kvp.Key;
                         string vControl = kvp.Value; // e.g. MouseLeft

                         if (!string.IsNullOrEmpty(vControl))
                         {
                             // GetGyroValue applies the axis sensitivity.
                             double gyroVal = GetGyroValue(rawInput, gyroSrc);
                             // Only positive values are injected. To drive both directions of a
                             // control, map the "+" and "-" sources separately.
                             if (gyroVal > 0) 
                             {
                                  InjectProperty(output, vControl, gyroVal);
                             }
                         }
                     }
                }
                else
                {
                    // 2. Default Mode (Legacy / Fallback)
                    if (config.Mappings != null)
                    {
                        foreach (var m in config.Mappings)
                        {
                            if (!string.IsNullOrEmpty(m.GyroValue))
                            {
                                double gyroVal = GetGyroValue(rawInput, m.GyroValue);
                                if (gyroVal > 0) 
                                {
                                    // A mapping's GyroValue injects into the same VControlId its
                                    // other sources may have set earlier this frame. For sticks
                                    // the two contributions add.
                                    InjectProperty(output, m.VControlId, gyroVal);
                                }
                            }
                        }
                    }
                }
            }
            
            // Explicit Trigger / Events
            if (output.ActivateGyro && !_lastEffectiveActivateGyro)
            {
                 // This fires on the rising edge of the switch, whether or not the gyroscope
                 // source is enabled. It can play in the same frame as a toggle sound.
                 PlaySound("ActivateGyro");
                 eventOccurred = true;
            }
            _lastEffectiveActivateGyro = output.ActivateGyro;


            // ---------------------------------------------------------
            // CUSTOM CONTROL SOUND LOGIC
            // ---------------------------------------------------------
            bool customTriggered = false;

            // 1. Check for Rising Edge (Newly Activated Custom Controls)
            foreach (var kvp in output.CustomValues)
            {
                // Value > 0 means active
                if (kvp.Value > 0 && !_lastActiveCustoms.Contains(kvp.Key))
                {
                    // A control counts as newly active when it is in this frame's CustomValues but
                    // was not active last frame. Any one such control arms the sound.
                    customTriggered = true;
                }
            }
            
            // 2. Update State & Timer
            if (customTriggered)
            {
                _customSoundPending = true;
                // A new activation during the countdown restarts it at 5. Rapid successive
                // activations therefore give one sound after the last of them.
                _customSoundDelayCounter = CUSTOM_SOUND_DELAY_FRAMES;
            }

            // 3. Suppression Logic (if gyro sound and custom sound coincide, only gyro plays)
            if (eventOccurred) // Gyro Sound occurred this tick
            {
                // Clearing here cancels both an activation from this frame and a countdown already
                // running, so a gyro sound and a custom sound never overlap in one frame.
                _customSoundPending = false; // Suppress pending delayed sound
                _customSoundDelayCounter = 0;
            }
            
            // 4. Delayed Playback (Trigger after N frames)
            if (_customSoundPending)
            {
                // Decrementing runs in the arming frame too, so the sound plays four frames after
                // the last activation (5→4, 3, 2, 1, 0).
                _customSoundDelayCounter--;
                if (_customSoundDelayCounter <= 0)
                {
                    PlaySound("CustomControl");
                    _customSoundPending = false;
                }
            }
            
            // 5. Update History
            _lastActiveCustoms.Clear();
            // Only positive values are recorded; since CheckActivator adds entries only when the
            // value is above 0, every entry qualifies.
            foreach (var kvp in output.CustomValues) if (kvp.Value > 0) _lastActiveCustoms.Add(kvp.Key);


            // ---------------------------------------------------------
            // FINAL STATUS SYNC
            // ---------------------------------------------------------
            // ActivateGyro = On/Off Switch, IsGyroActive = Actual Injection Status
            // IsGyroActive should be TRUE only if ActivateGyro is TRUE AND Gyro Source is Enabled.
            bool gyroSrcActive = _configManager.IsSourceActive("Gyroscope");
            // The switch alone can be on while the gyroscope source is off; in that case no gyro
            // values were injected above and this reports false.
            output.IsGyroActive = output.ActivateGyro &&gyroSrcActive;

            if (output.IsGyroActive != _lastGeneratedGyroActive)
            {
                _lastGeneratedGyroActive = output.IsGyroActive;
            }

             return output;
        }

         // 6. Advanced Gyro Calculation (Sensitivity Curve & Min Output)
         private double ProcessGyroValue(double rawAngle, double sensitivity, VControllerGyroSettings config)
         {
             // A zero angle returns at once. Otherwise the size is divided by 90 and capped at 1,
             // then shaped by the response curve and lifted by MinOutput. The result is then
             // scaled by sensitivity, capped at 1, and given the angle's sign. For example, with a
             // curve output of 0.5, MinOutput 0.2 and sensitivity 1.5: 0.2 + 0.5 × 0.8 = 0.6, then
             // 0.9. An angle of -45 then gives -0.9.
             if (rawAngle == 0) return 0;
             
             // 1. Normalize (Angle / 90)
             double normalized = Math.Abs(rawAngle) / 90.0;
             // Angles beyond ±90 saturate; 120 and 90 both give 1.0 before the curve.
             if (normalized > 1.0) normalized = 1.0;
             
             // 2. Response Curve
             double curved = GamepadConfigService.ApplyResponseCurve(normalized, config.ResponseCurve ?? new ResponseCurveConfig());
             
             // 3. Min Output
             if (curved > 0.001) 
             {
                 // MinOutput scaling
                 curved = config.MinOutput + (curved * (1.0 - config.MinOutput)); 
             }
             // Else (deadzone) remains 0.
             
             // 4. Apply Overall Sensitivity
             double result = curved * sensitivity;
             // Curve outputs at or below 0.001 skipped the MinOutput lift above and stay as the
             // curve returned them, so tiny motions are not raised to MinOutput. Only the upper
             // bound is capped here, before the sign is restored.
             if (result > 1.0) result = 1.0;
             
             // 5. Restore Sign
             return result * Math.Sign(rawAngle);
         }
    }
}
