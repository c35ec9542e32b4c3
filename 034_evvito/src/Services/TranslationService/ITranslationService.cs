/*
 * Declares asynchronous localisation of properties, operating modes, features and single strings
 * for a given locale, plus a synchronous reload of translations.
 */
using evvito.Models;

namespace evvito.Services.TranslationService;

public interface ITranslationService
{
    Task LocalizeProperties(IEnumerable<Property> properties, string locale);
    Task LocalizeOpModes(IEnumerable<OperatingMode> opModes, string locale);
    /// <summary>
    /// Unlike the other collection methods, this takes a List rather than an IEnumerable.
    /// </summary>
    Task LocalizeFeatures(List<Feature> features, string locale);
    Task<string> LocalizeString(string text, string locale);

    void ReloadTranslations();
}
