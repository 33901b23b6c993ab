/*
 * Exposes a card's title, description, value and slider range and step settings as dependency
 * properties. When Value changes, OnValueChanged first passes the old and new values through the
 * ValueChanged event. It then rebuilds ValueText by applying StringFormat to the new value,
 * falling back to the value's plain ToString when the format cannot be applied. The defaults are a
 * 0 to 100 range, steps of 1 and 10, no snapping and a "{0}" format.
 */
using System.Windows;
using System.Windows.Controls;

namespace MainApp.Controls
{
    public partial class SliderSettingsCard : UserControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(SliderSettingsCard), new PropertyMetadata(""));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(SliderSettingsCard), new PropertyMetadata(""));

        /// <summary>
        /// OnValueChanged runs on every change of Value, from a binding or code, to raise
        /// ValueChanged and refresh ValueText.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(SliderSettingsCard),
                new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// Rebuilt from Value in UpdateValueText. The property callback runs only on a change, so
        /// this stays at its empty default until Value first moves away from 0.
        /// </summary>
        public static readonly DependencyProperty ValueTextProperty =
            DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(SliderSettingsCard), new PropertyMetadata(""));

        /// <summary>
        /// A composite format string passed to string.Format; for example "{0:F1} %" turns 12.34
        /// into "12.3 %".
        /// </summary>
        public static readonly DependencyProperty StringFormatProperty =
            DependencyProperty.Register(nameof(StringFormat), typeof(string), typeof(SliderSettingsCard), new PropertyMetadata("{0}"));

        /// <summary>
        /// Minimum and Maximum default to a 0 to 100 range.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(SliderSettingsCard), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(SliderSettingsCard), new PropertyMetadata(100.0));

        public static readonly DependencyProperty TickFrequencyProperty =
            DependencyProperty.Register(nameof(TickFrequency), typeof(double), typeof(SliderSettingsCard), new PropertyMetadata(1.0));

        public static readonly DependencyProperty IsSnapToTickEnabledProperty =
            DependencyProperty.Register(nameof(IsSnapToTickEnabled), typeof(bool), typeof(SliderSettingsCard), new PropertyMetadata(false));

        /// <summary>
        /// SmallChange and LargeChange default to 1 and 10.
        /// </summary>
        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(SliderSettingsCard), new PropertyMetadata(1.0));

        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register(nameof(LargeChange), typeof(double), typeof(SliderSettingsCard), new PropertyMetadata(10.0));

        /// <summary>
        /// A plain CLR event, not a routed one: only handlers attached directly to this card
        /// receive it, with the card as sender.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        public SliderSettingsCard()
        {
            InitializeComponent();
        }

        // --- Properties ---

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set { SetValue(DescriptionProperty, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        /// <summary>
        /// Listeners are invoked before ValueText is refreshed, so a handler that reads ValueText
        /// still sees the previous text.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (SliderSettingsCard)d;
            control.ValueChanged?.Invoke(control, new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue));
            control.UpdateValueText();
        }

        public string ValueText
        {
            get { return (string)GetValue(ValueTextProperty); }
            set { SetValue(ValueTextProperty, value); }
        }

        public string StringFormat
        {
            get { return (string)GetValue(StringFormatProperty); }
            set { SetValue(StringFormatProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double TickFrequency
        {
            get { return (double)GetValue(TickFrequencyProperty); }
            set { SetValue(TickFrequencyProperty, value); }
        }

        public bool IsSnapToTickEnabled
        {
            get { return (bool)GetValue(IsSnapToTickEnabledProperty); }
            set { SetValue(IsSnapToTickEnabledProperty, value); }
        }

        public double SmallChange
        {
            get { return (double)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }

        public double LargeChange
        {
            get { return (double)GetValue(LargeChangeProperty); }
            set { SetValue(LargeChangeProperty, value); }
        }

        // --- Events & Methods ---

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// string.Format throws FormatException for a malformed format or one that refers to a
        /// missing argument such as "{1}". The catch then shows Value.ToString() in the current
        /// culture.
        /// </summary>
        private void UpdateValueText()
        {
            try
            {
                ValueText = string.Format(StringFormat, Value);
            }
            catch
            {
                ValueText = Value.ToString();
            }
        }
    }
}
