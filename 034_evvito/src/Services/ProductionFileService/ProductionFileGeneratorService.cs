/*
 * Builds a production file for a project and stores it, returning the long that the storage
 * service gives back. For each driver, the code loads the driver description XML from the DD store
 * and resets its properties to their defaults. It then writes in values aggregated from features,
 * properties, constants, switches and LED module data, and marks which memory banks to program.
 * The per-driver roots are nested under one LuminaireDescription document with metadata and keys.
 * That document is encrypted into a package along with the optional images and report. The
 * instance keeps two pieces of state across calls: _propertyCache, which is cleared at the start
 * of each run, and _pfXmlVersion, which the driver steps feed through SetVersion before
 * CreateProductionXml reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using LedModuleStoreRestClient.Models;
using Microsoft.Extensions.Logging;
using evvito.Database;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ReportService;
using evvito.Services.SwitchService;
using evvito.Services.SwitchService.Contracts;
using evvito.Services.TWService;
using evvito.Utils;

namespace evvito.Services.ProductionFileService
{
    public class ProductionFileGeneratorService : IProductionFileGeneratorService
    {
        private readonly IPropertiesAggregator _propertiesAggregator;
        private readonly IProductionFileStorageService _productionFileStorageService;
        private readonly IProjectInfoService _projectInfoService;
        private readonly IDriversService _driversService;
        private readonly PropertyCache _propertyCache;
        private readonly ISwitchService _switchService;
        private readonly ICryptographyService _cryptograpyService;
        private readonly IDDStoreClient _ddStoreClient;
        private readonly IFeatureService _featureService;
        private readonly IReportService _reportService;
        private readonly ILedModuleStoreClient _ledModuleStoreClient;
        private readonly IOperatingModeService _operatingModeService;
        private readonly IConstantDatabaseService _constantDatabaseService;
        private readonly ILogger _logger;
        /// <summary>
        /// Looks up an LED module by id; the only call in this class passes null as the second
        /// argument. It is public so it can be replaced, and it is bound only when a store client
        /// exists. HandleLedModuleId therefore needs it assigned before it processes a driver whose
        /// led.id is positive.
        /// </summary>
        public Func<long, string, LedModule> _getLedModule;
        /// <summary>
        /// Collects the version that driver and document steps request through SetVersion. It is
        /// created once per service instance and is not reset by GenerateProductionFile.
        /// CreateProductionXml reads XmlVersion only after every driver XML has been built.
        /// </summary>
        public PfXmlVersion _pfXmlVersion = new PfXmlVersion();

        /// <summary>
        /// Mapped XML names that may be missing from a driver description without failing the run.
        /// UpdateEcgDescriptionPropertiesOnXml only logs a warning for these names, while any other
        /// missing name becomes an error that is thrown at the end.
        /// </summary>
        private readonly List<string> propertySkipList = new List<string> { "FastFadeTime", "PwmOut-0:PwmPulsWidth", "TWA-0:Voltage1", "TWA-0:Voltage2" };

        public ProductionFileGeneratorService(IPropertiesAggregator propertiesAggregator,
                                              IProductionFileStorageService productionFileStorageService,
                                              IProjectInfoService projectInfoService,
                                              IPropertyService propertyService,
                                              ISwitchService switchService,
                                              IDriversService driversService,
                                              ICryptographyService cryptograpyService,
                                              IDDStoreClient ddStoreClient,
                                              IFeatureService featureService,
                                              IReportService reportService,
                                              ILedModuleStoreClient ledModuleStoreClient,
                                              IOperatingModeService operatingModeService,
                                              IConstantDatabaseService constantDatabaseService,
                                              ILogger<IProductionFileGeneratorService> logger)
        {
            _propertiesAggregator = propertiesAggregator;
            _productionFileStorageService = productionFileStorageService;
            _projectInfoService = projectInfoService;
            // Each service instance owns its own PropertyCache around the property service. Both
            // GenerateDriverXml and GetDriverKeySet read properties through it, so they see the
            // same cached objects within one run.
            _propertyCache = new PropertyCache(propertyService);
            _switchService = switchService;
            _driversService = driversService;
            _cryptograpyService = cryptograpyService;
            _ddStoreClient = ddStoreClient;
            _featureService = featureService;
            _reportService = reportService;
            _ledModuleStoreClient = ledModuleStoreClient;
            // The module lookup delegate is bound only when a store client was injected; otherwise
            // _getLedModule stays null unless it is assigned from outside.
            if (_ledModuleStoreClient != null)
            {
                _getLedModule = _ledModuleStoreClient.Api.ModulesApi.GetModule;
            }
            _operatingModeService = operatingModeService;
            _constantDatabaseService = constantDatabaseService;
            _logger = logger;
        }

        /// <summary>
        /// Runs the whole pipeline in a fixed order: prepare the property cache, trim slave
        /// programming selections, build every driver XML, build the production document and add
        /// keys, collect the images and the report, then package and store. Builder steps after the
        /// driver XMLs depend on work done by the driver step, such as Multiplicity, the version
        /// requests and the programming selections.
        /// </summary>
        public async Task<long> GenerateProductionFile(long projectId, bool includeDecryptedKeys = false, bool useOldLedModuleId = false, List<DdInfo> expectedDrivers = null)
        {
            // Clearing first keeps properties from an earlier run from being reused. DecryptKeys
            // is switched on only when requested and is not switched off anywhere in this method.
            _propertyCache.Clear();
            if (includeDecryptedKeys)
            {
                _propertyCache.DecryptKeys = true;
            }

            var pfOptions = _projectInfoService.GetPfOptions(projectId);

            // Any ProgramAs other than "master", compared case-insensitively, counts as slave. For
            // example, "Master" gives master, while "slave", an empty string or null gives slave.
            var isSlave = !string.Equals(pfOptions.ProgramAs, "master", StringComparison.OrdinalIgnoreCase);
            var driversInfo = _driversService.GetDriversDDInfo(projectId);

            if (isSlave)
            {
                // For slaves the stored programming selections are trimmed before the driver XMLs
                // are built, so GetFeatureProgrammingStatus reads the trimmed selections.
                DisableProgrammingForFeaturesNotVisibleForCurrentOpMode(projectId, driversInfo);
            }

            // Expected drivers become keys of the form Gtin-FwVersion; for example, Gtin 4050300
            // with FwVersion 3 gives "4050300-3". A null list stays null, which turns off the GTIN
            // remapping in HandleGtinMappingFromSyrovio2CalvaRixwitch.
            var expected = expectedDrivers?.Select(d => $"{d.Gtin}-{d.FwVersion}").ToHashSet();
            // ToList forces the lazy per-driver generation here, so every SetVersion call made by
            // the drivers happens before CreateProductionXml reads the version.
            var driverXmls = GenerateDriverXmlForAllDrivers(projectId, driversInfo, useOldLedModuleId, expected, GenerateDriverXml).ToList();

            var projectInfo = _projectInfoService.GetProject(projectId);

            var productionXmlDocument = CreateProductionXml(projectInfo, pfOptions, driverXmls);
            // Keys come from the first driver only; First throws InvalidOperationException when
            // the project has no drivers.
            var driverKeySet = GetDriverKeySet(projectId, driversInfo.First().DriverId);
            KeyHandling.AddKeys(productionXmlDocument.Root.Element("MetaData"), driverKeySet, pfOptions.ReworkKey, pfOptions.IsProtected);

            var driverImageRef = driversInfo.First().PicRef;
            Stream driverImageStream = GetDriverImage(driverImageRef);
            (var luminaireImageStream, var luminaireImageRef) = GetLuminaireImage(projectId, productionXmlDocument);

            // The report is fully generated before packaging, because CreatePackage copies it into
            // its own part.
            var report = await _reportService.GenerateReport(projectId);

            // The using blocks dispose both image streams and the package stream once saving
            // returns; a null driver image stream is accepted by using.
            using (luminaireImageStream)
            using (driverImageStream)
            using (var package = CreatePackage(productionXmlDocument, luminaireImageStream, luminaireImageRef, driverImageStream, driverImageRef, report))
            {
                return _productionFileStorageService.SaveProductionFile(projectId, package);
            }
        }

        /// <summary>
        /// Keeps, for each driver, only those programming selections that belong to the current
        /// operating mode, plus "om", and writes the reduced comma-separated string back. Drivers
        /// without stored selections are skipped.
        /// </summary>
        private void DisableProgrammingForFeaturesNotVisibleForCurrentOpMode(long projectId, IEnumerable<DdInfo> ddInfos)
        {
            foreach (var ddInfo in ddInfos)
            {
                var programmingSelectionString = _featureService.GetProgrammingSelections(projectId, ddInfo.DriverId);
                if (programmingSelectionString == null)
                {
                    continue;
                }
                var curFeatures = _featureService.GetCurrentOperatingModeFeatures(projectId, ddInfo.DriverId).Select(f => f.Name).ToHashSet();
                // "om" is always kept, even when it is not one of the current operating mode's
                // features.
                curFeatures.Add("om");
                // Empty entries are dropped. For example, "da,,om" splits into da and om, and the
                // rebuilt string "da,om" differs from the original, so it is written back.
                var programmedFeatures = new List<string>(programmingSelectionString.Split(',', StringSplitOptions.RemoveEmptyEntries));
                var disabledFeatures = new List<string>(programmedFeatures.Count);

                foreach (var name in programmedFeatures)
                {
                    if (curFeatures.Contains(name))
                    {
                        disabledFeatures.Add(name);
                    }
                }
                string newProgrammingSelectionString = string.Join(',', disabledFeatures);
                // Writes only when the string changed. With current features {da}, "da,pod,om"
                // becomes "da,om" and is stored, while an unchanged selection causes no write.
                if (programmingSelectionString != newProgrammingSelectionString)
                {
                    _featureService.SetProgrammingSelections(projectId, ddInfo.DriverId, newProgrammingSelectionString);
                }
            }
        }

        /// <summary>
        /// Loads the project's luminaire image and records its file name in the production XML. A
        /// missing image is not an error.
        /// </summary>
        private (Stream, string) GetLuminaireImage(long projectId, XDocument document)
        {
            try
            {
                (var image, var filename) = _projectInfoService.GetLuminaireImage(projectId);
                AddLuminaireImageRefToXml(document, filename);
                return (image, filename);
            }
            catch (ProjectLuminaireImageNotFoundException)
            {
                // An empty stream with a null reference makes CreatePackage skip the image part,
                // and the LuminaireImage element stays empty.
                return (new MemoryStream(), null);
            }
        }

        /// <summary>
        /// Returns the embedded resource "evvito.Resources.empty.png" from the assembly that
        /// defines ProjectInfoService. GetManifestResourceStream returns null if that resource is
        /// absent.
        /// </summary>
        private Stream GetDriverImage(string picRef)
        {
            var assembly = Assembly.GetAssembly(typeof(ProjectInfoService));
            var image = assembly.GetManifestResourceStream("evvito.Resources.empty.png");
            return image;
        }

        /// <summary>
        /// Lazily yields one XML element per driver from the supplied generator. Nothing runs until
        /// the sequence is enumerated, which GenerateProductionFile does through ToList.
        /// </summary>
        private IEnumerable<XElement> GenerateDriverXmlForAllDrivers(long projectId, IEnumerable<DdInfo> ddInfos,
                                                                        bool useOldLedModuleId, HashSet<string> expectedDrivers, Func<long, DdInfo, bool, HashSet<string>, XElement> generateDriverXml)
        {
            foreach (var ddInfo in ddInfos)
            {
                yield return generateDriverXml(projectId, ddInfo, useOldLedModuleId, expectedDrivers);
            }
        }

        /// <summary>
        /// Produces one driver's ECG description root. It parses the driver XML from the DD store,
        /// then runs these steps in order: defaults, operating mode marks, the LED module, partial
        /// programming, the mapped values, hex keys, luminaire info data sources and multiplicity.
        /// Last, it raises _pfXmlVersion as needed for the driver's features and switches.
        /// </summary>
        private XElement GenerateDriverXml(long projectId, DdInfo ddInfo, bool useOldLedModuleId, HashSet<string> expectedDrivers)
        {
            _logger.LogInformation($"GenerateDriverXml {projectId} - {ddInfo?.BasicCode}/{ddInfo?.ModelId}");
            var properties = _propertyCache.GetProperties(projectId, ddInfo.DriverId);
            var switches = _switchService.GetSwitches(projectId, ddInfo.DriverId);
            var geo = _projectInfoService.GetLocation(projectId);

            var curFeatures = _featureService.GetCurrentOperatingModeFeatures(projectId, ddInfo.DriverId);
            // Fallback operating mode, used only when no operating mode service was injected. Its
            // value set is what MarkActiveOperatingMode and the DALI addressing version check
            // compare against.
            var curOperatingModeValues = new OperatingMode
            {
                ProjectId = projectId,
                DriverId = ddInfo.DriverId,
                Name = "TesdtDummy",
                FeatureSet = "",
                ValuesSet = "xml_switch1=140;xml_switch2=1"
            };
            if (_operatingModeService != null)
            {
                curOperatingModeValues = _operatingModeService.GetCurrentOperatingMode(projectId, ddInfo.DriverId);
            }

            // Must run before Aggregate, because it edits the ProgrammingValue of the same
            // property objects that the aggregator reads.
            DisableFeaturesHiddenByOpMode(properties, curFeatures.Select(p => p.Name));
            var features = _featureService.GetFeatures(projectId, ddInfo.DriverId);
            // Which alternative feature survives depends on the operating mode's available feature
            // names, not on curFeatures.
            var resolvedFeatures = ResolveMultiFeatureMappings(features, curOperatingModeValues.GetAvailableFeatureNames().ToList());
            var constants = _constantDatabaseService.GetConstants(projectId, ddInfo.DriverId);
            // ToList fixes the aggregated UpdatableProperty items. They are enumerated several
            // times below, and UpdateDriverModuleIdProperties changes their Value in place before
            // they are written to the XML.
            var properties2Update = _propertiesAggregator.Aggregate(resolvedFeatures, properties, new MappingContext(null,
                                                                                            constants,
                                                                                            switches,
                                                                                            (id) => _ledModuleStoreClient.Api.ModulesApi.GetModule(id))
            { GeoLocation = geo }).ToList();

            string xmlDescription = string.Empty;
            // A blank GTIN or the value "0" selects the lookup by model id. Otherwise the
            // description is fetched by GTIN, firmware version and hardware version.
            if (string.IsNullOrWhiteSpace(ddInfo.Gtin) || ddInfo.Gtin == "0")
            {
                xmlDescription = _ddStoreClient.GetDriverXmlFromModelId(ddInfo.ModelId);
            }
            else
            {
                xmlDescription = _ddStoreClient.GetDriverXml(ddInfo.Gtin, ddInfo.FwVersion, ddInfo.HwVersion);
            }
            // XDocument.Parse throws XmlException when the returned text is not well-formed XML.
            var driverXmlDoc = XDocument.Parse(xmlDescription);

            this.HandleGtinMappingFromSyrovio2CalvaRixwitch(driverXmlDoc.Root.Element("MetaData"), expectedDrivers);

            // Defaults are written first, so later steps overwrite only the mapped properties and
            // every other property keeps its driver default.
            SetAllDDFilePropertiesToDefaultValues(driverXmlDoc.Root);
            MarkActiveOperatingMode(driverXmlDoc.Root, curOperatingModeValues);
            // Expects at most one led.id and at most one led.ser property; SingleOrDefault throws
            // when a name occurs twice.
            XElement ledModuleXml = HandleLedModuleId(useOldLedModuleId, properties2Update, properties.SingleOrDefault(p => p.Info.Name == "led.id"), properties.SingleOrDefault(p => p.Info.Name == "led.ser"));
            IncludeLedModuleXml(driverXmlDoc.Root, ledModuleXml);

            // Both flags are read from the programming selections, which have already been trimmed
            // for slaves.
            var daliProgramming = GetFeatureProgrammingStatus(projectId, ddInfo.DriverId, "da");
            var omProgramming = GetFeatureProgrammingStatus(projectId, ddInfo.DriverId, "om");
            SetPartialProgramming(driverXmlDoc, properties2Update, daliProgramming, omProgramming);
            UpdateEcgDescriptionPropertiesOnXml(driverXmlDoc, properties2Update);

            // Runs after the values are written, because it parses each key SetValue as a decimal
            // number and rewrites it as hex. A second pass would fail on the 0x prefix.
            FormatKeysInHex(driverXmlDoc);

            HandleLumInfoDataGeneration(driverXmlDoc, properties);

            // Must run here, because GetMultiDriverOptions later reads this Multiplicity element
            // from a single driver.
            SetMultiplicity(driverXmlDoc.Root.Element("MetaData"), projectId, ddInfo.DriverId);
            SetVersion4EnabledDaliAddressing(properties, curOperatingModeValues);
            SetVersion4RGBWFeature(curFeatures, 9);
            SetVersion4MultiInstanceOpModeRefValues(switches, 11);

            return driverXmlDoc.Root;
        }

        /// <summary>
        /// Switches the driver description to its alternative GTIN when the caller expects that
        /// alternative. For example, expected {"G1-5"}, GTIN G2, FW_Major 5 and Alternativ Gtin G1
        /// lead to GTIN G1 and the alternative BasicCode. If neither key is expected, nothing
        /// changes.
        /// </summary>
        private void HandleGtinMappingFromSyrovio2CalvaRixwitch(XElement metaData, HashSet<string> expectedDrivers)
        {
            var alt = metaData.Element("Alternativ");
            if (alt != null && expectedDrivers != null)
            {
                var gtin = metaData.Element("GTIN")?.Value ?? string.Empty;
                var fw = metaData.Element("FW_Major")?.Value ?? string.Empty;

                // The description's own GTIN is expected, so it stays as it is.
                if (expectedDrivers.Contains(gtin + "-" + fw))
                {
                    return;
                }

                var altGtin = alt.Attribute("Gtin")?.Value ?? string.Empty;
                if (expectedDrivers.Contains(altGtin + "-" + fw))
                {
                    // This path requires a GTIN element and a BasicCode attribute on Alternativ;
                    // the firmware part of the key is always the description's FW_Major.
                    metaData.Element("GTIN").Value = altGtin;
                    metaData.Element("BasicCode").Value = alt.Attribute("BasicCode").Value;
                }
            }
        }

        /// <summary>
        /// Each multiMappings entry lists a base feature and an alternative. When both are present,
        /// only one is kept: if the alternative is in the operating mode, the base is dropped, and
        /// otherwise the alternative is dropped.
        /// </summary>
        public IEnumerable<Feature> ResolveMultiFeatureMappings(IEnumerable<Feature> features, List<string> curOpModeFeatures)
        {
            string[] multiMappings = new[]
            {
                "ast,asttw",
            };

            var features2Remove = new List<string>();
            var featureNames = features.Select(f => f.Name).ToList();
            foreach (var multiMapping in multiMappings)
            {
                var mapping = multiMapping.Split(',', StringSplitOptions.RemoveEmptyEntries);

                // With features {ast, asttw, da} and asttw in the operating mode, ast is removed;
                // without asttw in the mode, asttw is removed. With only one of the pair present,
                // nothing is removed.
                if (featureNames.Contains(mapping[0]) && featureNames.Contains(mapping[1]))
                {
                    if (curOpModeFeatures.Contains(mapping[1]))
                    {
                        features2Remove.Add(mapping[0]);
                    }
                    else
                    {
                        features2Remove.Add(mapping[1]);
                    }
                }
            }

            if (features2Remove.Count == 0)
            {
                // Returns the input sequence itself when no pair applies.
                return features;
            }

            // Where is deferred, so the filter runs again each time the result is enumerated.
            var resolved = features.Where(f => !features2Remove.Contains(f.Name));

            return resolved;
        }

        /// <summary>
        /// Switches off the enable properties of listed features that are absent from the current
        /// operating mode. This changes ProgrammingValue in place, so callers see the change in the
        /// same objects.
        /// </summary>
        public void DisableFeaturesHiddenByOpMode(IEnumerable<InternalProperty> properties, IEnumerable<string> curFeatures)
        {
            string[] hiddenNameIfNotInOpMode = new[]
            {
                "pod",
            };

            var featuresNotInOpMode = new HashSet<string>(hiddenNameIfNotInOpMode);
            var curFeaturesSet = curFeatures.ToHashSet();
            featuresNotInOpMode.ExceptWith(curFeaturesSet);

            // Enable properties are names ending in ".en" or containing ".en_", such as pod.en and
            // pod.en_0.
            var enProperties = properties.Where(p => p.Info.Name.EndsWith(".en") || p.Info.Name.Contains(".en_")).ToList();
            foreach (var featureNotInOpMode in featuresNotInOpMode)
            {
                var propPrefix = featureNotInOpMode + ".";
                foreach (var enProp in enProperties)
                {
                    if (enProp.Info.Name.StartsWith(propPrefix))
                    {
                        // If "pod" is missing from the current features, pod.en and pod.en_1 get
                        // "0". If "pod" is present, the ExceptWith above removes it and nothing
                        // changes.
                        enProp.ProgrammingValue = "0";
                    }
                }
            }
        }

        /// <summary>
        /// Adds an Active flag to each named Mode under OperatingModes. The flag is true when the
        /// mode's parsed values match the current operating mode's value set.
        /// </summary>
        public void MarkActiveOperatingMode(XElement ecgDescription, OperatingMode curOpMode)
        {
            var allOpModes = ecgDescription.Element("OperatingModes")?.Descendants("Mode")?.Where(om => om?.Attribute("Name") != null);
            // Element returns null when there is no OperatingModes element, and the
            // null-conditional chain then yields null.
            if (allOpModes == null)
            {
                return;
            }

            foreach (var opMode in allOpModes)
            {
                var opModeValues = DriverInfoExtractor.ParseOperatingMode(opMode, 0);
                var isActive = curOpMode.CompareValueSet(opModeValues);
                // XElement.Add throws InvalidOperationException if a Mode already carries an
                // Active attribute, so this must run once per parsed document.
                opMode.Add(new XAttribute("Active", isActive));
            }
        }

        /// <summary>
        /// Reads the driver's LED module id and serial, combines them, fetches the module and
        /// returns it as LEDModule XML. It returns null when there is no led.id property or the id
        /// is not positive. When an old module id applies, it first rewrites the id properties to
        /// the old id.
        /// </summary>
        public XElement HandleLedModuleId(bool useOldLedModuleId, IEnumerable<UpdatableProperty> updatableProperties, InternalProperty ledModuleId, InternalProperty serial)
        {
            if (ledModuleId == null)
            {
                return null;
            }

            // Both values must be decimal integers, and a led.ser property is needed whenever
            // led.id exists.
            var driverLedModuleId = long.Parse(ledModuleId.ProgrammingValue);
            var driverLedModuleIdSerial = long.Parse(serial.ProgrammingValue);

            if (driverLedModuleId > 0)
            {
                // The stored id and the serial are combined by TWCalculator into the id used for
                // the store lookup.
                driverLedModuleId = TWCalculator.CalcLedModuleId(driverLedModuleId, driverLedModuleIdSerial);

                var module = _getLedModule(driverLedModuleId, null);

                // Only when the caller asked for old ids and the module was changed within the
                // last 20 seconds are the properties redirected to OldId.
                if (DetectUsageOfOldModuleId(useOldLedModuleId, module))
                {
                    long oldId = module.OldId.Value;
                    UpdateDriverModuleIdProperties(updatableProperties, oldId);

                    // delete the module after it has been delivered to leditapi
                    if (_ledModuleStoreClient != null)
                    {
                        var newModuleId = module.Id;
                        // The delete runs on the thread pool and is not awaited, so generation
                        // does not wait for it and its result is not checked here.
                        Task.Run(() => _ledModuleStoreClient.Api.ModulesApi.DeleteModule(newModuleId));
                    }

                    // The XML then carries the old id, matching the property values written just
                    // before.
                    module.Id = oldId;
                }

                var ledModuleXml = CreateLedModuleXml(module);

                return ledModuleXml;
            }

            return null;
        }

        /// <summary>
        /// True only when old ids are requested, OldId is positive and LastModified lies less than
        /// 20 seconds before the local DateTime.Now. For example, a change 5 seconds ago with OldId
        /// 42 gives true, while one 30 seconds ago gives false.
        /// </summary>
        private static bool DetectUsageOfOldModuleId(bool useOldLedModuleId, LedModule module)
        {
            var lastUpdatedIsRecent = DateTime.Now.Subtract(module.LastModified).TotalSeconds < 20;
            return useOldLedModuleId && (module.OldId != null && module.OldId > 0 && lastUpdatedIsRecent);
        }

        /// <summary>
        /// Splits the id across the two TWA-0 properties and does nothing unless both are present.
        /// </summary>
        private void UpdateDriverModuleIdProperties(IEnumerable<UpdatableProperty> updatableProperties, long oldId)
        {
            var ledModuleId = updatableProperties.SingleOrDefault(p => p.XmlName == "TWA-0:LEDModuleID");
            var ledModuleIdExt = updatableProperties.SingleOrDefault(p => p.XmlName == "TWA-0:LEDModuleIDExt");
            if (ledModuleId != null && ledModuleIdExt != null)
            {
                // For example, oldId 70000 gives LEDModuleID 65535 and LEDModuleIDExt 70000, while
                // oldId 1234 gives 1234 and 0.
                if (oldId > 65535)
                {
                    ledModuleId.Value = "65535";
                    ledModuleIdExt.Value = oldId.ToString();
                }
                else
                {
                    ledModuleId.Value = oldId.ToString();
                    ledModuleIdExt.Value = "0";
                }
            }
        }

        /// <summary>
        /// Replaces the LEDModule element of the driver root with the generated one. A null module
        /// leaves the driver's existing LEDModule untouched.
        /// </summary>
        private void IncludeLedModuleXml(XElement driverXmlRoot, XElement ledModuleXml)
        {
            if (ledModuleXml != null)
            {
                // remove any attached Ledmodule XML
                var ledmoduleNode = driverXmlRoot.Element("LEDModule");
                if (ledmoduleNode != null)
                {
                    ledmoduleNode.Remove();
                }

                driverXmlRoot.Add(ledModuleXml);
            }
        }

        /// <summary>
        /// Requests version 7 when dadr.en is "1". It also looks at dadr.en_0 = "1": with one dadr
        /// instance in the operating mode it requests 7, and with two or more it requests 10. With
        /// zero instances dadr.en_0 requests nothing.
        /// </summary>
        public void SetVersion4EnabledDaliAddressing(IEnumerable<InternalProperty> properties, OperatingMode curOpMode)
        {
            var singleAdressingProp = properties.SingleOrDefault(p => p.Info.Name == "dadr.en");
            if (singleAdressingProp != null && singleAdressingProp.ProgrammingValue == "1")
            {
                _pfXmlVersion.SetVersion(7);
            }

            singleAdressingProp = properties.SingleOrDefault(p => p.Info.Name == "dadr.en_0");
            var adrCount = curOpMode.GetFeatureInstanceCount("dadr");
            if (singleAdressingProp != null && singleAdressingProp.ProgrammingValue == "1")
            {
                if (adrCount == 1)
                {
                    _pfXmlVersion.SetVersion(7);
                }

                if (adrCount >= 2)
                {
                    _pfXmlVersion.SetVersion(10);
                }
            }
        }

        /// <summary>
        /// Requests the given version when the current operating mode has an rgbw feature;
        /// GenerateDriverXml passes 9.
        /// </summary>
        public void SetVersion4RGBWFeature(IEnumerable<Feature> curFeatures, int version)
        {
            if (curFeatures.Any(f => (f.Name == "rgbw")))
            {
                _pfXmlVersion.SetVersion(version);
            }
        }

        public void SetVersion4MultiInstanceOpModeRefValues(IEnumerable<Switch> switches, int version)
        {
            // Any '|' in a switch value, such as "1|2", requests the given version;
            // GenerateDriverXml passes 11.
            if (switches.Any(s => s.Value.Contains('|')))
            {
                _pfXmlVersion.SetVersion(version);
            }
        }

        /// <summary>
        /// Appends the driver's multiplicity from the drivers service to MetaData, where
        /// GetMultiDriverOptions later reads it.
        /// </summary>
        private void SetMultiplicity(XElement metaData, long projectId, long driverId)
        {
            var multiplicity = _driversService.GetDriverMultiplicity(projectId, driverId);
            metaData.Add(new XElement("Multiplicity", multiplicity));
        }

        /// <summary>
        /// Adds data source references for luminaire info. Year and Week come from the programming
        /// date when inf.useprogrammingdate is "1", and an identification number comes from the
        /// time when inf.generateluminaireid is "1". The referenced entries are attached to a root
        /// DataSource element.
        /// </summary>
        private void HandleLumInfoDataGeneration(XDocument driverXmlDoc, IEnumerable<InternalProperty> properties)
        {
            var datasourceItems = new List<XElement>(3);

            var useProgrammingDate = properties.SingleOrDefault(p => p.Info.Name == "inf.useprogrammingdate");
            if (useProgrammingDate?.ProgrammingValue == "1")
            {
                var conProp = properties.SingleOrDefault(p => p.Info.Name == "inf.con");
                // Year is at offset 0 and Week at offset 1 inside the property that inf.con maps
                // to, and each data source entry is one byte; inf.con must exist when this branch
                // runs.
                SetActiveRef(driverXmlDoc, conProp.MappedElement, "Year", "0");
                SetActiveRef(driverXmlDoc, conProp.MappedElement, "Week", "1");

                datasourceItems.Add(CreateDataSourceElement("Year", "xsd:unsignedByte", "1", "System.Date.YY"));
                datasourceItems.Add(CreateDataSourceElement("Week", "xsd:unsignedByte", "1", "System.Date.WW"));
            }

            var generateLumId = properties.SingleOrDefault(p => p.Info.Name == "inf.generateluminaireid");
            if (generateLumId?.ProgrammingValue == "1")
            {
                var oemProp = properties.SingleOrDefault(p => p.Info.Name == "inf.oemid");
                // The identification number is an 8-byte unsigned value placed at offset 0 of the
                // property that inf.oemid maps to.
                SetActiveRef(driverXmlDoc, oemProp.MappedElement, "Identification Number", "0");
                datasourceItems.Add(CreateDataSourceElement("Identification Number", "xsd:unsignedLong", "8", "System.Date.Time"));
            }

            // Nothing is added when neither option is enabled.
            GenerateDataSource(driverXmlDoc, datasourceItems);
        }

        /// <summary>
        /// Builds one Ref entry with ID, DatType and ByteSize, and adds a SourceType only when one
        /// is given.
        /// </summary>
        private XElement CreateDataSourceElement(string id, string dataType, string size, string sourceType = null)
        {
            var element = new XElement("Ref",
                                       new XAttribute("ID", id),
                                       new XAttribute("DatType", dataType),
                                       new XAttribute("ByteSize", size));

            if (sourceType != null)
            {
                element.Add(new XAttribute("SourceType", sourceType));
            }

            return element;
        }

        /// <summary>
        /// Marks the Format of the property whose PgmName equals propertyName as having active
        /// references, and appends an ActiveRef child with the given ID and offset. Unknown
        /// properties or properties without a Format are ignored.
        /// </summary>
        private void SetActiveRef(XDocument driverXmlDoc, string propertyName, string refId, string offset)
        {
            // Every Property element needs a PgmName attribute, and at most one may match;
            // SingleOrDefault throws on two matches.
            var propertyNode = driverXmlDoc.Descendants("Property")
                                           .Where(x => x.Attribute("PgmName").Value == propertyName)
                                           .SingleOrDefault();
            if (propertyNode != null)
            {
                var formatNode = propertyNode.Element("Format");
                if (formatNode != null)
                {
                    // The flag ends up "true" whether or not the attribute existed. Each call
                    // appends another child, so Year and Week both sit under the same Format.
                    if (formatNode.Attribute("ActiveRef") == null)
                    {
                        formatNode.Add(new XAttribute("ActiveRef", "true"));
                    }
                    else
                    {
                        formatNode.Attribute("ActiveRef").Value = "true";
                    }

                    formatNode.Add(new XElement("ActiveRef",
                                                new XAttribute("ID", refId),
                                                new XAttribute("Offset", offset)));
                }
            }
        }

        /// <summary>
        /// Attaches the collected Ref entries under a DataSource element at the document root, and
        /// only when there is at least one.
        /// </summary>
        private void GenerateDataSource(XDocument document, List<XElement> elements)
        {
            if (elements.Count == 0)
            {
                return;
            }
            var dataSource = new XElement("DataSource",
                                          elements);
            document.Root.Add(dataSource);
        }

        /// <summary>
        /// Builds the LEDModule element with Name, ID and Type, plus one Property per module
        /// property. Values whose name starts with "Physical" are parsed as Kelvin integers and
        /// converted with MirekConverter.Kelvin2Mirek; all other values are copied as they are.
        /// </summary>
        private XElement CreateLedModuleXml(LedModule module)
        {
            var ledmoduleNode = new XElement("LEDModule",
                                             new XAttribute("Name", module.Name),
                                             new XAttribute("ID", module.Id),
                                             new XAttribute("Type", module.Type));

            foreach (var property in module.Properties)
            {
                var setValue = property.Value;

                if (property.Info.Name.StartsWith("Physical"))
                {
                    setValue = MirekConverter.Kelvin2Mirek(long.Parse(setValue)).ToString();
                }

                ledmoduleNode.Add(new XElement("Property",
                                               new XAttribute("PgmName", property.Info.Name),
                                               new XAttribute("SetValue", setValue)));
            }

            return ledmoduleNode;
        }

        /// <summary>
        /// True only when the comma-separated selections contain the exact name. For example,
        /// "da,om" contains "da", but "dadr" alone does not match "da". No stored selections gives
        /// false.
        /// </summary>
        private bool GetFeatureProgrammingStatus(long projectId, long driverId, string feature)
        {
            var programmingSelectionString = _featureService.GetProgrammingSelections(projectId, driverId);
            if (programmingSelectionString == null)
            {
                return false;
            }

            var selections = programmingSelectionString.Split(',');
            return selections.Contains(feature);
        }

        /// <summary>
        /// Finds every Scale whose Type is xsd:MSKPassword and rewrites its decimal SetValue as
        /// 4-byte hex.
        /// </summary>
        private void FormatKeysInHex(XDocument document)
        {
            var keys = document.Descendants("Scale").Where(x => x.Attribute("Type")?.Value == "xsd:MSKPassword").ToList();
            keys.ForEach(p => ReFormatKeyProperty(p, 4));
        }

        /// <summary>
        /// Parses SetValue as a decimal long. A length of 2 pads to at least 4 hex digits and any
        /// other length to at least 8; for example, 255 becomes "0x000000FF".
        /// </summary>
        private void ReFormatKeyProperty(XElement scale, int keyByteLength)
        {
            var setValueAttribute = scale.Attribute("SetValue");
            long setValue = long.Parse(setValueAttribute.Value.ToString());
            if (keyByteLength == 2)
            {
                setValueAttribute.Value = $"0x{setValue:X4}";
            }
            else
            {
                setValueAttribute.Value = $"0x{setValue:X8}";
            }
        }

        /// <summary>
        /// Builds the driver's key set from its key properties when the current operating mode has
        /// a "key" feature. Without that feature, the default set is returned.
        /// </summary>
        private DriverKeySet GetDriverKeySet(long projectId, long driverId)
        {
            var properties = _propertyCache.GetProperties(projectId, driverId);
            var curFeatures = _featureService.GetCurrentOperatingModeFeatures(projectId, driverId);
            var configLockFeature = curFeatures.FirstOrDefault(f => f.Name == "key");
            if (configLockFeature == null)
            {
                return DriverKeySet.DefaultSetIfNoKeys; // no key feature, so nothin todo
            }

            // The key feature's mapping type decides the OEM key type; unsupported types throw
            // ArgumentException.
            var oemKeyType = DetectKeyType(configLockFeature.MappingType);
            // key.mp must exist exactly once, while key.sp is optional.
            var masterKeyProp = properties.Single(p => p.Info.Name == "key.mp");
            var serviceKeyProp = properties.SingleOrDefault(p => p.Info.Name == "key.sp");

            var allKeyProp = properties.SingleOrDefault(p => p.Info.Name == "key.all")?.ProgrammingValue;
            var isTypeApassword = false;
            // Only a key.all value of exactly "0" selects the type A password; a missing, blank or
            // other value leaves it false.
            if (!string.IsNullOrWhiteSpace(allKeyProp))
            {
                if (allKeyProp == "0")
                {
                    isTypeApassword = true;
                }
            }

            var driverKeySet = new DriverKeySet(oemKeyType, masterKeyProp.ProgrammingValue, serviceKeyProp?.ProgrammingValue, isTypeApassword, true);

            return driverKeySet;
        }

        /// <summary>
        /// Maps "11" and "12" to type1 and "13" and "14" to type2, and throws for anything else.
        /// </summary>
        private OemKeyType DetectKeyType(string mappingType)
        {
            if (mappingType == "11" || mappingType == "12")
            {
                return OemKeyType.type1;
            }

            if (mappingType == "13" || mappingType == "14")
            {
                return OemKeyType.type2;
            }

            throw new ArgumentException("ConfigLock not supportet mapping type");
        }

        /*
         * 4.6 Partial programming
         * From version 5 on it is possible, to execute a partial programming of a driver. Therefore informational and/or security
         * related memory banks could be deselected.
         * This is done by adding an attribute “Programming” to an “MemoryBank” element. The attribute can have the values’ true’ or
         * ‘false’. The element “SubDevice” in ECGDescription and “DaliProperties” in a LuminaireDescription must have this attribute,
         * too. If the attribute at the SubDevice is false, the parent programming must be off.
         */
        public void SetPartialProgramming(XDocument document, IEnumerable<UpdatableProperty> properties, bool daliProgramming, bool omProgramming)
        {
            // Memory bank names come from the mapped properties. For example, TWA-0:LEDModuleID
            // with Programming true, PwmOut-0:X with false, and FastFadeTime with false give
            // programmed {TWA-0} and non-programmed {PwmOut-0, DALI}.
            var programmedMemBanks = MapProgrammingUpdatableProperties2Memorybanks(properties);
            var nonProgrammedMemBanksOfSubDevice = GetNonProgrammedSetOfMemBanks(properties, programmedMemBanks);

            var allSubDevices = document.Descendants("SubDevice");

            UpdateProgrammingSelection(allSubDevices, programmedMemBanks, nonProgrammedMemBanksOfSubDevice);

            UpdateDaliProgramming(document, daliProgramming);
            UpdateOpModeProgramming(document, omProgramming);
        }

        /// <summary>
        /// Sets Programming on the first DALIProperties element from the "da" selection.
        /// </summary>
        private void UpdateDaliProgramming(XDocument document, bool programming)
        {
            var daliPropNode = document.Descendants("DALIProperties");
            if (daliPropNode == null)
            {
                return;
            }

            var daliNode = daliPropNode.FirstOrDefault();

            // Only an existing Programming attribute is changed; when the attribute is absent,
            // nothing is added.
            daliNode?.Attribute("Programming")?.SetValue(programming);
        }

        private void UpdateOpModeProgramming(XDocument document, bool programming)
        {
            var opModeNodes = document.Descendants("OperatingModes");
            if (opModeNodes == null)
            {
                return;
            }

            var opModeNode = opModeNodes.FirstOrDefault();

            // Same rule as for DALI: the first OperatingModes element is touched only if it
            // already has a Programming attribute.
            opModeNode?.Attribute("Programming")?.SetValue(programming);
        }

        /// <summary>
        /// Sets Programming to false or true on each SubDevice whose PgmName is a non-programmed or
        /// programmed bank. PowerInfo is always left alone.
        /// </summary>
        private void UpdateProgrammingSelection(IEnumerable<XElement> allSubDevices, HashSet<string> programmingEnabledMemorybanks, HashSet<string> nonProgrammedMemoryBanks)
        {
            var noUpdateNeeded = new HashSet<string> { "PowerInfo" };
            foreach (var subDevice in allSubDevices)
            {
                var progSubDevice = subDevice.Attribute("PgmName").Value;
                if (!noUpdateNeeded.Contains(progSubDevice))
                {
                    // The two sets are disjoint, so at most one branch applies, and subdevices in
                    // neither set keep their current attribute.
                    if (nonProgrammedMemoryBanks.Contains(progSubDevice))
                    {
                        SetProgrammingAttribute(subDevice, false);
                    }
                    if (programmingEnabledMemorybanks.Contains(progSubDevice))
                    {
                        SetProgrammingAttribute(subDevice, true);
                    }
                }
            }
        }

        /// <summary>
        /// Creates or overwrites the attribute; the bool is written as lowercase "true" or "false".
        /// </summary>
        private static void SetProgrammingAttribute(XElement subdevice, bool progValue)
        {
            var progAttibute = subdevice.Attribute("Programming");
            if (progAttibute == null)
            {
                subdevice.Add(new XAttribute("Programming", progValue));
            }
            else
            {
                progAttibute.SetValue(progValue);
            }
        }

        /// <summary>
        /// All banks referenced by any mapped property, minus the banks with at least one
        /// programmed property.
        /// </summary>
        private HashSet<string> GetNonProgrammedSetOfMemBanks(IEnumerable<UpdatableProperty> properties, HashSet<string> programmedMemBanks)
        {
            var nonProgrammedMemBanksOfSubDevice = properties.Select(p => ExtractMemorybankName(p)).Distinct().ToHashSet();

            nonProgrammedMemBanksOfSubDevice.ExceptWith(programmedMemBanks);

            return nonProgrammedMemBanksOfSubDevice;
        }

        /// <summary>
        /// Banks that have at least one property with Programming set.
        /// </summary>
        private HashSet<string> MapProgrammingUpdatableProperties2Memorybanks(IEnumerable<UpdatableProperty> properties)
        {
            var programmingEnabledMemorybanks = properties.Where(p => p.Programming)
                                                          .Select(p => ExtractMemorybankName(p))
                                                          .Distinct()
                                                          .ToHashSet();
            return programmingEnabledMemorybanks;
        }

        /// <summary>
        /// The bank is the part before the colon. For example, "TWA-0:LEDModuleID" gives "TWA-0",
        /// while "FastFadeTime", or a name with two colons, falls back to "DALI".
        /// </summary>
        private string ExtractMemorybankName(UpdatableProperty p)
        {
            var memBankPropAttr = p.XmlName.Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (memBankPropAttr.Length != 2)
            {
                return "DALI"; // if there is no memorybank part, DALI is the default
            }

            return memBankPropAttr[0];
        }

        /// <summary>
        /// Writes an OPC package into memory with the encrypted production XML as
        /// "LuminarieProductionV4.xml". Each image is added under its file name and the report as
        /// "report.rpt", but each only when present. The stream is returned rewound to the start.
        /// </summary>
        private MemoryStream CreatePackage(XDocument document, Stream luminaireImageStream, string luminaireImageRef, Stream driverImageStream, string driverImageRef, System.IO.Stream report)
        {
            var ms = new System.IO.MemoryStream();
            // Disposing the package at the end of this block flushes it into ms, which is why the
            // rewind comes after the block.
            using (Package package = Package.Open(ms, FileMode.CreateNew))
            {
                var xmlUri = PackUriHelper.CreatePartUri(new Uri("LuminarieProductionV4.xml", UriKind.Relative));
                PackagePart xmlPart = package.CreatePart(xmlUri, "");
                using (Stream xmlStream = xmlPart.GetStream())
                {
                    using (MemoryStream ms2 = new MemoryStream())
                    {
                        // The XML goes to a buffer first, and only the output of Encrypt is copied
                        // into the part, so the package does not contain the plain document.
                        document.Save(ms2);

                        using (Stream encryptedOutputStream = _cryptograpyService.Encrypt(ms2))
                        {
                            encryptedOutputStream.CopyTo(xmlStream);
                        }
                    }
                }

                // An image is added only when it has both a file name and content. The file name
                // becomes the part URI, matching the reference written in LuminaireImage.
                if (!string.IsNullOrEmpty(luminaireImageRef) && luminaireImageStream.Length > 0)
                {
                    var imageUri = PackUriHelper.CreatePartUri(new Uri(luminaireImageRef, UriKind.Relative));
                    PackagePart imagePart = package.CreatePart(imageUri, "");
                    using (Stream imageStream = imagePart.GetStream())
                    {
                        luminaireImageStream.CopyTo(imageStream);
                    }
                }

                if (!string.IsNullOrEmpty(driverImageRef) && driverImageStream.Length > 0)
                {
                    var imageUri = PackUriHelper.CreatePartUri(new Uri(driverImageRef, UriKind.Relative));
                    PackagePart imagePart = package.CreatePart(imageUri, "");
                    using (Stream imageStream = imagePart.GetStream())
                    {
                        driverImageStream.CopyTo(imageStream);
                    }
                }

                // The report is optional, and reading Length requires a seekable stream.
                if (report != null && report.Length > 0)
                {
                    var reportUri = PackUriHelper.CreatePartUri(new Uri("report.rpt", UriKind.Relative));
                    PackagePart reportPart = package.CreatePart(reportUri, "");
                    using (Stream reportStream = reportPart.GetStream())
                    {
                        report.CopyTo(reportStream);
                    }
                }
            }

            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        /// <summary>
        /// Copies each Default attribute into SetValue for every child of every Property's Format
        /// element; each Property must have a Format child. Values stay strings, so defaults that
        /// would fail conversion are still copied.
        /// </summary>
        private void SetAllDDFilePropertiesToDefaultValues(XElement root)
        {
            var allDriverProps = root.Descendants("Property");
            foreach (var prop in allDriverProps)
            {
                var scalars = prop.Element("Format").Elements();
                foreach (var scale in scalars)
                {
                    XAttribute def = scale.Attribute("Default");
                    if (def != null && def.Value != null)
                    {
                        string defaultValue = def.Value; // Handle as string to avoid conversion errors when special drivers has invalid default values.
                        scale.SetAttributeValue("SetValue", defaultValue);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the aggregated values into the matching Property elements. A "$DELETE$" value
        /// removes the element, except on NFC drivers. Missing properties are gathered into errors,
        /// and all of them are thrown at the end in one InvalidOperationException, unless they are
        /// on the skip list.
        /// </summary>
        public void UpdateEcgDescriptionPropertiesOnXml(XDocument document, IEnumerable<UpdatableProperty> properties)
        {
            var errors = new List<string>();

            var finishedProperties = new List<string>();

            bool nfcDriver = DetectNfc1Interface(document);

            foreach (var property in properties)
            {
                if (!finishedProperties.Contains(property.XmlName))
                {
                    // The lookup is by PgmName, and two matching elements make SingleOrDefault
                    // throw.
                    var occurences = document.Descendants("Property").Where(x => x.Attribute("PgmName").Value == property.XmlName).SingleOrDefault();
                    if (occurences == null)
                    {
                        // ignore missing property -> keep a list of missing properties
                        _logger.LogWarning("Ignore missing dd file property " + property.XmlName);

                        if (!propertySkipList.Contains(property.XmlName))
                        {
                            var error = "Missing dd file property " + property.XmlName;
                            errors.Add(error);
                            _logger.LogError(error);
                        }
                    }
                    else if (property.Value == "$DELETE$")
                    {
                        // NFC drivers keep the element, so it retains the default values written
                        // earlier.
                        if (!nfcDriver)
                        {
                            occurences.Remove();
                            // Recording the name makes later entries for the removed element be
                            // skipped instead of reported as missing.
                            finishedProperties.Add(property.XmlName);
                        }
                    }
                    else
                    {
                        // Exactly one Format element below the property is required.
                        var scalars = occurences.Descendants("Format").Single();
                        UpdatePropertyFormatValue(scalars, property);
                    }
                }
            }

            // Missing properties are reported together, after all other values have been written
            // into the document.
            ThrowExceptionIfErrorsPending(errors);
        }

        /// <summary>
        /// True when any InterfaceType text, trimmed and uppercased, equals "NFC"; for example, "
        /// nfc " matches.
        /// </summary>
        private bool DetectNfc1Interface(XDocument document)
        {
            var nfcDriver = document.Descendants("InterfaceType").Any(i => i.Value.Trim().ToUpperInvariant() == "NFC");
            return nfcDriver;
        }

        /// <summary>
        /// Does nothing for an empty list; otherwise it throws one message with a header line and
        /// one line per error.
        /// </summary>
        private void ThrowExceptionIfErrorsPending(List<string> errors)
        {
            if (errors.Count == 0)
            {
                return;
            }

            var msgBuilder = new StringBuilder(200);
            msgBuilder.AppendLine("Errors during property mapping:");
            foreach (var error in errors)
            {
                msgBuilder.AppendLine(error);
            }
            throw new InvalidOperationException($"{msgBuilder}");
        }

        /// <summary>
        /// Without an Instance, every scale under the Format receives the value. With an Instance,
        /// only the single scale whose Instance attribute matches receives it.
        /// </summary>
        private void UpdatePropertyFormatValue(XElement formatElement, UpdatableProperty property)
        {
            if (string.IsNullOrEmpty(property.Instance))
            {
                var valueElements = formatElement.Elements();
                foreach (var valueElement in valueElements)
                {
                    valueElement.SetAttributeValue("SetValue", property.Value);
                }
            }
            else
            {
                // Here every scale needs an Instance attribute, and exactly one must match; for
                // example, Instance "1" updates only that scale.
                var valueElement = formatElement.Elements().Single(v => v.Attribute("Instance").Value == property.Instance);
                valueElement.SetAttributeValue("SetValue", property.Value);
            }
        }

        /// <summary>
        /// The document must contain exactly one LuminaireImage element, which CreateProductionXml
        /// creates empty.
        /// </summary>
        private void AddLuminaireImageRefToXml(XDocument document, string picRef)
        {
            XElement element = document.Descendants("LuminaireImage").Single();
            element.SetValue(picRef);
        }

        /// <summary>
        /// Builds the LuminaireDescription root with tool data, project metadata and the options,
        /// and nests all driver roots under ECGDescriptions. The version attribute is read from
        /// _pfXmlVersion after the cloud-only check.
        /// </summary>
        private XDocument CreateProductionXml(ProjectInfo project, PfOptions options, IEnumerable<XElement> driverXmls)
        {
            // The tool version is the entry assembly's informational version attribute.
            string version = Assembly.GetEntryAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

            (var multiValue, var singleProgramming) = GetMultiDriverOptions(driverXmls, options);

            // Must run before XmlVersion is read, because it may request version 6.
            DisableP3xForCloudOnlyDrivers(driverXmls);

            var xmlVersion = _pfXmlVersion.XmlVersion;

            // Role is the uppercased first letter of ProgramAs: "master" gives "M" and "slave"
            // gives "S". Substring throws on an empty string.
            var doc = new XDocument(
                new XElement("LuminaireDescription",
                    new XAttribute("Version", xmlVersion),
                    new XAttribute("Author", project.Id),
                    new XAttribute("Created", project.CreationDate.ToString("o")),
                    new XAttribute("ToolName", "ZENBEVIO-BE"),
                    new XAttribute("ToolVersion", version),
                    new XAttribute("ToolID", "e04b2afa-d972-4497-a7cc-dc3e52b36d1c"),
                    new XElement("MetaData",
                        new XElement("configID", new XAttribute("Programming", false)), // Will be filled during download process
                        new XElement("Customer", project.Customer),
                        new XElement("DALIAddressMode"),
                        new XElement("Description", project.Description),
                        new XElement("LockSettings", options.LockSetup),
                        new XElement("LuminaireImage"),
                        new XElement("LuminaireName", project.Name),
                        new XElement("OEM"),
                        new XElement("ServiceKey"),
                        new XElement("OrderNumber", project.OrderCode),
                        new XElement("Productionfile", "yes"),
                        new XElement("Rework"),
                        new XElement("VerifyParameters", options.Verify),
                        new XElement("Multiplicity", multiValue),
                        new XElement("IsEnableSingleProgramming", singleProgramming),
                        new XElement("FamilyProgramming", !options.DisableFamilyProgramming),
                        new XElement("Role", options.ProgramAs.Substring(0, 1).ToUpper())),
                    CreateEcgDescriptions(driverXmls)));
            return doc;
        }

        /// <summary>
        /// Requests version 6 when any driver has a Scope whose text contains 'c' but no 'p',
        /// ignoring case. For example, "C" qualifies, while "PC" does not.
        /// </summary>
        public void DisableP3xForCloudOnlyDrivers(IEnumerable<XElement> driverXmls)
        {
            var cOnly = driverXmls.Any(d => d.Descendants("Scope").Any(s => !s.Value.Contains('p', StringComparison.InvariantCultureIgnoreCase) && s.Value.Contains('c', StringComparison.InvariantCultureIgnoreCase)));
            if (cOnly)
            {
                _pfXmlVersion.SetVersion(6);
            }
        }

        /// <summary>
        /// More than one driver gives "Multiple". A single driver gives "Multiple" only when its
        /// Multiplicity is above 1; a missing value counts as "1". The second value passes
        /// SingleProgramming through from the options.
        /// </summary>
        private (string, bool) GetMultiDriverOptions(IEnumerable<XElement> driverXmls, PfOptions options)
        {
            bool multi = driverXmls.Count() > 1;
            if (!multi)
            {
                var multiString = driverXmls.FirstOrDefault()?.Element("MetaData")?.Element("Multiplicity")?.Value ?? "1";
                var mult = int.Parse(multiString);
                multi = mult > 1;
            }

            return (multi ? "Multiple" : "Single", options.SingleProgramming);
        }

        /// <summary>
        /// Wraps the driver roots, in their given order, into one ECGDescriptions element.
        /// </summary>
        private XElement CreateEcgDescriptions(IEnumerable<XElement> driverXmls)
        {
            var descriptions = new XElement("ECGDescriptions");
            foreach (var driver in driverXmls)
            {
                descriptions.Add(driver);
            }
            return descriptions;
        }
    }
}
