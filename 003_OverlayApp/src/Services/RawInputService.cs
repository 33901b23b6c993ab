/*
 * Turns raw HID input from a touch-screen digitizer into touch down, up and move events carrying
 * raw report coordinates. Initialize hooks the window's message procedure and registers the window
 * for touch-screen raw input. Each WM_INPUT message then passes through ProcessRawInput, which
 * copies the input block, fetches the device's preparsed data and reads X, Y, tip switch, in-range
 * and button 1 through GetHidValue. The last complete X/Y pair is kept in fields, so a report
 * without coordinates can still raise an up event at the last position. CheckDeviceCaps reports
 * the device's logical X/Y maximums once through OnDigitizerMetricsFound, and Dispose removes the
 * hook.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace OverlayApp.Services
{
    public class RawInputService : IDisposable
    {
        /// <summary>
        /// The hook only acts on this message; every other message passes through untouched.
        /// </summary>
        private const int WM_INPUT = 0x00FF;
        private const int RIM_TYPEHID = 2;
        /// <summary>
        /// RIDEV_INPUTSINK delivers input even while the window is not in the foreground, and it
        /// requires a non-null hwndTarget. RIDEV_DEVNOTIFY asks for device-change messages, which
        /// WndProc does not act on.
        /// </summary>
        private const int RIDEV_INPUTSINK = 0x00000100;
        private const int RIDEV_DEVNOTIFY = 0x00002000;
        private const ushort HID_USAGE_PAGE_GENERIC = 0x01;
        private const ushort HID_USAGE_PAGE_DIGITIZER = 0x0D;
        private const ushort HID_USAGE_GENERIC_MOUSE = 0x02;
        private const ushort HID_USAGE_DIGITIZER_TOUCH_SCREEN = 0x04;

        // HidP Constants
        private const uint RIDI_PREPARSEDDATA = 0x20000005;
        /// <summary>
        /// HidP functions return this status on success; GetHidValue and CheckDeviceCaps compare
        /// against it exactly.
        /// </summary>
        private const int HIDP_STATUS_SUCCESS = 0x00110000;
        /// <summary>
        /// Makes GetRawInputData return the whole RAWINPUT block, header plus device data, not just
        /// the header.
        /// </summary>
        private const int RID_INPUT = 0x10000003;

        private HwndSource _hwndSource;
        private bool _isRegistered;

        /// <summary>
        /// Coordinates are the device's logical values from the report, not screen pixels; no
        /// scaling happens here. Handlers run on the window's message thread because they are
        /// raised from the hook.
        /// </summary>
        public event Action<int, int> OnTouchDown;
        public event Action<int, int> OnTouchUp;
        public event Action<int, int> OnTouchMove;

        // Cache for stateful events (Button changes without move)
        private int _lastKnownX = 0;
        /// <summary>
        /// Updated only when a report yields both X and Y. Both start at 0, so an up event before
        /// any coordinates arrive reports (0, 0).
        /// </summary>
        private int _lastKnownY = 0;

        /// <summary>
        /// The field order and the 17-element Reserved array must match the native layout so that
        /// the counts after it land at the right offsets; only NumberInputValueCaps is read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidP_GetCaps(IntPtr PreparsedData, ref HIDP_CAPS Capabilities);

        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidP_GetUsageValue(
            int ReportType,
            ushort UsagePage,
            ushort LinkCollection,
            ushort Usage,
            out int UsageValue,
            IntPtr PreparsedData,
            IntPtr Report,
            uint ReportLength);

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint GetRawInputDeviceInfo(
            IntPtr hDevice,
            uint uiCommand,
            IntPtr pData,
            ref uint pcbSize);

        /// <summary>
        /// Needs the window's handle to exist already. If no HwndSource is found for it, nothing is
        /// hooked or registered and no events are raised.
        /// </summary>
        public void Initialize(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            _hwndSource = HwndSource.FromHwnd(hwnd);
            if (_hwndSource != null)
            {
                _hwndSource.AddHook(WndProc);
                RegisterRawInput(hwnd);
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll")]
        static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

        [StructLayout(LayoutKind.Explicit)]
        internal struct RAWINPUT
        {
            [FieldOffset(0)]
            public RAWINPUTHEADER header;
            [FieldOffset(24)]
            public RAWHID hid;
        }

        internal struct RAWHID
        {
            public uint dwSizeHid;
            public uint dwCount;
        }

        /// <summary>
        /// Passed as an array to RegisterRawInputDevices, so the field order and sizes must match
        /// the native structure.
        /// </summary>
        internal struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        internal struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// Registers a single entry for the digitizer touch-screen usage. If the call fails,
        /// _isRegistered stays false and no WM_INPUT messages arrive.
        /// </summary>
        private void RegisterRawInput(IntPtr hwnd)
        {
            RAWINPUTDEVICE[] rid = new RAWINPUTDEVICE[1];

            // Digitizer / Touch Screen
            rid[0].usUsagePage = HID_USAGE_PAGE_DIGITIZER;
            rid[0].usUsage = HID_USAGE_DIGITIZER_TOUCH_SCREEN;
            rid[0].dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY;
            rid[0].hwndTarget = hwnd;

            if (RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE))))
            {
                _isRegistered = true;
            }
        }

        /// <summary>
        /// Exceptions from processing are swallowed so that a malformed report cannot escape into
        /// the dispatcher. Because handled is never set, WPF and the default window procedure still
        /// see every WM_INPUT.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == WM_INPUT)
                {
                    ProcessRawInput(lParam);
                }
            }
            catch (Exception) { }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Uses the two-call pattern twice, first for the input block and then for the device's
        /// preparsed data. Both buffers are unmanaged and are released in finally blocks, even on
        /// the early returns.
        /// </summary>
        private void ProcessRawInput(IntPtr hRawInput)
        {
            uint size = 0;
            // Get size
            GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER)));

            if (size == 0) return;

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                // The second call returns the number of bytes copied; any other value, including
                // the error result, abandons this message.
                if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, (uint)Marshal.SizeOf(typeof(RAWINPUTHEADER))) != size) return;

                RAWINPUTHEADER header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);

                // Only HID-type input is parsed; the mouse and keyboard input types fall through.
                if (header.dwType == RIM_TYPEHID)
                {
                    // Get Preparsed Data (optional, but caps might help)
                    uint preparsedSize = 0;
                    // The same size query as above; the HidP functions need this preparsed data to
                    // locate usages inside a report. It is fetched again for every message.
                    GetRawInputDeviceInfo(header.hDevice, RIDI_PREPARSEDDATA, IntPtr.Zero, ref preparsedSize);

                    if (preparsedSize > 0)
                    {
                        IntPtr preparsedData = Marshal.AllocHGlobal((int)preparsedSize);
                        try
                        {
                            if (GetRawInputDeviceInfo(header.hDevice, RIDI_PREPARSEDDATA, preparsedData, ref preparsedSize) > 0)
                            {
                                // Check device caps (only until metrics are found)
                                CheckDeviceCaps(header.hDevice, preparsedData);

                                // Parse RAWINPUT
                                // RAWINPUT struct layout is tricky because 'bRawData' is variable length.
                                // header (24 bytes) then dwSizeHid, dwCount, then data.
                                // We will manually extract pointers.

                                int headerSize = Marshal.SizeOf(typeof(RAWINPUTHEADER));
                                // The HID part starts right after the header. Using the marshalled
                                // header size keeps this offset correct for the process's pointer
                                // width.
                                IntPtr ptrHid = IntPtr.Add(buffer, headerSize);

                                // dwSizeHid is the byte length of one report and dwCount is the
                                // number of reports. For example, sizeHid 10 and countHid 3 give
                                // 30 bytes of data, of which only the first 10 are parsed.
                                uint sizeHid = (uint)Marshal.ReadInt32(ptrHid, 0);
                                uint countHid = (uint)Marshal.ReadInt32(ptrHid, 4);
                                IntPtr ptrRawData = IntPtr.Add(ptrHid, 8); // 8 is offset of bRawData in HID struct

                                // Reports can arrive batched, but the parser takes exactly one
                                // report length, so the first report is read.
                                uint totalDataSize = sizeHid;

                                // Try to get X/Y. Note: different devices put them in different UsagePages.
                                // Generic Desktop: Page 0x01, Usage 0x30 (X), Usage 0x31 (Y)
                                // Digitizer: Page 0x0D, Usage 0x30 (X), Usage 0x31 (Y)

                                int x = 0, y = 0;
                                // The Generic Desktop page is tried first, and the Digitizer page
                                // is used only for an axis still missing. foundX and foundY are
                                // tracked separately, so a device may supply the two axes from
                                // different pages.
                                bool foundX = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_GENERIC, 0x30, out x);
                                bool foundY = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_GENERIC, 0x31, out y);

                                // Digitizer X (fallback)
                                if (!foundX) foundX = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_DIGITIZER, 0x30, out x);
                                if (!foundY) foundY = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_DIGITIZER, 0x31, out y);

                                // --- STATE PERSISTENCE ---
                                // Save coords when found, use saved coords when not found (e.g. button event)
                                if (foundX && foundY)
                                {
                                    // Both axes must be present. If only X is found, both x and y
                                    // are replaced with the cached pair, and foundX stays true
                                    // while foundY stays false.
                                    _lastKnownX = x;
                                    _lastKnownY = y;
                                }
                                else
                                {
                                    x = _lastKnownX;
                                    y = _lastKnownY;
                                }

                                // Tip Switch (Touch) - 0x0D 0x42 (Tip Switch)
                                int tipSwitch = 0;
                                bool foundTip = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_DIGITIZER, 0x42, out tipSwitch);

                                // In Range - 0x0D 0x32
                                int inRange = 0;
                                bool foundInRange = GetHidValue(preparsedData, ptrRawData, totalDataSize, HID_USAGE_PAGE_DIGITIZER, 0x32, out inRange);

                                // Button 1 (Fallback default pointer)
                                int btn1 = 0;
                                bool foundBtn = GetHidValue(preparsedData, ptrRawData, totalDataSize, 0x09, 0x01, out btn1);


                                // Determine Event
                                bool? isDown = null;

                                // The tip switch decides alone when present. Otherwise in-range
                                // can only signal up (value 0), and a non-zero in-range leaves
                                // isDown null. Button 1 is the last resort. No earlier state is
                                // compared, so every report with tip 1 and coordinates raises
                                // OnTouchDown, and every report with tip 0 raises OnTouchUp.
                                if (foundTip)
                                {
                                    isDown = (tipSwitch == 1);
                                }
                                else if (foundInRange)
                                {
                                    // Out of range means up
                                    if (inRange == 0) isDown = false;
                                }
                                else if (foundBtn)
                                {
                                    isDown = (btn1 == 1);
                                }

                                if (isDown.HasValue)
                                {
                                    if (isDown.Value)
                                    {
                                        // A down event needs coordinates from this very report,
                                        // while an up event falls back to the cached pair.
                                        if (foundX && foundY) // Only fire if we have coords
                                            OnTouchDown?.Invoke(x, y);
                                    }
                                    else
                                    {
                                        // Up event - Use cached coords (already in x/y from above)
                                        OnTouchUp?.Invoke(x, y);
                                    }
                                }

                                // Raised after any down or up, so a report with tip 1 at (120, 80)
                                // produces OnTouchDown(120, 80) followed by OnTouchMove(120, 80).
                                if (foundX && foundY)
                                    OnTouchMove?.Invoke(x, y);
                            }
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(preparsedData);
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// ValueCapsLength is in/out: on input it is the capacity of the array, and on return it is
        /// the number of entries filled.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        static extern int HidP_GetValueCaps(
            int ReportType,
            [In, Out] HIDP_VALUE_CAPS[] ValueCaps,
            ref ushort ValueCapsLength,
            IntPtr PreparsedData);

        /// <summary>
        /// The sequential layout must match the native structure. Its tail is the Range branch of
        /// the native union, so for a non-range capability UsageMin occupies the same offset as the
        /// single Usage, which is why CheckDeviceCaps reads UsageMin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HIDP_VALUE_CAPS
        {
            public ushort UsagePage;
            public byte ReportID;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsAlias;
            public ushort BitField;
            public ushort LinkCollection;
            public ushort LinkUsage;
            public ushort LinkUsagePage;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsRange;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsStringRange;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsDesignatorRange;
            [MarshalAs(UnmanagedType.I1)]
            public bool IsAbsolute;
            [MarshalAs(UnmanagedType.I1)]
            public bool HasNull;
            public byte Reserved;
            public ushort BitSize;
            public ushort ReportCount;
            public ushort Reserved20;
            public ushort Reserved21;
            public ushort Reserved22;
            public ushort Reserved23;
            public ushort Reserved24;
            public int UnitsExp;
            public int Units;
            public int LogicalMin;
            public int LogicalMax;
            public int PhysicalMin;
            public int PhysicalMax;
            public ushort UsageMin;
            public ushort UsageMax;
            public ushort StringMin;
            public ushort StringMax;
            public ushort DesignatorMin;
            public ushort DesignatorMax;
            public ushort DataIndexMin;
            public ushort DataIndexMax;
        }

        /// <summary>
        /// Raised once with the logical X and Y maximums, which a subscriber can use to scale the
        /// raw event coordinates.
        /// </summary>
        public event Action<int, int> OnDigitizerMetricsFound;

        /// <summary>
        /// A one-way latch; nothing in this class resets it, so after the first success no later
        /// device is inspected.
        /// </summary>
        private bool _metricsFound = false;

        /// <summary>
        /// Runs on every HID message until a device reports positive maximums for both axes; until
        /// then it retries on each message. Any exception is swallowed and leaves the latch unset.
        /// </summary>
        private void CheckDeviceCaps(IntPtr hDevice, IntPtr preparsedData)
        {
            if (_metricsFound) return;

            try
            {
                HIDP_CAPS caps = new HIDP_CAPS();
                // The return status is not examined. A zeroed caps gives a zero-length array, and
                // then no maximums are found.
                HidP_GetCaps(preparsedData, ref caps);

                ushort valueCapsLength = caps.NumberInputValueCaps;
                HIDP_VALUE_CAPS[] valueCaps = new HIDP_VALUE_CAPS[valueCapsLength];

                // Report type 0 selects input reports, matching the report type GetHidValue reads
                // from.
                if (HidP_GetValueCaps(0, valueCaps, ref valueCapsLength, preparsedData) == HIDP_STATUS_SUCCESS)
                {
                    int maxX = 0;
                    int maxY = 0;

                    foreach (var cap in valueCaps)
                    {
                        // A later matching capability overwrites an earlier one. For example, X
                        // with LogicalMax 4095 and Y with 2047 on either page raises
                        // OnDigitizerMetricsFound(4095, 2047).
                        if (cap.UsagePage == HID_USAGE_PAGE_GENERIC || cap.UsagePage == HID_USAGE_PAGE_DIGITIZER)
                        {
                            // X: Usage 0x30 (48)
                            if (cap.UsageMin == 0x30)
                            {
                                maxX = cap.LogicalMax;
                            }
                            // Y: Usage 0x31 (49)
                            if (cap.UsageMin == 0x31)
                            {
                                maxY = cap.LogicalMax;
                            }
                        }
                    }

                    // If either maximum is missing, the latch stays false and the search repeats
                    // on the next message.
                    if (maxX > 0 && maxY > 0)
                    {
                        OnDigitizerMetricsFound?.Invoke(maxX, maxY);
                        _metricsFound = true;
                    }
                }
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Reads one value from an input report, with link collection 0 so the usage may come from
        /// any collection. On any non-success status, value is 0 and the result is false, which
        /// callers use to choose fallbacks.
        /// </summary>
        private bool GetHidValue(IntPtr preparsedData, IntPtr report, uint reportLength, ushort usagePage, ushort usage, out int value)
        {
            value = 0;
            int uValue;
            if (HidP_GetUsageValue(0, usagePage, 0, usage, out uValue, preparsedData, report, reportLength) == HIDP_STATUS_SUCCESS)
            {
                value = uValue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes only the message hook; the raw-input registration made in RegisterRawInput is
        /// left in place.
        /// </summary>
        public void Dispose()
        {
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(WndProc);
            }
        }
    }
}
