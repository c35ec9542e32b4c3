namespace DDStoreRestClient.Models
{
    using System;

    /// <summary>
    /// Shape of the records returned by the ddinfos endpoint, filled in by RestSharp's JSON
    /// deserialisation.
    /// </summary>
    public class DdInfo
    {
        /// <summary>
        /// DDStore primary key
        /// </summary>
        public int Id { get; set; }


        /// <summary>
        /// Serial number
        /// </summary>
        public string Serial { get; set; }


        /// <summary>
        /// GS1 product identification number (GTIN)
        /// </summary>
        public string Gtin { get; set; }


        /// <summary>
        /// Basic code (BC in Systinfo)
        /// </summary>
        public string BasicCode { get; set; }


        /// <summary>
        /// NAED based on manufacturer, model id, NoW version and NoW subversion, e.g
        /// 0020-3812-567-130
        /// </summary>
        public string Naed { get; set; }


        /// <summary>
        /// Model ID (identification, mess parameters, function list, ECG type,
        /// mandatory bits)
        /// </summary>
        public string ModelId { get; set; }


        /// <summary>
        /// Device Type Name (e.g. MONLI,MEARL)
        /// </summary>
        public string DeviceTypeName { get; set; }


        /// <summary>
        /// Firmware version (e.g 2f)
        /// </summary>
        public string FwVersion { get; set; }


        /// <summary>
        /// Hardware version (e.g. 2f)
        /// </summary>
        public string HwVersion { get; set; }


        public string DeviceDescription { get; set; }


        public string InterfaceType { get; set; }


        public string EcgType { get; set; }


        public string DocUrl { get; set; }


        public string PicRef { get; set; }


        public string XmlRef { get; set; }


        /// <summary>
        /// The three scope flags match the PC, Cloud and Field scopes that GetDdInfos filters on.
        /// </summary>
        public bool ScopePC { get; set; }


        public bool ScopeCloud { get; set; }


        public bool ScopeField { get; set; }


        /// <summary>
        /// DriverType decides which driver handles the connection
        /// </summary>
        public string DriverType { get; set; }


        /// <summary>
        /// BoxQty is the HID box value (PNO usually has a BC for the device and sub-BC's for accessories)
        /// </summary>
        public int BoxQty { get; set; }



        /// <summary>
        /// Returns "" rather than null when BasicCode is missing, so string concatenation and
        /// display code never get null.
        /// </summary>
        public override string ToString() => BasicCode ?? "";
    }
}
