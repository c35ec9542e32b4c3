/*
 * Translates display names in place through ILanguageService, with one awaited call per item, and
 * leaves everything unchanged when the locale is exactly "en". ReloadTranslations clears the
 * service's local cache and logs a probe translation.
 */
using System;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanguageServiceClient;
using evvito.Controllers;
using evvito.Models;

namespace evvito.Services.TranslationService
{
    public class TranslationService : ITranslationService
    {
        private ILanguageService _languageService;
        private readonly ILogger _logger;

        /// <summary>
        /// The logger's category is DriversController, so these entries are filed under that
        /// controller's name.
        /// </summary>
        public TranslationService(ILanguageService languageService, ILogger<DriversController> logger)
        {
            _languageService = languageService;
            _logger = logger;
        }

        public async Task LocalizeProperties(IEnumerable<Property> properties, string locale)
        {
            // Return if language is english
            if (locale == "en") return;

            // Only the exact string "en" skips translation; "EN" or "en-US" still reach the
            // service, with one sequential request per property.
            foreach (var prop in properties)
            {
                var info = prop.Info;
                var translatedMsg = await _languageService.GetTranslatedString(prop.Info.DisplayName, locale);
                // Info is changed in place, so the caller's property objects carry the translated
                // name.
                info.DisplayName = translatedMsg;
            }
        }
        public async Task LocalizeOpModes(IEnumerable<OperatingMode> opModes, string locale)
        {
            // Return if language is english
            if (locale == "en") return;

            foreach (var opMode in opModes)
            {
                var translatedMsg = await _languageService.GetTranslatedString(opMode.DisplayName, locale);
                opMode.DisplayName = translatedMsg;
            }
        }

        public async Task LocalizeFeatures(List<Feature> features, string locale)
        {
            // Return if language is english
            if (locale == "en") return;

            foreach (var feature in features)
            {
                var translatedMsg = await _languageService.GetTranslatedString(feature.DisplayName, locale);
                feature.DisplayName = translatedMsg;
            }
        }

        /// <summary>
        /// Unlike the list methods, this returns the translation and leaves the input untouched.
        /// </summary>
        public async Task<string> LocalizeString(string text, string locale)
        {
            // Return if language is english
            if (locale == "en") return text;

            var translatedMsg = await _languageService.GetTranslatedString(text, locale);
            return translatedMsg;
        }

        public void ReloadTranslations()
        {
            _languageService?.InvalidateLocalCache();
            // Blocks on a probe lookup right after the cache is cleared; the result is only
            // logged.
            var res = _languageService.GetTranslatedString("one", "test").Result;
            _logger.LogInformation("ReloadTranslations(): (\'one\', \'test\' -> " + res + ")");
        }
    }
}
