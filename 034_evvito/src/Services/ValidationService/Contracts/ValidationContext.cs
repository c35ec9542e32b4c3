/*
 * Gathers the properties, constants and features of one validation run into lists plus name-keyed
 * dictionaries, and offers typed lookups that the rules call while checking a configuration.
 * Methods without an OrDefault suffix index the dictionaries directly and throw
 * KeyNotFoundException when the name is absent, while the OrDefault variants return the caller's
 * fallback instead. Questions about whether a feature is enabled go to a FeatureEnabledHandler
 * built from the same property and feature maps. The request locale is read once at construction.
 */
using System.Globalization;
using evvito.Middlewares;
using evvito.Models;

namespace evvito.Services.ValidationService.Contracts;

public class ValidationContext
{
    public List<InternalProperty> Properties { get; }
    public List<Constant> Constants { get; }
    public List<Feature> Features { get; }
    public OperatingMode OperatingMode { get; }
    public Dictionary<string, InternalProperty> PropertyMap { get; }
    public Dictionary<string, Constant> ConstantMap { get; }
    public Dictionary<string, Feature> FeatureMap { get; }
    public string? Locale { get; }

    private readonly FeatureEnabledHandler _featureEnabledHandler;

    public ValidationContext(
        IEnumerable<InternalProperty> properties,
        IEnumerable<Constant> constants,
        IEnumerable<Feature> features,
        OperatingMode operatingMode = null
    )
    {
        // Null inputs become empty lists, so the maps below are always built and lookups simply
        // miss.
        Properties = properties?.ToList() ?? new List<InternalProperty>();
        Constants = constants?.ToList() ?? new List<Constant>();
        Features = features?.ToList() ?? new List<Feature>();
        OperatingMode = operatingMode;
        // ToDictionary throws ArgumentException if two entries share a name, so names must be
        // unique within each input.
        PropertyMap = Properties.ToDictionary(p => p.Info.Name);
        ConstantMap = Constants.ToDictionary(c => c.Name);
        FeatureMap = Features.ToDictionary(f => f.Name);
        // Captured once here, so the locale is the one of the request active when the context is
        // built.
        Locale = HttpContextMW.GetCurrentRequestLocale();
        _featureEnabledHandler = new FeatureEnabledHandler(PropertyMap, FeatureMap);
    }

    internal double? GetConstantAsDouble(string name)
    {
        if (ConstantMap.TryGetValue(name, out Constant constant))
        {
            // Converted with invariant culture, so a dot is the decimal separator whatever the
            // request locale is.
            return Convert.ToDouble(constant.Value, CultureInfo.InvariantCulture);
        }

        return null;
    }

    internal int? GetConstantAsInt(string name)
    {
        if (ConstantMap.TryGetValue(name, out Constant constant))
        {
            return int.Parse(constant.Value);
        }

        return null;
    }

    public bool IsFeatureExistingAndEnabled(string featureName)
    {
        return _featureEnabledHandler.IsFeatureEnabled(featureName);
    }

    public bool IsFeatureExisting(string featureName)
    {
        return FeatureMap.ContainsKey(featureName);
    }

    public bool IsPropertyFeatureExisting(string propertyName)
    {
        var featureName = _featureEnabledHandler.GetFeature(propertyName);
        return IsFeatureExisting(featureName);
    }

    public bool IsPropertyFeatureExistingAndEnabled(string propertyName)
    {
        return _featureEnabledHandler.IsPropertyFeatureEnabled(propertyName);
    }

    public long[] GetPropertyIds(params string[] propertyNames)
    {
        // Ids come back in the order the names were given, and an unknown name throws
        // KeyNotFoundException.
        var ids = new long[propertyNames.Length];
        for (var i = 0; i < propertyNames.Length; i++)
        {
            InternalProperty property = PropertyMap[propertyNames[i]];
            ids[i] = property.Id;
        }

        return ids;
    }

