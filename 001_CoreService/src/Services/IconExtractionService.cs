/*
 * Extracts the icon associated with an executable, saves it once as a PNG under the application
 * data Icons folder, keyed by process name, and returns that file path or null.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace CoreService.Services
{
    public class IconExtractionService
    {
        private readonly ILogger<IconExtractionService> _logger;
        private readonly string _iconCachePath;

        public IconExtractionService(ILogger<IconExtractionService> logger)
        {
            _logger = logger;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _iconCachePath = Path.Combine(appData, "AmdHandheldControl", "Icons");
            // Created up front so that the later bitmap save has a folder to write into.
            Directory.CreateDirectory(_iconCachePath);
        }

        public string GetIconForProcess(string processName, string executablePath)
        {
            try
            {
                // Check cache first
                var iconFileName = $"{processName}.png";
                var cachedPath = Path.Combine(_iconCachePath, iconFileName);
                
                if (File.Exists(cachedPath))
                {
                    return cachedPath;
                }

                if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
                {
                    return null; // Cannot extract
                }

                // Extract from executable
                using (var icon = Icon.ExtractAssociatedIcon(executablePath))
                {
                    if (icon != null)
                    {
                        using (var bitmap = icon.ToBitmap())
                        {
                            bitmap.Save(cachedPath, System.Drawing.Imaging.ImageFormat.Png);
                            return cachedPath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any extraction or save error is logged, and the method returns null just as it
                // does when no icon was found.
                _logger.LogError(ex, $"Failed to extract icon for {processName}");
            }

            return null;
        }
    }
}
