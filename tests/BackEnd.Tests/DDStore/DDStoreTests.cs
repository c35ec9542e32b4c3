/*
 * Runs DDStoreApi in memory against a freshly copied sample data folder and drives it through the
 * generated REST client, checking driver file lookups, imports, info listings, pictures, versions
 * and error codes. DDStoreFixture copies the data, sets the environment variables, starts the
 * ddf2ff converter on Kestrel port 8000 and points the store's auth client at an in-memory
 * AuthService, all before the store factory is built. The tests share one store and its data for
 * the whole class. Several of them depend on the brand the store picks from the API key given to
 * Client.
 */
using System.Net;
using System.Text;
using DDStoreApi.Services.SecurityService;
using DDStoreApi.Services.SecurityService.Contracts;
using DDStoreRestClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StoreClient = DDStoreRestClient.DDStoreApi;

namespace BackEnd.Tests.DDStore;

/// <summary>
/// DDStoreApi on a fresh copy of its sample data folder (005_DDStoreApi/data), signing in through
/// the auth stand-in and converting through the ddf2ff stand-in on port 8000 (hosts line for
/// VARIANT, see .ci/run).
/// </summary>
public sealed class DDStoreFixture : IDisposable
{
    /// <summary>
    /// Set as the import_pwd variable before the store starts. The import calls pass it, and any
    /// other value is refused with 403, as the error test shows.
    /// </summary>
    public const string ImportPassword = "test-pwd";
    readonly WebApplicationFactory<AuthService.Program> _auth = new();
    readonly WebApplicationFactory<Ddf2FfConverter.Program> _ddf2ff = new();
    /// <summary>
    /// Built in the constructor after the data copy and environment setup, so both are in place
    /// when the store first starts.
    /// </summary>
    public readonly WebApplicationFactory<DDStoreApi.Program> Store;

    public DDStoreFixture()
    {
        // Runs first so each fixture starts from unchanged sample data, dropping files that
        // earlier imports added.
        CopySampleData();
        Environment.SetEnvironmentVariable("import_pwd", ImportPassword);
        // An existing non-empty VARIANT is kept; only an unset or empty one becomes local.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VARIANT")))
            Environment.SetEnvironmentVariable("VARIANT", "local");
        // Unlike the auth host, the converter gets no handler injection: it listens on Kestrel at
        // port 8000, where the store calls it by address.
        _ddf2ff.UseKestrel(8000);
        _ddf2ff.StartServer();

        // Only the typed IAuthServiceClient registration is redirected, and its primary handler
        // sends requests to the in-memory AuthService instead of over the network.
        Store = new WebApplicationFactory<DDStoreApi.Program>().WithWebHostBuilder(b => b.ConfigureServices(s =>
            s.AddHttpClient<IAuthServiceClient, AuthServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler())));
    }

    /// <summary>A fresh copy of 005's sample data beside the binaries, where DDStoreApi finds it.</summary>
    public static void CopySampleData()
    {
        // Walks up from the test binaries until a folder holding BackEnd.slnx is found, then
        // descends into the store project's data folder.
        var source = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(source, "BackEnd.slnx"))) source = Path.GetDirectoryName(source)!;
        source = Path.Combine(source, "005_DDStoreApi", "data");
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        // Any old copy is deleted whole first, so files imported by a previous run cannot survive
        // into this one.
        if (Directory.Exists(data)) Directory.Delete(data, true);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // Each file keeps its path relative to the source; for example, source/sub/a.png lands
            // at data/sub/a.png beside the binaries.
            var target = Path.Combine(data, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Each call wraps a new in-memory HttpClient. The key decides which brand's entries the store
    /// returns, as the oem1-key and oem2-key lookups show.
    /// </summary>
    public StoreClient Client(string? apiKey = null) => new(Store.CreateClient(), "http://localhost", apiKey);

    public void Dispose()
    {
        // The store is disposed before the auth host whose handler it uses.
        Store.Dispose();
        _auth.Dispose();
        _ddf2ff.Dispose();
    }
}

/// <summary>
/// Shares the DD store data collection with the LED module store tests, so the two classes never
/// run at the same time.
/// </summary>
[Collection("DD store data")]
public class DDStoreTests(DDStoreFixture fixture) : IClassFixture<DDStoreFixture>
{
    const string Gtin = "4052899000011";
    readonly StoreClient _api = fixture.Client();

