using System.Xml;
using System.Xml.Linq;
using evvito.Models;
using evvito.Services.DriverService.Contracts;

namespace evvito.Services.DriverService;

/// <summary>
/// Reads a driver's feature file (the device description as the ddf2ff converter delivers it) into
/// the project's models:
/// MetaData (GTIN, BasicCode, NAED, ModelID, DeviceTypeName, FW_Major, HW_Major, DeviceDescription,
/// InterfaceType, URL, ImageFileName); Features/Feature (Name, DisplayName, Properties, MappingType,
/// Programming, LockProgramming, FeatureDependencies); each Property with a feature Name (PgmName is
/// the element it maps to, Format holds its value, SetValue before Default, one property
/// "name_n" per Instance); OperatingModes/Mode (Setting Ref/Value, Features); the settings'
/// Refs are the switches; Constants/Constant (Name, Value); Permissions/PermW (Value = bit).
/// A document that is not XML or has no MetaData leaves MetaData null.
/// </summary>
public class DriverInfoExtractor : IDriverInfoExtractor
{
    public DdInfo MetaData { get; private set; }
    public IEnumerable<Feature> Features { get; private set; }
    public IEnumerable<InternalProperty> Properties { get; private set; }
    public IEnumerable<OperatingMode> OperatingModes { get; private set; }
    public IEnumerable<Switch> Switches { get; private set; }
    public IEnumerable<Constant> Constants { get; private set; }
    public IEnumerable<Permission> Permissions { get; private set; }

    public void Load(string xml)
    {
        MetaData = null;
        Features = null;
        Properties = null;
        OperatingModes = null;
        Switches = null;
        Constants = null;
        Permissions = null;

        XElement device;
        try
        {
            device = XDocument.Parse(xml).Root?.DescendantsAndSelf("ECGDescription").FirstOrDefault();
        }
        catch (XmlException)
        {
            return;
        }
        var metaData = device?.Element("MetaData");
        if (metaData == null)
        {
            return;
        }

        MetaData = new DdInfo
        {
            Gtin = metaData.Element("GTIN")?.Value,
            BasicCode = metaData.Element("BasicCode")?.Value,
            Naed = metaData.Element("NAED")?.Value,
            ModelId = metaData.Element("ModelID")?.Value,
            DeviceTypeName = metaData.Element("DeviceTypeName")?.Value,
            FwVersion = metaData.Element("FW_Major")?.Value,
            HwVersion = metaData.Element("HW_Major")?.Value,
            Description = metaData.Element("DeviceDescription")?.Value,
            InterfaceType = string.Join(",", metaData.Elements("InterfaceType").Select(i => i.Value.Trim())),
            DocUrl = metaData.Element("URL")?.Value,
            PicRef = metaData.Element("ImageFileName")?.Value,
        };

        Features = device.Element("Features")?.Elements("Feature").Select(f => new Feature
        {
            Name = f.Attribute("Name")?.Value,
            DisplayName = ExtractorUtils.GetStringAttributeOrDefault(f, "DisplayName", f.Attribute("Name")?.Value),
            PropertiesSet = ExtractorUtils.GetStringAttributeOrDefault(f, "Properties", ""),
            MappingType = ExtractorUtils.GetStringAttributeOrDefault(f, "MappingType", "0"),
            Programming = ExtractorUtils.GetStringAttributeOrDefault(f, "Programming", "true") != "false",
            LockProgramming = ExtractorUtils.GetStringAttributeOrDefault(f, "LockProgramming", "false") == "true",
            FeatureDependencies = f.Attribute("FeatureDependencies")?.Value,
        }).ToList() ?? new List<Feature>();

        var properties = device.Descendants("Property").Where(p => p.Attribute("Name") != null && p.Element("Format")?.Elements().Any() == true)
            .SelectMany(ParseProperty).ToList();
        Properties = properties;

        var modes = device.Element("OperatingModes")?.Elements("Mode").Where(m => m.Attribute("Name") != null).ToList() ?? new List<XElement>();
        OperatingModes = modes.Select((m, i) => ParseOperatingMode(m, i)).ToList();

        // Every setting that does not name a property is a switch; its value is the one of the
        // active mode, else of the first mode that sets it.
        var propertyNames = properties.Select(p => p.Info.Name).ToHashSet();
        var activeFirst = modes.OrderBy(m => ExtractorUtils.GetStringAttributeOrDefault(m, "Active", "false") == "true" ? 0 : 1);
        Switches = activeFirst.SelectMany(m => m.Elements("Setting"))
            .Where(s => s.Attribute("Ref") != null && !propertyNames.Contains(s.Attribute("Ref").Value))
            .GroupBy(s => s.Attribute("Ref").Value)
            .Select(g => new Switch { Name = g.Key, MappedElement = g.Key, Value = ExtractorUtils.GetStringAttributeOrDefault(g.First(), "Value", "") })
            .ToList();

        Constants = device.Element("Constants")?.Elements("Constant")
            .Select(c => new Constant { Name = c.Attribute("Name")?.Value, Value = c.Attribute("Value")?.Value ?? c.Value }).ToList() ?? new List<Constant>();

        Permissions = device.Element("Permissions")?.Elements("PermW")
            .Select(p => new Permission { Name = p.Value.Trim(), BitIndex = ExtractorUtils.GetIntAttributeOrDefault(p, "Value", 0) }).ToList() ?? new List<Permission>();
    }

