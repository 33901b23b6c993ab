using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OverlayApp.Services
{
    public class StatisticsService
    {
        public event Action DataUpdated; // Triggered when new batch of data arrives
        
        /// <summary>
        /// Keyed by display metric name and guarded by _lock. Readers only receive copies.
        /// </summary>
        private readonly Dictionary<string, List<double>> _dataBuffers = new Dictionary<string, List<double>>();
        private readonly object _lock = new object();
        public int TimeScale { get; set; } = 30; // Seconds
        // StatisticsPage's largest time scale (300 s) at the service's default update interval
        // (CoreUpdateIntervalMs, 100 ms).
        private const int MaxSamples = 300 * 1000 / 100;
        
        // Mapping: Telemetry Property Name -> Metric Name
        private readonly Dictionary<string, string> _propertyToMetricMap = new Dictionary<string, string>
        {
            { "fps", "FPS" },
            { "cpuTemp", "CPU Temp" },
            { "gpuTemp", "GPU Temp" },
            { "cpuUsage", "CPU Usage" },
            { "gpuUsage", "GPU Usage" },
            { "fanSpeedPercent", "Fan Speed" },
            { "cpuPower", "PKG Power" },
            { "tdpLimit", "TDP Actual" }
        };

        public StatisticsService()
        {
            // Initialize buffers for all metric names to ensure availability
            foreach (var metricName in _propertyToMetricMap.Values)
            {
                _dataBuffers[metricName] = new List<double>();
            }
        }

        /// <summary>
        /// Call this once, after App.SignalR exists. If it is null, nothing subscribes; a second
        /// call subscribes again and records every sample twice.
        /// </summary>
        public void Initialize()
        {
            // Subscribe to SignalR
            if (App.SignalR != null)
            {
                App.SignalR.TelemetryReceived += OnTelemetryReceived; 
            }
        }

        private void OnTelemetryReceived(object telemetry)
        {
            try
            {
                // A payload that is not a JsonElement throws here, and the catch below drops that
                // packet.
                var element = (JsonElement)telemetry;
                bool anyUpdated = false;

                lock (_lock)
                {
                    foreach (var kvp in _propertyToMetricMap)
                    {
                        string jsonProp = kvp.Key;
                        string metricName = kvp.Value;
                        
                        if (element.TryGetProperty(jsonProp, out var prop))
                        {
                            // A present but non-numeric property, such as null, is recorded as 0
                            // rather than skipped.
                            double val = 0;
                            if (prop.ValueKind == JsonValueKind.Number) 
                            {
                                // A fractional fps such as 59.5 is read as a double and kept as is.
                                val = jsonProp == "fps" ? prop.GetDouble() : prop.GetSingle();
                            }
                            
                            // Convert TDP from mW to Watts for consistency with other power metrics
                            if (metricName == "TDP Actual")
                            {
                                // For example, 15000 mW becomes 15.0 W.
                                val = val / 1000.0;
                            }
                            
                            // Buffer management
                            if (!_dataBuffers.ContainsKey(metricName))
                                _dataBuffers[metricName] = new List<double>();

                            var buffer = _dataBuffers[metricName];
                            // Each packet appends one sample per metric present, capped at
                            // MaxSamples with the oldest dropped.
                            buffer.Add(val);
                            
                            if (buffer.Count > MaxSamples) buffer.RemoveAt(0);
                            
                            anyUpdated = true;
                        }
                    }
                }

                if (anyUpdated)
                {
                    // This is raised after the lock is released, so subscribers that marshal to
                    // another thread and read data do not wait on it.
                    DataUpdated?.Invoke();
                }
            }
            catch 
            { 
                // Silent fail on parsing
            }
        }

        public List<double> GetMetricData(string metricName)
        {
            lock (_lock)
            {
                if (_dataBuffers.TryGetValue(metricName, out var buffer))
                {
                    // A copy is returned so callers can enumerate it while new samples arrive.
                    return new List<double>(buffer);
                }
                // An unknown metric name yields an empty list, never null.
                return new List<double>();
            }
        }
    }
}
