/*
 * Runs LedModuleStoreApi in memory with its database context moved to the EF Core in-memory
 * provider and every HttpClient it builds routed to an in-memory AuthService. The modules API is
 * then exercised through the generated REST client for two owners. LedModuleStoreHost owns both
 * servers and hands out clients per API key. Each test creates its own modules in the shared
 * database and checks versioning of published modules, XML export and import, isolation between
 * owners, and the error codes for refused callers and invalid data.
 */
using System.Net;
using LedModuleStoreApi.Database;
using LedModuleStoreRestClient;
using LedModuleStoreRestClient.API;
using LedModuleStoreRestClient.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using StoreClient = LedModuleStoreRestClient.LedModuleStoreApi;

namespace BackEnd.Tests.LedModuleStore;

/// <summary>
/// The store as it starts, with the auth stand-in behind its auth client and its context on the
/// in-memory provider instead of PostgreSQL.
/// </summary>
public sealed class LedModuleStoreHost : IDisposable
{
    private readonly WebApplicationFactory<AuthService.Program> _auth = new();
    private readonly WebApplicationFactory<LedModuleStoreApi.Program> _api;

    public LedModuleStoreHost()
    {
        // ConfigureTestServices runs after the program's own registrations, so the removals below
        // find the context's original provider setup.
        _api = new WebApplicationFactory<LedModuleStoreApi.Program>().WithWebHostBuilder(b => b.ConfigureTestServices(services =>
        {
            // Both the options and their configuration entries are removed. Left behind, the
            // configuration entries would still apply the original provider when the options are
            // built.
            foreach (var d in services.Where(d => d.ServiceType == typeof(DbContextOptions<LedModuleStoreContext>)
                         || d.ServiceType == typeof(IDbContextOptionsConfiguration<LedModuleStoreContext>)).ToList())
                services.Remove(d);
            // A fixed database name, so every context in this host sees the same data for the life
            // of the host.
            services.AddDbContext<LedModuleStoreContext>(o => o.UseInMemoryDatabase("ledmodulestore-tests"));
            // Applies to every HttpClient the store builds, so its auth calls reach the in-memory
            // AuthService. The clients returned by Client come from _api directly and are not
            // affected.
            services.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => _auth.Server.CreateHandler()));
        }));
    }

    public StoreClient Client(string? apiKey) => new(_api.CreateClient(), "http://localhost", apiKey);

    public HttpMessageHandler CreateHandler() => _api.Server.CreateHandler();

    /// <summary>
    /// A plain client with no API key header, for routes the generated client does not cover.
    /// </summary>
    public HttpClient Anonymous() => _api.CreateClient();

    public void Dispose()
    {
        _api.Dispose();
        _auth.Dispose();
    }
}

[Collection("DD store data")] // not beside evvito's tests, which also write testhost.xml
public class LedModuleStoreApiTests : IClassFixture<LedModuleStoreHost>
{
    private readonly ModulesApi _oem1;
    private readonly ModulesApi _oem2;
    private readonly LedModuleStoreHost _host;

    public LedModuleStoreApiTests(LedModuleStoreHost host)
    {
        _host = host;
        _oem1 = host.Client("oem1-key").ModulesApi;
        _oem2 = host.Client("oem2-key").ModulesApi;
    }

