/*
 * Runs the evvito web API end to end against a throwaway PostgreSQL database, with its HTTP
 * clients wired to in-process auth, DD store, converter and LED module store hosts. The fixture
 * builds that chain once per test class, migrates the new database and drops it on dispose. Most
 * tests act through HTTP as the owner behind "oem1-key", create their own projects and check what
 * comes back. Some write rows directly through EviToContext or call library types such as
 * LumInfoManipulator, DriverInfoExtractor and the validation rules. Projects from earlier tests
 * stay in the shared database, so list checks look for one entry instead of comparing whole lists.
 */
using System.Net;
using evvito.Database;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.LumInfoService;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.PropertyService;
using evvito.Services.ReportService;
using evvito.Services.ValidationService;
using evvito.Services.ValidationService.Rules;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.SecurityService;
using evvito.Services.SecurityService.Contracts;
using evvito.Utils;
using LedModule = LedModuleStoreRestClient.Models.LedModule;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Npgsql;
using System.Xml.Linq;
using RentaVik.Common;
using RentaVik.FamilyProgramming;
using RentaVik.ProgrammingCommon;
using RentaVik.Importers;
using RentaVik.XmlData;
using Xunit;

namespace BackEnd.Tests.Evvito;

/// <summary>
/// evvito on a fresh PostgreSQL database made by its migrations (server from db_connection_string,
/// default 127.0.0.1 postgres/postgres), signing in through the auth stand-in hosted in-process;
/// its DD store client reaches 005 DDStoreApi on the sample data, and its converter client the
/// ddf2ff stand-in, both in-process (the data folder is shared with the DD store tests); its LED
/// module store client reaches 015 LedModuleStoreApi, in-process as its own tests host it.
/// </summary>
public sealed class EvvitoFixture : IDisposable
{
    /// <summary>
    /// The auth host is referenced only through handler factories below, so it starts the first
    /// time one of those clients sends a request.
    /// </summary>
    readonly WebApplicationFactory<AuthService.Program> _auth = new();
    readonly WebApplicationFactory<Ddf2FfConverter.Program> _ddf2ff;
    readonly WebApplicationFactory<DDStoreApi.Program> _store;
    public readonly BackEnd.Tests.LedModuleStore.LedModuleStoreHost LedModules = new();
    readonly string _adminConnection;
    /// <summary>
    /// Eight hex characters from a fresh GUID, e.g. "evvito_test_1a2b3c4d", so separate runs on one
    /// server never share a database.
    /// </summary>
    readonly string _database = "evvito_test_" + Guid.NewGuid().ToString("N")[..8];
    public readonly WebApplicationFactory<evvito.Program> App;

    public EvvitoFixture()
    {
        // An existing db_connection_string supplies the server and credentials, but its database
        // name is replaced in both of the strings built below.
        var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("db_connection_string")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres");
        // The admin string points at the "postgres" database, because the test database cannot be
        // dropped over a connection to itself.
        server.Database = "postgres";
        _adminConnection = server.ConnectionString;
        server.Database = _database;
        // This sets the variable for the whole process, so it has to happen before the App host is
        // first built at the scope below, which is when evvito reads it.
        Environment.SetEnvironmentVariable("db_connection_string", server.ConnectionString);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VARIANT")))
            Environment.SetEnvironmentVariable("VARIANT", "local");

        // SwaggerCommon reads the entry assembly's XML docs, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "evvito.xml"), Path.Combine(AppContext.BaseDirectory, "testhost.xml"), true);
        // The sample data folder is shared with the DD store tests, which is why this class is
        // placed in the same xUnit collection.
        BackEnd.Tests.DDStore.DDStoreFixture.CopySampleData();
        // The DD store host gets its auth client routed to the in-process auth server, so tokens
        // it checks come from the same source as evvito's.
        _store = new WebApplicationFactory<DDStoreApi.Program>().WithWebHostBuilder(b => b.ConfigureServices(s =>
            s.AddHttpClient<DDStoreApi.Services.SecurityService.Contracts.IAuthServiceClient, DDStoreApi.Services.SecurityService.AuthServiceClient>()
                .ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler())));
        // The converter reaches the DD store through the named client "ddstore", swapped here for
        // the in-process store's handler.
        _ddf2ff = new WebApplicationFactory<Ddf2FfConverter.Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("ddstore").ConfigurePrimaryHttpMessageHandler(() => _store.Server.CreateHandler())));
        // ConfigureTestServices runs after evvito's own registrations, so these typed clients take
        // the place of the ones the app registers itself.
        App = new WebApplicationFactory<evvito.Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            s.AddHttpClient<IAuthServiceClient, AuthServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler());
            s.AddHttpClient<IDDStoreClient, DDStoreClient>().ConfigurePrimaryHttpMessageHandler(() => _store.Server.CreateHandler());
            s.AddHttpClient<IDDf2FFServiceClient, DDf2FFServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _ddf2ff.Server.CreateHandler());
            s.AddHttpClient<ILedModuleStoreClient, LedModuleStoreClient>().ConfigurePrimaryHttpMessageHandler(() => LedModules.CreateHandler());
        }));
        // Reading App.Services builds and starts the evvito host, and Migrate then creates the
        // database and its schema before any test runs.
        using var scope = App.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<EvviToContext>().Database.Migrate();
    }

    /// <summary>
    /// Each call returns a new client that sends the given key as X-API-KEY. The owner the API acts
    /// for comes from that key.
    /// </summary>
    public HttpClient Client(string apiKey)
    {
        var client = App.CreateClient();
        client.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
        return client;
    }

    /// <summary>
    /// The hosts are disposed first, so their connections are returned before the pools are cleared
    /// and the database is dropped.
    /// </summary>
    public void Dispose()
    {
        App.Dispose();
        _store.Dispose();
        _ddf2ff.Dispose();
        LedModules.Dispose();
        _auth.Dispose();
        // Clearing the pools closes idle pooled connections to the test database. FORCE then ends
        // any session that is still open.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(_adminConnection);
        connection.Open();
        // The name is built from "evvito_test_" and hex characters only, so quoting it inside the
        // SQL text is enough.
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}

