/*
 * Wraps HTTP calls to a local settings service. GetSettingsAsync reads JSON from the settings base
 * URL plus an endpoint, and PostSettingsAsync writes an object as JSON; both swallow failures.
 * PostSettingsDebouncedAsync waits 200 ms before each write and drops the write if a newer one for
 * the same endpoint arrives first. It tracks pending writes in a dictionary of cancellation
 * sources that it shares with the private debounced JSON helper, which uses caller-chosen keys
 * instead of endpoints.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;

namespace OverlayApp.Services
{
    public class ApiService
    {
        private readonly HttpClient _httpClient;
        private const string BaseUrl = "http://localhost:5000/api/settings";
        private const string AudioBaseUrl = "http://localhost:5000/api/audio";

        // Debouncing support
        private const int DEBOUNCE_DELAY_MS = 200;
        /// <summary>
        /// Holds at most one pending cancellation source per key, and the newest call for a key
        /// owns that entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _debounceTokens = new ConcurrentDictionary<string, CancellationTokenSource>();

        public ApiService()
        {
            _httpClient = new HttpClient();
        }

        public async Task<T?> GetSettingsAsync<T>(string endpoint)
        {
            try
            {
                // A failed request, a non-success status or unreadable JSON throws here and
                // becomes default, so callers cannot tell a missing value from an error.
                return await _httpClient.GetFromJsonAsync<T>($"{BaseUrl}/{endpoint}");
            }
            catch
            {
                return default;
            }
        }

        public async Task PostSettingsAsync<T>(string endpoint, T settings)
        {
            try
            {
                // The response status is not checked, so a rejected write is as silent as a
                // network failure.
                await _httpClient.PostAsJsonAsync($"{BaseUrl}/{endpoint}", settings);
            }
            catch
            {
            }
        }

        public async Task PostSettingsDebouncedAsync<T>(string endpoint, T settings)
        {
            // Cancel previous pending call for this endpoint
            if (_debounceTokens.TryRemove(endpoint, out var existingCts))
            {
                existingCts.Cancel();
                existingCts.Dispose();
            }

            var newCts = new CancellationTokenSource();
            // Stored before the delay so that a call arriving during the wait can find and cancel
            // this source; calls at 0 ms and 100 ms for one endpoint leave only the second, which
            // posts at about 300 ms.
            _debounceTokens[endpoint] = newCts;

            try
            {
                // Wait for debounce period
                await Task.Delay(DEBOUNCE_DELAY_MS, newCts.Token);

                // If not cancelled, execute the call
                await PostSettingsAsync(endpoint, settings);
            }
            catch (TaskCanceledException)
            {
                // Expected when cancelled by new call
            }
            finally
            {
                // Clean up if this is still the current token
                if (_debounceTokens.TryGetValue(endpoint, out var current) && current == newCts)
                {
                    // Reached only when no newer call replaced this source; a superseded call
                    // skips this because the newer call already cancelled and disposed its source.
                    _debounceTokens.TryRemove(endpoint, out _);
                    newCts.Dispose();
                }
            }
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
            _debounceTokens[key] = newCts;

            try
            {
                await Task.Delay(DEBOUNCE_DELAY_MS, newCts.Token);
                await PostJsonAsync(url, data);
            }
            catch (TaskCanceledException) { }
            finally
            {
                if (_debounceTokens.TryGetValue(key, out var current) && current == newCts)
                {
                    _debounceTokens.TryRemove(key, out _);
                    newCts.Dispose();
                }
            }
        }

    }
}
