using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MainApp.Services;

namespace MainApp.Controls
{
    /// <summary>
    /// Picks the input a virtual control listens to: a source (Gamepad, Gyroscope, Accelerometer,
    /// Keyboard, Mouse or "Custom Control") and a value of that source. For Keyboard the next key
    /// pressed in the value box is taken; in quick mode that key also closes the dialog.
    /// </summary>
    public partial class InputAssignmentDialog : Window
    {
        private static readonly Dictionary<string, string[]> Options = new()
        {
            ["Gamepad"] = new[] { "Button_A", "Button_B", "Button_X", "Button_Y", "LeftShoulder", "RightShoulder",
                "LeftTrigger", "RightTrigger", "LeftTrigger_PreAnalog", "RightTrigger_PreAnalog",
                "LeftTrigger_PseudoDigital", "RightTrigger_PseudoDigital", "Start", "Back", "Guide",
                "LStick_Click", "RStick_Click", "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right",
                "LeftStick_X+", "LeftStick_X-", "LeftStick_Y+", "LeftStick_Y-",
                "RightStick_X+", "RightStick_X-", "RightStick_Y+", "RightStick_Y-" },
            ["Gyroscope"] = new[] { "Gyro_X+", "Gyro_X-", "Gyro_Y+", "Gyro_Y-", "Gyro_Z+", "Gyro_Z-" },
            ["Accelerometer"] = new[] { "Tap", "Shake" },
            ["Keyboard"] = new string[0],
            ["Mouse"] = new[] { "Button_1", "Button_2", "Button_3", "Button_4", "Button_5" },
            ["Custom Control"] = new string[0],
        };

        private readonly bool _quick;

        public string SelectedSource { get; private set; }
        public string SelectedValue { get; private set; }

        /// <param name="lockSource">Keeps the source fixed to sourceType.</param>
        public InputAssignmentDialog(string sourceType, string currentValue, bool quick, bool lockSource)
        {
            InitializeComponent();
            _quick = quick;
            SelectedSource = sourceType;
            SelectedValue = currentValue ?? "";

            SourceCombo.ItemsSource = Options.Keys.ToList();
            SourceCombo.SelectedItem = sourceType;
            SourceCombo.IsEnabled = !lockSource;
            ValueCombo.Text = SelectedValue;
            Loaded += (s, e) => ValueCombo.Focus();
        }

        private void SourceCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SourceCombo.SelectedItem is not string source) return;
            SelectedSource = source;
            ValueCombo.ItemsSource = source == "Custom Control"
                ? VControllerConfigService.Instance.Config.CustomControls.Select(c => c.Name).ToList()
                : Options[source];
            HintText.Text = source == "Keyboard" ? "Press a key" : "Value";
        }

        private void ValueCombo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (SelectedSource != "Keyboard") return;
            e.Handled = true;
            ValueCombo.Text = (e.Key == Key.System ? e.SystemKey : e.Key).ToString();
            if (_quick) Ok_Click(this, e);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            SelectedValue = ValueCombo.Text.Trim();
            DialogResult = true;
        }
    }
}
