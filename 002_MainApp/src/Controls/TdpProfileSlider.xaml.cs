using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MainApp.Controls
{
    /// <summary>
    /// Edits the STAPM, slow, fast and APU ratios of the TdpProfileConfig that is its DataContext.
    /// The slow ratio can be changed only while IsSlowEditable is set.
    /// </summary>
    public partial class TdpProfileSlider : UserControl
    {
        public static readonly DependencyProperty IsSlowEditableProperty =
            DependencyProperty.Register("IsSlowEditable", typeof(bool), typeof(TdpProfileSlider),
                new PropertyMetadata(false, (d, e) => ((TdpProfileSlider)d).SlowSlider.IsEnabled = (bool)e.NewValue));

        public bool IsSlowEditable
        {
            get => (bool)GetValue(IsSlowEditableProperty);
            set => SetValue(IsSlowEditableProperty, value);
        }

        /// <summary>Raised when any ratio moves, after the profile holds the new value.</summary>
        public event RoutedPropertyChangedEventHandler<double>? ValueChanged;

        public TdpProfileSlider()
        {
            InitializeComponent();
        }

        private void Ratio_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The profile is written first, so handlers read the new ratio from it.
            BindingOperations.GetBindingExpression((Slider)sender, Slider.ValueProperty)?.UpdateSource();
            ValueChanged?.Invoke(this, e);
        }
    }
}
