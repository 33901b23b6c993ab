using System;
using System.Windows;
using System.Windows.Controls;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class PkgFollowTdpPage : Page
    {
        private DeviceService _deviceService;
        private int _userMinTdpW = 5; // Default
        private int _userMaxTdpW = 30; // Default

        public PkgFollowTdpPage()
        {
            InitializeComponent();
            _deviceService = new DeviceService();
            LoadDeviceLimits();
            // Runs with the 5 W and 30 W defaults. Page_Loaded later replaces only the maximum and
            // re-derives Value3; Value2 stays relative to the 5 W minimum.
            LoadSettings();
            
            // Wire up events
            this.Loaded += Page_Loaded;
            
            TimeThresholdsSlider.ValuesChanged += TimeThresholds_ValuesChanged;
            LoadRulesGraph.ValuesChanged += LoadRulesGraph_ValuesChanged;
            // Handlers are attached after LoadSettings, so loading stored values does not trigger
            // the time constraint fixes.
            SmoothingWindowSlider.ValueChanged += SmoothingWindowSlider_ValueChanged;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var info = await _deviceService.GetMachineInfoAsync();
            if (info != null && info.UserMaxTdp > 0)
            {
                // Integer division truncates to whole watts: 28500 gives 28 W.
                _userMaxTdpW = info.UserMaxTdp / 1000;
                
                // Update MinMaxSlider Maximum directly
                MinMaxSlider.Maximum = _userMaxTdpW;

                // Update Max Dist default value
                var cfg = ConfigService.Instance.Config.PkgFollowSettings;
                // Value3 is stored as a distance below the maximum, so it must be rebuilt when the
                // maximum changes. A 28 W maximum and 3000 mW distance give 25 W.
                MinMaxSlider.Value3 = _userMaxTdpW - (cfg.MinMaxDistance / 1000.0);

                if (MaxTdpLabel != null)
                {
                    MaxTdpLabel.Text = $"{_userMaxTdpW}W";
                }
                UpdateMinMaxLegend();
            }
        }

        private void LoadDeviceLimits()
        {
        }

        private void LoadSettings()
        {
            var config = ConfigService.Instance.Config.PkgFollowSettings;

            // Load Load Rules Graph
            LoadRulesGraph.HighLoadThreshold = config.HighLoadThreshold;
            LoadRulesGraph.HighLoadTime = config.HighLoadTimeMs;
            LoadRulesGraph.LowLoadThreshold = config.LowLoadThreshold;
            LoadRulesGraph.LowLoadTime = config.LowLoadTimeMs;
            LoadRulesGraph.CycleTime = config.LoopIntervalMs;

            // Load TDP Limits
            // BaseSafetyMargin was represented as mW in config. Converting to W.
            TdpLimitsSlider.Value1 = config.BaseSafetyMargin / 1000.0;
            
            // BoostJump -> Value2
            TdpLimitsSlider.Value2 = config.BoostJump / 1000.0;
            
            // Load Dynamic Margin (Simple Factor)
            // Default to 0.4 if outside 0..1.
            double factor = config.DynamicMarginFactor;
            // An out-of-range factor is reset to 0.4 and written back at once, so opening the page
            // can save the configuration.
            if (factor > 1.0 || factor < 0.0) 
            {
                factor = 0.4;
                config.DynamicMarginFactor = (float)factor;
                ConfigService.Instance.SaveConfig(); // Save the fix immediately
            }
            // The stored factor is a fraction and the slider shows a percentage: 0.4 shows as 40.
            DynamicMarginSlider.Value = factor * 100.0;
            if (DynamicMarginText != null)
            {
                DynamicMarginText.Text = $"{DynamicMarginSlider.Value:F0}%";
            }

            // Min Max Slider
            // Value1: Min Change -> Config MinRecalibrationChange (mW -> W)
            // Value2: Min Dist -> Config MinRecalibrationDistance (mW -> W) + UserMinTdp
            // Value3: Max Dist -> Config MinMaxDistance (mW -> W) + UserMaxTdp (Inverted)
            
            MinMaxSlider.Minimum = _userMinTdpW;
            MinMaxSlider.Maximum = _userMaxTdpW; // Will be updated again in Page_Loaded if API succeeds

            // Recalibration Change (Value1)
            MinMaxSlider.Value1 = config.MinRecalibrationChange / 1000.0;
            
            // Min Dist (Value2) = UserMin + ConfigDist
            // Value2 is an absolute wattage: a 5 W minimum plus 2000 mW shows as 7 W. Saving
            // subtracts the minimum again.
            MinMaxSlider.Value2 = _userMinTdpW + (config.MinRecalibrationDistance / 1000.0);
            
            // Max Dist (Value3) = UserMax - ConfigDist
            MinMaxSlider.Value3 = _userMaxTdpW - (config.MinMaxDistance / 1000.0);
            
            if (MaxTdpLabel != null)
            {
                MaxTdpLabel.Text = $"{_userMaxTdpW}W";
            }
            UpdateMinMaxLegend();


            // Load Time Thresholds
            // Value1: Loop Interval (min 0.1)
            TimeThresholdsSlider.Value1 = Math.Max(0.1, config.LoopIntervalMs / 1000.0); 
            // Value2: Stabilization
            TimeThresholdsSlider.Value2 = config.StabilizationTimeMs / 1000.0;
            // Value3: Short Margin Cooldown
            TimeThresholdsSlider.Value3 = config.ShortCooldownMs / 1000.0;
            // Value4: Recalibration Cooldown
            TimeThresholdsSlider.Value4 = config.RecalibrationCooldownMs / 1000.0;
            // Smoothing
            SmoothingWindowSlider.Value = config.SmoothingWindow;

            // Load Advanced
            StabilityThresholdSlider.Value = config.StabilityThreshold;

            // Load GPU Graph
            GpuGraph.Threshold = config.GpuBottleneckThreshold;
            GpuGraph.TimeMs = config.GpuBottleneckTimeMs;
            GpuGraph.MaxFreq = config.MaxGpuFreq;
            
            MaxGpuFreqSlider.Value = config.MaxGpuFreq;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var config = ConfigService.Instance.Config.PkgFollowSettings;

            // Save Load Rules
            config.HighLoadThreshold = (float)LoadRulesGraph.HighLoadThreshold;
            config.HighLoadTimeMs = (int)LoadRulesGraph.HighLoadTime;
            config.LowLoadThreshold = (float)LoadRulesGraph.LowLoadThreshold;
            config.LowLoadTimeMs = (int)LoadRulesGraph.LowLoadTime;
            // Overwritten below by the time slider's loop interval, so the time slider value is
            // what gets stored.
            config.LoopIntervalMs = (int)LoadRulesGraph.CycleTime;

            // Save TDP Limits
            config.BaseSafetyMargin = (int)(TdpLimitsSlider.Value1 * 1000);
            // Watts to milliwatts, truncated: 1.2345 W is stored as 1234 mW.
            config.BoostJump = (int)(TdpLimitsSlider.Value2 * 1000);
            
            // Save Dynamic Margin (Simple Factor)
            config.DynamicMarginFactor = (float)(DynamicMarginSlider.Value / 100.0);

            // Save Min Max Slider
            // Value1: Recalibration Change -> MinRecalibrationChange (W -> mW)
            config.MinRecalibrationChange = (int)(MinMaxSlider.Value1 * 1000);

            // Value2: Min Dist -> MinRecalibrationDistance (Value - UserMin)
            config.MinRecalibrationDistance = (int)((MinMaxSlider.Value2 - _userMinTdpW) * 1000);

            // Value3: Max Dist -> MinMaxDistance (UserMax - Value)
            config.MinMaxDistance = (int)((_userMaxTdpW - MinMaxSlider.Value3) * 1000);

            config.LoopIntervalMs = (int)(TimeThresholdsSlider.Value1 * 1000);
            config.StabilizationTimeMs = (int)(TimeThresholdsSlider.Value2 * 1000);
            config.ShortCooldownMs = (int)(TimeThresholdsSlider.Value3 * 1000);
            config.RecalibrationCooldownMs = (int)(TimeThresholdsSlider.Value4 * 1000);
            
            // Pushes the saved loop interval back to the graph so both show the same cycle.
            LoadRulesGraph.CycleTime = config.LoopIntervalMs;

            config.SmoothingWindow = (int)SmoothingWindowSlider.Value;

            // Save Advanced
            config.StabilityThreshold = (float)StabilityThresholdSlider.Value;

            // Save GPU Graph
            config.GpuBottleneckThreshold = (float)GpuGraph.Threshold;
            config.GpuBottleneckTimeMs = (int)GpuGraph.TimeMs;
            config.MaxGpuFreq = (int)MaxGpuFreqSlider.Value;

            ConfigService.Instance.SaveConfig();
        }

        // --- Auto-Fix Logic --
        private void TimeThresholds_ValuesChanged(object sender, EventArgs e)
        {
            EnforceTimeConstraints();
        }

        private void SmoothingWindowSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            EnforceTimeConstraints();
        }

        /// <summary>
        /// Order matters. The loop interval is capped first because the stabilization minimum is
        /// computed from it. The graph's load times are raised last, against the new cycle.
        /// </summary>
        private void EnforceTimeConstraints()
        {
            // Enforce Max Loop Interval <= 2.0s
            if (TimeThresholdsSlider.Value1 > 2.0)
            {
                 TimeThresholdsSlider.Value1 = 2.0;
            }

            double loopSeconds = TimeThresholdsSlider.Value1; 
            
            // Enforce Stabilization (min <= Loop * Window)
            double minStab = (int)SmoothingWindowSlider.Value * loopSeconds;
            if (TimeThresholdsSlider.Value2 < minStab)
            {
                 TimeThresholdsSlider.Value2 = minStab;
            }
            
            // Ensure Value4 (Rec) is greater than Value3 (Short)
            if (TimeThresholdsSlider.Value3 >= TimeThresholdsSlider.Value4)
            {
                // Recalibration cooldown must exceed the short cooldown. When it doesn't, it is
                // set exactly 1 s above.
                TimeThresholdsSlider.Value4 = TimeThresholdsSlider.Value3 + 1.0;
            }
            
            // Update Graph
            LoadRulesGraph.CycleTime = loopSeconds * 1000;
            
            // A load rule cannot be shorter than one loop cycle.
            if (LoadRulesGraph.HighLoadTime < LoadRulesGraph.CycleTime) LoadRulesGraph.HighLoadTime = LoadRulesGraph.CycleTime;
            if (LoadRulesGraph.LowLoadTime < LoadRulesGraph.CycleTime) LoadRulesGraph.LowLoadTime = LoadRulesGraph.CycleTime;
        }

        private void LoadRulesGraph_ValuesChanged(object sender, EventArgs e)
        {
        }

        private void DynamicMarginSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (DynamicMarginText != null)
            {
                DynamicMarginText.Text = $"{e.NewValue:F0}%";
            }
        }
        
        private void MinMaxSlider_ValuesChanged(object sender, EventArgs e)
        {
            UpdateMinMaxLegend();
        }

        private void UpdateMinMaxLegend()
        {
            if (MinChangeText == null || MinDistText == null || MaxDistText == null) return;

            // Value1: Recalibration Change (Raw Watts)
            MinChangeText.Text = $"{TranslationManager.Instance.T("Min Change")}: {MinMaxSlider.Value1:F1}W";

            // Value2: Min Dist (Absolute) -> Delta from Min
            double v2 = MinMaxSlider.Value2;
            // The bracketed value is the distance above the minimum, which is what gets saved.
            double d2 = v2 - _userMinTdpW;
            MinDistText.Text = $"{TranslationManager.Instance.T("Min Dist")}: {v2:F1}W ({d2:F1}W)";

            // Value3: Max Dist (Absolute) -> Distance below Max
            double v3 = MinMaxSlider.Value3;
            double d3 = _userMaxTdpW - v3;
            MaxDistText.Text = $"{TranslationManager.Instance.T("Max Dist")}: {v3:F1}W ({d3:F1}W)";
        }
    }
}
