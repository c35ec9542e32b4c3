using System.Net;
using evvito.Database;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.SecurityService;
using evvito.Services.SecurityService.Contracts;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace BackEnd.Tests.Evvito;

/// <summary>
/// evvito on a fresh PostgreSQL database made by its migrations (server from db_connection_string,
/// default 127.0.0.1 postgres/postgres), signing in through the auth stand-in hosted in-process;
/// its DD store client reaches 005 DDStoreApi on the sample data, and its converter client the
/// ddf2ff stand-in, both in-process (the data folder is shared with the DD store tests).
/// </summary>
public sealed class EvvitoFixture : IDisposable
{
    readonly WebApplicationFactory<AuthService.Program> _auth = new();
    readonly WebApplicationFactory<Ddf2FfConverter.Program> _ddf2ff = new();
    readonly WebApplicationFactory<DDStoreApi.Program> _store;
    readonly string _adminConnection;
    readonly string _database = "evvito_test_" + Guid.NewGuid().ToString("N")[..8];
    public readonly WebApplicationFactory<evvito.Program> App;

    public EvvitoFixture()
    {
        var server = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("db_connection_string")
            ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres");
        server.Database = "postgres";
        _adminConnection = server.ConnectionString;
        server.Database = _database;
        Environment.SetEnvironmentVariable("db_connection_string", server.ConnectionString);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("VARIANT")))
            Environment.SetEnvironmentVariable("VARIANT", "local");

        // SwaggerCommon reads the entry assembly's XML docs, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "evvito.xml"), Path.Combine(AppContext.BaseDirectory, "testhost.xml"), true);
        BackEnd.Tests.DDStore.DDStoreFixture.CopySampleData();
        _store = new WebApplicationFactory<DDStoreApi.Program>().WithWebHostBuilder(b => b.ConfigureServices(s =>
            s.AddHttpClient<DDStoreApi.Services.SecurityService.Contracts.IAuthServiceClient, DDStoreApi.Services.SecurityService.AuthServiceClient>()
                .ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler())));
        App = new WebApplicationFactory<evvito.Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            s.AddHttpClient<IAuthServiceClient, AuthServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler());
            s.AddHttpClient<IDDStoreClient, DDStoreClient>().ConfigurePrimaryHttpMessageHandler(() => _store.Server.CreateHandler());
            s.AddHttpClient<IDDf2FFServiceClient, DDf2FFServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _ddf2ff.Server.CreateHandler());
        }));
        using var scope = App.Services.CreateScope();
        scope.ServiceProvider.GetRequiredService<EvviToContext>().Database.Migrate();
    }

    public HttpClient Client(string apiKey)
    {
        var client = App.CreateClient();
        client.DefaultRequestHeaders.Add("X-API-KEY", apiKey);
        return client;
    }

    public void Dispose()
    {
        App.Dispose();
        _store.Dispose();
        _ddf2ff.Dispose();
        _auth.Dispose();
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(_adminConnection);
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}

[Collection("DD store data")]
public class EvvitoTests(EvvitoFixture fixture) : IClassFixture<EvvitoFixture>
{
    const string Projects = "/zenbevio/api/v1/projects";
    readonly HttpClient _oem1 = fixture.Client("oem1-key");

