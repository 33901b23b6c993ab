/*
 * Keeps voice-command settings in a JSON file under the user's roaming application-data folder and
 * rebuilds a default set when that file can't be used. LoadSettings reads and deserializes the
 * file, falling back to CreateDefaultSettings. SaveSettings writes the given object back to the
 * same path as indented JSON. Both methods log errors and swallow them, so a failed load yields
 * defaults and a failed save gives the caller no signal. LoadSettings never writes the defaults it
 * builds, so they are rebuilt on every load until something saves.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CoreService.Models;

namespace CoreService.Hardware;

public class VoiceSettingsManager
{
    private readonly ILogger<VoiceSettingsManager> _logger;
    private readonly string _settingsPath;

    public VoiceSettingsManager(ILogger<VoiceSettingsManager> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The path is fixed at construction. Its folder is created only by SaveSettings, so a
        // first load finds no file and returns defaults.
        _settingsPath = Path.Combine(appData, "AmdHandheldControl", "voice_settings.json");
    }

    public VoiceSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = File.ReadAllText(_settingsPath);
                // Default serializer options match property names case-sensitively, which fits
                // files that SaveSettings wrote with the same default naming. A file holding just
                // null deserializes to null and falls through to the defaults.
                var settings = JsonSerializer.Deserialize<VoiceSettings>(json);
                if (settings != null) return settings;
            }
        }
        catch (Exception ex)
        {
            // Unreadable files and malformed JSON end up here and also yield defaults.
            _logger.LogError(ex, "Error loading voice settings");
        }
        
        return CreateDefaultSettings();
    }

    public void SaveSettings(VoiceSettings settings)
    {
        try
        {
            var dir = Path.GetDirectoryName(_settingsPath);
            // Creates the settings folder on the first save so that WriteAllText has somewhere to
            // write.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            // WriteAllText replaces the whole file. Any failure is logged and not rethrown.
            File.WriteAllText(_settingsPath, json);
            _logger.LogInformation("Voice settings saved");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving voice settings");
        }
    }

    private VoiceSettings CreateDefaultSettings()
    {
        // Language takes the full name of the current culture, such as es-MX or en-US, while the
        // command list below depends only on the two-letter language.
        var settings = new VoiceSettings
        {
            IsEnabled = true,
            IsProcessingEnabled = true,
            Language = System.Globalization.CultureInfo.CurrentCulture.Name,
            Confidence = 0.7f,
            UseWakeWord = true,
            WakeWord = "Jarvis"
        };

        // Only the two-letter language es selects the Spanish phrases, so es-MX and es-ES both
        // match. Every other language, such as fr, gets the English list.
        bool isSpanish = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName
            .Equals("es", StringComparison.OrdinalIgnoreCase);

        if (isSpanish)
        {
            // Ten Spanish phrases, where panel and mostrar panel both map to ShowPanel.
            settings.Commands.Add(new VoiceCommand { Phrase = "calculadora", ActionType = "Launch", ActionParameter = "calc.exe" });
            settings.Commands.Add(new VoiceCommand { Phrase = "bloc de notas", ActionType = "Launch", ActionParameter = "notepad.exe" });
            settings.Commands.Add(new VoiceCommand { Phrase = "panel", ActionType = "AppCommand", ActionParameter = "ShowPanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "mostrar panel", ActionType = "AppCommand", ActionParameter = "ShowPanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "ocultar panel", ActionType = "AppCommand", ActionParameter = "HidePanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "alternar panel", ActionType = "AppCommand", ActionParameter = "TogglePanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "salir", ActionType = "AppCommand", ActionParameter = "ExitApp" });
            settings.Commands.Add(new VoiceCommand { Phrase = "minimizar", ActionType = "AppCommand", ActionParameter = "Minimize" });
            settings.Commands.Add(new VoiceCommand { Phrase = "activar voz", ActionType = "AppCommand", ActionParameter = "EnableVoiceCommands" });
            settings.Commands.Add(new VoiceCommand { Phrase = "desactivar voz", ActionType = "AppCommand", ActionParameter = "DisableVoiceCommands" });
        }
        else
        {
            // Twelve English phrases, with short and long forms such as enable voice and enable
            // voice commands mapping to the same action.
            settings.Commands.Add(new VoiceCommand { Phrase = "calculator", ActionType = "Launch", ActionParameter = "calc.exe" });
            settings.Commands.Add(new VoiceCommand { Phrase = "notepad", ActionType = "Launch", ActionParameter = "notepad.exe" });
            settings.Commands.Add(new VoiceCommand { Phrase = "panel", ActionType = "AppCommand", ActionParameter = "ShowPanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "show panel", ActionType = "AppCommand", ActionParameter = "ShowPanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "hide panel", ActionType = "AppCommand", ActionParameter = "HidePanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "toggle panel", ActionType = "AppCommand", ActionParameter = "TogglePanel" });
            settings.Commands.Add(new VoiceCommand { Phrase = "exit", ActionType = "AppCommand", ActionParameter = "ExitApp" });
            settings.Commands.Add(new VoiceCommand { Phrase = "minimize", ActionType = "AppCommand", ActionParameter = "Minimize" });
            settings.Commands.Add(new VoiceCommand { Phrase = "enable voice commands", ActionType = "AppCommand", ActionParameter = "EnableVoiceCommands" });
            settings.Commands.Add(new VoiceCommand { Phrase = "enable voice", ActionType = "AppCommand", ActionParameter = "EnableVoiceCommands" });
            settings.Commands.Add(new VoiceCommand { Phrase = "disable voice commands", ActionType = "AppCommand", ActionParameter = "DisableVoiceCommands" });
            settings.Commands.Add(new VoiceCommand { Phrase = "disable voice", ActionType = "AppCommand", ActionParameter = "DisableVoiceCommands" });
        }

        return settings;
    }
}
