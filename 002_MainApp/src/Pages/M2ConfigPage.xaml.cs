/*
 * Lets the user manage named view configurations and the window transparency setting, both stored
 * in ConfigService.Instance.Config and written with SaveConfig. A view is a set of visible pages
 * in a chosen order. RefreshList builds the ViewsList entries from a fixed Advanced entry, then a
 * Simple entry taken from storage or built fresh, then the other stored custom views. Selecting an
 * entry calls LoadView, which rebuilds PagesPanel with one row per page option. Those rows are the
 * only editing state: reordering and toggling change nothing stored until BtnSave_Click reads
 * PagesPanel back into the view and saves. Create, duplicate and delete each change the stored
 * list, save, call RefreshList and then reselect a view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class M2ConfigPage : Page
    {
        /// <summary>
        /// Display list rebuilt by RefreshList: Advanced first, Simple second, then the stored
        /// custom views in their stored order.
        /// </summary>
        private List<ViewConfiguration> _allViews = new();
        /// <summary>
        /// The view whose rows are currently in PagesPanel; LoadView sets it and BtnSave_Click
        /// writes the edited rows back into it.
        /// </summary>
        private ViewConfiguration? _currentView;

        /// <summary>
        /// Catalogue of every page a view can show, keyed by PageId plus Variant, so Performance
        /// appears twice. Display names are translated once, when the page is constructed. This
        /// order is also the default row order for pages a view does not mention.
        /// </summary>
        private readonly List<PageOption> _availableOptions = new List<PageOption>
        {
            new PageOption { DisplayName = TranslationManager.Instance.T("Performance"), PageId = "Performance", Variant = "Default", Icon = "⚡" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Performance (Simple)"), PageId = "Performance", Variant = "Simple", Icon = "⚡" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Display"), PageId = "Display", Icon = "🖥️" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Info"), PageId = "Info", Icon = "ℹ️" },
            new PageOption { DisplayName = TranslationManager.Instance.T("vController"), PageId = "Controller", Icon = "🎮" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Audio"), PageId = "Audio", Icon = "🔊" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Sensors"), PageId = "Sensors", Icon = "📳" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Voice"), PageId = "Voice", Icon = "🎤" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Statistics"), PageId = "Statistics", Icon = "📈" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Setup"), PageId = "Setup", Icon = "⚙️" },
            new PageOption { DisplayName = TranslationManager.Instance.T("Notifications"), PageId = "Notifications", Icon = "🔔" }
        };

        /// <summary>
        /// RefreshList runs before the transparency controls are loaded; its selection of Advanced
        /// raises SelectionChanged, which builds the page rows.
        /// </summary>
        public M2ConfigPage()
        {
            InitializeComponent();
            RefreshList();
            LoadTransparencySettings();
        }

        /// <summary>
        /// Setting IsChecked and Value here raises the toggle's Checked event or the slider's
        /// ValueChanged event when the value changes, so loading can write the same values back
        /// through SaveConfig. The percentage truncates, so a level of 0.857 shows as 85%.
        /// </summary>
        private void LoadTransparencySettings()
        {
             var config = ConfigService.Instance.Config;
             TransparentToggle.IsChecked = config.IsTransparent;
             TransparencySlider.Value = config.TransparencyLevel;
             TransparencyText.Text = $"{(int)(config.TransparencyLevel * 100)}%";
        }

        private void TransparentToggle_Checked(object sender, RoutedEventArgs e)
        {
            UpdateTransparencySettings(true);
        }

        private void TransparentToggle_Unchecked(object sender, RoutedEventArgs e)
        {
             UpdateTransparencySettings(false);
        }

        /// <summary>
        /// The handler can run while the XAML is still loading, before the TransparencyText field
        /// is assigned; the null check skips both the text update and the save until then.
        /// </summary>
        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TransparencyText != null)
            {
                TransparencyText.Text = $"{(int)(e.NewValue * 100)}%";
                // Live preview update
                ConfigService.Instance.Config.TransparencyLevel = e.NewValue;
                // Saves on every ValueChanged event, so dragging the slider writes the config once
                // per value step.
                ConfigService.Instance.SaveConfig();
            }
        }

        /// <summary>
        /// Shared by the Checked and Unchecked handlers; only IsTransparent changes, and the level
        /// keeps whatever the slider last saved.
        /// </summary>
        private void UpdateTransparencySettings(bool isTransparent)
        {
            ConfigService.Instance.Config.IsTransparent = isTransparent;
            ConfigService.Instance.SaveConfig();
        }

        /// <summary>
        /// Advanced is rebuilt here on every call and never read from storage. Simple is taken from
        /// storage when a view with Id Simple exists; otherwise a fresh default object is used,
        /// which exists only in this list until it is saved.
        /// </summary>
        private void RefreshList()
        {
            _allViews.Clear();
            
            // Ensure we have all default headers/modes
            // Advanced/Simple might not be in ConfigService list if empty
            var configView = ConfigService.Instance.Config.CustomViews ?? new List<ViewConfiguration>();
            
            // We construct a display list
            _allViews.Add(new ViewConfiguration { Id = "Advanced", Name = TranslationManager.Instance.T("Advanced Mode"), Description = TranslationManager.Instance.T("Full control (Default)") });
            
            var simpleMode = configView.FirstOrDefault(v => v.Id == "Simple");
            if (simpleMode == null) 
            {
                 // Create if missing
                 simpleMode = new ViewConfiguration { Id = "Simple", Name = TranslationManager.Instance.T("Simple Mode"), Description = TranslationManager.Instance.T("Simplified interface (Default)") };
            }
            _allViews.Add(simpleMode);

            // Add Custom Views (filtering duplicates of Advanced/Simple if they were accidentally stored; but actually they should be stored if we want to persist changes)
            foreach(var v in configView) 
            {
                // Stored entries with Id Simple or Advanced are skipped because both were already
                // added above, so each appears once.
                if (v.Id != "Simple" && v.Id != "Advanced") _allViews.Add(v);
            }

            // Clearing ItemsSource before reassigning the same list makes the ListBox regenerate
            // its items, since a plain List raises no change notifications. The reset also clears
            // the selection, which is why callers reselect the view they want afterwards.
            ViewsList.ItemsSource = null;
            ViewsList.ItemsSource = _allViews;
            
            // Falls back to Advanced; setting SelectedItem raises SelectionChanged, which loads it
            // into the editor.
            if (ViewsList.SelectedItem == null && _allViews.Count > 0)
            {
                ViewsList.SelectedItem = _allViews.FirstOrDefault(v => v.Id == "Advanced");
            }
        }

        /// <summary>
        /// A null selection, as during a list reset, hides the editor and shows the placeholder.
        /// </summary>
        private void ViewsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewsList.SelectedItem is ViewConfiguration view)
            {
                LoadView(view);
                EditorPanel.Visibility = Visibility.Visible;
                PlaceholderText.Visibility = Visibility.Collapsed;
            }
            else
            {
                EditorPanel.Visibility = Visibility.Collapsed;
                PlaceholderText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds one row per page option: icon, name, up and down buttons, and a toggle whose Tag
        /// holds its PageOption. BtnSave_Click later reads visibility from the toggles and order
        /// from the row positions, so this row layout is what saving depends on.
        /// </summary>
        private void LoadView(ViewConfiguration view)
        {
            _currentView = view;
            NameBox.Text = view.Name;
            DescBox.Text = view.Description;
            
            // Advanced is shown read-only: name and description are disabled, and its rows get no
            // move buttons, a disabled toggle and no click handlers.
            bool isReadOnly = (view.Id == "Advanced");
            NameBox.IsEnabled = !isReadOnly;
            DescBox.IsEnabled = !isReadOnly;

            // Populate Pages Checkboxes
            PagesPanel.Children.Clear();

            // Sort available options based on the view's defined page order
            var sortedOptions = new List<PageOption>();
            if (view.Pages != null)
            {
                // Rows follow the view's stored page order first. Example: stored pages Display
                // then Info give rows Display, Info, then Performance, Performance (Simple),
                // vController and the rest in catalogue order.
                foreach (var page in view.Pages)
                {
                    // Matching is by PageId and Variant, and pages not in _availableOptions are
                    // dropped.
                    var match = _availableOptions.FirstOrDefault(o => o.PageId == page.PageId && o.Variant == page.Variant);
                    if (match != null)
                    {
                        sortedOptions.Add(match);
                    }
                }
            }
            // Add any remaining options that weren't in the view config
            foreach (var option in _availableOptions)
            {
                // Contains compares by reference, which works because every entry in sortedOptions
                // is one of the _availableOptions instances.
                if (!sortedOptions.Contains(option))
                {
                    sortedOptions.Add(option);
                }
            }

            foreach (var option in sortedOptions)
            {
                // Determine checked state
                bool isChecked = false;
                // Advanced ignores stored pages and checks every page except Performance (Simple).
                // A Simple view with an empty page list checks only Performance (Simple), Display,
                // Setup and Info. Any other view checks a row only where a stored page with the
                // same PageId and Variant has IsVisible true, so options it does not mention load
                // unchecked.
                if (view.Id == "Advanced")
                {
                    // Advanced: Force strict logic - Performance Default only
                    if (option.PageId == "Performance" && option.Variant == "Default") isChecked = true;
                    else if (option.PageId != "Performance") isChecked = true;
                }
                else if (view.Id == "Simple" && (view.Pages.Count == 0)) // Default Simple
                {
                        // Simple (Default/Empty): Strict Logic
                        // Visible: Perf(Simple), Display, Setup, Info
                        if (option.PageId == "Performance" && option.Variant == "Simple") isChecked = true;
                        else if (option.PageId != "Performance" && (option.PageId == "Display" || option.PageId == "Setup" || option.PageId == "Info")) isChecked = true;
                }
                else
                {
                    // Check config (Custom or Modified Default)
                    isChecked = view.Pages?.FirstOrDefault(p => p.PageId == option.PageId && p.Variant == option.Variant)?.IsVisible == true;
                }

                var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
                // A transparent brush, unlike a null background, makes the whole row hit-testable,
                // so clicks on empty space reach the grid's mouse handlers.
                grid.Background = new SolidColorBrush(Colors.Transparent); // Hit target
                grid.Cursor = isReadOnly ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand;
                
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Icon
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // Name
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Up
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Down
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Toggle

                var iconLabel = new TextBlock
                {
                    Text = option.Icon,
                    Foreground = (Brush)FindResource("TextPrimary"),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 10, 0)
                };
                Grid.SetColumn(iconLabel, 0);
                grid.Children.Add(iconLabel);

                var nameLabel = new TextBlock
                {
                    Text = option.DisplayName,
                    Foreground = (Brush)FindResource("TextPrimary"),
                    FontSize = 16,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(nameLabel, 1);
                grid.Children.Add(nameLabel);

                if (!isReadOnly)
                {
                    // Move Up Button
                    var btnUp = new Button
                    {
                        Content = "\uE74A", // Up Chevron
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Margin = new Thickness(5, 0, 0, 0),
                        Padding = new Thickness(5),
                        FontSize = 12
                    };
                    // Moves this row up one place by removing the captured grid and reinserting
                    // it; nothing happens on the top row. The new order lives only in PagesPanel
                    // until Save.
                    btnUp.Click += (s, e) =>
                    {
                        int index = PagesPanel.Children.IndexOf(grid);
                        if (index > 0)
                        {
                            PagesPanel.Children.RemoveAt(index);
                            PagesPanel.Children.Insert(index - 1, grid);
                            e.Handled = true;
                        }
                    };
                    Grid.SetColumn(btnUp, 2);
                    grid.Children.Add(btnUp);

                    // Move Down Button
                    var btnDown = new Button
                    {
                        Content = "\uE74B", // Down Chevron
                        FontFamily = new FontFamily("Segoe MDL2 Assets"),
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        Margin = new Thickness(0, 0, 10, 0),
                        Padding = new Thickness(5),
                        FontSize = 12
                    };
                    // Mirror of the up button, except the last row stays put. Example: with 11
                    // rows, index 10 equals Count - 1 and cannot move down.
                    btnDown.Click += (s, e) =>
                    {
                        int index = PagesPanel.Children.IndexOf(grid);
                        if (index < PagesPanel.Children.Count - 1)
                        {
                            PagesPanel.Children.RemoveAt(index);
                            PagesPanel.Children.Insert(index + 1, grid);
                            e.Handled = true;
                        }
                    };
                    Grid.SetColumn(btnDown, 3);
                    grid.Children.Add(btnDown);
                }

                // IsHitTestVisible false lets clicks pass through to the grid, whose
                // MouseLeftButtonUp handler flips IsChecked, so the whole row acts as the switch.
                var toggle = new ToggleButton
                {
                    Style = (Style)FindResource("ToggleSwitchStyle"),
                    IsChecked = isChecked,
                    Tag = option,
                    IsEnabled = !isReadOnly,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false // Click handled by grid
                };
                Grid.SetColumn(toggle, 4);
                grid.Children.Add(toggle);

                // Interaction
                if (!isReadOnly)
                {
                    grid.MouseEnter += (s, e) => grid.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
                    grid.MouseLeave += (s, e) => grid.Background = new SolidColorBrush(Colors.Transparent);
                    grid.MouseLeftButtonUp += (s, e) => 
                    {
                        // IsChecked starts as true or false, so the negation simply flips it.
                        toggle.IsChecked = !toggle.IsChecked;
                    };
                }

                PagesPanel.Children.Add(grid);
            }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // The Id is the first 8 characters of a new GUID string, such as 3f2a9c1b, and the
            // reselection below looks the new view up by it.
            var newView = new ViewConfiguration
            {
                Id = Guid.NewGuid().ToString().Substring(0, 8),
                Name = TranslationManager.Instance.T("New View"),
                Description = TranslationManager.Instance.T("Custom view configuration"),
                Pages = new List<PageConfig>()
            };
            
            // Default: All checked except Performance (Simple)
            foreach(var opt in _availableOptions) 
            {
                // New views start with every page visible except the Simple variant of
                // Performance, stored in catalogue order.
                if (opt.Variant == "Simple") continue;
                newView.Pages.Add(new PageConfig { PageId = opt.PageId, IsVisible = true, Variant = opt.Variant });
            }

            if (ConfigService.Instance.Config.CustomViews == null) ConfigService.Instance.Config.CustomViews = new List<ViewConfiguration>();
            ConfigService.Instance.Config.CustomViews.Add(newView);
            ConfigService.Instance.SaveConfig();
            
            RefreshList();
            // RefreshList cleared the selection, so the new view is found again by Id. Selecting
            // it loads its rows and enables the name box before it is focused.
            ViewsList.SelectedItem = _allViews.FirstOrDefault(v => v.Id == newView.Id);
            
            // Focus identification
            NameBox.Focus();
            NameBox.SelectAll();
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
             if (ViewsList.SelectedItem is ViewConfiguration selected)
             {
                // The copy gets a fresh short GUID Id and a translated Copy suffix. Its pages are
                // new PageConfig objects, so editing the copy leaves the source's entries
                // unchanged. When the source has no page list, the same default rules LoadView
                // applies to Advanced and Simple are used instead.
                var newView = new ViewConfiguration
                {
                    Id = Guid.NewGuid().ToString().Substring(0, 8),
                    Name = selected.Name + " (" + TranslationManager.Instance.T("Copy") + ")",
                    Description = selected.Description,
                    Pages = new List<PageConfig>()
                };

                // Copy pages
                if (selected.Pages != null)
                {
                    foreach(var p in selected.Pages)
                    {
                        newView.Pages.Add(new PageConfig { PageId = p.PageId, IsVisible = p.IsVisible, Variant = p.Variant });
                    }
                }
                else if (selected.Id == "Advanced")
                {
                    // Advanced: Default visibility (all visible, no Perf Simple)
                    foreach(var opt in _availableOptions)
                    {
                         if (opt.Variant == "Simple") continue;
                         newView.Pages.Add(new PageConfig { PageId = opt.PageId, IsVisible = true, Variant = opt.Variant });
                    }
                }
                else if (selected.Id == "Simple")
                {
                    // Simple: Restricted
                    foreach(var opt in _availableOptions)
                    {
                        // Visible: Perf(Simple), Display, Setup, Info
                        bool isVis = (opt.PageId == "Performance" && opt.Variant == "Simple") || 
                                     (opt.PageId != "Performance" && (opt.PageId == "Display" || opt.PageId == "Setup" || opt.PageId == "Info"));
                        
                        // Simple defaults are stored with explicit IsVisible false entries for
                        // hidden pages, unlike a saved view, which keeps only checked pages.
                        newView.Pages.Add(new PageConfig { PageId = opt.PageId, IsVisible = isVis, Variant = opt.Variant });
                    }
                }

                if (ConfigService.Instance.Config.CustomViews == null) ConfigService.Instance.Config.CustomViews = new List<ViewConfiguration>();
                ConfigService.Instance.Config.CustomViews.Add(newView);
                ConfigService.Instance.SaveConfig();
                
                RefreshList();
                ViewsList.SelectedItem = _allViews.FirstOrDefault(v => v.Id == newView.Id);
                
                NameBox.Focus();
                NameBox.SelectAll();
            }
            else
            {
                MessageBox.Show(TranslationManager.Instance.T("Select a view to duplicate."), TranslationManager.Instance.T("Info"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (ViewsList.SelectedItem is ViewConfiguration view)
            {
                // Advanced is never stored, so deleting it is refused. For Simple the prompt
                // offers a reset instead, because removing its stored entry makes RefreshList
                // rebuild the default Simple.
                if (view.Id == "Advanced")
                {
                    MessageBox.Show(TranslationManager.Instance.T("Cannot delete default views."), TranslationManager.Instance.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                string msg = TranslationManager.Instance.T("Delete view") + $" '{view.Name}'?";
                if (view.Id == "Simple") msg = TranslationManager.Instance.T("Reset 'Simple Mode' to defaults?");
                
                var result = MessageBox.Show(msg, TranslationManager.Instance.T("Confirm"), MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    var config = ConfigService.Instance.Config;
                    var toRemove = config.CustomViews.FirstOrDefault(v => v.Id == view.Id);
                    // When no stored entry matches, such as a Simple view that was never saved,
                    // nothing is removed or saved.
                    if (toRemove != null)
                    {
                        config.CustomViews.Remove(toRemove);
                        ConfigService.Instance.SaveConfig();
                        RefreshList();
                    }
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentView == null) return;
            
            // Advanced is read-only and never stored, so saving it does nothing.
            if (_currentView.Id == "Advanced") return;

            // Update current view object from UI
            _currentView.Name = NameBox.Text;
            _currentView.Description = DescBox.Text;
            
            // The page list is rebuilt from the rows in their current panel order and holds only
            // checked pages, each with IsVisible true. Unchecked pages are left out, and LoadView
            // shows them unchecked next time.
            _currentView.Pages.Clear();
            foreach (var child in PagesPanel.Children)
            {
                var toggle = ((Grid)child).Children.OfType<ToggleButton>().FirstOrDefault();
                if (toggle is ToggleButton t && t.Tag is PageOption opt)
                {
                    if (t.IsChecked == true)
                    {
                        _currentView.Pages.Add(new PageConfig { PageId = opt.PageId, IsVisible = true, Variant = opt.Variant });
                    }
                }
            }
            
            // Save to config list
            var config = ConfigService.Instance.Config;
            if (config.CustomViews == null) config.CustomViews = new List<ViewConfiguration>();
            
            // A default Simple that was never saved has no stored entry, so it is added here, and
            // later RefreshList calls find it in storage.
            var existing = config.CustomViews.FirstOrDefault(v => v.Id == _currentView.Id);
            if (existing != null)
            {
                existing.Name = _currentView.Name;
                existing.Description = _currentView.Description;
                existing.Pages = _currentView.Pages;
            }
            else
            {
                config.CustomViews.Add(_currentView);
            }
            
            // The Id is captured before RefreshList resets the selection, because the
            // SelectionChanged path that follows can replace _currentView.
            var savedId = _currentView.Id;
            ConfigService.Instance.SaveConfig();
            RefreshList();
            ViewsList.SelectedItem = _allViews.FirstOrDefault(v => v.Id == savedId); // Reselect
        }

        /// <summary>
        /// One selectable page option. Variant defaults to Default, so an option without an
        /// explicit variant only matches stored pages whose Variant is Default.
        /// </summary>
        private class PageOption
        {
            public string DisplayName { get; set; } = "";
            public string PageId { get; set; } = "";
            public string Variant { get; set; } = "Default";
            public string Icon { get; set; } = "";
        }
    }
}