    async Task<long> CreateProject(string name)
    {
        var response = await _oem1.PostAsync($"{Projects}?name={name}&orderCode=OC&customer=Cust&description=Desc", null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return long.Parse(await response.Content.ReadAsStringAsync());
    }

    async Task<JToken> Get(string url)
    {
        var response = await _oem1.GetAsync(url);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    static StringContent Json(string json) => new(json, System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public async Task Healthz_And_Swagger_Answer()
    {
        var anonymous = fixture.App.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/zenbevio/api/v1/healthz")).StatusCode);
        var document = await anonymous.GetStringAsync("/zenbevio/api/swagger/v1/zenbevio.json");
        Assert.Contains("/zenbevio/api/v1/projects/{id}/copy", document);
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("/zenbevio/api/index.html")).StatusCode);
    }

    [Fact]
    public async Task Create_List_Get_Update_Delete()
    {
        var id = await CreateProject("First");
        Assert.Contains((await Get(Projects)).Children(), p => (long)p["id"]! == id && (string)p["name"]! == "First");

        var update = await _oem1.PutAsync($"{Projects}/{id}?name=Renamed&orderCode=OC2&customer=C2&description=D2", null);
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var project = await Get($"{Projects}/{id}");
        Assert.Equal("Renamed", (string)project["name"]!);
        Assert.Equal("C2", (string)project["customer"]!);

        Assert.Equal(HttpStatusCode.OK, (await _oem1.DeleteAsync($"{Projects}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.GetAsync($"{Projects}/{id}")).StatusCode);
    }

    /// <summary>A driver with one enum property and one feature, written straight to the database.</summary>
    long AddDriver(long projectId)
    {
        using var scope = fixture.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvviToContext>();
        var driver = new ProjectDriverInfo { ProjectId = projectId, Xml = "<Driver />" };
        db.ProjectDriverInfo.Add(driver);
        db.SaveChanges();
        db.DDInfo.Add(new DdInfo { ProjectId = projectId, DriverId = driver.Id, Gtin = "4052899000011" });
        db.Feature.Add(new Feature { ProjectId = projectId, DriverId = driver.Id, Name = "dim", PropertiesSet = "dim.mode" });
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
        await _oem1.PutAsync($"{Projects}/{id}/options", Json("""{"singleProgramming":false,"programAs":"slave","reworkKey":"12","verify":true}"""));
        await _oem1.PutAsync($"{Projects}/{id}/location", Json("""{"latitude":48.1,"longitude":11.6,"timeZone":1}"""));

        var response = await _oem1.PostAsync($"{Projects}/{id}/copy?name=Copy", null);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var copyId = long.Parse(await response.Content.ReadAsStringAsync());
        Assert.NotEqual(id, copyId);
        Assert.Equal("Copy", (string)(await Get($"{Projects}/{copyId}"))["name"]!);
        Assert.Equal("OC", (string)(await Get($"{Projects}/{copyId}"))["orderCode"]!);
        Assert.Equal("slave", (string)(await Get($"{Projects}/{copyId}/options"))["programAs"]!);
        Assert.Equal(48.1, (double)(await Get($"{Projects}/{copyId}/location"))["latitude"]!);

        using var scope = fixture.App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<EvviToContext>();
        var copiedDriver = db.ProjectDriverInfo.Single(d => d.ProjectId == copyId);
        Assert.NotEqual(driverId, copiedDriver.Id);
        Assert.Equal("4052899000011", db.DDInfo.Single(d => d.DriverId == copiedDriver.Id).Gtin);
        Assert.Equal("dim", db.Feature.Single(f => f.DriverId == copiedDriver.Id).Name);
        var property = db.InternalProperty.Include(p => p.EnumValue).ThenInclude(e => e.Values).Single(p => p.DriverId == copiedDriver.Id);
        Assert.Equal(("dim.mode", "On", 2), (property.Info.Name, property.Value, property.EnumValue.Values.Count));
        Assert.Single(db.InternalProperty.Where(p => p.DriverId == driverId));
    }

    [Fact]
    public async Task PfOptions_DefaultThenUpdated()
    {
        var id = await CreateProject("Options");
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
        var shift = int.Parse(await put.Content.ReadAsStringAsync());
        var location = await Get($"{Projects}/{id}/location");
        Assert.Equal(11.6, (double)location["longitude"]!);
        Assert.Equal(shift, (int)location["midnightShift"]!);

        var outOfRange = await _oem1.PutAsync($"{Projects}/{id}/location", Json("""{"latitude":91,"longitude":0,"timeZone":0}"""));
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, outOfRange.StatusCode);
    }

    [Fact]
    public async Task Branding_FromToken()
    {
        Assert.Equal("BRAND_OSRAMALPHA", await fixture.Client("oem2-key").GetStringAsync($"{Projects}/getbranding"));
    }

    [Fact]
    public async Task UnknownKey_Is401_OtherOwnersProject_Is404()
    {
        var id = await CreateProject("Private");
        Assert.Equal(HttpStatusCode.Unauthorized, (await fixture.Client("unknown-key").GetAsync(Projects)).StatusCode);

        var oem2 = fixture.Client("oem2-key");
        Assert.Equal("[]", (await oem2.GetStringAsync(Projects)).Trim());
        Assert.Equal(HttpStatusCode.NotFound, (await oem2.GetAsync($"{Projects}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await oem2.DeleteAsync($"{Projects}/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _oem1.GetAsync($"{Projects}/{id}")).StatusCode);
    }

    const string Drivers = "/zenbevio/api/v1/drivers";
    const string Gtin = "4052899000011";

    Task<HttpResponseMessage> AddStoreDriver(long projectId, string fw) => _oem1.PostAsync($"{Drivers}?projectId={projectId}&gtin={Gtin}&fwVersion={fw}&hwVersion=1", null);

    static MultipartFormDataContent Upload(string field, byte[] file, string name) => new() { { new ByteArrayContent(file), field, name } };

    /// <summary>Each driver of a project as "gtin/fw/value of da.minlevel".</summary>
    async Task<string[]> DriverSummary(long projectId)
    {
        var result = new List<string>();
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
        var driverId = await (await AddStoreDriver(id, "2")).Content.ReadAsStringAsync();
        var patch = await _oem1.PatchAsync($"{Drivers}/{driverId}/namedproperties?projectId={id}", Json("""[{"name":"da.minlevel","value":"10"}]"""));
        Assert.Equal(HttpStatusCode.OK, patch.StatusCode);
        await _oem1.PutAsync($"{Projects}/{id}/options", Json("""{"singleProgramming":false,"programAs":"slave","verify":true,"reworkKey":"12","isProtected":true}"""));
        var generate = await _oem1.GetAsync($"{Projects}/{id}/generate");
        var downloadId = await generate.Content.ReadAsStringAsync();
        Assert.True(generate.IsSuccessStatusCode, downloadId);
        return await _oem1.GetByteArrayAsync($"{Projects}/{id}/productionfile?downloadId={downloadId}");
    }

    static string SampleDd => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "xml", "sdc35d_as.xml"));

    /// <summary>A package holding one part, the XML encrypted as evvito encrypts it.</summary>
    byte[] Pack(string partName, string xml)
    {
        var file = new MemoryStream();
        using (var package = System.IO.Packaging.Package.Open(file, FileMode.Create))
        {
            using var encrypted = fixture.App.Services.GetRequiredService<ICryptographyService>().Encrypt(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));
            using var partStream = package.CreatePart(new Uri("/" + partName, UriKind.Relative), "").GetStream();
            encrypted.CopyTo(partStream);
        }
        return file.ToArray();
    }

    async Task<long> Import(byte[] file, string name)
    {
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
        Assert.Equal(["da"], (await Get($"{Drivers}/{driverId}/features?projectId={id}")).Select(f => (string)f["name"]!));
        var properties = (await Get($"{Drivers}/{driverId}/properties?projectId={id}")).ToDictionary(p => (string)p["info"]!["name"]!, p => (string)p["value"]!);
        Assert.Equal(("1", "254", "700", "1"), (properties["da.minlevel"], properties["da.maxlevel"], properties["led.current"], properties["led.ser"]));
        Assert.Equal("Standard", (string)(await Get($"{Drivers}/{driverId}/opmodes/selected?projectId={id}"))["name"]!);
        Assert.Equal([$"{Gtin}/2/1"], await DriverSummary(id));

        // Unknown driver; the same GTIN twice in one project.
        Assert.Equal(HttpStatusCode.NotFound, (await _oem1.PostAsync($"{Drivers}?projectId={id}&gtin=4052899999999", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await AddStoreDriver(id, "3")).StatusCode);
    }

    [Fact]
    public async Task ProductionFile_ImportAndReport()
    {
        var pf = await ProductionFile("Exported");
        var id = await Import(pf, "Imported.osrtup");
        Assert.Equal("Imported", (string)(await Get($"{Projects}/{id}"))["name"]!);
        Assert.Equal([$"{Gtin}/2/10"], await DriverSummary(id));
        var options = await Get($"{Projects}/{id}/options");
        Assert.Equal(("slave", true, false, "12", true), ((string)options["programAs"]!, (bool)options["verify"]!, (bool)options["singleProgramming"]!,
            (string)options["reworkKey"]!, (bool)options["isProtected"]!));

        var report = await _oem1.PostAsync($"{Projects}/reportfrompf", Upload("pf", pf, "Exported.osrtup"));
        var text = await report.Content.ReadAsStringAsync();
        Assert.True(report.StatusCode == HttpStatusCode.OK, text);
        Assert.Contains("SDC35D", text);

        var broken = await _oem1.PostAsync($"{Projects}/import", Upload("file", "not a zip"u8.ToArray(), "Broken.osrtup"));
        Assert.Equal(HttpStatusCode.BadRequest, broken.StatusCode);
        // A driver the store does not support is refused by an import, not by a report.
        var unknown = Pack("LuminarieProductionV4.xml", $"<LuminaireDescription><MetaData /><ECGDescriptions>{SampleDd.Replace(Gtin, "4052899999999")}</ECGDescriptions></LuminaireDescription>");
        Assert.Equal(HttpStatusCode.BadRequest, (await _oem1.PostAsync($"{Projects}/import", Upload("file", unknown, "Unknown.osrtup"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _oem1.PostAsync($"{Projects}/reportfrompf", Upload("pf", unknown, "Unknown.osrtup"))).StatusCode);
    }

    [Fact]
    public async Task Family_ConvertsToNewerGeneration_CheckAndRefusals()
    {
        var pf = await ProductionFile("Family");
        var converted = await _oem1.PostAsync($"/zenbevio/api/v1/family/multidriver?driverInfos={Gtin},3,1", Upload("prodFile", pf, "file.osrtup"));
        var convertedFile = await converted.Content.ReadAsByteArrayAsync();
        Assert.True(converted.StatusCode == HttpStatusCode.OK, System.Text.Encoding.UTF8.GetString(convertedFile));
        Assert.Equal([$"{Gtin}/3/10"], await DriverSummary(await Import(convertedFile, "Converted.osrtup")));

        var check = await _oem1.PostAsync($"/zenbevio/api/v1/family/check?gtin={Gtin}&fwVersion=3&hwVersion=1", Upload("prodFile", pf, "file.osrtup"));
        Assert.True((bool)JToken.Parse(await check.Content.ReadAsStringAsync())["isValid"]!);

        // A lower generation, and more drivers than the file holds.
        var back = await _oem1.PostAsync($"/zenbevio/api/v1/family/check?gtin={Gtin}&fwVersion=2&hwVersion=1", Upload("prodFile", convertedFile, "file.osrtup"));
        Assert.Equal(HttpStatusCode.NotFound, back.StatusCode);
        var two = await _oem1.PostAsync($"/zenbevio/api/v1/family/multidriver?driverInfos={Gtin},3,1;{Gtin},2,1", Upload("prodFile", pf, "file.osrtup"));
        Assert.Equal(HttpStatusCode.NotFound, two.StatusCode);
    }

    [Fact]
    public async Task CopyFromDriver_TurnsReadbackIntoProductionFile()
    {
        var dd = SampleDd
            .Replace("""<Scale Min="1" Max="254" Default="1" />""", """<Scale Min="1" Max="254" Default="1" SetValue="42" />""")
            .Replace("""<Mode Name="Standard" />""", """<Mode Name="Standard" Features="da" />""");
        var raw = Pack("driverdata.raw", dd);
        var copy = await _oem1.PostAsync($"{Projects}/copyfromdriver", Upload("pf", raw, "read.osrtur"));
        var file = await copy.Content.ReadAsByteArrayAsync();
        Assert.True(copy.StatusCode == HttpStatusCode.OK, System.Text.Encoding.UTF8.GetString(file));
        Assert.Equal([$"{Gtin}/2/42"], await DriverSummary(await Import(file, "Copy.osrtup")));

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
        Assert.Equal(("1", "4", "DALI-2,NFC"), (extractor.MetaData.Gtin, extractor.MetaData.FwVersion, extractor.MetaData.InterfaceType));
        Assert.Equal("7", extractor.Features.Single().MappingType);
        Assert.Equal(["dim.level_0=5@DIM:Level", "dim.level_1=2@DIM:Level", "key.mp=255@MSK:MasterPwd", "dim.mode=1@DIM:Mode"], extractor.Properties.Select(p => $"{p.Info.Name}={p.ProgrammingValue}@{p.MappedElement}"));
        Assert.Equal(["A|Bank1:Op=1;dim.mode=0|dim", "B|Bank1:Op=2|"], extractor.OperatingModes.Select(m => $"{m.Name}|{m.ValuesSet}|{m.FeatureSet}"));
        // The active mode gives the switch its value; a setting of a property is no switch.
        Assert.Equal(("Bank1:Op", "2"), (extractor.Switches.Single().Name, extractor.Switches.Single().Value));
        Assert.Equal(("Dimming", 3), (extractor.Permissions.Single().Name, extractor.Permissions.Single().BitIndex));

        extractor.Load("not xml");
        Assert.Null(extractor.MetaData);
    }
}
