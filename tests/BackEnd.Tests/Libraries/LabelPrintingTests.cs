/*
 * Checks that LabelPrinter turns a summary, a programmed ECG result and a luminaire description
 * into label output. For the CSV printer type it writes a header row and a data row into the spool
 * directory. For the Zebra type it fills a template's brace placeholders and sends the result to a
 * printer, and failures go to the static Log delegate. Both tests build their inputs with
 * Programmed and Summary, so the luminaire's Year property and the summary's Info.Year value start
 * out linked.
 */
using RentaVik.LabelPrinting;
using RentaVik.ProgrammingCommon;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace BackEnd.Tests.Libraries;

public class LabelPrintingTests : IDisposable
{
    private const string LuminaireXml = """
        <LuminaireDescription Version="4" Author="test">
          <MetaData><LuminaireName>Hall</LuminaireName><OrderNumber>A-17</OrderNumber></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData>
                <BasicCode>SDC35D</BasicCode>
                <FW_Major>2</FW_Major>
                <GTIN>4052899123456</GTIN>
                <InterfaceType BoxQty="0">NFC</InterfaceType>
              </MetaData>
              <SubDevices>
                <SubDevice PgmName="INFO-0" Programming="true">
                  <Property AccessType="RW" PgmName="INFO-0:Year">
                    <Format ActiveRef="true">
                      <Scale Instance="0" SetValue="0" Type="xsd:unsignedByte" />
                      <ActiveRef ID="Year" Offset="0" />
                    </Format>
                  </Property>
                </SubDevice>
              </SubDevices>
              <DataSource><Ref ID="Year" SourceType="System.Date.YY" DataType="xsd:unsignedByte" ByteSize="1" /></DataSource>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temp directory, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Summary has two sections. "true" as Active becomes "Yes" in the CSV. The null Active on Info
    /// adds no Info.Active column, and "Info" still contributes its Year column.
    /// </summary>
    private static SummaryDataContainer Summary() => new()
    {
        EcgReports = new List<EcgSummaryData> { new() {
            MetaData = new SummaryMetadataData("4052899123456", "SDC35D", "SDC 35W", "", 2, ""),
            Sections = new List<SummarySectionData> {
                new("Operating Current", "true", new List<SummaryValueData> { new("Output Current", "350", "mA") }),
                new("Info", null, new List<SummaryValueData> { new("Year", "--", "") { Ref = ":LuminaireYearOfManufacture" } }) } } }
    };

    /// <summary>
    /// The data sources are prepared before the active references are updated, so INFO-0:Year has
    /// its DataSource ref to resolve from.
    /// </summary>
    private static (LuminaireDescriptionData, ProgrammedEcgResult) Programmed()
    {
        var luminaire = LuminaireDescriptionData.Decode(LuminaireXml);
        var ecg = luminaire.GetFirstEcg();
        ecg.PrepareDataSources(0);
        ecg.UpdateAllActiveReferences();
        // "SN7" is the serial that lands in the Serial Number column.
        return (luminaire, new ProgrammedEcgResult(new ProgrammedEcgData(ecg, "SN7", 0, "NFC"), "g", "now"));
    }

    [Fact]
    public void CsvLabelHoldsTheLuminaireAndSummaryValues()
    {
        var (luminaire, result) = Programmed();
        string spool = Directory.CreateDirectory(Path.Combine(dir, "spool")).FullName;

        // The last argument picks the file name: 0 gives Output.csv and 1 gives Output1.csv.
        // Section and value names have spaces turned into underscores and are joined as
        // Section.Value. A value is joined to its unit by a space, so "--" with an empty unit
        // becomes "-- ".
        LabelPrinter.PrintLabelDataToCsvFile(Summary(), result, luminaire, PrinterTypeEnum.LabelIstCSV, spool, "label.lbl", "", 0);

        Assert.Equal(new[] {
            "@label,GTIN,BC,Serial Number,Luminaire Name,Order Code,Operating_Current.Active,Operating_Current.Output_Current,Info.Year",
            "label.lbl,4052899123456,SDC35D,SN7,Hall,A-17,Yes,350 mA,-- " },
            File.ReadAllLines(Path.Combine(spool, "Output.csv")));

        // A section without a Values list adds only its Active column.
        var summary = Summary();
        summary.EcgReports[0].Sections.Add(new("Dimming", "false", null));
        LabelPrinter.PrintLabelDataToCsvFile(summary, result, luminaire, PrinterTypeEnum.LabelIstCSV, spool, "label.lbl", "", 1);
        // Only the last column of each line is compared, and "false" becomes "No".
        Assert.Equal(new[] { ",Dimming.Active", ",No" }, File.ReadAllLines(Path.Combine(spool, "Output1.csv")).Select(l => l[l.LastIndexOf(',')..]));

        // A name with a comma and quotes stays one quoted column.
        luminaire.MetaData.LuminaireName = "Hall, \"east\"";
        LabelPrinter.PrintLabelDataToCsvFile(Summary(), result, luminaire, PrinterTypeEnum.LabelIstCSV, spool, "label.lbl", "", 0);
        // A field containing a comma or quote is wrapped in quotes, with inner quotes doubled.
        Assert.Equal("label.lbl,4052899123456,SDC35D,SN7,\"Hall, \"\"east\"\"\",A-17,Yes,350 mA,-- ", File.ReadAllLines(Path.Combine(spool, "Output.csv"))[1]);
    }

    [Fact]
    public void ZebraLabelTakesTheProgrammedYearIntoTheSummary()
    {
        var (luminaire, result) = Programmed();
        var summary = Summary();
        string template = Path.Combine(dir, "label.zpl");
        // Placeholders use the same names as the CSV header columns.
        File.WriteAllText(template, "^XA^FD{BC} {Serial_Number} {Info.Year}^FS^XZ");
        var log = new List<string>();
        // Log is static, so the messages from every call in this test pile up in one list.
        LabelPrinter.Log = log.Add;

        LabelPrinter.PrintLabelDataToCsvFile(summary, result, luminaire, PrinterTypeEnum.ZebraPrint, dir, template, "Zebra", 0);

        // The summary object itself is updated. The expected value has no leading zero: a year
        // ending in 07 gives "7".
        Assert.Equal((DateTime.Today.Year % 100).ToString(), summary.EcgReports[0].Sections[1].Values[0].Value);
        // Everything up to the Windows spooler runs; only sending the filled template fails here.
        Assert.StartsWith("Error while printing!", Assert.Single(log));

        // So does a summary with a section without a Values list.
        summary.EcgReports[0].Sections.Add(new("Dimming", "false", null));
        LabelPrinter.PrintLabelDataToCsvFile(summary, result, luminaire, PrinterTypeEnum.ZebraPrint, dir, template, "Zebra", 0);
        // The log still holds the first error, so the second one is at index 1.
        Assert.StartsWith("Error while printing!", log[1]);
    }
}
