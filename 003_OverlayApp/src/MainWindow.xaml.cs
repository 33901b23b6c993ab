/*
 * Runs the overlay panel window. It builds a fixed catalogue of sidebar entries, filters it into
 * the bound SidebarItems collection for the current view, and shows, hides, moves and brings the
 * window to the front on command. Commands arrive from SignalR messages and from
 * ActionDispatcher.OnAction, and both hop onto the UI thread through the Dispatcher before
 * touching WPF objects. Showing the panel follows a set order: lay out the columns for the chosen
 * side, refresh the scale, apply transparency, Show, wait 50 ms, then force the window to the
 * foreground through Win32 calls. _currentSide and _forceSideOnce carry the side between the
 * layout code, the swipe-to-close logic and the IsVisibleChanged handler, while _allSidebarItems
 * is the shared store that translations, selection and indicators all update.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Threading.Tasks;
using OverlayApp.Services;
using OverlayApp.Models;
using OverlayApp.Pages;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;

namespace OverlayApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Where the current touch began on the sidebar, in window coordinates; it is the origin
        /// for both the 10-unit drag threshold and the close-swipe distance.
        /// </summary>
        private Point _closeTouchStart;
        /// <summary>
        /// Becomes true only after a touch has moved more than 10 units on either axis; until then,
        /// moves are not tested as a close swipe and the touch is not captured.
        /// </summary>
        private bool _isTrackingClose = false;

        /// <summary>
        /// Master list of every sidebar entry, built once by InitializeSidebarItems. SidebarItems
        /// holds a subset of these same objects, so a property set here also changes the bound
        /// entry.
        /// </summary>
        private List<SidebarItem> _allSidebarItems;

        /// <summary>
        /// Latest voice recognition time already acknowledged; OnVoiceStatusReceived compares each
        /// status against it and moves it forward.
        /// </summary>
        private DateTime _lastCommandTime = DateTime.Now;

        /// <summary>
        /// Collection the sidebar binds to, since the window is its own DataContext; UpdateSidebar
        /// clears and refills it.
        /// </summary>
        public ObservableCollection<SidebarItem> SidebarItems { get; set; } = new ObservableCollection<SidebarItem>();

        /// <summary>
        /// "Left" or any other value, which is treated as right. Only UpdateLayoutForSide sets it,
        /// and CheckCloseSwipe reads it to pick the swipe direction.
        /// </summary>
        private string _currentSide = "Right";

        // SW_SHOW = 5
        const int SW_SHOW = 5;

        /// <summary>
        /// Win32 window and thread functions, used only by ForceForeground to put the panel in
        /// front of whichever window is active.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Passing IntPtr.Zero for ProcessId makes the call return only the thread id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);





        /// <summary>
        /// Every new touch records its origin and resets tracking, so it must cross the drag
        /// threshold again before it can close the panel.
        /// </summary>
        private void OnMainWindowTouchDown(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            _closeTouchStart = e.GetTouchPoint(this).Position;
            _isTrackingClose = false;
        }

        /// <summary>
        /// Moves within 10 units of the start are ignored. Once past that on either axis, the
        /// sidebar captures the touch device so later moves keep arriving even off the sidebar, and
        /// each later move goes to CheckCloseSwipe. Example: start (50,200), move to (58,212)
        /// crosses the threshold because Y changed by 12.
        /// </summary>
        private void OnMainWindowTouchMove(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            var pos = e.GetTouchPoint(this).Position;
            if (_isTrackingClose)
            {
                CheckCloseSwipe(pos);
            }
            else
            {
                // Check if drag started
                if (Math.Abs(pos.X - _closeTouchStart.X) > 10 || Math.Abs(pos.Y - _closeTouchStart.Y) > 10)
                {
                    _isTrackingClose = true;
                    SidebarBorder.CaptureTouch(e.TouchDevice);
                }
            }
        }

        /// <summary>
        /// Ends tracking and releases the capture taken in OnMainWindowTouchMove. Releasing a
        /// device that is not captured is harmless here.
        /// </summary>
        private void OnMainWindowTouchUp(object? sender, System.Windows.Input.TouchEventArgs e)
        {
            _isTrackingClose = false;
            SidebarBorder.ReleaseTouchCapture(e.TouchDevice);
        }

        /// <summary>
        /// Measures how far the finger has travelled toward the panel's own screen edge and hides
        /// the window past the configured TriggerDistance. Right side example: start X 40, now X
        /// 200, swipeDist 160; with a distance of 150 the panel hides. On the left side the sign is
        /// flipped, so a rightward drag there gives a negative value and never closes. It does
        /// nothing while swipe gestures are disabled.
        /// </summary>
        private void CheckCloseSwipe(Point current)
        {
            var global = ConfigService.Instance.Config;
            if (!global.SwipeGestures.Enabled) return;
            
            // For closing, we use the same distance setting
            double dist = global.SwipeGestures.TriggerDistance;
            
            bool isLeftSide = _currentSide == "Left";
            double swipeDist = 0;
            
            if (isLeftSide)
                swipeDist = (_closeTouchStart.X - current.X);
            else
                swipeDist = (current.X - _closeTouchStart.X);
            
            if (swipeDist > dist)
            {
                // Hide raises IsVisibleChanged, which plays the hide sound and clears the blocked
                // gesture edge.
                this.Hide();
                // Stops further moves of the same touch from calling Hide again before the touch
                // ends.
                _isTrackingClose = false;
            }
        }





        /// <summary>
        /// Fills the catalogue in display order, translating each tooltip once at build time. The
        /// Ids also serve as page keys: OnNavigated matches them against navigated page ids, and
        /// Loaded navigates to one. UpdateSidebar matches them against ViewManager.GetSidebarId.
        /// PerformanceSimple starts with IsVisible false.
        /// </summary>
        private void InitializeSidebarItems()
        {
            _allSidebarItems = new List<SidebarItem>
            {
                new SidebarItem { Id = "Performance", Icon = "⚡", TranslationKey = "Performance (Advanced)", ToolTip = TranslationManager.Instance.T("Performance (Advanced)"), IsVisible = true },
                new SidebarItem { Id = "PerformanceSimple", Icon = "⚡", TranslationKey = "Performance (Simple)", ToolTip = TranslationManager.Instance.T("Performance (Simple)"), IsVisible = false },
                new SidebarItem { Id = "Info", Icon = "ℹ️", TranslationKey = "System Info", ToolTip = TranslationManager.Instance.T("System Info"), IsVisible = true },
                new SidebarItem { Id = "Display", Icon = "🖥️", TranslationKey = "Display Settings", ToolTip = TranslationManager.Instance.T("Display Settings"), IsVisible = true },
                new SidebarItem { Id = "Controller", Icon = "🎮", TranslationKey = "vController", ToolTip = TranslationManager.Instance.T("vController"), IsVisible = true },
                new SidebarItem { Id = "Audio", Icon = "🔊", TranslationKey = "Audio", ToolTip = TranslationManager.Instance.T("Audio"), IsVisible = true },
                new SidebarItem { Id = "Sensors", Icon = "📳", TranslationKey = "Sensors", ToolTip = TranslationManager.Instance.T("Sensors"), IsVisible = true },
                new SidebarItem { Id = "Voice", Icon = "🎤", TranslationKey = "Voice Control", ToolTip = TranslationManager.Instance.T("Voice Control"), IsVisible = true },
                new SidebarItem { Id = "Statistics", Icon = "📈", TranslationKey = "Statistics", ToolTip = TranslationManager.Instance.T("Statistics"), IsVisible = true },
                new SidebarItem { Id = "Setup", Icon = "⚙️", TranslationKey = "Application Setup", ToolTip = TranslationManager.Instance.T("Application Setup"), IsVisible = true },
                new SidebarItem { Id = "Notifications", Icon = "🔔", TranslationKey = "Notifications", ToolTip = TranslationManager.Instance.T("Notifications"), IsVisible = true }
            };
        }

        /// <summary>
        /// Retranslates each tooltip from its TranslationKey, skipping items without one, then
        /// rebuilds the visible list on the UI thread. It returns at once if the catalogue has not
        /// been built yet.
        /// </summary>
        public void RefreshSidebarTranslations()
        {
            if (_allSidebarItems == null) return;
            
            foreach (var item in _allSidebarItems)
            {
                if (!string.IsNullOrEmpty(item.TranslationKey))
                {
                    item.ToolTip = TranslationManager.Instance.T(item.TranslationKey);
                }
            }
            
            Dispatcher.Invoke(() => {
                UpdateSidebar(); // Re-filter and update the visible collection
            });
        }



        /// <summary>
        /// Rebuilds the visible list from the current view. Each visible page config whose sidebar
        /// id matches a catalogue entry is added in the view's order. If nothing matched, or the
        /// view has no pages, the whole catalogue except PerformanceSimple is used instead. Setup
        /// is then appended if absent, so the settings entry is always reachable. Example: a view
        /// showing only Info and Audio gives Info, Audio, Setup.
        /// </summary>
        public void UpdateSidebar()
        {
            var view = ViewManager.Instance.GetCurrentView();
            
            // Clear current
            SidebarItems.Clear();

            if (view.Pages != null)
            {
                foreach (var pageConfig in view.Pages)
                {
                    if (pageConfig.IsVisible)
                    {
                        // A page config with no matching catalogue entry gives null here and is
                        // skipped.
                        var item = _allSidebarItems.FirstOrDefault(i => i.Id == ViewManager.GetSidebarId(pageConfig));
                        if (item != null)
                        {
                            item.IsVisible = true;
                            SidebarItems.Add(item);
                        }
                    }
                }
            }
            
            if (SidebarItems.Count == 0) { 
                 // Fallback: Use standard list but hide Simple version
                 foreach (var item in _allSidebarItems)
                 {
                     if (item.Id == "PerformanceSimple") continue;
                     SidebarItems.Add(item);
                 }
            }

            if (!SidebarItems.Any(i => i.Id == "Setup"))
            {
                // First cannot fail here because the catalogue built in InitializeSidebarItems
                // always contains Setup.
                var setupItem = _allSidebarItems.First(i => i.Id == "Setup");
                setupItem.IsVisible = true;
                SidebarItems.Add(setupItem);
            }
        }
        /// <summary>
        /// Marks only the entry whose Id equals the navigated page as selected. It walks the whole
        /// catalogue, so entries currently hidden from the sidebar are deselected too.
        /// </summary>
        private void OnNavigated(string pageId)
        {
            // Update selection for all items
            foreach (var item in _allSidebarItems)
            {
                item.IsSelected = (item.Id == pageId);
            }
        }

        /// <summary>
        /// Colors the Setup entry only if it is in SidebarItems, which UpdateSidebar ensures; a
        /// null brush clears the color. ProfileLoaded uses it to show gold while a game profile is
        /// active.
        /// </summary>
        public void SetSettingsButtonIconColor(Brush? color)
        {
            var setupItem = SidebarItems.FirstOrDefault(i => i.Id == "Setup");
            if (setupItem != null) setupItem.Foreground = color;
        }

        /// <summary>
        /// Shows or hides the badge on the Setup entry, found the same way as in
        /// SetSettingsButtonIconColor.
        /// </summary>
        public void SetUpdateIndicatorVisible(bool visible)
        {
            var setupItem = SidebarItems.FirstOrDefault(i => i.Id == "Setup");
            if (setupItem != null) setupItem.ShowBadge = visible;
        }

        /// <summary>
        /// Called when ViewManager reports changed views; it just rebuilds the sidebar.
        /// </summary>
        public void UpdateNavigationVisibility()
        {
            UpdateSidebar();
        }


        /// <summary>
        /// Shows the dot on the Voice entry only when the voice settings are loaded and enabled.
        /// Its color depends on whether processing is on: blue when on, gray when off. Before
        /// loading finishes, or with no settings, the dot is hidden.
        /// </summary>
        public void UpdateVoiceIndicator()
        {
            var voiceItem = _allSidebarItems?.FirstOrDefault(i => i.Id == "Voice");
            if (voiceItem != null)
            {
                var settings = VoiceStore.Instance.CurrentSettings;
                if (settings != null && VoiceStore.Instance.IsLoaded)
                {
                    voiceItem.ShowVoiceActive = settings.IsEnabled;
                    voiceItem.VoiceActiveColor = settings.IsProcessingEnabled ? 
                        new SolidColorBrush(Color.FromRgb(88, 101, 242)) : // Active (Blue)
                        Brushes.Gray;           // Inactive
                }
                else
                {
                    voiceItem.ShowVoiceActive = false;
                }
            }
        }

        /// <summary>
        /// Registers nothing if App.SignalR is null when the window is built. Each handler below
        /// runs its work on the UI thread and swallows exceptions, so a malformed payload stops
        /// only that message.
        /// </summary>
        private void SubscribeToSignalR()
        {
            if (App.SignalR != null)
            {
                App.SignalR.VoiceStatusReceived += OnVoiceStatusReceived;
                // The payload may be a JSON string element, a plain string or another object
                // turned into text. A non-string JSON element throws in GetString and is caught
                // below. Unknown commands fall through the switch and do nothing.
                App.SignalR.On("AppCommand", data =>
                {
                    Dispatcher.Invoke(() => {
                        try {
                            string cmd = "";
                            if (data is System.Text.Json.JsonElement je)
                                cmd = je.GetString() ?? "";
                            else if (data is string s)
                                cmd = s;
                            else
                                cmd = data?.ToString() ?? "";

                            switch (cmd) {
                                case "ShowPanel":
                                    this.Show();
                                    break;
                                case "HidePanel":
                                    this.Hide();
                                    break;
                                case "TogglePanel":
                                    if (this.IsVisible) this.Hide();
                                    else this.Show();
                                    break;
                            }
                        }
                        catch { }
                    });
                });

                // Reads processName and windowTitle from the payload. A payload lacking either
                // property, or one that is not a JsonElement, throws inside the try and is
                // ignored.
                App.SignalR.On("ReceiveGameStatus", data =>
                {
                    Dispatcher.Invoke(() => {
                        try {
                            var je = (System.Text.Json.JsonElement)data;
                            var pName = je.GetProperty("processName").GetString() ?? "";
                            var wTitle = je.GetProperty("windowTitle").GetString() ?? "";
                            var displayName = string.IsNullOrEmpty(!string.IsNullOrEmpty(wTitle) ? wTitle : pName);
                        } catch { }
                    });
                });

                // Property names are matched case-insensitively, so "IsGameProfileEnabled" and
                // "isGameProfileEnabled" both count. The cast and the Dispatcher call are both
                // inside try blocks.
                App.SignalR.On("ProfileLoaded", (data) => {
                    try {
                        Dispatcher.Invoke(() => {
                            try {
                                var je = (System.Text.Json.JsonElement)data;
                                bool isEnabled = false;
                                string processName = "";

                                foreach (var prop in je.EnumerateObject())
                                {
                                    if (prop.Name.Equals("isGameProfileEnabled", StringComparison.OrdinalIgnoreCase)) isEnabled = prop.Value.GetBoolean();
                                    else if (prop.Name.Equals("processName", StringComparison.OrdinalIgnoreCase)) processName = prop.Value.GetString() ?? "";
                                }

                                // A profile without a process name is treated as disabled.
                                // Example: {"isGameProfileEnabled":true,"processName":""} leaves
                                // the Setup icon uncolored.
                                if (string.IsNullOrEmpty(processName)) isEnabled = false;

                                // Update Sidebar (Setup Item)
                                var color = isEnabled ? Brushes.Gold : null;
                                SetSettingsButtonIconColor(color);

                            } catch { }
                        });
                    } catch (Exception) {
                         // UI Thread accessibility or other crash
                    }
                });
            }
        }

        /// <summary>
        /// Each status with WakeWordDetected plays the wake sound. A status carrying a command
        /// plays the acknowledgement sound and may show a toast. Both sound and toast run through
        /// Dispatcher.Invoke on the UI thread.
        /// </summary>
        private void OnVoiceStatusReceived(OverlayApp.Services.VoiceStatus status)
        {
            if (status.WakeWordDetected)
            {
                Dispatcher.Invoke(() => {
                    App.SoundManager?.PlayVoiceWake();
                });
            }

            if (!string.IsNullOrEmpty(status.LastAppCommand))
            {
                // The status can repeat the same command; only a newer recognition time acts. The
                // field starts at the overlay's start, so a command from before it is not repeated.
                if (status.LastRecognizedTime <= _lastCommandTime) return;
                // Storing the time after the comparison makes an equal time count as a repeat. If
                // T was last handled, another status at T returns early; a later time acts and
                // becomes the new T.
                _lastCommandTime = status.LastRecognizedTime;

                Dispatcher.Invoke(() => {
                    App.SoundManager?.PlayVoiceCommandAck();

                    // The toast appears only when the user's voice settings ask for it; the
                    // command text is shown after the translated "Executing" label.
                    if (VoiceStore.Instance.CurrentSettings.ShowToastNotification)
                        NotificationService.Instance.ShowToast(
                            TranslationManager.Instance.T("Voice Command"), 
                            $"{TranslationManager.Instance.T("Executing")}: {status.LastAppCommand}", 
                            "🎤");
                    // App's VoiceStatusReceived handler runs the command itself through
                    // ActionDispatcher; acting here as well would toggle the panel twice.
                });
            }
        }

        /// <summary>
        /// Applies TransparencyLevel as the opacity of the background border only while
        /// transparency is on; otherwise it uses full opacity. The three brushes are looked up
        /// again on every call, so changed resources take effect. A missing resource leaves that
        /// border's current background.
        /// </summary>
        public void UpdateTransparency()
        {
            var config = ConfigService.Instance.Config;
            if (MainBackgroundBorder != null)
            {
                MainBackgroundBorder.Opacity = config.IsTransparent ? config.TransparencyLevel : 1.0;
                
                var bgBrush = TryFindResource("BackgroundBrush") as Brush;
                if (bgBrush != null) MainBackgroundBorder.Background = bgBrush;
            }
            
            if (SidebarBorder != null)
            {
                 var sideBrush = TryFindResource("SidebarBrush") as Brush;
                 if (sideBrush != null) SidebarBorder.Background = sideBrush;
            }

            if (ContentBorder != null)
            {
                var contBrush = TryFindResource("ContentBrush") as Brush;
                if (contBrush != null) ContentBorder.Background = contBrush;
            }
        }

        /// <summary>
        /// Brings the panel in front of the current foreground window. When that window belongs to
        /// another thread, that thread's input is attached to this one around BringWindowToTop and
        /// ShowWindow, then detached again. SetForegroundWindow, Activate and Focus follow in both
        /// cases. Callers run it only after Show, so the window handle exists.
        /// </summary>
        private void ForceForeground()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            
            // Get the foreground thread
            IntPtr foregroundHwnd = GetForegroundWindow();
            uint foregroundThread = GetWindowThreadProcessId(foregroundHwnd, IntPtr.Zero);
            uint currentThread = GetCurrentThreadId();

            if (foregroundThread != currentThread)
            {
                AttachThreadInput(foregroundThread, currentThread, true);
                BringWindowToTop(handle);
                ShowWindow(handle, SW_SHOW);
                AttachThreadInput(foregroundThread, currentThread, false);
            }
            else
            {
                BringWindowToTop(handle);
                ShowWindow(handle, SW_SHOW);
            }

            SetForegroundWindow(handle);
            this.Activate(); // Also call WPF activate just in case
            this.Focus();
        }



        

        




        /// <summary>
        /// Draws a 2-unit cyan border on every side of the sidebar.
        /// </summary>
        public void ShowEdgeGestureIndicator()
        {
            SidebarBorder.BorderBrush = Brushes.Cyan;
            SidebarBorder.BorderThickness = new Thickness(2);
        }

        /// <summary>
        /// Draws a red border of the given width on the sidebar's left edge when isLeft, otherwise
        /// on its right edge.
        /// </summary>
        public void ShowEdgeGestureIndicator(double width, bool isLeft)
        {
            SidebarBorder.BorderBrush = Brushes.Red;
            if (isLeft)
                SidebarBorder.BorderThickness = new Thickness(width, 0, 0, 0);
            else
                SidebarBorder.BorderThickness = new Thickness(0, 0, width, 0);
        }

        /// <summary>
        /// Removes the border drawn by either ShowEdgeGestureIndicator overload.
        /// </summary>
        public void HideEdgeGestureIndicator()
        {
            SidebarBorder.BorderBrush = Brushes.Transparent;
            SidebarBorder.BorderThickness = new Thickness(0);
        }

        /// <summary>
        /// Passes the panel's scale transform to WindowManager, which works out the scale.
        /// </summary>
        public void RefreshScale()
        {
            OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform);
        }

        /// <summary>
        /// Collapsed, not Hidden, so the indicator takes no layout space when off.
        /// </summary>
        public void UpdateSwipeVisualizer(double width, bool visible)
        {
            EdgeGestureIndicator.Width = width;
            EdgeGestureIndicator.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Any side other than "Left" gets the right layout. Left puts content in column 0 at star
        /// width and the sidebar in column 1 at 100 units. Right puts the sidebar in column 0 at
        /// 100 units and content in column 1. ShowPanelLeft and ShowPanelRight later read the
        /// sidebar's column to tell which layout is active.
        /// </summary>
        private void UpdateLayoutForSide(string side)
        {
            _currentSide = side;
            
            if (side == "Left")
            {
                // Panel on Left
                ColDef1.Width = new GridLength(1, GridUnitType.Star); 
                ColDef2.Width = new GridLength(100); 
                
                Grid.SetColumn(ContentBorder, 0);
                Grid.SetColumn(SidebarBorder, 1);
                EdgeGestureIndicator.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                // Panel on Right (Default)
                ColDef1.Width = new GridLength(100); 
                ColDef2.Width = new GridLength(1, GridUnitType.Star); 
                
                Grid.SetColumn(SidebarBorder, 0);
                Grid.SetColumn(ContentBorder, 1);
                EdgeGestureIndicator.HorizontalAlignment = HorizontalAlignment.Right;
            }
        }

        /// <summary>
        /// One-shot side override set by ShowPanelLeft and ShowPanelRight. The IsVisibleChanged
        /// handler prefers it to the configured OverlaySide and then clears it, so the next plain
        /// show uses the configured side again.
        /// </summary>
        private string? _forceSideOnce = null;

        /// <summary>
        /// The order matters: named elements exist only after InitializeComponent. The catalogue
        /// must exist before UpdateVoiceIndicator runs and before Loaded calls UpdateSidebar.
        /// NavigationService must hold ContentFrame before Loaded navigates.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            this.DataContext = this;
            InitializeSidebarItems(); 
            
            // Init Navigation Service
            var nav = NavigationService.Instance;
            nav.Initialize(ContentFrame);
            nav.Navigated += OnNavigated;

            OverlayApp.Services.WindowManager.Instance.Initialize(this);
            OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform);
            
            // Each time the window becomes visible, the layout and scale are applied again for the
            // effective side. While shown, edge gestures on that side are blocked; hiding clears
            // the block. Show and hide sounds play here, so every path that shows or hides the
            // window gets them.
            IsVisibleChanged += (s, e) => 
            {
                if ((bool)e.NewValue)
                {
                    // Example: ShowPanelLeft sets "Left" while the config says "Right"; this show
                    // uses Left and the override is then cleared.
                    string effectiveSide = _forceSideOnce ?? OverlayApp.Services.ConfigService.Instance.Config.OverlaySide;
                    
                    UpdateLayoutForSide(effectiveSide);
                    // Force scale refresh on show
                    OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform, _forceSideOnce);
                    _forceSideOnce = null; // Consumed
                    
                    App.SoundManager?.PlayPanelShow();
                    OverlayApp.Services.EdgeGestureService.Instance.SetBlockedEdge(effectiveSide); // Alleen het panel sluit zelf de poort
                }
                else
                {
                    App.SoundManager?.PlayPanelHide();
                    OverlayApp.Services.EdgeGestureService.Instance.SetBlockedEdge(null);
                }
            };

            this.Loaded += (s, e) => 
            {
                 this.Hide(); // Start hidden
                 UpdateSidebar();
                 // The view's own Performance page: the Simple view shows PerformanceSimple in its place.
                 OverlayApp.Services.NavigationService.Instance.NavigateTo(SidebarItems.FirstOrDefault(i => i.Id.StartsWith("Performance"))?.Id ?? "Performance");
                 UpdateTransparency();
                 
                 // Ensure audio resumes if driver was suspended or delayed boot
                 _ = Dispatcher.InvokeAsync(async () => {
                     await System.Threading.Tasks.Task.Delay(200);
                     App.SoundManager?.Resume();
                 });
            };
            
            // Subscribes once per window; App.SignalR has to exist by now for any of these
            // handlers to be registered.
            SubscribeToSignalR();
            
            VoiceStore.Instance.SettingsChanged += (s, e) => 
            {
                // Dispatcher.Invoke runs the update on the UI thread whichever thread raises
                // SettingsChanged.
                Dispatcher.Invoke(() => UpdateVoiceIndicator());
            };
            UpdateVoiceIndicator();
            // Loads the voice settings so the sidebar's voice dot shows before the Voice page opens.
            _ = VoiceStore.Instance.InitializeAsync();
            
            this.Deactivated += (s, e) => 
            {
            };

            this.PreviewMouseDown += (s, e) => 
            {
            };

            // Preview events reach the tracking code before the sidebar's child controls handle
            // them, so a drag that starts on a sidebar button still counts as a close swipe.
            SidebarBorder.PreviewTouchDown += OnMainWindowTouchDown;
            SidebarBorder.PreviewTouchMove += OnMainWindowTouchMove;
            SidebarBorder.PreviewTouchUp += OnMainWindowTouchUp;

            // Listen for view changes
            ViewManager.Instance.ViewsChanged += () =>
            {
                // Rebuilds the sidebar on the UI thread whenever the set of views changes.
                Dispatcher.Invoke(() => UpdateNavigationVisibility());
            };
        }

        /// <summary>
        /// Runs once the window's Win32 handle exists; the edge gesture service, hotkey and the
        /// config and language handlers are set up from here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            EdgeGestureService.Instance.Initialize(this);
            OverlayApp.Services.WindowManager.Instance.RegisterHotKey();
            
            ConfigService.Instance.ConfigChanged += OnConfigChanged;
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;

            // In debug mode, each touch report replaces the canvas contents with one text block at
            // (100,100) showing the raw, scaled and hardware values. Outside debug mode the canvas
            // is collapsed. InvokeAsync lets the reporting thread continue without waiting.
            EdgeGestureService.Instance.OnTouchDebug += (x, y, lx, ly, maxX, maxY, hX, hY, edge) => 
            {
                Dispatcher.InvokeAsync(() => 
                {
                    if (App.IsDebugMode)
                    {
                        DebugCanvas.Visibility = Visibility.Visible;
                        DebugCanvas.Children.Clear();
                        
                        var global = ConfigService.Instance.Config;
                        var tb = new TextBlock 
                        { 
                            Text = $"RAW: {x},{y}\nUSED MAX: {maxX},{maxY}\nHID HARDWARE: {hX},{hY}\nEDGE: {edge}\nTRANS: {global.SwipeGestures.ScreenTranspose}", 
                            Foreground = Brushes.Red, 
                            FontSize = 24, 
                            FontWeight = FontWeights.Bold,
                            Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0))
                        };
                        Canvas.SetLeft(tb, 100);
                        Canvas.SetTop(tb, 100);
                        DebugCanvas.Children.Add(tb); 
                    }
                    else
                    {
                        if (DebugCanvas.Visibility == Visibility.Visible) DebugCanvas.Visibility = Visibility.Collapsed;
                    }
                });
            };

            // Each command runs asynchronously on the UI thread so the delays between steps can be
            // awaited. The show paths run layout, scale, transparency, Show, a 50 ms wait, then
            // ForceForeground. If the panel is already visible, ShowPanel only rescales it and
            // brings it to the front.
            OverlayApp.Services.ActionDispatcher.Instance.OnAction += (command) => 
            {
                 Dispatcher.InvokeAsync(async () => 
                 {
                    switch (command)
                    {
                        case "ShowPanel": 
                            if (!this.IsVisible)
                            {
                                var side = OverlayApp.Services.ConfigService.Instance.Config.OverlaySide;
                                UpdateLayoutForSide(side);
                                OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform);
                                UpdateTransparency();
                                this.Show();
                                await System.Threading.Tasks.Task.Delay(50);
                                ForceForeground();
                            }
                            else
                            {
                                OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform);
                                ForceForeground();
                            }
                            break;

                        // When hidden, the panel shows on the left without changing the config.
                        // When visible with the sidebar in column 0 (right layout), it hides,
                        // waits, and reappears on the left. When already on the left, nothing
                        // happens, not even refocusing.
                        case "ShowPanelLeft":
                            if (!this.IsVisible)
                            {
                                _forceSideOnce = "Left";
                                UpdateLayoutForSide("Left");
                                OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform, "Left");
                                UpdateTransparency();
                                this.Show();
                                await System.Threading.Tasks.Task.Delay(50);
                                ForceForeground();
                            }
                            else
                            {
                                // If I am using a one-shot "Left" command but the panel is currently Right, I expect it to move to Left.
                                var currentCol = Grid.GetColumn(SidebarBorder);
                                if (currentCol == 0) // 0 means the panel is on the Right
                                {
                                    // Recalculate for Left without changing config
                                    this.Hide();
                                    await System.Threading.Tasks.Task.Delay(50);
                                    _forceSideOnce = "Left";
                                    UpdateLayoutForSide("Left");
                                    OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform, "Left");
                                    UpdateTransparency();
                                    this.Show();
                                    await System.Threading.Tasks.Task.Delay(50);
                                     ForceForeground();
                                }
                            }
                            break;
                        // Mirror of ShowPanelLeft: the sidebar in column 1 means the left layout
                        // is active, so the panel hides and reappears on the right; otherwise
                        // nothing happens.
                        case "ShowPanelRight":
                             if (!this.IsVisible)
                            {
                                _forceSideOnce = "Right";
                                UpdateLayoutForSide("Right");
                                OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform, "Right");
                                UpdateTransparency();
                                this.Show();
                                await System.Threading.Tasks.Task.Delay(50);
                                ForceForeground();
                            }
                             else
                            {
                                var currentCol = Grid.GetColumn(SidebarBorder);
                                if (currentCol == 1) // 1 means the panel is on the Left
                                {
                                    this.Hide();
                                    await System.Threading.Tasks.Task.Delay(50);
                                    _forceSideOnce = "Right";
                                    UpdateLayoutForSide("Right");
                                    OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform, "Right");
                                    UpdateTransparency();
                                    this.Show();
                                    await System.Threading.Tasks.Task.Delay(50);
                                     ForceForeground();
                                }
                            }
                            break;
                        case "HidePanel": 
                            this.Hide();
                            break;
                        // The show branch uses the configured side and leaves _forceSideOnce
                        // unset, so IsVisibleChanged lays out for the configured side too.
                        case "TogglePanel":
                            if (this.IsVisible)
                            {
                                this.Hide();
                            }
                            else
                            {
                                // SHOW Logic
                                var side = OverlayApp.Services.ConfigService.Instance.Config.OverlaySide;
                                UpdateLayoutForSide(side);
                                OverlayApp.Services.WindowManager.Instance.RefreshScale(MainScaleTransform);
                                UpdateTransparency();
                                this.Show();
                                await System.Threading.Tasks.Task.Delay(50);
                                ForceForeground();
                            }
                            break;
                        // Flips the flag, saves it to the config and applies the new opacity right
                        // away.
                        case "ToggleTransparent":
                            var c = ConfigService.Instance.Config;
                            c.IsTransparent = !c.IsTransparent;
                            ConfigService.Instance.SaveConfig();
                            UpdateTransparency();
                            break;
                        // Shutdown closes the application's windows, so OnClosed still runs and
                        // disposes WindowManager.
                        case "ExitApp": Application.Current.Shutdown(); break;
                    }
                 }); 
            };
        }

        /// <summary>
        /// Base close handling runs first, then the shared WindowManager is disposed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            OverlayApp.Services.WindowManager.Instance.Dispose();
        }

        /// <summary>
        /// Click handler for sidebar buttons whose Tag holds a page id; other senders or non-string
        /// tags are ignored.
        /// </summary>
        private void NavigateToPage(object sender, RoutedEventArgs e)
        {
             if (sender is Button btn && btn.Tag is string id)
             {
                 NavigationService.Instance.NavigateTo(id);
             }
        }

        /// <summary>
        /// Registers the hotkey again on the UI thread after each config change, so a changed
        /// hotkey setting takes effect.
        /// </summary>
        private void OnConfigChanged()
        {
            Dispatcher.Invoke(() =>
            {
                OverlayApp.Services.WindowManager.Instance.RegisterHotKey();
            });
        }

        /// <summary>
        /// Navigates to the current page again so it is rebuilt in the new language, then
        /// retranslates the sidebar. The nested Dispatcher.Invoke inside RefreshSidebarTranslations
        /// runs directly, since this code is already on the UI thread.
        /// </summary>
        private void OnLanguageChanged()
        {
            Dispatcher.Invoke(() =>
            {
                // Refresh currently attached page UI if loaded
                string curKey = NavigationService.Instance.CurrentPageKey;
                if (!string.IsNullOrEmpty(curKey))
                {
                    NavigationService.Instance.NavigateTo(curKey);
                }
                
                // Refresh sidebar items
                RefreshSidebarTranslations();
            });
        }
    }
}
