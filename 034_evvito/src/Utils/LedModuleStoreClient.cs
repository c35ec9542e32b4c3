using LedModuleStoreRestClient;
using evvito.Middlewares;

namespace evvito.Utils;

/// <summary>
/// Reaches the LED module store with the caller's API key. Its address is built from VARIANT
/// like the other services' (on-prem: localhost:5003).
/// </summary>
public class LedModuleStoreClient : ILedModuleStoreClient
{
    public LedModuleStoreClient(HttpClient httpClient, IConfiguration configuration)
    {
        var onPrem = configuration.GetValue<bool>("onprem");
        var variant = Environment.GetEnvironmentVariable("VARIANT");
        var baseUrl = onPrem ? "http://localhost:5003" : $"http://{variant}-ledmodulestore-back.{variant}-ledmodulestore:8080";
        Api = new LedModuleStoreApi(httpClient, baseUrl, HttpContextMW.GetCurrentApiKey());
    }

    public LedModuleStoreApi Api { get; }
}
