/*
 * Edits a start and an end gradient profile, each holding STAPM, slow, fast and APU ratios, and
 * plots each limit as TDP × ratio. The ratio moves linearly from the start to the end value as TDP
 * goes from 5 W to the simulation slider's maximum. The profile sliders are bound to the config's
 * profile objects, so edits change the in-memory config and redraw at once; Save only writes it to
 * disk. The simulation slider picks one TDP whose derived limits are shown as labels. After
 * loading, device info can raise that slider's maximum and trigger a redraw.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MainApp.Services;
using MainApp.Models;

namespace MainApp.Pages
{
    public partial class GradientTdpPage : Page
    {
        private GradientConfig _config;
        /// <summary>
        /// Guards the slider and canvas handlers, which can fire during InitializeComponent before
        /// _config is set in LoadSettings.
        /// </summary>
        private bool _isLoaded = false;
        private DeviceService _deviceService;

        public GradientTdpPage()
        {
            InitializeComponent();
            _deviceService = new DeviceService();
            LoadSettings();
            this.Loaded += Page_Loaded;
            _isLoaded = true;
            // This first call usually returns early because the canvas has no size before layout;
            // the canvas's SizeChanged handler then does the first real draw.
            UpdateGraph();
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var info = await _deviceService.GetMachineInfoAsync();
            // If device info is missing or has no user maximum, the slider keeps its XAML maximum.
            if (info != null && info.UserMaxTdp > 0)
            {
                // Divided by 1000 for the slider, so 30000 becomes 30.
                double maxTdp = info.UserMaxTdp / 1000.0;
                SimulationSlider.Maximum = maxTdp;
                UpdateGraph(); // Redraw with the new maximum
            }
        }

        private void LoadSettings()
        {
            _config = ConfigService.Instance.Config.GradientSettings;
            
            // Bind the config objects directly for best sync
            StartProfileSlider.DataContext = _config.StartProfile;
            EndProfileSlider.DataContext = _config.EndProfile;

            bool slowEditable = MainApp.Services.ConfigService.Instance.Config.Performance.IsSlowEditable;
            StartProfileSlider.IsSlowEditable = slowEditable;
            EndProfileSlider.IsSlowEditable = slowEditable;

            // Profile edits only redraw here; nothing is saved until Save_Click.
            StartProfileSlider.ValueChanged += (s, e) => {
                 UpdateGraph();
            };
             EndProfileSlider.ValueChanged += (s, e) => {
                 UpdateGraph();
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Writes the whole config, including profile edits already applied through the
            // bindings.
            ConfigService.Instance.SaveConfig();
            MessageBox.Show(TranslationManager.Instance.T("Configuration Saved!"), TranslationManager.Instance.T("Success"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SimulationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
             if (_isLoaded) UpdateGraph();
        }

        private void GraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isLoaded) UpdateGraph();
        }

        private void UpdateGraph()
        {
            // Drawing needs a laid-out canvas; every call clears the canvas and redraws all
            // elements.
            if (GraphCanvas.ActualWidth == 0 || GraphCanvas.ActualHeight == 0) return;
            
            GraphCanvas.Children.Clear();

            double w = GraphCanvas.ActualWidth;
            double h = GraphCanvas.ActualHeight;
            double minTdp = 5.0; 
            double maxTdp = SimulationSlider.Maximum;
            double simVal = SimulationSlider.Value;
            
            // The x axis spans minTdp to maxTdp, while the y axis is fixed at 0–65 W whatever the
            // maximum.
            double displayMaxY = 65.0; // Fixed visual scale

            DrawGuideline(0, h, w, 0, Colors.Gray); // Diagonal for reference

            // Draw Curves
            DrawCurve(minTdp, maxTdp, w, h, displayMaxY, _config.StartProfile.StapmRatio, _config.EndProfile.StapmRatio, Colors.Green);
            DrawCurve(minTdp, maxTdp, w, h, displayMaxY, _config.StartProfile.SlowRatio, _config.EndProfile.SlowRatio, Colors.Orange);
             DrawCurve(minTdp, maxTdp, w, h, displayMaxY, _config.StartProfile.FastRatio, _config.EndProfile.FastRatio, Colors.OrangeRed);
            DrawCurve(minTdp, maxTdp, w, h, displayMaxY, _config.StartProfile.ApuRatio, _config.EndProfile.ApuRatio, Colors.Red);

            // Current Marker
            double xPos = ((simVal - minTdp) / (maxTdp - minTdp)) * w;
            // Marker x is the simulated TDP's share of the range; with min 5, max 30 and value
            // 17.5 it sits at 0.5 × width.
            var marker = new Line { X1 = xPos, Y1 = 0, X2 = xPos, Y2 = h, Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 } };
            GraphCanvas.Children.Add(marker);
            
            // Update Labels
            UpdateValues(simVal, minTdp, maxTdp);
        }

        private void DrawCurve(double minTdp, double maxTdp, double width, double height, double maxY, double startRatio, double endRatio, Color color)
        {
            var polyline = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 2 };
            // Plots 21 points spaced evenly. With min 5, max 30 and ratios 1.0→1.2, point 10 has x
            // = 17.5 and ratio 1.1, giving y = 19.25 W, drawn 19.25 / 65 of the height up from the
            // bottom.
            int steps = 20;

            for (int i = 0; i <= steps; i++)
            {
               double ratio = (double)i / steps;
               double x = minTdp + (ratio * (maxTdp - minTdp));
               
               // Linear Interpolation of Ratios
               double currentRatio = startRatio + (ratio * (endRatio - startRatio));
               
               double y = x * currentRatio;

               double px = (i / (double)steps) * width;
               // Subtracting from height flips the axis so larger watts draw higher; values above
               // maxY land above the canvas top.
               double py = height - ((y / maxY) * height);

               polyline.Points.Add(new Point(px, py));
            }
            GraphCanvas.Children.Add(polyline);
        }
        
        private void DrawGuideline(double x1, double y1, double x2, double y2, Color color)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = new SolidColorBrush(color), StrokeThickness = 1, Opacity = 0.5 };
            GraphCanvas.Children.Add(line);
        }

        private void UpdateValues(double currentTdp, double minTdp, double maxTdp)
        {
             // The clamp keeps the interpolation within the two profiles. For example, with TDP 20
             // on 5–30 the ratio is 0.6; STAPM ratios 1.0→1.5 give 1.3, and the label shows 26W
             // after truncation.
             double ratio = (currentTdp - minTdp) / (maxTdp - minTdp);
             if (ratio < 0) ratio = 0;
             if (ratio > 1) ratio = 1;

             double currStapm = Lerp(_config.StartProfile.StapmRatio, _config.EndProfile.StapmRatio, ratio);
             double currSlow = Lerp(_config.StartProfile.SlowRatio, _config.EndProfile.SlowRatio, ratio);
             double currFast = Lerp(_config.StartProfile.FastRatio, _config.EndProfile.FastRatio, ratio);
             double currApu = Lerp(_config.StartProfile.ApuRatio, _config.EndProfile.ApuRatio, ratio);

             ValStapm.Text = $"STAPM: {(int)(currentTdp * currStapm)}W";
             ValSlow.Text = $"SLOW: {(int)(currentTdp * currSlow)}W";
             ValFast.Text = $"FAST: {(int)(currentTdp * currFast)}W";
             ValApu.Text = $"APU: {(int)(currentTdp * currApu)}W";
        }

        private double Lerp(double start, double end, double amount)
        {
            // Returns start at amount 0 and end at amount 1.
            return start + (end - start) * amount;
        }
    }
}
