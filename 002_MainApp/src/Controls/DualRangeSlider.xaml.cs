using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MainApp.Controls
{
    /// <summary>
    /// Interaction logic for DualRangeSlider.xaml
    /// </summary>
    public partial class DualRangeSlider : UserControl
    {
        /// <summary>
        /// Subtracted from the control width so a thumb at 1.0 stays inside the control. Positions
        /// assume thumbs of this width.
        /// </summary>
        private const double THUMB_WIDTH = 24;

        /// <summary>
        /// Identifies the <see cref="MinValue"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(DualRangeSlider), 
            new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// Identifies the <see cref="MaxValue"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(DualRangeSlider), 
            new PropertyMetadata(1.0, OnValueChanged));

        /// <summary>
        /// Gets or sets the minimum value (normalized 0-1) of the slider.
        /// </summary>
        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        /// <summary>
        /// Gets or sets the maximum value (normalized 0-1) of the slider.
        /// </summary>
        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        /// <summary>
        /// Occurs when the values of the MinValue or MaxValue properties have changed.
        /// </summary>
        public event EventHandler<EventArgs> ValueChanged;

        /// <summary>
        /// Identifies the <see cref="LowerThumbBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty LowerThumbBrushProperty =
            DependencyProperty.Register("LowerThumbBrush", typeof(System.Windows.Media.Brush), typeof(DualRangeSlider), 
            new PropertyMetadata(System.Windows.Media.Brushes.Cyan));

        /// <summary>
        /// Identifies the <see cref="UpperThumbBrush"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty UpperThumbBrushProperty =
            DependencyProperty.Register("UpperThumbBrush", typeof(System.Windows.Media.Brush), typeof(DualRangeSlider), 
            new PropertyMetadata(System.Windows.Media.Brushes.Red));

        /// <summary>
        /// Gets or sets the brush used for the lower thumb.
        /// </summary>
        public System.Windows.Media.Brush LowerThumbBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(LowerThumbBrushProperty); }
            set { SetValue(LowerThumbBrushProperty, value); }
        }

        /// <summary>
        /// Gets or sets the brush used for the upper thumb.
        /// </summary>
        public System.Windows.Media.Brush UpperThumbBrush
        {
            get { return (System.Windows.Media.Brush)GetValue(UpperThumbBrushProperty); }
            set { SetValue(UpperThumbBrushProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DualRangeSlider"/> class.
        /// </summary>
        public DualRangeSlider()
        {
            InitializeComponent();
            // Thumb positions are in pixels, so a resize has to place them again.
            this.SizeChanged += DualRangeSlider_SizeChanged;
        }

        private void DualRangeSlider_SizeChanged(object sender, SizeChangedEventArgs e)
        {
             UpdateVisuals();
        }

        /// <summary>
        /// Changes from code only redraw. ValueChanged is raised by drags alone.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DualRangeSlider slider)
            {
                slider.UpdateVisuals();
            }
        }

        private void UpdateVisuals()
        {
             // Before layout the width is 0. Values are kept and placed on the first SizeChanged.
             if (ActualWidth == 0) return;
             
             // Effective track width (Canvas width - thumb width)
             double trackWidth = ActualWidth - THUMB_WIDTH; 
             // In a control narrower than a thumb plus one pixel, nothing is positioned or
             // clamped.
             if (trackWidth < 1) return;

             // Clamp values
             if (MinValue < 0) MinValue = 0;
             if (MaxValue > 1) MaxValue = 1;
             if (MaxValue < 0) MaxValue = 0;
             if (MinValue > MaxValue) MinValue = MaxValue;

             // Width 224 leaves a track of 200, so MinValue 0.25 sits at 50 px.
             double minPos = MinValue * trackWidth;
             double maxPos = MaxValue * trackWidth;

             Canvas.SetLeft(MinThumb, minPos);
             Canvas.SetLeft(MaxThumb, maxPos);

             // Track
             Canvas.SetLeft(ActiveTrack, minPos);
             // The active track runs from the left edge of the lower thumb to the left edge of the
             // upper thumb.
             ActiveTrack.Width = Math.Max(0, (maxPos - minPos));

              // Tags
              MinThumb.Tag = $"{(int)(MinValue * 100)}";
              MaxThumb.Tag = $"{(int)(MaxValue * 100)}";
        }

        /// <summary>
        /// The new position is the thumb's current Canvas.Left plus the drag delta, clamped to the
        /// track and snapped to hundredths. On a 300 px track, position 100 gives 0.33.
        /// </summary>
        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var thumb = sender as Thumb;
            if (thumb == null) return;

            double trackWidth = ActualWidth - THUMB_WIDTH;
            if (trackWidth < 1) return;

            double currentPos = Canvas.GetLeft(thumb);
            double newPos = currentPos + e.HorizontalChange;

            if (newPos < 0) newPos = 0;
            if (newPos > trackWidth) newPos = trackWidth;

            // Convert to value
            double val = newPos / trackWidth;
            
            // Round to nearest step (0.01 = 1%)
            val = Math.Round(val, 2);

            // Thumbs never cross. Each stops at the other's value.
            if (thumb == MinThumb)
            {
                // Enforce Min <= Max
                if (val > MaxValue) val = MaxValue;
                MinValue = val;
            }
            else if (thumb == MaxThumb)
            {
                // Enforce Max >= Min
                if (val < MinValue) val = MinValue;
                MaxValue = val;
            }

            // Fire event
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Raised again when the drag ends, so listeners get the final value even when no delta
            // fired. During a drag they may see the same value twice.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
