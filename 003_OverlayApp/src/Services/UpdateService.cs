using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OverlayApp.Services
{
    /// <summary>
    /// Checks the release feed kept in the overlay settings (UpdateFeedUrl) for a newer version,
    /// downloads its asset and starts it. The feed is a latest-release JSON object, the format
    /// CoreService's ExternalToolsManager reads for Magpie: "tag_name", "body" (notes) and
    /// "assets" with "name" and "browser_download_url".
    /// </summary>
    public class UpdateService
    {
        private readonly SettingsManager _settings;
        private Timer? _backgroundTimer;
        private string? _assetUrl;
        private string? _downloadedPath;

        public event Action<string>? StatusChanged;
        public event Action<double>? ProgressChanged;
        public event Action<bool>? UpdateAvailable;

        public string LatestUpdateNotes { get; private set; } = "";

        public UpdateService(SettingsManager? settings = null)
        {
            _settings = settings ?? new SettingsManager();
        }

        private static string T(string text, params object[] args) => TranslationManager.Instance.T(text, args);

        public void StartBackgroundCheck(TimeSpan interval)
        {
            StopBackgroundCheck();
            // Each check runs on the starting (UI) thread's context: SetupPage's UpdateAvailable
            // handler changes its controls directly.
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            _backgroundTimer = new Timer(_ => context.Post(async _ => await CheckForUpdatesAsync(true), null), null, TimeSpan.Zero, interval);
        }

        public void StopBackgroundCheck()
        {
            _backgroundTimer?.Dispose();
            _backgroundTimer = null;
        }

        /// <summary>
        /// Returns true when the feed's tag is a higher version than this build. A silent check
        /// (the background one) reports only a found update, not "up to date" or errors.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync(bool silent)
        {
            string feedUrl = _settings.Settings.UpdateFeedUrl;
            if (string.IsNullOrWhiteSpace(feedUrl))
            {
                if (!silent) StatusChanged?.Invoke(T("No update source is configured."));
                return false;
            }

            try
            {
                if (!silent) StatusChanged?.Invoke(T("Checking for updates..."));
                using var client = CreateClient();
                using var doc = JsonDocument.Parse(await client.GetStringAsync(feedUrl));
                var root = doc.RootElement;
                string tag = root.GetProperty("tag_name").GetString() ?? "";

                if (!Version.TryParse(tag.TrimStart('v', 'V'), out var latest) || latest <= GetLocalVersion())
                {
                    if (!silent) StatusChanged?.Invoke(T("You are up to date."));
                    return false;
                }

                _assetUrl = null;
                foreach (var asset in root.GetProperty("assets").EnumerateArray())
                {
                    _assetUrl = asset.GetProperty("browser_download_url").GetString();
                    if (_assetUrl != null) break;
                }
                LatestUpdateNotes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";

                StatusChanged?.Invoke(T("Update available: {0}", tag));
                UpdateAvailable?.Invoke(true);
                return true;
            }
            catch (Exception ex)
            {
                if (!silent) StatusChanged?.Invoke(T("Update check failed: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Downloads the asset of the release found by the last check into the temp folder. Only a
        /// full download reports "Download complete.", which the Setup page waits for.
        /// </summary>
        public async Task DownloadUpdateAsync()
        {
            if (string.IsNullOrEmpty(_assetUrl))
            {
                StatusChanged?.Invoke(T("No update to download."));
                return;
            }

            try
            {
                using var client = CreateClient();
                using var response = await client.GetAsync(_assetUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                long? total = response.Content.Headers.ContentLength;

                string fileName = Path.GetFileName(new Uri(_assetUrl).LocalPath);
                string path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? "OverlayAppUpdate" : fileName);

                StatusChanged?.Invoke(T("Downloading update..."));
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var target = File.Create(path))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        if (total > 0) ProgressChanged?.Invoke(received * 100.0 / total.Value);
                    }
                }

                _downloadedPath = path;
                ProgressChanged?.Invoke(100);
                StatusChanged?.Invoke(T("Download complete."));
            }
            catch (Exception ex)
            {
                _downloadedPath = null;
                StatusChanged?.Invoke(T("Download failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Starts the downloaded file (the release's installer) and closes the overlay so the
        /// installer can replace it.
        /// </summary>
        public void ApplyUpdate()
        {
            if (_downloadedPath == null || !File.Exists(_downloadedPath)) return;
            Process.Start(new ProcessStartInfo { FileName = _downloadedPath, UseShellExecute = true });
            System.Windows.Application.Current?.Shutdown();
        }

        /// <summary>
        /// The version of this build and the date its assembly file was written (yyyy-MM-dd).
        /// </summary>
        public (string, string) GetLocalVersionInfo()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string date = "";
            try
            {
                if (File.Exists(assembly.Location)) date = File.GetLastWriteTime(assembly.Location).ToString("yyyy-MM-dd");
            }
            catch { }
            return (GetLocalVersion().ToString(3), date);
        }

        private static Version GetLocalVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

        private static HttpClient CreateClient()
        {
            var client = new HttpClient();
            // Release feeds such as GitHub's refuse requests without a User-Agent.
            client.DefaultRequestHeaders.Add("User-Agent", "OverlayApp");
            return client;
        }
    }
}
