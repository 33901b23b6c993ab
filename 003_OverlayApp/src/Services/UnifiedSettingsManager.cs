/*
 * Routes settings changes either to the local config or to cached game-profile objects, and
 * mirrors display and performance values to a backend through ApiService. SaveSetting chooses the
 * path. A "Global" write, or a "GameProfile" write with no active profile, sets a config property
 * by reflection and saves the config. A "GameProfile" write with an active profile only updates
 * the cached DisplaySettings or PerformanceMetrics object. For display and performance changes,
 * the cached object is then posted without awaiting. The caches are filled by LoadGlobalSettings
 * from config, by the Load setters, or by RefreshFromBackendAsync, and the Get methods return
 * them.
 */
using System;
using System.Threading.Tasks;

namespace OverlayApp.Services
{
    public class UnifiedSettingsManager
    {
        private static UnifiedSettingsManager? _instance;
        public static UnifiedSettingsManager Instance => _instance ??= new UnifiedSettingsManager();

        private readonly ApiService _apiService;
        private readonly ConfigService _configService;

        // Cached settings
        private DisplaySettings _displaySettings = new DisplaySettings();
        /// <summary>
        /// Cached objects are posted whole on each change, so every post sends all their fields;
        /// they hold defaults until something loads them.
        /// </summary>
        private OverlayApp.Models.PerformanceMetrics _performanceSettings = new OverlayApp.Models.PerformanceMetrics();
        


        public UnifiedSettingsManager()
        {
            _apiService = new ApiService();
            _configService = ConfigService.Instance;
        }

        /// <summary>
        /// Decides in SaveSetting whether "GameProfile" writes reach the config file or only the
        /// cached objects.
        /// </summary>
        public bool IsGameProfileActive { get; set; } = false;

        /// <summary>
        /// While true, every SaveSetting call returns at once, so changes made then are neither
        /// stored nor posted.
        /// </summary>
        public bool SuspendSaving { get; set; } = false;

        public void SaveSetting(string settingType, string propertyPath, object? value)
        {
            if (SuspendSaving) return;

            try
            {
                // Any other settingType is ignored without error.
                if (settingType == "GameProfile")
                {
                    if (!IsGameProfileActive)
                    {
                        SaveGlobalSetting(propertyPath, value);
                    }
                    else
                    {
                        SaveGameProfileSetting(propertyPath, value);
                    }
                }
                else if (settingType == "Global")
                {
                    SaveGlobalSetting(propertyPath, value);
                }
            }
            catch (Exception)
            {
                // Settings save failed, but app continues
            }
        }
        
        // Speichere GameProfile-Einstellung
        // übern API Service
        private void SaveGameProfileSetting(string propertyPath, object? value)
        {
            // The path must be exactly "Section.Key"; "Display.FpsLimit" splits into
            // ["Display","FpsLimit"], while a bare or deeper path is dropped.
            string[] parts = propertyPath.Split('.');

            if (parts.Length != 2) return;

            string profileType = parts[0]; // Display, Performance
            string settingKey = parts[1];

            // Mapping
            if (profileType == "Display")
            {
                UpdateDisplayProperty(settingKey, value);
                // The task is discarded, so post failures go unobserved here; in this path the
                // config file is never written.
                _ = _apiService.PostSettingsAsync<DisplaySettings>("display", _displaySettings);
            }
            else if (profileType == "Performance")
            {
                UpdatePerformanceProperty(settingKey, value);
                _ = _apiService.PostSettingsAsync<OverlayApp.Models.PerformanceMetrics>("performance", _performanceSettings);
            }
        }
        
