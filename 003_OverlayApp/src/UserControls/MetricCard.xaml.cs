/*
 * Backs a card control whose title, second title, value text, indicator brush and icon are WPF
 * dependency properties. Pages can set or bind them, and the card's XAML, loaded by
 * InitializeComponent, displays whatever the properties currently hold.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OverlayApp.UserControls
{
    /// <summary>
    /// A small card showing one metric: a title, an optional second title and icon, the value, and
    /// a coloured indicator bar the pages set from the value's range.
    /// </summary>
    public partial class MetricCard : UserControl
    {
        /// <summary>
        /// Each registration names its wrapper through nameof, so renaming a wrapper keeps the two
        /// in step. The metadata default is what a card shows before any page sets a value.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(MetricCard), new PropertyMetadata(""));
        public static readonly DependencyProperty SecondaryTitleProperty =
            DependencyProperty.Register(nameof(SecondaryTitle), typeof(string), typeof(MetricCard), new PropertyMetadata(""));
        /// <summary>
        /// The value starts as "--", so a card shows a placeholder rather than a number until its
        /// first reading is set.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(MetricCard), new PropertyMetadata("--"));
        /// <summary>
        /// The indicator stays gray until a page assigns a brush for the value's range.
        /// </summary>
        public static readonly DependencyProperty IndicatorBrushProperty =
            DependencyProperty.Register(nameof(IndicatorBrush), typeof(Brush), typeof(MetricCard), new PropertyMetadata(Brushes.Gray));
        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(MetricCard), new PropertyMetadata(null));

        /// <summary>
        /// The wrappers only call GetValue and SetValue. Bindings and styles write the dependency
        /// property directly, so logic added to these setters would not run for them.
        /// </summary>
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string SecondaryTitle { get => (string)GetValue(SecondaryTitleProperty); set => SetValue(SecondaryTitleProperty, value); }
        public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public Brush IndicatorBrush { get => (Brush)GetValue(IndicatorBrushProperty); set => SetValue(IndicatorBrushProperty, value); }
        /// <summary>
        /// IconSource defaults to null and its wrapper is nullable, so a card without an icon needs
        /// nothing set.
        /// </summary>
        public ImageSource? IconSource { get => (ImageSource?)GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }

        public MetricCard()
        {
            // Builds the card's visual tree from its XAML, so it must run before any named element
            // of that markup is used.
            InitializeComponent();
        }
    }
}
