using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProjectService.Contracts;
using Microsoft.Extensions.Logging;
using evvito.Utils;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService
{
    public class DriverRegistryImport : ImportBase, IDriverRegistryImport
    {
        private readonly IProjectDriversService _projectDriversService;
        private readonly ICryptographyService _cryptograpyService;
        private readonly IDDf2FFServiceClient _DDf2FFServiceClient;
        private readonly ILedModuleStoreClient _ledModuleStoreClient;
        private readonly IDDStoreClient _ddStoreClient;

        public DriverRegistryImport(
            IProjectInfoService projectInfoService,
            IProjectDriversService projectDriversService,
            ICryptographyService cryptograpyService,
            IDDStoreClient ddStoreClient,
            IDDf2FFServiceClient DDf2FFServiceClient,
            IPropertyService propertyService,
            ILedModuleStoreClient ledModuleStoreClient,
            ILogger<ProductionFileImportService> logger)
            : base(projectInfoService, propertyService, logger)
        {
            _projectDriversService = projectDriversService;
            _cryptograpyService = cryptograpyService;
            _ddStoreClient = ddStoreClient;
            _DDf2FFServiceClient = DDf2FFServiceClient;
            _ledModuleStoreClient = ledModuleStoreClient;
        }

        /**
         * Imports a driver registry json file.
         * @param filename The name of the file to import. A project will be created with the filename as name.
         * @param stream The stream containing the file content.
         * @param owner The owner of the project.
         * @returns The project id of the imported project.
         */
        public long ImportFromDriverRegistry(string filename, Stream stream, string owner)
        {
            // The stream is rewound first, so a caller may pass a stream that was already read;
            // the reader disposes it afterwards.
            var jsonProject = DeserializeImportFormat(stream);
            // The programmed date text from the file is stored as the project's customer field.
            var projectId = CreateProject(filename, owner, "Registry import: programmed " + jsonProject.PfProgrammed);
            foreach (var driver in jsonProject.Drivers)
            {
                // Each driver is fetched, merged, converted to a feature file and added in this
                // order, because the feature file is built from the merged description.
                var xmlStr = GetDriverDDFileXml(driver);
                var propsFromJson = ExtractDDPropertiesFromJson(driver.Properties).ToList();
                var ddXml = XDocument.Parse(xmlStr).Root;
                // Values must be merged before the programming status is set, since both edit the
                // same description element.
                MergePropertyValuesIntoDriverXml(ddXml, propsFromJson, jsonProject.DSerial);
                SetProgrammingStatus(ddXml, propsFromJson, driver.Properties);
                var ffXml = _DDf2FFServiceClient.ConvertDDFile2FeatureFile(ddXml.ToString(), false);
                // Ids above 65534 get their led.id scale set to 0 during conversion.
                ffXml = HandleInvalidLedModuleId(ffXml, IncludeLedModule);
                // The new driver id is written back into the json driver, so the geo location step
                // below can read it.
                driver.Id = _projectDriversService.AddDriverFromFile(projectId, ffXml);
                UpdateLedModuleId(_propertyService, projectId, driver.Id);
                // A count of 0 or 1 leaves the default multiplicity of one.
                if (driver.Count > 1)
                {
                    _projectDriversService.SetDriverMultiplicity(projectId, driver.Id, driver.Count);
                }
            }

            // Location comes from the first driver only; an empty driver list throws here, after
            // the project was already created.
            SetGeoLocationFromImport(projectId, jsonProject.Drivers[0].Id);

            return projectId;
        }

        /** 
         * Deserializes the import format from json.
         * @param stream The stream to deserialize from.
         * @returns The deserialized project.
         */
         private JsonProject DeserializeImportFormat(Stream stream)
         {
            // Seek requires a seekable stream.
            stream.Seek(0, SeekOrigin.Begin);
            using (StreamReader sr = new StreamReader(stream))
            {
                var pfJson = sr.ReadToEnd();
                // System.Text.Json matches property names case-sensitively by default, so json
                // keys must match the C# names exactly; a "null" body returns null.
                JsonProject project = System.Text.Json.JsonSerializer.Deserialize<JsonProject>(pfJson );
                return project;
            }
        }

        private string GetDriverDDFileXml(Driver driver)
        {
            // A GTIN takes precedence over the model id; the firmware version is passed with it.
            if (!string.IsNullOrWhiteSpace(driver.Gtin))
            {
                var ddFile = _ddStoreClient.GetDriverXml(driver.Gtin, driver.Fw, "", false);
                return ddFile;
            }
            return _ddStoreClient.GetDriverXmlFromModelId(driver.ModelId, false);
        } 

        private void MergePropertyValuesIntoDriverXml(XElement ddXml, IEnumerable<PropertyValue> propsFromJson, string dSerial)
        {
            // The serial placeholder is added before the dictionary is built, so the later serial
            // merge can find Bank0:SerialNumber.
            IfNotExistAddXmlForSerialNumber(ddXml);
            var ddProperties = ddXml.Descendants("Property");
            MergeProperties(propsFromJson, ddProperties, dSerial);
        }

        // Only for DALI ecg drivers
        private void IfNotExistAddXmlForSerialNumber(XElement ddXml)
        {
            // ToDictionary throws on duplicate PgmName values, including two SubDevices with no
            // PgmName.
            var ddSubDeviceNameDict = ddXml.Descendants("SubDevice")
                .ToDictionary(p => ExtractorUtils.GetStringAttributeOrDefault(p, "PgmName", String.Empty));
            if (ddSubDeviceNameDict.ContainsKey("Bank0") || ddSubDeviceNameDict.ContainsKey("ModelInfo-0"))
            {
                // No need for this if we have the config element with serial
                return;
            }

            const string xmlString = "<SubDevice PgmName=\"Bank0\" >" + 
                "<Property PgmName=\"Bank0:SerialNumber\"><Format><Scale Default=\"0\"/></Format></Property></SubDevice>";
            var xmlForSerial = XElement.Parse(xmlString);
            // Throws if the description has no SubDevices element.
            ddXml.Element("SubDevices").Add(xmlForSerial);
        }

        private void MergeProperties(IEnumerable<PropertyValue> propsFromJson, IEnumerable<XElement> ddProperties, string dSerial)
        {
            // Duplicate property PgmName values make this throw; missing names all map to the
            // empty key.
            var ddPropertyNameDict = ddProperties.ToDictionary(p => ExtractorUtils.GetStringAttributeOrDefault(p, "PgmName", String.Empty));
            foreach (var p in propsFromJson)
            {
                // Unknown names or instances are logged and skipped, so the import continues.
                if (!MergePropertyValue(ddPropertyNameDict, p))
                {
                    _logger.LogWarning($"MergeProperties: Failed to set json property {p}");
                }
            }

            // The serial is merged last so it overrides any serial number value sent in the json
            // properties.
            MergeDaliSerial(ddPropertyNameDict, dSerial);
        }

        private void MergeDaliSerial(Dictionary<string,XElement> ddPropDict, string dSerial)
        {
            // Bank0 is tried first; ModelInfo-0 is used only when Bank0 has no serial property
            // with instance 0.
            var propertyValue = new PropertyValue { Name = "Bank0:SerialNumber", Value = dSerial, Instance = 0 };
            if (MergePropertyValue(ddPropDict, propertyValue))
            {
                // Serial set in driver bank0
                return;
            }

            propertyValue.Name = "ModelInfo-0:SerialNumber";
            MergePropertyValue(ddPropDict, propertyValue);
        }

        public static bool MergePropertyValue(Dictionary<string,XElement> ddPropDict, PropertyValue p)
        {
            // Matching is by the full long name and by the Instance attribute of the format
            // element, which defaults to 0 when absent.
            if (ddPropDict.TryGetValue(p.Name, out var ddProp))
            {
                var ddFormats = ddProp.Element("Format")?.Elements();
                // A matched property without a Format element throws here.
                foreach (var ddFormat in ddFormats!)
                {
                    var instance = ExtractorUtils.GetIntAttributeOrDefault(ddFormat, "Instance", 0);
                    if (instance == p.Instance)
                    {
                        // Only the first format with the matching instance gets the value; a later
                        // SetValue on the same element replaces the earlier one.
                        ddFormat.SetAttributeValue("SetValue", p.Value);
                        return true;
                    }
                }
            }

            return false;
        }

        public static IEnumerable<PropertyValue> ExtractDDPropertiesFromJson(Dictionary<string, string> jsonProperties)
        {
            var properties = jsonProperties.Select(kp => CreatePropertyValue(kp.Key, kp.Value)).ToList();
            // Must run after name translation, since it matches on long names such as
            // ...SSOMode...-Enable.
            FixMissingSSOModeAllowed(properties);
            return properties;
        }

        private static void FixMissingSSOModeAllowed(List<PropertyValue> properties)
        {
            // The mode selectors get the value "v" (valid) for ssoMode-s12s, but for Enable and Allowed: "t" (true) and "f" (false).
            // Add a copy of Enable for Allowed if there is no allowed property already.

            var ssoModeProps = properties.Where(p => p.Name.Contains("SSOMode")).ToList();
            if (ssoModeProps.Any(p => p.Name.EndsWith("-Enable")))
            {
                if (!ssoModeProps.Any(p => p.Name.EndsWith("-Allowed")))
                {
                    // No Allowed with matching interface. Add one with correct TAG.
                    var enable = ssoModeProps.Single(p => p.Name.EndsWith("-Enable"));
                    // When converted into JSON, the properties are written with name as key and import json has no instances, merge ignores instance value
                    properties.Add(new PropertyValue {Name = enable.Name.Replace("Enable", "Allowed"), Value = enable.Value});
                }
            }
        }

        /**
         * Converts a json property into a property value.
         * @param name The short name of the property.
         * @param value The value of the property.
         * @returns A property value.
         */
        private static PropertyValue CreatePropertyValue(string name, string value)
        {
            // Remove whitespace from string
            //Example of file: "name": "al.Y15",
            name = name.Replace(" ", string.Empty);
            // "al.Y15" splits into name "al" and instance 15; a name without a dot keeps instance
            // 0.
            string[] nameParts = name.Split('.');

            var instance = 0;
            if (nameParts.Length == 2)
            {
                // Leading letters after the dot are skipped; throws when the rest is not an integer;
                // three or more parts are treated as having no instance.
                instance = int.Parse(string.Concat(nameParts[1].SkipWhile(char.IsLetter)));
            }

            string longName = NameTranslator.ConvertName(nameParts[0]);
            var propertyValue = new PropertyValue
            {
                Name = longName,
                Value = value,
                Instance = instance 
            };

            return propertyValue; 
        }

        private bool IncludeLedModule(long ledModuleId)
        {
            // 65534 is the highest id kept; larger ids are reset to 0 by HandleInvalidLedModuleId.
            const long LastHardcodedCustomLedModuleId = 65534;
            return ledModuleId <= LastHardcodedCustomLedModuleId;
        }

        // For DALI drivers we need to change the programming status for the relevant drivers after merge data. 
        public static void SetProgrammingStatus(XElement ddXml, IEnumerable<PropertyValue> propsFromJson, Dictionary<string, string> properties)
        {
            // Sub devices are taken from translated names of the form sub:property; names without
            // a colon count for none.
            var subDevices = GetSubDeviceNamesFromProperties(propsFromJson) ;
            var daliStatus = GetDaliProgrammingStatus(properties);
            SetProgrammingStatus(ddXml, subDevices, daliStatus);
        }

        private static HashSet<string> GetSubDeviceNamesFromProperties(IEnumerable<PropertyValue> propsFromJson)
        {
            // Collect the distinct device names from the properties with format name with no instance-informaton:'subDeviceName:PropertyName'
            var names = new HashSet<string>(10);
            foreach (var p in propsFromJson)
            {
                var nameParts = p.Name.Split(':');
                if (nameParts.Length == 2)
                {
                   names.Add(nameParts[0]);
                }
            }

            return names;
        }
        
        private static bool GetDaliProgrammingStatus(Dictionary<string, string> properties)
        {
            const string daliPrefix = "da";
            // Looks at the raw json keys, so any key starting "da:" marks DALI programming as
            // true.
            return properties.Keys.Any(p => p.StartsWith(daliPrefix + ':'));
        }

        private static void SetProgrammingStatus(XElement ddXml, HashSet<string> subDevices, bool daliStatus)
        {
            var ddDaliSpElement = ddXml.Element("DALIProperties")?.Attribute("Programming");
            if (ddDaliSpElement is not null)
            {
                // Written as lowercase "true" or "false".
                ddDaliSpElement.Value = daliStatus.ToString().ToLower();
            }

            var ddSubDevices = ddXml.Descendants("SubDevice");
            foreach (var subDevice in ddSubDevices)
            {
                var pgmName = ExtractorUtils.GetStringAttributeOrDefault(subDevice, "PgmName", string.Empty);
                var ddSpElement = subDevice.Attribute("Programming");
                if (ddSpElement is not null)
                {
                    // A sub device is marked programmed only when a json property was translated
                    // to its name.
                    ddSpElement.Value = subDevices.Contains(pgmName).ToString().ToLower();
                }
            }
        }

        /// <summary>
        /// Public fields instead of properties; the ToString form is what appears in merge
        /// warnings.
        /// </summary>
        public class PropertyValue
        {
            public string Name;
            public string Value;
            public int Instance;

            public override string ToString()
            {
                return $"PropertyValue: {Name}.{Instance} = {Value}";
            }
        }
    }

    /** Represents the json project format. */
    public class JsonProject
    {
        public int Version{get; set;}
        public string DSerial{get; set;}
        public string PfProgrammed{get; set;}
        public bool OptLocked{get; set;}  
        public bool OptSingle{get; set;}
        public bool OptDisableFam{get; set;}
        public bool OptVerify{get; set;}
        public Driver[] Drivers{get; set;}
    }

    /** Represents one driver in the json project format. */
    public class Driver
    {
        /// <summary>
        /// Plain field, so System.Text.Json skips it when deserializing; set after the driver is
        /// added.
        /// </summary>
        public long Id = 0;
        public string Gtin{get; set;}
        public string ModelId{get; set;}

        public string Fw{get; set;}

        /// <summary>
        /// Deserialization leaves Count at 0 when the key is missing.
        /// </summary>
        public int Count{get; set;}
        public Dictionary<string, string> Properties{get; set;}        
    }
}
