/*
 * Keeps a singleton translation table synced from a SignalR hub and resolves UI strings against
 * the current language. InitializeAsync connects once and fetches the language list and a table
 * that maps each source text to an array of per-language values. It also registers hub handlers
 * that replace either one when the server pushes changes, and it follows the language held by
 * ConfigService. T looks text up for the current language, falls back to EN, and queues any text
 * it could not translate. A ten-second timer drains that queue to the hub through FlushQueueAsync,
 * and LanguageChanged tells bound UI to re-read its strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Http;
using Microsoft.AspNetCore.SignalR.Client;
using System.Timers;

namespace OverlayApp.Services
{
    public class TranslationManager
    {
        private static TranslationManager? _instance;
        /// <summary>
        /// Created lazily on first access; the constructor is public, so any other instance gets
        /// its own connection and timer.
        /// </summary>
        public static TranslationManager Instance => _instance ??= new TranslationManager();

        private HubConnection? _hubConnection;
        /// <summary>
        /// Keyed by source text; each array holds one value per server language, in the order of
        /// _availableLanguages without its leading "Default" entry.
        /// </summary>
        private Dictionary<string, string[]> _translations = new();
        /// <summary>
        /// Server language list with "Default" prepended at index 0, so list index n maps to
        /// translation array slot n - 1.
        /// </summary>
        private List<string> _availableLanguages = new();
        private string _currentLanguage = "EN";
        // Texts found at runtime without a translation; sent to the backend in batches.
        private readonly ConcurrentQueue<string> _pendingReportQueue = new();
        private readonly System.Timers.Timer _flushTimer;
        /// <summary>
        /// Set only after every step of InitializeAsync succeeds, so a failed attempt can be run
        /// again.
        /// </summary>
        private bool _isInitialized;

        public TranslationManager()
        {
            // Fires every 10,000 ms and repeats because of AutoReset; it is started only at the
            // end of a successful InitializeAsync.
            _flushTimer = new System.Timers.Timer(10000);
            _flushTimer.Elapsed += async (s, e) => await FlushQueueAsync();
            _flushTimer.AutoReset = true;
        }

        private const string AppName = "OverlayApp";
        private const string HubUrl = "http://localhost:5000/translationHub";

        public List<string> AvailableLanguages => _availableLanguages;

        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                // Assigning the same language raises no event, so repeated config saves do not
                // refresh the UI.
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    LanguageChanged?.Invoke();
                }
            }
        }

        public event Action? LanguageChanged;

        public async Task InitializeAsync()
        {
            if (_isInitialized) return;

            try
            {
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(HubUrl)
                    .WithAutomaticReconnect() // Enable auto reconnect
                    .Build();

                _hubConnection.Reconnecting += error =>
                {
                    return Task.CompletedTask;
                };
                
                await _hubConnection.StartAsync();

                // Realtime Updates
                _hubConnection.On<List<string>>("AvailableLanguagesChanged", (langs) =>
                {
                    // Swaps the list on the UI dispatcher; "Default" is prepended again so the
                    // index mapping used by T stays valid.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var newLangs = new List<string>(langs);
                        newLangs.Insert(0, "Default");
                        _availableLanguages = newLangs;
                    });
                });
                
                _hubConnection.On("TranslationsUpdated", async () =>
                {
                    // The push carries no payload, so the whole table is fetched again and
                    // replaced as one reference.
                    var newTranslations = await _hubConnection.InvokeAsync<Dictionary<string, string[]>>("GetTranslations");
                    if (newTranslations != null)
                    {
                        _translations = newTranslations;
                        Application.Current.Dispatcher.Invoke(() => LanguageChanged?.Invoke()); // Trigger DataBindings to refresh
                    }
                });

                // Fetch initial state (Server is authoritative)
                var langs = await _hubConnection.InvokeAsync<List<string>>("GetAvailableLanguages") ?? new List<string>();
                // The server list has no "Default"; inserting it at 0 matches the realtime
                // handler's layout.
                langs.Insert(0, "Default");
                _availableLanguages = langs;

                var trans = await _hubConnection.InvokeAsync<Dictionary<string, string[]>>("GetTranslations");
                if (trans != null)
                {
                    lock (_translations)
                    {
                        _translations = trans;
                    }
                }

                // Bind to ConfigService for language changes
                var config = ConfigService.Instance.Config;
                if (!string.IsNullOrEmpty(config.Language))
                {
                    // A stored language is taken without the setter, so no event fires here; the
                    // single LanguageChanged call at the end covers it.
                    _currentLanguage = config.Language;
                }

                // Later config changes go through the CurrentLanguage setter, so LanguageChanged
                // fires only when the language really differs.
                ConfigService.Instance.ConfigChanged += () =>
                {
                    var c = ConfigService.Instance.Config;
                    if (c.Language != _currentLanguage)
                    {
                        CurrentLanguage = c.Language;
                    }
                };
                
                _flushTimer.Start();
                _isInitialized = true;
                // Raised once so views built before the table arrived re-read their strings.
                LanguageChanged?.Invoke();
            }
            catch (Exception)
            {
                // Failed to sync languages
            }
        }

        /// <summary>
        /// Example with languages ["Default","EN","DE"] and current "DE": langIdx 2 gives
        /// values[1]; if that is empty, EN at index 1 gives values[0]; if that is also empty, the
        /// text is queued and returned unchanged, then formatted with args.
        /// </summary>
        public string T(string text, params object[] args)
        {
            if (string.IsNullOrEmpty(text)) return "";

            string translated = text;

            bool found = false;
            lock (_translations)
            {
                if (_translations.TryGetValue(text, out var values))
                {
                    // Known texts under "Default" return here, so they are neither looked up nor
                    // reported.
                    if (_currentLanguage == "Default")
                    {
                        // Default = just return the original coded text
                        return text;
                    }

                    // IndexOf gives -1 for a language not in the list, which skips straight to the
                    // EN fallback.
                    int langIdx = _availableLanguages.IndexOf(_currentLanguage);
                    // availableLanguages: [0]="Default", [1]=first language, ...
                    // values[] has no Default entry, so array index = langIdx - 1 for langIdx >= 1
                    if (langIdx > 0)
                    {
                        int arrIdx = langIdx - 1;
                        if (arrIdx >= 0 && values.Length > arrIdx && !string.IsNullOrEmpty(values[arrIdx]))
                        {
                            translated = values[arrIdx];
                            found = true;
                        }
                    }

                    // Fallback to EN if not found
                    if (!found && _currentLanguage != "EN" && _currentLanguage != "Default")
                    {
                        int enIdx = _availableLanguages.IndexOf("EN");
                        if (enIdx > 0)
                        {
                            int arrIdx = enIdx - 1;
                            if (arrIdx >= 0 && values.Length > arrIdx && !string.IsNullOrEmpty(values[arrIdx]))
                            {
                                translated = values[arrIdx];
                                found = true;
                            }
                        }
                    }
                }
            }

            // One entry per call, so a text shown repeatedly is queued repeatedly; FlushQueueAsync
            // removes duplicates within each batch.
            if (!found)
            {
                // New text! Report it to the backend for review.
                _pendingReportQueue.Enqueue(text);
            }

            if (args != null && args.Length > 0)
            {
                try
                {
                    // A format error, such as a placeholder beyond the args given, returns the
                    // unformatted translation instead of throwing.
                    return string.Format(translated, args);
                }
                catch
                {
                    return translated;
                }
            }

            return translated;
        }

        public async Task FlushQueueAsync()
        {
            // While disconnected nothing is dequeued, so texts wait in the queue until the
            // connection is up.
            if (_pendingReportQueue.IsEmpty || _hubConnection?.State != HubConnectionState.Connected) return;

            var batch = new List<string>();
            // Drains every text queued so far, keeping only the first copy of each.
            while (_pendingReportQueue.TryDequeue(out var text))
            {
                if (!batch.Contains(text)) // Local duplicate check
                {
                    batch.Add(text);
                }
            }
            
            if (batch.Count > 0)
            {
                try
                {
                    // Send pending new texts to the backend for review.
                    await _hubConnection.InvokeAsync("ReportNewTexts", AppName, batch);
                }
                catch (Exception)
                {
                    // Backend might be offline. Texts are discarded; they'll be re-reported on next display.
                }
            }
        }

        /// <summary>
        /// The timer is stopped first so no new tick starts, then one last flush runs while the hub
        /// is still open, and only then is the connection disposed.
        /// </summary>
        public async Task DisposeAsync()
        {
            _flushTimer.Stop();
            await FlushQueueAsync();
            if (_hubConnection != null)
            {
                await _hubConnection.DisposeAsync();
            }
        }
    }
}
