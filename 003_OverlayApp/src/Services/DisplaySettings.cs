/*
 * Settings holder for display options, with defaults such as a 60 FPS limit, brightness 50, Native
 * scaling, and Magpie Lanczos at Balanced quality; FPS limiting and both Magpie toggles start
 * disabled.
 */
namespace OverlayApp.Services
{
    public class DisplaySettings
    {
        public bool IsFpsLimitEnabled { get; set; }
        public int FpsLimit { get; set; } = 60;
        public int Brightness { get; set; } = 50;
        public int Sharpness { get; set; } = 0;
        public int ColorTemperature { get; set; } = 0;
        public string ScalingMode { get; set; } = "Native";
        public bool IsMagpieScalingEnabled { get; set; }
        public bool IsMagpie3DModeEnabled { get; set; }
        public string MagpieScaleMode { get; set; } = "Lanczos";
        public string MagpieQuality { get; set; } = "Balanced";
        public bool AutoDimming { get; set; } = false;
    }
}
