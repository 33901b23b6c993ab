using System.Text.Json;
using System.Text.Json.Nodes;
using CoreService.Models;
using Microsoft.Extensions.Logging;

namespace CoreService.Services.Tools;

/// <summary>
/// Writes a game's scaling choice into Magpie's own config file (config/config.json beside the
/// Magpie.exe that is launched), as a profile whose path rule is the game's executable, so that
/// Magpie scales that game when it is started again. Everything else in the file is kept.
/// </summary>
public class MagpieConfigInjector
{
    private readonly ILogger<MagpieConfigInjector> _logger;

    public MagpieConfigInjector(ILogger<MagpieConfigInjector> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns false, and writes nothing, when there is no game path, no Magpie config yet, or no
    /// scaling mode in it whose name holds the chosen one (FSR, CNN, Lanczos, ...).
    /// </summary>
    public bool InjectProfile(GameDisplaySettings settings, string? gamePath, string magpieExePath)
    {
        var configPath = Path.Combine(Path.GetDirectoryName(magpieExePath) ?? "", "config", "config.json");
        if (string.IsNullOrWhiteSpace(gamePath)) return false;
        if (!File.Exists(configPath))
        {
            _logger.LogWarning("[Magpie] Config not found at {Path}; start Magpie once to create it", configPath);
            return false;
        }

        try
        {
            var root = JsonNode.Parse(File.ReadAllText(configPath))?.AsObject();
            if (root == null) return false;

            int modeIndex = -1;
            if (root["scalingModes"] is JsonArray modes)
            {
                for (int i = 0; i < modes.Count; i++)
                {
                    var name = modes[i]?["name"]?.GetValue<string>() ?? "";
                    if (name.Contains(settings.MagpieScaleMode, StringComparison.OrdinalIgnoreCase)) { modeIndex = i; break; }
                }
            }
            if (modeIndex < 0)
            {
                _logger.LogWarning("[Magpie] No scaling mode named like '{Mode}'", settings.MagpieScaleMode);
                return false;
            }

            if (root["profiles"] is not JsonArray profiles)
            {
                profiles = new JsonArray();
                root["profiles"] = profiles;
            }

            var profile = profiles.OfType<JsonObject>().FirstOrDefault(p =>
                string.Equals(p["pathRule"]?.GetValue<string>(), gamePath, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                profile = new JsonObject
                {
                    ["name"] = Path.GetFileNameWithoutExtension(gamePath),
                    ["pathRule"] = gamePath
                };
                profiles.Add(profile);
            }

            profile["scalingMode"] = modeIndex;
            profile["3DGameMode"] = settings.IsMagpie3DModeEnabled;

            File.WriteAllText(configPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _logger.LogInformation("[Magpie] Profile for {Game} set to mode {Mode}", gamePath, settings.MagpieScaleMode);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Magpie] Failed to write profile");
            return false;
        }
    }
}
