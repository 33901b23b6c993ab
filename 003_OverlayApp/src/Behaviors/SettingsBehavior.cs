/*
 * Attached properties that pass user edits in check boxes, sliders, combo boxes and text boxes on
 * to UnifiedSettingsManager.Instance.SaveSetting. Setting SettingType to a non-null value
 * subscribes the control's change event. Each handler reads SettingType and PropertyPath from the
 * control when the event fires and saves nothing if either is empty. IsUpdating set true on a
 * control suppresses saving, so code that writes control values can set it to keep those writes
 * from being saved back. Slider changes are debounced through one shared timer, and only the last
 * slider moved within 500 ms is saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OverlayApp.Services;

namespace OverlayApp.Behaviors
{
    /// <summary>
    /// 设置控件附加行为 - 自动绑定控件值变更到 UnifiedSettingsManager
    /// </summary>
    public static class SettingsBehavior
    {
        public static readonly DependencyProperty SettingTypeProperty =
            DependencyProperty.RegisterAttached("SettingType", typeof(string), typeof(SettingsBehavior),
                new PropertyMetadata(null, OnSettingTypeChanged));

        public static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(SettingsBehavior),
                new PropertyMetadata(false));

        public static readonly DependencyProperty PropertyPathProperty =
            DependencyProperty.RegisterAttached("PropertyPath", typeof(string), typeof(SettingsBehavior));

        public static string GetSettingType(DependencyObject obj) => (string)obj.GetValue(SettingTypeProperty);
        public static void SetSettingType(DependencyObject obj, string value) => obj.SetValue(SettingTypeProperty, value);

        public static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);
        public static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

        public static string GetPropertyPath(DependencyObject obj) => (string)obj.GetValue(PropertyPathProperty);
        public static void SetPropertyPath(DependencyObject obj, string value) => obj.SetValue(PropertyPathProperty, value);

        private static void OnSettingTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null value returns early, so only a non-null SettingType subscribes anything;
            // PropertyPath may be set before or after, since it is read only when an event fires.
            if (e.NewValue is null) return;

            // Only these four control types are wired; on any other element SettingType has no
            // effect.
            if (d is CheckBox chk)
            {
                chk.Checked += OnControlValueChanged;
                chk.Unchecked += OnControlValueChanged;
            }
            else if (d is Slider slider)
            {
                slider.ValueChanged += OnSliderValueChanged;
            }
            else if (d is ComboBox combo)
            {
                combo.SelectionChanged += OnComboBoxSelectionChanged;
            }
            else if (d is TextBox textBox)
            {
                textBox.TextChanged += OnTextBoxTextChanged;
            }
        }

        private static void OnControlValueChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not DependencyObject control) return;

            var settingType = GetSettingType(control);
            var propertyPath = GetPropertyPath(control);
            if (string.IsNullOrEmpty(settingType) || string.IsNullOrEmpty(propertyPath)) return;

            // Only a CheckBox produces a value here, and an indeterminate IsChecked (null) is
            // saved as false.
            object? value = sender switch
            {
                CheckBox chk => chk.IsChecked ?? false,
                _ => null
            };

            SaveSetting(control, settingType, propertyPath, value);
        }

        /// <summary>
        /// 防抖定时器 - 避免滑块拖动时频繁保存
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer? _sliderDebounceTimer;
        /// <summary>
        /// One slot for all sliders: if a second slider changes within the interval, it replaces
        /// the first and only the second is saved.
        /// </summary>
        private static Slider? _pendingSlider;

        private static void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (sender is not Slider slider) return;
            // Checking IsUpdating here keeps programmatic changes from starting the timer;
            // SaveSetting checks it again when the timer fires.
            if (GetIsUpdating(slider)) return;

            _pendingSlider = slider;

            // The timer and its Tick handler are created once, on the first slider change, and
            // reused after that.
            if (_sliderDebounceTimer == null)
            {
                _sliderDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                _sliderDebounceTimer.Tick += (s, args) =>
                {
                    // Stopping on the first Tick makes the timer one-shot, so each burst of
                    // changes saves once.
                    _sliderDebounceTimer.Stop();
                    if (_pendingSlider != null)
                    {
                        var sType = GetSettingType(_pendingSlider);
                        var pPath = GetPropertyPath(_pendingSlider);
                        if (!string.IsNullOrEmpty(sType) && !string.IsNullOrEmpty(pPath))
                        {
                            // The value is truncated to int, so 12.7 is saved as 12.
                            SaveSetting(_pendingSlider, sType, pPath, (int)_pendingSlider.Value);
                        }
                    }
                };
            }

            // Restarting resets the countdown: drag events every 50 ms keep pushing the save back
            // until 500 ms after the last one.
            _sliderDebounceTimer.Stop();
            _sliderDebounceTimer.Start();
        }

        private static void OnComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo) return;
            var settingType = GetSettingType(combo);
            var propertyPath = GetPropertyPath(combo);
            if (string.IsNullOrEmpty(settingType) || string.IsNullOrEmpty(propertyPath)) return;

            // Only ComboBoxItem selections are saved, using the text of their Content; items of
            // any other type are ignored.
            if (combo.SelectedItem is not ComboBoxItem item) return;
            string? value = item?.Content?.ToString();
            SaveSetting(combo, settingType, propertyPath, value);
        }

        private static void OnTextBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            var settingType = GetSettingType(textBox);
            var propertyPath = GetPropertyPath(textBox);
            if (string.IsNullOrEmpty(settingType) || string.IsNullOrEmpty(propertyPath)) return;

            // Saves on every text change with no debounce, so typing "abc" makes three saves.
            SaveSetting(textBox, settingType, propertyPath, textBox.Text);
        }

        private static void SaveSetting(DependencyObject control, string settingType, string propertyPath, object? value)
        {
            try
            {
                // Because this check sits inside the try, any exception, including one thrown by
                // the manager, is swallowed; a null Instance skips the save.
                if (GetIsUpdating(control)) return;
                UnifiedSettingsManager.Instance?.SaveSetting(settingType, propertyPath, value);
            }
            catch (Exception)
            {
                // Silent failure
            }
        }
    }
}