    static Stream Xml(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Builds a minimal driver description. vendor is inserted verbatim into MetaData, and the
    /// single DA subdevice's MinLevel property is what the converter turns into the da.minlevel
    /// feature checked after import.
    /// </summary>
    static string DdFile(string basicCode, string gtin, string typeName, string vendor = "") =>
        $"""
        <ECGDescription Serial="{basicCode}-1"><MetaData><BasicCode>{basicCode}</BasicCode><GTIN>{gtin}</GTIN>
        <ModelID>9001</ModelID><DeviceTypeName>{typeName}</DeviceTypeName><FW_Major>1</FW_Major><HW_Major>1</HW_Major>
        <InterfaceType>DALI-2</InterfaceType><ECGType>LED</ECGType><ImageFileName>x.png</ImageFileName><Scope>c</Scope>{vendor}</MetaData>
        <SubDevices><SubDevice PgmName="DA"><Property PgmName="MinLevel"><Format><Scale Min="1" Max="254" /></Format></Property></SubDevice></SubDevices></ECGDescription>
        """;

    [Fact]
    public void DdFileByGtin_NarrowsByVersionAndBrand()
    {
        // Firmware 3 narrows the shared GTIN to one entry with no brand involved.
        Assert.Contains("<BasicCode>SDC35D3</BasicCode>", _api.DdFileApi.GetDdFileBySearch(Gtin, "3").ToString());
        // SDC35D (no vendor) and OUT75 (rebranded OSRAMALPHA) share GTIN and firmware: the caller's brand picks one.
        Assert.Contains("<BasicCode>SDC35D</BasicCode>", _api.DdFileApi.GetDdFileBySearch(Gtin, "2").ToString());
        Assert.Contains("<BasicCode>OUT75</BasicCode>", fixture.Client("oem2-key").DdFileApi.GetDdFileBySearch(Gtin, "2").ToString());
        Assert.Contains("<BasicCode>SDC35D</BasicCode>", fixture.Client("oem1-key").DdFileApi.GetDdFileBySearch(Gtin, "2").ToString());
        // The fourth argument, fea, asks for the feature file of the same driver instead of its
        // description.
        Assert.Contains("<Features>", _api.DdFileApi.GetDdFileBySearch(Gtin, "3", "1", "fea").ToString());
    }

    [Fact]
    public void DdFileByNaedModelIdAndMarkedXmlRef()
    {
        Assert.Contains("<ModelID>1001</ModelID>", _api.DdFileApi.GetDdFileByNaed("0020-3812-567-130").ToString());
        Assert.Contains("<BasicCode>OUT75</BasicCode>", _api.DdFileApi.GetDdFileByModelId("2001").ToString());
        // In scope pc the rebranded entry's xmlRef carries the P3 mark, which the by-ref lookup strips.
        var xmlRef = _api.DdInfosApi.GetDdInfos(search: "SDC35D ALPHA", scope: "pc").Single(i => i.BasicCode == "SDC35D").XmlRef;
        // The mark stays visible in the listing's reference, yet the file is still served for
        // SDC35D.
        Assert.Equal("sdc35d_asxInvx.xml", xmlRef);
        Assert.Contains("<BasicCode>SDC35D</BasicCode>", _api.DdFileApi.GetDdFileByRef(xmlRef).ToString());
    }

    [Fact]
    public void FamilyFile() => Assert.Contains("<Family Name=\"SDC35\">", _api.DdFileApi.GetFamilyFile().ToString());

    [Fact]
    public void SimpleDbAndDbUpdate_OnlyWhenClientIsOlder()
    {
        // Both downloads are zip archives, recognised by the PK signature in their first two
        // bytes, because the client's 0.9 is below the store's database version 1.0.0.
        Assert.Equal("PK"u8.ToArray(), _api.DdFileApi.GetSimpleDb("0.9").ToArray()[..2]);
        Assert.Equal("PK"u8.ToArray(), _api.DdFileApi.DownloadDbUpdate("0.9").ToArray()[..2]);
        // A client already at the store's version gets an empty body, not an error.
        Assert.Empty(_api.DdFileApi.GetSimpleDb("1.0.0").ToArray());
        Assert.Empty(_api.DdFileApi.DownloadDbUpdate("1.0.0").ToArray());
    }

    [Fact]
    public void Import_StoresFilesAndInsertsThenUpdates()
    {
        // Imports a description together with an explicit feature file. The stored description is
        // named after the lowercased basic code plus _as.xml.
        _api.DdFileApi.ImportDdFile(DDStoreFixture.ImportPassword, Xml(DdFile("TSTFEA", "4000000000017", "Test")), Xml("<Fea><MetaData><Vendor>V</Vendor><ImageFileName /><DeviceTypeName>F</DeviceTypeName></MetaData></Fea>"));
        // The stored copy is rewritten on import: the device type name gains the Alpha suffix, and
        // the feature file's vendor becomes OSRAMALPHA.
        Assert.Contains("<DeviceTypeName>Test - Alpha</DeviceTypeName>", _api.DdFileApi.GetDdFileByRef("tstfea_as.xml").ToString());
        Assert.Contains("<Vendor>OSRAMALPHA</Vendor>", _api.DdFileApi.GetDdFileByRef("tstfea_as.xml", "fea").ToString());

        // Without feaXml the ddf2ff stand-in makes the feature file; a second import of the same
        // basic code updates the entry.
        _api.DdFileApi.ImportDdFile(DDStoreFixture.ImportPassword, Xml(DdFile("TSTCONV", "4000000000024", "First")));
        // Same basic code TSTCONV, so this updates the first import's entry instead of adding a
        // second one, as the single result below proves.
        _api.DdFileApi.ImportDdFile(DDStoreFixture.ImportPassword, Xml(DdFile("TSTCONV", "4000000000024", "Second")));
        var entry = Assert.Single(_api.DdInfosApi.GetDdInfos(search: "TSTCONV", scope: "cloud"));
        Assert.Equal("Second - Alpha", entry.DeviceTypeName);
        // The converter derived this feature name from the DA subdevice and MinLevel property that
        // DdFile writes.
        Assert.Contains("Name=\"da.minlevel\"", _api.DdFileApi.GetDdFileBySearch("4000000000024", format: "fea").ToString());
    }

    [Fact]
    public void DdInfos_PagesSearchesFiltersScopesAndBrands()
    {
        Assert.Equal(["SDC35D", "SDC35D3"], _api.DdInfosApi.GetDdInfos(scope: "pc").Select(i => i.BasicCode).Order());
        // Paging runs in the query (sorted by type name) and the brand filter after it.
        Assert.Empty(_api.DdInfosApi.GetDdInfos(offset: 0, limit: 1, scope: "pc"));
        Assert.Equal("SDC35D", Assert.Single(_api.DdInfosApi.GetDdInfos(offset: 1, limit: 1, scope: "pc")).BasicCode);
        Assert.Equal("SDC35D3", Assert.Single(_api.DdInfosApi.GetDdInfos(search: "DALI D3", scope: "pc")).BasicCode);
        // Nothing matches otprog for the key-less client even across all scopes, while oem2's
        // brand below finds exactly one entry.
        Assert.Empty(_api.DdInfosApi.GetDdInfos(filter: "otprog", scope: "all"));
        var alpha = Assert.Single(fixture.Client("oem2-key").DdInfosApi.GetDdInfos(filter: "otprog, outdoor", scope: "field"));
        Assert.Equal(4, alpha.BoxQty);
        Assert.True(_api.DdInfosApi.CheckIfDriverIsSupported(gtin: Gtin, fwVersion: "3", scope: "pc"));
        Assert.False(_api.DdInfosApi.CheckIfDriverIsSupported(modelId: "2001", scope: "cloud"));
    }

    [Fact]
    public void PictureAndThumbnail()
    {
        var picture = _api.PicturesApi.GetPictureByRef("esample.png").ToArray();
        // In a PNG the width sits big-endian in bytes 16 to 19, so this checks the low byte of the
        // sample picture's width.
        Assert.Equal(64, picture[19]);
        var thumb = _api.PicturesApi.GetThumb("esample.png").ToArray();
        Assert.Equal([0, 0, 1, 0], thumb[16..20]); // PNG width 256
    }

    [Fact]
    public async Task VersionsAndHealthz()
    {
        Assert.Equal(typeof(DDStoreApi.Program).Assembly.GetName().Version!.ToString(), _api.VersionApi.GetApiVersion());
        Assert.Equal("1.0.0", _api.VersionApi.GetDatabaseVersion());
        Assert.Equal(HttpStatusCode.OK, (await fixture.Store.CreateClient().GetAsync("/ddstore/api/v1/healthz")).StatusCode);
    }

    [Fact]
    public void ErrorPaths_404_409_403()
    {
        // Each failing call throws DDStoreApiException, and this helper returns that exception's
        // status code.
        HttpStatusCode Status(Action call) => Assert.Throws<DDStoreApiException>(call).StatusCode;
        Assert.Equal(HttpStatusCode.NotFound, Status(() => _api.DdFileApi.GetDdFileBySearch("1")));
        Assert.Equal(HttpStatusCode.NotFound, Status(() => _api.DdFileApi.GetDdFileByNaed("0000")));
        Assert.Equal(HttpStatusCode.NotFound, Status(() => _api.DdFileApi.GetDdFileByRef("none.xml")));
        Assert.Equal(HttpStatusCode.NotFound, Status(() => _api.PicturesApi.GetPictureByRef("none.png").ToArray()));
        // Without a firmware version the GTIN matches several entries, which the store answers
        // with 409 Conflict instead of choosing one.
        Assert.Equal(HttpStatusCode.Conflict, Status(() => _api.DdFileApi.GetDdFileBySearch(Gtin)));
        // A wrong import password is refused with 403, and the lookup that follows shows nothing
        // was stored.
        Assert.Equal(HttpStatusCode.Forbidden, Status(() => _api.DdFileApi.ImportDdFile("wrong", Xml(DdFile("TSTPWD", "4000000000031", "Pwd")))));
        Assert.Equal(HttpStatusCode.NotFound, Status(() => _api.DdFileApi.GetDdFileByRef("tstpwd_as.xml")));
    }
}
