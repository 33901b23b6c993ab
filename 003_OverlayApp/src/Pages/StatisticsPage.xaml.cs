/*
 * Shows a live line chart of selected hardware metrics over a time window the user can change. The
 * constructor builds the plot before LoadSettings, because AddSeries does nothing while _plotModel
 * is null. Checkbox toggles add or remove one LineSeries per metric and store the choice in
 * ConfigService. OnDataUpdated runs after each App.Statistics update while the page is loaded, and
 * also after a toggle or a scale change. It rebuilds every active series from the newest samples
 * so they fill the current window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OverlayApp.Models;
using OverlayApp.Services;

namespace OverlayApp.Pages
{
    public partial class StatisticsPage : Page
    {
        private PlotModel? _plotModel;
        private Dictionary<string, LineSeries> _seriesDict = new();
        /// <summary>
        /// Width of the visible window in whole seconds. It is also the X axis maximum and sets how
        /// many samples OnDataUpdated draws.
        /// </summary>
        private int _timeScale = 30; // Default 30 seconds

        /// <summary>
        /// Keyed by the display name that LoadSettings and the checkbox Tag values also use.
        /// AddSeries ignores any name that is missing here, so a checkbox whose Tag matches no key
        /// never draws a line.
        /// </summary>
        private readonly Dictionary<string, (OxyColor Color, string DataKey)> _metricConfigs = new()
        {
            { "FPS", (OxyColor.Parse("#00FF00"), "fps") },
            { "CPU Temp", (OxyColor.Parse("#FF6B6B"), "cpuTemp") },
            { "GPU Temp", (OxyColor.Parse("#FFA500"), "gpuTemp") },
            { "CPU Usage", (OxyColor.Parse("#4ECDC4"), "cpuUsage") },
            { "GPU Usage", (OxyColor.Parse("#95E1D3"), "gpuUsage") },
            { "Fan Speed", (OxyColor.Parse("#A8DADC"), "fanSpeedPercent") },
            { "PKG Power", (OxyColor.Parse("#FFD93D"), "cpuPower") },
            { "TDP Actual", (OxyColor.Parse("#FF4500"), "tdpLimit") }
        };

        public StatisticsPage()
        {
            InitializeComponent();
            InitializePlot();
            TimeScaleText.Text = $"{_timeScale} {TranslationManager.Instance.T("seconds")}";
            LoadSettings();

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Attached on each load, so a page shown again after OnUnloaded is drawn again.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (App.Statistics != null)
            {
                App.Statistics.DataUpdated += OnDataUpdated;
                OnDataUpdated(); // Immediate update on load
            }
        }

        /// <summary>
        /// Detaches from the shared statistics source so an unloaded page stops redrawing on each
        /// update.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (App.Statistics != null)
            {
                App.Statistics.DataUpdated -= OnDataUpdated;
            }
        }

        private void InitializePlot()
        {
            // Every background and border is transparent so only the lines and the Y gridlines
            // show.
            _plotModel = new PlotModel
            {
                PlotAreaBorderColor = OxyColors.Transparent,
                Background = OxyColors.Transparent,
                PlotAreaBackground = OxyColors.Transparent
            };

            // X axis (time)
            _plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                Minimum = 0,
                Maximum = _timeScale
            });

            // Y axis (values)
            _plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = OxyColor.Parse("#222222"),
                MinorGridlineStyle = LineStyle.None,
                TextColor = OxyColors.Gray,
                AxislineColor = OxyColors.Gray,
                TicklineColor = OxyColors.Gray
            });

            // Binding the model here lets AddSeries and OnDataUpdated change the chart by editing
            // _plotModel and invalidating it.
            StatsPlot.Model = _plotModel;
        }

        private void LoadSettings()
        {
            var config = ConfigService.Instance.Config;

            var checkboxMap = new Dictionary<string, CheckBox>
            {
                { "FPS", ChkFps },
                { "CPU Temp", ChkCpuTemp },
                { "GPU Temp", ChkGpuTemp },
                { "CPU Usage", ChkCpuUsage },
                { "GPU Usage", ChkGpuUsage },
                { "Fan Speed", ChkFanSpeed },
                { "PKG Power", ChkPkgPower },
                { "TDP Actual", ChkTdpActual }
            };

            foreach (var kvp in checkboxMap)
            {
                // Metrics with no stored toggle are left as the markup sets them and get no series
                // here.
                if (config.StatisticsToggles.TryGetValue(kvp.Key, out bool isEnabled))
                {
                    // Handlers are detached while IsChecked is set, so restoring a stored state
                    // does not fire OnMetricChecked. That would save the config again and trigger
                    // a redraw during construction.
                    kvp.Value.Checked -= OnMetricChecked;
                    kvp.Value.Unchecked -= OnMetricChecked;
                    kvp.Value.IsChecked = isEnabled;
                    if (isEnabled) AddSeries(kvp.Key);
                    kvp.Value.Checked += OnMetricChecked;
                    kvp.Value.Unchecked += OnMetricChecked;
                }
            }
        }

        private void OnMetricChecked(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox check) return;
            // Tag carries the metric key, and it must match a key in _metricConfigs for a series
            // to be created.
            var tag = check.Tag as string;
            if (tag == null) return;

            bool isChecked = check.IsChecked == true;

            if (isChecked)
            {
                AddSeries(tag);
                // Force immediate update after adding series
                OnDataUpdated();
            }
            else
            {
                RemoveSeries(tag);
            }

            // Save state to config
            ConfigService.Instance.Config.StatisticsToggles[tag] = isChecked;
            // Every toggle is written to the config at once, so LoadSettings restores it the next
            // time the page is built.
            ConfigService.Instance.SaveConfig();
        }

        private void AddSeries(string metricName)
        {
            // The duplicate check keeps a repeated Checked event from adding a second line for the
            // same metric.
            if (_plotModel == null || !_metricConfigs.ContainsKey(metricName) || _seriesDict.ContainsKey(metricName))
                return;

            var config = _metricConfigs[metricName];
            var series = new LineSeries
            {
                Title = TranslationManager.Instance.T(metricName),
                Color = config.Color,
                StrokeThickness = 2,
                MarkerType = MarkerType.Circle,
                MarkerSize = 1.5,
                MarkerFill = config.Color,
                LineStyle = LineStyle.Solid
            };

            _seriesDict[metricName] = series;
            _plotModel.Series.Add(series);
            // The new series starts empty, and OnMetricChecked fills it right after by calling
            // OnDataUpdated.
            _plotModel.InvalidatePlot(true);
        }

        private void RemoveSeries(string metricName)
        {
            if (_seriesDict.TryGetValue(metricName, out var series))
            {
                _plotModel?.Series.Remove(series);
                _seriesDict.Remove(metricName);
                _plotModel?.InvalidatePlot(true);
            }
        }

        private void OnTimeScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated, so 45.7 gives a 45-second window.
            _timeScale = (int)e.NewValue;
            // The text and the plot are null-checked because this handler can run before the
            // constructor has set them up.
            if (TimeScaleText != null)
                TimeScaleText.Text = $"{_timeScale} {TranslationManager.Instance.T("seconds")}";
            
            if (_plotModel != null && _plotModel.Axes.Count > 0)
            {
                // Index 0 is the time axis only because InitializePlot adds it before the value
                // axis.
                var axis = _plotModel.Axes[0]; // X axis is added first
                axis.Maximum = _timeScale;
                _plotModel.InvalidatePlot(true);
            }
            OnDataUpdated();
        }

        private void OnDataUpdated()
        {
            // Invoke runs the rebuild on the page's UI thread, so the handler can be called from
            // another thread.
            Dispatcher.Invoke(() =>
            {
                if (_plotModel == null) return;
                try
                {
                    foreach (var kvp in _seriesDict)
                    {
                        var metricName = kvp.Key;
                        var series = kvp.Value;
                        var data = App.Statistics.GetMetricData(metricName);
                        
                        // Each series is rebuilt from scratch on every update rather than
                        // extended, so a changed window or interval takes effect at once.
                        series.Points.Clear();

                        // Get update interval from config to calculate expected samples
                        int updateIntervalMs = ConfigService.Instance.Config.CoreUpdateIntervalMs;
                        // A zero or negative interval falls back to 100 ms, which also prevents a
                        // division by zero below.
                        if (updateIntervalMs <= 0) updateIntervalMs = 100;
                        double samplesPerSecond = 1000.0 / updateIntervalMs;
                        // At 100 ms and a 30 s scale this gives 10 samples per second and 300
                        // expected samples.
                        int expectedSamples = (int)(_timeScale * samplesPerSecond);

                        // Take only the latest samples that fit in the time scale
                        // Space them according to their age, so recent data is on the right
                        int totalAvailable = data.Count;
                        int samplesToUse = Math.Min(totalAvailable, expectedSamples);
                        // Skips the oldest samples. For example, with 500 stored and 300 expected,
                        // drawing starts at index 200.
                        int startIndex = totalAvailable - samplesToUse;
                        
                        for (int i = 0; i < samplesToUse; i++)
                        {
                            double value = data[startIndex + i];
                            // Position samples evenly across the time scale, with most recent on the right
                            double secondsFromOldest = i / samplesPerSecond;
                            // With 150 samples at 10 per second on a 30 s scale, x runs from 15 to
                            // 29.9, so a short history sits flush right.
                            double x = _timeScale - (samplesToUse / samplesPerSecond) + secondsFromOldest;
                            series.Points.Add(new DataPoint(x, value));
                        }
                    }

                    _plotModel.InvalidatePlot(true);
                }
                catch
                {
                    // Silently ignore plot update errors
                }
            });
        }
    }
}
