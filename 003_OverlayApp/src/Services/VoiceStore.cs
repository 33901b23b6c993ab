using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Json;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    /// <summary>
    /// Singleton copy of the backend's voice settings. Edits take effect in memory and in the UI at
    /// once, and reach the backend through the debounced SaveLoop.
    /// </summary>
    public class VoiceStore
    {
        private static VoiceStore _instance;
        public static VoiceStore Instance => _instance ?? (_instance = new VoiceStore());

        private readonly HttpClient _httpClient;

        public VoiceSettings CurrentSettings { get; private set; }
        public bool IsLoaded { get; private set; }

        public event EventHandler SettingsChanged;

        // Debounce & Concurrency Management
        private readonly SemaphoreSlim _saveLock = new SemaphoreSlim(1, 1);
        private bool _savePending = false;
        private DateTime _lastSaveRequestTime = DateTime.MinValue;

        public bool IsSavePending => _savePending;
        public DateTime LastSaveRequestTime => _lastSaveRequestTime;

        private VoiceStore() : this(new Uri("http://localhost:5000/")) { }

        // The address is a parameter only so tests can point a store at their own server.
        internal VoiceStore(Uri baseAddress)
        {
            _httpClient = new HttpClient { BaseAddress = baseAddress };
            CurrentSettings = new VoiceSettings { IsEnabled = false, WakeWord = "Jarvis" };
            // Fire-and-forget loop that runs for the life of the process and checks for a pending
            // save every 100 ms.
            _ = SaveLoop(); // Start background processor
        }

        public async Task InitializeAsync()
        {
            // A failed fetch or a null response leaves IsLoaded false, so Update sends nothing and
            // the next call (or ReloadAsync) tries again.
            if (IsLoaded) return;
            try
            {
                var settings = await _httpClient.GetFromJsonAsync<VoiceSettings>("api/voice/settings");
                if (settings != null)
                {
                    CurrentSettings = settings;
                    IsLoaded = true;
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // Not loaded: the defaults set in the constructor are never sent to the backend.
            }
        }

        public async Task ReloadAsync()
        {
            try
            {
                var settings = await _httpClient.GetFromJsonAsync<VoiceSettings>("api/voice/settings");
                if (settings != null)
                {
                    CurrentSettings = settings;
                    IsLoaded = true;
                    SettingsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception)
            {
                // Ignore failed reload, keep current memory state
            }
        }

        public void Update(Action<VoiceSettings> updateAction)
        {
            // Before loading finishes, changes are dropped.
            if (!IsLoaded) return;

            updateAction(CurrentSettings);
            
            // Immediately update UI
            SettingsChanged?.Invoke(this, EventArgs.Empty);

            // Mark for Save - Debounce logic handled by SaveLoop
            _savePending = true;
            // Each call moves the deadline back, so a save fires only after 800 ms with no further
            // Update. Example: updates at 0, 500 and 1000 ms give a single POST at about 1800 to
            // 1900 ms.
            _lastSaveRequestTime = DateTime.Now;
        }

        // Variant for sliders/high-freq updates: updates memory only, no save is triggered
        public void UpdateSilent(Action<VoiceSettings> updateAction)
        {
             if (!IsLoaded) return;
             updateAction(CurrentSettings);
             SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        private async Task SaveLoop()
        {
            while (true)
            {
                if (_savePending)
                {
                    var timeSinceLastRequest = DateTime.Now - _lastSaveRequestTime;
                    if (timeSinceLastRequest.TotalMilliseconds > 800)
                    {
                        // Execute Save
                        await _saveLock.WaitAsync();
                        var requestTime = _lastSaveRequestTime;
                        try
                        {
                            if (_savePending) // Double check inside lock
                            {
                                // Posts the whole CurrentSettings as it is at this moment, so any
                                // silent updates are included.
                                await _httpClient.PostAsJsonAsync("api/voice/settings", CurrentSettings);
                                if (_lastSaveRequestTime == requestTime) _savePending = false;
                            }
                        }
                        catch (Exception)
                        {
                            // The failed change is not retried; it is sent only when the next
                            // Update marks another save.
                            if (_lastSaveRequestTime == requestTime) _savePending = false; // Avoid infinite retry loop on error
                        }
                        finally
                        {
                            _saveLock.Release();
                        }
                    }
                }

                await Task.Delay(100);
            }
        }
    }
}
