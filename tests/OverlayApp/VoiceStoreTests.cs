/*
 * Runs VoiceStore against a local HTTP server at /api/voice/settings. InitializeAsync reads the
 * settings with GET; Update changes them in memory and schedules a delayed POST of the whole
 * settings object; IsSavePending tells when that POST has gone. The tests check that updates close
 * together merge into one post, that a change made while a post is in flight is posted afterwards,
 * and that after a failed load the store keeps its defaults and sends nothing.
 */
using System.Text.Json;
using global::OverlayApp.Services;

namespace Suite.Tests.OverlayApp;

public class VoiceStoreTests
{
    /// <summary>
    /// Settings in the service's camelCase form, with one command so the saved body can be checked
    /// for commands the updates never touch.
    /// </summary>
    private const string ServerSettings =
        "{\"isEnabled\":true,\"isProcessingEnabled\":false,\"language\":\"es-ES\",\"wakeWord\":\"Atlas\"," +
        "\"commands\":[{\"id\":\"c1\",\"phrase\":\"Open Steam\",\"actionType\":\"Launch\",\"actionParameter\":\"steam.exe\",\"isEnabled\":true}]}";

    [Fact]
    public async Task LoadsFromApiVoice_AndPostsOneDebouncedSave()
    {
        // GET returns the settings, POST an empty body, and any other path 404.
        using var server = new LocalHttpServer((method, path) =>
            path == "/api/voice/settings" ? (200, LocalHttpServer.Text(method == "GET" ? ServerSettings : "")) : (404, Array.Empty<byte>()));
        var store = new VoiceStore(new Uri(server.BaseUrl));
        int changes = 0;
        store.SettingsChanged += (s, e) => changes++;

        await store.InitializeAsync();

        Assert.True(store.IsLoaded);
        // Loading raises SettingsChanged exactly once.
        Assert.Equal(1, changes);
        Assert.Equal("Atlas", store.CurrentSettings.WakeWord);
        Assert.False(store.CurrentSettings.IsProcessingEnabled);
        Assert.Equal("steam.exe", Assert.Single(store.CurrentSettings.Commands).ActionParameter);

        store.Update(s => s.WakeWord = "Nova");
        store.Update(s => s.IsProcessingEnabled = true);
        // Both updates fall within one 800 ms window, so the single POST asserted below shows they
        // were merged.
        Assert.True(store.IsSavePending);

        // The save loop posts 800 ms after the last update.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (store.IsSavePending && DateTime.UtcNow < deadline) await Task.Delay(100);

        var post = Assert.Single(server.Requests, r => r.Method == "POST");
        Assert.Equal("/api/voice/settings", post.Path);
        using var saved = JsonDocument.Parse(post.Body);
        Assert.Equal("Nova", saved.RootElement.GetProperty("wakeWord").GetString());
        Assert.True(saved.RootElement.GetProperty("isProcessingEnabled").GetBoolean());
        // The untouched command is posted too, so each save sends the full settings rather than
        // only the changed fields.
        Assert.Equal("c1", saved.RootElement.GetProperty("commands")[0].GetProperty("id").GetString());
    }

    [Fact]
    public async Task AChangeMadeWhileASaveIsSent_IsSavedAfterIt()
    {
        // Declared before the server because the handler calls Update on it, while the store can
        // only be built once the server's URL exists.
        VoiceStore? store = null;
        int posts = 0;
        // The user changes the wake word while the first save is on its way.
        using var server = new LocalHttpServer((method, path) =>
        {
            // Only the first POST triggers the change, and it runs on the server's thread while
            // the store is still sending that save.
            if (method == "POST" && ++posts == 1) store!.Update(s => s.WakeWord = "Later");
            return (200, LocalHttpServer.Text(method == "GET" ? ServerSettings : ""));
        });
        store = new VoiceStore(new Uri(server.BaseUrl));
        await store.InitializeAsync();

        store.Update(s => s.WakeWord = "Nova");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (posts < 2 && DateTime.UtcNow < deadline) await Task.Delay(100);

        // If the mid-send change were lost, the wait would time out with a single post and its
        // body would still say Nova.
        var last = server.Requests.Last(r => r.Method == "POST");
        Assert.Equal("Later", JsonDocument.Parse(last.Body).RootElement.GetProperty("wakeWord").GetString());
    }

    [Fact]
    public async Task UnreachableSettings_KeepDefaults_AndNoUpdateIsSentAfterTheFailedLoad()
    {
        // Every request fails with 500, so the initial load fails.
        using var server = new LocalHttpServer((method, path) => (500, Array.Empty<byte>()));
        var store = new VoiceStore(new Uri(server.BaseUrl));

        await store.InitializeAsync();
        // A toggle after the failed load would otherwise post these defaults over the service's settings.
        store.Update(s => s.IsEnabled = true);

        Assert.False(store.IsLoaded);
        // With nothing pending after Update, updates are ignored until a load succeeds.
        Assert.False(store.IsSavePending);
        Assert.False(store.CurrentSettings.IsEnabled);
        // IsEnabled false and the Jarvis wake word are the defaults; the IsEnabled update was not
        // applied even in memory.
        Assert.Equal("Jarvis", store.CurrentSettings.WakeWord);
    }
}
