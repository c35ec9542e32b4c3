/*
 * Builds the JSON body for the cloud programming-data API, describing how one luminaire is to be
 * programmed. The constructor sets empty defaults, then reads the luminaire description: host and
 * company IDs, tool details, up to two ECG slots (multiplicity, GTIN, firmware major and a flat
 * key/value map of settings), and four luminaire option flags. Each ECG map is built by gathering
 * DALI and subdevice properties as FeatureEntry items named through ProgrammingNameConverter, then
 * folding them into a dictionary where the first entry for a key wins. Slot-backed getters expose
 * the arrays under the drvcnt, gtin, fw and data keys.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using RentaVik.XmlData;
using RentaVik.Common;
using System;
using System.Globalization;

namespace OnlineServices
{
    /// <summary>
    ///    Class used for representing parameters to be used in the Programming results object.
    /// </summary>
    public class ProgrammingDataAPIParameters
    {

        /// <summary>
        /// Set from Utils.GetMachineId only when a luminaire is passed in; otherwise it stays null.
        /// </summary>
        [JsonProperty("hostid")]
        public string Hostid { get; set; }

        [JsonProperty("companyid")]
        public string CompanyID { get; set; }

        [JsonProperty("tool_name")]
        public string Tool_name { get; set; }

        [JsonProperty("tool_version")]
        public string Tool_version { get; set; }

        [JsonProperty("tool_id")]
        public string Tool_id { get; set; }

        [JsonProperty("created")]
        public string Created { get; set; }

        [JsonProperty("data_version")]
        public string DataVersion { get; set; }

        /// <summary>
        /// Slot 0 stays null unless the first ECG description has MetaData and IsProgramming is
        /// true. When filled, it holds that ECG's Multiplicity, or "1" when Multiplicity is null.
        /// </summary>
        [JsonProperty("drvcnt0")]
        public string MultiplicityECG0
        {
            get
            {
                if (multiplicityValues[0] != null)
                {
                    return multiplicityValues[0];
                }

                return null;
            }
        }

        [JsonProperty("drvcnt1")]
        public string MultiplicityECG1
        {
            get
            {
                if (multiplicityValues[1] != null)
                {
                    return multiplicityValues[1];
                }

                return null;
            }
        }

        /// <summary>
        /// Set only inside the ECG loop, when an ECG's programming interface list has an entry
        /// matching "OSRSER" by Utils.StrCmpT. The value comes from the first ECG description's
        /// MetaData.ModelIDint.
        /// </summary>
        [JsonProperty("modelid0")]
        public string ModelID { get; set; }

        [JsonProperty("gtin0")]
        public string GTINECG0
        {
            get
            {
                if (gtinValues[0] != null)
                {
                    return gtinValues[0];
                }

                return null;
            }
        }

        [JsonProperty("gtin1")]
        public string GTINECG1
        {
            get
            {
                if (gtinValues[1] != null)
                {
                    return gtinValues[1];
                }

                return null;
            }
        }

        /// <summary>
        /// Only the major firmware number (FW_Major) is stored per slot.
        /// </summary>
        [JsonProperty("fw0")]
        public string FirmwareVersionECG0
        {
            get
            {
                if (firmwareVersionValues[0] != null)
                {
                    return firmwareVersionValues[0];
                }

                return null;
            }
        }

        [JsonProperty("fw1")]
        public string FirmwareVersionECG1
        {
            get
            {
                if (firmwareVersionValues[1] != null)
                {
                    return firmwareVersionValues[1];
                }

                return null;
            }
        }

        /// <summary>
        /// Starts as the empty dictionary added in the constructor and is replaced when slot 0 is
        /// filled. GetProgrammedDataValues gets only non-null ECGs from the loop, so in the shown
        /// code this map is never null.
        /// </summary>
        [JsonProperty("data0")]
        public Dictionary<string, string> ProgrammedDataECG0
        {
            get
            {
                if (programDataValues[0] != null)
                {
                    return programDataValues[0];
                }

                return null;
            }
        }

        [JsonProperty("data1")]
        public Dictionary<string, string> ProgrammedDataECG1
        {
            get
            {
                if (programDataValues[1] != null)
                {
                    return programDataValues[1];
                }

                return null;
            }
        }

        /// <summary>
        /// The four flags copy luminaire.MetaData options. IsDisableFamilyProgramming is the
        /// negation of FamilyProgramming, so a luminaire with family programming on sends
        /// disable_fam false.
        /// </summary>
        [JsonProperty("lum_locked")]
        public bool IsLuminaireLocked { get; set; }

        [JsonProperty("lum_single")]
        public bool IsSingleLuminaire { get; set; }

        [JsonProperty("disable_fam")]
        public bool IsDisableFamilyProgramming { get; set; }

        [JsonProperty("verify")]
        public bool IsVerifyProgramming { get; set; }

        [JsonProperty("programmer_tool")]
        public string ProgrammerTool { get; set; }

        [JsonProperty("programmer_version")]
        public string ProgrammerVersion { get; set; }

        /// <summary>
        /// Emits a heading, then every key and value of slot 0 followed by slot 1, each indented
        /// two spaces. An unused slot keeps its empty dictionary and adds no lines. For example,
        /// key "cl0:EN" with value "1" gives "  cl0:EN : 1".
        /// </summary>
        public List<string> GetText()
        {
            var text = new List<string>();
            
            text.Add("Programming configuration");
            foreach (var value in programDataValues[0])
            {
                text.Add("  " + value.Key + " : " + value.Value);
            }

            foreach (var value in programDataValues[1])
            {
                text.Add("  " + value.Key + " : " + value.Value);
            }

            return text;
        }


        /// <summary>
        /// Fixed at two slots; ECG descriptions beyond the second are not read in
        /// UpdateValuesFromLuminaire.
        /// </summary>
        private string[] multiplicityValues = new string[2];
        private string[] gtinValues = new string[2];
        private string[] firmwareVersionValues = new string[2];
        /// <summary>
        /// One dictionary per ECG slot, written by index, so the list must already hold two entries
        /// before UpdateValuesFromLuminaire runs.
        /// </summary>
        private List<Dictionary<string, string>> programDataValues = new List<Dictionary<string, string>>();

        /// <summary>
        /// The two dictionaries are added before UpdateValuesFromLuminaire because assigning
        /// programDataValues[i] on an empty list would throw. A null programmerTool or
        /// programmerVersion leaves the empty string in place.
        /// </summary>
        public ProgrammingDataAPIParameters(LuminaireDescriptionData luminaire, string programmerTool, string programmerVersion)
        {
            programDataValues.Add(new Dictionary<string, string>());
            programDataValues.Add(new Dictionary<string, string>());
            DataVersion = "2";
            
            // Have to initialize since set to not null on the web
            Tool_version = String.Empty;
            Tool_id = String.Empty;
            Created = String.Empty;
            ProgrammerTool = String.Empty;
            ProgrammerVersion = String.Empty;

            if (programmerTool != null)
            {
                ProgrammerTool = programmerTool;
            }

            if(programmerVersion != null)
            {
                ProgrammerVersion = programmerVersion;
            }

            UpdateValuesFromLuminaire(luminaire);
        }

        /// <summary>
        /// Copies identity and tool data, then walks the ECG descriptions. The index i is shared by
        /// the ECG list and the slot arrays, so ECG n always lands in slot n; a skipped ECG leaves
        /// its slot null instead of shifting the next one down. Created prefers luminaire.Created,
        /// then LastChangeConverted, then the empty string. A null luminaire leaves every field at
        /// its constructor value.
        /// </summary>
        private void UpdateValuesFromLuminaire(LuminaireDescriptionData luminaire)
        {
            try
            {
                if (luminaire != null)
                {
                    Hostid = Utils.GetMachineId();
                    CompanyID = TunerCloud.CompanyID;
                    Tool_name = luminaire.ToolName;
                    Tool_version = luminaire.ToolVersion ?? "";
                    Tool_id = luminaire.ToolID ?? "";
                    Created = luminaire.Created ?? luminaire.LastChangeConverted ?? "";

                    // Bounded by the two-slot arrays. With three ECG descriptions the loop stops
                    // after i = 1; with one description only slot 0 is looked at.
                    for (int i = 0; i < luminaire.ECGDescriptions.ECGDescription.Count && i < multiplicityValues.Length; i++)
                    {
                        if (luminaire.ECGDescriptions.ECGDescription[i] != null &&
                            luminaire.ECGDescriptions.ECGDescription[i].MetaData != null &&
                            luminaire.ECGDescriptions.ECGDescription[i].IsProgramming == true)
                        {
                            multiplicityValues[i] = luminaire.ECGDescriptions.ECGDescription[i].MetaData.Multiplicity ?? "1";
                            gtinValues[i] = luminaire.ECGDescriptions.ECGDescription[i].MetaData.GTIN.ToString();
                            firmwareVersionValues[i] = luminaire.ECGDescriptions.ECGDescription[i].MetaData.FW_Major.ToString();
                            programDataValues[i] = GetProgrammedDataValues(luminaire.ECGDescriptions.ECGDescription[i]);
                            if (luminaire.ECGDescriptions.ECGDescription[i].GetProgrammingInterfaceList().Any(o => Utils.StrCmpT(o, "OSRSER")))
                            {
                                ModelID = luminaire.ECGDescriptions.ECGDescription[0].MetaData.ModelIDint.ToString();
                            }
                            

                        }
                    }

                    // A missing MetaData throws on the next line; the catch logs the error and
                    // rethrows it.
                    ProgramOptions options = luminaire.MetaData;
                    IsLuminaireLocked = options.LockSettings;
                    IsSingleLuminaire = options.IsEnableSingleProgramming;
                    IsDisableFamilyProgramming = !options.FamilyProgramming;
                    IsVerifyProgramming = options.VerifyParameters;
                }
            }
            catch (Exception e)
            {
                // The exception is printed and rethrown with its original stack, so construction
                // fails and the caller gets the same exception.
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Gathers DALI entries first, then each subdevice's entries in order. All of them use the
        /// instance count from GetCurrentOperatingModeInstancesOrMax to decide whether keys get a
        /// ".n" suffix. ConvertToJson keeps the first entry per key, so an earlier entry shadows a
        /// later one with the same key.
        /// </summary>
        private Dictionary<string, string> GetProgrammedDataValues(EcgDescriptionData ecgDescription)
        {
            if (ecgDescription != null)
            {
                List<FeatureEntry> featureList = new List<FeatureEntry>();
                int instanceCount = ecgDescription.GetCurrentOperatingModeInstancesOrMax();
                featureList.AddRange( GetDaliJSonData(ecgDescription) );

                foreach (var subData in ecgDescription.SubDevices.SubDevice)
                {
                    featureList.AddRange(GetSubDeviceJSonData(subData, instanceCount));
                }

                return ConvertToJson(featureList);
            }

            return null;
        }

        /// <summary>
        /// Returns one subdevice's settings, keyed as shortSub:property. A subdevice that is null,
        /// not marked for programming, or without properties gives an empty list. A subdevice
        /// outside the report gives nothing unless its PgmName is in
        /// SpecialHandlingSubdeviceProperties. In that case ignoreInReportForPassWord blocks the
        /// normal branch, so only its password properties are emitted.
        /// </summary>
        private List<FeatureEntry> GetSubDeviceJSonData(SubDeviceData subData, int instanceCount)
        {
            // Parses as hex after removing "0x" when the text contains "0x", and as decimal
            // otherwise; a failed parse gives 0. For example "0x1F" gives 31, "12" gives 12 and
            // "abc" gives 0.
            int ParseBaseInt(string num)
            {
                int tmp = 0;
                if (num.Contains("0x"))
                {
                    if (Int32.TryParse((num ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out tmp))
                    {
                        return tmp;
                    }
                }

                Int32.TryParse(num ?? "0", out tmp);
                return tmp;
            }

            List<FeatureEntry> featureList = new List<FeatureEntry>();
            bool ignoreInReportForPassWord = false;
            if (subData == null || !subData.Programming || subData.Properties == null || subData.Properties.Count == 0)
            {
                return featureList;
            }

            // Not in report, and not the few passwords that we want want to update
            if (!subData.InReport())
            {
                if (ProgrammingNameConverter.SpecialHandlingSubdeviceProperties.Any(x => Utils.StrCmp(x.Item1, subData.PgmName)) )
                {
                    ignoreInReportForPassWord = true;
                }
                else { 
                    return featureList;
                }
            }

            var reducedSubName = ProgrammingNameConverter.ConvertSubdeviceName(subData.PgmName);
            foreach (var pd in subData.Properties)
            {
                // Password properties are handled here whether or not they are reported. Their
                // value is never sent: only "0" when it parses to zero, and "mask" otherwise. For
                // example, a MSK-0:MasterPwd of "0x00" becomes ms0:MasterPwd = "0", while "1234"
                // becomes "mask".
                if ( ProgrammingNameConverter.SpecialHandlingSubdeviceProperties.Any(x => Utils.StrCmp(x.Item1, subData.PgmName) && Utils.StrCmp(x.Item2, pd.PgmName)) )
                {
                    if ((Utils.StrCmp("MSK-0", subData.PgmName) && Utils.StrCmp("MSK-0:MasterPwd", pd.PgmName)) ||
                       (Utils.StrCmp("MSK-0", subData.PgmName) && Utils.StrCmp("MSK-0:ServicePwd", pd.PgmName)) ||
                       (Utils.StrCmp("Pwd1-1", subData.PgmName) && Utils.StrCmp("Pwd1-1:Password", pd.PgmName)) ||
                       (Utils.StrCmp("Pwd2-1", subData.PgmName) && Utils.StrCmp("Pwd2-1:Password", pd.PgmName)))
                    {
                        var passwordValue = ParseBaseInt(pd.GetSetValue()) == 0 ? "0" : "mask";
                        var d4i2Name = ProgrammingNameConverter.ConvertPropertyName(pd.PgmName, reducedSubName);
                        featureList.Add(new FeatureEntry(d4i2Name, passwordValue, 0));
                    }
                }
                // We need to override when it is on with a couple of special variables like the masterpassword
                else if (pd.InReport() &&
                    !ignoreInReportForPassWord)
                {
                    // Only properties named in Sub:Prop form that are read-write produce entries.
                    // ConvertPropertyName then swaps in the short subdevice code and shortens
                    // known property names.
                    if (Utils.StrContains(pd.PgmName, ":"))
                    {
                        if (pd.IsRW())
                        {
                            var d4i2Name = ProgrammingNameConverter.ConvertPropertyName(pd.PgmName, reducedSubName);
                            // With more than one operating-mode instance, each of the property's
                            // GetFormatCount values gets its own suffixed key. For example, cl0:EN
                            // with three values gives cl0:EN.0, cl0:EN.1 and cl0:EN.2.
                            if (instanceCount > 1)
                            {
                                // Loop through the instance size
                                for (int instanceNbr = 0; instanceNbr < pd.GetFormatCount(); instanceNbr++)
                                {
                                    featureList.Add(new FeatureEntry(d4i2Name + "." + instanceNbr, pd.GetSetValue(instanceNbr), 0));
                                }
                            }
                            else
                            {
                                featureList.Add(new FeatureEntry(d4i2Name, pd.GetSetValue(), 0));
                            }
                        }
                    }
                }
            }

            return featureList;
        }

        /// <summary>
        /// Runs only when the ECG has DALIProperties with Programming set. No report check is
        /// applied: every read-write property is keyed "da:" plus its short code, so MaxLevel
        /// becomes da:ma and an unlisted name keeps its own text after the prefix. The
        /// instance-suffix rule is the same as for subdevices.
        /// </summary>
        private List<FeatureEntry> GetDaliJSonData(EcgDescriptionData ecg)
        {
            List<FeatureEntry> featureList = new List<FeatureEntry>();
            int instanceCount = ecg.GetCurrentOperatingModeInstancesOrMax();

            if (ecg.DALIProperties != null &&
                ecg.DALIProperties.Programming)
            {
                foreach (var pd in ecg.DALIProperties.Properties)
                {
                    if (pd.IsRW())
                    {
                        var d4i2Name = ProgrammingNameConverter.DaliPropertiesPrefix + ProgrammingNameConverter.ConvertDaliPropertyName(pd.PgmName);
                        if (instanceCount > 1)
                        {
                            // Loop through the instance size
                            for (int instanceNbr = 0; instanceNbr < pd.GetFormatCount(); instanceNbr++)
                            {
                                featureList.Add(new FeatureEntry(d4i2Name + "." + instanceNbr, pd.GetSetValue(instanceNbr), 0));
                            }
                        }
                        else
                        {
                            featureList.Add(new FeatureEntry(d4i2Name, pd.GetSetValue(), 0));
                        }
                    }
                }
            }

            return featureList;
        }


        // Only should take the first instance of duplicated featureStrings and order with priority
        private Dictionary<string, string> ConvertToJson(List<FeatureEntry> featureList)
        {
            // OrderBy keeps input order among equal priorities. Since every entry here has
            // priority 0, the first entry per key wins and later duplicates are dropped. Keys
            // compare case-sensitively, because this dictionary uses the default comparer.
            Dictionary<string, string> returnValue = new Dictionary<string, string>();

            foreach (var item in featureList.OrderBy(o => o.Priority))
            {
                if (!returnValue.ContainsKey(item.Name))
                {
                    returnValue.Add(item.Name, item.Value);
                }
            }
            return returnValue;
        }
    }
}
