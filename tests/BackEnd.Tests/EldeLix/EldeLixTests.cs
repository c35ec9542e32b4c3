/*
 * Runs the EldeLix translator in memory and checks its lookup routes, its version route, and the
 * LanguageService client that caches translations on top of it. Route answers are JSON strings,
 * which is why the expected values carry quotes.
 */
using System.Net;
using LanguageServiceClient;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BackEnd.Tests.EldeLix;

public class EldeLixTests : IClassFixture<WebApplicationFactory<global::EldeLix.Program>>
{
    private readonly WebApplicationFactory<global::EldeLix.Program> _factory;

    public EldeLixTests(WebApplicationFactory<global::EldeLix.Program> factory) => _factory = factory;

    [Fact]
    public async Task TranslateStr_AnswersFromTheShippedFile_And404OnAMiss()
    {
        var client = _factory.CreateClient();

        var hit = await client.GetAsync("/t4ttranslator/translatestr?eng=Output%20current&locale=de");
        Assert.Equal(HttpStatusCode.OK, hit.StatusCode);
        Assert.Equal("\"Ausgangsstrom\"", await hit.Content.ReadAsStringAsync());

        var miss = await client.GetAsync("/t4ttranslator/translatestr?eng=Output%20current&locale=xx");
        Assert.Equal(HttpStatusCode.NotFound, miss.StatusCode);
    }

    [Fact]
    public async Task TranslateHash_FindsTheCombinedHashOfThisProcess()
    {
        var client = _factory.CreateClient();
        // HashCode.Combine is seeded per process, so this hash only matches because the server
        // runs inside the test process.
        var hash = HashCode.Combine("Dimming curve", "fr");

        var hit = await client.GetStringAsync($"/t4ttranslator/translatehash?hash={hash}");
        Assert.Equal("\"Courbe de gradation\"", hit);

        // A hash one above the valid one is expected to match no entry and yields 404.
        var miss = await client.GetAsync($"/t4ttranslator/translatehash?hash={hash + 1}");
        Assert.Equal(HttpStatusCode.NotFound, miss.StatusCode);
    }

    [Fact]
    public async Task Version_IsTheAssemblyVersion()
    {
        var version = await _factory.CreateClient().GetStringAsync("/t4ttranslator/version");
        Assert.Equal(typeof(global::EldeLix.Program).Assembly.GetName().Version!.ToString(), version);
    }

    [Fact]
    public async Task LanguageService_TranslatesFallsBackToEnglishAndCaches()
    {
        var service = new LanguageService(_factory.CreateClient());
        // Cleared first so entries cached by earlier tests cannot turn the counted lookups into
        // hits.
        service.InvalidateLocalCache();

        Assert.Equal("Betriebsart", await service.GetTranslatedString("Operating mode", "de"));
        // The input is trimmed, and a text without a translation comes back in English.
        Assert.Equal("No such text", await service.GetTranslatedString(" No such text ", "de"));
        Assert.Equal("Operating mode", await service.GetTranslatedString("Operating mode", "en"));
        // Three calls give two misses: the English request adds none.
        Assert.Equal(2, service.CacheMisses);

        // The trailing space is trimmed, so this reuses the cached German entry and the miss count
        // stays at 2.
        Assert.Equal("Betriebsart", await service.GetTranslatedString("Operating mode ", "de"));
        Assert.Equal(2, service.CacheMisses);
    }
}
