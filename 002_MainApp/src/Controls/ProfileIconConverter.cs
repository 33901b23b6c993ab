/*
 * Turns a profile name into an emoji for display in a one-way WPF binding. Only the five fixed
 * names shown below get a glyph.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace MainApp.Controls
{
    public class ProfileIconConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values, null and any unmatched name fall through to the empty string. The
            // switch compares names exactly and is case-sensitive.
            if (value is string name)
            {
                switch (name)
                {
                    case "Super Eco": return "🍃"; // Leaf
                    case "Eco": return "🌱"; // Seedling
                    // The trailing U+FE0F variation selector asks text rendering to draw the scale
                    // symbol as a colour emoji rather than as plain text.
                    case "Balanced": return "⚖\uFE0F"; // Balanced
                    case "Performance": return "🎮"; // Gamepad
                    case "Turbo": return "🔥"; // Fire
                }
            }
            return ""; // Default
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws, so the converter works only in one-way bindings.
            throw new NotSupportedException();
        }
    }
}
