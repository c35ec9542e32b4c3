/*
 * Builds an XML report of every driver in a project (operating mode, features, properties,
 * permissions and lum-info values), translates it when needed, and returns it as a readable
 * stream. GenerateReport fetches the driver list and lazily produces one element per driver. It
 * wraps them in a versioned Reports root, translates Name and Value attributes unless the locale
 * is "en", and serializes the document. Before each driver element is styled, its property list
 * may have configuration-lock values remapped. For an ast or asttw feature, geo-location values
 * are also overwritten from the project and a computed midnight-shift property is inserted.
 */
using System.Xml.Linq;
using evvito.Database.Contracts;
using evvito.Middlewares;
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.MidnightShiftService;
using evvito.Services.PermissionService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.TranslationService;
using evvito.Utils;

namespace evvito.Services.ReportService
{
    public class ReportService : IReportService
    {
        readonly IDriversService _driversService;
        readonly IOperatingModeService _operatingModeService;
        readonly IFeatureService _featureService;
        readonly IPropertyService _propertyService;
        readonly IPermissionsService _permissionsService;
        readonly ILumInfoService _lumInfoService;
        readonly IProjectInfoDatabaseService _projectInfoService;
        readonly IMidnightShiftService _midnightShiftService;
        readonly ITranslationService _translationService;
        readonly ILogger _logger;

        public ReportService(IDriversService driversService, IOperatingModeService operatingModeService, IFeatureService featureService, IPropertyService propertyService, IPermissionsService permissionsService, ILumInfoService lumInfoService, IProjectInfoDatabaseService projectInfoService, IMidnightShiftService midnightShiftService, ITranslationService translationService, ILogger<ReportService> logger)
        {
            _driversService = driversService;
            _operatingModeService = operatingModeService;
            _featureService = featureService;
            _propertyService = propertyService;
            _permissionsService = permissionsService;
            _lumInfoService = lumInfoService;
            _projectInfoService = projectInfoService;
            _midnightShiftService = midnightShiftService;
            _translationService = translationService;
            _logger = logger;
        }

        /// <summary>
        /// An empty locale falls back to the current request's locale. A non-blank masterKey turns
        /// on configuration-lock remapping for every driver, and serviceKey travels with it. The
        /// caller owns the returned stream.
        /// </summary>
        public async Task<Stream> GenerateReport(long projectId, string locale = "", string? masterKey = null, string? serviceKey = null)
        {
            var driversInfos = _driversService.GetDriversDDInfo(projectId);
            // The sequence is lazy, so no per-driver service call runs until CreateReportXml
            // enumerates it; a failure for any driver therefore surfaces while the root is being
            // filled.
            IEnumerable<XElement> driverXmls = GenerateDriverReportsForAllDrivers(projectId, driversInfos, masterKey, serviceKey);
            var reportXml = CreateReportXml(driverXmls);

            var translatedReport = await TranslatedReport(reportXml, locale);
            var stream = CreateXmlStream(translatedReport);
            return stream;
        }

        private XElement CreateReportXml(IEnumerable<XElement> driverXmls)
        {
            // Translation walks Descendants, which start below this root, so the Version attribute
            // is never translated.
            XElement reports = new XElement("Reports",
                new XAttribute("Version", 5));
            foreach (XElement driverXml in driverXmls)
            {
                reports.Add(driverXml);
            }
            return reports;
        }

        private async Task<XElement> TranslatedReport(XElement xml, string locale)
        {
            if (string.IsNullOrEmpty(locale))
            {
                locale = HttpContextMW.GetCurrentRequestLocale();
            }
            // Only the exact string "en" skips translation; a value such as "en-US" still sends
            // every Name and Value attribute through LocalizeString.
            if (locale == "en")
            {
                return xml;
            }

            // Translate name attributes
            var names = xml
                .Descendants()
                .Attributes("Name");
            await TranslateAttributeValues(names, locale);

            // Translate value attributes
            var values = xml
                .Descendants()
                .Attributes("Value");
            await TranslateAttributeValues(values, locale);

            return xml;
        }

        /// <summary>
        /// Translating values like bit descriptions.
        /// However not translating sharply counted values containing float as UPF or Earth Fault Level (Z0)
        /// </summary>
        /// <param name="attributes">Attributes to translate</param>
        /// <param name="locale">Language</param>
        private async Task TranslateAttributeValues(IEnumerable<XAttribute> attributes, string locale)
        {
            // Attributes are translated one at a time, each awaited before the next, and changed
            // in place on the same tree that TranslatedReport returns.
            foreach (var attribute in attributes)
            {
                // if value is floating number skip translation
                if (double.TryParse(attribute.Value, out var _)) continue;
                // For example, "0.35" parses as a double and stays as it is, while "Enabled" does
                // not parse and is replaced by its localized text.
                attribute.Value = await _translationService.LocalizeString(attribute.Value, locale);
            }
        }

