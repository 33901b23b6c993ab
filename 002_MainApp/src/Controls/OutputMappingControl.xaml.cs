/*
 * Shows one row per standard controller input and lets the user map each one to gamepad, keyboard
 * or mouse outputs, with the shared VControllerConfigService configuration as the store.
 * LoadMappings runs on Loaded and on Reload, reconciles the config's mapping list with a fixed
 * list of input ids, and wraps each entry in a view model bound to the grid. UpdateState takes a
 * JSON state snapshot and turns each input's reading into a live value from 0 to 1 per row. The
 * Enable* toggles and the click handlers write into the same config object and persist it through
 * Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Controls
{
    public partial class OutputMappingControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Each item is built from an OutputMapping in config.OutputMappings, and LoadMappings
        /// rebuilds the whole collection.
        /// </summary>
        public ObservableCollection<OutputMappingViewModel> Mappings { get; set; } = new ObservableCollection<OutputMappingViewModel>();

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool EnableGamepad
        {
            // Reads false while no config is loaded; in that case the setter neither stores, saves
            // nor raises PropertyChanged.
            get => VControllerConfigService.Instance.Config?.IsEnabled == true;
            set
            {
                if (VControllerConfigService.Instance.Config != null)
                {
                    VControllerConfigService.Instance.Config.IsEnabled = value;
                    VControllerConfigService.Instance.Save();
                    OnPropertyChanged(nameof(EnableGamepad));
                }
            }
        }

        public bool EnableKeyboard
        {
            get => VControllerConfigService.Instance.Config?.EnableKeyboard ?? false;
            set
            {
                if (VControllerConfigService.Instance.Config != null)
                {
                    VControllerConfigService.Instance.Config.EnableKeyboard = value;
                    VControllerConfigService.Instance.Save();
                    OnPropertyChanged(nameof(EnableKeyboard));
                }
            }
        }

        public bool EnableMouse
        {
            get => VControllerConfigService.Instance.Config?.EnableMouse ?? false;
            set
            {
                if (VControllerConfigService.Instance.Config != null)
                {
                    VControllerConfigService.Instance.Config.EnableMouse = value;
                    VControllerConfigService.Instance.Save();
                    OnPropertyChanged(nameof(EnableMouse));
                }
            }
        }

        public bool EnableCustom
        {
            get => VControllerConfigService.Instance.Config?.EnableCustom ?? false;
            set
            {
                if (VControllerConfigService.Instance.Config != null)
                {
                    VControllerConfigService.Instance.Config.EnableCustom = value;
                    VControllerConfigService.Instance.Save();
                    OnPropertyChanged(nameof(EnableCustom));
                }
            }
        }

        public OutputMappingControl()
        {
            InitializeComponent();
            // The control is its own DataContext, so the XAML can bind the Enable* toggles
            // straight to these properties.
            DataContext = this;
            MappingsList.ItemsSource = Mappings;
            
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadMappings();
        }

        public void Reload()
        {
            LoadMappings();
        }

        private void LoadMappings()
        {
            // Clearing first lets LoadMappings run again from Loaded or Reload without duplicating
            // rows; with no config the grid stays empty.
            Mappings.Clear();

            var config = VControllerConfigService.Instance.Config;
            if (config == null) return;

            if (config.OutputMappings == null)
            {
                config.OutputMappings = new List<OutputMapping>();
            }

            // This array is the only set of inputs the control shows, and its order becomes the
            // row order.
            var standardInputs = new[]
            {
                "Button_A", "Button_B", "Button_X", "Button_Y", "LeftShoulder", "RightShoulder", "LeftTrigger", "RightTrigger",
                "Start", "Back", "Guide", "LStick_Click", "RStick_Click",
                "DPad_Up", "DPad_Down", "DPad_Left", "DPad_Right",
                "LeftStick_X+", "LeftStick_X-", "LeftStick_Y+", "LeftStick_Y-",
                "RightStick_X+", "RightStick_X-", "RightStick_Y+", "RightStick_Y-",
                "Gyro_Pitch+", "Gyro_Pitch-", "Gyro_Roll+", "Gyro_Roll-", "Gyro_Yaw+", "Gyro_Yaw-",
                "Accel_Tap", "Accel_Shake", "Accel_X", "Accel_Y", "Accel_Z",
                "Accel_X_Norm", "Accel_Y_Norm", "Accel_Z_Norm"
            };
            
            // Example: if the config holds only Button_A, every other id here is added with
            // GamepadAction equal to its own id, so each new input starts mapped to itself.
            var existingTriggerIds = new HashSet<string>(config.OutputMappings.Select(m => m.TriggerId));

            foreach (var id in standardInputs)
            {
                if (!existingTriggerIds.Contains(id))
                {
                    config.OutputMappings.Add(new OutputMapping
                    {
                        TriggerId = id,
                        GamepadAction = id
                    });
                }
            }

            // Any config entry whose TriggerId is not in the array is dropped from the list.
            var toRemove = config.OutputMappings.Where(m => !System.Linq.Enumerable.Contains(standardInputs, m.TriggerId)).ToList();
            foreach(var r in toRemove)
            {
                config.OutputMappings.Remove(r);
            }

            // Walking the array puts the mappings in array order and keeps only the first entry
            // per id, so two Button_B entries end up as one.
            var sortedMappings = standardInputs
                .Select(id => config.OutputMappings.FirstOrDefault(m => m.TriggerId == id))
                .Where(m => m != null)
                .ToList();
            
            config.OutputMappings = sortedMappings!;

            foreach (var m in config.OutputMappings)
            {
                Mappings.Add(new OutputMappingViewModel(m));
            }
        }

        /// <summary>
        /// Reads properties named like the inputs without underscores, in PascalCase or camelCase,
        /// plus an optional Sensors object; any exception is swallowed, so rows not yet reached
        /// keep their last values.
        /// </summary>
        public void UpdateState(JsonElement root)
        {
            try
            {
                foreach (var vm in Mappings)
                {
                    string key = vm.TriggerId;
                    
                    // Example: "LeftStick_X+" becomes "LeftStickX", so both directions of an axis
                    // read the same property and the sign only picks which half counts.
                    string lookupKey = key.Replace("_", "");
                    if (lookupKey.EndsWith("+") || lookupKey.EndsWith("-"))
                        lookupKey = lookupKey.Substring(0, lookupKey.Length - 1);
                    
                    if (key == "LStick_Click") lookupKey = "LeftThumb";
                    if (key == "RStick_Click") lookupKey = "RightThumb";

                    double val = 0;
                    
                    // PascalCase is tried first, then the name with its first letter lowered, such
                    // as "buttonA" for Button_A.
                    if (root.TryGetProperty(lookupKey, out JsonElement jVal) || 
                        (lookupKey.Length > 0 && root.TryGetProperty(char.ToLower(lookupKey[0]) + lookupKey.Substring(1), out jVal)))
                    {
                        if (jVal.ValueKind == JsonValueKind.True) val = 1.0;
                        else if (jVal.ValueKind == JsonValueKind.Number)
                        {
                            double raw = jVal.GetDouble();
                            
                            // A trigger value above 1 is taken as a 0–255 byte, so 128 gives about
                            // 0.50; anything up to 1 is used as it is.
                            if (key.Contains("Trigger"))
                            {
                                if (raw > 1)
                                    val = raw / 255.0;
                                else
                                    val = raw;
                            }
                            else if (key.Contains("Stick"))
                            {
                                // Readings within ±4000 of centre give 0; beyond that the positive
                                // half divides by 32767 and the negative half by 32768, so 16384
                                // on X+ gives about 0.50, -32768 on X- gives 1.0, and the opposite
                                // direction stays 0.
                                double deadzone = 4000;
                                if (Math.Abs(raw) > deadzone)
                                {
                                    if (key.EndsWith("+")) 
                                    {
                                        if (raw > 0) val = raw / 32767.0;
                                    }
                                    else if (key.EndsWith("-")) 
                                    {
                                        if (raw < 0) val = Math.Abs(raw) / 32768.0;
                                    }
                                    
                                    if (val > 1.0) val = 1.0;
                                }
                            }
                            else 
                            {
                                // Other numeric inputs keep only positive values, capped at 1;
                                // False or other value kinds leave 0.
                                if (raw > 0.0) val = raw;
                                if (val > 1.0) val = 1.0;
                            }
                        }
                    }

                    // When a matching sensor reading is found here, it can overwrite the top-level
                    // result worked out above.
                    if (key.StartsWith("Gyro_") || key.StartsWith("Accel_"))
                    {
                        if ((root.TryGetProperty("Sensors", out JsonElement sensors) || root.TryGetProperty("sensors", out sensors)) && sensors.ValueKind == JsonValueKind.Object)
                        {
                            // Example: "Gyro_Yaw-" looks up "Yaw" (the sign picks the direction
                            // below), "Accel_X" looks up "AccelX" and "Accel_Y_Norm" looks up
                            // "LinearAccelY"; each as written, then camelCase.
                            string sensorKey = key.Replace("Gyro_", "").Replace("Accel_", "").TrimEnd('+', '-');
                        
                        // Tap and shake read the IsTap and IsShake flags, where True gives 1.0.
                        if (key == "Accel_Tap") sensorKey = "IsTap";
                        else if (key == "Accel_Shake") sensorKey = "IsShake";
                        else if (key.Contains("_Norm")) 
                        {
                            string axis = key.Replace("Accel_", "").Replace("_Norm", "");
                            sensorKey = "LinearAccel" + axis;
                        }
                        else if (key.StartsWith("Accel_"))
                        {
                            sensorKey = "Accel" + key.Replace("Accel_", "");
                        }
                        
                        if (sensors.TryGetProperty(sensorKey, out JsonElement sVal) || sensors.TryGetProperty(char.ToLower(sensorKey[0]) + sensorKey.Substring(1), out sVal))
                        {
                            if (sVal.ValueKind == JsonValueKind.True) val = 1.0;
                            else if (sVal.ValueKind == JsonValueKind.Number)
                            {
                                double raw = sVal.GetDouble();
                                
                                if (key.StartsWith("Gyro"))
                                {
                                    // Gyro readings are scaled so that 90 maps to 1.0: a Yaw of 45
                                    // gives 0.5 on Gyro_Yaw+, and -135 gives 1.0 on Gyro_Yaw-
                                    // after the cap below.
                                    double normalized = raw / 90.0; 
                                    
                                    if (key.EndsWith("+") && normalized > 0)
                                        val = normalized;
                                    else if (key.EndsWith("-") && normalized < 0)
                                        val = Math.Abs(normalized);
                                    else if (!key.EndsWith("+") && !key.EndsWith("-"))
                                        val = Math.Abs(normalized);
                                }
                                else if (key.StartsWith("Accel"))
                                {
                                    // Accelerometer axes use the magnitude whatever the sign, so
                                    // -0.3 and 0.3 both show 0.3.
                                    val = Math.Abs(raw);
                                }
                                
                                if (val > 1.0) val = 1.0;
                            }
                        }
                        }
                    }
                    
                    // Only changes larger than 0.01 are written, so small jitter between snapshots
                    // does not reassign CurrentValue on every row.
                    if (Math.Abs(vm.CurrentValue - val) > 0.01)
                    {
                        vm.CurrentValue = val;
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// The row's view model travels in the button's Tag; Save runs after the dialog closes
        /// whether or not a key was chosen.
        /// </summary>
        private void Keyboard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement elem && elem.Tag is OutputMappingViewModel vm)
            {
                var dialog = new InputAssignmentDialog("Keyboard", vm.KeyboardLabel, false, true) { Owner = Window.GetWindow(this) };
                if (dialog.ShowDialog() == true)
                {
                    vm.SetKeyboard(dialog.SelectedValue);
                }
                VControllerConfigService.Instance.Save();
            }
        }

        private void AssignMapping_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextViewModel(sender, out var vm, out _))
            {
                // Keyboard_Click only reads sender.Tag, so a throwaway element carrying the view
                // model is enough and the event args go unused.
                Keyboard_Click(new FrameworkElement { Tag = vm }, null!);
            }
        }

        private void ClearThisMapping_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextViewModel(sender, out var vm, out var column))
            {
                // These calls pass true, while ClearDeviceMapping passes false for every row and
                // calls Save once afterwards; when the view model came through the DataContext
                // path, column is null and nothing is cleared.
                if (column == GamepadColumn) vm!.ClearGamepad(true);
                else if (column == KeyboardColumn) vm!.ClearKeyboard(true);
                else if (column == MouseColumn) vm!.ClearMouse(true);
            }
        }

        private void ClearDeviceMapping_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextViewModel(sender, out var vm, out var column))
            {
                string colName = "Unknown";
                if (column == GamepadColumn) colName = "Gamepad";
                else if (column == KeyboardColumn) colName = "Keyboard";
                else if (column == MouseColumn) colName = "Mouse";

                // colName only feeds this prompt; an unrecognised column reads "Unknown", and the
                // loop then clears nothing.
                var result = MessageBox.Show($"Are you sure you want to clear ALL mappings for {colName} column?", "Confirm Clear", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    foreach (var mapping in Mappings)
                    {
                        if (column == GamepadColumn) mapping.ClearGamepad(false);
                        else if (column == KeyboardColumn) mapping.ClearKeyboard(false);
                        else if (column == MouseColumn) mapping.ClearMouse(false);
                    }
                    VControllerConfigService.Instance.Save();
                }
            }
        }

        /// <summary>
        /// A context menu opened on a DataGridCell gives both the row's view model and the clicked
        /// column; failing that, a menu item whose DataContext is a view model gives the row only
        /// and leaves column null.
        /// </summary>
        private bool GetContextViewModel(object sender, out OutputMappingViewModel? vm, out DataGridColumn? column)
        {
            vm = null;
            column = null;

            if (sender is MenuItem mi && mi.Parent is ContextMenu cm && cm.PlacementTarget is DataGridCell cell)
            {
                vm = cell.DataContext as OutputMappingViewModel;
                column = cell.Column;
                return vm != null;
            }

            if (sender is MenuItem menuItem && menuItem.DataContext is OutputMappingViewModel vmDirect)
            {
                vm = vmDirect;
                return true;
            }

            return false;
        }

        private void ClearMapping_Click(object sender, RoutedEventArgs e)
        {
            if (GetContextViewModel(sender, out var vm, out _))
            {
                // Clears all three outputs for the row whatever column was clicked, then saves
                // once.
                vm!.ClearGamepad(false);
                vm.ClearKeyboard(false);
                vm.ClearMouse(false);
                VControllerConfigService.Instance.Save();
            }
        }

        private void Custom_Click(object sender, RoutedEventArgs e)
        {
             if (sender is FrameworkElement elem && elem.Tag is OutputMappingViewModel vm)
            {
                MessageBox.Show("Coming soon", "Custom Macro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
