using Microsoft.AspNetCore.Mvc;
using CoreService.Hardware;
using CoreService.Models;

namespace CoreService.Controllers;

/// <summary>
/// REST endpoints under api/voice: voice settings, recognizer languages, live status and the
/// command list.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class VoiceController : ControllerBase
{
    private readonly VoiceCommandService _voice;

    public VoiceController(VoiceCommandService voice)
    {
        _voice = voice;
    }

    [HttpGet("settings")]
    public ActionResult<VoiceSettings> GetSettings() => Ok(_voice.GetSettings());

    [HttpPost("settings")]
    public IActionResult UpdateSettings([FromBody] VoiceSettings settings)
    {
        _voice.UpdateSettings(settings);
        return Ok();
    }

    [HttpGet("languages")]
    public ActionResult<List<string>> GetLanguages() => Ok(_voice.GetAvailableLanguages());

    [HttpGet("status")]
    public ActionResult<VoiceStatus> GetStatus() => Ok(_voice.CurrentStatus);

    /// <summary>
    /// The overlay sends new commands with an empty Id; each gets its own here, so it can later
    /// be edited or deleted alone.
    /// </summary>
    [HttpPost("commands")]
    public ActionResult<VoiceCommand> AddCommand([FromBody] VoiceCommand command)
    {
        if (string.IsNullOrEmpty(command.Id)) command.Id = Guid.NewGuid().ToString();
        _voice.AddCommand(command);
        return Ok(command);
    }

    [HttpPut("commands/{id}")]
    public IActionResult UpdateCommand(string id, [FromBody] VoiceCommand command)
    {
        command.Id = id;
        _voice.UpdateCommand(command);
        return Ok();
    }

    [HttpDelete("commands/{id}")]
    public IActionResult DeleteCommand(string id)
    {
        _voice.RemoveCommand(id);
        return Ok();
    }
}
