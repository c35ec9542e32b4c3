/*
 * Manages the drivers of a project. It adds or replaces a driver from XML, either fetched from DD
 * Store (by GTIN and versions, by XML reference or by model id) or given directly, and reads and
 * writes the driver's properties, features, permissions and multiplicity. Every add goes through
 * AddDriverCommon, which parses the XML with the shared driver info extractor and checks the new
 * driver against the project's first driver. It then creates the driver row and stores features,
 * operating modes, switches, constants, properties and permissions under the new id. The extractor
 * is stateful: the multi-driver check rereads its Properties, so Load must come first. The class
 * also reports partially locked features and an astro-dim energy saving estimate.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.PropertyService;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.SwitchService.Contracts;
using evvito.Utils;

namespace evvito.Services.DriverService
{
    public class ProjectDriversService : IProjectDriversService
    {
        private readonly IPropertyService _propertyService;
        private readonly IOperatingModeService _operatingModeService;
        private readonly ISwitchService _switchService;
        private readonly IConstantDatabaseService _constantDatabaseService;
        private readonly IFeatureService _featureService;
        private readonly IDriversService _driversService;
        /// <summary>
        /// Fetches driver XML; its DDStoreApiException status codes are mapped to domain exceptions
        /// in the lookup methods below.
        /// </summary>
        private readonly IDDStoreClient _ddStoreClient;
        /// <summary>
        /// Shared and stateful: each Load replaces the metadata and lists read afterwards, so they
        /// must be read right after the Load they belong to.
        /// </summary>
        private readonly IDriverInfoExtractor _driverInfoExtractor;
        private readonly IPermissionsService _permissionsService;
        private readonly IGeneratedPropertyService _generatedPropertyService;

        public ProjectDriversService(IPropertyService propertyService, IOperatingModeService operatingModeService, ISwitchService switchService, IConstantDatabaseService constantDatabaseService,
            IFeatureService featureService, IDriversService driversService, IDDStoreClient ddStoreClient, IDriverInfoExtractor driverInfoExtractor, IPermissionsService permissionsService,
            IGeneratedPropertyService generatedPropertyService)
        {
            _propertyService = propertyService;
            _operatingModeService = operatingModeService;
            _switchService = switchService;
            _constantDatabaseService = constantDatabaseService;
            _driversService = driversService;
            _ddStoreClient = ddStoreClient;
            _featureService = featureService;
            _driverInfoExtractor = driverInfoExtractor;
            _permissionsService = permissionsService;
            _generatedPropertyService = generatedPropertyService;
        }

        public IEnumerable<DdInfo> GetDriversDDInfo(long projectId)
        {
            return _driversService.GetDriversDDInfo(projectId);
        }

        public DdInfo GetDriverDDInfo(long projectId, long driverId)
        {
            return _driversService.GetDriverDDInfo(projectId, driverId);
        }

        /// <summary>
        /// fwVersion and hwVersion default to empty strings and are passed as given to the DD Store
        /// lookup.
        /// </summary>
        public long AddDriver(long projectId, string gtin, string fwVersion = "", string hwVersion = "")
        {
            string xml = GetDriverXmlFromDDStore(gtin, fwVersion, hwVersion);

            return AddDriverCommon(projectId, xml, gtin, fwVersion, hwVersion);
        }

        public long AddDriverFromXmlRef(long projectId, string xmlRef)
        {
            string xml = GetDriverXmlFromDDStore(xmlRef);

            // The XML reference is passed in the gtin position, so it only shows up in a
            // parsing-failure exception.
            return AddDriverCommon(projectId, xml, xmlRef);
        }
        public long AddDriverFromModelId(long projectId, string modelId)
        {
            string xml = GetDriverXmlFromDDStoreFromModelId(modelId);

            return AddDriverCommon(projectId, xml, modelId);
        }

        /// <summary>
        /// No DD Store lookup happens here, and parsing failures report empty identifiers.
        /// </summary>
        public long AddDriverFromFile(long projectId, string xml)
        {
            return AddDriverCommon(projectId, xml);
        }

        public long ChangeDriver(long projectId, long driverId, string gtin, string fwVersion = "", string hwVersion = "")
        {
            // The XML is fetched before the delete, so a failed lookup leaves the existing driver
            // in place. A failure inside AddDriverCommon comes after the old driver is already
            // deleted. Deleting first also keeps the old driver out of the GTIN and compatibility
            // checks, so a driver can be replaced by one with the same GTIN. Returns the id
            // produced by the new add.
            string xml = GetDriverXmlFromDDStore(gtin, fwVersion, hwVersion);
            DeleteDriver(projectId, driverId);
            return AddDriverCommon(projectId, xml, gtin, fwVersion, hwVersion);
        }

        public long ChangeDriverFromXmlRef(long projectId, long driverId, string xmlRef)
        {
            string xml = GetDriverXmlFromDDStore(xmlRef);
            DeleteDriver(projectId, driverId);
            return AddDriverCommon(projectId, xml, xmlRef);
        }

        /// <summary>
        /// Same fetch, delete, add order as ChangeDriver, with the model id shown in parsing
        /// errors.
        /// </summary>
        public long ChangeDriverFromModelId(long projectId, long driverId, string modelId)
        {
            string xml = GetDriverXmlFromDDStoreFromModelId(modelId);
            DeleteDriver(projectId, driverId);
            return AddDriverCommon(projectId, xml, modelId);
        }

        /// <summary>
        /// Pass driver delete command to drivers service.
        /// </summary>
        public void DeleteDriver(long projectId, long driverId)
        {
            // driver delete command will trigger cascade deletes, which deletes row from 
            // Driver table and other driver entries from related table.
            _driversService.DeleteDriver(projectId, driverId);
        }

        /// <summary>
        /// A featureId below 0 returns all visible properties. Otherwise only names starting with
        /// the feature name plus a dot are kept, so feature "ast" keeps "ast.t0" but not
        /// "asttw.t0". Hidden properties are always dropped, and an unknown featureId throws
        /// FeatureForDriverNotFoundException.
        /// </summary>
        public IEnumerable<Property> GetProperties(long projectId, long driverId, long featureId)
        {
            var properties = _propertyService.GetProperties(projectId, driverId).ToList();
            var features = _featureService.GetFeatures(projectId, driverId);

            if (featureId >= 0)
            {
                Feature selectedFeature = _featureService.GetFeature(projectId, driverId, featureId)
                    ?? throw new FeatureForDriverNotFoundException(projectId, featureId);
                string featurePrefix = $"{selectedFeature.Name}.";
                properties = properties.Where(x => x.Info.Name.StartsWith(featurePrefix)).ToList();
            }

            return properties.Where(p => !p.Hidden);
        }

        public void UpdateProperties(long projectId, long driverId, IEnumerable<Property> properties)
        {
            _propertyService.SetProperties(projectId, driverId, properties);
        }

        public void UpdateProperties(long projectId, long driverId, IEnumerable<NamedProperty> properties)
        {
            _propertyService.SetProperties(projectId, driverId, properties);
        }

        public IEnumerable<Feature> GetFeatures(long projectId, long driverId)
        {
            // Only features of the driver's current operating mode are returned.
            return _featureService.GetCurrentOperatingModeFeatures(projectId, driverId);
        }

        public ActionResult<IEnumerable<Permission>> GetPermissions(long projectId, long driverId)
        {
            return _permissionsService.GetPermissions(projectId, driverId);
        }

        /// <summary>
        /// HTTP 409 means the GTIN and versions match more than one driver, and 404 means none.
        /// Other status codes are rethrown with "throw;", which keeps the original stack trace.
        /// </summary>
        private string GetDriverXmlFromDDStore(string gtin, string fwVersion, string hwVersion)
        {
            string xml = null;

            try
            {
                xml = _ddStoreClient.GetDriverXml(gtin, fwVersion, hwVersion, true);
            }
            catch (DDStoreRestClient.DDStoreApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.Conflict)
                {
                    throw new DriverNotUniquelyIdentifiedException(gtin, fwVersion, hwVersion);
                }
                else if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new DriverXmlNotFoundException(gtin, fwVersion, hwVersion);
                }
                else
                {
                    throw;
                }
            }
            return xml;
        }

        /// <summary>
        /// Only 404 is mapped here; other errors propagate unchanged.
        /// </summary>
        private string GetDriverXmlFromDDStore(string xmlRef)
        {
            string xml = null;

            try
            {
                xml = _ddStoreClient.GetDriverXmlFromXmlRef(xmlRef, true);
            }
            catch (DDStoreRestClient.DDStoreApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new DriverXmlNotFoundException(xmlRef);
                }
                else
                {
                    throw;
                }
            }
            return xml;
        }
        private string GetDriverXmlFromDDStoreFromModelId(string modelId)
        {
            string xml = null;
            try
            {
                xml = _ddStoreClient.GetDriverXmlFromModelId(modelId, true);
            }
            catch (DDStoreRestClient.DDStoreApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new DriverXmlNotFoundException(modelId);
                }
                else
                {
                    throw;
                }
            }

            return xml;
        }

        private void CheckDriverExistsInDDStore(string xml)
        {
            _driverInfoExtractor.Load(xml);
            DdInfo metaData = _driverInfoExtractor.MetaData;
            if (metaData is null)
            {
                throw new DriverDataParsingFailedException(string.Empty);
            }

            GetDriverXmlFromDDStore(metaData.Gtin, metaData.FwVersion, metaData.HwVersion);
        }

        /// <summary>
        /// gtin, fwVersion and hwVersion are used only in exception messages.
        /// </summary>
        private long AddDriverCommon(long projectId, string xml, string gtin = "", string fwVersion = "", string hwVersion = "")
        {
            _driverInfoExtractor.Load(xml);
            DdInfo driverInfo = _driverInfoExtractor.MetaData;
            if (driverInfo is null)
            {
                throw new DriverDataParsingFailedException(gtin, fwVersion, hwVersion);
            }

            // Runs before the new driver is stored, so the project's existing drivers don't yet
            // include it. It relies on the Load above, since it rereads the extractor's
            // Properties.
            CheckMultiDriverRestrictions(projectId, driverInfo.Gtin);

            var driverFeatures = _driverInfoExtractor.Features;
            // Copied to a list because ModifyPropertyList below changes this list, and the changed
            // list is what AddDriverProperties stores.
            var driverProperties = _driverInfoExtractor.Properties?.ToList();
            var driverOPerationModes = _driverInfoExtractor.OperatingModes;
            var driverSwitches = _driverInfoExtractor.Switches;
            var driverConstants = _driverInfoExtractor.Constants;
            var driverPermissions = _driverInfoExtractor.Permissions;

            // Switches, constants and permissions are not checked and are passed on as read.
            if (driverFeatures is null || driverProperties is null || driverOPerationModes is null)
            {
                throw new DriverDataParsingFailedException(gtin, fwVersion, hwVersion);
            }

            // The driver row is created first because every later insert needs its id.
            var driverId = _driversService.AddDriver(projectId, driverInfo, xml);

            // Adjusts the property list using the driver's features before it is stored. It runs
            // after the multi-driver check, so that check saw the properties as parsed.
            _generatedPropertyService.ModifyPropertyList(driverProperties, new DriverContext(driverFeatures));

            _featureService.AddDriverFeatures(projectId, driverId, driverFeatures);
            _operatingModeService.AddDriverOperatingModes(projectId, driverId, driverOPerationModes);
            _switchService.AddSwitches(projectId, driverId, driverSwitches);
            _constantDatabaseService.AddConstants(projectId, driverId, driverConstants);
            _propertyService.AddDriverProperties(projectId, driverId, driverProperties);
            _permissionsService.AddPermissions(projectId, driverId, driverPermissions);

            return driverId;
        }

        /// <summary>
        /// Only the first driver returned for the project is compared with the new one. An id of 0
        /// from an empty list means the project has no drivers, and then nothing is checked.
        /// </summary>
        private void CheckMultiDriverRestrictions(long projectId, string gtin)
        {
            var projectDrivers = GetDriversDDInfo(projectId);
            long firstDriverId = projectDrivers.FirstOrDefault()?.DriverId ?? 0;
            if (firstDriverId == 0)
            {
                return; // first driver is always fine
            }

            CheckIfGtinsAreDifferent(projectDrivers, gtin);

            var firstDriverProps = _propertyService.GetProperties(projectId, firstDriverId);
            // The extractor's Properties still belong to the new driver from the Load in
            // AddDriverCommon.
            CheckMultiDriverRestrictions(firstDriverProps, _driverInfoExtractor.Properties);

        }

        /// <summary>
        /// Exact, case-sensitive comparison against every existing driver; a match throws with
        /// error code 4.
        /// </summary>
        private void CheckIfGtinsAreDifferent(IEnumerable<DdInfo> projectDrivers, string gtin)
        {
            foreach (var projectDriver in projectDrivers)
            {
                if (projectDriver.Gtin == gtin)
                {
                    throw new MultiDriverIncompatibleException("All drivers must be differ in gtin.", 4);
                }
            }
        }

        /// <summary>
        /// A null list stands for a driver with no restrictions (DALI, not multi-instance, lock
        /// type -1). SetDriverMultiplicity uses this to check a single driver.
        /// </summary>
        public void CheckMultiDriverRestrictions(IEnumerable<InternalProperty> first, IEnumerable<InternalProperty> second)
        {
            var firstRes = GetDriverRestrictions(first);
            var secondRes = GetDriverRestrictions(second);

            CheckCompatibility(firstRes, secondRes);
        }

        /// <summary>
        /// Traits compared between drivers. ConfigLockType is 0 without a lock property, 1 or 2
        /// with one, and -1 when no property list was given.
        /// </summary>
        private class MultiDriverRestrictions
        {
            public bool IsDali;
            public bool IsMultiInstanceDriver;
            public int ConfigLockType;
        }

        /// <summary>
        /// Both drivers must be DALI (code 1) and neither multi-instance (code 2). Their lock types
        /// must also match (code 3), unless the new one is -1. Example: a first driver without
        /// "key.mp" (type 0) and a new driver whose "key.mp" maximum is 255 (type 1) fails with
        /// code 3.
        /// </summary>
        private void CheckCompatibility(MultiDriverRestrictions firstDriverRestrictions, MultiDriverRestrictions newDriverRestrictions)
        {
            if (!firstDriverRestrictions.IsDali || !newDriverRestrictions.IsDali)
                throw new MultiDriverIncompatibleException("Only DALI drivers supported in multi driver projects.", 1);

            if (firstDriverRestrictions.IsMultiInstanceDriver || newDriverRestrictions.IsMultiInstanceDriver)
                throw new MultiDriverIncompatibleException("No multi instance drivers (TW) supported in multi driver projects.", 2);

            if (newDriverRestrictions.ConfigLockType >= 0 && firstDriverRestrictions.ConfigLockType != newDriverRestrictions.ConfigLockType)
                throw new MultiDriverIncompatibleException("All drivers in multi driver projects must share the same config lock type.", 3);
        }

        private MultiDriverRestrictions GetDriverRestrictions(IEnumerable<InternalProperty> properties)
        {
            if (properties == null)
            {
                return new MultiDriverRestrictions
                {
                    IsDali = true,
                    IsMultiInstanceDriver = false,
                    ConfigLockType = -1,
                };
            }

            var res = new MultiDriverRestrictions();

            // Any property whose name starts with "da." marks the driver as DALI.
            res.IsDali = properties.FirstOrDefault(p => p.Info.Name.StartsWith("da.")) != null;
            // SingleOrDefault throws InvalidOperationException if more than one property is named
            // "led.id"; the same holds for "key.mp" below.
            res.IsMultiInstanceDriver = properties.SingleOrDefault(p => p.Info.Name == "led.id") != null;
            var configLockInfo = properties.SingleOrDefault(p => p.Info.Name == "key.mp");
            if (configLockInfo == null)
            {
                res.ConfigLockType = 0; // unlocked
            }
            else
            {
                // Example: a "key.mp" maximum of 70000 gives 2, and a maximum of 255 gives 1.
                res.ConfigLockType = configLockInfo.ScaleValue.Max > 65535 ? 2 : 1; // 2 byte lock or 1 byte lock
            }

            return res;
        }

        private long GetFirstDriverId(long projectId)
        {
            var projectDrivers = GetDriversDDInfo(projectId);
            return projectDrivers.FirstOrDefault()?.DriverId ?? 0;
        }

        public DdInfo GetDriverDDInfo(string driverXml)
        {
            _driverInfoExtractor.Load(driverXml);

            DdInfo driver = _driverInfoExtractor.MetaData;
            return driver;
        }

        /// <summary>
        /// Asks DD Store with "cloud" first and asks again with "field" only if that answer is
        /// false; true from either is enough.
        /// </summary>
        public bool CheckIfDriverIsSupported(DdInfo info)
        {
            var result = _ddStoreClient.Api.DdInfosApi.CheckIfDriverIsSupported(
                0, info.ModelId, info.Gtin, info.FwVersion, "cloud", "");
            if (result)
                return result;
            return _ddStoreClient.Api.DdInfosApi.CheckIfDriverIsSupported(
                0, info.ModelId, info.Gtin, info.FwVersion, "field", "");
        }
        
        public int GetDriverMultiplicity(long projectId, long driverId)
        {
            int driverCount = _driversService.GetDriverMultiplicity(projectId, driverId);
            return driverCount;
        }

        public void SetDriverMultiplicity(long projectId, long driverId, int driverCount)
        {
            // Both bounds are inclusive: 1 and 64 are accepted, while 0 and 65 throw
            // ArgumentException.
            if (driverCount < 1 || driverCount > 64)
            {
                throw new ArgumentException("Parameter driverCount must be in range from 1 to 64");
            }

            // Check compatibility with other drivers in the project if multi driver project
            if (driverCount > 1)
            {
                var drivers = _propertyService.GetProperties(projectId, driverId);
                // With null as the second list, this passes only if the driver itself is DALI and
                // not multi-instance. The lock comparison is skipped because the null side has
                // type -1.
                CheckMultiDriverRestrictions(drivers, null);
            }

            _driversService.SetDriverMultiplicity(projectId, driverId, driverCount);
        }

        /// <summary>
        /// Partially locked features is a hardcoded list of inactive features, separated by semicolons.
        /// </summary>
        /// <returns></returns>
        public string GetPartialLockedFeatures(long projectId, long driverId)
        {
            // The constant named "PartialLocked" holds the locked feature names. A missing, empty
            // or whitespace value gives an empty string.
            string partialLockedFeatures = _constantDatabaseService.GetConstants(projectId, driverId)
                .FirstOrDefault(c => c.Name == "PartialLocked")?.Value;

            if (string.IsNullOrWhiteSpace(partialLockedFeatures))
            {
                return string.Empty;
            }

            // Only features of the current operating mode can be listed.
            var features = _featureService.GetCurrentOperatingModeFeatures(projectId, driverId);
            string inactiveFeatures = this.ResolveFeatures(features, partialLockedFeatures);

            return inactiveFeatures;
        }



        public string CalcAstroDimEnergySavings(long projectId, long driverId, GeoLocation location, string channel)
        {
            try
            {
                string activeFeaturePrefix = DetectActiveAstroDimFeature(projectId, driverId);

                var properties = _propertyService.GetProperties(projectId, driverId);
                var mappingCtx = new MappingContext(properties, null, null, null);
                mappingCtx.SetInstance(channel);
                var extractedProperties = mappingCtx.PropertyMap;

                // Five levels by default; the "asttw" feature uses ten.
                int totalLevels = 5;

                if (activeFeaturePrefix == "asttw")
                {
                    totalLevels = 10;
                }

                // n levels come with n - 1 times. With 5 levels, timeVals holds t0..t3 and lvlVals
                // holds l1..l5 at indexes 0..4.
                var timeVals = new string[totalLevels - 1];
                for (var i = 0; i < totalLevels - 1; i++)
                {
                    // A missing key throws KeyNotFoundException, and an unparsable number below
                    // throws FormatException; the catch turns both into "0".
                    timeVals[i] = extractedProperties[$"{activeFeaturePrefix}.t{i}"].Value;
                }

                var lvlVals = new double[totalLevels + 1];
                for (var i = 0; i < totalLevels; i++)
                {
                    lvlVals[i] = double.Parse(extractedProperties[$"{activeFeaturePrefix}.l{i + 1}"].Value);
                }

                // The extra last slot is set to 0, so lvlVals has one more entry than there are
                // levels.
                lvlVals[totalLevels] = 0;

                // Calculate savings
                double latitude = location.Latitude;
                double longitude = location.Longitude;
                double timeZone = location.TimeZone;

                // A "mo" value above 0 for the active feature turns on the extra level.
                bool isExtraLvlEnabled = int.Parse(extractedProperties[$"{activeFeaturePrefix}.mo"].Value) > 0;

                decimal energySavingPct = AstroDimSavingCalculator.CalculateSaving(isExtraLvlEnabled, timeVals, lvlVals, latitude, longitude, timeZone);

                return energySavingPct.ToString();
            }
            catch (Exception)
            {
                // Faults to zero, to ensure that this does not affect the normal functioning of LDI.
                return "0";
            }
        }

        /// <summary>
        /// Returns the first current-mode feature whose name begins with "ast". Both "ast" and
        /// "asttw" qualify, so list order decides. With no such feature it falls back to "ast".
        /// </summary>
        private string DetectActiveAstroDimFeature(long projectId, long driverId)
        {
            string activeFeaturePrefix = this._featureService.GetCurrentOperatingModeFeatures(projectId, driverId)
                                                   .Select(f => f.Name).Where(f => f.StartsWith("ast"))
                                                   .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(activeFeaturePrefix))
            {
                return activeFeaturePrefix;
            }

            return "ast";
        }

        /// <summary>
        /// Matching is by substring, so feature "ast" is listed when the constant holds
        /// "asttw;clo", even though "ast" is not named on its own. Returns the display names, in
        /// feature order, joined by ';'.
        /// </summary>
        private string ResolveFeatures(IEnumerable<Feature> features, string partialLocked)
        {
            var activeFeatures = new List<string>(5);

            foreach (var feature in features)
            {
                if (partialLocked.Contains(feature.Name))
                {
                    activeFeatures.Add(feature.DisplayName);
                }
            }

            return string.Join(';', activeFeatures);
        }
    }
}