        private Stream CreateXmlStream(XElement reports)
        {
            XDocument xDoc = new XDocument(reports);
            MemoryStream stream = new MemoryStream();
            xDoc.Save(stream);
            // Saving leaves the position at the end; rewinding to 0 lets the caller read the
            // document from its first byte instead of getting an empty read.
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        /// <summary>
        /// Because of yield, enumerating the result twice repeats every service call for every
        /// driver.
        /// </summary>
        private IEnumerable<XElement> GenerateDriverReportsForAllDrivers(long projectId, IEnumerable<DdInfo> drivers, string? masterKey, string? serviceKey)
        {
            foreach (var driver in drivers)
            {
                yield return GenerateDriverReport(projectId, driver, masterKey, serviceKey);
            }
        }

        private XElement GenerateDriverReport(long projectId, DdInfo driver, string? masterKey, string? serviceKey)
        {
            var operatingMode = _operatingModeService.GetCurrentOperatingMode(projectId, driver.DriverId);
            var features = _featureService.GetCurrentOperatingModeFeatures(projectId, driver.DriverId).ToList();
            var props = _propertyService.GetPropertiesDetached(projectId, driver.DriverId).ToList();
            // A blank or whitespace masterKey skips lock handling entirely, even when a serviceKey
            // is supplied.
            if (!string.IsNullOrWhiteSpace(masterKey))
            {
                HandleConfigLock(props, masterKey, serviceKey);
            }
            bool isProgrammed = IsOpModeProgrammed(projectId, driver.DriverId);
            // OrderBy is deferred, so the permissions are sorted by BitIndex only when the report
            // generator enumerates them.
            var permissions = _permissionsService.GetPermissions(projectId, driver.DriverId)
                .OrderBy(p => p.BitIndex);
            var lumInfoValues = GetLumInfos(features, props, projectId, driver.DriverId);

            // This must run after lock handling and before the generator is built, because it
            // mutates props and the astro feature's PropertiesSet. Passing GetGeoLocation as a
            // delegate means the project geo-location is looked up only when an astro feature is
            // present.
            HandleAstroDimMidnightshift(projectId, features, props, GetGeoLocation);

            var styler = new XmlReportGenerator(driver, operatingMode, permissions, features, props, lumInfoValues, _featureService);
            var driverReport = styler.Generate(isProgrammed);
            return driverReport;
        }

        private GeoLocation GetGeoLocation(long projectId)
        {
            // A project without a stored geo-location gets a default GeoLocation, so the astro
            // properties are still overwritten, using its default values.
            var geoLocation = _projectInfoService.GetProjectGeoLocation(projectId) ?? new GeoLocation();
            return geoLocation;
        }

        private void HandleAstroDimMidnightshift(long projectId, IEnumerable<Feature> features, List<InternalProperty> properties, Func<long, GeoLocation> getGeoLocation)
        {
            // SingleOrDefault returns null when neither name is present and throws when more than
            // one feature matches, for example when both ast and asttw exist.
            var astroDimFeature = DetectAstroDimFeature(features);
            if (astroDimFeature != null)
            {
                var geoLocation = getGeoLocation(projectId);
                // Renaming has to happen before HandleGeoLocation builds its name map, because
                // that lookup uses the base names such as "ast.lo" rather than the instanced
                // "ast.lo_0".
                FixPropertyNamesIfInstanced(properties);
                var midnightShift = HandleGeoLocation(properties, projectId, astroDimFeature.Name, geoLocation);
                if (midnightShift != null)
                {
                    InsertAfter(properties, $"{astroDimFeature}.ts", midnightShift);

                    // Appending ", " plus the new name to the comma-separated PropertiesSet makes
                    // the feature list the midnight-shift property among its own.
                    astroDimFeature.PropertiesSet += ", " + midnightShift.Info.Name;
                }
            }
        }

        /// <summary>
        /// Works only on the hard-coded "ast" prefix. The three _0 entries are renamed to their
        /// base names only when "ast.la_0" exists. The three _1 entries are then removed only when
        /// "ast.la_1" also exists. SingleOrDefault throws if any of these names appears twice.
        /// </summary>
        public void FixPropertyNamesIfInstanced(List<InternalProperty> properties)
        {
            // ast: Changing la_0 -> la, to match the ast and ast_1 properties update and make midnightshift properties visible
            var prop = properties.SingleOrDefault(p => p.Info.Name == "ast.la_0");
            if (prop is null) return;
            prop.Info.Name = prop.GetNonInstanceName();
            var longitude = properties.SingleOrDefault(p => p.Info.Name == "ast.lo_0");
            longitude.Info.Name = longitude.GetNonInstanceName();
            var timeZone = properties.SingleOrDefault(p => p.Info.Name == "ast.ts_0");
            timeZone.Info.Name = timeZone.GetNonInstanceName();

            // Removing ast_1 props
            prop = properties.SingleOrDefault(p => p.Info.Name == "ast.la_1");
            if (prop is null) return;
            properties.Remove(prop);
            longitude = properties.SingleOrDefault(p => p.Info.Name == "ast.lo_1");
            properties.Remove(longitude);
            timeZone = properties.SingleOrDefault(p => p.Info.Name == "ast.ts_1");
            properties.Remove(timeZone);
        }

        private Feature? DetectAstroDimFeature(IEnumerable<Feature> features)
        {
            var astroDimFeature = features
                .SingleOrDefault(f => f.Name == "ast" || f.Name == "asttw");
            return astroDimFeature;
        }

        /// <summary>
        /// Insert the midnight shift after the geo location properties.
        /// </summary>
        /// <param name="properties">Input properties of the driver</param>
        /// <param name="propName">The property name after which the new shift should be added</param>
        /// <param name="midnightShift">The property with the calculated midnight shift.</param>
        private void InsertAfter(List<InternalProperty> properties, string propName, InternalProperty midnightShift)
        {
            // If propName is missing (index -1) or names the last element, the shift is appended;
            // otherwise it goes directly after the match. For example, with five properties and
            // the match at index 2, the shift lands at index 3.
            int timeZoneIndex = properties.FindIndex(0, (p) => p.Info.Name == propName);
            if (timeZoneIndex >= 0 && timeZoneIndex < properties.Count - 1)
            {
                properties.Insert(timeZoneIndex + 1, midnightShift);
            }
            else
            {
                properties.Add(midnightShift);
            }
        }

        /// <summary>
        /// Handles the geo location (longitude, latitude)
        /// </summary>
        /// <param name="properties">The input property list (or mutable for output).</param>
        /// <param name="projectId">Project id as needed.</param>
        /// <param name="astro">The feature name base (could be 'astro' or 'ast')</param>
        /// <param name="location">The location to update the properties.</param>
        /// <returns>The result internal property list including updated geo location.</returns>
        private InternalProperty? HandleGeoLocation(List<InternalProperty> properties, long projectId, string astro, GeoLocation location)
        {
            // ToDictionary throws if two properties share a name, so the list must hold unique
            // names at this point.
            Dictionary<string, InternalProperty> propMap = properties.ToDictionary((p) => p.Info.Name, (p) => p);
            // Only the longitude key gates this branch; the latitude and time-zone entries are
            // then read by indexer, so they must exist whenever longitude does.
            if (propMap.ContainsKey(astro + ".lo"))
            {
                var latitude = propMap[astro + ".la"];
                latitude.Value = location.Latitude.ToString();
                var longitude = propMap[astro + ".lo"];
                longitude.Value = location.Longitude.ToString();
                // The computed shift is stored on the location object and then copied as text into
                // the new property's ProgrammingValue.
                location.midnightShift = _midnightShiftService.CalculateMidnightShift(location.TimeZone, location.Latitude, location.Longitude);
                var timeZone = propMap[astro + ".ts"];
                timeZone.Value = location.TimeZone.ToString();
                // add the midnight shift as new property. Implicit insert occurs after geo location!
                var midnightShift = new InternalProperty
                {
                    Info = new DisplayInfo { Name = astro + ".mshift", DisplayName = "MidNight Shift", Unit = "min" },
                    Format = Format.Scale,
                    ProgrammingValue = location.midnightShift.ToString(),
                    ScaleValue = new ScalePropertyValue { Multiplier = 1 }
                };
                return midnightShift;
            }
            return null;
        }

        /// <summary>
        /// Property values which are part of the configuration lock feature are changed, if possible.
        /// </summary>
        /// <param name="props">The property values</param>
        /// <param name="masterKey">The value of the master key property</param>
        /// <param name="serviceKey">The value of the service key property</param>
        private void HandleConfigLock(IEnumerable<InternalProperty> props, string masterKey, string? serviceKey)
        {
            // Properties are keyed by Info.Name, so duplicate names make ToDictionary throw before
            // any key is mapped.
            var propertiesByName = props.ToDictionary((p) => p.Info.Name, (p) => p);
            FamilyKeyMapper.MapKeys(propertiesByName, masterKey, serviceKey, false);
        }

        private bool IsOpModeProgrammed(long projectId, long driverId)
        {
            // The selections string is split on commas and matched exactly. "inf,om" yields true,
            // while "inf, om" yields the token " om" and returns false.
            var progOpMode = _featureService.GetProgrammingSelections(projectId, driverId).Split(new char[] { ',' });
            return progOpMode.Contains("om");
        }

        private IEnumerable<Property> GetLumInfos(IEnumerable<Feature> features, IEnumerable<InternalProperty> properties, long projectId, long driverId)
        {
            if (LumInfosAreProgrammed(features))
            {
                var lumInfos = _lumInfoService.GetProperties(projectId, driverId);
                return lumInfos;
            }
            return Enumerable.Empty<Property>();
        }

        private bool LumInfosAreProgrammed(IEnumerable<Feature> features)
        {
            var lumInfoFeature = features
                .SingleOrDefault(f => f.Name == "inf" && f.Programming);
            return lumInfoFeature != null;
        }
    }
}
