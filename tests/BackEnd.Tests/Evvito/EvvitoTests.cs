using System.Net;
using evvito.Database;
using evvito.Models;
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
/// default 127.0.0.1 postgres/postgres), signing in through the auth stand-in hosted in-process.
/// </summary>
public sealed class EvvitoFixture : IDisposable
{
    readonly WebApplicationFactory<AuthService.Program> _auth = new();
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
        App = new WebApplicationFactory<evvito.Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient<IAuthServiceClient, AuthServiceClient>().ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler())));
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
        _auth.Dispose();
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection(_adminConnection);
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}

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
        Assert.Equal("default", await _oem1.GetStringAsync($"{Projects}/getbranding"));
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
}
