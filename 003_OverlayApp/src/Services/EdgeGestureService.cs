/*
 * Turns raw touch input into edge-swipe commands. RawInputService raises touch down, move and up
 * events. HandleTouchMove maps each point through transpose and rotation into an oriented space
 * and finds the edge where the touch starts. It then tracks that edge until the inward travel
 * passes a scaled trigger distance, and ExecuteSwipeAction debounces, picks the area along the
 * edge and runs the configured command on the UI thread. The coordinate range in _maxX/_maxY comes
 * from config or the screen at construction, from digitizer metrics, and from display modes once
 * Initialize runs; gestures are ignored until that range is marked valid. The enabled state is the
 * inverse of the registry AllowEdgeSwipe policy: a timer polls that policy and UpdateSettings
 * writes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using OverlayApp.Models;
using OverlayApp;

namespace OverlayApp.Services
{
    public class EdgeGestureService
    {
        private static EdgeGestureService _instance;
        /// <summary>
        /// Created on first access. The constructor builds a DispatcherTimer, which binds to the
        /// dispatcher of the calling thread, so the first access belongs on the UI thread.
        /// </summary>
        public static EdgeGestureService Instance => _instance ?? (_instance = new EdgeGestureService());

        public event Action OnOpenGestureDetected;
        public event Action<bool> OnEnabledChanged;
        /// <summary>
        /// Arguments in order: raw x and y, logical screen x and y, current _maxX and _maxY,
        /// digitizer max x and y, then the detected edge name or a "TRACKING: edge" label.
        /// </summary>
        public event Action<int, int, int, int, int, int, int, int, string> OnTouchDebug;
        
        private RawInputService _rawInput;
        private bool _isEnabled; // Public getter uses this
        
        // Configuration - Multi-Edge
        private double _triggerDistance = 150;
        /// <summary>
        /// Edge band thickness in screen units; HandleTouchMove scales it into touch units and
        /// never lets it fall below 50.
        /// </summary>
        private double _edgeWidth = 50;
        /// <summary>
        /// Holds the config's own dictionary, keyed by "Left", "Right", "Top" and "Bottom". These
        /// are the only names DetectStartEdge returns and the only ones the trigger switch handles.
        /// </summary>
        private Dictionary<string, EdgeConfig> _edges = new Dictionary<string, EdgeConfig>();
        
        // Native Resolution Support
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            /// <summary>
            /// Each ByValTStr string field takes a fixed block of 32 characters, which keeps the
            /// later fields at their native offsets in this ANSI layout.
            /// </summary>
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
            /// <summary>
            /// These two are the only fields read back, to find the largest mode size.
            /// </summary>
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
        /// With no CharSet this binds to the ANSI entry point. A null device name means the current
        /// display, and mode numbers from 0 upward are valid until the call returns false.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        private DispatcherTimer _registryMonitorTimer;
        
        // Touch State Tracking (Multi-Edge)
        private bool _isTracking = false;
        private int _startX;
        private int _startY;
        private int _lastX;
        private int _lastY;
        
        // Dynamic Resolution Detection
        private int _maxX;
        private int _maxY;
        /// <summary>
        /// Kept only so the debug event can report it; _maxX/_maxY are the values used for mapping.
        /// </summary>
        private int _hidMaxX; // Physical Max from HID
        private int _hidMaxY;
        /// <summary>
        /// Stays false until digitizer metrics arrive or TryInitializeDimensions succeeds, and
        /// HandleTouchMove drops every move while it is false.
        /// </summary>
        private bool _isDimensionsValid = false;

        // Debouncing
        private DateTime _lastSwipeTime = DateTime.MinValue;
        private const double SwipeDebounceMs = 500; // 500ms cooldown

        /// <summary>
        /// An empty string means no edge is blocked; otherwise it is compared exactly against the
        /// detected edge name.
        /// </summary>
        private string _blockedEdge = "";
        private DateTime _lastMoveTime = DateTime.Now;
        /// <summary>
        /// A gap longer than this between processed moves is treated as a lost touch up, so a new
        /// contact cannot continue an old swipe.
        /// </summary>
        private const double StaleTouchThresholdMs = 300.0; // Reset tracking if no move in 300ms
        private string _trackingEdge = "";

        /// <summary>
        /// The raw input handlers are attached before any range is known. Later config or screen
        /// values fill _maxX/_maxY, and a later digitizer report overwrites them again.
        /// </summary>
        private EdgeGestureService()
        {
            _rawInput = new RawInputService();
            _rawInput.OnTouchMove += HandleTouchMove;
            // Runs whenever the digitizer reports its range, which is after construction, so it
            // replaces both the config and screen sizes. Zero or negative sizes are ignored and
            // leave the range untouched.
            _rawInput.OnDigitizerMetricsFound += (w, h) => {
                if (w > 0 && h > 0)
                {
                    _hidMaxX = w;
                    _hidMaxY = h;
                    
                    // OVERRIDE MAX to HID Max because this is the TRUE Hardware Range.
                    // Note: This might fail if HID report isn't seen yet.
                    _maxX = w; 
                    _maxY = h;
                    
                _isDimensionsValid = true;
                DebugLog($"HARDWARE CALIBRATION: Digitizer reports {w}x{h}. Using these values.");
                }
            };
            // Stores raw, unrotated coordinates. Tracking itself starts in HandleTouchMove, which
            // overwrites the start point with oriented coordinates.
            _rawInput.OnTouchDown += (x, y) => {
                ResetTracking();
                _startX = x;
                _startY = y;
                _lastX = x;
                _lastY = y;
            };
            
            _rawInput.OnTouchUp += (x, y) => {
                if (_isTracking) DebugLog($"Touch Up: Resetting tracking. (Was tracking {_trackingEdge})");
                ResetTracking();
            };

            LoadConfig();

            // Load "Expert Mode" Overrides
            var settings = ConfigService.Instance.Config;
            // An explicit width and height in config take the place of the screen size only when
            // both are set.
            if (settings.SwipeGestures.TouchWidth.HasValue && settings.SwipeGestures.TouchHeight.HasValue)
            {
                _maxX = settings.SwipeGestures.TouchWidth.Value;
                _maxY = settings.SwipeGestures.TouchHeight.Value;
                DebugLog($"Using Explicit Touch Resolution: {_maxX}x{_maxY}");
            }
            else
            {
                // Default to Primary Screen Resolution if not set
                _maxX = (int)SystemParameters.PrimaryScreenWidth;
                _maxY = (int)SystemParameters.PrimaryScreenHeight;
                DebugLog($"Using Screen Resolution: {_maxX}x{_maxY}");
            }

            // Determine initial enabled state from SYSTEM policy
            bool windowsGesturesAllowed = GetWindowsGesturePolicy();
            _isEnabled = !windowsGesturesAllowed;
            
            // Sync with config to be safe
            if (settings.SwipeGestures.Enabled != _isEnabled)
            {
                settings.SwipeGestures.Enabled = _isEnabled;
                ConfigService.Instance.SaveConfig();
            }

            // Monitor registry state for changes (e.g. if user changes it in Windows Settings or if "Smart Remap" is toggled inside Settings)
            _registryMonitorTimer = new DispatcherTimer();
            _registryMonitorTimer.Interval = TimeSpan.FromSeconds(2);
            _registryMonitorTimer.Tick += CheckRegistryState;
            _registryMonitorTimer.Start();

            // Listen for config changes to dynamically update gestures (e.g. added new edge)
            ConfigService.Instance.ConfigChanged += () => 
            {
                // ConfigChanged may fire off the UI thread. Invoke runs LoadConfig on the
                // dispatcher and blocks the raiser until it finishes, so the edge fields are
                // swapped on the same thread that reads them.
                Application.Current.Dispatcher.Invoke(() => 
                {
                    LoadConfig();
                });
            };
        }

        /// <summary>
        /// Pulls the trigger distance, thickness and edge map from the current config. Any edge
        /// with at least one action other than "None" is forced to enabled. _maxX/_maxY change only
        /// when both explicit touch sizes are present, so reloading keeps digitizer or display-mode
        /// values.
        /// </summary>
        private void LoadConfig()
        {
            var settings = ConfigService.Instance.Config;
            _triggerDistance = settings.SwipeGestures.TriggerDistance;
            _edgeWidth = settings.SwipeGestures.EdgeThickness;
            _edges = settings.SwipeGestures.Edges;
            
            // SMART INITIALIZATION: Force enable edges that have action configurations (Actions != None)
            foreach (var kvp in _edges)
            {
                var edge = kvp.Value;
                if (edge.Actions.Count > 0)
                {
                    bool hasActiveActions = false;
                    foreach(var action in edge.Actions.Values)
                    {
                        if (action != "None") { hasActiveActions = true; break; }
                    }

                    if (hasActiveActions && !edge.Enabled)
                    {
                        DebugLog($"Auto-enabling {kvp.Key} edge because it has actions assigned.");
                        edge.Enabled = true;
                    }
                }
            }

            foreach (var kvp in _edges)
            {
                DebugLog($"Config Loaded: {kvp.Key} Enabled={kvp.Value.Enabled} Areas={kvp.Value.AreaCount}");
            }
            
            // Manual digitizer resolution from config takes priority
            if (settings.SwipeGestures.TouchWidth.HasValue && settings.SwipeGestures.TouchHeight.HasValue)
            {
                _maxX = settings.SwipeGestures.TouchWidth.Value;
                _maxY = settings.SwipeGestures.TouchHeight.Value;
            }
            // Else keep default or dynamic.
        }

        /// <summary>
        /// Registers raw input on the window, then measures display modes either now or after the
        /// first render.
        /// </summary>
        public void Initialize(Window window)
        {
            _rawInput.Initialize(window);
            
            // Detect Native Resolution
            if (window.IsLoaded)
            {
                TryInitializeDimensions();
            }
            else
            {
                window.ContentRendered += (s, e) => TryInitializeDimensions();
            }
        }

        /// <summary>
        /// Takes the largest mode width and height across all display modes and uses them only if
        /// either one is larger than the current range; in that case both are replaced. With a
        /// current 1920x1080 and modes up to 3840x2160 the range becomes 3840x2160. With digitizer
        /// values of 4096x4096 nothing changes, but the range is still marked valid. If an
        /// exception occurs the valid flag is left as it was.
        /// </summary>
        private void TryInitializeDimensions()
        {
            try 
            {
                int maxNativeW = 0;
                int maxNativeH = 0;
                
                // Enumerate ALL modes to find the absolute largest resolution
                DEVMODE dm = new DEVMODE();
                int modeNum = 0;
                while (EnumDisplaySettings(null, modeNum, ref dm))
                {
                    if (dm.dmPelsWidth > maxNativeW) maxNativeW = dm.dmPelsWidth;
                    if (dm.dmPelsHeight > maxNativeH) maxNativeH = dm.dmPelsHeight;
                    modeNum++;
                }
                
                if (maxNativeW > 0 && maxNativeH > 0)
                {
                    // STRICT PRIORITY RULE:
                    // Only update if the Native values are GREATER than current (HID) values.
                    
                    if (maxNativeW > _maxX || maxNativeH > _maxY)
                    {
                        _maxX = maxNativeW;
                        _maxY = maxNativeH;
                        _isDimensionsValid = true;
                        DebugLog($"Init Success: Native Panel Updated: {_maxX}x{_maxY}");
                    }
                    else
                    {
                        _isDimensionsValid = true; // Trust existing calibration
                        DebugLog($"Init Confirmed: Native ({maxNativeW}x{maxNativeH}) matches Current. Mark Valid.");
                    }
                }
                else
                {
                    // Used only when no display mode could be read. The logical screen size
                    // replaces the range under the same rule of either side being larger.
                    int screenW = (int)SystemParameters.PrimaryScreenWidth;
                    int screenH = (int)SystemParameters.PrimaryScreenHeight;

                    // A zero width leaves the valid flag untouched, so gestures stay off unless a
                    // digitizer report arrives.
                    if (screenW > 0)
                    {
                        // STRICT PRIORITY RULE:
                        // Only update if the Logical Screen values are GREATER than current (HID) values.
                        
                        if (screenW > _maxX || screenH > _maxY)
                        {
                            // HID degree reporting missing/low. Use Logical.
                            _maxX = screenW;
                            _maxY = screenH;
                            _isDimensionsValid = true;
                            DebugLog($"Init Warning: Used Current (Updated): {_maxX}x{_maxY}");
                        }
                        else
                        {
                             _isDimensionsValid = true; // Trust existing calibration
                             DebugLog($"Init Confirmed: Logical ({screenW}x{screenH}) matches or below Current. Keeping calibration & Mark Valid.");
                        }
                    }
                }
            }
            catch (Exception ex) 
            { 
                DebugLog($"Init Error: {ex.Message}");
            }
        }

        // --- Advanced Multi-Edge Swipe Detection ---
        
        public bool IsEnabled => _isEnabled;

        /// <summary>
        /// Processes one move: first calibration, then orientation, then the debug report. It
        /// either starts tracking at an edge or measures travel on the edge being tracked.
        /// _lastMoveTime is updated only when the method reaches its end, so early returns don't
        /// refresh the stale timer.
        /// </summary>
        private void HandleTouchMove(int x, int y)
        {
            try
            {
                if (!_isEnabled || !_isDimensionsValid) return; 

                    // Auto-Expand Bounds if we see values larger than our config
                    bool boundsExpanded = false;
                    // A point past the range raises it to that point. For example, x=2000 with
                    // _maxX=1920 makes the range 2000, and that frame is skipped.
                    if (x > _maxX) { _maxX = x; boundsExpanded = true; DebugLog($"Auto-Expanded MaxX to {_maxX}"); }
                    if (y > _maxY) { _maxY = y; boundsExpanded = true; DebugLog($"Auto-Expanded MaxY to {_maxY}"); }
                    // If bounds expanded, this move was used for calibration. Skip processing it as a gesture frame
                    // to avoid false delta jumps.
                    if (boundsExpanded) return;

                    // --- Handle Rotation & Transposition ---
                    int rotation = ConfigService.Instance.Config.SwipeGestures.ScreenRotation;
                    bool transpose = ConfigService.Instance.Config.SwipeGestures.ScreenTranspose;
                    
                    // 1. Apply Transpose (Swap X and Y)
                    int curX = x;
                    int curY = y;
                    // The swap is kept only when rotation is 0. Each rotation branch below works
                    // from the raw x and y instead.
                    if (transpose) { int temp = curX; curX = curY; curY = temp; }
                    
                    // Effective dimensions of the oriented coordinate space
                    int effW = _maxX;
                    int effH = _maxY;
                    
                    // 2. Apply Rotation
                    if (rotation == 90)
                    {
                        curX = y;
                        curY = _maxX - x;
                        
                        effW = _maxY;
                        effH = _maxX;
                    }
                    else if (rotation == 180)
                    {
                        curX = _maxX - x;
                        curY = _maxY - y;
                    }
                    else if (rotation == 270)
                    {
                        curX = _maxY - y;
                        curY = x;
                        
                        effW = _maxY;
                        effH = _maxX;
                    }
                    
                    // A transpose on its own swaps the axes, so the effective width and height
                    // swap too.
                    if (transpose && rotation == 0)
                    {
                        effW = _maxY;
                        effH = _maxX;
                    }

                // Define Thresholds based on the effective (scaled) dimensions
                double threshX = _edgeWidth * (effW / SystemParameters.PrimaryScreenWidth);
                double threshY = _edgeWidth * (effH / SystemParameters.PrimaryScreenHeight);
                
                // Keep ROBUSTNESS: Ensure threshold isn't microscopic if resolution is HUGE
                if (threshX < 50) threshX = 50; 
                if (threshY < 50) threshY = 50;

                string edgeDetected = "";

                // Translate to Logical Screen Coordinates for Debug
                double logicalX = (double)curX / effW * SystemParameters.PrimaryScreenWidth;
                double logicalY = (double)curY / effH * SystemParameters.PrimaryScreenHeight;

                int sx = (int)logicalX;
                int sy = (int)logicalY;

                // Stale Tracking Reset
                if ((DateTime.Now - _lastMoveTime).TotalMilliseconds > StaleTouchThresholdMs && _isTracking)
                {
                    DebugLog("Stale Touch Detected (>300ms). Resetting Tracking.");
                    ResetTracking();
                }

                // Calculate edge debug info
                if (!_isTracking)
                    edgeDetected = DetectStartEdge(curX, curY, effW, effH, threshX, threshY);
                else
                    edgeDetected = $"TRACKING: {_trackingEdge}";

                // Raised for every processed move, whether tracking or not, so listeners see raw
                // and mapped values side by side.
                OnTouchDebug?.Invoke(x, y, sx, sy, _maxX, _maxY, _hidMaxX, _hidMaxY, edgeDetected);

                if (!_isTracking)
                {
                    // Check for new swipe start
                    string edge = DetectStartEdge(curX, curY, effW, effH, threshX, threshY);
                    
                    // Ignore if this edge is blacklisted (Caused by parent window resize)
                    if (!string.IsNullOrEmpty(_blockedEdge) && edge == _blockedEdge)
                    {
                       // A blocked edge cannot start tracking, but other edges can.
                       return; 
                    }

                    // Tracking starts only on an edge that is present in the map and enabled. The
                    // start point is kept in oriented coordinates, so later deltas are measured in
                    // the same space.
                    if (!string.IsNullOrEmpty(edge) && _edges.ContainsKey(edge) && _edges[edge].Enabled)
                    {
                        _isTracking = true;
                        _startX = curX;
                        _startY = curY;
                        _lastX = curX;
                        _lastY = curY;
                        _trackingEdge = edge;
                        DebugLog($"Tracking STARTED on {edge}. X={curX} Y={curY}");
                    }
                }
                else
                {
                    // Check for swipe end based on the TRACKING edge
                    double delta = 0;
                    // Trigger Dist is also scaled
                    double triggerScaled = 0;

                    // The delta is the travel inward from the edge, and the trigger distance is
                    // scaled the same way as the thickness. With Left, a trigger of 150 and
                    // effW/screen of 3840/1920, the scaled trigger is 300; a start at x=20 fires
                    // once x passes 320. An unknown edge name leaves both values at 0, so it never
                    // fires.
                    switch (_trackingEdge)
                    {
                        case "Left": delta = curX - _startX; triggerScaled = _triggerDistance * (effW / SystemParameters.PrimaryScreenWidth); break;
                        case "Right": delta = _startX - curX; triggerScaled = _triggerDistance * (effW / SystemParameters.PrimaryScreenWidth); break;
                        case "Top": delta = curY - _startY; triggerScaled = _triggerDistance * (effH / SystemParameters.PrimaryScreenHeight); break;
                        case "Bottom": delta = _startY - curY; triggerScaled = _triggerDistance * (effH / SystemParameters.PrimaryScreenHeight); break;
                    }

                    if (delta > triggerScaled)
                    {
                        DebugLog($"SWIPE CONFIRMED on {_trackingEdge}! Delta={delta} (Req: {triggerScaled:F0})");
                        // The edge and start point are copied first because ResetTracking clears
                        // them to "" and -1.
                        string activeEdge = _trackingEdge;
                        int sX = _startX;
                        int sY = _startY;

                        ResetTracking(); // Prevent multiple triggers in same swipe

                        // Pass Max dims to executor to map Start Coords correctly for multi-area check
                        ExecuteSwipeAction(activeEdge, sX, sY, effW, effH);
                    }
                }
                
                // These are overwritten by ResetTracking only through touch down, touch up or a
                // new swipe start.
                _lastX = curX;
                _lastY = curY;
                _lastMoveTime = DateTime.Now; // Update last move time
            }
            catch (Exception ex)
            {
                DebugLog($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// -1 marks the start and last points as unset; _isTracking is the real flag.
        /// </summary>
        private void ResetTracking()
        {
            _isTracking = false;
            _trackingEdge = "";
            _startX = -1;
            _startY = -1;
            _lastX = -1;
            _lastY = -1;
        }

        /// <summary>
        /// The checks run Left, Right, Top, Bottom, and each bound is inclusive, so a corner touch
        /// reports Left or Right.
        /// </summary>
        private string DetectStartEdge(int x, int y, int maxX, int maxY, double threshX, double threshY)
        {
            if (x <= threshX) return "Left";
            if (x >= (maxX - threshX)) return "Right";
            if (y <= threshY) return "Top";
            if (y >= (maxY - threshY)) return "Bottom";
            return "";
        }

        /// <summary>
        /// The debounce time is stamped before the edge lookup, so even a swipe that maps to no
        /// action or a missing edge blocks the next 500 ms.
        /// </summary>
        private void ExecuteSwipeAction(string edge, int startX, int startY, int maxX, int maxY)
        {
            // Debounce check
            if ((DateTime.Now - _lastSwipeTime).TotalMilliseconds < SwipeDebounceMs)
            {
                DebugLog("Swipe Ignored (Debounce < 500ms)");
                return;
            }
            _lastSwipeTime = DateTime.Now;

            if (!_edges.ContainsKey(edge)) return;

            var config = _edges[edge];
            int areaCount = config.AreaCount;
            if (areaCount < 1) areaCount = 1;
            
            // Determine Area
            int areaIndex = 1; // Default 1
            
            // The edge is split into equal slices along its length: Y for side edges, X for top
            // and bottom.
            if (areaCount > 1)
            {
                if (edge == "Left" || edge == "Right")
                {
                    // With maxY=2160 and 3 areas, the step is 720, so startY=1500 gives 1500/720 =
                    // 2, plus 1, which is area 3. The clamps below catch a start on the far
                    // boundary or below zero.
                    double step = maxY / (double)areaCount;
                    areaIndex = (int)(startY / step) + 1;
                }
                else
                {
                    double step = maxX / (double)areaCount;
                    areaIndex = (int)(startX / step) + 1;
                }
            }

            if (areaIndex > areaCount) areaIndex = areaCount;
            if (areaIndex < 1) areaIndex = 1;

            // Action keys are the 1-based area number as text, for example "1" or "2".
            string keyName = areaIndex.ToString();

            DebugLog($"Swipe Area: {edge} {keyName}");

            // Get Action
            string command = "None";
            if (config.Actions.ContainsKey(keyName))
            {
                command = config.Actions[keyName];
            }
            
            if (command != "None")
            {
                // The work is queued rather than run inline, so the touch handler returns before
                // the sound and the command run.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OverlayApp.Services.Audio.SoundManager.Instance.PlaySwipe();

                    ActionDispatcher.Instance.Execute(command);

                    // Trigger Feedback Flow (Raise Flag for MainWindow)
                    if (command == "ShowPanel" || command == "ShowPanelLeft" || command == "ShowPanelRight") 
                    {
                        OnOpenGestureDetected?.Invoke();
                    }
                });
            }
        }


        private void DebugLog(string message)
        {
        }

        /// <summary>
        /// Acts only when the registry policy and _isEnabled disagree. The config is reloaded from
        /// disk before the enabled flag is written, so the save doesn't drop edits made elsewhere.
        /// The edge settings are then reapplied and listeners notified.
        /// </summary>
        private void CheckRegistryState(object sender, EventArgs e)
        {
            // Check if user changed the system setting externally or via "Smart Remap" button
            bool windowsGesturesAllowed = GetWindowsGesturePolicy();
            bool shouldBeEnabled = !windowsGesturesAllowed;

            if (_isEnabled != shouldBeEnabled)
            {
                 // Reload config from disk first to ensure we aren't editing stale memory
                 ConfigService.Instance.LoadConfig();

                 _isEnabled = shouldBeEnabled;
                 ConfigService.Instance.Config.SwipeGestures.Enabled = _isEnabled;
                 ConfigService.Instance.SaveConfig();
                 
                 // Re-apply edge configurations
                 LoadConfig();
                 
                 OnEnabledChanged?.Invoke(_isEnabled);
            }
        }
        
        /// <summary>
        /// Config must already hold the new Enabled value, since it is read straight after
        /// LoadConfig. The registry is then set to the inverse, which the timer later reads back as
        /// agreeing.
        /// </summary>
        public void UpdateSettings()
        {
            LoadConfig();
            // The setup page saves the swipe toggle as SwipeGestures.Enabled before calling here.
            _isEnabled = ConfigService.Instance.Config.SwipeGestures.Enabled;
            ApplyWindowsGesturePolicy(!_isEnabled); // Allow Windows Gestures if WE are disabled
        }

        public void SetDebugMode(bool enabled)
        {
        }
        
        /// <summary>
        /// Passing null or "" clears the block. The name must match an edge name exactly.
        /// </summary>
        public void SetBlockedEdge(string edge)
        {
            _blockedEdge = edge;
            DebugLog($"Blocked Edge set to: '{_blockedEdge}'");
        }
        
        public void RefreshPosition()
        {
             // No-op: Window-based hooks don't need refreshing like LowLevel hooks do
        }

        /// <summary>
        /// Writes under HKLM. Any failure, such as lacking write access, is swallowed. The registry
        /// then still disagrees with _isEnabled, and the next timer tick sets _isEnabled back from
        /// the policy.
        /// </summary>
        private void ApplyWindowsGesturePolicy(bool allowWindowsGestures)
        {
            try
            {
                string keyPath = @"SOFTWARE\Policies\Microsoft\Windows\EdgeUI";
                using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    if (key != null)
                    {
                        // 1 = Allow Windows gestures (System Default: Smart Remap OFF)
                        // 0 = Block Windows gestures (System Default: Smart Remap ON)
                        
                        int value = allowWindowsGestures ? 1 : 0;
                        var current = key.GetValue("AllowEdgeSwipe");

                        // Writes and kills explorer only when the stored value is missing or
                        // differs, so repeated calls with the same setting have no side effects.
                        if (current == null || (int)current != value)
                        {
                             key.SetValue("AllowEdgeSwipe", value, RegistryValueKind.DWord);
                             RestartExplorer();
                        }
                    }
                }
            }
            catch
            {
                // Ignore
            }
        }

        /// <summary>
        /// Kills every process named explorer. The first exception ends the loop and is ignored,
        /// and later processes are left running.
        /// </summary>
        private void RestartExplorer()
        {
            try
            {
                foreach (var process in Process.GetProcessesByName("explorer"))
                {
                    process.Kill();
                }
            }
            catch {}
        }

        /// <summary>
        /// Returns true (Windows gestures allowed) when the key or value is missing, the value
        /// isn't an integer, or reading throws; only a stored 0 returns false.
        /// </summary>
        public bool GetWindowsGesturePolicy()
        {
            try
            {
                string keyPath = @"SOFTWARE\Policies\Microsoft\Windows\EdgeUI";
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("AllowEdgeSwipe");
                        if (val is int i)
                        {
                             // AllowEdgeSwipe:
                             // 0 = Windows gestures blocked (Smart Remap ON, app handles edge swipes)
                             // 1 = Windows gestures allowed (Smart Remap OFF)
                             return i != 0;
                        }
                    }
                }
            }
            catch { }
            return true; // Default: Windows Gestures allowed if key is missing
        }
    }
}
