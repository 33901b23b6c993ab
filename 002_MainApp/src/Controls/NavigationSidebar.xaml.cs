/*
 * Drives a sidebar list whose items sit in three collapsible groups (TDP, general settings,
 * devices) and passes list selection on to listeners. Each group header's click handler flips all
 * of that group's children together, deciding from the first child's state, and swaps the header's
 * chevron glyph to match. SelectByTag lets other code select an item by its Tag and opens the
 * matching group through the Expand helpers, which only show children and never hide them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MainApp.Controls
{
    public partial class NavigationSidebar : UserControl
    {
        /// <summary>
        /// Raised with the sidebar itself as sender and the list's original selection arguments, so
        /// handlers read the new item from e.AddedItems.
        /// </summary>
        public event SelectionChangedEventHandler? Navigate;

        public NavigationSidebar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// TdpGeneralItem stands for the whole group: if it is visible, all five children collapse,
        /// otherwise all are shown, so this handler never leaves the children in mixed states.
        /// </summary>
        private void TdpGroup_Click(object sender, MouseButtonEventArgs e)
        {
            bool isExpanded = TdpGeneralItem.Visibility == Visibility.Visible;
            Visibility newVis = isExpanded ? Visibility.Collapsed : Visibility.Visible;
            
            TdpGeneralItem.Visibility = newVis;
            TdpGradientItem.Visibility = newVis;
            TdpAdaptiveItem.Visibility = newVis;
            TdpPkgFollowItem.Visibility = newVis;
            TdpMultiTdpItem.Visibility = newVis;
            
            // The glyph is picked from the state before the toggle, and the expanded glyph is the
            // same one ExpandTdpGroup sets.
            TdpChevron.Text = isExpanded ? "\uE70D" : "\uE70E";
        }

        private void GeneralGroup_Click(object sender, MouseButtonEventArgs e)
        {
            bool isExpanded = GeneralSettingsItem.Visibility == Visibility.Visible;
            Visibility newVis = isExpanded ? Visibility.Collapsed : Visibility.Visible;
            
            GeneralSettingsItem.Visibility = newVis;
            ExternalToolsItem.Visibility = newVis;
            
            GeneralChevron.Text = isExpanded ? "\uE70D" : "\uE70E";
        }

        private void SidebarList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Navigate?.Invoke(this, e);
        }

        public void SelectByTag(string tag)
        {
            foreach (var item in SidebarList.Items)
            {
                // Tags are compared by their string form and items without a Tag are skipped; only
                // the first match is selected because the loop breaks after it.
                if (item is ListBoxItem listItem && listItem.Tag?.ToString() == tag)
                {
                    SidebarList.SelectedItem = listItem;
                    listItem.Focus();
                    
                    // Header tags ending in _Group are excluded, so selecting a header does not
                    // force its group open; the device items have no shared prefix and are matched
                    // by exact tag.
                    if (tag.StartsWith("TdpSettings_") && tag != "TdpSettings_Group")
                    {
                        ExpandTdpGroup();
                    }
                    else if (tag.StartsWith("GeneralSettings_") && tag != "GeneralSettings_Group")
                    {
                        ExpandGeneralGroup();
                    }
                    else if (tag == "Gamepads" || tag == "Gyroscope" || tag == "Accel" || tag == "vController")
                    {
                        ExpandDevicesGroup();
                    }
                    break;
                }
            }
        }

        private void ExpandTdpGroup()
        {
            // Checking the first child makes the call do nothing when the group is already open,
            // so repeated SelectByTag calls leave the chevron alone.
            if (TdpGeneralItem.Visibility != Visibility.Visible)
            {
                var vis = Visibility.Visible;
                TdpGeneralItem.Visibility = vis;
                TdpGradientItem.Visibility = vis;
                TdpAdaptiveItem.Visibility = vis;
                TdpPkgFollowItem.Visibility = vis;
                TdpMultiTdpItem.Visibility = vis;
                TdpChevron.Text = "\uE70E";
            }
        }

        private void ExpandGeneralGroup()
        {
            if (GeneralSettingsItem.Visibility != Visibility.Visible)
            {
                var vis = Visibility.Visible;
                GeneralSettingsItem.Visibility = vis;
                ExternalToolsItem.Visibility = vis;
                GeneralChevron.Text = "\uE70E";
            }
        }

        private void ExpandDevicesGroup()
        {
            if (GamepadsItem.Visibility != Visibility.Visible)
            {
                var vis = Visibility.Visible;
                GamepadsItem.Visibility = vis;
                GyroscopeItem.Visibility = vis;
                AccelItem.Visibility = vis;
                VControllerItem.Visibility = vis;
                DevicesChevron.Text = "\uE70E";
            }
        }

        private void DevicesGroup_Click(object sender, MouseButtonEventArgs e)
        {
            bool isExpanded = GamepadsItem.Visibility == Visibility.Visible;
            Visibility newVis = isExpanded ? Visibility.Collapsed : Visibility.Visible;
            
            GamepadsItem.Visibility = newVis;
            GyroscopeItem.Visibility = newVis;
            AccelItem.Visibility = newVis;
            VControllerItem.Visibility = newVis;
            
            DevicesChevron.Text = isExpanded ? "\uE70D" : "\uE70E";
        }
    }
}
