/*
 * Thread-safe map from an int hash to a translation, shared through LanguageService's static
 * field.
 */
using System.Collections.Concurrent;

namespace LanguageServiceClient;

public class TranslationCache
{
    /// <summary>
    /// Uses the default concurrency level (-1) and room for 500 entries before resizing.
    /// </summary>
    private ConcurrentDictionary<int, string> _cache = new(-1, 500); //concurrent so we never block all threads while setting data

    public bool TryGetCachedTranslation(int hash, out string? translation)
    {
        return _cache.TryGetValue(hash, out translation);
    }

    public void AddTranslation(int hash, string translation)
    {
        _cache[hash] = translation;
    }
    
    public void Clear()
    {
        _cache.Clear();
    }

}
