/*
 * Applies a global frame-rate limit by running rtss-cli with "limit:set N" and logs the outcome.
 * The executable is the configured path if that file exists, otherwise the copy under
 * tools\rtss-cli beside the service; with neither, the call only logs a warning.
 */
using CoreService.Helpers;
using Microsoft.Extensions.Logging;

namespace CoreService.Services;

/// <summary>
/// Sets RivaTuner Statistics Server's global frame-rate limit through rtss-cli, which
/// ExternalToolsManager installs and records in the config (ExternalTools.RtssCliPath).
/// </summary>
public class RTSSIntegrationService
{
    private readonly ILogger<RTSSIntegrationService> _logger;
    private readonly ConfigService _configService;

    public RTSSIntegrationService(ILogger<RTSSIntegrationService> logger, ConfigService configService)
    {
        _logger = logger;
        _configService = configService;
    }

    /// <summary>
    /// fps 0 removes the limit (RTSS reads a limit of 0 as none).
    /// </summary>
    public void SetFpsLimit(int fps)
    {
        // A negative value is clamped, so -5 sends "limit:set 0" and removes the limit.
        if (fps < 0) fps = 0;
        var cli = ResolveCliPath();
        if (cli == null)
        {
            _logger.LogWarning("[RTSS] rtss-cli not found; FPS limit {Fps} not applied", fps);
            return;
        }

        try
        {
            var (exitCode, output, error) = ProcessHelper.RunCommand(cli, $"limit:set {fps}", timeoutMs: 3000);
            if (exitCode != 0)
                _logger.LogWarning("[RTSS] rtss-cli exited with {Code}: {Error}", exitCode, error);
            else
                _logger.LogInformation("[RTSS] FPS limit set to {Fps}", fps);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[RTSS] Failed to set FPS limit");
        }
    }

    private string? ResolveCliPath()
    {
        var configured = _configService.Config.ExternalTools.RtssCliPath;
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configured))
            candidates.Add(Path.IsPathRooted(configured) ? configured : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configured)));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "tools", "rtss-cli", "rtss-cli.exe"));
        // The configured path wins when both exist; null when neither file exists.
        return candidates.FirstOrDefault(File.Exists);
    }
}
