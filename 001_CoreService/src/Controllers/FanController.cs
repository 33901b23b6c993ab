/*
 * Maps api/fan requests onto FanControlService: one read returns the fan speed as RPM and as a
 * percentage, and two writes switch between manual and automatic control and set a percentage. The
 * controller holds no state and validates nothing.
 */
using Microsoft.AspNetCore.Mvc;
using CoreService.Hardware;

namespace CoreService.Controllers;

[ApiController]
[Route("api/[controller]")]
public class FanController : ControllerBase
{
    private readonly FanControlService _fanService;
    private readonly ILogger<FanController> _logger;

    public FanController(ILogger<FanController> logger, FanControlService fanService)
    {
        _logger = logger;
        _fanService = fanService;
    }

    [HttpGet("speed")]
    public IActionResult GetFanSpeed()
    {
        // RPM and percent come from two separate service calls and are returned together as one
        // JSON object.
        var rpm = _fanService.GetFanSpeedRpm();
        var percent = _fanService.GetFanSpeedPercent();
        return Ok(new { Rpm = rpm, Percent = percent });
    }

    [HttpPost("mode")]
    public IActionResult SetMode([FromBody] FanModeRequest request)
    {
        _fanService.SetFanControlMode(request.Manual);
        return Ok();
    }

    [HttpPost("speed")]
    public IActionResult SetSpeed([FromBody] int percent)
    {
        _fanService.SetFanSpeedPercent(percent);
        return Ok();
    }
}

public class FanModeRequest
{
    public bool Manual { get; set; }
}
