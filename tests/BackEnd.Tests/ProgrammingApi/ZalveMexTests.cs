using System.Diagnostics;
using BackEnd.Tests.NfcHw;
using ComboxStub;
using RentaVik.Importers;

namespace BackEnd.Tests.ProgrammingApi;

// Exit codes are the CommandErrorCodes, cut to a byte on Linux. The command-line programmer (033) started as a process from its Main, through ProgrammingAPI (026),
// against the ComBox stand-in linked as ./COMnn in the test folder.
[Collection("SerialHw")]
public class ZalveMexTests
{
    // One OT driver (model 1234), little-endian: its serial number at bytes 4-7, a 16-bit current at byte 16.
    private const string Luminaire = """
        <LuminaireDescription Version="4">
          <MetaData><LuminaireName>OT</LuminaireName><Multiplicity>Single</Multiplicity><Rework selected="false" /></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><ModelID>1234</ModelID><GTIN>4052899000001</GTIN><InterfaceType BoxQty="0">OSRSER</InterfaceType></MetaData>
              <SubDevices>
                <SubDevice PgmName="MODELINFO-0" Programming="false">
                  <Property AccessType="R" PgmName="MODELINFO-0:SerialNumber">
                    <Allocation Interface="OSRSER" Instance="0" NetworkByteOrder="false"><MemAddress Bank="0" Bit="0" Byte="4" /><Size BitCount="0" ByteCount="4" /></Allocation>
                    <Format><Scale Instance="0" SetValue="0" Type="xsd:unsignedInt" /></Format>
                  </Property>
                </SubDevice>
                <SubDevice PgmName="CFG-0" Programming="true">
                  <Property AccessType="RW" PgmName="CFG-0:Current">
                    <Allocation Interface="OSRSER" Instance="0" NetworkByteOrder="false"><MemAddress Bank="0" Bit="0" Byte="16" /><Size BitCount="0" ByteCount="2" /></Allocation>
                    <Format><Scale Instance="0" SetValue="700" Type="xsd:unsignedShort" /></Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    // The cloud settings the program writes go to a folder of the test's own.
    private static readonly string DataHome = Directory.CreateTempSubdirectory().FullName;

    internal static (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardInput = true };
        start.Environment["XDG_DATA_HOME"] = DataHome;
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalveMex.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, output);
    }

    private static string ProductionFile(string dir)
    {
        string path = Path.Combine(dir, "ot.osrtup");
        selvolix_decoder.CreateZipFile(path);
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(path, selvolix_decoder.OsrtupProductionLuminaireConfigurationName, Luminaire);
        return path;
    }

    [Fact]
    public void ProgramsTheComBoxDriverFromAProductionFileAndReadsItBack()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string file = ProductionFile(dir);
        using var box = ComboxEmulator.Start("COM91", modelId: 1234);
        new byte[] { 0x78, 0x56, 0x34, 0x12 }.CopyTo(box.Memory, 4);

        var program = Run("-nocloud", "-PI", "OSRSER:COM91", file);
        Assert.Equal((0, "OperationCompletedSuccess"), (program.Code, program.Output.Trim()));
        Assert.Equal(new byte[] { 0xBC, 0x02 }, box.Memory[16..18]);
        var results = xml_serial_importer.DecodeLuminaireResultXml(selvolix_decoder.Retrieve_Luminaire_results(file));
        Assert.Contains("305419896", xml_serial_importer.EncodeLuminaireResultXml(results));

        Assert.Contains("ModelID: 1234", Run("-ecginfo", "-PI", "OSRSER:COM91").Output);
        string readback = Path.Combine(dir, "back.osrtur");
        Assert.Equal(0, Run("-r", "-o", readback, "-PI", "OSRSER:COM91").Code);
        Assert.True(new FileInfo(readback).Length > 0);
    }

    // The ComBox reads no barcodes: the API says the interface does not support it (GeneralApplicationError here).
    [Fact]
    public void BarcodeIsNotSupportedOnTheComBox()
    {
        using var box = ComboxEmulator.Start("COM45");
        var (code, output) = Run("-barcode", "-PI", "OSRSER:COM45");
        Assert.Equal((255, "GeneralApplicationError"), (code, output.Trim()));
    }

    [Fact]
    public void ReportsAMissingInterfaceABadFileAndBadArguments()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string bad = Path.Combine(dir, "bad.osrtup");
        File.WriteAllText(bad, "not a production file");

        Assert.Equal(0x2BC & 0xFF, Run("-PI", "OSRSER:COM93", ProductionFile(dir)).Code);   // no ComBox on COM93
        Assert.Equal(0x2BC & 0xFF, Run("-ecginfo", "-PI", "OSRSER:COM93").Code);
        Assert.Equal(0xC9, Run("-PI", "OSRSER:COM93", bad).Code);
        Assert.Equal(0xC8, Run("-PI", "OSRSER:COM93", Path.Combine(dir, "none.osrtup")).Code);
        Assert.Equal(255, Run("-PI", "OSRSER:X7", bad).Code);
        Assert.Equal(0xFA2 & 0xFF, Run("-checkfp").Code);   // evvito hands out no family database
    }

    [Fact]
    public void ChecksForAnUpdateThroughTheUpdater()
    {
        string site = Path.Combine(Directory.CreateTempSubdirectory().FullName, "version.txt");
        File.WriteAllText(site, "2.1.0");
        string settings = Path.Combine(AppContext.BaseDirectory, "wyupdate.json");
        File.WriteAllText(settings, $$"""{ "installed": "2.0.3", "site": "{{site}}" }""");
        try
        {
            Assert.Equal(0xFA1 & 0xFF, Run("-check").Code);
        }
        finally { File.Delete(settings); }
    }
}

[Collection(NortavioReader.Name)]
public class ZalveMexNfcTests
{
    [Fact]
    public void ReadsAnNfc1DriverThroughTheReader()
    {
        // NFC1 identification at 0x100: GTIN 3-8, firmware 9, serial 11-18, hardware 19.
        byte[] memory = new byte[2048];
        new byte[] { 0x03, 0xAF, 0xA3, 0x9C, 0xD1, 0x00, 2, 0, 0, 0, 0, 0, 0, 0, 0x30, 0x39, 1 }.CopyTo(memory, 0x103);
        NortavioReader.Use("zalvemex", new { readerType = 86, readerTypeName = "CPR30", deviceId = 0x4321, firmware = "2.1.7",
                                             tags = new[] { NortavioReader.Tag("E004010000000011", "ISO 15693", memory) } });
        Assert.Contains("GTIN: 4052899123456, FW: 2, HW: 1, S/N: 12345", ZalveMexTests.Run("-ecginfo", "-PI", "NFC:0x4321").Output);
        string readback = Path.Combine(Directory.CreateTempSubdirectory().FullName, "back.osrtur");
        Assert.Equal(0, ZalveMexTests.Run("-r", "-o", readback, "-PI", "NFC:0x4321").Code);
        Assert.True(File.Exists(readback));
    }

    [Fact]
    public void ReadsABarcodeThroughTheReader()
    {
        NortavioReader.Use("zalvemex-barcode", new { readerType = 0x28E, readerTypeName = "ECCO Smart HF 2D", deviceId = 0x5555, firmware = "2.1.7", barcode = "LUM-4711" });
        var (code, output) = ZalveMexTests.Run("-barcode", "-PI", "NFC:0x5555");
        Assert.Equal((0, "Barcode: LUM-4711"), (code, output.Split('\n')[0]));
    }
}
