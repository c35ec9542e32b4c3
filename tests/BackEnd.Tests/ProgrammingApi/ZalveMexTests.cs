/*
 * Runs the ZalveMex command-line programmer as a child dotnet process against serial-port and NFC
 * reader emulators. It checks exit codes, console output and the memory left in the emulated
 * drivers. Run is the single entry point for all three classes; it sets XDG_DATA_HOME to a
 * temporary folder, so the cloud configuration written by UseCloud is the one the child reads.
 * Production files are built either from the OT engine tests' luminaire or through the evvito
 * fixture. The DD store, cloud portal and AuthService are hosted in this process, on Kestrel where
 * the child must reach them.
 */
using System.Diagnostics;
using BackEnd.Tests.DDStore;
using BackEnd.Tests.Evvito;
using BackEnd.Tests.NfcHw;
using BackEnd.Tests.ProgrammingEngines;
using CalvarixStub;
using ComboxStub;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OnlineServices;
using RentaVik.Importers;

namespace BackEnd.Tests.ProgrammingApi;

// The command-line programmer (033) started as a process from its Main, through ProgrammingAPI (026),
// against the ComBox stand-in linked as ./COMnn in the test folder. Exit codes are the CommandErrorCodes,
// cut to a byte on Linux.
[Collection("SerialHw")]
public class ZalveMexTests
{
    // The OT engine tests' driver (model 1234), its current little-endian too: 700 is BC 02 at byte 16.
    private static readonly string Luminaire = OTProgrammingEngineTests.Luminaire
        .Replace("</LuminaireName>", "</LuminaireName><Multiplicity>Single</Multiplicity><Rework selected=\"false\" />")
        .Replace("NetworkByteOrder=\"true\"", "NetworkByteOrder=\"false\"");

