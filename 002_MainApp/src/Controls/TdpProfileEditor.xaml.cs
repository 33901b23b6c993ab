/*
 * Editor for the power profile list held in the shared ConfigService configuration. The list items
 * bind to the config's own profile objects, so edits change them in place. Apply writes the config
 * to storage. Reset swaps in a new list of five default profiles, saves it and rebinds.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Controls
{
    public partial class TdpProfileEditor : UserControl
    {
        /// <summary>
        /// The same list instance as ConfigService.Instance.Config.TdpProfiles, not a copy.
        /// </summary>
        private List<TdpProfileConfig> _profiles;

        /// <summary>
        /// Defaults to false. LoadProfiles sets it from the Performance section of the config so
        /// the XAML can bind to it.
        /// </summary>
        public static readonly DependencyProperty IsSlowEditableProperty =
            DependencyProperty.Register("IsSlowEditable", typeof(bool), typeof(TdpProfileEditor), new PropertyMetadata(false));
        
        public bool IsSlowEditable
        {
            get { return (bool)GetValue(IsSlowEditableProperty); }
            set { SetValue(IsSlowEditableProperty, value); }
        }

        public static readonly DependencyProperty IsUnlockedProperty =
            DependencyProperty.Register("IsUnlocked", typeof(bool), typeof(TdpProfileEditor), new PropertyMetadata(false));
            
        public bool IsUnlocked
        {
            get { return (bool)GetValue(IsUnlockedProperty); }
            set { SetValue(IsUnlockedProperty, value); }
        }

        public TdpProfileEditor()
        {
            InitializeComponent();
            // The config is read once here. Later outside changes show up only when LoadProfiles
            // runs again.
            LoadProfiles();
        }

        private void LoadProfiles()
        {
            _profiles = ConfigService.Instance.Config.TdpProfiles;
            IsSlowEditable = ConfigService.Instance.Config.Performance.IsSlowEditable;
            ProfilesList.ItemsSource = _profiles;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Apply handled by TwoWay binding automatically
            ConfigService.Instance.SaveConfig();
        }

        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
             // The percentage bands run contiguously from 0 to 1 in steps of about 0.20. The names
             // match those ProfileIconConverter gives icons to.
             var defaultProfiles = new List<TdpProfileConfig>
             {
                 new TdpProfileConfig { Name = "Super Eco", MinPct = 0, MaxPct = 0.20, StapmRatio = 0.7, SlowRatio = 1.0, FastRatio = 1.0, TempLimit = 75, GpuFreq = 400, ApuRatio = 1.2 },
                 new TdpProfileConfig { Name = "Eco", MinPct = 0.21, MaxPct = 0.40, StapmRatio = 0.85, SlowRatio = 1.0, FastRatio = 1.25, TempLimit = 80, GpuFreq = 800, ApuRatio = 1.3 },
                 new TdpProfileConfig { Name = "Balanced", MinPct = 0.41, MaxPct = 0.60, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 1.50, TempLimit = 85, GpuFreq = 1200, ApuRatio = 1.5 },
                 new TdpProfileConfig { Name = "Performance", MinPct = 0.61, MaxPct = 0.80, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 1.75, TempLimit = 90, GpuFreq = 0, ApuRatio = 1.75 },
                 new TdpProfileConfig { Name = "Turbo", MinPct = 0.81, MaxPct = 1.0, StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 2.0, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 }
             };
             // The new list replaces the config's, so ItemsSource must be pointed at it.
             // LoadProfiles does that and also rereads IsSlowEditable.
             ConfigService.Instance.Config.TdpProfiles = defaultProfiles;
             ConfigService.Instance.SaveConfig();
             LoadProfiles();
        }
    }
}
