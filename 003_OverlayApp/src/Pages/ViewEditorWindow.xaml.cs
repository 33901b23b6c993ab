/*
 * Edits the list of sidebar views held by ViewManager, with one checkbox for each known sidebar
 * page. Selecting a view in the list fills the editor through LoadView. Create and Duplicate build
 * an unsaved view and load it with the list deselected. Save rebuilds the page list from the
 * checkboxes and stores it through ViewManager. The default views Simple and Advanced can be shown
 * but not edited, saved or deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Pages
{
    public partial class ViewEditorWindow : Window
    {
        private ViewConfiguration? _currentView;
        private bool _isEditingNew = false;
        /// <summary>
        /// Sidebar ids in the order their checkboxes appear, and the full set of pages a view can
        /// contain.
        /// </summary>
        private readonly List<string> _allPageIds = new List<string>
        {
            "Performance", "PerformanceSimple", "Display", "Setup", "Info", "Controller", "Audio", "Sensors", "Voice", "Statistics", "Notifications"
        };

        public ViewEditorWindow()
        {
            InitializeComponent();
            RefreshList();
        }

        private void RefreshList()
        {
            // Clearing ItemsSource first makes the list read the views again even when
            // AvailableViews returns the same collection object.
            ViewsList.ItemsSource = null;
            ViewsList.ItemsSource = ViewManager.Instance.AvailableViews;
        }

        private void ViewsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewsList.SelectedItem is ViewConfiguration view)
            {
                LoadView(view);
            }
            else
            {
                // An empty selection hides the editor. This also happens when Create or Duplicate
                // deselect the list before loading their new view.
                EditorPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void LoadView(ViewConfiguration view)
        {
            _currentView = view;
            _isEditingNew = false;
            EditorPanel.Visibility = Visibility.Visible;
            
            NameBox.Text = view.Name;
            DescBox.Text = view.Description;

            // Simple and Advanced views are read-only
            bool isDefaultView = view.Id == "Simple" || view.Id == "Advanced";
            NameBox.IsEnabled = !isDefaultView;
            DescBox.IsEnabled = !isDefaultView;

            PagesPanel.Children.Clear();
            foreach (var pageId in _allPageIds)
            {
                // Pages are matched by sidebar id, which GetSidebarId derives from the stored
                // page. A view with no entry for an id shows that box unchecked.
                var page = view.Pages.FirstOrDefault(p => ViewManager.GetSidebarId(p) == pageId);
                bool isVisible = page?.IsVisible ?? false;

                var check = new CheckBox
                {
                    Content = TranslationManager.Instance.T(pageId),
                    IsChecked = isVisible,
                    Tag = pageId,
                    Margin = new Thickness(0, 5, 0, 5),
                    Foreground = System.Windows.Media.Brushes.White,
                    IsEnabled = !isDefaultView
                };
                PagesPanel.Children.Add(check);
            }
        }

        private void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            var newView = new ViewConfiguration
            {
                Id = Guid.NewGuid().ToString().Substring(0, 8),
                Name = "New View",
                Description = "Custom view configuration",
                Pages = new List<PageConfig>()
            };
            
            foreach (var pid in _allPageIds)
            {
                newView.Pages.Add(new PageConfig { PageId = pid, IsVisible = true });
            }

            _currentView = newView;
            _isEditingNew = true;
            
            // Deselecting collapses the editor through SelectionChanged, so LoadView must come
            // afterwards to show the new view.
            ViewsList.SelectedItem = null; // Deselect
            LoadView(newView);
            NameBox.Focus();
            NameBox.SelectAll();
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (ViewsList.SelectedItem is ViewConfiguration selected)
            {
                var newView = new ViewConfiguration
                {
                    Id = Guid.NewGuid().ToString().Substring(0, 8),
                    Name = selected.Name + " (Copy)",
                    Description = selected.Description,
                    Pages = new List<PageConfig>()
                };

                // Copy existing pages
                foreach (var page in selected.Pages)
                {
                    newView.Pages.Add(new PageConfig
                    {
                        PageId = page.PageId,
                        IsVisible = page.IsVisible,
                        Variant = page.Variant
                    });
                }

                // Ensure the copy has all pages (for backward compatibility)
                foreach (var pid in _allPageIds)
                {
                    // A copy of a view that lacks some ids gets those pages added as hidden, so
                    // every checkbox has a matching entry.
                    if (!newView.Pages.Any(p => p.PageId == pid))
                    {
                        newView.Pages.Add(new PageConfig { PageId = pid, IsVisible = false });
                    }
                }

                _currentView = newView;
                _isEditingNew = true;
                
                ViewsList.SelectedItem = null; // Deselect
                LoadView(newView);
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
            if (ViewsList.SelectedItem is ViewConfiguration selected)
            {
                // Default views are refused before the confirmation prompt is shown.
                if (selected.Id == "Simple" || selected.Id == "Advanced") 
                {
                    MessageBox.Show(TranslationManager.Instance.T("Cannot delete default views."), TranslationManager.Instance.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                var result = MessageBox.Show(TranslationManager.Instance.T("Delete view") + " '" + selected.Name + "'?", TranslationManager.Instance.T("Confirm"), MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    ViewManager.Instance.DeleteCustomView(selected.Id);
                    RefreshList();
                }
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (_currentView == null) return;
            // A disabled name box marks one of the read-only default views.
            if (!NameBox.IsEnabled) return; // Cannot save read-only views

            _currentView.Name = NameBox.Text;
            _currentView.Description = DescBox.Text;
            
            // Reconstruct pages from checkboxes
            var oldPages = _currentView.Pages.ToList();
            _currentView.Pages.Clear();
            // Every child is cast to CheckBox, which holds because LoadView fills PagesPanel only
            // with checkboxes.
            foreach (CheckBox check in PagesPanel.Children)
            {
                string pid = (string)check.Tag;
                bool isVisible = check.IsChecked == true;
                // A stored page keeps its PageId and Variant, such as MainApp's Performance page
                // with Variant "Simple" behind the PerformanceSimple checkbox.
                var newPage = new PageConfig { PageId = pid, IsVisible = isVisible };
                var oldPage = oldPages.FirstOrDefault(p => ViewManager.GetSidebarId(p) == pid);
                if (oldPage != null) { newPage.PageId = oldPage.PageId; newPage.Variant = oldPage.Variant; }
                _currentView.Pages.Add(newPage);
            }

            ViewManager.Instance.SaveCustomView(_currentView);
            RefreshList();
            
            // Re-select the item to update UI correctly
            ViewsList.SelectedItem = ViewManager.Instance.AvailableViews.FirstOrDefault(v => v.Id == _currentView.Id);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
