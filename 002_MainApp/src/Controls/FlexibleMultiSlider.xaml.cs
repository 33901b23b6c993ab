using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MainApp.Controls
{
    /// <summary>
    /// One track with up to four independent thumbs, Value1..Value4. A value left unset (NaN) has
    /// no thumb. Values set from code are kept as given; a drag keeps its thumb within
    /// Minimum..Maximum. Any value change raises ValuesChanged.
    /// </summary>
    public partial class FlexibleMultiSlider : UserControl
    {
        private const double THUMB_WIDTH = 18;

        public static readonly DependencyProperty MinimumProperty = Register("Minimum", 0.0);
        public static readonly DependencyProperty MaximumProperty = Register("Maximum", 100.0);
        public static readonly DependencyProperty Value1Property = Register("Value1", double.NaN);
        public static readonly DependencyProperty Value2Property = Register("Value2", double.NaN);
        public static readonly DependencyProperty Value3Property = Register("Value3", double.NaN);
        public static readonly DependencyProperty Value4Property = Register("Value4", double.NaN);

        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public double Value1 { get => (double)GetValue(Value1Property); set => SetValue(Value1Property, value); }
        public double Value2 { get => (double)GetValue(Value2Property); set => SetValue(Value2Property, value); }
        public double Value3 { get => (double)GetValue(Value3Property); set => SetValue(Value3Property, value); }
        public double Value4 { get => (double)GetValue(Value4Property); set => SetValue(Value4Property, value); }

        public event EventHandler? ValuesChanged;

        public FlexibleMultiSlider()
        {
            InitializeComponent();
        }

        private static DependencyProperty Register(string name, double defaultValue) =>
            DependencyProperty.Register(name, typeof(double), typeof(FlexibleMultiSlider),
                new PropertyMetadata(defaultValue, OnPropertyChanged));

        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var slider = (FlexibleMultiSlider)d;
            slider.UpdateVisuals();
            if (e.Property != MinimumProperty && e.Property != MaximumProperty)
                slider.ValuesChanged?.Invoke(slider, EventArgs.Empty);
        }

        private void TrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVisuals();

        private double TrackLength => TrackCanvas.ActualWidth - THUMB_WIDTH;

        private void UpdateVisuals()
        {
            Track.Width = Math.Max(0, TrackCanvas.ActualWidth);
            Place(Thumb1, Value1);
            Place(Thumb2, Value2);
            Place(Thumb3, Value3);
            Place(Thumb4, Value4);
        }

        private void Place(Thumb thumb, double value)
        {
            thumb.Visibility = double.IsNaN(value) ? Visibility.Collapsed : Visibility.Visible;
            if (double.IsNaN(value)) return;
            Canvas.SetLeft(thumb, SliderScale.ToPosition(value, Minimum, Maximum, TrackLength));
            thumb.Tag = value.ToString("0.#");
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender == Thumb1) Value1 = SliderScale.Move(Value1, e.HorizontalChange, Minimum, Maximum, TrackLength);
            else if (sender == Thumb2) Value2 = SliderScale.Move(Value2, e.HorizontalChange, Minimum, Maximum, TrackLength);
            else if (sender == Thumb3) Value3 = SliderScale.Move(Value3, e.HorizontalChange, Minimum, Maximum, TrackLength);
            else if (sender == Thumb4) Value4 = SliderScale.Move(Value4, e.HorizontalChange, Minimum, Maximum, TrackLength);
        }
    }
}
