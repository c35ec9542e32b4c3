/*
 * Groups string keys for the luminaire hold-on and end-of-life settings and for the fields of the
 * general summary section. The hold-on level and delay keys are short summary refs. The
 * end-of-life entries name a subdevice and two of its properties.
 */
namespace RentaVik.XmlData
{
    public static class LuminaireFeaturesConstants
    {
        public const string SummaryRefHoldOnLevel = "pod.lvl";

        public const string SummaryRefHoldOnDelay = "pod.t";

        public const string SubdeviceEndOfLife = "EOL-0";
        /// <summary>
        /// These property names follow the "subdevice:property" pattern, prefixed with the
        /// SubdeviceEndOfLife name, so they agree with it.
        /// </summary>
        public const string PropertiesHoldOnTime = "EOL-0:HoldOnTime";
        public const string PropertiesHoldOnEnable = "EOL-0:Command-HoldOnEnable";
    }

    public static class SummaryDataDefinitions
    {
        public const string GeneralDefinitions = "General";

        public const string ProductionFile = "ProductionFile";
        public const string LuminaireName = "Luminaire_Name";
        public const string ProjectCustomer = "Project_Customer";
        public const string OrderCode = "Order_Code";
        public const string Description = "Description";

        public const string DeviceTypeName = "DeviceTypeName";
        public const string BasicCode = "BC";
        public const string NAED = "NAED";
        public const string GTIN = "GTIN";
        public const string SerialNumber = "Serial_Number";
    }
}
