/*
 * Opens XML, family and simple database streams by name. DdFileController answers 404 for null XML
 * or family streams, and 204 for a null simple database stream.
 */
using System.IO;

namespace DDStoreApi.Services.Contracts
{
    public interface IXmlService
    {
        Stream GetXmlStream(string xmlFileName);

        string GetFamilyFileName();

        Stream GetFamilyFileStream(string fileName);

        string GetSimpleDbName();

        Stream GetSimpleDbStream(string version, string fileName);
    }
}
