/*
 * Loads gamepad descriptions once, at construction, from Data/gamepads.json under the application
 * base directory, and looks up the entry for a connected device. GetConfig turns the numeric
 * vendor, product and report ids into "0x"-prefixed upper-case hex strings and compares them,
 * ignoring case, with the strings read from JSON. An entry with an empty Transport or ReportId
 * matches any value of that field. AxisMappingConfig.Parse turns an axis string such as
 * "Index:14,Scale:0.5" into an AxisDefinition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CoreService.Services.Input
{
    public class DeviceConfigService
    {
        /// <summary>
        /// Stays an empty list when the file is missing or malformed, or has no Gamepads array, so
        /// GetConfig then returns null for every device.
        /// </summary>
        public List<GamepadConfig> Gamepads { get; private set; } = new();

        public DeviceConfigService()
        {
            LoadConfig();
        }

        private void LoadConfig()
        {
            // Any exception while reading or deserializing is caught, which leaves Gamepads as it
            // was.
            try
            {
                string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "gamepads.json");
                if (File.Exists(dataPath))
                {
                    string json = File.ReadAllText(dataPath);
                    var root = JsonSerializer.Deserialize<GamepadConfigRoot>(json);
                    if (root?.Gamepads != null)
                    {
                        Gamepads = root.Gamepads;
                    }
                }
            }
            catch (Exception)
            {
                // Load errors are not logged
            }
        }

        /// <summary>
        /// Example: vid 1118, pid 2821 and reportId 1 become "0x045E", "0x0B05" and "0x01". The
        /// first matching entry in file order wins, so a wildcard entry placed earlier hides a more
        /// specific one after it.
        /// </summary>
        public GamepadConfig? GetConfig(int vid, int pid, string transport, int reportId)
        {
            string vidStr = $"0x{vid:X4}";
            string pidStr = $"0x{pid:X4}";
            string reportIdStr = $"0x{reportId:X2}";

            // Try exact match
            return Gamepads.FirstOrDefault(g => 
                g.VendorId!.Equals(vidStr, StringComparison.OrdinalIgnoreCase) && 
                g.ProductId!.Equals(pidStr, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrEmpty(g.Transport) || g.Transport.Equals(transport, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(g.ReportId) || g.ReportId.Equals(reportIdStr, StringComparison.OrdinalIgnoreCase))
            );
        }
    }

    public class GamepadConfigRoot
    {
        public List<GamepadConfig>? Gamepads { get; set; }
    }

    public class GamepadConfig
    {
        public string? Name { get; set; }
        public string? VendorId { get; set; } // "0x045E"
        public string? ProductId { get; set; } // "0x0B05"
        public string? Transport { get; set; }
        public string? ReportId { get; set; }
        public int BaseOffset { get; set; }
        
        public AxisMappingConfig? GyroMapping { get; set; }
        public AxisMappingConfig? AccelMapping { get; set; }
        public CapabilitiesConfig? Capabilities { get; set; }
    }

    public class AxisMappingConfig
    {
        public string? X { get; set; } // "Index:14,Scale:0.00012207"
        public string? Y { get; set; }
        public string? Z { get; set; }
        public int Deadzone { get; set; }
        
        /// <summary>
        /// Starts from Index 0 and Scale 1. Parts that do not hold exactly one colon, and unknown
        /// keys, are skipped. A later key overwrites an earlier one, and a value that fails to
        /// parse sets its field to 0. Scale is read with the invariant culture, so "0.00012207"
        /// needs a dot as its decimal mark.
        /// </summary>
        public AxisDefinition? Parse(string definition)
        {
            // Simple parser for "Index:14,Scale:..."
             var def = new AxisDefinition { Scale = 1.0f }; // Default scale
             if (string.IsNullOrEmpty(definition)) return def;

             var parts = definition.Split(',');
             foreach(var part in parts)
             {
                 var kv = part.Split(':');
                 if (kv.Length != 2) continue;
                 if (kv[0].Trim().Equals("Index", StringComparison.OrdinalIgnoreCase)) 
                    int.TryParse(kv[1], out def.Index);
                 else if (kv[0].Trim().Equals("Scale", StringComparison.OrdinalIgnoreCase)) 
                    float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out def.Scale);
             }
             return def;
        }
    }

    /// <summary>
    /// Public fields rather than properties, so that Parse can pass them to TryParse as out
    /// arguments.
    /// </summary>
    public class AxisDefinition
    {
        public int Index;
        public float Scale;
    }

    public class CapabilitiesConfig
    {
        public bool HasGyro { get; set; }
        public bool HasAccel { get; set; }
        public bool HasTouch { get; set; }
        public bool HasRumble { get; set; }
        public bool HasLed { get; set; }
    }
}
