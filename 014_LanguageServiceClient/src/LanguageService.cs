/*
 * Translates English strings through the REST client and caches each result under a hash of the
 * trimmed text and locale. The cache is static, so every instance reads and fills the same one.
 * Requests for locale "en" skip both the cache and the network. Errors and missing translations
 * fall back to the English input instead of throwing.
 */
using System;
using System.Threading.Tasks;
using LanguageServiceClient.RestApiClient;
using System.Net.Http;

namespace LanguageServiceClient;

public class LanguageService : ILanguageService
{
    private LanguageRestClient _client;
    private static TranslationCache _cache = new TranslationCache(); //static so that all languageservices share the same cache
    /// <summary>
    /// Counts lookups that went to the server; it is kept per instance even though the cache is
    /// shared.
    /// </summary>
    public int CacheMisses { get; private set; }

    public LanguageService(string url)
    {
        Console.WriteLine("LanguageService: Url=" + url);
        _client = new LanguageRestClient(url);
    }

    public LanguageService(HttpClient httpClient)
    {
        _client = new LanguageRestClient(httpClient);
    }

    public async Task<string> GetTranslatedString(string englishStr, string locale)
    {
        try
        {
            // Checked before trimming, so "EN" returns the input untouched, surrounding spaces
            // included.
            if (locale.Equals("en", StringComparison.OrdinalIgnoreCase)) return englishStr;

            englishStr = englishStr.Trim();
            // HashCode.Combine is seeded per process, so these keys only hold meaning within the
            // current run.
            var hash = HashCode.Combine(englishStr, locale);

            //return cached translation
            if (_cache.TryGetCachedTranslation(hash, out var cachedTranslation))
                return cachedTranslation ?? englishStr;

            CacheMisses++;
            var translation = await _client.GetTranslation(englishStr, locale);

            // Stores only successful lookups, so a failed lookup is retried on the next call.
            if (translation != null)
                _cache.AddTranslation(hash, translation);

            return translation ?? englishStr;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
        return englishStr;
    }

    public async Task<string> GetVersion()
    {
        try
        {
            return await _client.GetVersion();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
        }
        return "";
    }

    public void InvalidateLocalCache()
    {
        // Empties the cache for every instance but resets only this instance's miss count.
        _cache.Clear();
        CacheMisses = 0;
    }
}
