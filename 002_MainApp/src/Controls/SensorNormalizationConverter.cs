using System;
using System.Globalization;
using System.Windows.Data;

namespace MainApp.Controls
{
    /// <summary>
    /// The values are the sensor value and the container size. The parameter selects the output.
    /// </summary>
    public class SensorNormalizationConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0]: CurrentValue (double)
            // values[1]: ContainerSize (double) - e.g., Height for vertical bar, Width for horizontal

            if (values.Length < 2 || !(values[0] is double val) || !(values[1] is double size))
                return 0.0;

            string mode = parameter as string;

            if (mode == "Position")
            {
                // Normalize -1..1 -> 0..size
                // Also shift so it centers on the indicator (assuming indicator is ~10px)
                // Indicator left/top should be (ValuePosition) - (IndicatorSize/2)

                // Scale
                double pos = (val + 1.0) / 2.0 * size;

                // If Indicator is 10x10 and Canvas is large:
                // Left = PercentPos - 5

                if (size < 10) return 0.0;
                // Example: with size 200, val 0 gives 95, val -1 clamps to 0 and val 1 clamps to
                // 190. The size < 10 guard matters because Math.Clamp throws when the maximum is
                // below the minimum.
                return Math.Clamp(pos - 5, 0, size - 10);
            }
            else if (mode == "BarWidth")
            {
                // Normalize -1..1 -> 0..(Size/2)

                return Math.Abs(val) * (size / 2.0);
            }

            // A null or unknown mode yields 0.
            return 0.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // This converter supports one-way bindings only.
            throw new NotSupportedException();
        }
    }
}
