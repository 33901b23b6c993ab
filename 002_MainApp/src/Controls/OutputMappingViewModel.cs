/*
 * Wraps one OutputMapping so a WPF view can bind to the gamepad, keyboard and mouse actions a
 * trigger produces and edit them. Setters and Clear methods write straight into the wrapped model
 * and raise PropertyChanged for each affected name. Most of them then ask
 * VControllerConfigService.Instance to save. The Clear methods take a save flag, so a caller can
 * clear several outputs and save once. SetKeyboard writes and notifies but leaves saving to its
 * caller. CurrentValue is display-only and never touches the model.
 */
using MainApp.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MainApp.Controls
{
    public class OutputMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every binding property except CurrentValue reads and writes this model directly.
        /// </summary>
        private OutputMapping _model;

        public OutputMapping Model => _model;
        public string TriggerId => _model.TriggerId;

        // --- UI BINDING PROPERTIES ---

        private double _currentValue;
        /// <summary>
        /// A live value for display only; changes of 0.01 or less are ignored, so 0.500 to 0.505
        /// raises nothing while 0.500 to 0.52 notifies. It is neither stored in the model nor
        /// saved.
        /// </summary>
        public double CurrentValue
        {
            get => _currentValue;
            set
            {
                if (Math.Abs(_currentValue - value) > 0.01)
                {
                    _currentValue = value;
                    OnPropertyChanged(nameof(CurrentValue));
                }
            }
        }

        /// <summary>
        /// Only a real change is written and saved, so picking the same GamepadOptions entry again
        /// causes no save.
        /// </summary>
        public string SelectedGamepadAction
        {
            get => _model.GamepadAction;
            set
            {
                if (_model.GamepadAction != value)
                {
                    _model.GamepadAction = value;
                    OnPropertyChanged(nameof(SelectedGamepadAction));
                    MainApp.Services.VControllerConfigService.Instance.Save();
                }
            }
        }


        /// <summary>
        /// The empty string is the "no action" value, matching the first GamepadOptions entry. Pass
        /// save=false to batch several clears and save once.
        /// </summary>
        public void ClearGamepad(bool save = true)
        {
            if (_model.GamepadAction != "")
            {
                _model.GamepadAction = "";
                OnPropertyChanged(nameof(SelectedGamepadAction));
                if (save) MainApp.Services.VControllerConfigService.Instance.Save();
            }
        }


        /// <summary>
        /// True when a keyboard action is set. Setting false clears the action and saves. Setting
        /// true leaves the model unchanged and only re-raises the notification, so a keyboard
        /// action arrives through SetKeyboard.
        /// </summary>
        public bool HasKeyboardAction
        {
            get => !string.IsNullOrEmpty(_model.KeyboardAction);
            set
            {
                if (value == false)
                {
                    _model.KeyboardAction = "";
                    OnPropertyChanged(nameof(KeyboardLabel));
                    MainApp.Services.VControllerConfigService.Instance.Save();
                }
                OnPropertyChanged(nameof(HasKeyboardAction));
            }
        }

        /// <summary>
        /// A value starting with Std_ loses that prefix and one pair of enclosing parentheses, then
        /// gets " *" appended: "Std_(Ctrl)" shows as "Ctrl *" and "Std_Tab" as "Tab *". Other
        /// values show unchanged.
        /// </summary>
        public string KeyboardLabel
        {
            get
            {
                if (string.IsNullOrEmpty(_model.KeyboardAction)) return "";

                if (_model.KeyboardAction.StartsWith("Std_"))
                {
                    string raw = _model.KeyboardAction.Substring(4);
                    if (raw.StartsWith("(") && raw.EndsWith(")")) raw = raw.Substring(1, raw.Length - 2);
                    return raw + " *";
                }
                return _model.KeyboardAction;
            }
        }

        /// <summary>
        /// Null becomes empty, and one pair of enclosing parentheses is stripped, so "(Space)" is
        /// stored as "Space". Both dependent names are notified because the view binds to each.
        /// </summary>
        public void SetKeyboard(string val)
        {
            if (val == null) val = "";
            if (val.StartsWith("(") && val.EndsWith(")")) val = val.Substring(1, val.Length - 2);

            _model.KeyboardAction = val;
            OnPropertyChanged(nameof(HasKeyboardAction));
            OnPropertyChanged(nameof(KeyboardLabel));
        }

        /// <summary>
        /// Unlike ClearGamepad and ClearMouse, this treats null as already cleared: a null action
        /// stays null and nothing is raised or saved.
        /// </summary>
        public void ClearKeyboard(bool save = true)
        {
            if (!string.IsNullOrEmpty(_model.KeyboardAction))
            {
                _model.KeyboardAction = "";
                OnPropertyChanged(nameof(HasKeyboardAction));
                OnPropertyChanged(nameof(KeyboardLabel));
                if (save) MainApp.Services.VControllerConfigService.Instance.Save();
            }
        }

        /// <summary>
        /// Same change-then-save pattern as SelectedGamepadAction, with choices from MouseOptions.
        /// </summary>
        public string SelectedMouseAction
        {
            get => _model.MouseAction;
            set
            {
                if (_model.MouseAction != value)
                {
                    _model.MouseAction = value;
                    OnPropertyChanged(nameof(SelectedMouseAction));
                    MainApp.Services.VControllerConfigService.Instance.Save();
                }
            }
        }
        public void ClearMouse(bool save = true)
        {
            if (_model.MouseAction != "")
            {
                _model.MouseAction = "";
                OnPropertyChanged(nameof(SelectedMouseAction));
                if (save) MainApp.Services.VControllerConfigService.Instance.Save();
            }
        }


        /// <summary>
        /// Read-only view of the custom action, with null shown as an empty string.
        /// </summary>
        public string CustomLabel
        {
            get => !string.IsNullOrEmpty(_model.CustomAction) ? _model.CustomAction : "";
        }

        /// <summary>
        /// The leading empty entry is the "none" choice and is the value the Clear methods write.
        /// </summary>
        public List<string> GamepadOptions { get; } = new List<string>
        {
            "",
            "Button_A", "Button_B", "Button_X", "Button_Y", "LeftShoulder", "RightShoulder",
            "LeftTrigger", "RightTrigger", "Start", "Back", "Guide",
            "LStick_Click", "RStick_Click", "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right",
            "LeftStick_X+", "LeftStick_X-", "LeftStick_Y+", "LeftStick_Y-",
            "RightStick_X+", "RightStick_X-", "RightStick_Y+", "RightStick_Y-"
        };
        public List<string> MouseOptions { get; } = new List<string>
        {
            "",
            "Button_1", "Button_2", "Button_3", "Button_4", "Button_5",
            "DoubleClick", "ToggleLeftClick", "ToggleRightClick",
            "Mouse_X+", "Mouse_X-", "Mouse_Y+", "Mouse_Y-",
            "Scroll_Up", "Scroll_Down",
            "2xSpeed", "3xSpeed", "BaseSpeed+", "BaseSpeed-",
            "BaseSpeed_1", "BaseSpeed_2", "BaseSpeed_3", "BaseSpeed_4", "BaseSpeed_5"
        };

        public OutputMappingViewModel(OutputMapping model) { _model = model; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
