/*
 * Exposes the names and directories of the database, pictures, XML, fea, family, version and db
 * files, plus builders of full picture and XML paths.
 */
namespace DDStoreApi.Services.Contracts
{
    public interface IDataLocationService
    {
        string GetDatabaseName { get; }

        string GetPicDirectory { get; }

        string GetXmlDirectory { get; }

        string GetFeaDirectory { get; }

        string GetFamilyFileName { get; }

        string GeDbVersionFileName { get; }

        string GetSimpleDbName { get; }

        string GetUpdateDbName { get; }

        string GetFullPicFilePath(string picFileName);

        string GetFullXmlFilePath(string xmlFileName);
    }
}
