/*
 * Tests TranslationHub and TranslationRepository against the shared translations.json under
 * ApplicationData. Texts are reported through the hub, empty batches are dropped, and stored
 * arrays are padded to the language count. Each test builds fresh repositories, and a second
 * repository reading data back shows that the file was written. Guid-based texts keep the runs
 * from depending on one another.
 */
using System.Text.Json;
using CoreService.Hubs;
using CoreService.Services.Translation;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

[Collection(CoreServiceFiles.Name)]
public class TranslationTests
{
    private static TranslationRepository NewRepository() => new(NullLogger<TranslationRepository>.Instance);

    [Fact]
    public void Hub_serves_languages_and_translations_and_stores_new_texts()
    {
        var hub = new TranslationHub(NewRepository());
        var text = "Text " + Guid.NewGuid();

        // The same text twice in one batch must still give a single dictionary entry.
        hub.ReportNewTexts("OverlayApp", new List<string> { text, text });

        var languages = hub.GetAvailableLanguages();
        Assert.Contains("EN", languages);
        // Each text maps to an array with one slot per language, and the EN slot holds the text
        // itself.
        var values = hub.GetTranslations()[text];
        Assert.Equal(languages.Count, values.Length);
        Assert.Equal(text, values[languages.IndexOf("EN")]);
        // Kept in the file: a new repository reads it back.
        Assert.True(NewRepository().GetAllTranslations().ContainsKey(text));
    }

    [Fact]
    public void Hub_drops_a_batch_without_app_name_or_texts()
    {
        var repository = NewRepository();
        var hub = new TranslationHub(repository);
        var text = "Text " + Guid.NewGuid();

        // The three calls pass an empty app name, an empty list and a null list; each must be
        // ignored without throwing.
        hub.ReportNewTexts("", new List<string> { text });
        hub.ReportNewTexts("OverlayApp", new List<string>());
        hub.ReportNewTexts("OverlayApp", null!);

        Assert.False(repository.GetAllTranslations().ContainsKey(text));
    }

    [Fact]
    public void Known_texts_keep_their_translations()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "translations.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Three languages are listed, but "Exit" has only two values.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            Languages = new[] { "EN", "ES", "DE" },
            Translations = new Dictionary<string, string[]> { ["Exit"] = new[] { "Exit", "Salir" } }
        }));

        var repository = NewRepository();
        // "Exit" is already in the file and "Volume" is new.
        repository.AddMissingKeys(new List<string> { "Exit", "Volume" }, "MainApp");

        var all = repository.GetAllTranslations();
        // A short array from an older file is padded to one entry per language.
        Assert.Equal(new[] { "Exit", "Salir", "" }, all["Exit"]);
        // A new key gets itself at the EN index 0 and empty strings for the other languages.
        Assert.Equal(new[] { "Volume", "", "" }, all["Volume"]);
    }
}
