using DDStoreRestClient;

namespace evvito.Services.DriverService.Contracts;

/// <summary>
/// The driver description store (DDStoreApi): a driver's XML by GTIN and versions, by model id
/// or by XML reference, as description ("dd") or as feature file ("fea").
/// </summary>
public interface IDDStoreClient
{
    DDStoreApi Api { get; }
    string GetDriverXml(string gtin, string fwVersion, string hwVersion, bool featureFile = false);
    string GetDriverXmlFromModelId(string modelId, bool featureFile = false);
    string GetDriverXmlFromXmlRef(string xmlRef, bool featureFile = false);
}
