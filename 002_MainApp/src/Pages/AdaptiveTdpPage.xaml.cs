/*
 * Lets the user edit adaptive TDP settings by dragging thumbs on three canvases and by moving
 * sliders, writing every change straight into the AdaptiveSettings object read from ConfigService.
 * Drag handlers turn a thumb's pixel position into a setting value, round or clamp it, store it,
 * then call the matching Update*UI method, which redraws the thumbs from the stored value. So the
 * config, not the pixel position, is the source of truth, and a thumb snaps to the rounded value
 * after every drag step. Layout is redone on Loaded and on SizeChanged, and settings reach disk
 * only when Save is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MainApp.Models;
using MainApp.Services;

namespace MainApp.Pages
{
    public partial class AdaptiveTdpPage : Page
    {
        /// <summary>
        /// Stays false until LoadSettings has run. Setting Slider.Value raises ValueChanged, and
        /// the slider handlers check this flag so they do not write into _config while it is still
        /// being loaded or is null.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Null until the first Loaded event calls LoadSettings. Every method except UpdateUI
        /// assumes it is set.
        /// </summary>
        private AdaptiveConfig _config = null!;
        
        // UI Constants
        private const double THUMB_WIDTH = 24;
        /// <summary>
        /// Subtracted from a canvas width to get the usable track width for the threshold and step
        /// thumbs.
        /// </summary>
        private const double CAPSULE_WIDTH = 48;
        /// <summary>
        /// The step track's full length stands for 10000 mW, so larger values are drawn as if they
        /// were 10000.
        /// </summary>
        private const int MAX_STEP_MW = 10000;
        private const int MAX_GRAPH_TIME_MS = 5000;
        private const double MAX_GRAPH_LOAD = 100;
        
        public AdaptiveTdpPage()
        {
            InitializeComponent();
            this.Loaded += AdaptiveTdpPage_Loaded;
            this.SizeChanged += AdaptiveTdpPage_SizeChanged;
        }
        
        /// <summary>
        /// Loaded can be raised again when the page is shown again, so settings are read only once,
        /// but the layout is always recomputed.
        /// </summary>
        private void AdaptiveTdpPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized)
            {
                LoadSettings();
                _isInitialized = true;
            }
            UpdateUI();
        }
        
        /// <summary>
        /// Size changes that come before the first load are ignored because _config is not yet set.
        /// </summary>
        private void AdaptiveTdpPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isInitialized) UpdateUI();
        }
        
        private void LoadSettings()
        {
            // Keeps a reference to the shared settings object, so every later edit changes it in
            // place.
            _config = ConfigService.Instance.Config.AdaptiveSettings;
            
            // Set sliders
            GpuFreqSlider.Value = _config.MaxGpuFreq;
            PollingSlider.Value = _config.PollingIntervalMs;
            PersistenceSlider.Value = _config.PersistenceIntervalMs;
            
            // The slider assignments above run while _isInitialized is still false, so their
            // handlers skip the text update, and it is done here instead.
            UpdateGpuFreqText();
            UpdateTimingText();
        }
        
        private void UpdateUI()
        {
            // Each section below also returns early while its canvas has no width yet, before the
            // first layout pass.
            if (_config == null) return;
            UpdateThresholdsUI();
            UpdateStepsUI();
            UpdateGraphUI();
        }
        
        // --- Section 1: Thresholds ---
        private void UpdateThresholdsUI()
        {
            // Before layout ActualWidth is 0, which would give a negative track, so nothing is
            // positioned until the canvas has a size.
            if (ThresholdCanvas.ActualWidth == 0) return;
            
            double canvasWidth = ThresholdCanvas.ActualWidth;
            // Example: a 448 px canvas gives a 400 px track, so LowThreshold 25 puts the low thumb
            // at left 100 and HighThreshold 80 puts the high thumb at 320.
            double trackWidth = canvasWidth - CAPSULE_WIDTH;
            
            // Low Threshold (0-100%)
            double lowLeft = (_config.LowThreshold / MAX_GRAPH_LOAD) * trackWidth;
            Canvas.SetLeft(LowThresholdThumb, lowLeft);
            LowThresholdThumb.Tag = $"{(int)_config.LowThreshold}"; // Displayed next to thumb
            
            // High Threshold (0-100%)
            double highLeft = (_config.HighThreshold / MAX_GRAPH_LOAD) * trackWidth;
            Canvas.SetLeft(HighThresholdThumb, highLeft);
            HighThresholdThumb.Tag = $"{(int)_config.HighThreshold}";
            
            // Range track
            double rangeLeft = lowLeft + THUMB_WIDTH; // From center of low thumb
            double rangeRight = highLeft + THUMB_WIDTH; // To center of high thumb
            
            // The range track is drawn only when it would have a positive width; otherwise it
            // collapses to zero.
            if (rangeRight > rangeLeft)
            {
                Canvas.SetLeft(ThresholdRangeTrack, rangeLeft);
                ThresholdRangeTrack.Width = rangeRight - rangeLeft;
            }
            else
            {
                ThresholdRangeTrack.Width = 0;
            }
        }
        
        /// <summary>
        /// Shared by both threshold thumbs. The new position is the thumb's current left plus the
        /// drag delta, clamped to the track and converted to a whole percent.
        /// </summary>
        private void ThresholdThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.Thumb thumb)
            {
                double trackWidth = ThresholdCanvas.ActualWidth - CAPSULE_WIDTH;
                double currentLeft = Canvas.GetLeft(thumb) + e.HorizontalChange;
                
                // Constrain
                if (currentLeft < 0) currentLeft = 0;
                if (currentLeft > trackWidth) currentLeft = trackWidth;
                
                // Example: on a 400 px track, left 130 gives 32.5, and Math.Round (round half to
                // even) turns that into 32.
                double percent = (currentLeft / trackWidth) * MAX_GRAPH_LOAD;
                percent = Math.Round(percent);
                
                // The low thumb is held at least one point below the high threshold, and the high
                // thumb at least one point above the low one, so the two never cross or meet.
                if (thumb == LowThresholdThumb)
                {
                    // Cannot cross high
                    if (percent >= _config.HighThreshold) percent = _config.HighThreshold - 1;
                    _config.LowThreshold = (float)percent;
                }
                else if (thumb == HighThresholdThumb)
                {
                    // Cannot cross low
                    if (percent <= _config.LowThreshold) percent = _config.LowThreshold + 1;
                    _config.HighThreshold = (float)percent;
                }
                
                // Redrawing from the stored value moves the thumb onto the rounded percent rather
                // than leaving it at the raw drag position.
                UpdateThresholdsUI();
            }
        }
        
        // --- Section 2: TDP Steps ---
        private void UpdateStepsUI()
        {
            if (StepsCanvas.ActualWidth == 0) return;
            
            double center = StepsCanvas.ActualWidth / 2;
            // Each side of the center has its own track. Example: a 448 px canvas gives center
            // 224, track 176 and 0.0176 px per mW.
            double trackWidth = (StepsCanvas.ActualWidth / 2) - CAPSULE_WIDTH; // Max width from center to edge minus thumb
            double pixelsPerMilliwatt = trackWidth / MAX_STEP_MW;
            
            // Down Step (Left)
            int displayDown = Math.Min(_config.StepDown, MAX_STEP_MW);
            // With the example scale, StepDown 5000 gives an 88 px bar from 136 to 224, and its
            // thumb at left 124 so that its center sits on the bar's left end.
            double downWidth = displayDown * pixelsPerMilliwatt;
            double downThumbLeft = center - downWidth - THUMB_WIDTH / 2; // Thumb centered on the bar's left end
            
            Canvas.SetLeft(StepDownThumb, downThumbLeft);
            // The tag shows the real stored value in watts, even when it is beyond the drawn
            // maximum: 1500 mW is shown as "-1.50".
            StepDownThumb.Tag = $"-{_config.StepDown/1000.0:F2}";
            Canvas.SetLeft(StepDownBar, center - downWidth);
            StepDownBar.Width = downWidth;
            
            // Up Step (Right)
            int displayUp = Math.Min(_config.StepUp, MAX_STEP_MW);
            double upWidth = displayUp * pixelsPerMilliwatt;
            double upThumbLeft = center + upWidth - THUMB_WIDTH / 2; // Thumb centered on the bar's right end
            
            Canvas.SetLeft(StepUpThumb, upThumbLeft); // Thumb drawn on top of bar end
            StepUpThumb.Tag = $"+{_config.StepUp/1000.0:F2}";
            Canvas.SetLeft(StepUpBar, center); // Bar starts at center
            StepUpBar.Width = upWidth;
            
            // Safety Margin, measured from center on the up side
            int displayMargin = Math.Min(_config.SafetyMargin, MAX_STEP_MW);
            double marginWidth = displayMargin * pixelsPerMilliwatt;
            double marginThumbLeft = center + marginWidth - THUMB_WIDTH / 2;
            Canvas.SetLeft(SafetyMarginThumb, marginThumbLeft);
            SafetyMarginThumb.Tag = $"{_config.SafetyMargin/1000.0:F2}";
        }
        
        /// <summary>
        /// Shared by the three step thumbs. Each branch clamps the thumb so its center stays
        /// between the canvas center and one track length away, then maps that distance back to
        /// milliwatts.
        /// </summary>
        private void StepThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.Thumb thumb)
            {
                double center = StepsCanvas.ActualWidth / 2;
                double trackWidth = (StepsCanvas.ActualWidth / 2) - CAPSULE_WIDTH;
                
                if (thumb == StepDownThumb)
                {
                    double currentLeft = Canvas.GetLeft(thumb) + e.HorizontalChange;
                    double maxLeft = center - THUMB_WIDTH / 2; // 0 Step
                    double minLeft = center - trackWidth - THUMB_WIDTH / 2; // Max Step
                    
                    if (currentLeft > maxLeft) currentLeft = maxLeft;
                    if (currentLeft < minLeft) currentLeft = minLeft;
                    
                    // Example with center 224 and track 176: a left of 124 is 88 px from the zero
                    // position at 212, which gives 88/176*10000 = 5000 mW.
                    double distFromCenter = (center - THUMB_WIDTH / 2) - currentLeft;
                    double valueMw = (distFromCenter / trackWidth) * MAX_STEP_MW;
                    // Quantize to 50 mW increments
                    _config.StepDown = (int)(Math.Round(valueMw / 50.0) * 50);
                }
                else if (thumb == StepUpThumb)
                {
                    double currentLeft = Canvas.GetLeft(thumb) + e.HorizontalChange;
                    double minLeft = center - THUMB_WIDTH / 2; // 0 Step
                    double maxLeft = center + trackWidth - THUMB_WIDTH / 2; // Max Step
                    
                    if (currentLeft < minLeft) currentLeft = minLeft;
                    if (currentLeft > maxLeft) currentLeft = maxLeft;
                    
                    double distFromCenter = (currentLeft + THUMB_WIDTH / 2) - center;
                    double valueMw = (distFromCenter / trackWidth) * MAX_STEP_MW;
                    // Rounds to the nearest 50 mW: 5030 mW becomes 100.6 steps, which rounds to
                    // 101 and stores 5050.
                    _config.StepUp = (int)(Math.Round(valueMw / 50.0) * 50);
                }
                else if (thumb == SafetyMarginThumb)
                {
                    // Safety Margin is measured from center on the up side
                    double currentLeft = Canvas.GetLeft(thumb) + e.HorizontalChange;
                    // Computed before the low clamp. When that clamp fires, the thumb is inside
                    // center, so the upper check cannot fire as well.
                    double rightEdge = currentLeft + THUMB_WIDTH / 2;
                    
                    // Margin cannot be less than 0 (inside center) or greater than max
                    if (currentLeft + THUMB_WIDTH / 2 < center) currentLeft = center - THUMB_WIDTH / 2;
                    if (rightEdge > center + trackWidth) currentLeft = center + trackWidth - THUMB_WIDTH / 2;
                    
                    double distFromCenter = (currentLeft + THUMB_WIDTH / 2) - center;
                    double valueMw = (distFromCenter / trackWidth) * MAX_STEP_MW;
                    _config.SafetyMargin = (int)(Math.Round(valueMw / 50.0) * 50);
                }
                
                // Redrawing snaps the dragged thumb onto its quantized value.
                UpdateStepsUI();
            }
        }
        
        // --- Section 3: Design Graph ---
        private void UpdateGraphUI()
        {
            if (GraphCanvas.ActualWidth == 0) return;
            
            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;
            
            // Update Grid Lines
            if (GridLineH1 != null)
            {
                // Horizontal grid lines sit at each fifth of the height and span the full width.
                // Vertical lines sit at each fifth of the width. A line that is not present is
                // skipped.
                GridLineH1.X2 = width;
                GridLineH1.Y1 = GridLineH1.Y2 = height * 0.2;
            }
            if (GridLineH2 != null)
            {
                GridLineH2.X2 = width;
                GridLineH2.Y1 = GridLineH2.Y2 = height * 0.4;
            }
            if (GridLineH3 != null)
            {
                GridLineH3.X2 = width;
                GridLineH3.Y1 = GridLineH3.Y2 = height * 0.6;
            }
            if (GridLineH4 != null)
            {
                GridLineH4.X2 = width;
                GridLineH4.Y1 = GridLineH4.Y2 = height * 0.8;
            }
            if (GridLineV1 != null)
            {
                GridLineV1.Y2 = height;
                GridLineV1.X1 = GridLineV1.X2 = width * 0.2;
            }
            if (GridLineV2 != null)
            {
                GridLineV2.Y2 = height;
                GridLineV2.X1 = GridLineV2.X2 = width * 0.4;
            }
            if (GridLineV3 != null)
            {
                GridLineV3.Y2 = height;
                GridLineV3.X1 = GridLineV3.X2 = width * 0.6;
            }
            if (GridLineV4 != null)
            {
                GridLineV4.Y2 = height;
                GridLineV4.X1 = GridLineV4.X2 = width * 0.8;
            }
            
            // Time runs left to right over 0 to 5000 ms. Load is inverted because canvas y grows
            // downward. Example: a 500x200 canvas, 2000 ms and 75% give x 200 and y 50.
            double timeX = (_config.GpuBottleneckTimeMs / (double)MAX_GRAPH_TIME_MS) * width;
            double loadY = (1.0 - (_config.GpuBottleneckThreshold / MAX_GRAPH_LOAD)) * height;
            
            // Manage Thumb and Ramp Lines
            Canvas.SetLeft(GraphThumb, timeX - (GraphThumb.Width / 2));
            // The thumb is offset by half its size so that its center marks the value.
            Canvas.SetTop(GraphThumb, loadY - (GraphThumb.Height / 2));
            
            GraphThresholdLine.Y1 = loadY;
            GraphThresholdLine.Y2 = loadY;
            GraphThresholdLine.X2 = width;
            
            GraphTimeLine.X1 = timeX;
            GraphTimeLine.X2 = timeX;
            GraphTimeLine.Y2 = height;
            
            // The ramp runs from the bottom-left corner (0 ms, 0% load) to the chosen point.
            GraphRampLine.X1 = 0;
            GraphRampLine.Y1 = height;
            GraphRampLine.X2 = timeX;
            GraphRampLine.Y2 = loadY;
            
            GraphThumb.ToolTip = $"Load: {_config.GpuBottleneckThreshold:F0}%\nTime: {_config.GpuBottleneckTimeMs}ms";
            
            if (GraphValueLabel != null && GraphValueLabelBorder != null)
            {
                // Example: 75 and 2000 ms read as "75%" over "2.0s". The label box is placed 15 px
                // right of and 20 px above the point.
                GraphValueLabel.Text = $"{_config.GpuBottleneckThreshold:F0}%\n{(_config.GpuBottleneckTimeMs / 1000.0):F1}s";
                Canvas.SetLeft(GraphValueLabelBorder, timeX + 15);
                Canvas.SetTop(GraphValueLabelBorder, loadY - 20);
            }
        }
        
        /// <summary>
        /// Reads the thumb's center, adds both drag deltas, clamps the result to the canvas, and
        /// converts it back to a time and a load.
        /// </summary>
        private void GraphThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;
            
            // Work with the thumb's center, which marks the value
            double currentLeft = Canvas.GetLeft(GraphThumb) + (GraphThumb.Width / 2) + e.HorizontalChange;
            double currentTop = Canvas.GetTop(GraphThumb) + (GraphThumb.Height / 2) + e.VerticalChange;
            
            // Boundaries
            if (currentLeft < 0) currentLeft = 0;
            // Clamping to the canvas keeps time within 0 to 5000 ms and load within 0 to 100%.
            if (currentLeft > width) currentLeft = width;
            if (currentTop < 0) currentTop = 0;
            if (currentTop > height) currentTop = height;
            
            // Map back to values
            // Time: 0 to 5000ms
            double timeMs = (currentLeft / width) * MAX_GRAPH_TIME_MS;
            // Snap to nearest 100ms
            _config.GpuBottleneckTimeMs = (int)(Math.Round(timeMs / 100.0) * 100);
            
            // Load: 0% to 100%
            double loadPercent = ((1.0 - (currentTop / height)) * MAX_GRAPH_LOAD);
            // Example: a center at y 50 on a 200 px canvas gives (1 - 0.25) * 100 = 75%. Time was
            // snapped to 100 ms above, so x 213 of 500 gives 2130 ms, stored as 2100.
            _config.GpuBottleneckThreshold = (float)Math.Round(loadPercent);
            
            UpdateGraphUI();
        }
        
        // --- Settings Sliders ---
        private void GpuFreqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips the ValueChanged raised while sliders are initialized or loaded.
            if (!_isInitialized) return;
            // The cast truncates any fraction of the slider value.
            _config.MaxGpuFreq = (int)e.NewValue;
            UpdateGpuFreqText();
        }
        
        private void UpdateGpuFreqText()
        {
            // A stored 0 is shown as the translated "Auto" text instead of "0 MHz".
            if (_config.MaxGpuFreq == 0)
                GpuFreqText.Text = TranslationManager.Instance.T("Auto");
            else
                GpuFreqText.Text = $"{_config.MaxGpuFreq} MHz";
        }
        
        private void TimingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!_isInitialized) return;
            
            // One handler serves both timing sliders, and the sender decides which interval is
            // written.
            if (sender == PollingSlider)
                _config.PollingIntervalMs = (int)e.NewValue;
            else if (sender == PersistenceSlider)
                _config.PersistenceIntervalMs = (int)e.NewValue;
                
            UpdateTimingText();
        }
        
        private void UpdateTimingText()
        {
            // Both labels are rewritten together, so it does not matter which slider changed.
            PollingText.Text = $"{_config.PollingIntervalMs}ms";
            PersistenceText.Text = $"{_config.PersistenceIntervalMs}ms";
        }
        
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Edits are already in the shared config object. This page calls SaveConfig only here,
            // so nothing it changes is written to disk until Save is clicked.
            ConfigService.Instance.SaveConfig();
        }
    }
}
