/*
 * Reads a DD file's XML into a new DdInfo, taking the Serial attribute from the root and most
 * fields from child elements of MetaData. Several values are normalised on the way: empty codes
 * get defaults, interface types collapse to a sorted filter string, scope letters become flags and
 * the vendor becomes a brand key. Missing optional elements leave fields null, but a missing
 * MetaData or BasicCode element ends in a NullReferenceException, and XML load errors propagate to
 * the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DDStoreApi.Models;

namespace DDStoreApi.Services
{
    public static class DdInfoMetaInfoParser
    {
        public static DdInfo Parse(TextReader xml)
        {
            DdInfo info = new DdInfo();
            try
            {
                XDocument doc = XDocument.Load(xml);

                // The explicit string conversion yields null when the Serial attribute is absent.
                info.serial =  (string)(doc.Root.Attribute("Serial"));
                var xmlMetaData = doc.Root.Element("MetaData");

                info.basicCode = xmlMetaData.Element("BasicCode")?.Value;
                if (info.basicCode == string.Empty) // special case, some xml files have empty string as return value
                {
                    info.basicCode = "nocode";
                }

                info.gtin = xmlMetaData.Element("GTIN")?.Value;
                info.naed = xmlMetaData.Element("NAED")?.Value;

                if (info.naed == string.Empty)  // special case, some xml files have empty string as return value
                {
                    info.naed = null;
                }

                info.modelId = xmlMetaData.Element("ModelID")?.Value;
                info.deviceDescription = xmlMetaData.Element("DeviceDescription")?.Value;
                info.deviceTypeName = xmlMetaData.Element("DeviceTypeName")?.Value;
                info.fwVersion = xmlMetaData.Element("FW_Major")?.Value;
                info.hwVersion = xmlMetaData.Element("HW_Major")?.Value;

                // iterate over interfaces in order to update incapable device list
                var interfaces = xmlMetaData.Elements("InterfaceType");
                info.interfaceType = GetInterfaceTypeString(interfaces);

                info.BoxQty = ExtractBoxQuantity(interfaces);
                // ecgType uses culture-sensitive ToLower, unlike the invariant lowercasing of the
                // other fields.
                info.ecgType = xmlMetaData.Element("ECGType")?.Value.ToLower();
                info.docUrl = xmlMetaData.Element("URL")?.Value;

                info.picRef = xmlMetaData.Element("ImageFileName")?.Value.ToLowerInvariant();
                // Derived from the basic code, e.g. ABC12 becomes abc12_as.xml, the same name the
                // import stores the uploaded file under.
                info.xmlRef = info.basicCode.ToLowerInvariant() + "_as.xml";

                GetScope(info, xmlMetaData.Element("Scope")?.Value.ToLowerInvariant());

                info.DriverType = xmlMetaData.Element("Application")?.Value.ToLowerInvariant();
                info.IsLatestFW = true;

                info.Brand = ExtractBrand(xmlMetaData.Element("Vendor")?.Value);

                // An absent Alternativ element or attribute gives an empty string rather than
                // null.
                info.AlternateGtin = xmlMetaData.Element("Alternativ")?.Attribute("Gtin")?.Value ?? string.Empty;
                info.AlternateBc   = xmlMetaData.Element("Alternativ")?.Attribute("BasicCode")?.Value ?? string.Empty;
            }
            catch (System.Xml.XmlException)
            {
                throw;
            }
            return info;
        }

        /// <summary>
        /// Maps the DD file's "Vendor" parameter to the brand filter-function ("BRAND_XXX") in the database
        /// </summary>
        /// <param name="vendor">Vendor name from DD file. May be null in case of empty Vendor parameter.</param>
        /// <returns></returns>
        private static string ExtractBrand(string vendor)
        {
            if (string.IsNullOrWhiteSpace(vendor))
            {
                // A null, empty or whitespace vendor falls back to a fixed default brand;
                // otherwise, e.g., Acme maps to BRAND_ACME.
                return "BRAND_SYROVIO";
            }
            var brand = $"BRAND_{vendor.ToUpper()}";

            return brand;
        }

        private static int ExtractBoxQuantity(System.Collections.Generic.IEnumerable<XElement> interfaces)
        {
            // SingleOrDefault throws InvalidOperationException when more than one InterfaceType
            // carries BoxQty; with none the quantity is 0, and a non-numeric value makes int.Parse
            // throw FormatException.
            var boxQty = interfaces.SingleOrDefault(i => i.Attribute("BoxQty") != null);
            if (boxQty != null)
            {
                return int.Parse(boxQty.Attribute("BoxQty").Value);
            }
            return 0;
        }

        private static void GetScope(DdInfo info, string value)
        {
            if (value == null)
            {
                return;
            }
            // For example "p, c" splits into "p" and " c", which after trimming set the PC and
            // cloud flags; unknown tokens are ignored and flags are never cleared.
            var scopeTokens = value.Split(',', StringSplitOptions.RemoveEmptyEntries);

            foreach (var token in scopeTokens)
            {
                switch (token.Trim())
                {
                    case "p":
                        info.scopePC = true;
                        break;
                    case "c":
                        info.scopeCloud = true;
                        break;
                    case "f":
                        info.scopeField = true;
                        break;
                }
            }
        }

        private static string GetInterfaceTypeString(System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement> interfaces)
        {
            // Each interface maps to a filter value, then the list is sorted and joined with
            // semicolons; e.g. NFC, DALI-2 and an unrecognised type give ";dali;nfc", since the
            // unrecognised one maps to an empty string that sorts first.
            var mappedInterfaceValues = interfaces.Select(element => MapInterfaceValueToFilterValue(element.Value));
            var orderedInterfaceValues = mappedInterfaceValues.OrderBy(v => v);
            var interfacesString = string.Join(';', orderedInterfaceValues);
            return interfacesString;
        }

        /// <summary>
        /// Maps the value of a DD file's interface type value to a predefined filter value.
        /// 
        /// Only considers filters "dali", "nfc" and "otprog", ignoring all other interface types.
        /// </summary>
        /// <param name="interfaceValue"></param>
        /// <returns></returns>
        private static string MapInterfaceValueToFilterValue(string interfaceValue)
        {
            // Prefix matches ignore case, so DALI-2 and dali both map to dali; anything unmatched
            // yields an empty string.
            if (interfaceValue.StartsWith("dali", StringComparison.InvariantCultureIgnoreCase))
            {
                return "dali";
            }
            if (interfaceValue.StartsWith("nfc", StringComparison.InvariantCultureIgnoreCase))
            {
                return "nfc";
            }
            if (interfaceValue.StartsWith("OSR-SER", StringComparison.InvariantCultureIgnoreCase))
            {
                return "otprog";
            }
            return string.Empty;
        }
    }
}
