using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MainApp.Pages;

namespace MainApp
{
    /// <summary>
    /// The sidebar on the left picks the page shown in the frame on the right.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Sidebar tags to their pages; a new page is built on every visit.</summary>
        private static readonly Dictionary<string, Func<Page>> Pages = new()
        {
            ["Gamepads"] = () => new GamepadPage(),
            ["Gyroscope"] = () => new GyroscopePage(),
            ["Accel"] = () => new AccelPage(),
            ["vController"] = () => new VControllerPage(),
            ["TdpSettings_General"] = () => new TdpSettingsPage(),
            ["TdpSettings_Gradient"] = () => new GradientTdpPage(),
            ["TdpSettings_Adaptive"] = () => new AdaptiveTdpPage(),
            ["TdpSettings_PkgFollow"] = () => new PkgFollowTdpPage(),
            ["TdpSettings_MultiTdp"] = () => new MultiTdpPage(),
            ["GeneralSettings_General"] = () => new GeneralSettingsPage(),
            ["GeneralSettings_ExternalTools"] = () => new ExternalToolsPage(),
            ["Info"] = () => new InfoPage(),
        };

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens a page by sidebar tag, or the overlay views editor for "M2Config", which has no
        /// sidebar entry. Unknown tags change nothing.
        /// </summary>
        public void OpenPage(string tag)
        {
            if (tag == "M2Config") ContentFrame.Navigate(new M2ConfigPage());
            else Sidebar.SelectByTag(tag);
        }

        private void Sidebar_Navigate(object sender, SelectionChangedEventArgs e)
        {
            // Group headers raise this too; they only fold their group.
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ListBoxItem item &&
                item.Tag is string tag && Pages.TryGetValue(tag, out var create))
            {
                ContentFrame.Navigate(create());
            }
        }
    }
}