/// <summary>
/// xUnit runs classes that share a collection one after another, which keeps these tests off the
/// sample data while the DD store tests use it.
/// </summary>
[Collection("DD store data")]
public class EvvitoTests(EvvitoFixture fixture) : IClassFixture<EvvitoFixture>
{
    /// <summary>
    /// Every project route in the tests sits under this prefix.
    /// </summary>
    const string Projects = "/zenbevio/api/v1/projects";
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own client, while
    /// the fixture and its database are shared.
    /// </summary>
    readonly HttpClient _oem1 = fixture.Client("oem1-key");

    /// <summary>
    /// Creates a project owned by oem1 and returns its id, which the API sends back as the
    /// plain-text body of a 201 response.
    /// </summary>
    async Task<long> CreateProject(string name)
    {
        var response = await _oem1.PostAsync($"{Projects}?name={name}&orderCode=OC&customer=Cust&description=Desc", null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return long.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Fails the test unless the answer is 200, then parses the body as JSON, either an object or
    /// an array.
    /// </summary>
    async Task<JToken> Get(string url)
    {
        var response = await _oem1.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Wraps a JSON literal for PUT and PATCH bodies, with a UTF-8 application/json content type.
    /// </summary>
    static StringContent Json(string json) => new(json, System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task Healthz_And_Swagger_Answer()
    {
        // This client sends no X-API-KEY, so it shows that health, the Swagger document and its UI
        // answer without signing in.
        var anonymous = fixture.App.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/zenbevio/api/v1/healthz")).StatusCode);
        var document = await anonymous.GetStringAsync("/zenbevio/api/swagger/v1/zenbevio.json");
        // The copy route appearing in the document shows that evvito's controllers are described
        // there, with the XML docs copied in the constructor.
        Assert.Contains("/zenbevio/api/v1/projects/{id}/copy", document);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/zenbevio/api/index.html")).StatusCode);
    }

    [Fact]
    public async Task Create_List_Get_Update_Delete()
    {
        var id = await CreateProject("First");
        // The list is shared with projects from other tests, so the check looks for one matching
        // entry.
        Assert.Contains((await Get(Projects)).Children(), p => (long)p["id"]! == id && (string)p["name"]! == "First");

        var update = await _oem1.PutAsync($"{Projects}/{id}?name=Renamed&orderCode=OC2&customer=C2&description=D2", null);
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var project = await Get($"{Projects}/{id}");
        Assert.Equal("Renamed", (string)project["name"]!);
        Assert.Equal("C2", (string)project["customer"]!);

        Assert.Equal(HttpStatusCode.OK, (await _oem1.DeleteAsync($"{Projects}/{id}")).StatusCode);
        // After a delete the same id answers 404 rather than an empty project.
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.GetAsync($"{Projects}/{id}")).StatusCode);
    }

    /// <summary>A driver with one enum property and one feature, written straight to the database.</summary>
    long AddDriver(long projectId)
    {
        using var scope = fixture.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvviToContext>();
        // The driver is saved on its own first, so the database assigns its Id before the DD info,
        // feature and property rows refer to it.
        var driver = new ProjectDriverInfo { ProjectId = projectId, Xml = "<Driver />" };
        db.ProjectDriverInfo.Add(driver);
        db.SaveChanges();
        db.DDInfo.Add(new DdInfo { ProjectId = projectId, DriverId = driver.Id, Gtin = "4052899000011" });
        db.Feature.Add(new Feature { ProjectId = projectId, DriverId = driver.Id, Name = "dim", PropertiesSet = "dim.mode" });
        // The stored ProgrammingValue "1" is the value whose label is "On", which the copy test
        // reads back as Value.
        db.InternalProperty.Add(new InternalProperty
        {
            ProjectId = projectId, DriverId = driver.Id, Format = Format.EnumValues, ProgrammingValue = "1",
            Info = new DisplayInfo { Name = "dim.mode", DisplayName = "Mode" },
            EnumValue = new EnumPropertyValue { Default = "0", Values = [new() { Value = "0", Label = "Off" }, new() { Value = "1", Label = "On" }] },
        });
        db.SaveChanges();
        return driver.Id;
    }

    [Fact]
    public async Task Copy_TakesOptionsLocationAndDrivers()
    {
        var id = await CreateProject("Original");
        var driverId = AddDriver(id);
        // Options and location are set with plain PUTs whose status isn't checked here. The GETs
        // on the copy below show whether they took effect.
        await _oem1.PutAsync($"{Projects}/{id}/options", Json("""{"singleProgramming":false,"programAs":"slave","reworkKey":"12","verify":true}"""));
        await _oem1.PutAsync($"{Projects}/{id}/location", Json("""{"latitude":48.1,"longitude":11.6,"timeZone":1}"""));

        var response = await _oem1.PostAsync($"{Projects}/{id}/copy?name=Copy", null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var copyId = long.Parse(await response.Content.ReadAsStringAsync());
        // A copy is a new project with its own id, while orderCode and the other fields come from
        // the original.
        Assert.NotEqual(id, copyId);
        Assert.Equal("Copy", (string)(await Get($"{Projects}/{copyId}"))["name"]!);
        Assert.Equal("OC", (string)(await Get($"{Projects}/{copyId}"))["orderCode"]!);
        Assert.Equal("slave", (string)(await Get($"{Projects}/{copyId}/options"))["programAs"]!);
        Assert.Equal(48.1, (double)(await Get($"{Projects}/{copyId}/location"))["latitude"]!);

        using var scope = fixture.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvviToContext>();
        // Single also shows that the copy holds exactly one driver.
        var copiedDriver = db.ProjectDriverInfo.Single(d => d.ProjectId == copyId);
        // The copied driver has a new Id, so the rows below are matched to the copy by that Id and
        // not to the original's.
        Assert.NotEqual(driverId, copiedDriver.Id);
        Assert.Equal("4052899000011", db.DDInfo.Single(d => d.DriverId == copiedDriver.Id).Gtin);
        Assert.Equal("dim", db.Feature.Single(f => f.DriverId == copiedDriver.Id).Name);
        var property = db.InternalProperty.Include(p => p.EnumValue).ThenInclude(e => e.Values).Single(p => p.DriverId == copiedDriver.Id);
        // Value is the enum label "On" for the stored "1", and both enum entries were copied along
        // with it.
        Assert.Equal(("dim.mode", "On", 2), (property.Info.Name, property.Value, property.EnumValue.Values.Count));
        // The original driver still has its one property, so copying duplicates the rows and moves
        // nothing.
        Assert.Single(db.InternalProperty.Where(p => p.DriverId == driverId));
    }

    [Fact]
    public async Task LumInfo_PropertiesOfTheSelectedType_ReadAndWriteTheBlock()
    {
        var id = await CreateProject("LumInfo");
        // AddStoreDriver answers with the new driver's id as its body, which the rows below are
        // attached to.
        var driverId = long.Parse(await (await AddStoreDriver(id, "2")).Content.ReadAsStringAsync());
        using (var scope = fixture.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<EvviToContext>();
            // 202 hex characters make a 101-byte block, the length given to the HexBytes value.
            // With every byte 0xFF the year field reads "OFF" per the first check below.
            var block = new string('F', 202);
            db.InternalProperty.Add(new InternalProperty
            {
                ProjectId = id, DriverId = driverId, Format = Format.EnumValues, ProgrammingValue = "0", Info = new DisplayInfo { Name = "inf.ver" },
                EnumValue = new EnumPropertyValue { Default = "0", Values = [new() { Value = "0", Label = "none" }, new() { Value = "3", Label = "Type 2" }] },
            });
            db.InternalProperty.Add(new InternalProperty
            {
                ProjectId = id, DriverId = driverId, Format = Format.HexBytes, ProgrammingValue = block, Info = new DisplayInfo { Name = "inf.con" },
                HexBytesValue = new HexBytesPropertyValue { Default = block, Lenght = 101 },
            });
            db.SaveChanges();
        }
        var query = $"/zenbevio/api/v1/lumInfos/selected/properties?projectId={id}&driverId={driverId}";
        // Selecting type2 changes which fields the properties route below returns from the block,
        // using the LuminaireInfo-2 names.
        Assert.Equal(HttpStatusCode.OK, (await _oem1.PutAsync($"/zenbevio/api/v1/lumInfos/selected?projectId={id}&driverId={driverId}&type=type2", null)).StatusCode);
        var properties = (await Get(query)).ToDictionary(p => (string)p["info"]!["name"]!);
        Assert.Equal("OFF", (string)properties["LuminaireInfo-2:LuminaireYearOfManufacture"]["value"]!);

        // In this $$ raw string, {{...}} inserts the property ids, while single braces stay
        // literal JSON.
        var patch = await _oem1.PatchAsync(query, Json($$"""
            [{"id":{{properties["LuminaireInfo-2:LuminaireYearOfManufacture"]["id"]}},"info":{"name":"LuminaireInfo-2:LuminaireYearOfManufacture"},"value":"24"},
             {"id":{{properties["LuminaireInfo-2:LuminaireColor"]["id"]}},"info":{"name":"LuminaireInfo-2:LuminaireColor"},"value":"White"},
             {"id":{{properties["LuminaireInfo-2:UseProgrammingDate"]["id"]}},"info":{"name":"LuminaireInfo-2:UseProgrammingDate"},"value":"1"}]
            """));
        var patched = await patch.Content.ReadAsStringAsync();
        // The response body is passed as the message, so a failure shows what the API said.
        Assert.True(patch.StatusCode == HttpStatusCode.OK, patched);
        // An empty messages array means none of the three values was rejected.
        Assert.Empty(JToken.Parse(patched)["messages"]!);
        properties = (await Get(query)).ToDictionary(p => (string)p["info"]!["name"]!);
        Assert.Equal(("24", "White", "1"), ((string)properties["LuminaireInfo-2:LuminaireYearOfManufacture"]["value"]!,
            (string)properties["LuminaireInfo-2:LuminaireColor"]["value"]!, (string)properties["LuminaireInfo-2:UseProgrammingDate"]["value"]!));
    }

    [Fact]
    public void LumInfoManipulator_FieldsAcrossByteBoundaries_ReadAndWritten()
    {
        // A 10-bit field from bit 2 of byte 0, and a 4-bit one from bit 6 of byte 2.
        var manipulator = new LumInfoManipulator(NullLogger<LumInfoManipulator>.Instance);
        // ByteCount 1 with BitCount 2 gives A 10 bits, and B has 4. Bits in a byte count from the
        // most significant end.
        manipulator.Load("""
            <LuminaireInfo><LuminaireInfoData PgmName="LuminaireInfo-2">
              <Property PgmName="A"><Format><Scale Min="0" Max="1023" Default="0" /></Format><MemAddress Byte="0" Bit="2" /><Size ByteCount="1" BitCount="2" /></Property>
              <Property PgmName="B"><Format><Scale Min="0" Max="15" Default="0" /></Format><MemAddress Byte="2" Bit="6" /><Size BitCount="4" /></Property>
            </LuminaireInfoData></LuminaireInfo>
            """, LumInfoType.type2);
        // From A5 C3 7E 81, A takes bits 2 to 7 of 0xA5 (100101) and the top four of 0xC3 (1100),
        // so 1001011100 is 604. B takes the low two bits of 0x7E (10) and the top two of 0x81
        // (10), so 1010 is 10.
        Assert.Equal(["604", "10"], manipulator.ExtractProperties("A5C37E81").Select(p => p.Value));
        var buffer = LumInfoManipulator.HexStringToByteArray("A5C37E81");
        manipulator.SetProperty(buffer, 1, "341");
        manipulator.SetProperty(buffer, 2, "5");
        // The expected bytes match writing 341 (0101010101) into A and 5 (0101) into B. 0xA5
        // becomes 0x95, 0xC3 becomes 0x53, 0x7E becomes 0x7D and 0x81 becomes 0x41, and the bits
        // outside the fields stay as they were.
        Assert.Equal("95537D41", LumInfoManipulator.ByteArray2HexString(buffer));
    }

    [Fact]
    public async Task PfOptions_DefaultThenUpdated()
    {
        var id = await CreateProject("Options");
        // A new project has options before any PUT: master programming, with single programming
        // on.
        var options = await Get($"{Projects}/{id}/options");
        Assert.Equal("master", (string)options["programAs"]!);
        Assert.True((bool)options["singleProgramming"]!);

        var put = await _oem1.PutAsync($"{Projects}/{id}/options", Json("""{"singleProgramming":false,"programAs":"slave","isProtected":true,"reworkKey":"7"}"""));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        options = await Get($"{Projects}/{id}/options");
        Assert.Equal("slave", (string)options["programAs"]!);
        Assert.True((bool)options["isProtected"]!);
        Assert.Equal("7", (string)options["reworkKey"]!);
    }

    [Fact]
    public async Task GeoLocation_SetReturnsMidnightShift_OutOfRangeIs416()
    {
        var id = await CreateProject("Located");
        var put = await _oem1.PutAsync($"{Projects}/{id}/location", Json("""{"latitude":48.1,"longitude":11.6,"timeZone":1}"""));
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        // The PUT answers with the midnight shift as a plain integer, and the GET afterwards must
        // report the same number.
        var shift = int.Parse(await put.Content.ReadAsStringAsync());
        var location = await Get($"{Projects}/{id}/location");
        Assert.Equal(11.6, (double)location["longitude"]!);
        Assert.Equal(shift, (int)location["midnightShift"]!);

        // Latitude 91 lies beyond the 90 degree limit, and the API answers that with 416 rather
        // than 400.
        var outOfRange = await _oem1.PutAsync($"{Projects}/{id}/location", Json("""{"latitude":91,"longitude":0,"timeZone":0}"""));
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, outOfRange.StatusCode);
    }

    [Fact]
    public async Task Branding_FromToken()
    {
        // The brand is read for the caller's key and returned as plain text.
        Assert.Equal("BRAND_OSRAMALPHA", await fixture.Client("oem2-key").GetStringAsync($"{Projects}/getbranding"));
    }

    [Fact]
    public async Task LedModules_AreTheCallersOwn()
    {
        var module = new LedModule { Name = "listed", Type = "Linear", Description = "", DocUrl = "", IsPublished = true };
        // The module is created straight in the LED module store under oem1's key, without going
        // through evvito.
        var id = fixture.LedModules.Client("oem1-key").ModulesApi.CreateLedModule(module);
        Assert.Contains(await Get("/zenbevio/api/v1/ledmodules"), m => (long)m["id"]! == id && (string)m["name"]! == "listed");
        var oem2 = JToken.Parse(await fixture.Client("oem2-key").GetStringAsync("/zenbevio/api/v1/ledmodules"));
        // The same list read with oem2's key leaves oem1's module out, so evvito passes on each
        // caller's own modules.
        Assert.DoesNotContain(oem2, m => (long)m["id"]! == id);
    }

    [Fact]
    public async Task UnknownKey_Is401_OtherOwnersProject_Is404()
    {
        var id = await CreateProject("Private");
        // An unknown key is turned away before any project lookup.
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Client("unknown-key").GetAsync(Projects)).StatusCode);

        var oem2 = fixture.Client("oem2-key");
        // The exact empty list holds only while oem2 owns no project. The custom LED module test
        // deletes its oem2 import for that reason.
        Assert.Equal("[]", (await oem2.GetStringAsync(Projects)).Trim());
        // Another owner's project answers 404 for read and delete alike, the same as an id that
        // doesn't exist, while its owner can still read it.
        Assert.Equal(HttpStatusCode.NotFound, (await oem2.GetAsync($"{Projects}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await oem2.DeleteAsync($"{Projects}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _oem1.GetAsync($"{Projects}/{id}")).StatusCode);
    }

    const string Drivers = "/zenbevio/api/v1/drivers";
    const string Gtin = "4052899000011";

    /// <summary>
    /// Adds the sample driver by its GTIN, with the given firmware and hardware version 1, and
    /// leaves checking the status to the caller.
    /// </summary>
    Task<HttpResponseMessage> AddStoreDriver(long projectId, string fw) => _oem1.PostAsync($"{Drivers}?projectId={projectId}&gtin={Gtin}&fwVersion={fw}&hwVersion=1", null);

    /// <summary>
    /// Sends one multipart file part under the form field name, with the given file name.
    /// </summary>
    static MultipartFormDataContent Upload(string field, byte[] file, string name) => new() { { new ByteArrayContent(file), field, name } };

    /// <summary>Each driver of a project as "gtin/fw/value of da.minlevel".</summary>
    async Task<string[]> DriverSummary(long projectId)
    {
        var result = new List<string>();
        // Costs one properties request for each driver, and fails unless every driver has exactly
        // one da.minlevel property.
        foreach (var driver in await Get($"{Drivers}?projectId={projectId}"))
        {
            var properties = await Get($"{Drivers}/{driver["driverId"]}/properties?projectId={projectId}");
            result.Add($"{driver["gtin"]}/{driver["fwVersion"]}/{properties.Single(p => (string)p["info"]!["name"]! == "da.minlevel")["value"]}");
        }
        return result.ToArray();
    }

    /// <summary>A project with the FW 2 sample driver, its minimum level set to 10, and its production file.</summary>
    async Task<byte[]> ProductionFile(string name)
    {
        var id = await CreateProject(name);
        // The status isn't checked here. The patch that follows fails if no driver came back.
        var driverId = await (await AddStoreDriver(id, "2")).Content.ReadAsStringAsync();
        var patch = await _oem1.PatchAsync($"{Drivers}/{driverId}/namedproperties?projectId={id}", Json("""[{"name":"da.minlevel","value":"10"}]"""));
        Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        // These options are read back by the import test after they have been through a production
        // file.
        await _oem1.PutAsync($"{Projects}/{id}/options", Json("""{"singleProgramming":false,"programAs":"slave","verify":true,"reworkKey":"12","isProtected":true}"""));
        var generate = await _oem1.GetAsync($"{Projects}/{id}/generate");
        // Generating answers with a download id as its body, and the file itself is then fetched
        // by that id.
        var downloadId = await generate.Content.ReadAsStringAsync();
        Assert.True(generate.IsSuccessStatusCode, downloadId);
        return await _oem1.GetByteArrayAsync($"{Projects}/{id}/productionfile?downloadId={downloadId}");
    }

    /// <summary>
    /// The sample ECG description whose GTIN matches Gtin. Tests that change the text search and
    /// replace in it.
    /// </summary>
    static string SampleDd => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "xml", "sdc35d_as.xml"));

    /// <summary>A file as the desktop tools write it with 010: a zip holding the XML encrypted, and for a readback (as 035 saves it) the content types.</summary>
    static byte[] DesktopFile(string entryName, string xml)
    {
        // Each call makes a new temporary directory to hold the zip.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "file");
        selvolix_decoder.CreateZipFile(path);
        selvolix_decoder.UpdateFileAndEncryptInSelvolix(path, entryName, xml);
        // Only a readback entry gets the extra [Content_Types].xml part, written without
        // encryption, with a single default for the "raw" extension.
        if (entryName == "driverdata.raw")
            selvolix_decoder.UpdateFileInSelvolix(path, "[Content_Types].xml", xml_serial_importer.EncodeContentTypes(new() { DefaultsTags = [new("raw", "")] }));
        return File.ReadAllBytes(path);
    }

    async Task<long> Import(byte[] file, string name)
    {
        // The status assert carries the body as its message, so a refused import shows the API's
        // reason.
        var response = await _oem1.PostAsync($"{Projects}/import", Upload("file", file, name));
        Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
        return long.Parse(await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AddDriver_FromFeatureFile()
    {
        var id = await CreateProject("Driver");
        var added = await AddStoreDriver(id, "2");
        Assert.True(added.StatusCode == HttpStatusCode.OK, await added.Content.ReadAsStringAsync());
        var driverId = await added.Content.ReadAsStringAsync();
        // The driver lists only the feature "da", while its stored programming selection below is
        // "da,led".
        Assert.Equal(["da"], (await Get($"{Drivers}/{driverId}/features?projectId={id}")).Select(f => (string)f["name"]!));
        // A selection that names none of the driver's features keeps the stored one.
        await _oem1.PutAsync($"{Drivers}/{driverId}/programmingselection?projectId={id}&features=xyz", null);
        // "xyz" matches no feature, so the earlier selection "da,led" stays in place.
        Assert.Equal("da,led", (string)(await Get($"{Drivers}/{driverId}/programmingselection?projectId={id}"))!);
        var properties = (await Get($"{Drivers}/{driverId}/properties?projectId={id}")).ToDictionary(p => (string)p["info"]!["name"]!, p => (string)p["value"]!);
        Assert.Equal(("1", "254", "700", "1"), (properties["da.minlevel"], properties["da.maxlevel"], properties["led.current"], properties["led.ser"]));
        // A feature id that doesn't exist gives 404 rather than an empty list.
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.GetAsync($"{Drivers}/{driverId}/properties?projectId={id}&featureId=999999")).StatusCode);
        Assert.Equal("Standard", (string)(await Get($"{Drivers}/{driverId}/opmodes/selected?projectId={id}"))["name"]!);
        Assert.Equal([$"{Gtin}/2/1"], await DriverSummary(id));

        // Unknown driver; the same GTIN twice in one project.
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.PostAsync($"{Drivers}?projectId={id}&gtin=4052899999999", null)).StatusCode);
        // FW 3 differs, but the GTIN is already in the project, so the second add is refused with
        // 409.
        Assert.Equal(HttpStatusCode.Conflict, (await AddStoreDriver(id, "3")).StatusCode);
    }

    [Fact]
    public async Task ProjectWithoutDrivers_IsInvalid_AndNotGenerated()
    {
        var id = await CreateProject("Empty");
        // Verifying reports a missing driver as a single named message, and the 404 from generate
        // shows that an invalid project yields no file.
        var summary = await Get($"{Projects}/{id}/verify");
        Assert.False((bool)summary["isValid"]!);
        Assert.Equal("Missing driver", (string)summary["messages"]!.Single()["name"]!);
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.GetAsync($"{Projects}/{id}/generate")).StatusCode);
    }

    [Fact]
    public async Task ValueOutOfRange_IsReportedWithTheRange()
    {
        var id = await CreateProject("Range");
        var driverId = await (await AddStoreDriver(id, "2")).Content.ReadAsStringAsync();
        var patch = await _oem1.PatchAsync($"{Drivers}/{driverId}/namedproperties?projectId={id}", Json("""[{"name":"da.minlevel","value":"300"}]"""));
        var summary = JToken.Parse(await patch.Content.ReadAsStringAsync());
        // 300 is above the maximum of 254, and the message quotes the range, 1 to 254.
        Assert.Contains("Value is not in min max range (Min: 1, max: 254).", summary["messages"]!.Select(m => (string)m["description"]!));
    }

    [Fact]
    public void RegistryImport_InstanceAfterALetter_SerialAlsoInTheJson()
    {
        // The file's own example key "al.Y15" names instance 15.
        Assert.Equal(15, DriverRegistryImport.ExtractDDPropertiesFromJson(new() { ["al.Y15"] = "1" }).Single().Instance);
        // A serial number sent in the json properties, then the file's DALI serial: the second replaces the first.
        var property = XElement.Parse("""<Property PgmName="Bank0:SerialNumber"><Format><Scale Default="0" /></Format></Property>""");
        var dd = new Dictionary<string, XElement> { ["Bank0:SerialNumber"] = property };
        DriverRegistryImport.MergePropertyValue(dd, new() { Name = "Bank0:SerialNumber", Value = "11" });
        // MergePropertyValue returns true for the second value, and the SetValue attribute on
        // Scale then holds "22".
        Assert.True(DriverRegistryImport.MergePropertyValue(dd, new() { Name = "Bank0:SerialNumber", Value = "22" }));
        Assert.Equal("22", property.Descendants("Scale").Single().Attribute("SetValue")!.Value);
    }

    [Fact]
    public void ValidationRules_PartnerPropertyMissing_ReportNothing()
    {
        static InternalProperty Property(string name, string value) => new() { Info = new DisplayInfo { Name = name }, ProgrammingValue = value };
        var store = new DiagnosticMessageStore();
        // Each rule gets one property of its pair, and no message shows that a missing partner
        // isn't treated as an error.
        new TuningFactorRule().Validate(store, new([Property("tf.en", "0")], [], []));
        new SoftSwitchOffRule().Validate(store, new([Property("sso.ti", "0")], [], []));
        Assert.Empty(store.GetValidationResult().Messages);
    }

    [Fact]
    public void TW_SerialAndInputChangedWithTheModuleKept_InitAndRecalculate_LedFeatureOff_NoModuleNeeded()
    {
        var detector = new TWChangeDetector();
        detector.CheckForTWRelatedChanges("led.ser", "1", "2");
        detector.CheckForTWRelatedChanges("cur.0", "300", "350");
        // A change to led.ser together with one to cur.0 gives the combined InitAndRecalculate
        // handling.
        Assert.Equal(TWChangeDetector.ChangeType.InitAndRecalculate, detector.TWHandling);

        var store = new DiagnosticMessageStore();
        var ledId = new InternalProperty { Info = new DisplayInfo { Name = "led.id" }, ProgrammingValue = "0", Format = Format.Scale };
        // The led feature isn't being programmed, so led.id at 0 draws no message even though the
        // mode's feature set names led.
        new TWRule().Validate(store, new([ledId], [], [new Feature { Name = "led", Programming = false }], new OperatingMode { FeatureSet = "cur,led" }));
        Assert.Empty(store.GetValidationResult().Messages);
    }

    [Fact]
    public void AstroDimSaving_TimeBasedWithNineTimes_CountsTheWholeNight()
    {
        // Half the light all night long saves half, whatever the switch times.
        string[] times = ["00:30", "01:00", "01:30", "02:00", "02:30", "03:00", "03:30", "04:00", "04:30"];
        double[] levels = [50, 50, 50, 50, 50, 50, 50, 50, 50, 50, 0];
        // Every level except the last is 50, so the expected saving of 50 holds for any switch
        // times at this location.
        Assert.Equal(50m, AstroDimSavingCalculator.CalculateSaving(true, times, levels, 48.1, 11.6, 1));
    }

    [Fact]
    public void ReportStyler_TimeZoneWithoutValue_NoLuminaireInfo()
    {
        var timeZone = new ReportValue("Time zone", null, "", "ast.ts");
        var context = new StylerContext([]);
        ReportStyler.StyleFeature("ast", [timeZone], context);
        // A time zone with no value is shown as "Invalid".
        Assert.Equal("Invalid", timeZone.Value);
        var oemId = new ReportValue("OEM id", "1234", "", "inf.oemid");
        ReportStyler.StyleFeature("inf", [oemId], context);
        // An inf value passes through unchanged when the context holds no luminaire info.
        Assert.Equal("1234", oemId.Value);
    }

    [Fact]
    public async Task ProductionFile_ImportAndReport()
    {
        var pf = await ProductionFile("Exported");
        // The project takes the file name without its extension, here "Imported".
        var id = await Import(pf, "Imported.osrtup");
        Assert.Equal("Imported", (string)(await Get($"{Projects}/{id}"))["name"]!);
        Assert.Equal([$"{Gtin}/2/10"], await DriverSummary(id));
        Assert.True((bool)(await Get($"{Projects}/{id}/verify"))["isValid"]!);
        var options = await Get($"{Projects}/{id}/options");
        // The tuple compares all five options set by the ProductionFile helper, so the import
        // keeps each of them.
        Assert.Equal(("slave", true, false, "12", true), ((string)options["programAs"]!, (bool)options["verify"]!, (bool)options["singleProgramming"]!,
            (string)options["reworkKey"]!, (bool)options["isProtected"]!));

        var report = await _oem1.PostAsync($"{Projects}/reportfrompf", Upload("pf", pf, "Exported.osrtup"));
        var text = await report.Content.ReadAsStringAsync();
        Assert.True(report.StatusCode == HttpStatusCode.OK, text);
        // A report built straight from the production file names the sample driver, SDC35D.
        Assert.Contains("SDC35D", text);

        var broken = await _oem1.PostAsync($"{Projects}/import", Upload("file", "not a zip"u8.ToArray(), "Broken.osrtup"));
        // Bytes that aren't a zip are refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        // A driver the store does not support is refused by an import, not by a report.
        string Luminaire(string dd) => $"<LuminaireDescription><MetaData /><ECGDescriptions>{dd}</ECGDescriptions></LuminaireDescription>";
        var unknown = DesktopFile("LuminarieProductionV4.xml", Luminaire(SampleDd.Replace(Gtin, "4052899999999")));
        // With its GTIN changed the file still parses, but the import refuses it with 400 while a
        // report from the same file answers 200.
        Assert.Equal(HttpStatusCode.BadRequest, (await _oem1.PostAsync($"{Projects}/import", Upload("file", unknown, "Unknown.osrtup"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _oem1.PostAsync($"{Projects}/reportfrompf", Upload("pf", unknown, "Unknown.osrtup"))).StatusCode);
        // A desktop-written file imports its driver with the default minimum level of 1, since the
        // sample description sets no value for it.
        Assert.Equal([$"{Gtin}/2/1"], await DriverSummary(await Import(DesktopFile("LuminarieProductionV4.xml", Luminaire(SampleDd)), "Desktop.osrtup")));
    }

    [Fact]
    public async Task ProductionFile_ImportTakesItsCustomLedModuleIntoTheImportersStore()
    {
        var module = new LedModule { Name = "Custom", Type = "Linear", Description = "", DocUrl = "" };
        // The module belongs to oem1 in the LED module store, and the import below is made by
        // oem2.
        var moduleId = fixture.LedModules.Client("oem1-key").ModulesApi.CreateLedModule(module);
        // The ECG description as the generator writes it for led.id naming oem1's module.
        var dd = SampleDd.Replace("""<Scale Min="0" Max="65534" Default="0" />""", $"""<Scale Min="0" Max="1000000" Default="0" SetValue="{moduleId}" />""")
            .Replace("</ECGDescription>", $"""<LEDModule Name="Custom" ID="{moduleId}" Type="Linear" /></ECGDescription>""");
        var pf = DesktopFile("LuminarieProductionV4.xml", $"<LuminaireDescription><MetaData /><ECGDescriptions>{dd}</ECGDescriptions></LuminaireDescription>");

        var oem2 = fixture.Client("oem2-key");
        var response = await oem2.PostAsync($"{Projects}/import", Upload("file", pf, "Module.osrtup"));
        var id = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.Created, id);
        var driverId = JToken.Parse(await oem2.GetStringAsync($"{Drivers}?projectId={id}")).Single()["driverId"];
        var properties = JToken.Parse(await oem2.GetStringAsync($"{Drivers}/{driverId}/properties?projectId={id}"));
        var ledId = long.Parse((string)properties.Single(p => (string)p["info"]!["name"]! == "led.id")["value"]!);
        // The imported led.id no longer points at oem1's module, and the check below finds a
        // module named "Custom" under that id for oem2.
        Assert.NotEqual(moduleId, ledId);
        Assert.Equal("Custom", fixture.LedModules.Client("oem2-key").ModulesApi.GetModule(ledId).Name);
        // Removing the project keeps oem2's project list empty, which the unknown-key test checks
        // exactly.
        await oem2.DeleteAsync($"{Projects}/{id}");
    }

    [Fact]
    public async Task Family_ConvertsToNewerGeneration_CheckAndRefusals()
    {
        var pf = await ProductionFile("Family");
        // driverInfos lists each target driver as "gtin,fw,hw", so this asks for the same GTIN and
        // hardware on firmware 3.
        var converted = await _oem1.PostAsync($"/zenbevio/api/v1/family/multidriver?driverInfos={Gtin},3,1", Upload("prodFile", pf, "file.osrtup"));
        var convertedFile = await converted.Content.ReadAsByteArrayAsync();
        Assert.True(converted.StatusCode == HttpStatusCode.OK, System.Text.Encoding.UTF8.GetString(convertedFile));
        // The minimum level of 10 set in the source file is still there after conversion to FW 3.
        Assert.Equal([$"{Gtin}/3/10"], await DriverSummary(await Import(convertedFile, "Converted.osrtup")));

        var check = await _oem1.PostAsync($"/zenbevio/api/v1/family/check?gtin={Gtin}&fwVersion=3&hwVersion=1", Upload("prodFile", pf, "file.osrtup"));
        Assert.True((bool)JToken.Parse(await check.Content.ReadAsStringAsync())["isValid"]!);

        // A lower generation, and more drivers than the file holds.
        var back = await _oem1.PostAsync($"/zenbevio/api/v1/family/check?gtin={Gtin}&fwVersion=2&hwVersion=1", Upload("prodFile", convertedFile, "file.osrtup"));
        // Checking the converted FW 3 file against the lower FW 2 answers 404.
        Assert.Equal(HttpStatusCode.NotFound, back.StatusCode);
        var two = await _oem1.PostAsync($"/zenbevio/api/v1/family/multidriver?driverInfos={Gtin},3,1;{Gtin},2,1", Upload("prodFile", pf, "file.osrtup"));
        // Two targets separated by ";" for a file that holds one driver also answer 404.
        Assert.Equal(HttpStatusCode.NotFound, two.StatusCode);
    }

    [Fact]
    public async Task Family_ConvertsToOtherHardware_KeepsTheLuminaireName()
    {
        var pf = await ProductionFile("Family HW");
        var converted = await _oem1.PostAsync($"/zenbevio/api/v1/family/multidriver?driverInfos={Gtin},2,2", Upload("prodFile", pf, "file.osrtup"));
        var file = await converted.Content.ReadAsByteArrayAsync();
        Assert.True(converted.StatusCode == HttpStatusCode.OK, System.Text.Encoding.UTF8.GetString(file));
        var driver = (await Get($"{Drivers}?projectId={await Import(file, "Converted.osrtup")}")).Single();
        // Hardware version 2 of the same GTIN has the basic code OUT75.
        Assert.Equal(("OUT75", "2"), ((string)driver["basicCode"]!, (string)driver["hwVersion"]!));

        using var package = System.IO.Packaging.Package.Open(new MemoryStream(file));
        // The luminaire part is decrypted with the app's own cryptography service to read the
        // metadata inside.
        using var xml = fixture.App.Services.GetRequiredService<ICryptographyService>().Decrypt(package.GetPart(new Uri("/LuminarieProductionV4.xml", UriKind.Relative)).GetStream());
        // XDocument.Load reads from the stream's current position, so the stream is rewound first.
        xml.Position = 0;
        Assert.Equal("Family HW", System.Xml.Linq.XDocument.Load(xml).Root!.Element("MetaData")!.Element("LuminaireName")!.Value);
    }

    [Fact]
    public void Family_DesktopConversionThatFails_ReportsWhatStandsInTheWayOfTheTarget()
    {
        // A driver with a feature that the newer generation lacks, in a file on disk as 007 reads it.
        var dd = SampleDd.Replace("</SubDevices>", """<SubDevice PgmName="XYZ"><Property PgmName="Level" Programming="true"><Format><Scale Min="0" Max="9" Default="0" /></Format></Property></SubDevice></SubDevices>""")
            .Replace("Features=\"da\"", "Features=\"da,xyz\"");
        var xml = $"""<LuminaireDescription Version="4"><MetaData><LuminaireName>Desk</LuminaireName></MetaData><ECGDescriptions>{dd}</ECGDescriptions></LuminaireDescription>""";
        var source = LuminaireDescriptionData.Decode(xml);
        source.FilePath = Path.GetTempFileName();
        // The family conversion below reads the source from this path, so the file is written
        // before the call and deleted after it.
        File.WriteAllBytes(source.FilePath, DesktopFile("LuminarieProductionV4.xml", xml));
        // evvito on a port of its own, where 007 reaches it over HTTP with the key from TUNERCLOUD_APIKEY.
        using var server = fixture.App.WithWebHostBuilder(_ => { });
        // Port 0 lets the system choose a free port. The real address is read from the server once
        // it has started.
        server.UseKestrel(0);
        server.StartServer();
        Environment.SetEnvironmentVariable("TUNERCLOUD_APIKEY", "oem1-key");
        // FamilyProgrammingCloud is a library client that reaches evvito over HTTP and sends the
        // key set in TUNERCLOUD_APIKEY just above.
        var cloud = new FamilyProgrammingCloud(30);
        cloud.ChangeBaseUrl(server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

        var result = cloud.FamilyProgrammingSearchAndMap(source, [new EcgIdentification(4052899000011, 3, 1)], out _, out var errors);
        File.Delete(source.FilePath);
        // The conversion fails and the errors name the feature the target driver lacks.
        Assert.Equal(FamilyProgrammingResult.ConversionFailed, result);
        Assert.Contains("Driver feature xyz is not supported by the selected driver.", errors.messages.Select(m => m.description));
    }

    [Fact]
    public async Task Readback_ImportsAndCopiesIntoProductionFile()
    {
        // Bank 1 of the sample driver as the DALI readback (030) reads it: minimum level 42 at byte 24.
        var bank1 = Enumerable.Repeat((byte)0xFF, 32).ToArray();
        // The summary checks only da.minlevel, so the test turns on byte 24 of bank 1 being read
        // as 42.
        new byte[] { 42, 254, 0, 0, 0x02, 0xBC }.CopyTo(bank1, 24);
        var readback = new ReadbackFormat("DALI");
        readback.Interface.Header = new ReadbackHeader(Gtin, "2", "1");
        readback.Interface.Data = [new(0, null, 1, null, Convert.ToHexString(bank1))];
        var raw = DesktopFile("driverdata.raw", readback.GetXmlCode());
        // The data imports with firmware 2 and a minimum level of 42 under a .osrtur file name.
        Assert.Equal([$"{Gtin}/2/42"], await DriverSummary(await Import(raw, "read.osrtur")));

        // copyfromdriver turns the readback into a production file, and importing that file gives
        // the same summary.
        var copy = await _oem1.PostAsync($"{Projects}/copyfromdriver", Upload("pf", raw, "read.osrtur"));
        var file = await copy.Content.ReadAsByteArrayAsync();
        Assert.True(copy.StatusCode == HttpStatusCode.OK, System.Text.Encoding.UTF8.GetString(file));
        Assert.Equal([$"{Gtin}/2/42"], await DriverSummary(await Import(file, "Copy.osrtup")));

        // The same bytes under a .osrtup name answer 422, so the file name's extension decides
        // whether the upload is taken as a readback.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await _oem1.PostAsync($"{Projects}/copyfromdriver", Upload("pf", raw, "read.osrtup"))).StatusCode);
    }

    [Fact]
    public void DriverInfoExtractor_InstancesSwitchesPermissions_NonXmlGivesNoMetaData()
    {
        var extractor = new DriverInfoExtractor();
        extractor.Load("""
            <ECGDescription><MetaData><GTIN>1</GTIN><FW_Major>4</FW_Major><InterfaceType>DALI-2</InterfaceType><InterfaceType>NFC</InterfaceType></MetaData>
            <Features><Feature Name="dim" Properties="dim.level,dim.mode" MappingType="7" /></Features>
            <SubDevices><SubDevice PgmName="DIM" Name="dim">
              <Property PgmName="DIM:Level" Name="dim.level"><Format><Scale Instance="0" Default="1" SetValue="5" /><Scale Instance="1" Default="2" /></Format></Property>
              <Property PgmName="MSK:MasterPwd" Name="key.mp"><Format><Scale Type="xsd:MSKPassword" Default="0x000000FF" /></Format></Property>
              <Property PgmName="DIM:Mode" Name="dim.mode"><Format><EnumValues Default="1"><EnumValue Value="0" Label="Off" /><EnumValue Value="1" Label="On" /></EnumValues></Format></Property>
            </SubDevice></SubDevices>
            <OperatingModes><Mode Name="A" Features="dim"><Setting Ref="Bank1:Op" Value="1" /><Setting Ref="dim.mode" Value="0" /></Mode>
              <Mode Name="B" Active="true"><Setting Ref="Bank1:Op" Value="2" /></Mode></OperatingModes>
            <Permissions><PermW Value="3">Dimming</PermW></Permissions></ECGDescription>
            """);
        // Repeated InterfaceType elements are joined with commas in document order.
        Assert.Equal(("1", "4", "DALI-2,NFC"), (extractor.MetaData.Gtin, extractor.MetaData.FwVersion, extractor.MetaData.InterfaceType));
        Assert.Equal("7", extractor.Features.Single().MappingType);
        // Each Scale instance becomes its own property, named with _0 and _1. A SetValue (5) wins
        // over the Default (1), and hex 0x000000FF becomes 255.
        Assert.Equal(["dim.level_0=5@DIM:Level", "dim.level_1=2@DIM:Level", "key.mp=255@MSK:MasterPwd", "dim.mode=1@DIM:Mode"], extractor.Properties.Select(p => $"{p.Info.Name}={p.ProgrammingValue}@{p.MappedElement}"));
        // ValuesSet joins a mode's Settings as "ref=value" separated by ";", and a mode without
        // Features has an empty feature set.
        Assert.Equal(["A|Bank1:Op=1;dim.mode=0|dim", "B|Bank1:Op=2|"], extractor.OperatingModes.Select(m => $"{m.Name}|{m.ValuesSet}|{m.FeatureSet}"));
        // The active mode gives the switch its value; a setting of a property is no switch.
        Assert.Equal(("Bank1:Op", "2"), (extractor.Switches.Single().Name, extractor.Switches.Single().Value));
        // The permission takes its bit index from the Value attribute and its name from the
        // element text.
        Assert.Equal(("Dimming", 3), (extractor.Permissions.Single().Name, extractor.Permissions.Single().BitIndex));

        extractor.Load("not xml");
        // Loading text that isn't XML leaves MetaData null, so nothing from the earlier Load
        // remains.
        Assert.Null(extractor.MetaData);
    }
}
