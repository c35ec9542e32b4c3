/*
 * Imports an uploaded module XML, with an optional fea XML, into the given context. It returns the
 * entry and whether an existing one was updated, and a null entry counts as failure.
 */
using DDStoreApi.Database;
using DDStoreApi.Models;
using Microsoft.AspNetCore.Http;

namespace DDStoreApi.Services.Contracts
{
    public interface IDdFileImportService
    {
        bool UpdatedEntry { get; }

        (DdInfo, bool) ImportDdFile(IFormFile moduleXml, IFormFile feaXml, DDMetaInfosContext dbContext);
    }
}
