/*
 * Drives a WPF page that shows live controller frames and edits the virtual-controller
 * configuration held by VControllerConfigService.Instance. On Loaded it subscribes to four
 * App.SignalR events and binds the shared config to the sources tree, the mappings grid and two
 * custom-control grids that show one shared list; Unloaded removes the same handlers. Input frames
 * arrive as JsonElement, are moved onto the UI thread and fan out to the input visualizer, the
 * custom controls and each mapping's CurrentValue, while output frames feed only the output
 * visualizer. Output profiles live on the backend and are listed, selected, cloned, created, saved
 * and deleted through SignalR calls, with _isProfileLoading muting combo events during a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MainApp.Controls;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Pages;

public partial class VControllerPage : Page
{
    public VControllerPage()
    {
        InitializeComponent();
        // Subscriptions are made in Loaded and removed in Unloaded rather than here, so the
        // SignalR handlers are attached only while the page is in the visual tree; WPF can raise
        // both events more than once as the page is shown and hidden again.
        Loaded += VControllerPage_Loaded;
        Unloaded += VControllerPage_Unloaded;
    }

    /// <summary>
    /// Subscribes before loading the config, so updates that arrive while LoadConfig awaits the
    /// service and backend are already handled; LoadConfig then reloads from the service and binds
    /// every view.
    /// </summary>
    private async void VControllerPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Listen for state updates: the input side reads the frame before the output mappings,
        // the output side the frame after them
        App.SignalR.VControllerInputReceived += OnVControllerInputReceived;
        App.SignalR.VControllerStateReceived += OnOutputStateReceived;
        
        // Listen for source changes
        App.SignalR.InputSourcesChanged += OnInputSourcesChanged;

        // Listen for config updates (sync from other clients)
        App.SignalR.ConfigUpdated += OnConfigUpdated;
        
        // Bind UI
        await LoadConfig();
    }

    /// <summary>
    /// Can be raised off the UI thread, so the config swap and rebind are pushed onto the
    /// dispatcher; the singleton is replaced first because BindConfigToUI reads everything from
    /// VControllerConfigService.Instance.Config.
    /// </summary>
    private void OnConfigUpdated(VControllerConfig config)
    {
        Dispatcher.Invoke(async () =>
        {
            // Update the singleton state
            VControllerConfigService.Instance.UpdateConfig(config);

            // Refresh UI from the new state
            await BindConfigToUI();
        });
    }

    /// <summary>
    /// This must remove exactly the four handlers added in VControllerPage_Loaded.
    /// </summary>
    private void VControllerPage_Unloaded(object sender, RoutedEventArgs e)
    {
        App.SignalR.VControllerInputReceived -= OnVControllerInputReceived;
        App.SignalR.VControllerStateReceived -= OnOutputStateReceived;
        App.SignalR.InputSourcesChanged -= OnInputSourcesChanged;
        App.SignalR.ConfigUpdated -= OnConfigUpdated;
    }

    /// <summary>
    /// Handles each pre-mapping input frame: on the UI thread it draws the frame on Visualizer,
    /// passes it to OutputMappingControl, then updates every custom control and mapping row from
    /// it. Payloads that are not JsonElement are ignored; an exception inside the frame stops the
    /// remaining updates for that frame only, and the outer catch covers failures of
    /// Dispatcher.Invoke itself.
    /// </summary>
    private void OnVControllerInputReceived(object state)
    {
        try 
        {
            // Invoke is synchronous, so the raising thread waits until this frame has been
            // applied.
            Dispatcher.Invoke(() => 
            {
                try
                {
                    // Handle JsonElement
                    JsonElement json = default; 
                    if (state is JsonElement je) 
                    {
                        json = je;
                        
                        // DEBUG: Log Raw JSON
                        try 
                        {
                            if (DateTime.Now.Millisecond < 100) // Throttle ~10Hz
                                System.IO.File.AppendAllText(@"D:\Develop-AI\AmdHandheldControl\client_debug.txt", $"{DateTime.Now:HH:mm:ss} JSON: {json.ToString()}\n");
                        }
                        catch {}

                        // Safe access
                        double lx = GetDouble(json, "LeftStickX");
                        double ly = GetDouble(json, "LeftStickY");
                        double rx = GetDouble(json, "RightStickX");
                        double ry = GetDouble(json, "RightStickY");

                        // DEBUG: Log Stick Values
                        if (Math.Abs(lx) > 1000 || Math.Abs(ly) > 1000)
                        {
                            if (DateTime.Now.Second % 2 == 0) // Slow it down
                            if (DateTime.Now.Millisecond < 50)
                            {
                                 try {
                                    System.IO.File.AppendAllText(@"C:\Users\ZENMELIN\stick_debug.txt", $"{DateTime.Now:HH:mm:ss} LX: {lx} LY: {ly} RX: {rx} RY: {ry}\n");
                                 } catch {}
                            }
                        }

                        // 1. Update Input Visualizer
                        ShowFrame(Visualizer, json);

                        // Update Output Mapping Control (Input Visualizer side)
                        if (OutputMappingControl != null)
                        {
                            // Receives the same pre-mapping frame as Visualizer.
                            OutputMappingControl.UpdateState(json); 
                        }

                        // --- Update Custom Controls ---
                        if ((json.TryGetProperty("CustomValues", out var cv) || json.TryGetProperty("customValues", out cv)) && cv.ValueKind == JsonValueKind.Object)
                        {
                            // Accepts CustomValues under either casing and walks the shared
                            // CustomControls list; BindConfigToUI drops entries with blank names,
                            // so cc.Name[0] has a character to lower-case. A name found in neither
                            // form marks the control inactive with value 0, so a control the frame
                            // stops reporting falls back to idle.
                            foreach (var cc in VControllerConfigService.Instance.Config.CustomControls)
                            {
                                // Robust match: try exact, then camelCase variant
                                JsonElement ccProp;
                                if (!cv.TryGetProperty(cc.Name, out ccProp) && 
                                    !cv.TryGetProperty(char.ToLower(cc.Name[0]) + cc.Name.Substring(1), out ccProp)) 
                                {
                                    // Mark as inactive if missing
                                    if (cc.IsActive) cc.IsActive = false;
                                    if (cc.Value != 0) cc.Value = 0;
                                    continue;
                                }

                                // GetDouble throws if the property is not a number, and the
                                // surrounding catch then skips the rest of this frame. The value
                                // is written only when it moves by more than 0.01, e.g. 0.503 to
                                // 0.508 keeps 0.503, while 0.5 to 0.52 is written.
                                double val = ccProp.GetDouble();
                                if (Math.Abs(cc.Value - val) > 0.01) cc.Value = val;
                                if (!cc.IsActive) cc.IsActive = true;
                            }
                        }

                        // --- Update Mapping Grid Visualizations ---
                        var mappings = MappingsGrid.ItemsSource as IEnumerable<InputMapping>;
                        // Each mapping row gets a CurrentValue in 0..1 derived from its
                        // VControlId: underscores are dropped to reach the frame's property name,
                        // a trailing + or - selects one direction of an axis, and a few ids are
                        // renamed to the frame's own fields.
                        if (mappings != null)
                        {
                            foreach (var map in mappings)
                            {
                                string vid = map.VControlId;
                                string baseId = vid;
                                bool isPos = false;
                                bool isNeg = false;
                                // Dead zone for raw axis values on the ±32767 scale; normalized
                                // values use the separate 0.1 cutoff below.
                                double threshold = 8000.0;
                                
                                // Normalize Base ID (Strip underscores to match JSON camelCase)
                                if (vid.Contains("_")) 
                                {
                                    // E.g. LeftStick_X becomes LeftStickX.
                                    baseId = vid.Replace("_", "");
                                }

                                // Check for axis suffixes and strip them
                                if (vid.EndsWith("+")) 
                                { 
                                    // Recomputed from vid rather than from baseId, so the
                                    // underscore removal is repeated: LeftStick_X+ gives
                                    // LeftStickX with isPos set.
                                    baseId = vid.Substring(0, vid.Length - 1).Replace("_", ""); 
                                    isPos = true; 
                                }
                                else if (vid.EndsWith("-")) 
                                { 
                                    baseId = vid.Substring(0, vid.Length - 1).Replace("_", ""); 
                                    isNeg = true; 
                                }

                                // Special name normalization
                                if (vid == "LStick_Click" || vid == "LeftStick_Click") baseId = "LeftThumb";
                                if (vid == "RStick_Click" || vid == "RightStick_Click") baseId = "RightThumb";
                                
                                // Trigger specific mapping
                                if (vid == "LeftTrigger_PreAnalog") baseId = "IsLeftPreAnalogActive";
                                if (vid == "RightTrigger_PreAnalog") baseId = "IsRightPreAnalogActive";
                                if (vid == "LeftTrigger_PseudoDigital") baseId = "IsLeftPseudoDigitalActive";
                                if (vid == "RightTrigger_PseudoDigital") baseId = "IsRightPseudoDigitalActive";

                                double calcVal = 0;
                                // GetDouble yields 0 for booleans and missing names, so a 0 is
                                // rechecked with GetBool: a pressed ButtonA (true) becomes 1, a
                                // released or absent one stays 0.
                                double jsonVal = GetDouble(json, baseId);
                                
                                // Handle Buttons (False/True -> 0/1)
                                // GetDouble returns 0 for booleans, so check bool.
                                if (jsonVal == 0 && GetBool(json, baseId)) jsonVal = 1; 

                                // Values above 1.5 count as raw and are divided by 32767, smaller
                                // ones as already normalized. E.g. raw 16384 gives about 0.5,
                                // normalized 0.5 stays 0.5, and raw 5000 passes neither test and
                                // leaves 0.
                                if (isPos)
                                {
                                    // Threshold check (normalized -1..1 OR raw -32..32k)
                                    if (jsonVal > threshold || (jsonVal > 0.1 && jsonVal <= 1.5))
                                    {
                                        calcVal = (jsonVal > 1.5) ? (Math.Abs(jsonVal) / 32767.0) : jsonVal;
                                        if (calcVal > 1.0) calcVal = 1.0;
                                    }
                                }
                                else if (isNeg)
                                {
                                    // Threshold check
                                    if (jsonVal < -threshold || (jsonVal < -0.1 && jsonVal >= -1.5))
                                    {
                                        // Mirror of the positive case, reported as a magnitude:
                                        // raw -20000 gives about 0.61, normalized -0.4 gives 0.4,
                                        // and -0.05 stays 0.
                                        calcVal = (jsonVal < -1.5) ? (Math.Abs(jsonVal) / 32767.0) : Math.Abs(jsonVal);
                                        if (calcVal > 1.0) calcVal = 1.0;
                                    }
                                }
                                else
                                {
                                    // Digital / Trigger
                                    calcVal = (Math.Abs(jsonVal) > 1.5) ? (Math.Abs(jsonVal) / 32767.0) : Math.Abs(jsonVal);
                                    // Unsuffixed ids ignore direction, so a raw axis at -32767 and
                                    // a button at 1 both give 1; values above 1.5 are divided by
                                    // 32767 and anything over 1 is capped.
                                    if (calcVal > 1.0) calcVal = 1.0; // Clamp
                                }

                                // Only changes larger than 0.01 are written back, as with the
                                // custom controls.
                                if (Math.Abs(map.CurrentValue - calcVal) > 0.01)
                                    map.CurrentValue = calcVal;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Ignore parse errors (silent)
                }
            });
        }
        catch 
        { 
            // Not critical for UI polling
        }
    }

    /// <summary>
    /// Reloads the service and rebinds everything through LoadConfig, which loads again before
    /// binding, so newly registered sources appear in the tree.
    /// </summary>
    private void OnInputSourcesChanged()
    {
        Dispatcher.Invoke(async () => 
        {
            // Reload and Rebind to ensure new sources are shown
            VControllerConfigService.Instance.Load();
            await LoadConfig();
        });
    }

    /// <summary>
    /// Rebuilds the profile combo from the backend list, each item holding the profile name as
    /// Content and its id as Tag, then selects the stored active profile. _isProfileLoading is held
    /// for the whole rebuild so the resulting SelectionChanged and TextChanged events send no
    /// SetActiveOutputProfile and rename nothing; the finally block clears it even when the call
    /// fails.
    /// </summary>
    private async Task LoadOutputProfiles()
    {
        // Returns when the combo has not been created yet.
        if (OutputProfileCombo == null) return;
        
        _isProfileLoading = true;
        try 
        {
            var profiles = await App.SignalR.InvokeAsync<List<OutputProfile>>("GetOutputProfiles");
            // Cleared before adding so a reload replaces rather than appends; a null list leaves
            // the combo empty, and SetSelectedProfile then selects nothing.
            OutputProfileCombo.Items.Clear();
            
            
            if (profiles != null)
            {
                foreach (var p in profiles)
                {
                    OutputProfileCombo.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Id });
                }
            }
            
            var activeId = VControllerConfigService.Instance.Config.ActiveOutputProfileId;
            // An empty or "0" id means no active profile, so the first listed one is used.
            if (string.IsNullOrEmpty(activeId) || activeId == "0")
            {
                if (OutputProfileCombo.Items.Count > 0)
                    activeId = ((ComboBoxItem)OutputProfileCombo.Items[0]).Tag.ToString();
            }
            
            SetSelectedProfile(activeId);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the combo keeps whatever it held when the call failed.
            System.Diagnostics.Debug.WriteLine("Load Profiles Error: " + ex.Message);
        }
        finally
        {
            _isProfileLoading = false;
        }
    }
    
    /// <summary>
    /// Selects the item whose Tag text equals id, falling back to the first item when none matches,
    /// as after deleting the active profile. UpdateProfileUI still receives the requested id, so on
    /// a fallback the name box keeps its previous text.
    /// </summary>
    private void SetSelectedProfile(string id)
    {
        bool found = false;
        foreach (ComboBoxItem item in OutputProfileCombo.Items)
        {
            if (item.Tag?.ToString() == id)
            {
                OutputProfileCombo.SelectedItem = item;
                found = true;
                break;
            }
        }
        
        // If not found, select first
        if (!found && OutputProfileCombo.Items.Count > 0)
            OutputProfileCombo.SelectedIndex = 0;
            
        // Update UI specific
        UpdateProfileUI(id);
    }
    
    // Track active state for UI updates
    private bool _isProfileLoading = false;
    /// <summary>
    /// Copies the matching item's name into the name box and enables Delete only when more than one
    /// profile exists, e.g. with a single item Delete is disabled. Setting the text raises
    /// TextChanged, which outside a rebuild writes the same text back into the selected item.
    /// </summary>
    private void UpdateProfileUI(string id)
    {
        // Single Entry Rule: Name box is always visible
        if (OutputProfileNameBox != null)
        {
             OutputProfileNameBox.Visibility = Visibility.Visible;
             foreach (ComboBoxItem item in OutputProfileCombo.Items)
             {
                 if (item.Tag?.ToString() == id)
                 {
                     OutputProfileNameBox.Text = item.Content.ToString();
                     break;
                 }
             }
        }
        
        // Prevent deleting the last profile (enforce min 1)
        if (DeleteOutputProfileButton != null)
            DeleteOutputProfileButton.IsEnabled = OutputProfileCombo.Items.Count > 1;
        
        if (SaveOutputProfileButton != null)
            SaveOutputProfileButton.IsEnabled = true;
    }

    /// <summary>
    /// Ignored during a rebuild; otherwise the chosen profile is shown and made active on the
    /// backend. Selections made by Clone and New after their reload also pass through here before
    /// those handlers send SetActiveOutputProfile themselves.
    /// </summary>
    private async void OutputProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isProfileLoading) return;
        if (OutputProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            UpdateProfileUI(id);
            await App.SignalR.InvokeAsync("SetActiveOutputProfile", id);
        }
    }

    /// <summary>
    /// Copies the current OutputMappings into a new list, so adding or removing mappings later does
    /// not change the saved copy, though the mapping objects themselves are shared. The name is the
    /// name box text plus " (Copy)". After saving, the combo is rebuilt and the new profile is
    /// selected by its Id and activated.
    /// </summary>
    private async void CloneOutputProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Create new unsaved profile based on current config
        var newProfile = new OutputProfile 
        { 
            Name = OutputProfileNameBox.Text + " (Copy)",
            // Mappings are in the singleton config
            Mappings = new List<OutputMapping>(VControllerConfigService.Instance.Config.OutputMappings) 
        };
        
        await App.SignalR.InvokeAsync("SaveOutputProfile", newProfile);
        await LoadOutputProfiles(); // Refresh list
        SetSelectedProfile(newProfile.Id);
        
        // Auto Select & Sync
        await App.SignalR.InvokeAsync("SetActiveOutputProfile", newProfile.Id);
    }
    
    /// <summary>
    /// Same save, reload, select and activate sequence as Clone, but with an empty mapping list and
    /// a fixed name.
    /// </summary>
    private async void NewOutputProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // New profile starts with empty mappings
        var newProfile = new OutputProfile 
        { 
            Name = "New Profile",
            Mappings = new List<OutputMapping>()
        };

        
        await App.SignalR.InvokeAsync("SaveOutputProfile", newProfile);
        await LoadOutputProfiles();
        SetSelectedProfile(newProfile.Id);
        
        // Auto Select & Sync
        await App.SignalR.InvokeAsync("SetActiveOutputProfile", newProfile.Id);
    }
    
    /// <summary>
    /// Repeats the one-profile minimum that UpdateProfileUI applies to the button. After deletion
    /// the rebuild selects the stored active id if it still exists, else the first profile.
    /// </summary>
    private async void DeleteOutputProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if(OutputProfileCombo.Items.Count <= 1) // MIN 1
        {
             return; // Cannot delete last profile
        }

        if (OutputProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            var result = MessageBox.Show($"Delete profile '{item.Content}'?", "Confirm", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                await App.SignalR.InvokeAsync("DeleteOutputProfile", id);
                await LoadOutputProfiles();
            }
        }
    }
    
    private async void SaveOutputProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // SINGLE ENTRY SAVE:
        // This button commits the current editor state to the CURRENTLY SELECTED profile.
        // It does NOT create a new profile. That is what "Clone" (Save As) is for.
        
        if (OutputProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            // Sends the config's OutputMappings list itself, not a copy, under the selected item's
            // id and its current Content, which TextChanged keeps equal to the name box.
            var profile = new OutputProfile
            {
                 Id = id,
                 Name = item.Content.ToString(), // Use the name from the box (which we sync'd)
                 Mappings = VControllerConfigService.Instance.Config.OutputMappings
            };
            
            await App.SignalR.InvokeAsync("SaveOutputProfile", profile);
            MessageBox.Show("Profile Saved!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Renames only the combo item locally; the new name reaches the backend when Save or Clone is
    /// pressed. Skipped during a rebuild so UpdateProfileUI filling the box renames nothing.
    /// </summary>
    private async void OutputProfileNameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isProfileLoading) return;
        
        // SINGLE ENTRY RULE: Editing the name updates the currently selected item in the list.
        // It does NOT create a new profile.
        
        if (OutputProfileCombo.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            var newName = OutputProfileNameBox.Text;
            // Update UI instantly
            item.Content = newName;
            
            // We do NOT invoke SaveOutputProfile here. 
            // We wait for the explicit SAVE button press to persist.
        }
    }

    /// <summary>
    /// Used on page load and when input sources change: reloads the service config, then binds it.
    /// </summary>
    private async Task LoadConfig()
    {
        // Always load from source of truth (service)
        VControllerConfigService.Instance.Load(); 
        await BindConfigToUI();
    }

    /// <summary>
    /// Binds every view to the single config instance, so the grid rows are the config's own
    /// objects. Sources are refreshed and pushed to the backend before binding, and the ItemsSource
    /// reset makes the tree rebuild even when the same SourceGroups list is assigned again. Both
    /// custom-control grids share config.CustomControls, bound after incomplete entries are
    /// removed, and OutputMappingControl reloads last so it sees that cleaned list.
    /// </summary>
    private async Task BindConfigToUI()
    {
        var config = VControllerConfigService.Instance.Config;
        // A null config leaves every view as it was.
        if (config == null) return;

        // SYNC: Ensure we have all current sources from the registry
        await VControllerConfigService.Instance.RefreshSources();
        // Sync: Push loaded config to SignalR params (File & Backend)
        await VControllerConfigService.Instance.SyncToBackend();

        // Sources (Tree)
        SourcesTree.ItemsSource = null; // Reset binding to force refresh
        SourcesTree.ItemsSource = config.SourceGroups;
        
        // Force UI Interactivity Refresh on Load
        foreach (var g in config.SourceGroups)
        {
            // Recomputes UI_IsInteractive for every source, since no checkbox click has run yet
            // after a load.
            UpdateGroupInteractivity(g);
        }
        
        // Mappings
        MappingsGrid.ItemsSource = config.Mappings;
        
        // Input Custom Controls
        // Ensure no incomplete controls are loaded
        config.CustomControls.RemoveAll(c => string.IsNullOrWhiteSpace(c.Name) || string.IsNullOrWhiteSpace(c.Activator));
        
        // Entries with a blank Name or Activator were just removed from the config list itself,
        // which also keeps cc.Name[0] in the frame handler valid.
        InputCustomControlsGrid.ItemsSource = config.CustomControls; // Using shared collection

        // Output Custom Controls (Shared)
        OutputCustomControlsGrid.ItemsSource = config.CustomControls;

        // Output Profiles
        await LoadOutputProfiles();
        
        // Refresh Output Mapping Controls to reflect new custom controls
        if (OutputMappingControl != null)
        {
            OutputMappingControl.Reload();
        }
    }

    // --- Custom Controls Logic ---
    private void MappingsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Clears the focused cell's assignment and marks the key handled so the DataGrid does not
        // also act on Delete.
        if (e.Key == Key.Delete)
        {
            ClearSelectedCell();
            e.Handled = true;
        }
    }

    private void ConfigEntry_Click(object sender, RoutedEventArgs e)
    {
        // Passes a null event so the menu entry opens the same assignment dialog as a left click,
        // on the cell the right-click handler made current.
        MappingsGrid_MouseLeftButtonUp(sender, null);
    }

    private void DeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        ClearSelectedCell();
    }

    /// <summary>
    /// Clears the assignment in the current cell's column, or in the first selected cell when there
    /// is no current cell; with neither it returns. Columns are told apart by header text, so a
    /// header not listed here changes nothing. Saving and refreshing happen only when a value was
    /// non-empty.
    /// </summary>
    private void ClearSelectedCell()
    {
        var cell = MappingsGrid.CurrentCell;
        if (cell.Column == null || cell.Item == null)
        {
            if (MappingsGrid.SelectedCells.Count > 0)
                cell = MappingsGrid.SelectedCells[0];
            else
                return;
        }

        if (cell.Item is InputMapping map)
        {
            var header = cell.Column.Header as string ?? "";
            bool changed = false;

            switch (header)
            {
                case "Gamepad": if (map.GamepadValue != "") { map.GamepadValue = ""; changed = true; } break;
                case "Gyroscope": if (map.GyroValue != "") { map.GyroValue = ""; changed = true; } break;
                case "Accelerometer": if (map.AccelValue != "") { map.AccelValue = ""; changed = true; } break;
                case "Keyboard": if (map.KeyboardValue != "") { map.KeyboardValue = ""; changed = true; } break;
                case "Mouse": if (map.MouseValue != "") { map.MouseValue = ""; changed = true; } break;
                case "Custom": if (map.CustomControlValue != "") { map.CustomControlValue = ""; changed = true; } break;
            }

            
            if (changed)
            {
                // Items.Refresh re-reads every row so the cleared text shows.
                VControllerConfigService.Instance.Save();
                MappingsGrid.Items.Refresh();
            }
        }
    }

    /// <summary>
    /// Finds the group whose Sources list contains the clicked source and recomputes its
    /// interactivity, then tells the backend and saves. The checkbox's IsChecked is what is sent.
    /// </summary>
    private void SourceCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton cb) return;
        if (cb.DataContext is not VControllerInputSource source) return;

        bool isChecked = cb.IsChecked == true;

        // Find parent group
        foreach (var g in VControllerConfigService.Instance.Config.SourceGroups)
        {
            if (g.Sources.Contains(source))
            {
                 UpdateGroupInteractivity(g);
                 break;
            }
        }

        App.SignalR.SetSourceEnabled(source.Id, isChecked);
        SaveConfig();
    }

    /// <summary>
    /// Group-level counterpart: recomputes the group's interactivity, sends the group's enabled
    /// state by name and saves.
    /// </summary>
    private void SourceGroupCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton cb) return;
        if (cb.DataContext is not InputSourceGroup group) return;

        bool isChecked = cb.IsChecked == true;
        
        UpdateGroupInteractivity(group);

        App.SignalR.SetGroupEnabled(group.Name, isChecked);
        SaveConfig();
    }

    /// <summary>
    /// A source is interactive only when its group is enabled and either it is the source whose Id
    /// ends in _Any or that source is disabled. E.g. in an enabled group with X_Any enabled only
    /// X_Any stays clickable, disabling X_Any frees the others, and disabling the group locks every
    /// source.
    /// </summary>
    private void UpdateGroupInteractivity(InputSourceGroup group)
    {
        bool groupEnabled = group.IsEnabled;
        // Find "Any Mode" source (naming convention _Any)
        var anySource = group.Sources.Find(s => s.Id.EndsWith("_Any"));
        bool isAnyModeActive = anySource != null && anySource.IsEnabled;

        foreach (var s in group.Sources)
        {
            // Can interact if:
            // 1. Group is enabled
            // 2. Either this is the Any source OR Any mode is NOT active
            if (!groupEnabled)
            {
                s.UI_IsInteractive = false;
            }
            else
            {
                if (s == anySource)
                    s.UI_IsInteractive = true;
                else
                    s.UI_IsInteractive = !isAnyModeActive;
            }
        }
    }

    /// <summary>
    /// Lets synchronous click handlers start the asynchronous save without waiting for it.
    /// </summary>
    private async void SaveConfig()
    {
        await VControllerConfigService.Instance.Save();
    }

    /// <summary>
    /// Walks up from the clicked element to its DataGridCell and makes that cell current and its
    /// row selected, so the menu commands, which read CurrentCell and SelectedItem, act on the
    /// right-clicked cell. A click outside any cell changes nothing.
    /// </summary>
    private void MappingsGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var depObj = (DependencyObject)e.OriginalSource;
        while (depObj != null && !(depObj is DataGridCell))
        {
            depObj = System.Windows.Media.VisualTreeHelper.GetParent(depObj);
        }

        if (depObj is DataGridCell cell)
        {
             cell.Focus();
             MappingsGrid.CurrentCell = new DataGridCellInfo(cell);
             MappingsGrid.SelectedItem = cell.DataContext;
        }
    }

    /// <summary>
    /// Opens the assignment dialog for the current column of the selected row and writes the result
    /// back. The Custom column is passed as "Custom Control", and the dialog may return another
    /// source, in which case the value lands in that source's field while the clicked column keeps
    /// its old value. Other columns return at once; e is null when called from ConfigEntry_Click
    /// and is not read.
    /// </summary>
    private void MappingsGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs? e)
    {
        if (MappingsGrid.CurrentColumn == null) return;
        if (MappingsGrid.SelectedItem == null) return;

        var map = MappingsGrid.SelectedItem as InputMapping;
        if (map == null) return;

        // Determine source based on column
        // Gamepad, Gyroscope, Accelerometer, Keyboard, Mouse
        string colHeader = MappingsGrid.CurrentColumn.Header as string ?? "";
        string currentVal = "";
        string sourceType = "";

        switch (colHeader)
        {
            case "Gamepad": sourceType = "Gamepad"; currentVal = map.GamepadValue; break;
            case "Gyroscope": sourceType = "Gyroscope"; currentVal = map.GyroValue; break;
            case "Accelerometer": sourceType = "Accelerometer"; currentVal = map.AccelValue; break;
            case "Keyboard": sourceType = "Keyboard"; currentVal = map.KeyboardValue; break;
            case "Mouse": sourceType = "Mouse"; currentVal = map.MouseValue; break;
            case "Custom": sourceType = "Custom Control"; currentVal = map.CustomControlValue; break;
            default: return; 
        }

        // Open Dialog
        bool isQuick = QuickMappingToggle.IsChecked == true;
        var dlg = new InputAssignmentDialog(sourceType, currentVal, isQuick, false);
        
        if (dlg.ShowDialog() == true)
        {
            string val = dlg.SelectedValue;
            
            // Save back using returned source
            switch (dlg.SelectedSource)
            {
                case "Gamepad": map.GamepadValue = val; break;
                case "Gyroscope": map.GyroValue = val; break;
                case "Accelerometer": map.AccelValue = val; break;
                case "Keyboard": map.KeyboardValue = val; break;
                case "Mouse": map.MouseValue = val; break;
                case "Custom Control": map.CustomControlValue = val; break;
            }
            
            // Need to redraw grid to show update
            MappingsGrid.Items.Refresh();
            SaveConfig();
        }
    }
    
    /// <summary>
    /// A double-click with nothing selected returns at CustomEdit_Click's null check.
    /// </summary>
    private void CustomControlsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        CustomEdit_Click(sender, null);
    }

    private void OutputCustomGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        MessageBox.Show("Coming soon", "Macro Editor", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    
    /// <summary>
    /// Passes the existing names to the recorder with an empty activator and name. A new control
    /// starts inactive with value 0 until a frame reports it, and both grids are refreshed because
    /// they show the same list.
    /// </summary>
    private void CustomCreate_Click(object sender, RoutedEventArgs e)
    {
        var config = VControllerConfigService.Instance.Config;
        
        var existing = config.CustomControls.Select(c => c.Name).ToList();
        
        var dlg = new CustomControlRecorder("", "", existing);
        dlg.Owner = Window.GetWindow(this);
        
        if (dlg.ShowDialog() == true)
        {
            var newCc = new CustomControl
            {
                Name = dlg.CustomName, // From user input
                Activator = dlg.Result, // From recorder result
                IsActive = false, 
                Value = 0.0,
                Passthrough = false
            };
            
            config.CustomControls.Add(newCc);
            InputCustomControlsGrid.Items.Refresh();
            OutputCustomControlsGrid.Items.Refresh(); // Refresh output grid too
            SaveConfig();
        }
    }

    /// <summary>
    /// Edits the selected control object in place, so both grids show the new name and activator
    /// after refresh. The existing-name list passed to the recorder still includes this control's
    /// own name.
    /// </summary>
    private void CustomEdit_Click(object sender, RoutedEventArgs e)
    {
        if (InputCustomControlsGrid.SelectedItem == null) return;
        
        // Commit any pending edits from the grid (e.g. name text box) before opening dialog
        InputCustomControlsGrid.CommitEdit();
        InputCustomControlsGrid.CancelEdit(); // Safety to ensure no inline edit state persists
        
        var cc = InputCustomControlsGrid.SelectedItem as CustomControl;
        if (cc == null) return;

        var existing = VControllerConfigService.Instance.Config.CustomControls.Select(c => c.Name).ToList();
        
        // Open recorder with existing data
        var dlg = new CustomControlRecorder(cc.Activator, cc.Name, existing);
        dlg.Owner = Window.GetWindow(this);
        
        if (dlg.ShowDialog() == true)
        {
            cc.Name = dlg.CustomName;
            cc.Activator = dlg.Result;
            
            InputCustomControlsGrid.Items.Refresh();
            OutputCustomControlsGrid.Items.Refresh();
            SaveConfig();
        }
    }

    /// <summary>
    /// Removes the control from the shared list after confirmation; mapping cells that name it keep
    /// their text.
    /// </summary>
    private void CustomDelete_Click(object sender, RoutedEventArgs e)
    {
        if (InputCustomControlsGrid.SelectedItem == null) return;
        var cc = InputCustomControlsGrid.SelectedItem as CustomControl;
        
        if (cc != null)
        {
            if (MessageBox.Show($"Are you sure you want to delete '{cc.Name}'?", "Delete Custom Control", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                VControllerConfigService.Instance.Config.CustomControls.Remove(cc);
                InputCustomControlsGrid.Items.Refresh();
                OutputCustomControlsGrid.Items.Refresh();
                SaveConfig();
            }
        }
    }
    private void Passthrough_Click(object sender, RoutedEventArgs e)
    {
        // State is bound to the custom control's Passthrough property
        // We just need to persist it
        VControllerConfigService.Instance.Save();
    }

    /// <summary>
    /// Modes only toggle visibility; both custom-control grids stay bound to the same list, so
    /// switching mode loses no edits.
    /// </summary>
    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Guard against initialization order issues
        if (ModeInputRadio == null || ModeOutputRadio == null) return;

        if (ModeInputRadio.IsChecked == true)
        {
            if (InputMainGrid != null) InputMainGrid.Visibility = Visibility.Visible;
            if (OutputMainGrid != null) OutputMainGrid.Visibility = Visibility.Collapsed;
            if (InputCustomControlsGrid != null) InputCustomControlsGrid.Visibility = Visibility.Visible;
            if (OutputCustomControlsGrid != null) OutputCustomControlsGrid.Visibility = Visibility.Collapsed;
        }
        else if (ModeOutputRadio.IsChecked == true)
        {
            if (InputMainGrid != null) InputMainGrid.Visibility = Visibility.Collapsed;
            if (OutputMainGrid != null) OutputMainGrid.Visibility = Visibility.Visible;
            if (InputCustomControlsGrid != null) InputCustomControlsGrid.Visibility = Visibility.Collapsed;
            if (OutputCustomControlsGrid != null) OutputCustomControlsGrid.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The output side: the frame after the output mappings, on OutputVisualizer.
    /// </summary>
    private void OnOutputStateReceived(object state)
    {
        try
        {
            // Runs synchronously on the UI thread; non-JsonElement payloads and a missing
            // OutputVisualizer are skipped, and any exception drops only this frame.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    if (state is JsonElement json && OutputVisualizer != null) ShowFrame(OutputVisualizer, json);
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Shows one frame's sticks, triggers, buttons and motion on a visualizer.
    /// </summary>
    private static void ShowFrame(GamepadVisualizer viz, JsonElement json)
    {
        // Sticks are raw values divided by 32767 below, e.g. 16384 draws at about 0.5; triggers
        // are passed through unscaled.
        double lx = GetDouble(json, "LeftStickX");
        double ly = GetDouble(json, "LeftStickY");
        double rx = GetDouble(json, "RightStickX");
        double ry = GetDouble(json, "RightStickY");
        double lt = GetDouble(json, "LeftTrigger");
        double rt = GetDouble(json, "RightTrigger");

        // Gyro/Accel
        bool isGyro = GetBool(json, "IsGyroActive");
        bool isTap = GetBool(json, "IsTap");
        bool isShake = GetBool(json, "IsShake");
        // Stay 0 when Sensors is missing in both casings or is not an object.
        double gPitch = 0, gYaw = 0, gRoll = 0; // Accumulated
        if (json.TryGetProperty("Sensors", out var sensors) || json.TryGetProperty("sensors", out sensors))
        {
             // Check if Sensors is an object before trying to GetProperty on it
             if (sensors.ValueKind == JsonValueKind.Object)
             {
                 gPitch = GetDouble(sensors, "Pitch");
                 gYaw = GetDouble(sensors, "Yaw");
                 gRoll = GetDouble(sensors, "Roll");
             }
        }

        viz.LeftStickX = lx / 32767.0;
        viz.LeftStickY = ly / 32767.0;
        viz.RightStickX = rx / 32767.0;
        viz.RightStickY = ry / 32767.0;
        viz.LeftTrigger = lt;
        viz.RightTrigger = rt;

        // Each of these 15 names is read with GetBool, so a missing button draws as released.
        foreach (var button in new[] { "ButtonA", "ButtonB", "ButtonX", "ButtonY", "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
            "Start", "Back", "Guide", "LeftShoulder", "RightShoulder", "LeftThumb", "RightThumb" })
            viz.SetButtonState(button, GetBool(json, button));

        viz.IsGyroActive = isGyro;
        viz.IsTap = isTap;
        viz.IsShake = isShake;
        // Angles are divided by 180 and clamped to -1..1; yaw and roll are sign-flipped, so Yaw 90
        // gives -0.5 and Roll 270 clamps to -1.
        viz.GyroPitch = Math.Clamp(gPitch / 180.0, -1.0, 1.0);
        viz.GyroYaw = Math.Clamp(gYaw / -180.0, -1.0, 1.0);
        viz.GyroRoll = Math.Clamp(gRoll / -180.0, -1.0, 1.0);
    }

    /// <summary>
    /// Tries the exact name, then the name with a lower-case first letter, e.g. LeftStickX or
    /// leftStickX, and returns 0 unless one of them is a number, so booleans, strings and missing
    /// properties all read as 0. propName must be non-empty since its first character is read.
    /// </summary>
    internal static double GetDouble(JsonElement element, string propName)
    {
        if (element.TryGetProperty(propName, out var prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetDouble();

        string camelName = char.ToLower(propName[0]) + propName.Substring(1);
        if (element.TryGetProperty(camelName, out prop) && prop.ValueKind == JsonValueKind.Number)
            return prop.GetDouble();

        return 0;
    }

    /// <summary>
    /// An exact-name property that is true or false decides at once; otherwise, including when it
    /// exists but is not a boolean, the lower-case-first variant is tried and counts only if it is
    /// true. Missing in both forms reads as false.
    /// </summary>
    internal static bool GetBool(JsonElement element, string propName)
    {
        if (element.TryGetProperty(propName, out var prop))
        {
            if (prop.ValueKind == JsonValueKind.True) return true;
            if (prop.ValueKind == JsonValueKind.False) return false;
        }

        string camelName = char.ToLower(propName[0]) + propName.Substring(1);
        if (element.TryGetProperty(camelName, out prop))
            return prop.ValueKind == JsonValueKind.True;

        return false;
    }
}
