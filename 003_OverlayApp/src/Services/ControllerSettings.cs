/*
 * Settings holder for controller options; every value starts at zero, false or empty until set.
 */
using System.Text.Json;
using System.Timers;

namespace OverlayApp.Services
{
    public class ControllerSettings
    {
        public int HapticsIntensity { get; set; } = 0;
        public bool SteamInputEnabled { get; set; } = false;
        public bool RumbleEnabled { get; set; } = false;
        public string ActiveLayout { get; set; } = "";
    }
}
