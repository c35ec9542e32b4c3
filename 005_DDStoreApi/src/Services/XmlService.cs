/*
 * Opens XML, family and simple database files from the data folder as streams for callers to
 * dispose. Each method logs failures and returns null instead of throwing; the simple database is
 * offered only when the version service reports that the server's database is newer than the
 * client's.
 */
using System.IO;
using System;
using DDStoreApi.Services.Contracts;
using Microsoft.Extensions.Logging;

namespace DDStoreApi.Services
{
    public class XmlService : IXmlService
    {
        private IDataLocationService _dataLocationService;
        private IVersionService _versionService;
        private readonly ILogger _logger;

        public XmlService(IDataLocationService dataLocationService,IVersionService versionService, ILogger<XmlService> logger)
        {
            _dataLocationService = dataLocationService;
            _versionService = versionService;
            _logger = logger;
        }

        public Stream GetXmlStream(string xmlFileName)
        {
            try
            {
                // The name is lowercased and resolved under the xml or fea folder; names that
                // escape that folder throw and end up as null here.
                return System.IO.File.OpenRead(_dataLocationService.GetFullXmlFilePath(xmlFileName));
            }
            catch(Exception e)
            {
                _logger.LogError(e, "GetXmlStream OpenRead failed for " + xmlFileName);
                return null;
            }
        }


        public string GetFamilyFileName()
        {
            var fileName = _dataLocationService.GetFamilyFileName;
            return Path.GetFileName(fileName);
        }

        public Stream GetFamilyFileStream(string fileName)
        {
            try
            {
                // Always opens the configured family file; fileName only appears in the log
                // message.
                return System.IO.File.OpenRead(_dataLocationService.GetFamilyFileName);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "GetXmlStream OpenRead failed for " + fileName);
                return null;
            }
        }

        public string GetSimpleDbName ()
        {
            var fileName = _dataLocationService.GetSimpleDbName;
            return Path.GetFileName(fileName);
        }

        public Stream GetSimpleDbStream(string version, string fileName)
        {
            try
            {
                // A null result from an up-to-date client and one from a failed open look the same
                // to the caller.
                if (_versionService.IsDbVersionHigher(version))
                {
                    return System.IO.File.OpenRead(_dataLocationService.GetSimpleDbName);
                }
                return null;
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "GetSimpleDbStream OpenRead failed for " + fileName);
                return null;
            }
        }
    }
}