    /// <summary>
    /// A valid module with two properties. Its colour temperature of 4000 K reappears as 250 in the
    /// exported file (1,000,000 / 4000).
    /// </summary>
    private static LedModule NewModule(string name) => new()
    {
        Name = name, Type = "Linear", Description = "test module", DocUrl = "http://docs/" + name,
        LastModified = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc),
        Properties =
        {
            new ModuleProperty { Info = new DisplayInfo { Name = "PhysicalColorTemperature" }, Value = "4000" },
            new ModuleProperty { Info = new DisplayInfo { Name = "NominalCurrent" }, Value = "350" }
        }
    };

    /// <summary>
    /// Flattens the properties in their stored order, so comparisons also check that the order is
    /// kept.
    /// </summary>
    private static string Props(LedModule m) => string.Join(";", m.Properties.Select(p => p.Info.Name + "=" + p.Value));

    private static HttpStatusCode StatusOf(Action call) => Assert.Throws<LedModuleApiException>(call).StatusCode;

    [Fact]
    public void Version_IsTheAssemblyVersion()
    {
        Assert.Equal(typeof(LedModuleStoreApi.Program).Assembly.GetName().Version!.ToString(), _host.Client(null).VersionApi.GetApiVersion());
    }

    [Fact]
    public async Task Swagger_PathsCarryTheApiVersion()
    {
        // SwaggerCommon reads the entry assembly's XML docs, which is the test host here.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "LedModuleStoreApi.xml"), Path.Combine(AppContext.BaseDirectory, "testhost.xml"), true);
        var http = _host.Anonymous();
        Assert.Contains("\"/ledmodulestore/api/v1/version\"", await http.GetStringAsync("/ledmodulestore/api/swagger/v1/ledmodulestore.json"));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/ledmodulestore/api/v1/version")).StatusCode);
    }

    [Fact]
    public void CreateGetListUpdateDelete_PublishedModuleIsNeverChangedInPlace()
    {
        // A new module starts unpublished, so the default listing leaves it out until
        // includeNonPublished is set.
        var id = _oem1.CreateLedModule(NewModule("crud"));
        var module = _oem1.GetModule(id);
        Assert.Equal(("crud", "PhysicalColorTemperature=4000;NominalCurrent=350"), (module.Name, Props(module)));

        Assert.DoesNotContain(_oem1.GetModules(), m => m.Id == id);
        Assert.Contains(_oem1.GetModules(includeNonPublished: true), m => m.Id == id);

        // An unpublished module is updated in place, here also published.
        module.Name = "crud-published";
        module.IsPublished = true;
        Assert.Equal(id, _oem1.UpdateModule(id, module));
        Assert.Contains(_oem1.GetModules(), m => m.Id == id && m.Name == "crud-published");

        // A published one stays as it is: the update is a new row.
        module.Name = "crud-v2";
        // Published rows are never rewritten: the update returns a fresh id, and the old row keeps
        // its published name.
        var newId = _oem1.UpdateModule(id, module);
        Assert.NotEqual(id, newId);
        Assert.Equal("crud-published", _oem1.GetModule(id).Name);
        Assert.Equal("crud-v2", _oem1.GetModule(newId).Name);

        _oem1.DeleteModule(id);
        Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => _oem1.GetModule(id)));
    }

    [Fact]
    public void CreateExportImport_KeepsTheProperties_AndTheSameFileImportsOnce()
    {
        var id = _oem1.CreateLedModule(NewModule("roundtrip"));

        var xml = _oem1.ExportLedModule(id).ToString();
        // Kelvin in the API, Mirek in the file.
        Assert.Contains("PgmName=\"PhysicalColorTemperature\" SetValue=\"250\"", xml);
        // The export records the source id, which the import then keeps as OldId.
        Assert.Contains($"ID=\"{id}\"", xml);

        // Importing the exported bytes creates a new row that copies every field and property,
        // with OldId pointing back at the original.
        var importedId = _oem1.ImportLedModule(System.Text.Encoding.UTF8.GetBytes(xml), "roundtrip.xml");
        Assert.NotEqual(id, importedId);
        var original = _oem1.GetModule(id);
        var imported = _oem1.GetModule(importedId);
        Assert.Equal((original.Name, original.Type, original.Description, original.DocUrl, original.LastModified, Props(original), (long?)id),
            (imported.Name, imported.Type, imported.Description, imported.DocUrl, imported.LastModified, Props(imported), imported.OldId));

        // The same file imported again by the same owner returns the existing id instead of
        // creating a duplicate.
        Assert.Equal(importedId, _oem1.ImportLedModule(System.Text.Encoding.UTF8.GetBytes(xml), "roundtrip.xml"));
        // Another owner importing the same file gets a module of its own.
        Assert.NotEqual(importedId, _oem2.ImportLedModule(System.Text.Encoding.UTF8.GetBytes(xml), "roundtrip.xml"));
    }

    [Fact]
    public void OneOwnerCannotSeeOrDeleteAnothersModule()
    {
        var id = _oem1.CreateLedModule(NewModule("private"));

        Assert.DoesNotContain(_oem2.GetModules(includeNonPublished: true), m => m.Id == id);
        Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => _oem2.GetModule(id)));
        Assert.Equal(HttpStatusCode.NotFound, StatusOf(() => _oem2.ExportLedModule(id)));
        // A delete by another owner is accepted without error yet leaves the module in place.
        _oem2.DeleteModule(id);
        Assert.Equal("private", _oem1.GetModule(id).Name);
    }

    [Theory]
    [InlineData(null)]          // no key: the public key, which the auth service refuses
    [InlineData("unknown-key")] // refused by the auth service
    [InlineData("oem1-desktop-key")] // a key bound to another client id
    public void CallerWithoutOemIdClaim_IsRefused(string? apiKey)
    {
        var client = _host.Client(apiKey).ModulesApi;
        // Every refused caller ends in 500, both for reading and for creating.
        Assert.Equal(HttpStatusCode.InternalServerError, StatusOf(() => client.GetModule(0x10001)));
        Assert.Equal(HttpStatusCode.InternalServerError, StatusOf(() => client.CreateLedModule(NewModule("anonymous"))));
    }

    [Fact]
    public void InvalidModule_IsRejectedWith400()
    {
        var module = NewModule("bad");
        // A non-numeric colour temperature makes the module invalid, and the store answers with
        // 400.
        module.Properties[0].Value = "warm";
        Assert.Equal(HttpStatusCode.BadRequest, StatusOf(() => _oem1.CreateLedModule(module)));
    }
}
