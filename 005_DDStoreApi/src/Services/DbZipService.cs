/*
 * Hands out the update database archive to a client whose database version is older than the
 * server's, using the version service for the comparison and the data location service for the
 * path.
 */
using System;
using System.IO;
using DDStoreApi.Services.Contracts;
using Microsoft.Extensions.Logging;

namespace DDStoreApi.Services
{
    public class DbZipService : IDbZipService
    {
        private IDataLocationService _dataLocationService;
        private IVersionService _versionService;
        private readonly ILogger _logger;

        public DbZipService(IDataLocationService dataLocationService, IVersionService versionService, ILogger<XmlService> logger)
        {
            _dataLocationService = dataLocationService;
            _versionService = versionService;
            _logger = logger;
        }

        public (Stream, string) GetDbZip(string clientVersion)
        {
            try
            {
                var fileName = _dataLocationService.GetUpdateDbName;
                // Returns (null, null) when the client is current, the archive is absent or
                // opening fails; otherwise the caller receives an open stream it must dispose,
                // plus the bare file name.
                if (_versionService.IsDbVersionHigher(clientVersion) && File.Exists(fileName))
                {
                    return (File.OpenRead(fileName), Path.GetFileName(fileName));
                }
                return (null, null);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "GetDbZip OpenRead failed.");
                return (null, null);
            }
        }
    }
}
