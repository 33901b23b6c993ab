/*
 * Exposes HTTP endpoints under api/audio that pass sound requests to two injected services. Volume
 * and mute for system output, the microphone and single processes go to SystemControlService, and
 * media transport keys go to InputInjector as virtual-key presses. Three launcher actions start
 * the platform's sound settings page, volume mixer and sound control panel through ProcessHelper.
 * The controller keeps no state of its own, and each request makes one service call. Only the
 * per-process and launcher actions check input or catch errors here.
 */
using Microsoft.AspNetCore.Mvc;
using CoreService.Hardware;
using CoreService.Models;
using CoreService.VirtualInput;

namespace CoreService.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AudioController : ControllerBase
{
    private readonly SystemControlService _systemControl;
    private readonly InputInjector _inputInjector;
    private readonly ILogger<AudioController> _logger;

    public AudioController(
        ILogger<AudioController> logger, 
        SystemControlService systemControl,
        InputInjector inputInjector)
    {
        _logger = logger;
        _systemControl = systemControl;
        _inputInjector = inputInjector;
    }

    [HttpGet("settings")]
    public ActionResult<AudioSettings> GetSettings()
    {
        return Ok(_systemControl.GetAudioSettings());
    }

    /// <summary>
    /// [FromBody] int binds a bare JSON number such as 75, not an object. The value reaches
    /// SystemControlService.SetVolume without any range check in this method.
    /// </summary>
    [HttpPost("volume")]
    public IActionResult SetVolume([FromBody] int volume)
    {
        _systemControl.SetVolume(volume);
        return Ok();
    }

    [HttpPost("microphone/volume")]
    public IActionResult SetMicrophoneVolume([FromBody] int volume)
    {
        _systemControl.SetMicrophoneVolume(volume);
        return Ok();
    }

    /// <summary>
    /// The body is a bare JSON true or false.
    /// </summary>
    [HttpPost("mute")]
    public IActionResult SetMute([FromBody] bool mute)
    {
        _systemControl.SetMuteState(mute);
        return Ok();
    }

    [HttpPost("microphone/mute")]
    public IActionResult SetMicrophoneMute([FromBody] bool mute)
    {
        _systemControl.SetMicrophoneMuteState(mute);
        return Ok();
    }

    // ============ App-Specific Controls ============

    [HttpPost("app/volume")]
    public IActionResult SetAppVolume([FromBody] AppVolumeRequest request)
    {
        // ProcessName defaults to an empty string, so a body that omits it fails this check and
        // gets 400 before the service is called.
        if (string.IsNullOrEmpty(request.ProcessName))
            return BadRequest("ProcessName is required");
        _systemControl.SetAppVolume(request.ProcessName, request.Volume);
        return Ok();
    }

    [HttpGet("app/volume")]
    public ActionResult<int> GetAppVolume([FromQuery] string processName)
    {
        // processName is read from the query string, as in app/volume?processName=game.exe. A
        // missing or empty value returns 400.
        if (string.IsNullOrEmpty(processName))
            return BadRequest("ProcessName is required");
        return Ok(_systemControl.GetAppVolume(processName));
    }

    [HttpPost("app/mute")]
    public IActionResult SetAppMute([FromBody] AppMuteRequest request)
    {
        if (string.IsNullOrEmpty(request.ProcessName))
            return BadRequest("ProcessName is required");
        _systemControl.SetAppMute(request.ProcessName, request.IsMuted);
        return Ok();
    }

    [HttpGet("app/mute")]
    public ActionResult<bool> GetAppMute([FromQuery] string processName)
    {
        if (string.IsNullOrEmpty(processName))
            return BadRequest("ProcessName is required");
        return Ok(_systemControl.GetAppMute(processName));
    }

    // ============ Media Controls ============

    [HttpPost("media/play-pause")]
    public IActionResult MediaPlayPause()
    {
        // Each media endpoint sends one key press of the virtual-key code named in its trailing
        // comment and returns 200 without checking whether any player reacted.
        _inputInjector.SendKeyPress(0xB3); // VK_MEDIA_PLAY_PAUSE
        return Ok();
    }

    [HttpPost("media/stop")]
    public IActionResult MediaStop()
    {
        _inputInjector.SendKeyPress(0xB2); // VK_MEDIA_STOP
        return Ok();
    }

    [HttpPost("media/next")]
    public IActionResult MediaNext()
    {
        _inputInjector.SendKeyPress(0xB0); // VK_MEDIA_NEXT_TRACK
        return Ok();
    }

    [HttpPost("media/previous")]
    public IActionResult MediaPrevious()
    {
        _inputInjector.SendKeyPress(0xB1); // VK_MEDIA_PREV_TRACK
        return Ok();
    }

    // ============ System Launchers ============

    [HttpPost("launch/settings")]
    public IActionResult LaunchSettings()
    {
        // Any exception from starting the process is logged with its details and turned into a 500
        // with a fixed message, so the exception text is not returned to the caller.
        try
        {
            Helpers.ProcessHelper.StartProcess("ms-settings:sound", "", true);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch sound settings");
            return StatusCode(500, "Failed to launch settings");
        }
    }

    [HttpPost("launch/mixer")]
    public IActionResult LaunchMixer()
    {
        try
        {
            Helpers.ProcessHelper.StartProcess("sndvol.exe", "", true);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch volume mixer");
            return StatusCode(500, "Failed to launch mixer");
        }
    }

    [HttpPost("launch/control-panel")]
    public IActionResult LaunchControlPanel()
    {
        try
        {
            // The sound applet file is passed as the argument to explorer.exe, and both are given
            // as absolute paths under C:\Windows.
            Helpers.ProcessHelper.StartProcess("C:\\Windows\\explorer.exe", "C:\\Windows\\System32\\mmsys.cpl", true);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch sound control panel");
            return StatusCode(500, "Failed to launch control panel");
        }
    }
}

/// <summary>
/// Volume falls back to 0 when the JSON omits it.
/// </summary>
public class AppVolumeRequest
{
    public string ProcessName { get; set; } = "";
    public int Volume { get; set; }
}

/// <summary>
/// IsMuted falls back to false when omitted, so such a request unmutes the process.
/// </summary>
public class AppMuteRequest
{
    public string ProcessName { get; set; } = "";
    public bool IsMuted { get; set; }
}
