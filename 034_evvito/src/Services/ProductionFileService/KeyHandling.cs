using System;
using System.Xml.Linq;
using evvito.Models;

namespace evvito.Services.ProductionFileService
{
    public static class KeyHandling
    {
        /** 
         * Adds the keys from keyset to the Feature Xml. 
         * @param keyParent The XElement that the driver keys will be attached to.
         * @param driverKeySet The keys to be added.
         * @param reworkKey The rework key. This is always going to be a number, but it can be padded with zeroes so it has to be a string.
         * @param isProtected Indicates if the driver is protected.
         */
        public static void AddKeys(XElement keyParent, DriverKeySet driverKeySet, string reworkKey, bool isProtected)
        {
            // For Emulated keys we want to skip key info in Pf-file.
            if (!long.TryParse(reworkKey, out _))
            {
                // A non-numeric rework key writes "0" and clears protection.
                reworkKey = "0";
                isProtected = false;
            }
            AddOEMKeyToXml(keyParent, driverKeySet);
            // The rework key is formatted with the same key type as the master key.
            AddReworkKeyToXml(keyParent, FormatKeyStr(reworkKey, driverKeySet.KeyType), isProtected);
            AddServiceKeyToXml(keyParent, driverKeySet);
        }

        /** 
         * Format the value (number) in hex or decimal.
         * @param value The value to format.
         * @returns A new string with the formatted key.
         */
        private static string FormatKeyStr(string value, OemKeyType oemKeyType)
        {
            if (value is null)
            {
                return null;
            }

            if(long.TryParse(value, out var intValue))
            {
                // Any non-default key type gives hex with at least eight digits, so 255 gives
                // "0x000000FF"; the default type gives decimal.
                if ( oemKeyType != default(OemKeyType))
                {
                    return string.Format("0x{0:X8}", intValue);
                }
                return intValue.ToString();
            }
            // Return non formatted.
            return value;
        }

        /** 
         * Adds OEM key info to xml
         * @param keyParent The parent of the OEM key element.
         * @param driverKeySet The key set with master key.
         */
        private static void AddOEMKeyToXml(XElement keyParent, DriverKeySet driverKeySet)
        {
            // keyParent must already contain OEM, Rework and ServiceKey elements, or these lookups
            // return null and setting attributes throws.
            var keyChildElement = keyParent.Element("OEM");
            keyChildElement.SetAttributeValue("code", FormatKeyStr(driverKeySet.MasterKey, driverKeySet.KeyType));
            keyChildElement.SetAttributeValue("toBeProgrammed", driverKeySet.ToBeProgrammed);
            keyChildElement.SetAttributeValue("LockPartial", driverKeySet.IsPartial);

            keyChildElement.SetAttributeValue("Type", driverKeySet.KeyTypeAsInt);
        }

        /** 
         * Adds Rework key info to xml
         * @param keyParent The parent of the Rework key element. 
         * @param reworkKey The rework key.
         * @param isProtected If the driver is protected or not.
         */
        private static void AddReworkKeyToXml(XElement keyParent, string reworkKey, bool isProtected)
        {
            if (string.IsNullOrEmpty(reworkKey))
            {
                // We add these elements by default, no need to add a rework key if it's not defined in json.
                return;
            }
            var keyChildElement = keyParent.Element("Rework");
            keyChildElement.SetAttributeValue("code", reworkKey);
            keyChildElement.SetAttributeValue("selected", isProtected);
        }

        /** 
         * Adds Service key info to xml.
         * @param keyParent The parent of the Service key element.
         * @param driverKeySet The key set with service key.
         */
        private static void AddServiceKeyToXml(XElement keyParent, DriverKeySet driverKeySet)
        {
            if (driverKeySet.ServiceKey == null)
            {
                return;
            }
            var keyChildElement = keyParent.Element("ServiceKey");
            keyChildElement.SetAttributeValue("code", FormatKeyStr(driverKeySet.ServiceKey, driverKeySet.KeyType));
            // The service key type is always written as 2, whatever the key set type.
            keyChildElement.SetAttributeValue("Type", 2);
        }
    }
}
