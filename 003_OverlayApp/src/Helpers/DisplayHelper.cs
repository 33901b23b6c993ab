/*
 * Reads Windows display modes for the monitor at a given position in Screen.AllScreens and returns
 * refresh rates in Hz. Both public methods follow the same steps: turn the index into a device
 * name, fill a DEVMODE through the user32 EnumDisplaySettings call, and return 60 when the index
 * is out of range, the call fails or an exception is thrown. GetMaxRefreshRate walks every
 * enumerated mode, while GetCurrentRefreshRate reads only the active one.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace OverlayApp.Helpers
{
    public static class DisplayHelper
    {
        /// <summary>
        /// The fields must follow the native structure's order and sizes exactly. Sequential layout
        /// with the Ansi charset makes each ByValTStr a fixed 32-byte inline buffer, and that is
        /// the size Marshal.SizeOf counts for dmSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            private const int CCHDEVICENAME = 32;
            private const int CCHFORMNAME = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        /// <summary>
        /// With no CharSet given, the import uses the default Ansi marshalling, which matches
        /// DEVMODE. The call returns false once modeNum goes past the last mode, and that is what
        /// ends the loop in GetMaxRefreshRate.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        /// <summary>
        /// When passed as modeNum, this asks for the mode currently in use instead of an enumerated
        /// index.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int ENUM_REGISTRY_SETTINGS = -2;

        /// <summary>
        /// Returns the highest dmDisplayFrequency found, and never less than 60. For example, modes
        /// at 60, 120 and 144 give 144, but modes only at 48 and 50 give 60, because the search
        /// starts from 60.
        /// </summary>
        public static int GetMaxRefreshRate(int monitorIndex)
        {
            try
            {
                var screens = Screen.AllScreens;
                if (monitorIndex >= 0 && monitorIndex < screens.Length)
                {
                    string deviceName = screens[monitorIndex].DeviceName;
                    DEVMODE vDevMode = new DEVMODE();
                    // The native call needs dmSize set to the managed structure's size before it
                    // fills in the rest.
                    vDevMode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                    int maxFreq = 60;

                    // Indexes 0, 1, 2 and so on are tried until the call returns false. The same
                    // vDevMode is overwritten on each pass, so only the running maximum is kept.
                    for (int i = 0; EnumDisplaySettings(deviceName, i, ref vDevMode); i++)
                    {
                        if (vDevMode.dmDisplayFrequency > maxFreq)
                        {
                            maxFreq = vDevMode.dmDisplayFrequency;
                        }
                    }
                    return maxFreq;
                }
            }
            catch (Exception) { }

            // Reached for an out-of-range index, when the loop never runs its return, or after an
            // exception is swallowed above.
            return 60;
        }

        /// <summary>
        /// Unlike GetMaxRefreshRate, a rate below 60 is returned as reported, so a 48 Hz mode gives
        /// 48.
        /// </summary>
        public static int GetCurrentRefreshRate(int monitorIndex)
        {
            try
            {
                var screens = Screen.AllScreens;
                if (monitorIndex >= 0 && monitorIndex < screens.Length)
                {
                    string deviceName = screens[monitorIndex].DeviceName;
                    DEVMODE vDevMode = new DEVMODE();
                    vDevMode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

                    if (EnumDisplaySettings(deviceName, ENUM_CURRENT_SETTINGS, ref vDevMode))
                    {
                        return vDevMode.dmDisplayFrequency;
                    }
                }
            }
            catch (Exception) { }

            return 60;
        }
    }
}
