using System.Media;
using Microsoft.Extensions.Logging;

namespace CoreService.Services.Audio;

/// <summary>
/// Plays the sound files named in the virtual controller's SoundEvents. A bare file name is looked
/// up in the Sounds folder beside the service; a missing file plays nothing.
/// </summary>
public class SoundService
{
    private readonly ILogger<SoundService> _logger;
    private readonly string _soundsFolder = Path.Combine(AppContext.BaseDirectory, "Sounds");

    public SoundService(ILogger<SoundService> logger)
    {
        _logger = logger;
    }

    public void Play(string file)
    {
        if (string.IsNullOrWhiteSpace(file)) return;
        var path = Path.IsPathRooted(file) ? file : Path.Combine(_soundsFolder, file);
        if (!File.Exists(path))
        {
            _logger.LogDebug("[SoundService] Sound not found: {Path}", path);
            return;
        }

        try
        {
            // Play returns at once and plays on its own thread, so the input loop is not held up.
            using var player = new SoundPlayer(path);
            player.Play();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SoundService] Failed to play {Path}", path);
        }
    }
}
