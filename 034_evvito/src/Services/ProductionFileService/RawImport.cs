/*
 * Imports a device production file into a new project. The stream is opened as an OPC package and
 * its driverdata.raw part is decrypted to XML text. The conversion client turns that text into a
 * feature file, from which a project and a driver are created. LED module IDs are checked against
 * the module store before the driver is added, and the geo location is taken from the import
 * afterwards.
 */
using System;
using System.IO;
using System.IO.Packaging;
using Microsoft.Extensions.Logging;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProjectService.Contracts;
using evvito.Utils;

namespace evvito.Services.ProductionFileService
{
    public class RawImport : ImportBase, IRawImport
    {
        private readonly IProjectDriversService _projectDriversService;
        private readonly ICryptographyService _cryptograpyService;
        private readonly IDDf2FFServiceClient _DDf2FFServiceClient;
        public string MasterKey { get; private set; }
        public string ServiceKey { get; private set; }
        private readonly ILedModuleStoreClient _ledModuleStoreClient;

        public RawImport(IProjectInfoService projectInfoService,
            IProjectDriversService projectDriversService,
            ICryptographyService cryptograpyService,
            IDDf2FFServiceClient DDf2FFServiceClient,
            IPropertyService propertyService,
            ILedModuleStoreClient ledModuleStoreClient,
            ILogger<ProductionFileImportService> logger)
            : base(projectInfoService, propertyService, logger)
        {
            _projectDriversService = projectDriversService;
            _cryptograpyService = cryptograpyService;
            _DDf2FFServiceClient = DDf2FFServiceClient;
            _ledModuleStoreClient = ledModuleStoreClient;
        }

        /// <summary>
        /// Order matters: the project must exist before a driver can be added to it, and the LED
        /// module and location updates need the driver ID that results. Returns the new project ID.
        /// </summary>
        public long ImportRaw(string filename, Stream stream, string owner)
        {
            var decryptedXml = ExtractXml(stream);

            var featureFile = _DDf2FFServiceClient.ConvertRawFile2FeatureFile(decryptedXml);
            var projectId = CreateProject(filename, owner, "device import");
            featureFile = HandleInvalidLedModuleId(featureFile, id => DoesLedModuleExist(_ledModuleStoreClient, id));
            var driverId = _projectDriversService.AddDriverFromFile(projectId, featureFile);
            UpdateLedModuleId(_propertyService, projectId, driverId);
            SetGeoLocationFromImport(projectId, driverId);
            return projectId;
        }

        /// <summary>
        /// Every failure, including the missing-part exception thrown inside the try, is caught and
        /// rethrown as one RawImportException with a general message, with the cause kept as the
        /// inner exception.
        /// </summary>
        private string ExtractXml(Stream stream)
        {
            try
            {
                using (var zip = Package.Open(stream))
                {
                    var parts = zip.GetParts();
                    var uri = PackUriHelper.CreatePartUri(new Uri("driverdata.raw", UriKind.Relative));
                    if (zip.PartExists(uri))
                    {
                        var part = zip.GetPart(uri);
                        using (var entryStream = part.GetStream())
                        {
                            using (var decryptedStream = _cryptograpyService.Decrypt(entryStream))
                            {
                                // Rewinds the decrypted stream so the reader starts at its
                                // beginning; this needs the stream returned by Decrypt to be
                                // seekable.
                                decryptedStream.Seek(0, SeekOrigin.Begin);
                                using (var streamReader = new StreamReader(decryptedStream))
                                {
                                    var xmlResult = streamReader.ReadToEnd();
                                    return xmlResult;
                                }
                            }
                        }
                    }
                    throw new RawImportException("Invalid raw input format, missing xml part.");
                }
            }
            catch (Exception e)
            {
                throw new RawImportException(
                    "Error happened during raw xml decryption/extraction. Unable to import the production file.",
                    e);
            }
        }

        /// <summary>
        /// An ID of 0 is treated as absent without calling the store; any exception from the store,
        /// or a null response, also counts as not existing.
        /// </summary>
        internal static bool DoesLedModuleExist(ILedModuleStoreClient ledModuleStoreClient, long ledModuleId)
        {
            if (ledModuleId == 0)
            {
                return false;
            }

            try
            {
                var response = ledModuleStoreClient.Api.ModulesApi.GetModule(ledModuleId, null);
                return response != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
