/*
 * Holds one lazily created instance that turns page keys into freshly built WPF pages and shows
 * them in a single Frame. Initialize must receive that frame first, because until then every
 * NavigateTo call does nothing. On a known key, NavigateTo builds the page, records the key in
 * CurrentPageKey, navigates the frame and then raises Navigated with the same key so listeners can
 * follow the change.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace OverlayApp.Services
{
    public class NavigationService
    {
        private static NavigationService _instance;
        public static NavigationService Instance => _instance ??= new NavigationService();

        private Frame _contentFrame;
        
        /// <summary>
        /// Starts empty and changes only after a successful navigation, so an unknown key leaves
        /// the previous key in place.
        /// </summary>
        public string CurrentPageKey { get; private set; } = "";
        /// <summary>
        /// Raised after the frame has been told to navigate, carrying the key that was just stored.
        /// </summary>
        public event Action<string> Navigated;

        private NavigationService() 
        { 
            // Default constructor
        }

        public void Initialize(Frame frame)
        {
            _contentFrame = frame;
        }

        public void NavigateTo(string pageName)
        {
            // Calls made before Initialize return here with no state change and no event.
            if (_contentFrame == null) return;

            var config = ViewManager.Instance.GetPageConfig(pageName);
            
            // Versuche eine tatsächliche Page zu laden
            Page newPage = null;
            
            // Each call builds a new page object, so page state is not kept between visits.
            // Matching is case-sensitive, and any key not listed, such as "info", leaves newPage
            // null.
            switch (pageName)
            {
                case "Performance":
                    newPage = new Pages.PerformancePage();
                    break;
                case "PerformanceSimple":
                    newPage = new Pages.PerformancePageSimple();
                    break;
                case "Info":
                    newPage = new Pages.InfoPage();
                    break;
                case "Display":
                    newPage = new Pages.DisplayPage();
                    break;
                case "Audio":
                    newPage = new Pages.AudioPage();
                    break;
                case "Voice":
                    newPage = new Pages.VoicePage();
                    break;
                case "Controller":
                    newPage = new Pages.ControllerPage();
                    break;
                case "Notifications":
                    newPage = new Pages.NotificationsPage();
                    break;
                case "Sensors":
                    newPage = new Pages.SensorsPage();
                    break;
                case "Statistics":
                    newPage = new Pages.StatisticsPage();
                    break;
                case "Setup":
                    newPage = new Pages.SetupPage();
                    break;
            }
            
            // A null page means an unknown key, so nothing is updated and Navigated is not raised.
            if (newPage != null)
            {
                CurrentPageKey = pageName;
                _contentFrame.Navigate(newPage);
                Navigated?.Invoke(pageName);
            }
        }
    }
}
