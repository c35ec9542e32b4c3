using System;
using System.Linq;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ResultsManager
{
    /// <summary>
    /// This class contains all information about an ECG. All values are taken from the EcgDescriptionData class.
    /// </summary>
    public class ProgrammedEcgResult
    {
        public String SN;
        public String GroupID;
        public UInt64 GTIN;
        public int FwMajor;
        public int HwMajor;
        public int ModelID;
        public String IntefaceType;
        public String IntefaceName;
        public int PassFailCode;
        public String TimeStamp;
        public String SimpleCurrent;
        public String OrderCode;
        public String EcgName;
        public String EcgBC;
        public bool IsSmart;
        public EcgDescriptionData ProgrammedDescription;

        /// <summary>
        /// Constructor of ProgrammedEcgResult
        /// </summary>
        /// <param name="programmedDescription">Description data</param>
        /// <param name="sN">Serial number</param>
        /// <param name="groupID">A unique guid used to indentify a certain luminaire later</param>
        /// <param name="gTIN">GTIN number</param>
        /// <param name="fwMajor">Major FW version</param>
        /// <param name="hwMajor">Major HW Version</param>
        /// <param name="modelID">Model ID number</param>
        /// <param name="intefaceType">For compatibility only. The name of the XML file via which it was programmed.</param>
        /// <param name="ecgName">DeviceTypeName of the programmed ECG</param>
        /// <param name="ecgBasicCode">BasicCode of the programmed ECG</param>
        /// <param name="isSmart">Is smart</param>
        /// <param name="passFailCode">Pass Fail code</param>
        /// <param name="timeStamp">Current timestamp</param>
        public ProgrammedEcgResult(EcgDescriptionData programmedDescription, String sN, String groupID, UInt64 gTIN,
            int fwMajor, int hwMajor, int modelID, String intefaceType, String ecgName, String ecgBasicCode, bool isSmart, int passFailCode, String timeStamp)
        {
            SN = sN;
            GroupID = groupID;
            GTIN = gTIN;
            FwMajor = fwMajor;
            HwMajor = hwMajor;
            ModelID = modelID;
            IntefaceType = intefaceType;
            // PassFailCode 0 means pass and any other value means fail; ResultsDB counts and saves
            // results by this rule.
            PassFailCode = passFailCode;
            EcgName = ecgName;
            EcgBC = ecgBasicCode;
            IsSmart = isSmart;
            TimeStamp = timeStamp;
            // Results built here start with empty current and order code strings, and those two
            // values are not restored from saved data.
            SimpleCurrent = "";
            OrderCode = "";
            ProgrammedDescription = programmedDescription;
        }

        /// <summary>
        /// The same as the first constructor, except the required parameters are extracted from a ProgrammedEcgData class.
        /// </summary>
        public ProgrammedEcgResult(ProgrammedEcgData ecg, String guID, String timeStamp)
        {
            SN = ecg.SN;
            GroupID = guID;
            // The identity fields GTIN, FwMajor, HwMajor and ModelID come from the description
            // data, not from the programmed unit itself.
            GTIN = ecg.ecgData.GetGTIN();
            FwMajor = ecg.ecgData.GetFwMajor();
            HwMajor = ecg.ecgData.GetHwMajor();
            ModelID = ecg.ecgData.MetaData.ModelIDint;
            // This constructor leaves the interface type empty; only results loaded from saved
            // data carry one.
            IntefaceType = "";
            PassFailCode = ecg.PassFailCode;
            EcgName = ecg.ecgData.MetaData.DeviceTypeName;
            EcgBC = ecg.ecgData.MetaData.BasicCode;
            // A unit counts as smart when any of its programming interface names contains "DALI".
            IsSmart = ecg.ecgData.GetProgrammingInterfaceList().Any(o => Utils.StrContains(o, "DALI"));
            TimeStamp = timeStamp;
            SimpleCurrent = ecg.SimpleCurrent;
            OrderCode = ecg.OrderCode;
            ProgrammedDescription = ecg.ecgData;
        }
    }
}
