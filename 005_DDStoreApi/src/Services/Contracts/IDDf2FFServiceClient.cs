/*
 * Contract for converting description file content into a feature file string, with an optional
 * family flag.
 */
namespace DDStoreApi.Services.Contracts
{
    public interface IDDf2FFServiceClient
    {
        string ConvertDDFile2FeatureFile(string fileContent, bool family = false);
    }
}
