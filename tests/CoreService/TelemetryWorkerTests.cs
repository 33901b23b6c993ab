/*
 * Checks that TelemetryWorker passes TDP status, telemetry and translation changes to its hubs
 * under the names the overlay reads. Worker builds the worker from one CoreJoin's config,
 * hardware, TDP and detection parts plus real helper services, so both tests act on those parts.
 * They then read the messages that each RecordingHubContext stores in Sent. The second test also
 * rewrites translations.json under ApplicationData and waits for the worker to pass the change on.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CoreService.Hardware;
using CoreService.Hubs;
using CoreService.Services;
using CoreService.Services.Translation;
using CoreService.VirtualInput;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

/// <summary>
/// Tests in the CoreServiceFiles collection run one at a time in xUnit, because they share the
/// files under ApplicationData.
/// </summary>
[Collection(CoreServiceFiles.Name)]
public class TelemetryWorkerTests
{
    /// <summary>
    /// The SystemControlService is made by GetUninitializedObject, so no constructor runs and all
    /// of its fields keep their default values.
    /// </summary>
    private static TelemetryWorker Worker(CoreJoin core, TranslationRepository translations, RecordingHubContext<TranslationHub> translationHub) => new(
        NullLogger<TelemetryWorker>.Instance, core.Config, core.Hardware, core.Tdp, core.Detection,
        new IconExtractionService(NullLogger<IconExtractionService>.Instance),
        new VoiceCommandService(NullLogger<VoiceCommandService>.Instance, NullLogger<VoiceSettingsManager>.Instance,
            NullLogger<CommandExecutor>.Instance, new InputInjector(), core.Config),
        // Its constructor opens Core Audio, which this machine lacks; the worker only listens to it.
        (SystemControlService)RuntimeHelpers.GetUninitializedObject(typeof(SystemControlService)),
        translations, core.TelemetryHub, translationHub);

    [Fact]
    public async Task Telemetry_and_tdp_status_reach_the_overlay_under_the_names_it_reads()
    {
        using var core = new CoreJoin();
        var worker = Worker(core, new TranslationRepository(NullLogger<TranslationRepository>.Instance), new RecordingHubContext<TranslationHub>());

        // The status message is expected at once, with no telemetry pass yet, so SetTdp must reach
        // TelemetryHub synchronously.
        core.Tdp.SetTdp(21000);
        Assert.Contains(core.TelemetryHub.Sent, m => m.Method == "ReceiveTdpStatus");

        // One telemetry pass; taking the last ReceiveTelemetry message keeps any earlier sends out
        // of the check.
        await worker.SendTelemetryAsync();

        var (_, args) = core.TelemetryHub.Sent.Last(m => m.Method == "ReceiveTelemetry");
        // SignalR writes camelCase, as JsonSerializerOptions.Web does.
        var json = JsonSerializer.SerializeToElement(args[0], JsonSerializerOptions.Web);
        // The name doubles as the assertion message, so a failure says which field is missing from
        // the serialized telemetry.
        foreach (var name in new[] { "cpuTemp", "gpuTemp", "cpuUsage", "gpuUsage", "cpuClock", "gpuClock", "cpuPower",
                     "batteryPercent", "batteryPower", "isCharging", "estimatedRuntime", "fanSpeedPercent", "stepPercentages", "stepWatts" })
            Assert.True(json.TryGetProperty(name, out _), name);
        // 21000 is the limit set above, and the test expects a limit set this way to be reported
        // in mode "Fixed".
        Assert.Equal(21000, json.GetProperty("tdpLimit").GetInt32());
        Assert.Equal("Fixed", json.GetProperty("tdpMode").GetString());
    }

    [Fact]
    public async Task Translation_changes_are_announced_on_the_translation_hub()
    {
        using var core = new CoreJoin();
        var translations = new TranslationRepository(NullLogger<TranslationRepository>.Instance);
        var translationHub = new RecordingHubContext<TranslationHub>();
        // The worker itself is discarded: its constructor must already have hooked the repository,
        // or no message would be recorded.
        _ = Worker(core, translations, translationHub);

        // A Guid key is new on every run, so AddMissingKeys always has something to add, and
        // exactly one TranslationsUpdated is expected.
        translations.AddMissingKeys(new List<string> { "Text " + Guid.NewGuid() }, "OverlayApp");
        Assert.Equal("TranslationsUpdated", Assert.Single(translationHub.Sent).Method);

        // A translator adds a language to the file.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "translations.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { Languages = new[] { "EN", "ES", "FR" }, Translations = new Dictionary<string, string[]>() }));

        // Polls up to 50 times at 100 ms, about 5 seconds, because the file change is noticed
        // asynchronously, and stops as soon as the message appears.
        for (int i = 0; i < 50 && !translationHub.Sent.Any(m => m.Method == "AvailableLanguagesChanged"); i++) await Task.Delay(100);
        // Assert.Single also fails if one write to the file is announced twice.
        var (_, args) = Assert.Single(translationHub.Sent, m => m.Method == "AvailableLanguagesChanged");
        Assert.Equal(new List<string> { "EN", "ES", "FR" }, args[0]);
    }
}
