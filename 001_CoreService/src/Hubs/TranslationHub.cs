/*
 * Exposes the translation repository to SignalR clients, which can fetch every translation or the
 * language list and report texts an app lacks. A report with an empty app name or no texts is
 * dropped before it reaches the repository.
 */
using Microsoft.AspNetCore.SignalR;
using CoreService.Services.Translation;

namespace CoreService.Hubs
{
    public class TranslationHub : Hub
    {
        private readonly TranslationRepository _repository;

        public TranslationHub(TranslationRepository repository)
        {
            _repository = repository;
        }

        public Dictionary<string, string[]> GetTranslations()
        {
            return _repository.GetAllTranslations();
        }

        public List<string> GetAvailableLanguages()
        {
            return _repository.GetAvailableLanguages();
        }

        public void ReportNewTexts(string appName, List<string> texts)
        {
            if (string.IsNullOrEmpty(appName) || texts == null || texts.Count == 0) return;
            _repository.AddMissingKeys(texts, appName);
        }
    }
}
