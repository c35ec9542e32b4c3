/*
 * Reads the Format element of driver XML into one typed value of an InternalProperty.
 * GetPropertyFormatEnum picks the Format from the name of the first child element, and
 * AddPropertyValueToProperty builds the matching value object from that child's attributes, sets
 * the property's ProgrammingValue to the raw default and returns the format as an int.
 * ExtractScaleValuePropertyValue reads only the Default of a Scale element. Numeric attributes go
 * through ExtractorUtils, so "0x" hex and decimal both parse and missing or unparseable ones fall
 * back to the given default.
 */
using System.Globalization;
using System.Xml.Linq;
using evvito.Models;

namespace evvito;

/// <summary>
/// Reads a property's Format element of driver XML (Scale, EnumValues, HexBytes or TimeStamp
/// child) into the typed value of an <see cref="InternalProperty"/>.
/// </summary>
public static class PropertyExtractorUtils
{
    public static Format GetPropertyFormatEnum(XElement formatElement)
    {
        // First throws when the Format element has no child element; any child name other than the
        // three listed falls through to Scale.
        return formatElement.Elements().First().Name.LocalName switch
        {
            "EnumValues" => Format.EnumValues,
            "HexBytes" => Format.HexBytes,
            "TimeStamp" => Format.TimeStamp,
            _ => Format.Scale,
        };
    }

    /// <summary>Fills the typed value from the format's child element and returns the value type.</summary>
    public static int AddPropertyValueToProperty(InternalProperty property, Format format, XElement valueElement)
    {
        switch (format)
        {
            case Format.Scale:
                // Off and Initial stay null only when the attribute is missing; a present but
                // unparseable value becomes 0. A missing Multiplier is 1, but a present
                // non-numeric one makes double.Parse throw. IsUnsigned holds for any Type starting
                // with "unsigned" in any case, such as "UnsignedInt".
                property.ScaleValue = new ScalePropertyValue
                {
                    Default = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Default", 0),
                    Min = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Min", 0),
                    Max = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Max", 0),
                    Off = valueElement.Attribute("Off") == null ? null : ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Off", 0),
                    Initial = valueElement.Attribute("Initial") == null ? null : ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Initial", 0),
                    Exponent = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Exponent", 0),
                    Offset = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Offset", 0),
                    Multiplier = double.Parse(ExtractorUtils.GetStringAttributeOrDefault(valueElement, "Multiplier", "1"), CultureInfo.InvariantCulture),
                    IsUnsigned = ExtractorUtils.GetStringAttributeOrDefault(valueElement, "Type", "").StartsWith("unsigned", StringComparison.OrdinalIgnoreCase),
                };
                // The stored programming value is the raw Default, not the scaled user value.
                property.ProgrammingValue = property.ScaleValue.Default.ToString(CultureInfo.InvariantCulture);
                break;
            case Format.EnumValues:
                // Default is the text "0" when the attribute is missing; Values keep the EnumValue
                // children in document order, with missing Label or Value becoming empty text.
                property.EnumValue = new EnumPropertyValue
                {
                    Default = ExtractorUtils.GetStringAttributeOrDefault(valueElement, "Default", "0"),
                    ListReference = valueElement.Attribute("ListReference")?.Value,
                    Values = valueElement.Elements("EnumValue").Select(e => new EnumPropertyElement
                    {
                        Label = ExtractorUtils.GetStringAttributeOrDefault(e, "Label", ""),
                        Value = ExtractorUtils.GetStringAttributeOrDefault(e, "Value", ""),
                    }).ToList(),
                };
                property.ProgrammingValue = property.EnumValue.Default;
                break;
            case Format.HexBytes:
                // The Length attribute is stored in the member named Lenght as it stands.
                property.HexBytesValue = new HexBytesPropertyValue
                {
                    Default = ExtractorUtils.GetStringAttributeOrDefault(valueElement, "Default", ""),
                    Initial = valueElement.Attribute("Initial")?.Value,
                    Lenght = ExtractorUtils.GetLongAttributeOrDefault(valueElement, "Length", 0),
                };
                property.ProgrammingValue = property.HexBytesValue.Default;
                break;
            case Format.TimeStamp:
                property.TimeStampValue = new TimeStampPropertyValue { Default = ExtractorUtils.GetStringAttributeOrDefault(valueElement, "Default", "") };
                property.ProgrammingValue = property.TimeStampValue.Default;
                break;
        }
        // The int is the enum position: Scale 0, EnumValues 1, HexBytes 2, TimeStamp 3.
        return (int)format;
    }

    /// <summary>The Default value of a Scale element, and whether it has one.</summary>
    public static (bool found, long? value) ExtractScaleValuePropertyValue(XElement scaleElement)
    {
        // A null element or a missing Default gives (false, null); a Default present but
        // unparseable gives (true, 0), so found tells the two apart.
        var attribute = scaleElement?.Attribute("Default");
        return attribute == null ? (false, null) : (true, ExtractorUtils.GetLongAttributeOrDefault(scaleElement, "Default", 0));
    }
}
