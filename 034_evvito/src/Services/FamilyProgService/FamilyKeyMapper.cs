using evvito.Models;

namespace evvito.Services;

/// <summary>
/// Puts the given master and service keys into the key properties (key.mp, key.sp) of the
/// configuration lock, where the driver has them.
/// </summary>
public static class FamilyKeyMapper
{
    public static void MapKeys(Dictionary<string, InternalProperty> propertiesByName, string masterKey, string? serviceKey, bool onlyIfUnset)
    {
        SetKey(propertiesByName, "key.mp", masterKey, onlyIfUnset);
        SetKey(propertiesByName, "key.sp", serviceKey, onlyIfUnset);
    }

    private static void SetKey(Dictionary<string, InternalProperty> propertiesByName, string name, string? key, bool onlyIfUnset)
    {
        if (string.IsNullOrEmpty(key) || !propertiesByName.TryGetValue(name, out var property))
            return;
        if (onlyIfUnset && !string.IsNullOrEmpty(property.ProgrammingValue) && property.ProgrammingValue != "0")
            return;
        property.ProgrammingValue = key;
    }
}