    public long GetPropertyValueAsLong(string propertyName)
    {
        //Note this method should only be used if you are sure that property exists
        InternalProperty p = PropertyMap[propertyName];
        // TimeStamp values go through Time2Long, and every other format must hold a plain integer
        // string or long.Parse throws.
        return p.Format == Format.TimeStamp ? Time2Long(p.ProgrammingValue) : long.Parse(p.ProgrammingValue);
    }

    public long GetPropertyValueAsLongOrDefault(string propertyName, long defaultValue = 0)
    {
        if (PropertyMap.TryGetValue(propertyName, out InternalProperty p))
        {
            // Only scale, enum and timestamp formats are converted; a property present in any
            // other format still yields defaultValue.
            if (p.Format == Format.Scale || p.Format == Format.EnumValues)
            {
                return long.Parse(p.ProgrammingValue);
            }

            if (p.Format == Format.TimeStamp)
            {
                return Time2Long(p.ProgrammingValue);
            }
        }

        return defaultValue;
    }

    public double GetPropertyValueAsDouble(string propertyName)
    {
        //Note this method should only be used if you are sure that property exists and the type is double
        InternalProperty p = PropertyMap[propertyName];
        return double.Parse(p.Value, CultureInfo.InvariantCulture);
    }

    public double GetPropertyValueAndOffAsDouble(string propertyName, double offValue = 0)
    {
        // PropertyIsNotOff indexes the map, so a missing property throws rather than returning
        // offValue.
        if (PropertyIsNotOff(propertyName))
        {
            InternalProperty p = PropertyMap[propertyName];
            return double.Parse(p.Value, CultureInfo.InvariantCulture);
        }

        return offValue;
    }

    private long Time2Long(string programmingValue)
    {
        // Turns "hours:minutes" into minutes and moves times before noon past midnight so the
        // range runs noon to noon: "13:30" gives 810, while "06:15" gives 375 + 1440 = 1815.
        var time = programmingValue.Split(':');
        var minutesOfDay = (long.Parse(time[0]) * 60) + long.Parse(time[1]);
        if (minutesOfDay < (12 * 60))
        {
            minutesOfDay += 24 * 60;
        }

        return minutesOfDay;
    }

    public bool PropertyIsNotOff(string propertyName)
    {
        InternalProperty p = PropertyMap[propertyName];
        // Compares the display Value, not ProgrammingValue, with ScalePropertyValue.OffValue,
        // ignoring case.
        return !p.Value.Equals(ScalePropertyValue.OffValue, StringComparison.InvariantCultureIgnoreCase);
    }

    public bool PropertyIsNotOffOrDefault(string propertyName, bool defaultValue)
    {
        if (PropertyMap.TryGetValue(propertyName, out InternalProperty p))
        {
            return !p.Value.Equals(ScalePropertyValue.OffValue, StringComparison.InvariantCultureIgnoreCase);
        }

        return defaultValue;
    }

    public bool PropertyIsTrue(string propertyName)
    {
        InternalProperty p = PropertyMap[propertyName];
        // Only the exact programming value "1" counts as true; anything else, including "true", is
        // false.
        return p.ProgrammingValue == "1";
    }

    public bool PropertyIsTrueOrDefault(string propertyName, bool defaultValue)
    {
        if (PropertyMap.TryGetValue(propertyName, out InternalProperty p))
        {
            return p.ProgrammingValue == "1";
        }

        return defaultValue;
    }

    public InternalProperty? GetPropertyOrDefault(string propertyName)
    {
        if (PropertyMap.TryGetValue(propertyName, out InternalProperty p))
        {
            return p;
        }

        return null;
    }

    public long GetPropertyMaxAsLongOrDefault(string propertyName, long defaultValue)
    {
        if (PropertyMap.TryGetValue(propertyName, out InternalProperty p))
        {
            // Falls back to defaultValue both when the property is missing and when it has no
            // scale range.
            if (p.ScaleValue is not null)
            {
                return p.ScaleValue.Max;
            }

            return defaultValue;
        }

        return defaultValue;
    }
}
