/*
 * Keeps one encoded Action string in step with a split ActionType/ActionValue pair that WPF
 * controls bind to. Setting Action parses its prefix into type and value, while setting either
 * part rebuilds the string, so the editors and the stored form always agree. Changing the type
 * also notifies the four visibility properties so only the matching editor shows. The macro
 * command opens a dialog and writes its result back through ActionValue, which re-encodes Action.
 * RelayCommand wraps a parameterless delegate for that command.
 */
using MainApp.Dialogs;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MainApp.Pages
{
    public class ActionItem : INotifyPropertyChanged
    {
        public string Id { get; set; } = "";
        public string Edge { get; set; } = "";

        private string _action = "None";
        public string Action
        {
            get => _action;
            // ParseAction writes the backing fields directly rather than the
            // ActionType/ActionValue setters, so parsing never triggers UpdateActionString and the
            // two sides cannot feed back into each other.
            set { if (_action != value) { _action = value; ParseAction(); OnPropertyChanged(nameof(Action)); } }
        }

        private string _actionType = "None";
        public string ActionType
        {
            get => _actionType;
            set
            {
                if (_actionType != value)
                {
                    _actionType = value;
                    OnPropertyChanged(nameof(ActionType));
                    UpdateVisibility();
                    // If the type becomes "None" (or any unknown name), the rebuilt Action is
                    // "None" even though _actionValue keeps its old text.
                    UpdateActionString();
                }
            }
        }

        private string _actionValue = "";
        public string ActionValue
        {
            get => _actionValue;
            set { if (_actionValue != value) { _actionValue = value; OnPropertyChanged(nameof(ActionValue)); UpdateActionString(); } }
        }

        public Visibility IsLaunchVisible => ActionType == "Launch" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsMediaVisible => ActionType == "Media" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsSendKeysVisible => ActionType == "SendKeys" ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IsAppCommandVisible => ActionType == "AppCommand" ? Visibility.Visible : Visibility.Collapsed;

        public ICommand EditMacroCommand { get; }

        public ActionItem()
        {
            EditMacroCommand = new RelayCommand(EditMacro);
        }

        private void EditMacro()
        {
            // The dialog is modal and owned by the main window; ActionValue is replaced only when
            // it returns true, so a cancel leaves the action untouched.
            var dialog = new MacroEditorDialog(ActionValue) { Owner = System.Windows.Application.Current.MainWindow };
            if (dialog.ShowDialog() == true)
            {
                ActionValue = dialog.ResultMacro;
            }
        }

        /// <summary>
        /// Each Substring length equals its prefix length, e.g. "Media:PlayPause" gives type Media
        /// and value "PlayPause". Text with no known prefix, such as "Copy", becomes an AppCommand
        /// holding the whole string.
        /// </summary>
        private void ParseAction()
        {
            if (string.IsNullOrEmpty(_action) || _action == "None")
            {
                _actionType = "None";
                _actionValue = "";
            }
            else if (_action.StartsWith("Launch:"))
            {
                _actionType = "Launch";
                _actionValue = _action.Substring(7);
            }
            else if (_action.StartsWith("Media:"))
            {
                _actionType = "Media";
                _actionValue = _action.Substring(6);
            }
            else if (_action.StartsWith("Key:"))
            {
                _actionType = "SendKeys";
                _actionValue = _action.Substring(4);
            }
            else if (_action.StartsWith("App:"))
            {
                _actionType = "AppCommand";
                _actionValue = _action.Substring(4);
            }
            else
            {
                _actionType = "AppCommand";
                _actionValue = _action;
            }

            OnPropertyChanged(nameof(ActionType));
            OnPropertyChanged(nameof(ActionValue));
            UpdateVisibility();
        }

        private void UpdateActionString()
        {
            string newAction = "None";
            switch (ActionType)
            {
                case "Launch": newAction = "Launch:" + ActionValue; break;
                case "Media": newAction = "Media:" + ActionValue; break;
                case "SendKeys": newAction = "Key:" + ActionValue; break;
                // AppCommand is stored without a prefix, so "App:Copy" parses to value "Copy" and
                // is rebuilt as plain "Copy"; the else branch in ParseAction reads it back the
                // same way.
                case "AppCommand": newAction = ActionValue; break;
            }

            // Comparing first avoids raising Action's change notification when a type or value
            // edit produces the same string.
            if (_action != newAction)
            {
                _action = newAction;
                OnPropertyChanged(nameof(Action));
            }
        }

        private void UpdateVisibility()
        {
            OnPropertyChanged(nameof(IsLaunchVisible));
            OnPropertyChanged(nameof(IsMediaVisible));
            OnPropertyChanged(nameof(IsSendKeysVisible));
            OnPropertyChanged(nameof(IsAppCommandVisible));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// The parameter is ignored and the command is always enabled, so bound buttons never grey
        /// out.
        /// </summary>
        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            _execute();
        }

        public event EventHandler? CanExecuteChanged;
    }
}
