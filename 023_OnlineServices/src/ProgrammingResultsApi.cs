/*
 * Carries one ECG programming result as JSON for the cloud results API. InitSessionData sets the
 * host, company and session IDs. InitFromResult copies device identity, serial, pass/fail code and
 * configuration index from a ProgrammedEcgData, and packs interface type, interface code and box
 * size into one integer. GetText lists the same fields for display.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RentaVik.ProgrammingCommon;

namespace OnlineServices
{
    public class ProgrammingResultsApi
    {
        [JsonProperty("hostid")]
        public string HostID { get; set; }

        [JsonProperty("companyid")]
        public string CompanyID { get; set; }

        [JsonProperty("sessionid")]
        public string SessionID { get; set; }

        [JsonProperty("progdate")]
        public string ProgramDate
        { 
	        // Computed on every read rather than stored, so it gives the UTC time of the read with
	        // seven fractional-second digits.
	        get
            {
                return DateTime.UtcNow.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffff");
            }
        }

        [JsonProperty("gtin")]
        public string GTIN { get; set; }

        [JsonProperty("fw")]
        public string FWVersion { get; set; }

        [JsonProperty("hw")]
        public string HWVersion { get; set; }

        [JsonProperty("modelid")]
        public string ModelID { get; set; }

        [JsonProperty("serial")]
        public string SerialNumber { get; set; }

        [JsonProperty("config")]
        public string Config { get; set; }

        [JsonProperty("counter")]
        public string ProgrammedCountInCurrentSession { get; set; }

        [JsonProperty("result")]
        public string ProgramResult { get; set; }

        [JsonProperty("prog_if")]
        public int ProgInterFaceType { get; set; }

        /// <summary>
        /// Reads programResult.ecgData.MetaData directly, so the result, its ecgData and that
        /// MetaData must be non-null. Enum.Parse throws when InterfaceType is not a name or number
        /// of ProgInterfaceType.
        /// </summary>
        public void InitFromResult(ProgrammedEcgData programResult)
        {
            GTIN = programResult.ecgData.GetGTIN().ToString();
            FWVersion = programResult.ecgData.GetFwMajor().ToString();
            HWVersion = programResult.ecgData.GetHwMajor().ToString();
            ModelID = programResult.ecgData.MetaData.ModelIDint.ToString();
            SerialNumber = programResult.SN;
            ProgramResult = programResult.PassFailCode.ToString();
            Config = programResult.ConfigIndex.ToString();

            // Writes back to the passed-in result, so the caller's BoxSize of 1 becomes 0 and the
            // packed field gets 0 for it.
            if (programResult.BoxSize == 1)
            {
                programResult.BoxSize = 0;
            }

            // Need to multiple by 100 because we will add the count and the box size.
            ProgInterFaceType = (int)Enum.Parse(typeof(ProgInterfaceType), programResult.InterfaceType) % 100;
            // The packed value holds the interface type in the last two digits, the interface code
            // modulo 1000 times 100, and the box size modulo 100 times 100000. For example, type
            // 3, code 12 and box size 4 give 3 + 1200 + 400000 = 401203.
            ProgInterFaceType += (int)(programResult.InterfaceCode % 1000) * 100;
            ProgInterFaceType += (programResult.BoxSize % 100) * 100 * 1000;
        }

        public void InitSessionData(string hostID, string sessionID, string companyID)
        {
            CompanyID = companyID;
            SessionID = sessionID;
            HostID = hostID;
        }

        /// <summary>
        /// ProgramDate is read again here, so the listing shows the current time rather than the
        /// time of any earlier serialization.
        /// </summary>
        public List<string> GetText()
        {
            return new List<string>
                {
                    "Programmed ECG:",
                    "  HostID: " + HostID,
                    "  CompanyID: " + CompanyID,
                    "  SessionID: " + SessionID,
                    "  ProgramDate: " + ProgramDate,
                    "  GTIN: " + GTIN,
                    "  FWVersion: " + FWVersion,
                    "  HWVersion: " + HWVersion,
                    "  ModelID: " + ModelID,
                    "  SerialNumber: " + SerialNumber,
                    "  Config: " + Config,
                    "  ProgrammedCountInCurrentSession: " + ProgrammedCountInCurrentSession,
                    "  ProgramResult: " + ProgramResult,
                    "  ProgrammingInterFaceType: " + ProgInterFaceType,
                    ""
                };
        }
    }
}
