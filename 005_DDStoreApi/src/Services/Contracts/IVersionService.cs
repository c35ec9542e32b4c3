/*
 * Reports the API and database versions, and checks whether the database version is higher than a
 * given one.
 */
namespace DDStoreApi.Services.Contracts
{
    public interface IVersionService
    {
        string GetApiVersion();
        string GetDatabaseVersion();
        bool IsDbVersionHigher(string version);
    }
}
