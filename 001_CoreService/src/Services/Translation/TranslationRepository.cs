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

    public TranslationRepository(ILogger<TranslationRepository> logger)
    {
        _logger = logger;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(appData, "AmdHandheldControl", "translations.json");
        Load();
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
        }
    }

    private void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var loaded = JsonSerializer.Deserialize<TranslationFile>(File.ReadAllText(_filePath));
                if (loaded != null)
                {
                    _data = loaded;
                    // Pads arrays written when fewer languages were listed, so every key has one
                    // entry per language.
                    foreach (var key in _data.Translations.Keys.ToList())
                    {
                        var values = _data.Translations[key] ?? Array.Empty<string>();
                        if (values.Length < _data.Languages.Count)
                            _data.Translations[key] = values.Concat(Enumerable.Repeat("", _data.Languages.Count - values.Length)).ToArray();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Translation] Failed to load {Path}; starting empty", _filePath);
            _data = new TranslationFile();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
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
