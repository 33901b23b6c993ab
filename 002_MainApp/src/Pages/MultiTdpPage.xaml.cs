/*
 * Settings page for multi-step TDP behavior. On load, it asks the device for the user's maximum
 * TDP to cap the step slider, then copies the shared MultiTdpSettings from ConfigService into the
 * controls. The Save button writes the control values back to that same config object and persists
 * it. The _isLoaded flag holds back saving and threshold correction until loading finishes, so
 * control events raised while LoadSettings assigns values neither save nor rewrite them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MainApp.Controls;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class MultiTdpPage : Page
    {
        private readonly ConfigService _configService;
        private DeviceService _deviceService;
        private bool _isLoaded;

        public MultiTdpPage()
        {
            InitializeComponent();
            _configService = ConfigService.Instance;
            _deviceService = new DeviceService();
            this.Loaded += MultiTdpPage_Loaded;
            this.Unloaded += MultiTdpPage_Unloaded;
        }

        private async void MultiTdpPage_Loaded(object sender, RoutedEventArgs e)
        {
            // UserMaxTdp is divided by 1000 to get watts, so 28000 becomes 28W. If the info is
            // null or the value is not positive, the slider keeps its existing maximum.
            var machineInfo = await _deviceService.GetMachineInfoAsync();
            if (machineInfo != null && machineInfo.UserMaxTdp > 0)
            {
                double maxTdpW = machineInfo.UserMaxTdp / 1000.0;
                TdpStepsSlider.Maximum = maxTdpW;
                if (MaxTdpText != null)
                {
                    MaxTdpText.Text = $"{maxTdpW}W";
                }
            }
            
            LoadSettings();
            _isLoaded = true;
        }

        private void MultiTdpPage_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void LoadSettings()
        {
            var config = _configService.Config.MultiTdpSettings;

            if (config.TdpSteps != null)
            {
                TdpStepsSlider.Values = new System.Collections.ObjectModel.ObservableCollection<double>(
                    config.TdpSteps.Select(x => (double)x)
                );
            }
            else
            {
                // Without saved steps, the slider starts at 8, 15 and 25 W.
                TdpStepsSlider.Values = new System.Collections.ObjectModel.ObservableCollection<double> { 8, 15, 25 };
            }

            LoadThresholdsSlider.Value1 = config.DownThreshold;
            LoadThresholdsSlider.Value2 = config.UpThreshold;

            // Times are stored in milliseconds and shown in seconds. Saving multiplies by 1000 and
            // truncates, so 1.2345 s is saved as 1234 ms.
            UpTimeSlider.Value = config.UpTimeMs / 1000.0;
            DownTimeSlider.Value = config.DownTimeMs / 1000.0;

            ScaleStepsToggle.IsChecked = config.ScaleStepsWithSlider;

        }

        private void SaveSettings()
        {
            if (!_isLoaded) return;

            var config = _configService.Config.MultiTdpSettings;
            
            if (TdpStepsSlider.Values != null)
            {
                // Steps are rounded to whole watts, sorted and deduplicated, so 14.6, 8.2 and 15
                // are saved as 8 and 15.
                config.TdpSteps = TdpStepsSlider.Values
                    .Select(x => (int)Math.Round(x))
                    .OrderBy(x => x)
                    .Distinct()
                    .ToList();
            }

            config.DownThreshold = (float)LoadThresholdsSlider.Value1;
            config.UpThreshold = (float)LoadThresholdsSlider.Value2;
            
            config.UpTimeMs = (int)(UpTimeSlider.Value * 1000);
            config.DownTimeMs = (int)(DownTimeSlider.Value * 1000);

            // IsChecked is a nullable bool, and a null state is saved as off.
            config.ScaleStepsWithSlider = ScaleStepsToggle.IsChecked == true;
            
            _configService.SaveConfig();
        }

        private void LoadThresholdsSlider_ValuesChanged(object sender, EventArgs e)
        {
            if (!_isLoaded) return;

            // When the upper threshold falls to or below the lower one, the two are pushed 5
            // apart. Normally Value2 is raised to Value1 + 5, so a lower value of 40 gives 45. If
            // Value2 is already 100 or more, Value1 is lowered to 95 instead.
            if (LoadThresholdsSlider.Value2 <= LoadThresholdsSlider.Value1)
            {
                double gap = 5; // Minimum gap
                if (LoadThresholdsSlider.Value2 < LoadThresholdsSlider.Value1 + gap)
                {
                    if (LoadThresholdsSlider.Value2 >= 100)
                    {
                        LoadThresholdsSlider.Value1 = 100 - gap;
                    }
                    else
                    {
                         LoadThresholdsSlider.Value2 = LoadThresholdsSlider.Value1 + gap;
                    }
                }
            }
        }

        private void TdpStepsSlider_ValuesChanged(object sender, EventArgs e)
        {
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }
    }
}
