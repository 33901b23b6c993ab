/*
 * Switches marked controls between a game-profile brush (gold unless replaced) and a default
 * brush, based on one static mode flag. Setting EnableFeedback true applies the current mode at
 * once and again each time the element loads. UpdateAllControls sets the flag and walks the visual
 * tree, recoloring every element that has EnableFeedback true. SetGameProfileMode and
 * SetGameProfileBrush change only static state, so controls see the change on their next
 * UpdateVisualState call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OverlayApp.Behaviors
{
    /// <summary>
    /// 视觉反馈行为 - 实现分层的配色管理和游戏配置文件标识
    /// 使用方式: Behaviors:VisualFeedbackBehavior.EnableFeedback="True"
    /// </summary>
    public static class VisualFeedbackBehavior
    {
        // 静态字段：游戏配置模式标志
        private static bool _isGameProfileMode = false;
        
        // 静态字段：游戏配置颜色和默认颜色
        private static Brush _gameProfileBrush = new SolidColorBrush(Colors.Gold);
        /// <summary>
        /// Taken from the first TextBlock that enables feedback and shared by every element after
        /// that; until one does, White is used in its place.
        /// </summary>
        private static Brush _defaultBrush = null!;

        public static readonly DependencyProperty EnableFeedbackProperty =
            DependencyProperty.RegisterAttached(
                "EnableFeedback",
                typeof(bool),
                typeof(VisualFeedbackBehavior),
                new PropertyMetadata(false, OnEnableFeedbackChanged));

        public static bool GetEnableFeedback(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableFeedbackProperty);
        }

        public static void SetEnableFeedback(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableFeedbackProperty, value);
        }

        /// <summary>
        /// 设置游戏配置文件模式标志
        /// </summary>
        public static void SetGameProfileMode(bool isGameProfile)
        {
            _isGameProfileMode = isGameProfile;
        }

        /// <summary>
        /// 设置游戏配置文件时使用的颜色画刷
        /// </summary>
        public static void SetGameProfileBrush(Brush brush)
        {
            _gameProfileBrush = brush;
        }

        private static void OnEnableFeedbackChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // 安全的类型转换
            if (!(e.NewValue is bool newValue)) return;
            
            // Only a true value acts; setting false leaves the current colors and the Loaded
            // handler as they are.
            if (newValue && d is FrameworkElement element)
            {
                // 保存默认颜色
                if (_defaultBrush == null && element is TextBlock textBlock)
                {
                    _defaultBrush = textBlock.Foreground;
                }

                // 立即应用当前配置文件状态
                UpdateVisualState(element, _isGameProfileMode);

                // 监听 Loaded 事件以确保在控件加载完成后再次应用状态
                element.Loaded += (s, args) =>
                {
                    // Loaded can fire again when the element is added back to the tree, so this
                    // reapplies the mode stored at that time, for example gold after
                    // UpdateAllControls(root, true).
                    UpdateVisualState(element, _isGameProfileMode);
                };
            }
        }

        /// <summary>
        /// 根据游戏模式状态更新控件的视觉样式
        /// </summary>
        public static void UpdateVisualState(FrameworkElement element, bool isGameProfile)
        {
            // Non-game mode uses the captured default brush, or White if no TextBlock has supplied
            // one yet.
            Brush targetBrush = isGameProfile 
                ? _gameProfileBrush 
                : (_defaultBrush ?? Brushes.White);

            // 根据控件类型设置样式
            if (element is TextBlock textBlock)
            {
                // 标题文字样式
                textBlock.Foreground = targetBrush;
            }
            else if (element is Slider slider)
            {
                // 滑块样式 - 更改手柄 (Thumb) 背景色
                // 使用局部 Resource 键 SliderThumbFillBrush
                if (element.Resources.Contains("SliderThumbFillBrush"))
                {
                    // Sliders are recolored only when the slider itself holds a local
                    // SliderThumbFillBrush resource, and in default mode this branch uses White
                    // rather than the captured default brush.
                    element.Resources["SliderThumbFillBrush"] = 
                        isGameProfile ? _gameProfileBrush : Brushes.White;
                }
            }
            else if (element is Control control)
            {
                // 通用控件样式
                control.Foreground = targetBrush;
            }
        }

        /// <summary>
        /// 批量应用视觉反馈到控件树
        /// </summary>
        public static void UpdateAllControls(DependencyObject root, bool isGameProfile)
        {
            // Setting the shared flag first means elements that load later also pick up this mode
            // through their Loaded handler.
            _isGameProfileMode = isGameProfile;
            
            if (root is FrameworkElement element && GetEnableFeedback(element))
            {
                UpdateVisualState(element, isGameProfile);
            }

            // 递归遍历子元素
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            // Recursion reaches every visual descendant of root; elements not yet in the visual
            // tree are skipped here but get the stored mode when they load.
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                UpdateAllControls(child, isGameProfile);
            }
        }
    }
}
