/*
 * Localizes UI text through a SignalR hub. InitializeAsync connects, loads the language list and a
 * table mapping each key to an array of translations, and subscribes to server pushes that replace
 * either one. T looks up a key and picks the array slot that matches the current language's
 * position in the list, which is offset by the "Default" entry at index 0. It falls back to EN,
 * then formats with args. Keys without a translation are queued, and a ten-second timer sends them
 * to the hub without duplicates. DisposeAsync stops the timer, flushes the queue and closes the
 * connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using MainApp.Models;
using System.Timers;

namespace MainApp.Services
{
    public class TranslationManager : INotifyPropertyChanged
    {
        private static TranslationManager? _instance;
        public static TranslationManager Instance => _instance ??= new TranslationManager();

        /// <summary>
        /// Holds one array slot per server language, so slot i-1 belongs to _availableLanguages[i].
        /// </summary>
        private Dictionary<string, string[]> _translations = new();
        private List<string> _availableLanguages = new();
        public List<string> AvailableLanguages => _availableLanguages;

        private string _currentLanguage = "EN";
        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    LanguageChanged?.Invoke();
                    // "Item[]" makes WPF re-read every indexer binding such as [key], so bound
                    // labels refresh.
                    OnPropertyChanged("Item[]");
                    OnPropertyChanged(nameof(CurrentLanguage));
                }
            }
        }

        public event Action? LanguageChanged;
        public event PropertyChangedEventHandler? PropertyChanged;
        
        public string this[string key] => T(key);

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private HubConnection? _hubConnection;
        private readonly ConcurrentQueue<string> _pendingReportQueue = new();
        private readonly System.Timers.Timer _flushTimer;
        private bool _isInitialized;
        private const string AppName = "MainApp";
        private const string HubUrl = "http://localhost:5000/translationHub";

        public TranslationManager()
        {
            _flushTimer = new System.Timers.Timer(10000);
            // Fires on a thread-pool thread every 10 seconds; the concurrent queue lets T keep
            // enqueuing while a flush drains it.
            _flushTimer.Elapsed += async (s, e) => await FlushQueueAsync();
            _flushTimer.AutoReset = true;
        }

        public async Task InitializeAsync()
        {
            // The flag is set only after every step succeeds, so a call that threw can be retried
            // later.
            if (_isInitialized) return;
            try
            {
                _hubConnection = new HubConnectionBuilder()
                    .WithUrl(HubUrl).WithAutomaticReconnect().Build();
                    
                _hubConnection.Reconnecting += error => Task.CompletedTask;
                await _hubConnection.StartAsync();

                _hubConnection.On<List<string>>("AvailableLanguagesChanged", (langs) => 
                { 
                    Application.Current.Dispatcher.Invoke(() => 
                    {
                        var l = new List<string>(langs);
                        // The "Default" entry makes server language i map to slot i-1. For
                        // example, ["EN","DE"] becomes ["Default","EN","DE"], so DE reads v[1].
                        l.Insert(0, "Default");
                        _availableLanguages = l;
                    }); 
                });
                
                _hubConnection.On("TranslationsUpdated", async () => 
                {
                    // No payload comes with the push, so the whole table is fetched again.
                    var d = await _hubConnection.InvokeAsync<Dictionary<string, string[]>>("GetTranslations");
                    if (d != null)
                    {
                        _translations = d;
                        // Raises the notifications on the UI thread, where the bindings listen.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            LanguageChanged?.Invoke();
                            OnPropertyChanged("Item[]");
                        });
                    }
                });

                var l2 = await _hubConnection.InvokeAsync<List<string>>("GetAvailableLanguages") ?? new List<string>();
                l2.Insert(0, "Default");
                _availableLanguages = l2;

                var d2 = await _hubConnection.InvokeAsync<Dictionary<string, string[]>>("GetTranslations");
                if (d2 != null) { lock (_translations) { _translations = d2; } }

                var conf = ConfigService.Instance.Config;
                // Assigns the field directly, with no events; the notifications at the end of the
                // method announce it.
                if (!string.IsNullOrEmpty(conf.Language)) _currentLanguage = conf.Language;

                // Follows later config edits; the setter raises events only when the language
                // really differs.
                ConfigService.Instance.ConfigChanged += () => {
                    var c = ConfigService.Instance.Config;
                    if (c.Language != _currentLanguage) CurrentLanguage = c.Language;
                };

                _flushTimer.Start();
                _isInitialized = true;
                // Refreshes every binding once the table and the language are loaded.
                LanguageChanged?.Invoke();
                OnPropertyChanged("Item[]");
                OnPropertyChanged(nameof(CurrentLanguage));
            }
            catch (Exception) { }
        }

        public string T(string text, params object[] args)
        {
            // A null or empty key returns "" and is never queued.
            if (string.IsNullOrEmpty(text)) return "";
            string template = text;
            bool hasTranslation = false;

            lock (_translations)
            {
                if (_translations.TryGetValue(text, out var v))
                {
                    // In Default mode the key itself is the text, and it is not queued because the
                    // key exists.
                    if (_currentLanguage == "Default")
                    {
                        if (args != null && args.Length > 0)
                        {
                            try { return string.Format(text, args); }
                            catch { return text; }
                        }
                        return text;
                    }
                    
                    // If the language is missing (-1) or is "Default" (0), the lookup skips to the
                    // EN fallback. For example, with ["Default","EN","DE"], FR gets -1 and, if
                    // v[0] is filled, shows EN.
                    var i = _availableLanguages.IndexOf(_currentLanguage);
                    if (i > 0)
                    {
                        var idx = i - 1;
                        if (idx >= 0 && v.Length > idx && !string.IsNullOrEmpty(v[idx]))
                        {
                            template = v[idx];
                            hasTranslation = true;
                        }
                    }
                    
                    if (!hasTranslation && _currentLanguage != "EN" && _currentLanguage != "Default")
                    {
                        var e = _availableLanguages.IndexOf("EN");
                        if (e > 0)
                        {
                            var idx = e - 1;
                            if (idx >= 0 && v.Length > idx && !string.IsNullOrEmpty(v[idx]))
                            {
                                template = v[idx];
                                hasTranslation = true;
                            }
                        }
                    }
                }
            }
            
            // Queues a key that is absent, or one whose current-language and EN slots are empty,
            // on every call until it gets a translation.
            if (!hasTranslation) _pendingReportQueue.Enqueue(text);
            
            if (args != null && args.Length > 0)
            {
                // If the format string and args don't match, the unformatted template is returned.
                try { return string.Format(template, args); }
                catch { return template; }
            }
            return template;
        }

        public async Task FlushQueueAsync()
        {
            // While disconnected nothing is dequeued, so texts pile up until the connection
            // returns.
            if (_pendingReportQueue.IsEmpty || _hubConnection == null || _hubConnection.State != HubConnectionState.Connected) return;
            var q = new List<string>();
            while (_pendingReportQueue.TryDequeue(out var t)) if (!q.Contains(t)) q.Add(t);
            // Send errors are swallowed, and the drained batch is not requeued, so those texts are
            // reported again only when T queues them anew.
            if (q.Count > 0) { try { await _hubConnection.InvokeAsync("ReportNewTexts", AppName, q); } catch { } }
        }

        public async Task DisposeAsync()
        {
            // Stopping the timer first keeps a tick from flushing at the same time as the final
            // flush.
            _flushTimer.Stop();
            await FlushQueueAsync();
            if (_hubConnection != null) await _hubConnection.DisposeAsync();
        }
    }
}
