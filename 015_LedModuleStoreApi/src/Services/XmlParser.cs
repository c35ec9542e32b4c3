using System.Xml;
using System.Xml.Linq;
using evvito.Utils;
using LedModuleStoreRestClient.Models;

namespace LedModuleStoreApi.Services;

/// <summary>
/// Reads an LED module resource XML, the inverse of DbModuleOperations.GenerateModuleXml:
/// &lt;LEDModule ID Name Description Type LastModified Url Custom&gt; with one
/// &lt;Property PgmName SetValue&gt; per property.
/// </summary>
public static class XmlParser
{
    public static LedModule Parse(string xml)
    {
        var root = XDocument.Parse(xml).Root!;
        var lastModified = (string?)root.Attribute("LastModified");

        var module = new LedModule
        {
            Id = (long?)root.Attribute("ID") ?? 0,
            Name = (string?)root.Attribute("Name") ?? "",
            Description = (string?)root.Attribute("Description") ?? "",
            Type = (string?)root.Attribute("Type") ?? "",
            LastModified = lastModified == null ? default : XmlConvert.ToDateTime(lastModified, XmlDateTimeSerializationMode.RoundtripKind),
            DocUrl = (string?)root.Attribute("Url") ?? ""
        };

        foreach (var element in root.Elements("Property"))
        {
            var name = (string?)element.Attribute("PgmName") ?? "";
            var value = (string?)element.Attribute("SetValue") ?? "";
            if (name.StartsWith("Physical"))
            {
                // The XML holds Mirek; 10^6 / x turns Mirek back into Kelvin as well.
                value = MirekConverter.Kelvin2Mirek(long.Parse(value)).ToString();
            }

            module.Properties.Add(new ModuleProperty { Value = value, Info = new DisplayInfo { Name = name } });
        }

        return module;
    }
}
