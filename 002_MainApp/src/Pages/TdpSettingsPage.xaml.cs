/*
 * Shows and edits the CPU boost mode and boost threshold stored in the shared ConfigService
 * config. LoadSettings copies stored values into the controls, then the change handlers write new
 * values back, saving only on a real change.
 */
using System.Windows;
using System.Windows.Controls;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class TdpSettingsPage : Page
    {
        /// <summary>
        /// Stays false until LoadSettings finishes, so change events raised while setting the
        /// controls don't write back and save the config.
        /// </summary>
        private bool _isInitialized = false;

        public TdpSettingsPage()
        {
            InitializeComponent();
            LoadSettings();
            _isInitialized = true;
        }

        private void LoadSettings()
        {
            var config = ConfigService.Instance.Config;

            // 加载 Boost 模式
            foreach (ComboBoxItem item in BoostModeCombo.Items)
            {
                // Items are matched by Tag text; if none matches, the combo box keeps its
                // markup-defined selection.
                if (item.Tag.ToString() == config.Performance.CpuBoostMode)
                {
                    BoostModeCombo.SelectedItem = item;
                    break;
                }
            }

            // 加载 Boost 阈值
            BoostThresholdSlider.Value = config.Performance.BoostThreshold;
            UpdateBoostThresholdText(config.Performance.BoostThreshold);
        }

        private void OnBoostModeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;

            if (BoostModeCombo.SelectedItem is ComboBoxItem item)
            {
                string newValue = item.Tag.ToString()!;
                var config = ConfigService.Instance.Config;
                
                if (config.Performance.CpuBoostMode != newValue)
                {
                    config.Performance.CpuBoostMode = newValue;
                    ConfigService.Instance.SaveConfig();
                }
            }
        }

        private void OnBoostThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized) return;

            // The cast truncates, so a slider value of 42.7 is stored and shown as 42.
            int value = (int)e.NewValue;
            UpdateBoostThresholdText(value);
            
            var config = ConfigService.Instance.Config;
            // Skips saving on drag steps that leave the whole-number value unchanged.
            if (config.Performance.BoostThreshold != value)
            {
                config.Performance.BoostThreshold = value;
                ConfigService.Instance.SaveConfig();
            }
        }

        private void UpdateBoostThresholdText(int value)
        {
            if (BoostThresholdText != null)
            {
                BoostThresholdText.Text = $"{value}%";
            }
        }
    }
}
