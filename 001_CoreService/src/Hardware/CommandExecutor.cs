/*
 * Runs one recognised voice command by its ActionType, turning its ActionParameter into a process
 * start, injected key presses or an app command. Key names are parsed with
 * GlobalShortcutService.TryParseKey and sent through InputInjector. AppCommand changes the
 * VoiceSettings and VoiceStatus objects the caller passes in, then uses the caller's callbacks to
 * save and report them. Every failure is caught and logged, so a bad command never throws to the
 * caller.
 */
using CoreService.Helpers;
using CoreService.Models;
using CoreService.Services;
using CoreService.Services.Input;
using CoreService.VirtualInput;
using Microsoft.Extensions.Logging;

namespace CoreService.Hardware;

/// <summary>
/// Carries out a recognised voice command: Launch starts a program, Hotkey presses one chord
/// ("Ctrl+Shift+O"), SendKeys presses a comma-separated series of keys or chords with the config's
/// SendKeysDelayMs between them, MediaControl sends a media key, and AppCommand is handed to the
/// apps through the status (LastAppCommand); Enable/DisableVoiceCommands switch processing here.
/// </summary>
public class CommandExecutor
{
    private readonly ILogger<CommandExecutor> _logger;
    private readonly InputInjector _inputInjector;
    private readonly ConfigService _configService;

    public CommandExecutor(ILogger<CommandExecutor> logger, InputInjector inputInjector, ConfigService configService)
    {
        _logger = logger;
        _inputInjector = inputInjector;
        _configService = configService;
    }

    /// <summary>
    /// Runs on the caller's thread and blocks it during SendKeys delays. The caller supplies
    /// settings and status and receives them back changed in place.
    /// </summary>
    public void Execute(VoiceCommand command, VoiceSettings settings, VoiceStatus status, Action saveSettings, Action<VoiceStatus> reportStatus)
    {
        try
        {
            switch (command.ActionType)
            {
                case "Launch":
                    ProcessHelper.StartProcess(command.ActionParameter, "", true);
                    break;
                case "Hotkey":
                    SendChord(command.ActionParameter);
                    break;
                case "SendKeys":
                    // For example, "Ctrl+C, ,Ctrl+V" yields two steps, because blank entries are
                    // dropped and each entry is trimmed.
                    var steps = command.ActionParameter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    for (int i = 0; i < steps.Length; i++)
                    {
                        // The pause comes only between steps. Three steps with the default 100 ms
                        // wait 200 ms in total.
                        if (i > 0) Thread.Sleep(_configService.Config.SendKeysDelayMs);
                        SendChord(steps[i]);
                    }
                    break;
                case "MediaControl":
                    ushort vk = command.ActionParameter switch
                    {
                        "PlayPause" => 0xB3,
                        "Stop" => 0xB2,
                        "Next" => 0xB0,
                        "Previous" => 0xB1,
                        "VolumeUp" => 0xAF,
                        "VolumeDown" => 0xAE,
                        "Mute" => 0xAD,
                        _ => 0
                    };
                    // A value of 0 marks a parameter that matched none of the names above.
                    if (vk != 0) _inputInjector.SendKeyPress(vk);
                    else _logger.LogWarning("[Voice] Unknown media control '{Param}'", command.ActionParameter);
                    break;
                case "AppCommand":
                    if (command.ActionParameter == "EnableVoiceCommands" || command.ActionParameter == "DisableVoiceCommands")
                    {
                        // Both objects are updated before saving, so the saved settings and the
                        // reported status agree.
                        settings.IsProcessingEnabled = command.ActionParameter == "EnableVoiceCommands";
                        status.IsProcessingEnabled = settings.IsProcessingEnabled;
                        saveSettings();
                    }
                    // Enable/Disable and every other parameter are reported, so the apps see each
                    // AppCommand.
                    status.LastAppCommand = command.ActionParameter;
                    reportStatus(status);
                    break;
                default:
                    _logger.LogWarning("[Voice] Unknown action type '{Type}'", command.ActionType);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Voice] Failed to execute '{Phrase}'", command.Phrase);
        }
    }

    /// <summary>
    /// Presses the keys of "A+B+C" together; names that are no key are skipped.
    /// </summary>
    private void SendChord(string chord)
    {
        var keys = new List<ushort>();
        // Outer parentheses are stripped, so "(Ctrl + C)" splits into "Ctrl" and "C".
        foreach (var part in chord.Trim('(', ')').Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (GlobalShortcutService.TryParseKey(part, out int vk)) keys.Add((ushort)vk);
            else _logger.LogWarning("[Voice] Unknown key '{Key}'", part);
        }
        // Unknown keys only drop out of the chord, so "Ctrl+Foo" still presses Ctrl alone. If no
        // key parses, nothing is sent.
        if (keys.Count > 0) _inputInjector.SendKeyCombo(keys);
    }
}
