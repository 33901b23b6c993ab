/*
 * Serves the machine's identity and the active profile's display and performance settings over
 * HTTP. Each action hands off to MachineInfoService or SettingsService and answers 200 OK, with
 * the result as the body on GET and no body on POST.
 */
using Microsoft.AspNetCore.Mvc;
using CoreService.Hardware;
using CoreService.Models;
using CoreService.Services;

namespace CoreService.Controllers;

/// <summary>
/// REST endpoints under api/settings: the machine's identity and limits, and the display and
/// performance settings of the active profile.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SettingsController : ControllerBase
{
    private readonly MachineInfoService _machineInfo;
    private readonly SettingsService _settings;

    public SettingsController(MachineInfoService machineInfo, SettingsService settings)
    {
        _machineInfo = machineInfo;
        _settings = settings;
    }

    [HttpGet("info")]
    public ActionResult<MachineInfo> GetInfo() => Ok(_machineInfo.GetMachineInfo());

    [HttpGet("display")]
    public ActionResult<DisplaySettings> GetDisplay() => Ok(_settings.GetDisplay());

    [HttpPost("display")]
    public IActionResult SetDisplay([FromBody] DisplaySettings settings)
    {
        // Nothing is caught here, so an exception from SetDisplay reaches ASP.NET Core's error
        // handling instead of producing the 200 below.
        _settings.SetDisplay(settings);
        return Ok();
    }

    [HttpGet("performance")]
    public ActionResult<PerformanceMetrics> GetPerformance() => Ok(_settings.GetPerformance());

    [HttpPost("performance")]
    public IActionResult SetPerformance([FromBody] PerformanceMetrics metrics)
    {
        // The body's TdpLimit is in watts, while MachineInfo reports its TDP values in milliwatts.
        _settings.SetPerformance(metrics);
        return Ok();
    }
}
