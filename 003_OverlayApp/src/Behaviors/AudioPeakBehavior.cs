/*
 * Declares an attached double property, PeakValue, defaulting to 0.0, that any DependencyObject
 * can carry and be bound to; this class neither reads the value nor reacts when it changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace OverlayApp.Behaviors
{
    public static class AudioPeakBehavior
    {
        /// <summary>
        /// 标记峰值属性（用于绑定）
        /// </summary>
        public static readonly DependencyProperty PeakValueProperty =
            DependencyProperty.RegisterAttached(
                "PeakValue",
                typeof(double),
                typeof(AudioPeakBehavior),
                new PropertyMetadata(0.0));

        /// <summary>
        /// Casts the stored object straight to double, which relies on the property being
        /// registered with type double.
        /// </summary>
        public static double GetPeakValue(DependencyObject obj)
        {
            return (double)obj.GetValue(PeakValueProperty);
        }

        public static void SetPeakValue(DependencyObject obj, double value)
        {
            obj.SetValue(PeakValueProperty, value);
        }

    }
}
