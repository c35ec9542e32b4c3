// Stand-in for the DD-to-feature-file converter (ddf2ffservice, port 8000; on premises
// ddf2ffconverter on localhost:5005) that DDStoreApi's import and evvito call. It is not the real
// converter: it turns the device description (DD) XML it is sent into a feature file as follows.
//   POST /ddf2ff               body: <ECGDescription> with MetaData, SubDevices/SubDevice[@PgmName]
//                              /Property[@PgmName], OperatingModes. Answer: the same document where
//                              each SubDevice gets Name = lower-case PgmName (the feature), each of
//                              its Properties gets Name = "{feature}.{lower-case PgmName}", and a
//                              <Features><Feature Name Properties="a.b,a.c"/></Features> list
//                              follows MetaData. A value set in the file (SetValue) becomes the
//                              value's Default; each Mode without Features gets all features.
//   POST /ddf2ff?option=family the family variant: MetaData and Features only.
//   POST /ddf2ff?option=raw    a raw (programmed) file, <ECGDescription> or <ECGDescriptions>
//                              holding one: converted like a DD file; 400 when it names no GTIN.
//   GET  /ddf2ff/ping          "DDF2FF Converter v. " followed by the version.
// Input that is not XML or has no MetaData gets 422 with the reason.
using System.Xml.Linq;

namespace Ddf2FfConverter;

public class Program
{
    public static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapGet("/ddf2ff/ping", () => "DDF2FF Converter v. 1.0-stand-in");

        app.MapPost("/ddf2ff", async (HttpRequest request, string? option) =>
        {
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            XDocument doc;
            try
            {
                doc = XDocument.Parse(body);
            }
            catch (System.Xml.XmlException e)
            {
                return Results.Text("Not an XML document: " + e.Message, statusCode: 422);
            }

            var device = doc.Root!.Name == "ECGDescriptions" ? doc.Root.Element("ECGDescription") : doc.Root;
            var metaData = device?.Element("MetaData");
            if (metaData == null)
            {
                return Results.Text("No ECGDescription/MetaData in the file.", statusCode: 422);
            }
            if (option == "raw" && string.IsNullOrWhiteSpace(metaData.Element("GTIN")?.Value))
            {
                return Results.Text("Unknown device: the file names no GTIN.", statusCode: 400);
            }

            return Results.Text(Convert(new XElement(device!), option == "family").ToString(), "application/xml");
        });

        app.Run();
    }

    /// <summary>
    /// Names the features and properties of a device description and lists them after MetaData.
    /// </summary>
    public static XElement Convert(XElement device, bool family)
    {
        var features = new XElement("Features");
        foreach (var subDevice in device.Descendants("SubDevice"))
        {
            var featureName = ((string?)subDevice.Attribute("PgmName") ?? "").ToLowerInvariant();
            subDevice.SetAttributeValue("Name", featureName);
            var propertyNames = new List<string>();
            foreach (var property in subDevice.Elements("Property"))
            {
                var propertyName = featureName + "." + ((string?)property.Attribute("PgmName") ?? "").ToLowerInvariant();
                property.SetAttributeValue("Name", propertyName);
                propertyNames.Add(propertyName);
            }
            features.Add(new XElement("Feature", new XAttribute("Name", featureName), new XAttribute("Properties", string.Join(",", propertyNames))));
        }
        foreach (var value in device.Descendants("Format").Elements().Where(v => v.Attribute("SetValue") != null).ToList())
        {
            value.SetAttributeValue("Default", value.Attribute("SetValue")!.Value);
            value.Attribute("SetValue")!.Remove();
        }
        var featureNames = string.Join(",", features.Elements().Select(f => (string?)f.Attribute("Name")));
        foreach (var mode in device.Descendants("Mode").Where(m => m.Attribute("Features") == null))
        {
            mode.SetAttributeValue("Features", featureNames);
        }

        if (family)
        {
            return new XElement(device.Name, device.Attributes(), device.Element("MetaData"), features);
        }
        device.Element("MetaData")!.AddAfterSelf(features);
        return device;
    }
}
