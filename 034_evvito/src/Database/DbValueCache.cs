using System.Collections.Concurrent;

namespace evvito.Database;

/// <summary>
/// Values read from the database, each kept for a number of seconds from the time it was added.
/// </summary>
public class DbValueCache<T>
{
    private readonly ConcurrentDictionary<string, (T Value, DateTime Expiry)> _entries = new();

    public void Add(string key, T value, DateTime now, int lifetimeSeconds)
    {
        _entries[key] = (value, now.AddSeconds(lifetimeSeconds));
    }

    public bool TryGetValue(string key, DateTime now, out T value)
    {
        if (_entries.TryGetValue(key, out var entry) && now < entry.Expiry)
        {
            value = entry.Value;
            return true;
        }
        value = default;
        return false;
    }
}
