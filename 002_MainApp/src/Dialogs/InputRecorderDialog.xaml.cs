using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace MainApp.Dialogs
{
    /// <summary>
    /// Records a keyboard shortcut such as "Ctrl+Shift+F9": modifiers first, then the key. Each
    /// press that is not a modifier completes a combination.
    /// </summary>
    public partial class InputRecorderDialog : Window
    {
        /// <summary>
        /// A combination recorded before Cancel or Esc stays here. Callers should use it only when
        /// DialogResult is true.
        /// </summary>
        public string ResultCombo { get; private set; }

        public InputRecorderDialog(string currentCombo)
        {
            InitializeComponent();
            ResultCombo = currentCombo ?? "";
            ComboText.Text = ResultCombo;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Every key is swallowed, so keys never move focus or press the buttons. OK, Cancel
            // and Clear are reached only by pointer.
            e.Handled = true;
            // Alt combinations and F10 arrive as Key.System, with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Esc alone cancels. With a modifier held, it is recorded as "Esc".
            if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                DialogResult = false;
                return;
            }

            var parts = new List<string>();
            // Modifiers are always written in the order Ctrl, Shift, Alt, Win, whatever order they
            // were pressed in.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

            bool isModifier = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
                or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;
            // Digits, Enter and Esc under the names the service's shortcut check reads ("5", not
            // "D5").
            if (!isModifier) parts.Add(key switch
            {
                >= Key.D0 and <= Key.D9 => ((int)(key - Key.D0)).ToString(),
                Key.Return => "Enter",
                Key.Escape => "Esc",
                _ => key.ToString()
            });

            // While only modifiers are held, the text shows a partial combination such as
            // "Ctrl+Shift", but ResultCombo keeps the last complete one.
            ComboText.Text = string.Join("+", parts);
            if (!isModifier) ResultCombo = ComboText.Text;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ResultCombo = "";
            ComboText.Text = "";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
