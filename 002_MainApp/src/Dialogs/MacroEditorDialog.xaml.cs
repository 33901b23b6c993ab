using System.Windows;

namespace MainApp.Dialogs
{
    /// <summary>
    /// Edits the key sequence a SendKeys action sends.
    /// </summary>
    public partial class MacroEditorDialog : Window
    {
        public string ResultMacro { get; private set; }

        /// <summary>
        /// Null becomes empty. The text is taken only on OK, so closing any other way leaves
        /// ResultMacro as passed in.
        /// </summary>
        public MacroEditorDialog(string currentMacro)
        {
            InitializeComponent();
            ResultMacro = currentMacro ?? "";
            MacroText.Text = ResultMacro;
            MacroText.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ResultMacro = MacroText.Text;
            DialogResult = true;
        }
    }
}
