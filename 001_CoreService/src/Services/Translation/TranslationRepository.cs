using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CoreService.Services.Translation;

/// <summary>
/// Keeps the apps' translations in translations.json beside config.json. Each key is the English
/// source text; its array holds one text per language, in the order of GetAvailableLanguages. An
/// empty entry means "not translated yet", and the apps then show the key.
/// </summary>
public class TranslationRepository
{
    private readonly ILogger<TranslationRepository> _logger;
    private readonly string _filePath;
    private readonly object _lock = new();
    private TranslationFile _data = new();
    /// <summary>
    /// The file's text as last read or written, so the watcher can skip this service's own writes.
    /// </summary>
    private string _lastJson = "";
    private FileSystemWatcher? _watcher;

    /// <summary>
    /// Raised after the translations change, by new keys or by an edit of the file; the argument
    /// tells whether the language list changed too.
    /// </summary>
    public event Action<bool>? Changed;

    public TranslationRepository(ILogger<TranslationRepository> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(appData, "AmdHandheldControl", "translations.json");
        Load();
        Watch();
    }

    public Dictionary<string, string[]> GetAllTranslations()
    {
        lock (_lock)
        {
            return new Dictionary<string, string[]>(_data.Translations);
        }
    }

    public List<string> GetAvailableLanguages()
    {
        lock (_lock)
        {
            return new List<string>(_data.Languages);
        }
    }

    /// <summary>
    /// Adds the texts an app found without a translation. A new key gets its own text in the EN
    /// column and empty entries elsewhere, ready to be translated; keys already known are left as
    /// they are. The file is written only when something was added.
    /// </summary>
    public void AddMissingKeys(List<string> keys, string app)
    {
        lock (_lock)
        {
            int enIndex = _data.Languages.IndexOf("EN");
            var added = new List<string>();
            foreach (var key in keys.Distinct())
            {
                if (string.IsNullOrWhiteSpace(key) || _data.Translations.ContainsKey(key)) continue;

                var values = Enumerable.Repeat("", _data.Languages.Count).ToArray();
                if (enIndex >= 0) values[enIndex] = key;
                _data.Translations[key] = values;
                added.Add(key);
            }

            if (added.Count == 0) return;
            _logger.LogInformation("[Translation] {App} reported {Count} new texts", app, added.Count);
            Save();
            Changed?.Invoke(false);
        }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath)) Parse(File.ReadAllText(_filePath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Translation] Failed to load {Path}; starting empty", _filePath);
            _data = new TranslationFile();
        }
    }

    private void Parse(string json)
    {
        var loaded = JsonSerializer.Deserialize<TranslationFile>(json);
        if (loaded == null) return;
        // Pads arrays written when fewer languages were listed, so every key has one entry per
        // language.
        foreach (var key in loaded.Translations.Keys.ToList())
        {
            var values = loaded.Translations[key] ?? Array.Empty<string>();
            if (values.Length < loaded.Languages.Count)
                loaded.Translations[key] = values.Concat(Enumerable.Repeat("", loaded.Languages.Count - values.Length)).ToArray();
        }
        _data = loaded;
        _lastJson = json;
    }

    /// <summary>
    /// Picks up edits of translations.json made outside this service (a translator filling in
    /// texts or adding a language).
    /// </summary>
    private void Watch()
    {
        try
        {
            var folder = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(folder);
            _watcher = new FileSystemWatcher(folder, Path.GetFileName(_filePath));
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Translation] Failed to watch {Path}", _filePath);
        }
    }

    private void Reload()
    {
        try
        {
            var json = File.ReadAllText(_filePath);
            bool languagesChanged;
            lock (_lock)
            {
                if (json == _lastJson) return;
                var languages = _data.Languages;
                Parse(json);
                languagesChanged = !languages.SequenceEqual(_data.Languages);
            }
            Changed?.Invoke(languagesChanged);
        }
        catch (Exception ex)
        {
            // A file caught half-written is read again at its next change.
            _logger.LogWarning("[Translation] Could not reload {Path}: {Message}", _filePath, ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var json = JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_filePath, json);
            _lastJson = json;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Translation] Failed to save {Path}", _filePath);
        }
    }

    private class TranslationFile
    {
        public List<string> Languages { get; set; } = new() { "EN", "ES" };
        public Dictionary<string, string[]> Translations { get; set; } = new();
    }
}
