/*
 * Attached FixTouch property that lets a Slider placed inside a ScrollViewer be dragged by touch.
 * Setting it true on a Slider subscribes three touch handlers and setting it false removes them;
 * on other elements it does nothing. On touch down, panning is turned off on the nearest ancestor
 * ScrollViewer so the gesture reaches the slider. Touch up or touch leave set panning to
 * VerticalOnly and release the slider's first captured touch.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OverlayApp.Behaviors
{
    /// <summary>
    /// 滑块触控增强行为 - 修复触屏显示器上无法拖动滑块的问题
    /// 使用方式: Behaviors:SliderTouchBehavior.FixTouch="True"
    /// </summary>
    public class SliderTouchBehavior
    {
        public static readonly DependencyProperty FixTouchProperty =
            DependencyProperty.RegisterAttached(
                "FixTouch",
                typeof(bool),
                typeof(SliderTouchBehavior),
                new PropertyMetadata(false, OnFixTouchChanged));

        public static bool GetFixTouch(DependencyObject obj)
        {
            return (bool)obj.GetValue(FixTouchProperty);
        }

        public static void SetFixTouch(DependencyObject obj, bool value)
        {
            obj.SetValue(FixTouchProperty, value);
        }

        private static void OnFixTouchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Slider slider)
            {
                // WPF calls this only when the value actually changes, so setting true twice does
                // not subscribe the handlers twice.
                if ((bool)e.NewValue)
                {
                    // 启用触控修复
                    slider.PreviewTouchDown += Slider_PreviewTouchDown;
                    slider.PreviewTouchUp += Slider_PreviewTouchUp;
                    slider.TouchLeave += Slider_TouchLeave;
                }
                else
                {
                    // 禁用触控修复
                    slider.PreviewTouchDown -= Slider_PreviewTouchDown;
                    slider.PreviewTouchUp -= Slider_PreviewTouchUp;
                    slider.TouchLeave -= Slider_TouchLeave;
                }
            }
        }

        private static void Slider_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            if (sender is Slider slider)
            {
                // 触控按下时暂时禁用父级滚动
                var scrollViewer = FindParent<ScrollViewer>(slider);
                if (scrollViewer != null)
                {
                    // Only the nearest ScrollViewer is changed; any outer ScrollViewers keep their
                    // panning.
                    scrollViewer.PanningMode = PanningMode.None;
                }
            }
        }

        private static void Slider_PreviewTouchUp(object sender, TouchEventArgs e)
        {
            RestorePanning(sender);
        }

        private static void Slider_TouchLeave(object sender, TouchEventArgs e)
        {
            RestorePanning(sender);
        }

        private static void RestorePanning(object sender)
        {
            if (sender is Slider slider)
            {
                var scrollViewer = FindParent<ScrollViewer>(slider);
                if (scrollViewer != null)
                {
                    // Panning is set to VerticalOnly whatever mode the ScrollViewer had before
                    // touch down.
                    scrollViewer.PanningMode = PanningMode.VerticalOnly;
                }

                // 释放触控捕获
                var capturedTouch = slider.TouchesCaptured.FirstOrDefault();
                if (capturedTouch != null)
                {
                    slider.ReleaseTouchCapture(capturedTouch);
                }
            }
        }

        /// <summary>
        /// Walks up the visual parents recursively and returns the closest ancestor of type T, not
        /// counting the child itself, or null once the root is passed.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null) return null;

            if (parentObject is T parent)
            {
                return parent;
            }

            return FindParent<T>(parentObject);
        }
    }
}
