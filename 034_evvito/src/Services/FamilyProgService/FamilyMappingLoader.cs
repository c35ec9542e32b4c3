/*
 * Builds a FamilyMappingInfo from an XML document. Each Device element becomes one family entry
 * whose family name and generation come from its ancestor elements, and Map elements under
 * InvSyrovioMapping become a GTIN dictionary. The last non-blank XML passed to Load is kept in a
 * static field, so a later call with a blank argument reparses it; if none was ever given, both
 * collections come back empty.
 */
using System.Xml.Linq;

namespace evvito.Services.FamilyProgService
{
    internal class FamilyMappingLoader
    {
        /// <summary>
        /// Shared by all calls of Load; only a non-blank argument replaces it.
        /// </summary>
        private static string s_familyXml;
        internal static FamilyMappingInfo Load(string familyXml)
        {
            if (string.IsNullOrWhiteSpace(familyXml))
            {
                familyXml = s_familyXml;
            }
            else
            {
                s_familyXml = familyXml;
            }

            var res = ParseXml(familyXml);

            var fmInfo = new FamilyMappingInfo(res.famInfo, res.rebrandings);

            return fmInfo;
        }

        private static (List<FamilyMappingInfo.DriverFamilyInfo> famInfo, Dictionary<string, string> rebrandings) ParseXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return (new List<FamilyMappingInfo.DriverFamilyInfo>(), new Dictionary<string, string>());
            }

            // XDocument.Parse throws XmlException on malformed input, which leaves Load after the
            // static field has already taken the new text.
            var root = XDocument.Parse(xml).Root;

            List<FamilyMappingInfo.DriverFamilyInfo> fullFamilyInfos = GetFamilyInfos(root);

            // Element returns null when there is no InvSyrovioMapping child, and
            // GetGtinRebrandings turns that into an empty dictionary.
            var rebrandings = GetGtinRebrandings(root.Element("InvSyrovioMapping"));

            return (fullFamilyInfos, rebrandings);
        }

        private static List<FamilyMappingInfo.DriverFamilyInfo> GetFamilyInfos(XElement root)
        {
            // Descendants searches the whole tree, so Device elements are collected at any depth,
            // in document order.
            var devs = root.Descendants("Device");
            var familyInfos = new List<FamilyMappingInfo.DriverFamilyInfo>();
            foreach (var dev in devs)
            {
                var driverFamilyInfo = GetDriverInfo(dev);
                familyInfos.Add(driverFamilyInfo);
            }

            return familyInfos;
        }

        private static Dictionary<string, string> GetGtinRebrandings(XElement? invSyrovioMappingElement)
        {
            if (invSyrovioMappingElement == null)
                return new Dictionary<string, string>();
            
            var maps = invSyrovioMappingElement.Descendants("Map").ToList();
            var strippedMaps = new Dictionary<string,string>(maps.Count);
            foreach (var map in maps)
            {
                var invGtin = map.Attribute("InvGtin").Value;
                var syrovioGtin = map.Attribute("OsGtin").Value;
                // A repeated OsGtin makes Dictionary.Add throw ArgumentException, and a missing
                // attribute throws NullReferenceException.
                strippedMaps.Add(syrovioGtin, invGtin);
            }

            return strippedMaps;
        }

        private static FamilyMappingInfo.DriverFamilyInfo GetDriverInfo(XElement driver)
        {
            // Expects the Name attribute on the element three levels above Device and Index two
            // levels above; a missing ancestor or attribute throws NullReferenceException and a
            // non-numeric Index throws FormatException.
            return new FamilyMappingInfo.DriverFamilyInfo()
            {
                Family = driver.Parent.Parent.Parent.Attribute("Name").Value,
                Generation = int.Parse(driver.Parent.Parent.Attribute("Index").Value),
                Gtin = driver.Attribute("GTIN").Value,
                FW = driver.Attribute("FW").Value,
                HW = driver.Attribute("HW").Value
            };
        }
    }
}
