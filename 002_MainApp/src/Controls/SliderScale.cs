using System;

namespace MainApp.Controls
{
    /// <summary>
    /// Maps values to pixel positions along a track and back, for the multi-thumb sliders and the
    /// load rules graph. Values past the range are pinned to its ends.
    /// </summary>
    public static class SliderScale
    {
        public static double ToPosition(double value, double minimum, double maximum, double trackLength)
        {
            if (maximum <= minimum || trackLength <= 0) return 0;
            double clamped = Math.Clamp(value, minimum, maximum);
            return (clamped - minimum) / (maximum - minimum) * trackLength;
        }

        /// <summary>
        /// The value a thumb at position stands for, after moving by delta pixels, pinned to the
        /// range. A track of 200 px over 0..100 turns a 20 px move into 10.
        /// </summary>
        public static double Move(double value, double deltaPixels, double minimum, double maximum, double trackLength)
        {
            if (maximum <= minimum || trackLength <= 0) return value;
            double moved = value + deltaPixels / trackLength * (maximum - minimum);
            return Math.Clamp(moved, minimum, maximum);
        }
    }
}
