using evvito.Models;

namespace evvito.Services.ValidationService.Contracts;

/// <summary>
/// Tells which feature a property belongs to (by its name without instance suffix) and whether
/// that feature exists and is programmed.
/// </summary>
public class FeatureEnabledHandler
{
    private readonly Dictionary<string, InternalProperty> _propertyMap;
    private readonly Dictionary<string, Feature> _featureMap;

    public FeatureEnabledHandler(Dictionary<string, InternalProperty> propertyMap, Dictionary<string, Feature> featureMap)
    {
        _propertyMap = propertyMap;
        _featureMap = featureMap;
    }

    public bool IsFeatureEnabled(string featureName)
    {
        return _featureMap.TryGetValue(featureName, out var feature) && feature.Programming;
    }

    /// <summary>The name of the feature listing the property, or "" when none does.</summary>
    public string GetFeature(string propertyName)
    {
        var name = _propertyMap.TryGetValue(propertyName, out var property) ? property.GetNonInstanceName() : propertyName;
        return _featureMap.Values.FirstOrDefault(f => f.IsPublicFeature && f.GetPropertiesRefNames().Contains(name))?.Name ?? string.Empty;
    }

    public bool IsPropertyFeatureEnabled(string propertyName)
    {
        return IsFeatureEnabled(GetFeature(propertyName));
    }
}
