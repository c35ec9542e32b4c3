/*
 * Holds the parsed driver family table and a GTIN-to-GTIN dictionary, both received in the
 * constructor and exposed through getter-only properties.
 */
namespace evvito.Services.FamilyProgService
{
    public class FamilyMappingInfo
    {
        public List<DriverFamilyInfo> DriverFamilyInfos { get;  } 
        /// <summary>
        /// Filled by FamilyMappingLoader with OsGtin attribute values as keys and InvGtin values as
        /// values.
        /// </summary>
        public Dictionary<string, string> Syrovio2InvGtinMapping { get; }
        public class DriverFamilyInfo
        {
            public string Family { get; set; }
            /// <summary>
            /// Read from the Index attribute two levels above the Device element, and compared with
            /// &lt;= in FamilyMapper.
            /// </summary>
            public int Generation { get; set; }
            public string Gtin { get; set; }
            public string FW { get; set; }
            public string HW { get; set; }
        }

        public FamilyMappingInfo(List<DriverFamilyInfo> driverFamilyInfos, Dictionary<string, string> rebranding)
        {
            DriverFamilyInfos = driverFamilyInfos;
            Syrovio2InvGtinMapping = rebranding;
        }
        

    }
}