    /// <summary>
    /// One property per value element of its Format; where the elements carry Instance, each
    /// becomes "name_instance".
    /// </summary>
    private static IEnumerable<InternalProperty> ParseProperty(XElement propertyXml)
    {
        var formatXml = propertyXml.Element("Format");
        var format = PropertyExtractorUtils.GetPropertyFormatEnum(formatXml);
        var values = formatXml.Elements().Where(e => e.Name.LocalName != "ActiveRef").ToList();
        var instanced = values.Count > 1 && values.All(v => v.Attribute("Instance") != null);
        var display = propertyXml.Element("Display");
        foreach (var valueXml in instanced ? values : values.Take(1))
        {
            var name = propertyXml.Attribute("Name").Value;
            var property = new InternalProperty
            {
                Info = new DisplayInfo
                {
                    Name = instanced ? $"{name}_{valueXml.Attribute("Instance").Value}" : name,
                    DisplayName = display?.Element("Name")?.Element("LangString")?.Value ?? name,
                    Unit = display?.Element("Unit")?.Element("LangString")?.Value ?? "",
                },
                Format = format,
                MappedElement = propertyXml.Attribute("PgmName")?.Value,
                AccessType = ExtractorUtils.GetStringAttributeOrDefault(propertyXml, "AccessType", "RW"),
                PermissionIndex = ExtractorUtils.GetLongAttributeOrDefault(propertyXml, "PermW", 0),
                Hidden = ExtractorUtils.GetStringAttributeOrDefault(propertyXml, "Hidden", "false") == "true",
            };
            property.Info.ValueType = PropertyExtractorUtils.AddPropertyValueToProperty(property, format, valueXml);
            var setValue = valueXml.Attribute("SetValue")?.Value;
            if (setValue != null)
            {
                property.ProgrammingValue = setValue;
            }
            yield return property;
        }
    }

    /// <summary>
    /// A Mode element of a feature file or a device description: its settings become ValuesSet
    /// ("ref=value;…") and its Features attribute FeatureSet.
    /// </summary>
    public static OperatingMode ParseOperatingMode(XElement opModeXml, long displayIndex)
    {
        var name = opModeXml.Attribute("Name")?.Value;
        return new OperatingMode
        {
            Name = name,
            DisplayName = ExtractorUtils.GetStringAttributeOrDefault(opModeXml, "DisplayName",
                opModeXml.Element("Display")?.Element("Name")?.Element("LangString")?.Value ?? name),
            Description = ExtractorUtils.GetStringAttributeOrDefault(opModeXml, "Description", ""),
            DisplayIndex = displayIndex,
            ValuesSet = string.Join(";", opModeXml.Elements("Setting").Where(s => s.Attribute("Ref") != null)
                .Select(s => $"{s.Attribute("Ref").Value}={ExtractorUtils.GetStringAttributeOrDefault(s, "Value", "")}")),
            FeatureSet = ExtractorUtils.GetStringAttributeOrDefault(opModeXml, "Features", ""),
        };
    }
}
