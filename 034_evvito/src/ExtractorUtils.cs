using System.Globalization;
using System.Xml.Linq;

namespace evvito;

/// <summary>Attribute values of driver XML elements, with a default where one is missing.</summary>
public static class ExtractorUtils
{
    public static string GetStringAttributeOrDefault(XElement element, string name, string defaultValue)
    {
        return element?.Attribute(name)?.Value ?? defaultValue;
    }

    public static long GetLongAttributeOrDefault(XElement element, string name, long defaultValue)
    {
        // Keys are written in hex ("0x000000FF") into production files.
        var value = element?.Attribute(name)?.Value;
        if (value != null && value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return long.TryParse(value[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : defaultValue;
        }
        return value != null && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
    }

    public static int GetIntAttributeOrDefault(XElement element, string name, int defaultValue)
    {
        return (int)GetLongAttributeOrDefault(element, name, defaultValue);
    }
}
