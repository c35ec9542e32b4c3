/*
 * Builds a lookup from list name to label/value pairs once, during construction, and afterwards
 * only reads it. Enum lists are parsed from XML text, which is either the text passed to the
 * constructor or, when that is null or blank, an embedded UTF-8 resource, with one list per
 * EnumValues element. A "sensorlist" entry built from TemperatureSensor.AvailableSensors is then
 * added on top. The XML must be loaded before the generated list because the two steps write to
 * the dictionary in different ways.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using evvito.Models;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;

namespace evvito.Services.PropertyService;

/// <summary>
/// EnumListService. Reads the enums.xml and returns the enum list
/// registered under a name.
/// </summary>
public class EnumListService : IEnumListService
{
    /// <summary>
    /// Filled only by Init during construction; keys are list names as they appear in the XML, plus
    /// "sensorlist".
    /// </summary>
    private Dictionary<string, IList<EnumPropertyElement>> _map = new();

    public EnumListService()
    {
        Init();
    }

    public EnumListService(string xmlString)
    {
        Init(xmlString);
    }

    /// <summary>
    /// Uses the dictionary indexer, so an unknown name throws KeyNotFoundException rather than
    /// returning an empty list.
    /// </summary>
    public IList<EnumPropertyElement> GetEnumValuesList(string name)
    {
        return _map[name];
    }

    private void Init(string xmlString = null)
    {
        AddXmlEnumLists(xmlString);
        // Runs after the XML step and assigns through the indexer, so it replaces any XML list
        // also named "sensorlist" instead of failing on a duplicate key.
        AddGeneratedLists();
    }

    private void AddGeneratedLists()
    {
        var sensors = TemperatureSensor.AvailableSensors.Select(s => new EnumPropertyElement
        {
            Label = s.Name,
            Value = s.Value
        });

        _map["sensorlist"] = sensors.ToList();
    }

    private void AddXmlEnumLists(string xmlString)
    {
        var xml = GetEnumListXml(xmlString);

        var enumLists = ParseXml(xml);

        InsertInMap(enumLists);
    }

    /// <summary>
    /// Non-blank text is returned unchanged; only null, empty or whitespace input falls through to
    /// reading the whole embedded resource.
    /// </summary>
    private string GetEnumListXml(string xml)
    {
        if (!string.IsNullOrWhiteSpace(xml))
        {
            return xml;
        }

        var assembly = Assembly.GetAssembly(typeof(EnumListService));
        var stream = assembly.GetManifestResourceStream("evvito.Resources.enums.xml");

        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            xml = reader.ReadToEnd();
        }

        return xml;
    }

    private IEnumerable<(string Name, IList<EnumPropertyElement> Elements)> ParseXml(string xml)
    {
        var xmlDoc = XDocument.Parse(xml);
        // Descendants matches EnumValues elements at any depth below the root, not only its direct
        // children.
        var enums = xmlDoc.Root.Descendants("EnumValues");

        foreach (var enumListXml in enums)
        {
            var name = ExtractorUtils.GetStringAttributeOrDefault(enumListXml, "Name", "");
            // Only direct EnumValue children count; an EnumValues element without any yields an
            // empty list under its name.
            var elements = enumListXml.Elements("EnumValue");
            var enumElements = new List<EnumPropertyElement>();

            foreach (var elementXml in elements)
            {
                var label = ExtractorUtils.GetStringAttributeOrDefault(elementXml, "Label", "");
                var value = ExtractorUtils.GetStringAttributeOrDefault(elementXml, "Value", "");
                var element = new EnumPropertyElement
                {
                    Label = label,
                    Value = value
                };

                enumElements.Add(element);
            }

            // The iterator is lazy, so the parsing actually runs while InsertInMap enumerates it.
            yield return (name, enumElements);
        }
    }

    private void InsertInMap(IEnumerable<(string Name, IList<EnumPropertyElement> Elements)> enumLists)
    {
        foreach (var enumList in enumLists)
        {
            // Dictionary.Add throws ArgumentException on a repeated name, so two EnumValues
            // elements with the same Name make construction fail.
            _map.Add(enumList.Name, enumList.Elements);
        }
    }
}
