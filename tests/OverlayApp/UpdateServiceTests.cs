/*
 * Runs UpdateService against a local HTTP server that imitates a latest-release feed, checking the
 * version comparison, the release notes, the download of the release asset into the temp folder,
 * and the status texts reported through StatusChanged. Each service gets its own SettingsManager
 * whose UpdateFeedUrl points at the server. The last test checks that a background check raises
 * UpdateAvailable through the SynchronizationContext that was current when it was started.
 */
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

public class UpdateServiceTests
{
    private static UpdateService ServiceFor(string feedUrl, List<string> statuses)
    {
        var settings = new SettingsManager();
        settings.Settings.UpdateFeedUrl = feedUrl;
        var service = new UpdateService(settings);
        // The lock guards the list in case StatusChanged is raised from another thread than the
        // test's; the tests read statuses.Last() only after awaiting the call.
        service.StatusChanged += s => { lock (statuses) statuses.Add(s); };
        return service;
    }

    // A release feed (latest release: tag, notes, assets) whose one asset is served at /<assetName>
    // when assetBytes is given, and is missing otherwise.
    private static LocalHttpServer FeedServer(string tag, string assetName, byte[]? assetBytes)
    {
        // The handler needs server.BaseUrl to build the download link, so the variable exists
        // before the server does; the lambda only reads it when a request arrives, after the
        // assignment.
        LocalHttpServer server = null!;
        server = new LocalHttpServer((method, path) =>
            path == "/releases/latest"
                ? (200, LocalHttpServer.Text(
                    $"{{\"tag_name\":\"{tag}\",\"body\":\"Fixes the panel\",\"assets\":[{{\"name\":\"{assetName}\"," +
                    $"\"browser_download_url\":\"{server.BaseUrl}{assetName}\"}}]}}"))
                : path == "/" + assetName && assetBytes != null ? (200, assetBytes) : (404, Array.Empty<byte>()));
        return server;
    }

    [Fact]
    public async Task FindsNewerRelease_DownloadsItsAsset()
    {
        // Bytes cycle through 0 to 255, so comparing the file with this array catches truncated or
        // reordered data.
        var asset = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        // The file lands in the shared temp folder under the asset's name, so a fresh name per run
        // keeps runs from reading each other's files.
        string assetName = $"overlay-update-test-{Guid.NewGuid():N}.bin";
        using var server = FeedServer("v99.1.0", assetName, asset);
        var statuses = new List<string>();
        var service = ServiceFor(server.BaseUrl + "releases/latest", statuses);
        bool? announced = null;
        service.UpdateAvailable += a => announced = a;
        double lastProgress = 0;
        service.ProgressChanged += p => lastProgress = p;

        // A tag newer than the running version makes the check return true and raise
        // UpdateAvailable with true.
        Assert.True(await service.CheckForUpdatesAsync(false));
        Assert.True(announced);
        Assert.Equal("Fixes the panel", service.LatestUpdateNotes);

        await service.DownloadUpdateAsync();
        string downloaded = Path.Combine(Path.GetTempPath(), assetName);
        try
        {
            // SetupPage applies the update only when the last status is exactly this text.
            Assert.Equal("Download complete.", statuses.Last());
            // Progress is reported on a 0 to 100 scale and ends at 100.
            Assert.Equal(100, lastProgress);
            Assert.Equal(asset, File.ReadAllBytes(downloaded));
        }
        finally
        {
            // Deleting in finally removes the 200,000-byte file even when an assertion fails.
            File.Delete(downloaded);
        }
    }

    [Fact]
    public async Task SameOrOlderRelease_IsNoUpdate()
    {
        // v0.0.1 is not newer, so no asset is served; none is downloaded.
        using var server = FeedServer("v0.0.1", "old.bin", null);
        var statuses = new List<string>();

        Assert.False(await ServiceFor(server.BaseUrl + "releases/latest", statuses).CheckForUpdatesAsync(false));
        Assert.Equal("You are up to date.", statuses.Last());
    }

    [Fact]
    public async Task NoFeed_ReportsNoSource_AndFailedDownloadIsNotComplete()
    {
        var statuses = new List<string>();
        Assert.False(await ServiceFor("", statuses).CheckForUpdatesAsync(false));
        Assert.Equal("No update source is configured.", statuses.Last());

        // The feed lists gone.bin but the server answers 404 for it, so the check still finds the
        // update while the download fails.
        using var server = FeedServer("v99.0.0", "gone.bin", null);
        var service = ServiceFor(server.BaseUrl + "releases/latest", statuses);
        Assert.True(await service.CheckForUpdatesAsync(false));
        await service.DownloadUpdateAsync();
        // The list is shared with the first service, so Last() is the newest status, the one from
        // this download.
        Assert.StartsWith("Download failed", statuses.Last());
    }

    // Runs each posted callback on the thread pool with itself as the current context, as a UI
    // thread's context would run it on the UI thread.
    private sealed class PostingContext : SynchronizationContext
    {
        /// <summary>
        /// Setting the context on the pool thread lets the handler compare
        /// SynchronizationContext.Current with this instance; clearing it in finally keeps it off
        /// the pooled thread afterwards.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => ThreadPool.QueueUserWorkItem(_ =>
        {
            SetSynchronizationContext(this);
            try { d(state); } finally { SetSynchronizationContext(null); }
        });
    }

    [Fact]
    public async Task BackgroundCheck_AnnouncesUpdateOnTheStartingContext()
    {
        using var server = FeedServer("v99.2.0", "bg.bin", null);
        var service = ServiceFor(server.BaseUrl + "releases/latest", new List<string>());
        var context = new PostingContext();
        var announcedOnContext = new TaskCompletionSource<bool>();
        // SetupPage's handler changes its controls, so it must run on the thread that started the check.
        service.UpdateAvailable += _ => announcedOnContext.TrySetResult(SynchronizationContext.Current == context);

        var previous = SynchronizationContext.Current;
        // The context is current only around StartBackgroundCheck, so the announcement can arrive
        // on it only if the service captures it when the check starts.
        SynchronizationContext.SetSynchronizationContext(context);
        try { service.StartBackgroundCheck(TimeSpan.FromHours(1)); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }

        // WaitAsync bounds the wait to 10 seconds; StopBackgroundCheck in finally stops the hourly
        // repetition even when the assertion fails.
        try { Assert.True(await announcedOnContext.Task.WaitAsync(TimeSpan.FromSeconds(10))); }
        finally { service.StopBackgroundCheck(); }
    }
}
