/*
 * Contract for fetching translations and a version, and clearing cached translations.
 */
using System.Threading.Tasks;

namespace LanguageServiceClient;

public interface ILanguageService
{
    Task<string> GetTranslatedString(string englishStr, string locale);
    Task<string> GetVersion();
    void InvalidateLocalCache();
}
