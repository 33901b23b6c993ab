/*
 * Serves telemetry, TDP and fan-mode requests by forwarding each one to the injected
 * IHardwareController and awaiting its asynchronous call.
 */
using Microsoft.AspNetCore.Mvc;
using CoreService.Hardware;
using CoreService.Models;

namespace CoreService.Controllers;

[ApiController]
[Route("api/[controller]")]
public class HardwareController : ControllerBase
{
    private readonly IHardwareController _hardware;
    private readonly ILogger<HardwareController> _logger;

    public HardwareController(IHardwareController hardware, ILogger<HardwareController> logger)
    {
        _hardware = hardware;
        _logger = logger;
    }

    [HttpGet("telemetry")]
    public async Task<ActionResult<HardwareTelemetry>> GetTelemetry()
    {
        var telemetry = await _hardware.GetTelemetryAsync();
        return Ok(telemetry);
    }

    [HttpPost("tdp")]
    public async Task<IActionResult> SetTdp([FromBody] int watts)
    {
        // The bounds are inclusive: 5 and 50 pass, while 4 or 51 get 400 before the hardware is
        // touched.
        if (watts < 5 || watts > 50) return BadRequest("TDP must be between 5 and 50 watts.");
        
        await _hardware.SetTdpAsync(watts);
        return Ok($"TDP set to {watts}W");
    }

    [HttpPost("fan")]
    public async Task<IActionResult> SetFanControl([FromBody] FanControlRequest request)
    {
        await _hardware.SetFanControlAsync(request.Mode, request.Curve);
        // The curve is still handed to SetFanControlAsync. The reply text depends only on whether
        // the request held a curve, not on anything the service returned.
        return Ok(request.Curve == null ? "Fan control updated" : "Fan control updated; fan curves are not supported, the curve was ignored");
    }
}

public class FanControlRequest
{
    public FanControlMode Mode { get; set; }
    public FanCurve? Curve { get; set; }
}