        // Speichere Globale Einstellung
        // übern API Service
        private void SaveGlobalSetting(string propertyPath, object? value)
        {
            // Check auf Backend Scope (Dot)
            if (propertyPath.StartsWith("Display."))
            {
                var displayConfig = _configService.Config.Display;
                // Strips the prefix, so "Display.FpsLimit" becomes "FpsLimit", which is looked up
                // by reflection on the config's display object.
                string propName = propertyPath.Substring("Display.".Length);
                
                var prop = displayConfig.GetType().GetProperty(propName);
                // A null value or unknown property name leaves the config, the cache and the
                // backend untouched.
                if (prop != null && value != null)
                {
                    // Converts to the property's type, so a double 60.0 becomes an int 60; a
                    // mismatch throws before anything is written and SaveSetting swallows it.
                    var convValue = Convert.ChangeType(value, prop.PropertyType);
                    prop.SetValue(displayConfig, convValue);
                    _configService.SaveConfig();
                    
                    // The same name is applied to the cache, which changes only if DisplaySettings
                    // has a property with that name.
                    UpdateDisplayProperty(propName, value);
                    _ = _apiService.PostSettingsAsync<DisplaySettings>("display", _displaySettings);
                }
            }
            else if (propertyPath.StartsWith("Performance."))
            {
                var perfConfig = _configService.Config.Performance;
                string propName = propertyPath.Substring("Performance.".Length);

                var prop = perfConfig.GetType().GetProperty(propName);
                if (prop != null && value != null)
                {
                    var convValue = Convert.ChangeType(value, prop.PropertyType);
                    prop.SetValue(perfConfig, convValue);
                    _configService.SaveConfig();

                    UpdatePerformanceProperty(propName, value);
                    _ = _apiService.PostSettingsAsync<OverlayApp.Models.PerformanceMetrics>("performance", _performanceSettings);
                }
            }
            // Check auf App Scope (kein Prefix)
            // Config.Language, Config.StartWithWindows, etc.
            else
            {
                var config = _configService.Config;
                // Unprefixed paths name a top-level config property directly, and nothing is
                // posted to the backend for them.
                var prop = config.GetType().GetProperty(propertyPath);
                
                if (prop != null && value != null)
                {
                    var convValue = Convert.ChangeType(value, prop.PropertyType);
                    prop.SetValue(config, convValue);
                    _configService.SaveConfig();
                }
            }
        }

        public void LoadGlobalSettings()
        {
            var config = _configService.Config;
            // Builds fresh cache objects from the saved config, replacing whatever was cached
            // before, including values loaded from the backend.
            _displaySettings = new DisplaySettings
            {
                FpsLimit = config.Display.FpsLimit,
                IsFpsLimitEnabled = config.Display.IsFpsLimitEnabled,
                ScalingMode = config.Display.ScalingMode,
                IsMagpieScalingEnabled = config.Display.IsMagpieScalingEnabled,
                MagpieScaleMode = config.Display.MagpieScaleMode,
                MagpieQuality = config.Display.MagpieQuality,
                IsMagpie3DModeEnabled = config.Display.IsMagpie3DModeEnabled
            };

            _performanceSettings = new OverlayApp.Models.PerformanceMetrics
            {
                TdpLimit = config.Performance.TdpLimit,
                TdpMode = config.Performance.TdpMode,
                ActiveProfile = config.Performance.ActiveProfile,
                CpuBoostMode = config.Performance.CpuBoostMode
            };
        }

        /// <summary>
        /// Shared by both save paths; unknown names and null values are ignored rather than
        /// reported.
        /// </summary>
        private void UpdateDisplayProperty(string property, object? value)
        {
            var prop = _displaySettings.GetType().GetProperty(property);
            if (prop != null && value != null)
            {
                var convValue = Convert.ChangeType(value, prop.PropertyType);
                prop.SetValue(_displaySettings, convValue);
            }
        }

        private void UpdatePerformanceProperty(string property, object? value)
        {
            var prop = _performanceSettings.GetType().GetProperty(property);
            if (prop != null && value != null)
            {
                var convValue = Convert.ChangeType(value, prop.PropertyType);
                prop.SetValue(_performanceSettings, convValue);
            }
        }

        /// <summary>
        /// Stores the given reference, so later SaveSetting changes mutate the caller's object.
        /// </summary>
        public void LoadDisplaySettings(DisplaySettings settings) => _displaySettings = settings;
        public void LoadPerformanceSettings(OverlayApp.Models.PerformanceMetrics settings) => _performanceSettings = settings;

        /// <summary>
        /// Each section is replaced only if the backend returns an object, and a null keeps the
        /// current cache; exceptions are not caught here.
        /// </summary>
        public async Task RefreshFromBackendAsync()
        {
            var displayFromBackend = await _apiService.GetSettingsAsync<DisplaySettings>("display");
            if (displayFromBackend != null)
            {
                _displaySettings = displayFromBackend;
            }

            var perfFromBackend = await _apiService.GetSettingsAsync<OverlayApp.Models.PerformanceMetrics>("performance");
            if (perfFromBackend != null)
            {
                _performanceSettings = perfFromBackend;
            }
        }
        /// <summary>
        /// Return the live cached objects, so changes callers make to them show up in later posts.
        /// </summary>
        public DisplaySettings GetDisplaySettings() => _displaySettings;
        public OverlayApp.Models.PerformanceMetrics GetPerformanceSettings() => _performanceSettings;
    }
}
