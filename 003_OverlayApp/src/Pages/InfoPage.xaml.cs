/*
 * Shows static machine details and live usage for this page. The constructor loads device info
 * through DeviceService, subscribes to App.SignalR telemetry for the CPU and GPU clock text, and
 * starts a one-second timer that refreshes the RAM and VRAM cards. Loaded and Unloaded attach and
 * detach the telemetry handler and start and stop the timer, so both run only while the page is
 * shown. The VRAM counter is found on a worker thread before the timer exists, so VRAM figures
 * appear only if that lookup found an adapter instance.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OverlayApp.Services;
using OverlayApp.Models;

namespace OverlayApp.Pages
{
    public partial class InfoPage : Page
    {
        private readonly DeviceService _deviceService;
        private DispatcherTimer? _monitorTimer;
        /// <summary>
        /// Stays null when the GPU Adapter Memory category has no non-empty instance or the lookup
        /// throws; UpdateMemoryStats then skips the VRAM card.
        /// </summary>
        private PerformanceCounter? _vramCounter;
        private Microsoft.VisualBasic.Devices.ComputerInfo _computerInfo;

        public InfoPage()
        {
            InitializeComponent();
            _deviceService = new DeviceService();
            _computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
            LoadInfo();
            SubscribeToEvents();
            SetupMonitoring();
            // SubscribeToEvents removes before adding, so calling it again here still leaves one
            // handler. The timer may still be null while SetupMonitoring awaits; SetupMonitoring
            // starts it once it is created.
            Loaded += (s, e) =>
            {
                SubscribeToEvents();
                _monitorTimer?.Start();
            };
            // Detaching stops the shared App.SignalR event from updating this page while it is
            // hidden.
            Unloaded += (s, e) =>
            {
                if (App.SignalR != null)
                {
                    App.SignalR.TelemetryReceived -= OnTelemetryReceived;
                }
                _monitorTimer?.Stop();
            };
        }

        /// <summary>
        /// The counter lookup runs on the thread pool. Code after the await resumes on the UI
        /// thread, so the DispatcherTimer is created there and its Tick runs there.
        /// </summary>
        private async void SetupMonitoring()
        {
            await Task.Run(() =>
            {
                try 
                {
                    var category = new PerformanceCounterCategory("GPU Adapter Memory");
                    string instanceName = "";
                    string[] instanceNames = category.GetInstanceNames();
                    // Only the first non-empty instance is used, so with several adapters just one
                    // is measured.
                    foreach (string name in instanceNames) 
                    {
                        if (!string.IsNullOrEmpty(name)) 
                        {
                            instanceName = name;
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(instanceName))
                    {
                        _vramCounter = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", instanceName);
                    }
                } catch {}
            });

            _monitorTimer = new DispatcherTimer();
            _monitorTimer.Interval = TimeSpan.FromSeconds(1);
            _monitorTimer.Tick += MonitorTimer_Tick;
            _monitorTimer.Start();
        }

        private void MonitorTimer_Tick(object? sender, EventArgs e)
        {
            UpdateMemoryStats();
        }

        private void UpdateMemoryStats()
        {
            try 
            {
                // RAM
                ulong totalMem = _computerInfo.TotalPhysicalMemory;
                ulong availMem = _computerInfo.AvailablePhysicalMemory;
                // Used memory is total minus available. Dividing by 2^30 gives GiB, so
                // 12,884,901,888 bytes shows as 12.0 GB.
                ulong usedMem = totalMem - availMem;
                
                double usedGB = usedMem / 1073741824.0;
                
                if (RamCard != null)
                {
                    RamCard.Value = $"{usedGB:F1} GB";
                    // Below 70 percent is green, 70 to just under 90 is amber, and 90 or more is
                    // red. For example, 16 GiB total with 4 GiB available is 75 percent, which is
                    // amber.
                    double ramPercent = (double)usedMem / totalMem * 100;
                    
                    // Dynamic color
                    RamCard.IndicatorBrush = ramPercent < 70 ? new SolidColorBrush(Color.FromRgb(32, 255, 64)) :
                                             ramPercent < 90 ? new SolidColorBrush(Color.FromRgb(255, 170, 0)) :
                                             new SolidColorBrush(Color.FromRgb(255, 64, 32));
                }
                
                // VRAM
                if (_vramCounter != null)
                {
                    // The counter reads dedicated GPU memory in use, in bytes. It is scaled to GiB
                    // the same way as RAM.
                    float vramBytes = _vramCounter.NextValue();
                    double vramGB = vramBytes / 1073741824.0;
                    
                    if (VramCard != null)
                    {
                        VramCard.Value = $"{vramGB:F1} GB";
                        VramCard.IndicatorBrush = new SolidColorBrush(Color.FromRgb(32, 64, 255)); // Blue for GPU
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Removing first makes re-adding idempotent, so the constructor call and every Loaded call
        /// together keep a single subscription.
        /// </summary>
        private void SubscribeToEvents()
        {
            if (App.SignalR != null)
            {
                try
                {
                    App.SignalR.TelemetryReceived -= OnTelemetryReceived;
                    App.SignalR.TelemetryReceived += OnTelemetryReceived;
                }
                catch
                {
                    // Ignore subscription errors
                }
            }
        }

        private void OnTelemetryReceived(object telemetry)
        {
            // Invoke blocks the raising thread until the UI thread applies the update, so the text
            // blocks are only touched on their own thread.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    // If the payload is not a JsonElement, this cast throws and the update is
                    // dropped by the catch below. The same happens when a clock value is not a
                    // number.
                    var telemetryJson = (System.Text.Json.JsonElement)telemetry;

                    // Update CPU frequency
                    if (telemetryJson.TryGetProperty("cpuClock", out var cpuClock))
                    {
                        CpuFreqText.Text = TranslationManager.Instance.T("Current: {0:F0} MHz", cpuClock.GetSingle());
                    }

                    // Update GPU frequency
                    if (telemetryJson.TryGetProperty("gpuClock", out var gpuClock))
                    {
                        GpuFreqText.Text = TranslationManager.Instance.T("Current: {0:F0} MHz", gpuClock.GetSingle());
                    }
                }
                catch { /* Ignore parsing errors */ }
            });
        }

        private async void LoadInfo()
        {
            // The await resumes on the UI thread, so the controls are set directly. A null result
            // leaves every field unchanged.
            MachineInfo info = await _deviceService.GetMachineInfoAsync();

            if (info != null)
            {
                ModelText.Text = info.Model;
                CpuText.Text = info.CpuModel;
                
                // When GpuMemoryGB is zero or less, only the GPU model is shown and the VRAM card
                // title is left unchanged.
                if (info.GpuMemoryGB > 0)
                {
                    GpuText.Text = TranslationManager.Instance.T("{0} ({1:F1} GB VRAM)", info.GpuModel, info.GpuMemoryGB);
                    if (VramCard != null)
                    {
                        VramCard.Title = TranslationManager.Instance.T("VRAM (Total {0:F1} GB)", info.GpuMemoryGB);
                    }
                }
                else
                {
                    GpuText.Text = info.GpuModel;
                }
                
                ManufacturerText.Text = info.Manufacturer;
                
                // Update RAM card title with Total RAM
                if (info.MemoryGB > 0 && RamCard != null)
                {
                    RamCard.Title = TranslationManager.Instance.T("RAM (Total {0:F1} GB)", info.MemoryGB);
                }

                try
                {
                    // Custom devices look for the image under Resources beside the executable and
                    // fall back to the packed resource of the same name. Other devices use the
                    // packed resource directly.
                    if (info.IsCustom)
                    {
                        string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", info.ImagePath);
                        if (System.IO.File.Exists(filePath))
                        {
                            DeviceImage.Source = new BitmapImage(new Uri(filePath, UriKind.Absolute));
                        }
                        else
                        {
                            // Fallback to embedded resource
                            string resourcePath = $"pack://application:,,,/OverlayApp;component/Resources/{info.ImagePath}";
                            DeviceImage.Source = new BitmapImage(new Uri(resourcePath));
                        }
                    }
                    else
                    {
                        string resourcePath = $"pack://application:,,,/OverlayApp;component/Resources/{info.ImagePath}";
                        DeviceImage.Source = new BitmapImage(new Uri(resourcePath));
                    }
                }
                catch
                {
                    // Try generic fallback based on device type
                    try
                    {
                        // This runs when building any image source above throws, for example when
                        // a pack URI names a missing resource. Device types other than handheld or
                        // laptop, compared in lower case, get the desktop image.
                        string fallback = info.DeviceType.ToLower() switch
                        {
                            "handheld" => "handheld_generic.png",
                            "laptop" => "laptop_generic.png",
                            _ => "desktop_generic.png"
                        };
                        string resourcePath = $"pack://application:,,,/OverlayApp;component/Resources/{fallback}";
                        DeviceImage.Source = new BitmapImage(new Uri(resourcePath));
                    }
                    catch
                    {
                        // If the generic image also fails, the image is cleared so no exception
                        // escapes this async void method.
                        DeviceImage.Source = null;
                    }
                }
            }
        }
    }
}
