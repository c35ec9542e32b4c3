/*
 * Plain data record with one settable property per column of a device description entry:
 * identification codes, versions, description texts, document and picture references, brand,
 * alternates and scope flags; it holds no logic.
 */
namespace DDStoreApi.Models
{
    /// <summary>
    /// One device description entry of the "Ecgs" table, as DdInfoMetaInfoParser fills it from a
    /// DD file's MetaData.
    /// </summary>
    public class DdInfo
    {
        public int Id { get; set; }
        public int BoxQty { get; set; }
        public string serial { get; set; }
        public string gtin { get; set; }
        public string basicCode { get; set; }
        public string naed { get; set; }
        public string modelId { get; set; }
        public string deviceTypeName { get; set; }
        public string fwVersion { get; set; }
        public string hwVersion { get; set; }
        public string deviceDescription { get; set; }
        public string interfaceType { get; set; }
        public string ecgType { get; set; }
        public string docUrl { get; set; }
        public string picRef { get; set; }
        public string xmlRef { get; set; }
        public string DriverType { get; set; }
        /// <summary>
        /// Compared for equality with the caller's branding claim by HttpContextMW.FilterBranding,
        /// so its spelling must match that claim exactly.
        /// </summary>
        public string Brand { get; set; }
        public string AlternateGtin { get; set; }
        public string AlternateBc { get; set; }
        public bool scopePC { get; set; }
        public bool scopeCloud { get; set; }
        public bool scopeField { get; set; }
        public bool IsLatestFW { get; set; }
    }
}
