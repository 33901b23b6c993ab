/*
 * Lets a ScrollViewer be scrolled vertically by dragging with the left mouse button, and sets
 * vertical touch panning while enabled. Per-viewer drag state lives in three private attached
 * properties: the press point, the vertical offset at press, and whether a drag has begun. A press
 * records that state, moves past a 10-pixel threshold start the drag and capture the mouse, and
 * each later move sets the offset from the press point. Button release, or leaving the viewer
 * without capture, ends the drag through StopDragging.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OverlayApp.Helpers
{
    public class TouchScroll
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool),
                typeof(TouchScroll),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
        public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

        private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-ScrollViewer targets accept the value but get no behaviour.
            if (d is ScrollViewer scrollViewer)
            {
                if ((bool)e.NewValue)
                {
                    // Touch panning is handled by the viewer itself; the mouse handlers below add
                    // the same drag for the mouse.
                    scrollViewer.PanningMode = PanningMode.VerticalOnly;
                    scrollViewer.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove += OnPreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
                    scrollViewer.MouseLeave += OnMouseLeave;
                }
                else
                {
                    // Disabling sets PanningMode to None rather than restoring any earlier value.
                    scrollViewer.PanningMode = PanningMode.None;
                    scrollViewer.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove -= OnPreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
                    scrollViewer.MouseLeave -= OnMouseLeave;
                }
            }
        }

        private static readonly DependencyProperty StartPointProperty =
            DependencyProperty.RegisterAttached("StartPoint", typeof(Point), typeof(TouchScroll), new PropertyMetadata(new Point()));
        
        private static readonly DependencyProperty StartOffsetProperty =
            DependencyProperty.RegisterAttached("StartOffset", typeof(double), typeof(TouchScroll), new PropertyMetadata(0.0));

        private static readonly DependencyProperty IsDraggingProperty =
            DependencyProperty.RegisterAttached("IsDragging", typeof(bool), typeof(TouchScroll), new PropertyMetadata(false));

        private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                scrollViewer.SetValue(StartPointProperty, e.GetPosition(scrollViewer));
                scrollViewer.SetValue(StartOffsetProperty, scrollViewer.VerticalOffset);
                // Each press starts undecided; only movement past the threshold turns it into a
                // drag, so short clicks still reach child controls.
                scrollViewer.SetValue(IsDraggingProperty, false);
            }
        }

        private static void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer && e.LeftButton == MouseButtonState.Pressed)
            {
                // Another element holding capture (for example a child control mid-drag) keeps its
                // own gesture, and the viewer does not scroll.
                if (Mouse.Captured != null && Mouse.Captured != scrollViewer) return;

                var currentPoint = e.GetPosition(scrollViewer);
                var startPoint = (Point)scrollViewer.GetValue(StartPointProperty);
                
                // Deltas are measured from the press point, not the previous move, so the offset
                // is always absolute and does not drift.
                double deltaY = startPoint.Y - currentPoint.Y;
                double deltaX = startPoint.X - currentPoint.X;
                
                bool isDragging = (bool)scrollViewer.GetValue(IsDraggingProperty);
                
                // Either axis past 10 px starts the drag, but only the vertical delta scrolls.
                // Example: press at Y=200 with offset 50, move to Y=189: deltaY=11, drag starts
                // and the offset jumps to 61, the first 10 px included.
                if (!isDragging && (Math.Abs(deltaY) > 10 || Math.Abs(deltaX) > 10))
                {
                    isDragging = true;
                    scrollViewer.SetValue(IsDraggingProperty, true);
                    // Capture keeps move and release events arriving here even when the pointer
                    // leaves the viewer.
                    scrollViewer.CaptureMouse();
                    scrollViewer.Cursor = Cursors.Hand;
                }
                
                if (isDragging)
                {
                    double startOffset = (double)scrollViewer.GetValue(StartOffsetProperty);
                    // Moving the pointer up (positive deltaY) raises the offset;
                    // ScrollToVerticalOffset limits values to the scrollable range.
                    scrollViewer.ScrollToVerticalOffset(startOffset + deltaY);
                }
            }
        }

        private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
             if (sender is ScrollViewer scrollViewer)
             {
                 StopDragging(scrollViewer);
             }
        }

        private static void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // While captured the drag continues outside the viewer; only an uncaptured leave stops
            // it.
            if (sender is ScrollViewer scrollViewer && !scrollViewer.IsMouseCaptured)
            {
                StopDragging(scrollViewer);
            }
        }

        private static void StopDragging(ScrollViewer scrollViewer)
        {
             // Does nothing for plain clicks, so capture and cursor are only touched when a drag
             // actually began.
             if ((bool)scrollViewer.GetValue(IsDraggingProperty))
             {
                 scrollViewer.SetValue(IsDraggingProperty, false);
                 scrollViewer.ReleaseMouseCapture();
                 scrollViewer.Cursor = Cursors.Arrow; 
             }
        }
    }
}
