/*
 * Builds a DDStoreApi client for the driver description store and fetches driver XML through its
 * DdFileApi in three ways: by GTIN with firmware and hardware versions, by model id, or by XML
 * reference. The constructor picks the base URL once from the onprem setting and the VARIANT
 * environment variable. It also takes the key from HttpContextMW.GetCurrentApiKey at that moment
 * and keeps both in Api.
 */
using DDStoreRestClient;
using evvito.Middlewares;
using evvito.Services.DriverService.Contracts;

namespace evvito.Services.DriverService;

/// <summary>
/// Reaches the driver description store with the caller's API key. Its address is built from
/// VARIANT like the other services' (on-prem: localhost:5002).
/// </summary>
public class DDStoreClient : IDDStoreClient
{
    public DDStoreClient(HttpClient httpClient, IConfiguration configuration)
    {
        var onPrem = configuration.GetValue<bool>("onprem");
        var variant = Environment.GetEnvironmentVariable("VARIANT");
        var baseUrl = onPrem ? "http://localhost:5002" : $"http://{variant}-ddstore-back.{variant}-ddstore:8080";
        Api = new DDStoreApi(httpClient, baseUrl, HttpContextMW.GetCurrentApiKey());
    }

    /// <summary>
    /// Public so that callers can reach DdFileApi directly; FamilyProgService fetches the family
    /// file through it.
    /// </summary>
    public DDStoreApi Api { get; }

    public string GetDriverXml(string gtin, string fwVersion, string hwVersion, bool featureFile = false)
    {
        return Api.DdFileApi.GetDdFileBySearch(gtin, fwVersion, hwVersion, Format(featureFile)).ToString();
    }

    public string GetDriverXmlFromModelId(string modelId, bool featureFile = false)
    {
        return Api.DdFileApi.GetDdFileByModelId(modelId, Format(featureFile)).ToString();
    }

    public string GetDriverXmlFromXmlRef(string xmlRef, bool featureFile = false)
    {
        return Api.DdFileApi.GetDdFileByRef(xmlRef, Format(featureFile)).ToString();
    }

    /// <summary>
    /// Shared by the three getters: featureFile true requests format "fea", false requests "dd".
    /// </summary>
    private static string Format(bool featureFile) => featureFile ? "fea" : "dd";
}
