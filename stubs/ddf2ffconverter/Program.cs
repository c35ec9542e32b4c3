// Stand-in for the DD-to-feature-file converter (ddf2ffservice, port 8000; on premises
// ddf2ffconverter on localhost:5005) that DDStoreApi's import and evvito call. It is not the real
// converter: it turns the device description (DD) XML it is sent into a feature file as follows.
//   POST /ddf2ff               body: <ECGDescription> with MetaData, SubDevices/SubDevice[@PgmName]
//                              /Property[@PgmName], OperatingModes. Answer: the same document where
//                              each SubDevice gets Name = lower-case PgmName (the feature), each of
//                              its Properties gets Name = "{feature}.{lower-case PgmName}" (without
//                              a "SubDevice:" prefix of the PgmName), and a
//                              <Features><Feature Name Properties="a.b,a.c"/></Features> list
//                              follows MetaData. A value set in the file (SetValue) becomes the
//                              value's Default; each Mode without Features gets all features.
//   POST /ddf2ff?option=family the family variant: MetaData and Features only.
//   POST /ddf2ff?option=raw    a raw (programmed) file, <ECGDescription> or <ECGDescriptions>
//                              holding one: converted like a DD file; 400 when it names no GTIN.
//                              A readback (<RawDriverData>, 036's ReadbackFormat): the driver's DD
//                              file is taken from the DD store (GET ddfile by the header's GTIN,
//                              FW and HW, with the caller's X-API-KEY, at the host evvito uses),
//                              each property allocated on the readback's interface gets the value
//                              its bytes hold in the read bank (Data entry of that Bank and
//                              Instance), then it is converted; 400 when the store has no DD file.
//   GET  /ddf2ff/ping          "DDF2FF Converter v. " followed by the version.
// Input that is not XML or has no MetaData gets 422 with the reason.
using System.Xml.Linq;

namespace Ddf2FfConverter;

public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var variant = Environment.GetEnvironmentVariable("VARIANT");
        builder.Services.AddHttpClient("ddstore", c => c.BaseAddress = new Uri($"http://{variant}-ddstore-back.{variant}-ddstore:8080"));
        var app = builder.Build();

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

            if (option == "raw" && doc.Root!.Name == "RawDriverData")
            {
                var readback = doc.Root.Element("Interface");
                var header = readback?.Element("Header");
                if (string.IsNullOrWhiteSpace((string?)header?.Attribute("Gtin")))
                {
                    return Results.Text("Unknown device: the readback names no GTIN.", statusCode: 400);
                }
                var store = request.HttpContext.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient("ddstore");
                string Header(string name) => Uri.EscapeDataString((string?)header!.Attribute(name) ?? "");
                using var ddRequest = new HttpRequestMessage(HttpMethod.Get, $"/ddstore/api/v1/ddfile?gtin={Header("Gtin")}&fwVersion={Header("Fw")}&hwVersion={Header("Hw")}");
                if (request.Headers.TryGetValue("X-API-KEY", out var apiKey))
                {
                    ddRequest.Headers.Add("X-API-KEY", apiKey.ToString());
                }
                var answer = await store.SendAsync(ddRequest);
                if (!answer.IsSuccessStatusCode)
                {
                    return Results.Text("Unknown device: " + await answer.Content.ReadAsStringAsync(), statusCode: 400);
                }
                doc = XDocument.Parse(await answer.Content.ReadAsStringAsync());
                SetReadValues(doc.Root!, readback!);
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
    /// Sets each property allocated on the readback's interface (NFC for NFC1..3) to the value of
    /// its bytes in the bank read (most significant byte first unless NetworkByteOrder="false").
    /// </summary>
    static void SetReadValues(XElement device, XElement readback)
    {
        var type = (string?)readback.Attribute("Type") ?? "";
        var readInterface = type.StartsWith("NFC") ? "NFC" : type;
        foreach (var property in device.Descendants("Property"))
        {
            foreach (var allocation in property.Elements("Allocation").Where(a => ((string?)a.Attribute("Interface") ?? "").Contains(readInterface)))
            {
                var address = allocation.Element("MemAddress");
                var size = allocation.Element("Size");
                int instance = (int?)allocation.Attribute("Instance") ?? 0, start = (int?)address?.Attribute("Byte") ?? 0;
                int byteCount = Math.Max((int?)size?.Attribute("ByteCount") ?? 0, 1), bitCount = (int?)size?.Attribute("BitCount") ?? 0;
                var data = readback.Elements("Data").FirstOrDefault(d => (int?)d.Attribute("Bank") == ((int?)address?.Attribute("Bank") ?? 0)
                                                                       && ((int?)d.Attribute("Instance") ?? 0) == instance);
                var bytes = System.Convert.FromHexString((string?)data?.Attribute("Data") ?? "");
                if (bytes.Length < start + byteCount)
                {
                    continue;
                }
                bool msbFirst = (bool?)allocation.Attribute("NetworkByteOrder") ?? true;
                ulong value = 0;
                for (int i = 0; i < byteCount; i++)
                {
                    value = value << 8 | bytes[start + (msbFirst ? i : byteCount - 1 - i)];
                }
                if (bitCount > 0)
                {
                    value = value >> ((int?)address?.Attribute("Bit") ?? 0) & ((1ul << bitCount) - 1);
                }
                var values = property.Element("Format")?.Elements().ToList() ?? [];
                (values.FirstOrDefault(v => (string?)v.Attribute("Instance") == instance.ToString()) ?? values.FirstOrDefault())?.SetAttributeValue("SetValue", value);
            }
        }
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
                var pgmName = (string?)property.Attribute("PgmName") ?? "";
                var propertyName = featureName + "." + pgmName[(pgmName.IndexOf(':') + 1)..].ToLowerInvariant();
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
