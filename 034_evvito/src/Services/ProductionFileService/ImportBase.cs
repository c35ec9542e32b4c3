using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProjectService.Contracts;
using evvito.Models;
using Microsoft.Extensions.Logging;
using evvito.Utils;

namespace evvito.Services.ProductionFileService
{
    public class ImportBase
    {
        protected readonly IProjectInfoService _projectInfoService;
        protected readonly IPropertyService _propertyService;
        protected readonly ILogger _logger;

        public ImportBase(IProjectInfoService projectInfoService, IPropertyService propertyService, ILogger logger)
        {
            _projectInfoService = projectInfoService;
            _propertyService = propertyService;
            _logger = logger;
        }

        /** 
         * This function fix a special problem with custom leds missing the xml element that point 
         * out from where the module is referenced. The library populate the dom with a "?" quoted attribute. 
         * 
         * @param checkIfIdExistFunc Function checking if the id is an existing module id.
         */
        public static string HandleInvalidLedModuleId(string importFea, Func<long, bool> checkIfIdExistFunc)
        {
            // This function fixes a problem with an unknown prop attribute being inserted on the led module id scale element in feature file
            // if the id is out of range in moduleStore.
            var xml = XDocument.Parse(importFea).Root;
            // Only the first led.id property is checked.
            var ledIdProp = xml.Descendants("Property").Where(p => p.Attribute("Name")?.Value == "led.id").FirstOrDefault();
            if (ledIdProp is not null)
            {
                // Throws if the led.id property lacks Format or Scale.
                var ledIdScale = ledIdProp.Element("Format").Element("Scale");
                var (found, ledModuleId) = PropertyExtractorUtils.ExtractScaleValuePropertyValue(ledIdScale);
                // The found flag is ignored, so an unset value is checked as whatever the
                // extractor returns.
                var exists = checkIfIdExistFunc((long)ledModuleId);
                if (!exists)
                {
                    ledIdScale.Add(new XAttribute("SetValue", "0"));
                }
            }

            return xml.ToString();
        }

        /**
         * Create a project 
         * @param filename The filename of the file,
         * @param owner The owner of the project.
         * @returns The projectId.
         */
        public long CreateProject(string filename, string owner, string customer)
        {
            // The path and extension are stripped, so "a/b/site.json" gives the project name
            // "site".
            string name = Path.GetFileNameWithoutExtension(filename);
            var projectId = _projectInfoService.CreateProject(name, "", customer, "", owner);
            return projectId;
        }

        /**
         * Sets the geo location, using latitude, longitude and time zone from the import.
         * @param projectId The id of the current project.
         * @param driverId The id of the first driver.
         */
        public void SetGeoLocationFromImport(long projectId, long driverId)
        {
            try
            {
                // Only properties starting with "ast" are kept; duplicate names throw inside the
                // try and are only logged.
                var properties = _propertyService.GetProperties(projectId, driverId)
                                                    .Where(p => p.Info.Name.StartsWith("ast"))
                                                    .ToDictionary(p => p.Info.Name, p => p);

                string latitudeString = GetGeoLocationValues(properties, "la");
                // Location is set only when latitude exists; a missing longitude or time zone
                // makes Parse throw and the whole location is skipped.
                if (latitudeString != null)
                {
                    string longitudeString = GetGeoLocationValues(properties, "lo");
                    string timeZoneString = GetGeoLocationValues(properties, "ts");
                    var geoLocation = new GeoLocation
                    {
                        Latitude = Double.Parse(latitudeString, CultureInfo.InvariantCulture),
                        Longitude = Double.Parse(longitudeString, CultureInfo.InvariantCulture),
                        TimeZone = Double.Parse(timeZoneString, CultureInfo.InvariantCulture),
                    };
                    _projectInfoService.SetLocation(projectId, geoLocation);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception in SetGeoLocationFromImport.");
            }
        }

        /**
         * Returns the values for a geo location if found. 
         * @param properties Dictionary of properties.
         * @param prop The explicit name of the propertyName.
         * @returns The value for that property.
         */
        public string GetGeoLocationValues(Dictionary<string, InternalProperty> properties, string prop)
        {
            // Lookup order: "ast.la", then "ast.la_0", falling back to "asttw.la" when the _0
            // value is "0".
            string[] astNames = { "ast." + prop, "ast." + prop + "_0",  "asttw." + prop };
            if (properties.ContainsKey(astNames[0]))
            {
                return properties[astNames[0]].Value;
            }
            if (properties.ContainsKey(astNames[1]))
            {
                // Live assist uses a format where value in ast.l?_0 overrides 
                var value = properties[astNames[1]].Value.Trim();
                if (properties.ContainsKey(astNames[2]))
                {
                    var twValue = properties[astNames[2]].Value;
                    return value == "0" ? twValue : value;
                }

                return value;
            }
            return null;
        }

        public static void UpdateLedModuleId(IPropertyService propService, long projectId, long driverId)
        {
            var prop = propService.SearchProperty(projectId, driverId, "led.id");
            if (prop != null)
            {
                // Throws if the programming value is not an integer.
                var moduleId = long.Parse(prop.ProgrammingValue);
                UpdateLedModuleId(propService, projectId, driverId, moduleId);
            }
        }

        // Check that module id is valid.  20-29 and 2xyx where x is not 0 are special to make sure the dimming
        // Range is correct.
        public static void UpdateLedModuleId(IPropertyService propService, long projectId, long driverId, long moduleId)
        {
            if (moduleId < 0)
            {
                moduleId = 0;
            }

            long ser = 1;
            // Example: 23 gives ser 4 and id 20; 71 is read as 80 and gives ser 1 and id 80.
            if (moduleId >= 20 && moduleId < 32000)
            {
                // check for special modules
                if (moduleId == 71)
                {
                    moduleId = 80; // We do 71->80 For special case that is not in the ledStore
                }

                ser = (moduleId % 10) + 1;
                moduleId = (moduleId / 10) * 10; //convert 21 --> 20
                // led.ser is updated only inside this range; other ids keep their existing ser.
                UpdateProperty(propService, projectId, driverId, "led.ser", ser.ToString());
            }

            UpdateProperty(propService, projectId, driverId, "led.id", moduleId.ToString());
        }

        private static void UpdateProperty(IPropertyService propService, long projectId, long driverId, string propName, string value)
        {
            var prop = propService.SearchProperty(projectId, driverId, propName);
            // Writes only when the value changes, and only if the property exists on the driver.
            if (prop != null && prop.ProgrammingValue != value)
            {
                propService.SetProperty(prop, value);
            }
        }
    }
}
