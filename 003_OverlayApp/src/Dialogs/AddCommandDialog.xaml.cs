using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Dialogs
{
    /// <summary>
    /// Adds a voice command, or edits one when given the command to change. On OK, Command holds
    /// the result; an edited command keeps its Id so the server can find it.
    /// </summary>
    public partial class AddCommandDialog : Window
    {
        public VoiceCommand Command { get; private set; }

        public AddCommandDialog() : this(null) { }

        public AddCommandDialog(VoiceCommand? command)
        {
            InitializeComponent();
            var t = TranslationManager.Instance;
            Title = t.T(command == null ? "Add Command" : "Edit Command");
            PhraseLabel.Text = t.T("Phrase");
            ActionTypeLabel.Text = t.T("Action");
            ParameterLabel.Text = t.T("Parameter");
            EnabledCheck.Content = t.T("Enabled");
            CancelButton.Content = t.T("Cancel");

            Command = command ?? new VoiceCommand { Id = Guid.NewGuid().ToString() };
            PhraseBox.Text = Command.Phrase;
            ParameterBox.Text = Command.ActionParameter;
            EnabledCheck.IsChecked = Command.IsEnabled;
            var item = ActionTypeCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == Command.ActionType);
            if (item != null) ActionTypeCombo.SelectedItem = item;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PhraseBox.Text))
            {
                PhraseBox.Focus();
                return;
            }

            Command = new VoiceCommand
            {
                Id = Command.Id,
                Phrase = PhraseBox.Text.Trim(),
                ActionType = (ActionTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
                ActionParameter = ParameterBox.Text.Trim(),
                IsEnabled = EnabledCheck.IsChecked == true
            };
            DialogResult = true;
        }
    }
}
