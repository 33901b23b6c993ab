/*
 * Sends audio commands over HTTP to a local audio service: master and microphone volume and mute,
 * per-process volume and mute, media transport keys, and launching system audio panels. Microphone
 * and per-app volume writes go through a 200 ms per-key debounce, so a burst of changes sends only
 * the last value; the other writes post at once. UI sound settings are handled locally instead, by
 * writing the shared config and then updating App.SoundManager.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using OverlayApp.Models;

namespace OverlayApp.Services
{
    public class AudioService
    {
        private readonly HttpClient _httpClient;
        private const string AudioBaseUrl = "http://localhost:5000/api/audio";

        // Debouncing support
        private const int DEBOUNCE_DELAY_MS = 200;
        /// <summary>
        /// One pending cancellation source per debounce key, such as mic_volume or app_volume_
        /// followed by a process name.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounceTokens = new ConcurrentDictionary<string, CancellationTokenSource>();

        public AudioService()
        {
            _httpClient = new HttpClient();
        }

        public async Task<AudioSettings?> GetAudioSettingsAsync()
        {
            try
            {
                // A non-success status, a network error or bad JSON all yield null rather than an
                // exception.
                return await _httpClient.GetFromJsonAsync<AudioSettings>($"{AudioBaseUrl}/settings");
            }
            catch
            {
                return null;
            }
        }

        public async Task SetAudioVolumeAsync(int volume)
        {
            // The int is posted as a bare JSON number; any failure is ignored by PostJsonAsync.
            await PostJsonAsync($"{AudioBaseUrl}/volume", volume);
        }

        public async Task SetMicVolumeAsync(int volume)
        {
            // Debounce microphone volume updates
            await PostJsonDebouncedAsync("mic_volume", $"{AudioBaseUrl}/microphone/volume", volume);
        }

        public async Task SetMuteAsync(bool isMuted)
        {
            await PostJsonAsync($"{AudioBaseUrl}/mute", isMuted);
        }

        public async Task SetMicMuteAsync(bool isMuted)
        {
            await PostJsonAsync($"{AudioBaseUrl}/microphone/mute", isMuted);
        }

        public async Task SetAppVolumeAsync(string processName, int volume)
        {
            // Debounce per-app volume updates (key includes process name for uniqueness)
            await PostJsonDebouncedAsync($"app_volume_{processName}", $"{AudioBaseUrl}/app/volume", new { processName, volume });
        }

        public async Task<int> GetAppVolumeAsync(string processName)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{AudioBaseUrl}/app/volume?processName={processName}");
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<int>();
                }
            }
            catch { }
            // Any failure or non-success status reports 100, so the caller sees full volume when
            // the service cannot answer.
            return 100;
        }

        public async Task SetAppMuteAsync(string processName, bool isMuted)
        {
            await PostJsonAsync($"{AudioBaseUrl}/app/mute", new { processName, isMuted });
        }

        public async Task<bool> GetAppMuteAsync(string processName)
        {
            try
            {
                var response = await _httpClient.GetAsync($"{AudioBaseUrl}/app/mute?processName={processName}");
                if (response.IsSuccessStatusCode)
                {
                    return await response.Content.ReadFromJsonAsync<bool>();
                }
            }
            catch { }
            // Falls back to unmuted on any failure or non-success status.
            return false;
        }

        public async Task MediaPlayPauseAsync()
        {
            // The media and launch calls have no try/catch, so a connection failure surfaces to
            // the caller as an exception, and the response status is not checked.
            await _httpClient.PostAsync($"{AudioBaseUrl}/media/play-pause", null);
        }

        public async Task MediaStopAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/media/stop", null);
        }

        public async Task MediaNextAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/media/next", null);
        }

        public async Task MediaPreviousAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/media/previous", null);
        }

        public async Task LaunchAudioSettingsAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/launch/settings", null);
        }

        public async Task LaunchAudioMixerAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/launch/mixer", null);
        }

        public async Task LaunchAudioControlPanelAsync()
        {
            await _httpClient.PostAsync($"{AudioBaseUrl}/launch/control-panel", null);
        }

        public async Task SetUiSoundVolumeAsync(int volume)
        {
            // Persisted before the sound manager changes, so the value is saved even when
            // App.SoundManager does not exist yet.
            ConfigService.Instance.Config.UiVolume = volume;
            ConfigService.Instance.SaveConfig();
            
            // Immediately apply to SoundManager
            if (App.SoundManager != null)
            {
                // Maps the 0–100 scale to a fraction, so 75 becomes 0.75.
                App.SoundManager.Volume = volume / 100.0;
            }
            // The work above is synchronous, so the returned task is already complete.
            await Task.CompletedTask;
        }

        public async Task SetUiSoundEnabledAsync(bool enabled)
        {
            ConfigService.Instance.Config.EnableUiSound = enabled;
            ConfigService.Instance.SaveConfig();

            // Immediately apply to SoundManager
            if (App.SoundManager != null)
            {
                App.SoundManager.GlobalEnabled = enabled;
            }
            await Task.CompletedTask;
        }

        private async Task PostJsonAsync<T>(string url, T data)
        {
            try
            {
                await _httpClient.PostAsJsonAsync(url, data);
            }
            catch { }
        }

        private async Task PostJsonDebouncedAsync<T>(string key, string url, T data)
        {
            // Cancel previous pending call
            if (_debounceTokens.TryRemove(key, out var existingCts))
            {
                existingCts.Cancel();
                existingCts.Dispose();
            }

            var newCts = new CancellationTokenSource();
            // Registered before the delay so a newer call for the same key can cancel this one;
            // the cancelled delay throws TaskCanceledException, which is swallowed below.
            _debounceTokens[key] = newCts;

            try
            {
                await Task.Delay(DEBOUNCE_DELAY_MS, newCts.Token);
                await PostJsonAsync(url, data);
            }
            catch (TaskCanceledException) { }
            finally
            {
                // Only the call that still owns the entry removes and disposes it, so a superseded
                // call leaves the newer source alone.
                if (_debounceTokens.TryGetValue(key, out var current) && current == newCts)
                {
                    _debounceTokens.TryRemove(key, out _);
                    newCts.Dispose();
                }
            }
        }
    }
}
