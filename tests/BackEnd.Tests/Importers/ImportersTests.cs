/*
 * Round-trip tests for the luminaire-file importers. A production archive is created, its
 * encrypted configuration entry is written and read back, results are added run by run, options
 * are patched in place and a summary entry is added, with each step checked by decoding again.
 * Other tests give non-archives and empty archives and expect null results with log lines, encode
 * and decode the serial XML and content types, and install database update archives while checking
 * the result each kind of archive yields. Each test works in its own temporary folder, which
 * Dispose deletes recursively.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RentaVik.Importers;
using RentaVik.XmlData;
using Xunit;

namespace BackEnd.Tests.Importers;

public class ImportersTests : IDisposable
{
    private const string LuminaireXml = """
        <LuminaireDescription Version="4" Author="test">
          <MetaData>
            <LockSettings>false</LockSettings>
            <Rework code="1" selected="false" />
            <VerifyParameters>true</VerifyParameters>
            <FamilyProgramming>false</FamilyProgramming>
            <IsEnableSingleProgramming>false</IsEnableSingleProgramming>
            <LuminaireName>Hall</LuminaireName>
          </MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData>
                <FW_Major>2</FW_Major>
                <GTIN>4052899123456</GTIN>
                <HW_Major>1</HW_Major>
                <InterfaceType BoxQty="0">NFC</InterfaceType>
              </MetaData>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh temporary folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Compares luminaires by their encoded XML after reformatting it through XDocument, so
    /// differences in whitespace or layout between two encodings cannot fail a comparison.
    /// </summary>
    private static string Xml(LuminaireDescriptionData l) => XDocument.Parse(l.Encode()).ToString();

    [Fact]
    public void ProductionFileIsReadUpdatedInPlaceAndReadAgain()
    {
        var luminaire = LuminaireDescriptionData.Decode(LuminaireXml);
        string path = Path.Combine(dir, "hall.osrtup");
        selvolix_decoder.CreateZipFile(path);
        // The configuration goes through the encrypting update, so the next check only needs to
        // confirm that the stored entry text no longer holds the root element name.
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(path, selvolix_decoder.OsrtupProductionLuminaireConfigurationName, luminaire.Encode());

        // At this point the archive holds only the configuration entry, as the count of three
        // after adding results and the report shows.
        using (var zip = ZipFile.OpenRead(path))
            Assert.DoesNotContain("LuminaireDescription", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
        var read = xml_serial_importer.decode_luminaire_configuration(selvolix_decoder.Retrieve_luminaire_configuration(path));
        Assert.Equal(Xml(luminaire), Xml(read));

        // Results as 026 writes them after each programming run.
        var results = new LuminaireResultsData { Max = 2 };
        // Each run adds one more ECG entry and rewrites the whole results entry, so reading back
        // after run 2 must give SN1 then SN2 in that order.
        for (int run = 1; run <= 2; run++)
        {
            var ecg = new EcgMetadataData(4052899123456, 2, 1, 0, "SDC 35W DALI", "SDC35D", true, "NFC");
            ecg.EcgInfo.Add(new EcgResultIdentificationData("SN" + run, "OK", "1", "now"));
            results.ECGMetadata.Add(ecg);
            selvolix_decoder.UpdateFileInSelvolix(path, selvolix_decoder.OsrtupLuminaireResultsName,
                selvolix_decoder.EncryptText(xml_serial_importer.EncodeLuminaireResultXml(results)));
            var back = xml_serial_importer.DecodeLuminaireResultXml(selvolix_decoder.Retrieve_Luminaire_results(path));
            Assert.Equal(Enumerable.Range(1, run).Select(i => "SN" + i), back.ECGMetadata.Select(m => m.EcgInfo[0].SN));
        }

        // The options set only LockSettings and Rework. The tuple check that follows confirms that
        // VerifyParameters and LuminaireName keep their values from LuminaireXml.
        selvolix_decoder.UpdateConfigurationOptions(path, new ProgramOptions { LockSettings = true, Rework = new ReworkData { code = "7", selected = true } });
        var updated = xml_serial_importer.decode_luminaire_configuration(selvolix_decoder.Retrieve_luminaire_configuration(path)).MetaData;
        Assert.Equal((true, "7", true, false, "Hall"), (updated.LockSettings, updated.Rework.code, updated.Rework.selected, updated.VerifyParameters, updated.LuminaireName));

        // The report entry is written without encryption and must come back as the same text.
        selvolix_decoder.UpdateFileInSelvolix(path, "report.rpt", "<Report />");
        Assert.Equal("<Report />", selvolix_decoder.RetrieveSummaryData(path));
        // Three entries (configuration, results and report) show that rewriting the results twice
        // replaced that entry instead of adding another.
        using (var zip = ZipFile.OpenRead(path))
            Assert.Equal(3, zip.Entries.Count);

        // A file holding only the configuration, not the production file, keeps its options too.
        string config = Path.Combine(dir, "config.osrtup");
        selvolix_decoder.CreateZipFile(config);
        // This file's configuration entry holds the serial encoding, whose root is
        // LuminaireConfiguration as the serial test shows, instead of the description's own
        // encoding.
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(config, selvolix_decoder.OsrtupLuminaireConfigurationName, xml_serial_importer.EncodeEcgConfigurationXml(luminaire));
        selvolix_decoder.UpdateConfigurationOptions(config, new ProgramOptions { LockSettings = true, Rework = new ReworkData { code = "7", selected = true } });
        Assert.True(xml_serial_importer.decode_luminaire_configuration(selvolix_decoder.Retrieve_luminaire_configuration(config)).MetaData.LockSettings);
    }

    [Fact]
    public void FilesThatAreNotProductionFilesGiveNullAndALogLine()
    {
        string path = Path.Combine(dir, "plain.osrtup");
        // Plain text saved under the archive extension makes the results lookup fail to open the
        // file.
        File.WriteAllText(path, "not a zip");
        int logged = 0;
        // Only the number of log events is counted. The handler is removed in finally because
        // OnLog is reached through the type and would otherwise stay attached for later tests.
        EventHandler<RentaVik.Common.LogEventArgs> onLog = (_, _) => logged++;
        selvolix_decoder.OnLog += onLog;
        try
        {
            Assert.Null(selvolix_decoder.Retrieve_Luminaire_results(path));
            // The path is reassigned to a newly created archive that has no entries, so the
            // configuration and summary lookups find nothing.
            selvolix_decoder.CreateZipFile(path = Path.Combine(dir, "empty.osrtup"));
            Assert.Null(selvolix_decoder.Retrieve_luminaire_configuration(path));
            Assert.Null(selvolix_decoder.RetrieveSummaryData(path));
        }
        finally { selvolix_decoder.OnLog -= onLog; }
        Assert.Equal(7, logged); // one for each entry looked for
        // A document whose root is not the expected one decodes to null instead of throwing.
        Assert.Null(xml_serial_importer.decode_luminaire_configuration("<Other />"));
    }

    [Fact]
    public void SerialImporterEncodesAndDecodes()
    {
        var luminaire = LuminaireDescriptionData.Decode(LuminaireXml);
        string path = Path.Combine(dir, "config.xml");
        File.WriteAllText(path, xml_serial_importer.EncodeEcgConfigurationXml(luminaire));
        // The encoded text begins directly with '<', so no byte-order mark character comes before
        // the markup.
        Assert.Equal('<', xml_serial_importer.EncodeEcgConfigurationXml(luminaire)[0]);
        Assert.Equal("LuminaireConfiguration", XDocument.Load(path).Root.Name.LocalName);
        Assert.Equal("Hall", xml_serial_importer.ReadLuminaireInformation(File.ReadAllText(path)).LuminaireName);
        // Reading the file back from disk must give the same XML as the description it was written
        // from.
        Assert.Equal(Xml(luminaire), Xml(xml_serial_importer.open_luminaire_configuration(path)));

        // Only the ECGDescription fragment is passed in, and the GTIN comes back as an unsigned
        // long.
        var ecg = xml_serial_importer.decode_ECG_configuration(XDocument.Parse(LuminaireXml).Descendants("ECGDescription").Single().ToString());
        Assert.Equal((4052899123456ul, 2, 1), (ecg.GetGTIN(), ecg.GetFwMajor(), ecg.GetHwMajor()));
        Assert.Equal("Hall", xml_serial_importer.ReadLuminaireInformation(LuminaireXml).LuminaireName);

        // A content-types document with one Default entry for extension "raw". The assertion reads
        // that entry under the package content-types namespace.
        string types = xml_serial_importer.EncodeContentTypes(new ContentTypeData { DefaultsTags = new() { new DefaultXmlTagData("raw", "") } });
        Assert.Equal('<', types[0]);
        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/content-types";
        Assert.Equal("raw", XDocument.Parse(types.TrimStart('\uFEFF')).Root.Element(ns + "Default").Attribute("Extension").Value);
    }

    [Fact]
    public void DatabaseArchiveIsInstalledUnlessAnEntryLiesOutsideTheDataFolder()
    {
        // Local helper that writes each (name, text) pair as an entry of a new archive in the test
        // folder and returns the archive's path.
        string Zip(string name, params (string Name, string Text)[] entries)
        {
            string path = Path.Combine(dir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (n, t) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(t);
            return path;
        }
        // Nothing is installed on this machine, so any version is newer than the installed one.
        Assert.Equal("0.0.0.0", OnPremDatabaseImporter.GetCurrentDatabaseVersion());
        // An entry named "../escaped.xml" would land outside the data folder if it were extracted.
        // Although its VERSION is newer, the archive is refused with Error, and the test checks
        // that the file is absent.
        string evil = Zip("evil.zip", ("../escaped.xml", "x"), ("devices.xml", "<d />"), ("VERSION", "9.0.0.0"));
        Assert.Equal("9.0.0.0", OnPremDatabaseImporter.GetZipDatabaseVersion(evil));
        Assert.Equal(DbUpdateResult.Error, OnPremDatabaseImporter.ProcessUpdateArchive(evil, out _));
        Assert.False(File.Exists(Path.Combine(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder, "escaped.xml")));

        // Without a devices.xml entry the archive gives FileError, whatever its version.
        Assert.Equal(DbUpdateResult.FileError, OnPremDatabaseImporter.ProcessUpdateArchive(Zip("nodevices.zip", ("VERSION", "9.0")), out _));
        // A version that is no newer than the installed one gives AlreadyUptoDate, and nothing is
        // installed.
        Assert.Equal(DbUpdateResult.AlreadyUptoDate, OnPremDatabaseImporter.ProcessUpdateArchive(Zip("old.zip", ("devices.xml", ""), ("VERSION", "0.0")), out _));
        // "v9" is not a version number, so processing fails internally. The failure is reported as
        // Exception, with a message beginning "Exception while opening".
        Assert.Equal(DbUpdateResult.Exception, OnPremDatabaseImporter.ProcessUpdateArchive(Zip("bad.zip", ("devices.xml", ""), ("VERSION", "v9")), out string err));
        Assert.StartsWith("Exception while opening", err);

        // A good archive is installed into the data folder (under /usr/share here), then not again.
        string good = Zip("good.zip", ("devices.xml", "<d />"), ("sub/a.xml", "<a />"), ("VERSION", "1.2.0.0"));
        // The finally block deletes the whole data folder so that the installed version does not
        // carry over into other test runs.
        try
        {
            Assert.Equal(DbUpdateResult.Successful, OnPremDatabaseImporter.ProcessUpdateArchive(good, out _));
            // Entries inside subfolders are extracted with their relative path kept under the
            // update folder.
            Assert.Equal("<a />", File.ReadAllText(Path.Combine(OnPremDatabaseImporter.OnPremDatabaseUpdateFolder, "sub", "a.xml")));
            Assert.Equal("1.2.0.0", OnPremDatabaseImporter.GetCurrentDatabaseVersion());
            // Once its version is installed, the same archive is not installed again.
            Assert.Equal(DbUpdateResult.AlreadyUptoDate, OnPremDatabaseImporter.ProcessUpdateArchive(good, out _));
            // Archives made by common zip tools also hold entries for their folders.
            Assert.Equal(DbUpdateResult.Successful, OnPremDatabaseImporter.ProcessUpdateArchive(Zip("folders.zip", ("devices.xml", "<d />"), ("sub/", ""), ("sub/b.xml", "<b />"), ("VERSION", "1.3.0.0")), out _));
        }
        finally { Directory.Delete(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder, true); }
    }
}
