using System.Threading.Tasks;
using System.Windows;
using MainApp.Services;

namespace MainApp
{
    /// <summary>
    /// Started by the service, the overlay and its tray with "--page &lt;tag&gt;" (a sidebar tag, or
    /// M2Config) and "--topmost".
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The one client of the service's telemetry and input hubs. It exists before any page or
        /// service that calls it is built.
        /// </summary>
        public static SignalRService SignalR { get; } = new SignalRService();

        /// <summary>Shows the debug log section in the general settings.</summary>
        public static bool IsDebugMode { get; set; }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            string? page = null;
            bool topmost = false;
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "--page" && i + 1 < e.Args.Length) page = e.Args[++i];
                else if (e.Args[i] == "--topmost") topmost = true;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Topmost = topmost;
            window.Show();

            // The pages read their lists (pads, sensors, languages) from the service once, as they
            // are built, so the first one opens after the hubs are up.
            await Task.WhenAll(TranslationManager.Instance.InitializeAsync(), SignalR.ConnectAsync());
            window.OpenPage(page ?? "Gamepads");
            if (topmost) window.Activate();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Exit runs as the dispatcher stops, so an await here would never resume: the last
            // flush of new texts and the disposals run on the thread pool and are waited for, at
            // most a few seconds, since a hub handler still marshalling to this blocked thread
            // would hold the disposal.
            Task.Run(async () =>
            {
                await TranslationManager.Instance.DisposeAsync();
                await SignalR.DisposeAsync();
            }).Wait(TimeSpan.FromSeconds(5));
        }
    }
}
