/*
 * Feeds telemetry packets to StatisticsService by calling its private OnTelemetryReceived handler
 * through reflection, then reads each metric's sample list and counts DataUpdated events. One test
 * checks that the rolling window keeps exactly 300 seconds of samples at the configured interval
 * and drops the oldest, and that TDP comes out in watts. The other checks that packets with no
 * known metric, or arguments that are not JsonElements, add nothing and raise no event.
 */
using System.Reflection;
using System.Text.Json;
using global::OverlayApp.Models;
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

public class StatisticsServiceTests
{
    // The service takes its samples from SignalR's TelemetryReceived, which the App's hub connection
    // raises; the test hands the handler the same JsonElement packets.
    private static void Receive(StatisticsService service, string json) =>
        typeof(StatisticsService).GetMethod("OnTelemetryReceived", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, new object[] { JsonDocument.Parse(json).RootElement.Clone() });

    [Fact]
    public void Telemetry_KeepsThe300sScaleAtTheServiceRate_WithTdpInWatts()
    {
        var service = new StatisticsService();
        int updates = 0;
        service.DataUpdated += () => updates++;
        // StatisticsPage's largest scale at the default CoreUpdateIntervalMs (100 ms): 3000 samples.
        int samples = 300 * 1000 / new AppConfig().CoreUpdateIntervalMs;

        // The five extra packets push out the first five, so after 3005 packets the FPS list holds
        // fps 5 through 3004.
        for (int i = 0; i < samples + 5; i++)
            Receive(service, $"{{\"fps\":{i},\"cpuTemp\":55.5,\"tdpLimit\":15000,\"batteryPercent\":80}}");

        var fps = service.GetMetricData("FPS");
        Assert.Equal(samples, fps.Count);
        Assert.Equal(5, fps[0]);
        Assert.Equal(samples + 4, fps[^1]);
        // The 15000 in tdpLimit is read back as 15.0.
        Assert.Equal(15.0, service.GetMetricData("TDP Actual")[^1]);
        Assert.Equal(55.5, service.GetMetricData("CPU Temp")[^1]);
        // The packets carry no gpuTemp key, so that list stays empty.
        Assert.Empty(service.GetMetricData("GPU Temp"));
        // Each packet with a known metric raises DataUpdated once, including the five that evicted
        // old samples.
        Assert.Equal(samples + 5, updates);
    }

    [Fact]
    public void PacketsWithoutKnownMetrics_OrNotJson_AddNothing()
    {
        var service = new StatisticsService();
        int updates = 0;
        service.DataUpdated += () => updates++;

        Receive(service, "{\"batteryPercent\":80}");
        // The argument is a string rather than a JsonElement; if the handler threw, Invoke would
        // surface it as a TargetInvocationException and fail the test.
        typeof(StatisticsService).GetMethod("OnTelemetryReceived", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, new object[] { "not a packet" });

        Assert.Equal(0, updates);
        Assert.Empty(service.GetMetricData("FPS"));
        // An unknown metric name gives an empty list, not an exception.
        Assert.Empty(service.GetMetricData("No Such Metric"));
    }
}