    // The cloud settings the program writes go to a folder of the test's own.
    private static readonly string DataHome = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Starts the program with the given arguments from the test binaries' folder and returns its
    /// exit code together with everything it wrote to standard output.
    /// </summary>
    internal static (int Code, string Output) Run(params string[] args)
    {
        // Standard input is redirected too, so the child does not share the test runner's console
        // input.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardInput = true };
        // The first access to Environment copies the parent's current variables into the start
        // info, so variables set before Run, such as TUNERCLOUD_APIKEY, reach the child.
        start.Environment["XDG_DATA_HOME"] = DataHome;
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZalveMex.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Output is read to its end before waiting, so a full output pipe cannot keep the child
        // from exiting.
        string output = process.StandardOutput.ReadToEnd();
        // A child that runs longer than two minutes fails the test instead of hanging it.
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, output);
    }

    private static string ProductionFile(string dir)
    {
        // Each call writes dir/ot.osrtup, replacing any earlier file there.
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
        // Seeds four bytes at offset 4 of the driver memory. Read little-endian they are
        // 0x12345678, the 305419896 later expected in the stored results.
        new byte[] { 0x78, 0x56, 0x34, 0x12 }.CopyTo(box.Memory, 4);

        var program = Run("-nocloud", "-PI", "OSRSER:COM91", file);
        Assert.Equal((0, "OperationCompletedSuccess"), (program.Code, program.Output.Trim()));
        // Bytes 16 and 17 now hold 700 little-endian, the adjusted current of the luminaire.
        Assert.Equal(new byte[] { 0xBC, 0x02 }, box.Memory[16..18]);
        // The results are read back out of the same production file the program wrote them into.
        var results = xml_serial_importer.DecodeLuminaireResultXml(selvolix_decoder.Retrieve_Luminaire_results(file));
        Assert.Contains("305419896", xml_serial_importer.EncodeLuminaireResultXml(results));

        Assert.Contains("ModelID: 1234", Run("-ecginfo", "-PI", "OSRSER:COM91").Output);
        string readback = Path.Combine(dir, "back.osrtur");
        Assert.Equal(0, Run("-r", "-o", readback, "-PI", "OSRSER:COM91").Code);
        Assert.True(new FileInfo(readback).Length > 0);
    }

    // The ComBox and the PRG-MUL2 in 1-10V mode read no barcodes: the API says the interface does not
    // support it (GeneralApplicationError here).
    [Fact]
    public void BarcodeIsNotSupportedOnTheComBoxOrThePrgMul2()
    {
        using var box = ComboxEmulator.Start("COM45");
        using var prg = CalvarixEmulator.Start("COM46");
        foreach (string pi in new[] { "OSRSER:COM45", "INV1TO10:COM46" })
        {
            var (code, output) = Run("-barcode", "-PI", pi);
            // Both interfaces end with exit code 255 and the GeneralApplicationError line.
            Assert.Equal((255, "GeneralApplicationError"), (code, output.Trim()));
        }
    }

    [Fact]
    public void ReportsAMissingInterfaceABadFileAndBadArguments()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string bad = Path.Combine(dir, "bad.osrtup");
        File.WriteAllText(bad, "not a production file");

        // Exit codes are cut to one byte, so 0x2BC becomes 0xBC, which is 188.
        Assert.Equal(0x2BC & 0xFF, Run("-PI", "OSRSER:COM93", ProductionFile(dir)).Code);   // no ComBox on COM93
        Assert.Equal(0x2BC & 0xFF, Run("-ecginfo", "-PI", "OSRSER:COM93").Code);
        // An unreadable file gives 0xC9 and a missing one 0xC8, even with no ComBox on the port,
        // so the file is checked before the interface.
        Assert.Equal(0xC9, Run("-PI", "OSRSER:COM93", bad).Code);
        Assert.Equal(0xC8, Run("-PI", "OSRSER:COM93", Path.Combine(dir, "none.osrtup")).Code);
        // A malformed port name yields 255.
        Assert.Equal(255, Run("-PI", "OSRSER:X7", bad).Code);
    }

    [Fact]
    public void ChecksForAnUpdateThroughTheUpdater()
    {
        string site = Path.Combine(Directory.CreateTempSubdirectory().FullName, "version.txt");
        File.WriteAllText(site, "2.1.0");
        string settings = Path.Combine(AppContext.BaseDirectory, "wyupdate.json");
        // The updater settings sit beside the binaries, the child's working folder. Installed
        // 2.0.3 is older than the 2.1.0 in the site file.
        File.WriteAllText(settings, $$"""{ "installed": "2.0.3", "site": "{{site}}" }""");
        try
        {
            // 0xFA1 cut to a byte is 0xA1, which is 161, the code expected when the site offers a
            // newer version.
            Assert.Equal(0xFA1 & 0xFF, Run("-check").Code);
        }
        finally { File.Delete(settings); }
    }

    // The cloud settings the program reads: the DD store and the cloud portal on Kestrel at free ports.
    private static string UseCloud<T>(WebApplicationFactory<T> server, bool portal) where T : class
    {
        // Port 0 lets the system pick a free port, and the address actually bound is read back
        // from the server features.
        server.UseKestrel(0);
        server.StartServer();
        string url = server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var config = new CloudConfiguration();
        // Each call writes a fresh configuration from defaults, so only the URL set here points at
        // a test host.
        config.SetDefaults();
        if (portal) config.TunerApiUrl = url; else config.DriverCloudUrl = url;
        Directory.CreateDirectory(Path.Combine(DataHome, "Tuner4TRONIC", "RentaVik4"));
        // The file lives under DataHome, which Run passes to the child as XDG_DATA_HOME.
        File.WriteAllText(Path.Combine(DataHome, "Tuner4TRONIC", "RentaVik4", "CloudConfiguration.xml"), config.Encode());
        return url;
    }

    [Fact]
    public void ChecksForAFamilyDatabaseUpdateAtTheDDStore()
    {
        // Refreshes the store's data folder, including updatedb.zip, before this store starts.
        DDStoreFixture.CopySampleData();
        using var store = new WebApplicationFactory<DDStoreApi.Program>().WithWebHostBuilder(b => b.UseSetting("onprem", "True"));
        UseCloud(store, portal: false);
        try
        {
            Directory.CreateDirectory(OnPremDatabaseImporter.OnPremDatabaseUpdateFolder);
            File.WriteAllText(OnPremDatabaseImporter.OnPremDatabaseVersionFile, "0.9.0");
            // With 0.9.0 installed on-prem, the store's database counts as newer, so -checkfp
            // reports 0xA1.
            Assert.Equal(0xFA1 & 0xFF, Run("-checkfp").Code);
            // The store's update archive installs, and then is the current version.
            Assert.Equal(DbUpdateResult.Successful, OnPremDatabaseImporter.ProcessUpdateArchive(Path.Combine(AppContext.BaseDirectory, "data", "updatedb.zip"), out _));
            // After the archive installs, the same check returns 0xFA0 cut to a byte, which is
            // 160.
            Assert.Equal(0xFA0 & 0xFF, Run("-checkfp").Code);
        }
        finally { Directory.Delete(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder, true); }
    }

    [Fact]
    public void UploadsTheProgrammingDataAndResultToThePortal()
    {
        using var auth = new WebApplicationFactory<AuthService.Program>();
        // Only the portal's named auth client is redirected to the in-memory AuthService.
        using var portal = new WebApplicationFactory<CloudPortal.Program>().WithWebHostBuilder(b => b.ConfigureServices(s =>
            s.AddHttpClient("auth").ConfigurePrimaryHttpMessageHandler(() => auth.Server.CreateHandler())));
        var client = new HttpClient { BaseAddress = new Uri(UseCloud(portal, portal: true)) };
        client.DefaultRequestHeaders.Add("X-API-KEY", "oem1-key");
        using var box = ComboxEmulator.Start("COM95", modelId: 1234);
        new byte[] { 0x78, 0x56, 0x34, 0x12 }.CopyTo(box.Memory, 4);
        // Set for the child, which inherits it through Run. It is cleared in finally so later runs
        // start without it.
        Environment.SetEnvironmentVariable("TUNERCLOUD_APIKEY", "oem1-key");
        try
        {
            Assert.Equal(0, Run("-PI", "OSRSER:COM95", ProductionFile(Directory.CreateTempSubdirectory().FullName)).Code);
        }
        finally { Environment.SetEnvironmentVariable("TUNERCLOUD_APIKEY", null); }
        // The same key reads back what the run uploaded: the driver's GTIN in the programming data
        // and the seeded serial in the results.
        Assert.Contains("\"gtin0\":\"4052899000001\"", client.GetStringAsync("/zenbevio/api/v1/programmingdata").Result);
        Assert.Contains("\"serial\":\"305419896\"", client.GetStringAsync("/zenbevio/api/v1/programmingresults").Result);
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
        // These bytes fill the GTIN, firmware, serial and hardware fields laid out above, and the
        // ecginfo line below shows the values read from them.
        new byte[] { 0x03, 0xAF, 0xA3, 0x9C, 0xD1, 0x00, 2, 0, 0, 0, 0, 0, 0, 0, 0x30, 0x39, 1 }.CopyTo(memory, 0x103);
        // The reader's deviceId 0x4321 is what the NFC:0x4321 interface argument selects.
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
        // Only the first output line is compared, together with exit code 0.
        Assert.Equal((0, "Barcode: LUM-4711"), (code, output.Split('\n')[0]));
    }
}

