/*
 * Builds an "ECGReport" XML element describing a driver's programmed configuration from the data
 * given to the constructor. Generate adds the metadata first, then the operating mode when it is
 * programmed, then one Section per feature that is both programmable and public. A Permissions
 * section follows directly after the "key" feature. For each feature, the feature service selects
 * its properties, extra channel instances are filtered out, and ReportStyler decides how values
 * are shown using a context built from the luminaire info values. Permission values are decoded
 * from bitmasks in the key.pu and key.ps properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using evvito.Models;
using evvito.Services.FeatureService.Contracts;

namespace evvito.Services.ReportService;

public class XmlReportGenerator
{
    private DdInfo _driver;
    private OperatingMode _opMode;
    private IEnumerable<Permission> _permissions;
    private IEnumerable<Feature> _features;
    private IEnumerable<InternalProperty> _properties;
    private IEnumerable<Property> _lumInfos;
    private readonly IFeatureService _featureService;

    public XmlReportGenerator(DdInfo driver, OperatingMode opMode, IEnumerable<Permission> permissions,
        IEnumerable<Feature> features, IEnumerable<InternalProperty> properties,
        IEnumerable<Property> lumInfos, IFeatureService featureService)
    {
        _driver = driver;
        _opMode = opMode;
        _permissions = permissions;
        _features = features;
        _properties = properties;
        _lumInfos = lumInfos;
        _featureService = featureService;
    }

    public XElement Generate(bool opModeIsProgrammed)
    {
        // Elements appear in the report in the order they are added, so the metadata is always the
        // first child.
        XElement report = new XElement("ECGReport", CreateMetaData(_driver));
        if (opModeIsProgrammed)
        {
            report.Add(CreateOpMode(_opMode));
        }

        // CreateFeatures is a lazy iterator; the feature sections are built while the loop below
        // enumerates it.
        var features = CreateFeatures(_features, _properties);

        foreach (var feature in features)
        {
            report.Add(feature);
        }

        return report;
    }

    private XElement CreateMetaData(DdInfo driver)
    {
        XElement metaDataXml = new XElement("MetaData",
            new XElement("GTIN", driver.Gtin),
            new XElement("BasicCode", driver.BasicCode),
            new XElement("DeviceTypeName", driver.DeviceTypeName),
            new XElement("DeviceDescription", driver.Description),
            new XElement("URL", driver.DocUrl),
            new XElement("FW_Major", driver.FwVersion),
            new XElement("NAED", driver.Naed)
        );

        return metaDataXml;
    }

    private XElement CreateOpMode(OperatingMode opMode)
    {
        XElement opModeXml = new XElement("Section",
            new XAttribute("Name", "Operating Mode"),
            new XElement("Value",
                new XAttribute("Name", "Mode"),
                new XAttribute("Value", opMode.DisplayName)
            )
        );

        return opModeXml;
    }

    private IEnumerable<XElement> CreateFeatures(IEnumerable<Feature> features,
        IEnumerable<InternalProperty> properties)
    {
        var programmableFeatures = features
            .Where(f => f.Programming && f.IsPublicFeature);

        var propertyList = GetLumInfoReportValues(_lumInfos);
        // One StylerContext is shared by every feature section of this report, so all styling sees
        // the same luminaire info values.
        var context = new StylerContext(propertyList);

        foreach (var feature in programmableFeatures)
        {
            yield return CreateFeature(feature, properties, context);

            if (feature.Name == "key")
            {
                // This can yield null when key.pu is missing; XElement.Add ignores null content,
                // so no section appears in that case.
                yield return CreatePermissions(properties);
            }
        }
    }

    private List<ReportValue> GetLumInfoReportValues(IEnumerable<Property> lumInfos)
    {
        if(lumInfos == null)
            return new List<ReportValue>();

        return lumInfos.Select(
                l => new ReportValue(displayName: l.Info.DisplayName, value: l.Value, unit: l.Info.Unit, l.Info.Name))
            .ToList();
    }

    private XElement CreateFeature(Feature feature, IEnumerable<InternalProperty> properties, StylerContext context)
    {
        XElement featureXml = new XElement("Section", new XAttribute("Name", feature.DisplayName));

        var featureProperties = _featureService.GetFeatureProperties(feature, properties);
        var filteredProperties = FilterInstanceProperties(featureProperties, feature.InstanceCount);
        // The result is "" when the feature has no ".en" property. Only "false" stops early, so
        // such features are reported in full with an empty Enabled attribute.
        var featureEnabled = GetFeaturEnabledString(filteredProperties);
        featureXml.Add(new XAttribute("Enabled", featureEnabled));

        if (featureEnabled == "false")
        {
            return featureXml;
        } 
        
        var reportValues = filteredProperties
            .Select(fp => new ReportValue
            (
                displayName: GetDisplayName(fp, feature.InstanceCount),
                value: fp.Value,
                unit: fp.Info.Unit,
                propertyName: fp.GetNonInstanceName()
            )).ToList();
                
        // Styling runs before the loop below, so it can change which values have Show set before
        // they are written.
        ReportStyler.StyleFeature(feature.Name, reportValues, context);

        foreach (var value in reportValues)
        {
            if (value.Show)
            {
                var xmlValue = CreateValue(value);
                featureXml.Add(xmlValue);
            }
        }


        return featureXml;
    }

    private IEnumerable<InternalProperty> FilterInstanceProperties(
        IEnumerable<InternalProperty> properties, int curInstances)
    {
        // Keeps properties whose instance index is below the current instance count, e.g. with
        // InstanceCount 2, indices 0 and 1 stay and index 2 is dropped.
        var filteredProperties = properties.Where(p => p.GetInstanceIndex() < curInstances);

        return filteredProperties;
    }

    public static string GetFeaturEnabledString(IEnumerable<InternalProperty> featureProperties)
    {
        // Any enable property whose ProgrammingValue is not "0" makes the whole feature enabled:
        // channels "0" and "1" give "true", all "0" gives "false". A null value also counts as not
        // "0".
        var enableProperties = featureProperties.Where(p => p.GetNonInstanceName().EndsWith(".en"));
        if (!enableProperties.Any())
        {
            return "";
        }

        foreach (var p in enableProperties)
        {
            if (p.ProgrammingValue != "0")
            {
                return "true";
            }
        }

        return "false";
    }

    private XElement CreateValue(ReportValue value)
    {
        XElement metaDataXml = new XElement("Value",
            new XAttribute("Name", value.Name),
            new XAttribute("Value", value.Value),
            new XAttribute("Unit", value.Unit),
            new XAttribute("Ref", value.PropName)
        );

        return metaDataXml;
    }

    private string GetDisplayName(Property property, int instanceCount)
    {
        // With at most one instance, the plain display name is used and no channel suffix is
        // added.
        if (instanceCount <= 1)
        {
            return property.Info.DisplayName;
        }

        var displayName = property.Info.DisplayName;
        // Channel numbers are 1-based: instance index 2 becomes " CH3". A raw index below zero
        // gives 0 or less after the increment and gets no suffix.
        var index = property.GetInstanceIndex() + 1;

        if (index > 0)
        {
            displayName += $" CH{index}";
        }

        return displayName;
    }

    private XElement CreatePermissions(IEnumerable<InternalProperty> properties)
    {
        // Without key.pu no Permissions section is produced at all. A missing key.ps is tolerated
        // and read as 0 further down.
        var pu = properties.SingleOrDefault(p => p.Info.Name == "key.pu");
        if (pu == null)
        {
            return null;
        }

        var ps = properties.SingleOrDefault(p => p.Info.Name == "key.ps");
        return CreatePermissions(_permissions, pu, ps);
    }

    public static XElement CreatePermissions(IEnumerable<Permission> permissions, InternalProperty pu,
        InternalProperty ps)
    {
        XElement xml = new XElement("Section", new XAttribute("Name", "Permissions"));

        foreach (var permission in permissions)
        {
            var permissionXml = CreateValue(permission, pu, ps);
            xml.Add(permissionXml);
        }

        return xml;
    }

    private static XElement CreateValue(Permission permission, InternalProperty pu, InternalProperty ps)
    {
        XElement metaDataXml = new XElement("Value",
            new XAttribute("Name", permission.Name),
            new XAttribute("Value", GetPermissionString(permission.BitIndex, pu, ps))
        );
        return metaDataXml;
    }

    private static string GetPermissionString(int bitIndex, InternalProperty pu, InternalProperty ps)
    {
        // Selects one permission bit, e.g. bitIndex 3 gives mask 8. C# masks uint shift counts to
        // five bits, so only indices 0 to 31 are distinct.
        var bit = 1u << bitIndex;
        // uint.Parse throws FormatException on a non-numeric or negative programming value.
        var serviceValue = uint.Parse(ps?.ProgrammingValue ?? "0");
        var publicValue = uint.Parse(pu?.ProgrammingValue ?? "0");

        var permissionString = "Only Master";

        if ((serviceValue & bit) > 0)
        {
            permissionString = "Service and Master";
        }

        if ((publicValue & bit) > 0)
        {
            // The public mask is checked last and so wins. For bitIndex 3: pu "8" and ps "8" give
            // "Everyone", pu "0" and ps "8" give "Service and Master", and neither set gives "Only
            // Master".
            permissionString = "Everyone";
        }

        return permissionString;
    }
}
