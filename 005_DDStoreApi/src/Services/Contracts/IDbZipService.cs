/*
 * Gives a database zip stream and its name for a client version; DdFileController treats a null
 * stream as no newer database.
 */
using System.IO;

namespace DDStoreApi.Services.Contracts
{
    public interface IDbZipService
    {
        (Stream, string databaseName) GetDbZip(string clientVersion);
    }
}
