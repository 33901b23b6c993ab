/*
 * Runs a modal dialog that builds a "+"-joined input combination, such as "LeftCtrl+A", along with
 * a unique display name. While Rec is checked, keyboard, mouse and gamepad input all go through
 * AddToCombo. AddToCombo adds each new input once to a set and rewrites the result box from it.
 * Typing in that box or using the keyword buttons works the other way, reparsing the text into the
 * same set. Validate gates the OK button on every change, and Result and CustomName are read after
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MainApp.Controls
{
    /// <summary>
    /// Interaction logic for CustomControlRecorder.xaml
    /// Dialog for recording key combinations.
    /// </summary>
    public partial class CustomControlRecorder : Window
    {
        /// <summary>
        /// Gets the recorded result string.
        /// </summary>
        public string Result { get; private set; } = "";
        /// <summary>
        /// Gets the custom name of the control.
        /// </summary>
        public string CustomName { get; private set; } = "";

        /// <summary>
        /// Name the dialog was opened with; Validate lets the name keep this value even though it
        /// appears in the existing-names list.
        /// </summary>
        private string _originalName = "";
        /// <summary>
        /// Names already used by other custom controls; a name matching one of these fails
        /// validation.
        /// </summary>
        private List<string> _existingNames;
        private bool _isInitialValue = false; // Tracks if _currentCombo is just a placeholder

        /// <summary>
        /// Inputs of the combo being built. Result and the text box are rebuilt from this set, and
        /// manual edits rebuild the set from the text, so the two stay in step.
        /// </summary>
        private HashSet<string> _currentCombo = new HashSet<string>();
        /// <summary>
        /// Keys currently held down, kept by key down and key up; while it is non-empty, mouse
        /// clicks are added to the combo.
        /// </summary>
        private HashSet<Key> _pressedKeys = new HashSet<Key>();
        /// <summary>
        /// Gamepad inputs active in the latest frame, replaced wholesale on each frame; like
        /// _pressedKeys, it enables recording of mouse clicks.
        /// </summary>
        private HashSet<string> _pressedGamepadButtons = new HashSet<string>();
        /// <summary>
        /// Recording state is read straight from the toggle, so checking or unchecking Rec needs no
        /// extra bookkeeping.
        /// </summary>
        private bool _isRecording => RecButton.IsChecked == true;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomControlRecorder"/> class.
        /// </summary>
        /// <param name="initialValue">The existing control combination.</param>
        /// <param name="initialName">The existing control name (for editing).</param>
        /// <param name="existingNames">List of names already in use.</param>
        public CustomControlRecorder(string initialValue = "", string initialName = "", List<string> existingNames = null)
        {
            InitializeComponent();
            _existingNames = existingNames ?? new List<string>();
            _originalName = initialName;

            CustomName = initialName;
            if (string.IsNullOrEmpty(initialName))
            {
                // Initialize default name
                int i = 1;
                // Picks the lowest free number: with "Custom Control 1" and "Custom Control 2"
                // taken, i goes 1, 2, 3 and the default becomes "Custom Control 3".
                string baseName = "Custom Control";
                while (_existingNames.Contains($"{baseName} {i}")) i++;
                CustomName = $"{baseName} {i}";
            }
            NameText.Text = CustomName;

            if (!string.IsNullOrEmpty(initialValue))
            {
                Result = initialValue;
                // Parse initial value
                var parts = initialValue.Split('+');
                // "LeftCtrl+A" gives {"LeftCtrl", "A"}; blank parts from doubled or trailing "+"
                // are dropped and spaces around parts are trimmed.
                foreach (var p in parts)
                {
                    if (!string.IsNullOrWhiteSpace(p)) _currentCombo.Add(p.Trim());
                }
                UpdateText();
                // Set after UpdateText so that the first recorded input replaces the loaded combo
                // instead of extending it.
                _isInitialValue = true;
            }

            // The SignalR event lives on App. Unsubscribing on Closing keeps a closed dialog from
            // staying referenced and still handling frames.
            // Custom controls are matched on the frame before the output mappings, so that is the one recorded.
            App.SignalR.VControllerInputReceived  += OnVControllerInputReceived;
            this.Closing                          += (s, e) => App.SignalR.VControllerInputReceived -= OnVControllerInputReceived;
            // Preview events on the window see keys and clicks before the focused text box or
            // buttons do, which lets recording mark them handled.
            this.PreviewKeyDown                   += OnPreviewKeyDown;
            this.PreviewKeyUp                     += OnPreviewKeyUp;
            this.PreviewMouseDown                 += OnPreviewMouseDown;
            Validate();

            // Default to Recording state if no initial value
            if (string.IsNullOrEmpty(initialValue))
            {
                // Setting IsChecked in code does not raise Click, so the placeholder clearing and
                // focusing done in RecButton_Click are repeated here.
                RecButton.IsChecked = true;
                
                // Clear placeholder text if present
                if (ResultText.Text == "Press Rec...")
                {
                    ResultText.Text = "";
                }
                // Focus on the result box keeps keyboard focus off NameText, which
                // OnPreviewKeyDown would otherwise treat as typing and skip.
                ResultText.Focus();
            }
        }

        private void Validate()
        {
            // Returns early when OkButton has not been created yet, as when a TextChanged handler
            // fires while InitializeComponent is still building the controls.
            if (OkButton == null) return;

            bool isValid = true;

            // Check Name
            string nameVal = NameText.Text.Trim();
            if (string.IsNullOrWhiteSpace(nameVal))
            {
                isValid = false;
                NameText.BorderBrush = Brushes.Red;
            }
            else if (_existingNames.Contains(nameVal) && !nameVal.Equals(_originalName, StringComparison.OrdinalIgnoreCase))
            {
                // A name used elsewhere is rejected unless it matches the name being edited,
                // compared ignoring case, so keeping a control's own name stays valid.
                isValid = false;
                NameText.BorderBrush = Brushes.Red;
            }
            else
            {
                NameText.BorderBrush = (Brush)FindResource("ControlStroke");
            }

            // Check Result (Must contain +)
            string resultVal = ResultText.Text.Trim();
            // The result needs at least two parts joined by "+": "LeftCtrl+A" passes, while "A",
            // "+A" and "LeftCtrl+" all fail, so a single input can never be saved.
            if (!resultVal.Contains("+") || resultVal.EndsWith("+") || resultVal.StartsWith("+"))
            {
                isValid = false;
                ResultText.BorderBrush = Brushes.Red;
            }
            else
            {
                ResultText.BorderBrush = (Brush)FindResource("ControlStroke");
            }

            OkButton.IsEnabled = isValid;
            OkButton.Opacity = isValid ? 1.0 : 0.5;
        }

        private void NameText_TextChanged(object sender, TextChangedEventArgs e)
        {
            CustomName = NameText.Text.Trim();
            Validate();
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!_isRecording) return;

            // Check if source is inside our UI (Buttons, etc.)
            if (IsOverButton(e.OriginalSource as DependencyObject)) return;

            // Clicks are recorded only with a key or gamepad input held; a bare click does
            // nothing, so the mouse still works in the dialog while recording.
            if (_pressedKeys.Count > 0 || _pressedGamepadButtons.Count > 0)
            {
                // If we are in a combo, mouse buttons add to combo
                 string key = "";
                 // Left through XButton2 map to Button_1 through Button_5; any other button leaves
                 // key empty and the event unhandled.
                 if (e.ChangedButton == MouseButton.Left) key = "Button_1";
                 else if (e.ChangedButton == MouseButton.Right) key = "Button_2";
                 else if (e.ChangedButton == MouseButton.Middle) key = "Button_3";
                 else if (e.ChangedButton == MouseButton.XButton1) key = "Button_4"; // X1
                 else if (e.ChangedButton == MouseButton.XButton2) key = "Button_5"; // X2

                 if (!string.IsNullOrEmpty(key))
                 {
                     AddToCombo(key);
                     e.Handled = true;
                 }
            }
        }

        private bool IsOverButton(DependencyObject obj)
        {
             // Walks up the visual tree from the clicked element, so a click on a button's inner
             // text or border still counts as on the button and is left to it.
             while (obj != null)
             {
                 if (obj is Button || obj is ToggleButton) return true;
                 obj = System.Windows.Media.VisualTreeHelper.GetParent(obj);
             }
             return false;
        }

        private void OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Cleanup any pressed keys to ensure state consistency
            if (_pressedKeys.Contains(e.Key)) _pressedKeys.Remove(e.Key);
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, which is
            // the value OnPreviewKeyDown stored, so it is removed under that value.
            if (e.Key == Key.System && _pressedKeys.Contains(e.SystemKey)) _pressedKeys.Remove(e.SystemKey);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Filter Repeats (Prevent loop "W+D+...")
            if (e.IsRepeat) return;

            // Allow typing in Name Text box
            if (NameText.IsKeyboardFocused) return; 
            
            if (_isRecording)
            {
                // Capture
                var key = e.Key;
                // The Key enum name becomes the combo part: holding Left Ctrl and then pressing A
                // records "LeftCtrl" and then "A", giving "LeftCtrl+A".
                var keyStr = key.ToString();
                
                if (e.Key == Key.System)
                {
                    keyStr = e.SystemKey.ToString();
                }

                // Storing SystemKey for Alt combinations matches what OnPreviewKeyUp removes, so
                // the held-key set empties once keys are released.
                _pressedKeys.Add(e.Key == Key.System ? e.SystemKey : e.Key);
                // Marking the event handled keeps the focused result box from also inserting the
                // typed character, so the box shows only the combo.
                AddToCombo(keyStr);
                e.Handled = true; // Prevent default
            }
            else
            {
                // Enter invokes OK
                if (e.Key == Key.Enter)
                {
                    // Check if OK button is enabled before triggering
                    if (OkButton.IsEnabled)
                    {
                        // Neither handler reads its arguments, so passing null reuses the same
                        // save and cancel paths as the buttons.
                        Save_Click(null, null);
                    }
                }
                // Esc invokes Cancel
                if (e.Key == Key.Escape)
                {
                    Cancel_Click(null, null);
                }
            }
        }

        private void OnVControllerInputReceived(object state)
        {
            // Any exception raised while dispatching or reading the frame is discarded; inputs
            // already added before it stay in the combo.
            try
            {
                // Invoke runs the body on the dispatcher thread whichever thread raised the event,
                // so the combo set and the controls are only touched there.
                Dispatcher.Invoke(() =>
                {
                     if (!_isRecording) return;
                     
                     if (state is System.Text.Json.JsonElement)
                     {
                         var json = (System.Text.Json.JsonElement)state;
                         // Each input pressed in this frame is added to the combo, where it stays
                         // after release, and is also collected here as the frame's held set.
                         var currentFrameSet = new HashSet<string>();

                         // Check Buttons
                         CheckButton(json, "ButtonA", "Button_A", currentFrameSet);
                         CheckButton(json, "ButtonB", "Button_B", currentFrameSet);
                         CheckButton(json, "ButtonX", "Button_X", currentFrameSet);
                         CheckButton(json, "ButtonY", "Button_Y", currentFrameSet);
                         CheckButton(json, "LeftShoulder", "LeftShoulder", currentFrameSet);
                         CheckButton(json, "RightShoulder", "RightShoulder", currentFrameSet);
                         CheckButton(json, "Start", "Start", currentFrameSet);
                         CheckButton(json, "Back", "Back", currentFrameSet);
                         CheckButton(json, "Guide", "Guide", currentFrameSet);
                         CheckButton(json, "LeftThumb", "LeftStick_Click", currentFrameSet);
                         CheckButton(json, "RightThumb", "RightStick_Click", currentFrameSet);
                         CheckButton(json, "DPadUp", "DPad_Up", currentFrameSet);
                         CheckButton(json, "DPadDown", "DPad_Down", currentFrameSet);
                         CheckButton(json, "DPadLeft", "DPad_Left", currentFrameSet);
                         CheckButton(json, "DPadRight", "DPad_Right", currentFrameSet);
                         
                         // Check Triggers
                         double lt = GetDouble(json, "LeftTrigger");
                         // A trigger counts as pressed above half travel: 0.8 adds LeftTrigger,
                         // while 0.3 or a missing value (read as 0) adds nothing.
                         if (lt > 0.5) { currentFrameSet.Add("LeftTrigger"); AddToCombo("LeftTrigger"); }

                         double rt = GetDouble(json, "RightTrigger");
                         if (rt > 0.5) { currentFrameSet.Add("RightTrigger"); AddToCombo("RightTrigger"); }

                         // Check Special
                         if (GetBool(json, "IsTap")) { currentFrameSet.Add("Tap"); AddToCombo("Tap"); }
                         if (GetBool(json, "IsShake")) { currentFrameSet.Add("Shake"); AddToCombo("Shake"); }
                         
                         // Replacing the set on each frame drops released gamepad inputs, which
                         // stops mouse clicks from being recorded once nothing is held.
                         _pressedGamepadButtons = currentFrameSet;
                     }
                });
            }
            catch { }
        }

        private void CheckButton(System.Text.Json.JsonElement root, string propInfo, string outputName, HashSet<string> currentFrameSet)
        {
             if (GetBool(root, propInfo))
             {
                 currentFrameSet.Add(outputName);
                 AddToCombo(outputName);
             }
        }

        private bool GetBool(System.Text.Json.JsonElement element, string propName)
        {
             // Only a JSON true counts; false, a missing property or a string such as "true" all
             // give false.
             if (element.TryGetProperty(propName, out System.Text.Json.JsonElement val))
                 return val.ValueKind == System.Text.Json.JsonValueKind.True;
             
             // Try camelCase
             string camel = char.ToLower(propName[0]) + propName.Substring(1);
             // Falls back to the camelCase spelling, so "ButtonA" also matches "buttonA" in the
             // payload.
             if (element.TryGetProperty(camel, out val))
                 return val.ValueKind == System.Text.Json.JsonValueKind.True;
                 
             return false;
        }

        private double GetDouble(System.Text.Json.JsonElement element, string propName)
        {
             // Missing or non-numeric values read as 0, which the trigger threshold treats as
             // released.
             if (element.TryGetProperty(propName, out System.Text.Json.JsonElement val) && val.ValueKind == System.Text.Json.JsonValueKind.Number)
                 return val.GetDouble();

             string camel = char.ToLower(propName[0]) + propName.Substring(1);
             if (element.TryGetProperty(camel, out val) && val.ValueKind == System.Text.Json.JsonValueKind.Number)
                 return val.GetDouble();
                 
             return 0;
        }

        private void AddToCombo(string input)
        {
            if (_isInitialValue)
            {
                // Reset if we are starting a NEW recording session (replacing placeholder)
                _currentCombo.Clear();
                _isInitialValue = false;
            }

            if (_currentCombo.Contains(input)) return; // Don't duplicate repeats

            _currentCombo.Add(input);
            
            UpdateText();
        }

        private void ResultText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // If text is placeholder, ignore
            if (ResultText.Text == "Press Rec...") return;

            // Result takes the raw text, so a manual edit like "A++B" is kept as typed while the
            // set holds only {"A", "B"}; Validate then checks that raw text.
            Result = ResultText.Text;
            
            // Sync _currentCombo with text
            _currentCombo.Clear();
            // Rebuilding the set makes later recorded inputs append to what was typed rather than
            // to an older combo.
            var parts = Result.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                if (!string.IsNullOrWhiteSpace(p)) _currentCombo.Add(p.Trim());
            }
            
            Validate();
        }

        private void RecButton_Click(object sender, RoutedEventArgs e)
        {
            if (RecButton.IsChecked == true)
            {
                // Leaves an empty box to record into, with the caret at its end ready for typing.
                if (ResultText.Text == "Press Rec...") ResultText.Text = "";
                
                ResultText.Focus();
                ResultText.CaretIndex = ResultText.Text.Length;
            }
        }

        private void AddKeyword_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag)
            {
                string current = ResultText.Text;
                if (current == "Press Rec...") current = "";

                // A separator goes only between parts: from "" the tag "Tap" gives "Tap", and from
                // "LeftCtrl" or "LeftCtrl+" it gives "LeftCtrl+Tap".
                if (current.Length > 0 && !current.EndsWith("+"))
                {
                    current += "+";
                }
                current += tag;

                // Setting the text raises ResultText_TextChanged, which reparses it into the combo
                // set and revalidates.
                ResultText.Text = current;
                
                // Focus and Caret
                ResultText.Focus();
                ResultText.CaretIndex = ResultText.Text.Length;
            }
        }

        private void UpdateText()
        {
            Result = string.Join("+", _currentCombo);
            
            // Writing only on a change avoids a redundant TextChanged round trip and leaves the
            // caret alone when nothing changed.
            if (ResultText.Text != Result)
            {
                ResultText.Text = Result;
                ResultText.CaretIndex = ResultText.Text.Length;
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // When the text actually changes, this raises ResultText_TextChanged, which clears
            // Result and the set and revalidates; clearing the set again covers an already-empty
            // box, where no event fires.
            ResultText.Text = "";
            _currentCombo.Clear();
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Active Rec mode to capture inputs.\nYou can also type manually or use the buttons below.\nInputs are additive: press keys sequentially to build a combo.\nUse Clear to reset.\nSupports: Keyboard, Mouse Buttons, Gamepad Buttons & Triggers.", "Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Rechecks both fields at save time, so the dialog closes only when the name and
            // result are valid at that moment.
            Validate(); // Ensure state is current
            if (OkButton.IsEnabled)
            {
                // Result is taken from the text box as shown, so manual formatting such as spaces
                // around "+" is kept as typed.
                Result = ResultText.Text;
                CustomName = NameText.Text.Trim();
                // Setting DialogResult makes ShowDialog return true; Close follows.
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // On a false result, Result and CustomName still hold whatever was last edited, so
            // they are only meaningful after a true result.
            DialogResult = false;
            Close();
        }
    }
}