// Production files that evvito (034) generates from the DD store's sample drivers, the minimum level set to 10,
// programmed by the command-line programmer into the stand-ins' drivers.
[Collection("SerialHw")]
public class ZalveMexEvvitoTests(EvvitoFixture fixture) : IClassFixture<EvvitoFixture>
{
    readonly HttpClient _oem1 = fixture.Client("oem1-key");

    async Task<string> ProductionFile(string fw, string hw)
    {
        const string Api = "/zenbevio/api/v1";
        // Each call makes a new project named Sample and takes its id from the response body.
        var id = await (await _oem1.PostAsync($"{Api}/projects?name=Sample", null)).Content.ReadAsStringAsync();
        var driverId = await (await _oem1.PostAsync($"{Api}/drivers?projectId={id}&gtin=4052899000011&fwVersion={fw}&hwVersion={hw}", null)).Content.ReadAsStringAsync();
        // Sets the minimum level to 10, which shows up as the first of the two bytes checked in
        // each programmed driver.
        await _oem1.PatchAsync($"{Api}/drivers/{driverId}/namedproperties?projectId={id}", new StringContent("""[{"name":"da.minlevel","value":"10"}]""", System.Text.Encoding.UTF8, "application/json"));
        // Generation answers with a download id that the production file request must carry.
        var downloadId = await _oem1.GetStringAsync($"{Api}/projects/{id}/generate");
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sample.osrtup");
        File.WriteAllBytes(path, await _oem1.GetByteArrayAsync($"{Api}/projects/{id}/productionfile?downloadId={downloadId}"));
        return path;
    }

    [Fact]
    public async Task ProgramsTheOtSampleIntoTheComBoxDriver()
    {
        string file = await ProductionFile("2", "2");
        // 2001 is the model id under which the DD store serves OUT75.
        using var box = ComboxEmulator.Start("COM94", modelId: 2001);
        var program = ZalveMexTests.Run("-nocloud", "-PI", "OSRSER:COM94", file);
        Assert.Equal((0, "OperationCompletedSuccess"), (program.Code, program.Output.Trim()));
        // The first byte is the minimum level of 10 set through the project.
        Assert.Equal(new byte[] { 10, 254 }, box.Memory[16..18]);
    }

    [Fact]
    public async Task ProgramsTheDaliSampleIntoAGear()
    {
        string file = await ProductionFile("2", "1");
        using var prg = CalvarixEmulator.Start("COM95");
        // The gear's bank 0 gets the sample's GTIN, firmware major 2 and last bank 1, so that bank
        // 1 exists for the programmer to write.
        prg.Dali.Gears[0].Banks[0] = MemoryBankImages.Bank0(4052899000011, 7, lastBank: 1, fwMajor: 2);
        var program = ZalveMexTests.Run("-nocloud", "-PI", "INVDALI:COM95", file);
        Assert.Equal((0, "OperationCompletedSuccess"), (program.Code, program.Output.Trim()));
        // Bank 1 now holds the minimum level 10 at byte 24.
        Assert.Equal(new byte[] { 10, 254 }, prg.Dali.Gears[0].Banks[1][24..26]);
    }
}
