/*
 * Attached boolean properties that, once set true on a button, toggle button or slider, hook
 * handlers that ask App.SoundManager to play a click, toggle or slider sound. The sound calls use
 * a null-conditional, so nothing plays while no sound manager is set. Each change callback first
 * removes its handler and re-adds it only for true, so a control never holds the same handler
 * twice. Because ToggleButton derives from ButtonBase, a toggle with both PlayClickSound and
 * PlayToggleSound set plays both sounds on one click. Sliders take two steps: the value is stored
 * at left-button press and compared with the value at release.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OverlayApp.Helpers
{
    public static class SoundBehaviors
    {
        public static readonly DependencyProperty PlayClickSoundProperty =
            DependencyProperty.RegisterAttached("PlayClickSound", typeof(bool), typeof(SoundBehaviors), new PropertyMetadata(false, OnPlayClickSoundChanged));

        public static bool GetPlayClickSound(DependencyObject obj) => (bool)obj.GetValue(PlayClickSoundProperty);
        public static void SetPlayClickSound(DependencyObject obj, bool value) => obj.SetValue(PlayClickSoundProperty, value);

        private static void OnPlayClickSoundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Any other element type accepts the value but gets no handler.
            if (d is ButtonBase button)
            {
                // Removing before adding keeps exactly one subscription, and leaves none when the
                // new value is false.
                button.Click -= Button_Click;
                if ((bool)e.NewValue)
                {
                    button.Click += Button_Click;
                }
            }
        }

        private static void Button_Click(object sender, RoutedEventArgs e)
        {
            // Clicks on elements that are not loaded play nothing.
            if (sender is FrameworkElement fe && fe.IsLoaded)
                App.SoundManager?.PlayClick();
        }

        public static readonly DependencyProperty PlayToggleSoundProperty =
            DependencyProperty.RegisterAttached("PlayToggleSound", typeof(bool), typeof(SoundBehaviors), new PropertyMetadata(false, OnPlayToggleSoundChanged));

        public static bool GetPlayToggleSound(DependencyObject obj) => (bool)obj.GetValue(PlayToggleSoundProperty);
        public static void SetPlayToggleSound(DependencyObject obj, bool value) => obj.SetValue(PlayToggleSoundProperty, value);

        private static void OnPlayToggleSoundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ToggleButton toggle)
            {
                // Same remove-then-add pattern as for buttons, so toggling the property back and
                // forth never stacks handlers.
                toggle.Click -= Toggle_Click;
                if ((bool)e.NewValue)
                {
                    toggle.Click += Toggle_Click;
                }
            }
        }

        private static void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // ToggleButton flips IsChecked before raising Click, so this reads the new state; an
            // indeterminate (null) state counts as unchecked.
            if (sender is ToggleButton toggle && toggle.IsLoaded)
                App.SoundManager?.PlayToggle(toggle.IsChecked == true);
        }

        public static readonly DependencyProperty PlaySliderSoundProperty =
            DependencyProperty.RegisterAttached("PlaySliderSound", typeof(bool), typeof(SoundBehaviors), new PropertyMetadata(false, OnPlaySliderSoundChanged));

        /// <summary>
        /// Per-slider scratch value holding Value at press time; it defaults to 0.0, so a release
        /// with no recorded press compares against 0.
        /// </summary>
        private static readonly DependencyProperty InitialValueProperty =
            DependencyProperty.RegisterAttached("InitialValue", typeof(double), typeof(SoundBehaviors), new PropertyMetadata(0.0));

        public static bool GetPlaySliderSound(DependencyObject obj) => (bool)obj.GetValue(PlaySliderSoundProperty);
        public static void SetPlaySliderSound(DependencyObject obj, bool value) => obj.SetValue(PlaySliderSoundProperty, value);

        private static void OnPlaySliderSoundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Slider slider)
            {
                // Both mouse handlers are removed together so a slider never keeps just one half
                // of the press/release pair.
                slider.PreviewMouseLeftButtonDown -= Slider_DragStarted;
                slider.PreviewMouseLeftButtonUp -= Slider_DragCompleted;
                if ((bool)e.NewValue)
                {
                    // The Preview (tunneling) events fire before the slider handles the press, so
                    // the stored value is the one from before any click-to-move change.
                    slider.PreviewMouseLeftButtonDown += Slider_DragStarted;
                    slider.PreviewMouseLeftButtonUp += Slider_DragCompleted;
                }
            }
        }

        private static void Slider_DragStarted(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
                slider.SetValue(InitialValueProperty, slider.Value);
        }

        private static void Slider_DragCompleted(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is Slider slider)
            {
                double initial = (double)slider.GetValue(InitialValueProperty);
                // PlaySlider gets the value from before and after the gesture, e.g. 0.2 then 0.8
                // after a drag.
                App.SoundManager?.PlaySlider(initial, slider.Value);
            }
        }
    }
}
