/*
 * Calibrates one gamepad trigger by editing its input range and two shared thresholds, and draws
 * the live reading against them. Initialize binds a per-trigger config, a global gamepad config
 * and a save callback, then pushes their values into the sliders and the toggle. Slider and toggle
 * handlers write the controls back into those config objects and redraw the markers and the bar.
 * Sliders persist through the callback on mouse release, the toggle persists at once. The
 * _isInitializing flag keeps programmatic value pushes from running those handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MainApp.Services;

namespace MainApp.Controls
{
    public partial class TriggerCalibrationControl : UserControl
    {
        /// <summary>
        /// Called by the Done button only after Save has run, so the host can close the control
        /// knowing settings were persisted.
        /// </summary>
        public Action? CloseAction { get; set; }

        // Live input dependency property
        public static readonly DependencyProperty RawInputProperty =
            DependencyProperty.Register("RawInput", typeof(double), typeof(TriggerCalibrationControl),
                new PropertyMetadata(0.0, OnInputChanged));

        /// <summary>
        /// Read as a fraction of the track width (the bar is drawn at totalW * RawInput); every set
        /// redraws the bar and LEDs through OnInputChanged.
        /// </summary>
        public double RawInput
        {
            get => (double)GetValue(RawInputProperty);
            set => SetValue(RawInputProperty, value);
        }

        /// <summary>
        /// Both configs are the caller's objects: handlers mutate them in place and the save
        /// callback persists them.
        /// </summary>
        private TriggerConfig? _localConfig;
        private GlobalGamepadConfig? _globalConfig;
        private Action? _saveCallback;

        /// <summary>
        /// While true, every handler below returns early, so values pushed into the controls do not
        /// write back into the models or call Save.
        /// </summary>
        private bool _isInitializing = false;

        public TriggerCalibrationControl()
        {
            InitializeComponent();

            // The range slider only touches the per-trigger model; the two threshold sliders and
            // the toggle touch the global one.
            RangeSlider.ValueChanged += (s, e) =>
            {
                if (_isInitializing) return;
                UpdateLocalModel();
                UpdateMarkers();
                UpdateVisualizer();
            };

            PreAnalogSlider.ValueChanged += (s, e) =>
            {
                if (_isInitializing) return;
                UpdateGlobalModel();
                UpdateMarkers();
                UpdateVisualizer();
            };

            PseudoDigitalSlider.ValueChanged += (s, e) =>
            {
                if (_isInitializing) return;
                UpdateGlobalModel();
                UpdateMarkers();
                UpdateVisualizer();
            };

            // A toggle has no drag-release step, so both of its handlers save right away.
            KeepActiveToggle.Checked += (s, e) =>
            {
                if (_isInitializing) return;
                UpdateGlobalModel();
                UpdateVisualizer();
                Save();
            };
            KeepActiveToggle.Unchecked += (s, e) =>
            {
                if (_isInitializing) return;
                UpdateGlobalModel();
                UpdateVisualizer();
                Save();
            };

            // Save on Release
            RangeSlider.PreviewMouseLeftButtonUp += (s, e) => Save();
            // During a drag ValueChanged edits the models continuously; saving waits until the
            // left button is released so one drag causes one save.
            PreAnalogSlider.PreviewMouseLeftButtonUp += (s, e) => Save();
            PseudoDigitalSlider.PreviewMouseLeftButtonUp += (s, e) => Save();

            // Markers and bar are sized from ActualWidth, so they must be recomputed whenever
            // layout changes the width.
            this.SizeChanged += TriggerCalibrationControl_SizeChanged;
        }

        /// <summary>
        /// Must run before the handlers have models to write; until then UpdateLocalModel and
        /// UpdateGlobalModel do nothing.
        /// </summary>
        public void Initialize(TriggerConfig local, GlobalGamepadConfig global, Action saveCallback)
        {
            _isInitializing = true;
            try
            {
                _localConfig = local;
                _globalConfig = global;
                _saveCallback = saveCallback;

                RangeSlider.MinValue = _localConfig.MinRange;
                RangeSlider.MaxValue = _localConfig.MaxRange;

                PreAnalogSlider.Value = _globalConfig.PreAnalogThreshold;
                PseudoDigitalSlider.Value = _globalConfig.PseudoDigitalThreshold;
                KeepActiveToggle.IsChecked = _globalConfig.PreAnalogKeepActive;

                UpdateMarkers();
                UpdateVisualizer();
            }
            finally
            {
                // Clearing the flag in finally keeps the handlers working even if a push into the
                // controls throws.
                _isInitializing = false;
            }
        }

        private static void OnInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TriggerCalibrationControl)d).UpdateVisualizer();
        }

        /// <summary>
        /// Recomputes the bar fill, both LEDs and the logical range box from RawInput and the
        /// current control values.
        /// </summary>
        private void UpdateVisualizer()
        {
            // Before the first layout there is no width to draw with; the SizeChanged handler
            // redraws once there is. RawInputBar must sit in a Grid for the cast below.
            if (ActualWidth == 0) return;
            double totalW = ((Grid)RawInputBar.Parent).ActualWidth;
            if (totalW <= 0) return;

            // 1. Calculate Raw Input Width (The "What you get" bar)
            double min = RangeSlider.MinValue;
            double max = RangeSlider.MaxValue;
            double span = max - min;
            // Floors the span so a collapsed range (min equal to max) cannot divide by zero.
            if (span < 0.01) span = 0.01;

            // Maps the raw reading into the calibrated range: with min 0.2, max 0.6 and RawInput
            // 0.4, span is 0.4 and mappedRaw is 0.5.
            double mappedRaw = 0;
            if (RawInput < min) mappedRaw = 0;
            else if (RawInput > max) mappedRaw = 1.0;
            else mappedRaw = (RawInput - min) / span;

            // 2. Calculate Active States (Logic)
            bool keep = KeepActiveToggle.IsChecked == true;
            double preAnalogThresh = PreAnalogSlider.Value;
            bool preAnalogActive = false;

            // With keep set, the pre-analog LED stays lit for any press of at least 1%; otherwise
            // it lights only up to the threshold. With mappedRaw 0.5 and a threshold of 0.4, it is
            // lit only when keep is set.
            if (keep)
            {
                if (mappedRaw >= 0.01) preAnalogActive = true;
            }
            else
            {
                if (mappedRaw >= 0.01 && mappedRaw <= preAnalogThresh) preAnalogActive = true;
            }

            double digitalThresh = PseudoDigitalSlider.Value;
            // Strictly above the threshold, so mappedRaw equal to it leaves the digital LED off.
            bool digitalActive = mappedRaw > digitalThresh;

            // The bar width follows the unmapped reading; only the colours show the range.
            RawInputBar.Width = totalW * RawInput;
            if (RawInput <= 0.001)
            {
                RawInputBar.Fill = Brushes.Transparent;
            }
            else
            {
                // Stops are fractions of the bar itself, so range edges are divided by RawInput.
                // With RawInput 0.8, min 0.2 and max 0.6, s1 is 0.25 and s2 is 0.75: grey up to
                // 0.2 of the track, white up to 0.6, grey after.
                LinearGradientBrush gradBrush = new LinearGradientBrush();
                gradBrush.StartPoint = new System.Windows.Point(0, 0);
                gradBrush.EndPoint = new System.Windows.Point(1, 0);

                var colorOutOfRange = Color.FromRgb(80, 80, 80);
                var colorInRange = Colors.White;

                gradBrush.GradientStops.Add(new GradientStop(colorOutOfRange, 0.0));

                if (RawInput > min)
                {
                    // Stop 1
                    double s1 = min / RawInput;
                    gradBrush.GradientStops.Add(new GradientStop(colorOutOfRange, s1));
                    gradBrush.GradientStops.Add(new GradientStop(colorInRange, s1));

                    if (RawInput > max)
                    {
                        // Stop 2
                        double s2 = max / RawInput;
                        // Paired stops at one offset give hard colour edges; the white-to-grey
                        // edge is added only when the white band has positive width.
                        if (s2 > s1)
                        {
                            gradBrush.GradientStops.Add(new GradientStop(colorInRange, s2));
                            gradBrush.GradientStops.Add(new GradientStop(colorOutOfRange, s2));
                        }
                        gradBrush.GradientStops.Add(new GradientStop(colorOutOfRange, 1.0));
                    }
                    else
                    {
                        gradBrush.GradientStops.Add(new GradientStop(colorInRange, 1.0));
                    }
                }
                else
                {
                    gradBrush.GradientStops.Add(new GradientStop(colorOutOfRange, 1.0));
                }

                RawInputBar.Fill = gradBrush;
            }

            // LEDs
            PreAnalogLed.Fill = preAnalogActive ? new SolidColorBrush(Color.FromRgb(0, 255, 0)) : Brushes.DimGray;
            PseudoDigitalLed.Fill = digitalActive ? Brushes.Orange : Brushes.DimGray;

            // 3. Update Logical Range Box (Top Bar)
            // This shows the mapping defined by SliderMin -> SliderMax
            LogicalRangeBorder.Margin = new Thickness(totalW * min, 0, 0, 0);
            double logicalW = totalW * (max - min);
            if (logicalW < 0) logicalW = 0;
            LogicalRangeBorder.Width = logicalW;
        }

        /// <summary>
        /// Thresholds live in mapped space, so each is converted back to a track position: with min
        /// 0.2, max 0.6 and a threshold of 0.4, the marker sits at 0.2 + 0.4 * 0.4 = 0.36 of the
        /// width.
        /// </summary>
        private void UpdateMarkers()
        {
            var parent = PreAnalogMarker.Parent as Grid;
            if (parent == null) return;
            double totalW = parent.ActualWidth;
            if (totalW <= 0) return;

            double min = RangeSlider.MinValue;
            double max = RangeSlider.MaxValue;
            double span = max - min;

            double preVal = PreAnalogSlider.Value;
            double digVal = PseudoDigitalSlider.Value;

            double preScreen = min + (preVal * span);
            double digScreen = min + (digVal * span);

            // Keeps the markers inside the track.
            preScreen = Math.Clamp(preScreen, 0, 1);
            digScreen = Math.Clamp(digScreen, 0, 1);

            PreAnalogMarker.Margin = new Thickness(totalW * preScreen, 0, 0, 0);
            PseudoDigitalMarker.Margin = new Thickness(totalW * digScreen, 0, 0, 0);
        }

        private void UpdateLocalModel()
        {
            if (_localConfig == null) return;
            _localConfig.MinRange = RangeSlider.MinValue;
            _localConfig.MaxRange = RangeSlider.MaxValue;
        }

        private void UpdateGlobalModel()
        {
            if (_globalConfig == null) return;
            _globalConfig.PreAnalogThreshold = PreAnalogSlider.Value;
            _globalConfig.PseudoDigitalThreshold = PseudoDigitalSlider.Value;
            _globalConfig.PreAnalogKeepActive = KeepActiveToggle.IsChecked == true;
        }

        private void Save()
        {
            _saveCallback?.Invoke();
        }

        /// <summary>
        /// Saves before closing so the final values are persisted even when no release or toggle
        /// event followed the last change.
        /// </summary>
        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            Save();
            CloseAction?.Invoke();
        }

        /// <summary>
        /// Restores the defaults (range 0 to 1, pre-analog 0.4 with keep on, digital 0.1) in both
        /// the models and the controls, then saves once.
        /// </summary>
        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // 1. Reset Models
            if (_localConfig != null)
            {
                _localConfig.MinRange = 0.0;
                _localConfig.MaxRange = 1.0;
            }

            if (_globalConfig != null)
            {
                _globalConfig.PreAnalogThreshold = 0.4;
                _globalConfig.PreAnalogKeepActive = true;
                _globalConfig.PseudoDigitalThreshold = 0.1;
            }

            // 2. Reset UI (trigger events manually or via flag)
            _isInitializing = true; // Disable event handlers while we push values to UI
            RangeSlider.MinValue = 0.0;
            RangeSlider.MaxValue = 1.0;
            PreAnalogSlider.Value = 0.4;
            KeepActiveToggle.IsChecked = true;
            PseudoDigitalSlider.Value = 0.1;
            _isInitializing = false;

            // 3. Force update visualizers & Save
            UpdateLocalModel();
            UpdateGlobalModel();
            UpdateMarkers();
            UpdateVisualizer();
            Save();
        }

        private void TriggerCalibrationControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMarkers();
            UpdateVisualizer();
        }
    }
}
