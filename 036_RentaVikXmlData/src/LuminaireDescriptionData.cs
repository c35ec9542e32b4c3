/*
 * Defines the XML model of a luminaire description and of luminaire programming results, encoded
 * and decoded with XmlSerializer. LuminaireDescriptionData is the root. Its MetaData carries
 * customer, role, OEM, service-key and rework data plus the programming options inherited from
 * ProgramOptions, and its ECGDescriptions holds the drivers. OEM and service-key codes parse as
 * decimal for Type 0 or 1 and as hexadecimal for Type 2. The rework code is parsed using the OEM
 * Type, which also selects the lock key kind. Helper methods derive hashes, a file-name-safe name,
 * a JSON-based deep copy, version checks and per-driver counts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    // configIDdata <----------------------------
    [Serializable]
    public class configIDdata
    {
        [System.Xml.Serialization.XmlAttribute] public bool Programming;
        [System.Xml.Serialization.XmlAttribute] public string ID;
    }

    // OEMdata <-------------------------
    [Serializable]
    public class OEMdata
    {
        [System.Xml.Serialization.XmlAttribute] public string code;
        [System.Xml.Serialization.XmlAttribute] public bool toBeProgrammed;
        [System.Xml.Serialization.XmlAttribute] public bool LockPartial;

        [System.Xml.Serialization.XmlAttribute] public int Type;

        /// <summary>
        /// Type 0 and 1 parse code as decimal in the current culture. Type 2 removes every "0x" and
        /// parses the rest as hexadecimal, so "0x1A2B" gives 6699. A null code counts as "0". Any
        /// other Type, an unparseable or overflowing value, or an uppercase "0X" prefix gives 0.
        /// </summary>
        public uint GetCode()
        {
            switch (Type)
            {
                case 0:
                case 1:
                    if (uint.TryParse(code ?? "0", out uint result))
                        return result;
                    break;

                case 2:
                    if (uint.TryParse((code ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint result2))
                        return result2;
                    break;
            }
            return 0;
        }
    }

    // ServiceKeyData <-------------------------
    [Serializable]
    public class ServiceKeyData
    {
        [System.Xml.Serialization.XmlAttribute] public string code;

        [System.Xml.Serialization.XmlAttribute] public int Type;

        /// <summary>
        /// Uses the same parsing rules as OEMdata.GetCode, keyed on this element's own Type.
        /// </summary>
        public uint GetCode()
        {
            switch (Type)
            {
                case 0:
                case 1:
                    if (uint.TryParse(code ?? "0", out uint result))
                        return result;
                    break;

                case 2:
                    if (uint.TryParse((code ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint result2))
                        return result2;
                    break;
            }
            return 0;
        }
    }

    // ReworkData <-------------------------
    [Serializable]
    public class ReworkData
    {
        [System.Xml.Serialization.XmlAttribute] public string code;
        [System.Xml.Serialization.XmlAttribute] public bool selected;

        public ReworkData()
        { }

        /// <summary>
        /// Copy constructor. A null source leaves code null and selected false, so the copy is
        /// still a usable non-null object.
        /// </summary>
        public ReworkData(ReworkData data)
        {
            if (data != null)
            {
                code = data.code;
                selected = data.selected;
            }
        }

        /// <summary>
        /// ReworkData has no Type of its own, so the caller supplies one; GetLuminaireReworkKeyHex
        /// passes the OEM Type. Parsing otherwise follows OEMdata.GetCode.
        /// </summary>
        public uint GetCode(int Type)
        {
            switch (Type)
            {
                case 0:
                case 1:
                    if (uint.TryParse(code ?? "0", out uint result))
                        return result;
                    break;

                case 2:
                    if (uint.TryParse((code ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint result2))
                        return result2;
                    break;
            }
            return 0;
        }
    }

    [Serializable]
    public class ProgramOptions
    {
        [System.Xml.Serialization.XmlElement]
        public bool LockSettings;

        [System.Xml.Serialization.XmlElement]
        public ReworkData Rework;

        [System.Xml.Serialization.XmlElement]
        public bool VerifyParameters;

        [System.Xml.Serialization.XmlElement]
        public bool FamilyProgramming;

        [System.Xml.Serialization.XmlElement]
        public bool IsEnableSingleProgramming;

        public ProgramOptions()
        { }

        /// <summary>
        /// Copies the five option values and builds a new ReworkData from Rework, so the two
        /// objects do not share it. data must be non-null.
        /// </summary>
        public ProgramOptions(LuminaireDescriptionMetadata data)
        {
            LockSettings = data.LockSettings;
            Rework = new ReworkData(data.Rework);
            VerifyParameters = data.VerifyParameters;
            FamilyProgramming = data.FamilyProgramming;
            IsEnableSingleProgramming = data.IsEnableSingleProgramming;
        }
    }

    // LuminaireDescriptionMetadata <-------------------------
    [Serializable]
    public class LuminaireDescriptionMetadata : ProgramOptions
    {
        /// <summary>
        /// MetaData also carries the ProgramOptions elements it inherits, alongside these elements.
        /// </summary>
        [System.Xml.Serialization.XmlElement]
        public configIDdata configID;

        [System.Xml.Serialization.XmlElement]
        public string Customer;

        [System.Xml.Serialization.XmlElement]
        public string DALIAddressMode;

        [System.Xml.Serialization.XmlElement]
        public string Description;

        [System.Xml.Serialization.XmlElement]
        public string LuminaireImage;

        [System.Xml.Serialization.XmlElement]
        public string LuminaireName;

        [System.Xml.Serialization.XmlElement]
        public string MD5CheckSum;

        [System.Xml.Serialization.XmlElement]
        public OEMdata OEM;

        [System.Xml.Serialization.XmlElement]
        public ServiceKeyData ServiceKey;

        [System.Xml.Serialization.XmlElement]
        public string OrderNumber;

        [System.Xml.Serialization.XmlElement]
        public string Productionfile;

        [System.Xml.Serialization.XmlElement]
        public string Multiplicity;

        [System.Xml.Serialization.XmlElement]
        public string Role;

        [System.Xml.Serialization.XmlIgnore]
        public ProgrammingRoleEnum RoleValue
        {
            get
            {
                // An absent or empty Role counts as Master.
                if (string.IsNullOrEmpty(Role))
                    return ProgrammingRoleEnum.Master;

                // "M", "S" and "U" are matched through Utils.StrCmpT. Any other text gives
                // Unknown.
                if (Utils.StrCmpT(Role, "M"))
                    return ProgrammingRoleEnum.Master;
                else if (Utils.StrCmpT(Role, "S"))
                    return ProgrammingRoleEnum.Service;
                else if (Utils.StrCmpT(Role, "U"))
                    return ProgrammingRoleEnum.User;

                return ProgrammingRoleEnum.Unknown;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsMultiplicitySingle
        {
            get
            {
                return Utils.StrCmpT(Multiplicity, "Single");
            }
        }

        /// <summary>
        /// Works in the opposite direction to the ProgramOptions copy constructor: it takes the
        /// options from data and again copies Rework into a fresh object.
        /// </summary>
        public void SetNewOptions(ProgramOptions data)
        {
            LockSettings = data.LockSettings;
            Rework = new ReworkData(data.Rework);
            VerifyParameters = data.VerifyParameters;
            FamilyProgramming = data.FamilyProgramming;
            IsEnableSingleProgramming = data.IsEnableSingleProgramming;
        }
    }

    // LuminaireResultsData <-------------------------
    [Serializable]
    [System.Xml.Serialization.XmlRoot("LuminaireResults")]
    public class LuminaireResultsData
    {
        /// <summary>
        /// The LuminaireResults root holds a Max attribute and one ECGMetadata element per driver
        /// model.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public int Max;

        [System.Xml.Serialization.XmlElement("ECGMetadata")] public List<EcgMetadataData> ECGMetadata;

        /// <summary>
        /// Not serialized; callers set it themselves.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public string FilePath;

        public LuminaireResultsData()
        {
            // Starting with an empty list lets callers add results without a null check.
            // Deserialization adds elements to this same list.
            ECGMetadata = new List<EcgMetadataData>();
        }
    }

    [Serializable]
    public class EcgMetadataData
    {
        [System.Xml.Serialization.XmlAttribute] public ulong GTIN;
        [System.Xml.Serialization.XmlAttribute] public int FWMajor;
        [System.Xml.Serialization.XmlAttribute] public int HWMajor;
        [System.Xml.Serialization.XmlAttribute] public int ModelID;
        [System.Xml.Serialization.XmlAttribute] public string EcgName;
        [System.Xml.Serialization.XmlAttribute] public string EcgBasicCode;
        [System.Xml.Serialization.XmlAttribute] public bool EcgIsSmart;
        [System.Xml.Serialization.XmlElement] public string InterfaceType;
        /// <summary>
        /// Each EcgInfo element holds one per-unit result, with serial number, result, group and
        /// time-stamp attributes.
        /// </summary>
        [System.Xml.Serialization.XmlElement("EcgInfo")] public List<EcgResultIdentificationData> EcgInfo;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It also starts EcgInfo as an empty
        /// list.
        /// </summary>
        public EcgMetadataData()
        {
            EcgInfo = new List<EcgResultIdentificationData>();
        }

        public EcgMetadataData(ulong Gtin, int fWMajor, int hWMajor, int modelID, string ecgName, string ecgBasicCode, bool isSmart, string interfaceType)
        {
            GTIN = Gtin;
            FWMajor = fWMajor;
            HWMajor = hWMajor;
            ModelID = modelID;
            InterfaceType = interfaceType;
            EcgName = ecgName;
            EcgBasicCode = ecgBasicCode;
            EcgInfo = new List<EcgResultIdentificationData>();
            EcgIsSmart = isSmart;
        }
    }

    [Serializable]
    public class EcgResultIdentificationData
    {
        [System.Xml.Serialization.XmlAttribute] public string SN;
        [System.Xml.Serialization.XmlAttribute] public string Result;
        [System.Xml.Serialization.XmlAttribute] public string GroupID;
        [System.Xml.Serialization.XmlAttribute] public string TimeStamp;

        public EcgResultIdentificationData()
        { }

        public EcgResultIdentificationData(string sN, string result, string groupID, string timeStamp)
        {
            SN = sN;
            Result = result;
            GroupID = groupID;
            TimeStamp = timeStamp;
        }
    }

    // LuminaireDescriptionData <-------------------------
    [Serializable]
    [System.Xml.Serialization.XmlRoot("LuminaireDescription")]
    public class LuminaireDescriptionData
    {
        [System.Xml.Serialization.XmlAttribute] public int Version;
        [System.Xml.Serialization.XmlAttribute] public string Author;
        [System.Xml.Serialization.XmlAttribute] public string LastChange;
        [System.Xml.Serialization.XmlAttribute] public string Created;
        [System.Xml.Serialization.XmlAttribute] public string ToolName;
        [System.Xml.Serialization.XmlAttribute] public string ToolVersion;
        [System.Xml.Serialization.XmlAttribute] public string ToolID;

        [System.Xml.Serialization.XmlElement(ElementName = "MetaData")]
        public LuminaireDescriptionMetadata MetaData;

        [System.Xml.Serialization.XmlElement(ElementName = "ECGDescriptions")]
        public EcgDescriptionsData ECGDescriptions;

        [System.Xml.Serialization.XmlIgnore]
        public string FilePath;

        [System.Xml.Serialization.XmlIgnore]
        public ProgrammingRoleEnum ProgrammingRole
        {
            // A missing MetaData gives Unknown, while MetaData with an empty Role gives Master.
            get => MetaData?.RoleValue ?? ProgrammingRoleEnum.Unknown;
        }

        [System.Xml.Serialization.XmlIgnore]
        public string LastChangeConverted
        {
            get
            {
                // Parses LastChange with the current culture and rewrites it as yyyy-MM-dd. Text
                // that does not parse gives an empty string.
                if (DateTime.TryParse(LastChange, out var result))
                    return result.ToString("yyyy-MM-dd");
                else
                    return "";
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string SaneLuminaireName
        {
            get
            {
                // Each invalid file-name character splits the trimmed name, and the parts are
                // joined with "_", so "A/B" becomes "A_B". A missing MetaData or name falls back
                // to "luminaire".
                return string.Join("_", (MetaData?.LuminaireName ?? "luminaire").Trim().Split(Path.GetInvalidFileNameChars()));
            }
        }

        /// <summary>
        /// Any parse failure, including null text, returns null instead of throwing.
        /// </summary>
        public static LuminaireDescriptionData Decode(string text)
        {
            try
            {
                var stringReader = new StringReader(text);
                var serializer = new XmlSerializer(typeof(LuminaireDescriptionData));
                return (LuminaireDescriptionData)serializer.Deserialize(stringReader);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null if serialization throws.
        /// </summary>
        public string Encode()
        {
            try
            {
                var stringWriter = new StringWriter();
                var serializer = new XmlSerializer(typeof(LuminaireDescriptionData));
                serializer.Serialize(stringWriter, this);
                return stringWriter.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sets Version to 4, fixed Author, ToolName and ToolID values, and LastChange to today's
        /// date in the current culture's short format. Created and ToolVersion keep their values.
        /// Version 4 lies inside the range IsVersionValid accepts.
        /// </summary>
        public void PrepareLuminaireDescription()
        {
            Version = 4;
            Author = "ZENBEVIO-p4.0";
            LastChange = DateTime.Now.ToShortDateString();
            ToolName = "ZENBEVIO-p4.0";
            ToolID = "00000000-0000-0000-0000-000000000000";
        }

        /// <summary>
        /// Makes a deep copy by a JSON round trip through Json.NET. Replace makes the deserializer
        /// create new objects and lists rather than filling ones a constructor already made.
        /// FilePath is then set from the source.
        /// </summary>
        public LuminaireDescriptionData Clone()
        {
            LuminaireDescriptionData newItem = JsonConvert.DeserializeObject<LuminaireDescriptionData>(
                JsonConvert.SerializeObject(this),
                new JsonSerializerSettings
                {
                    ObjectCreationHandling = ObjectCreationHandling.Replace,
                });
            newItem.FilePath = FilePath;

            return newItem;
        }

        public string GetLuminaireHash()
        {
            // Hashes the ASCII bytes of the XML text with MD5 and returns 32 lowercase hex digits
            // without dashes. Characters outside ASCII become '?' before hashing.
            var md5 = MD5.Create();
            var aluXmlText = Encode();
            // If Encode returns null, the current time's text is hashed instead, so the result
            // then changes from call to call.
            if (aluXmlText is null)
                aluXmlText = DateTime.Now.ToString();
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(aluXmlText))).Replace("-", "").ToLower();
        }

        public string GetLuminaireHashAlternative()
        {
            // Computed the same way as GetLuminaireHash.
            var md5 = MD5.Create();
            var aluXmlText = Encode();
            if (aluXmlText is null)
                aluXmlText = DateTime.Now.ToString();
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(aluXmlText))).Replace("-", "").ToLower();
        }

        public bool IsMultiplicitySingle()
        {
            // MetaData must be non-null.
            return MetaData.IsMultiplicitySingle;
        }

        public void CopyMetadataPasswordData()
        {
            // Every driver receives references to the same OEM and ServiceKey objects, so a change
            // made through one is seen by all drivers and by MetaData. ECGDescriptions and its
            // list must be set.
            foreach (EcgDescriptionData data in ECGDescriptions.ECGDescription)
            {
                data.MasterPasswordData = MetaData.OEM;
                data.ServicePasswordData = MetaData.ServiceKey;
            }
        }

        public string GetLuminaireReworkKeyHex()
        {
            // Parses the rework code using the OEM Type, then writes it as uppercase hex of at
            // least four digits: 255 gives "00FF" and 0x12345 gives "12345". MetaData, Rework and
            // OEM must all be set.
            return MetaData.Rework.GetCode(MetaData.OEM.Type).ToString("X4");
        }

        public EcgDescriptionData GetFirstEcg()
        {
            // Returns null when the container or its list is missing, and also when the list is
            // empty.
            if (ECGDescriptions?.ECGDescription is null)
                return null;

            return ECGDescriptions.ECGDescription.FirstOrDefault();
        }

        public List<EcgDescriptionData> GetEcgDescriptions()
        {
            return ECGDescriptions?.ECGDescription;
        }

        /// <summary>
        /// Versions 2 to 11 inclusive are Correct. Version 1 or lower is TooOld, and 12 or higher
        /// is NotSupported.
        /// </summary>
        public XmlVersionResult IsVersionValid()
        {
            if (this.Version < 2)
                return XmlVersionResult.TooOld;

            if (this.Version > 11)
                return XmlVersionResult.NotSupported;

            return XmlVersionResult.Correct;
        }

        /// <summary>
        /// Reports back if all ECGs need FamilyProgramming
        /// </summary>
        /// <returns>true: yes, false: no </returns>
        public bool AreEcgCompatible()
        {
            // A missing driver list gives true.
            if (ECGDescriptions?.ECGDescription != null)
            {
                foreach (var ecg in ECGDescriptions.ECGDescription)
                {
                    // Returns false as soon as any driver's GTIN and firmware major match an entry
                    // of the incompatible list; hardware major is not compared. That list is
                    // loaded from file on the first call only.
                    if (IncompatibleDataContainer.GetList().Any(o => o.GTIN == ecg.GetGTIN() && o.FwHigh == ecg.GetFwMajor()))
                        return false;
                }
            }
            return true;
        }

        public LockKeyType GetLockKeyType()
        {
            // Follows the same Type values as OEMdata.GetCode: 0 and 1 give OEM, and 2 gives MSK.
            // A missing MetaData or OEM, or any other Type, gives Unknown.
            switch (MetaData?.OEM?.Type)
            {
                case 0:
                case 1:
                    return LockKeyType.OEM;

                case 2:
                    return LockKeyType.MSK;

                default:
                    return LockKeyType.Unknown;
            }
        }

        public Dictionary<string, int> GetEcgsInConfigurationCounts()
        {
            // Groups drivers by GetEcgHashString and sums their multiplicities. Two entries
            // sharing a hash string, with multiplicities 2 and 3, give one key with 5. The driver
            // list must be non-null.
            Dictionary<string, int> ecgTypes = new Dictionary<string, int>();
            foreach (var ecgD in GetEcgDescriptions())
            {
                var s = ecgD.GetEcgHashString();
                if (!ecgTypes.ContainsKey(s))
                    ecgTypes.Add(s, 0);

                ecgTypes[s] += ecgD.GetEcgMultiplicity();
            }
            return ecgTypes;
        }

        public static bool IsLuminaireValid(LuminaireDescriptionData lum)
        {
            // A luminaire is valid when the object, its container and its list all exist and the
            // list holds at least one driver.
            return lum != null && lum.ECGDescriptions != null && lum.ECGDescriptions.ECGDescription != null && lum.ECGDescriptions.ECGDescription.Count > 0;
        }

        public bool HasAddressCommissioning()
        {
            // ECGDescriptions and its list must be set.
            foreach (var ecg in ECGDescriptions.ECGDescription)
            {
                if (ecg.DALIProperties != null)
                {
                    // Checks each instance index from 0 up to, but not including, the driver's
                    // instance count. A count of 0 checks nothing.
                    for (int i = 0; i < ecg.GetCurrentOperatingModeInstancesOrMax(); i++)
                    {
                        var address = ecg.DALIProperties.Properties.FirstOrDefault(x => Utils.StrCmp("Address", x.PgmName));
                        // Reads the first property whose PgmName matches "Address" for instance i.
                        // A set value below 128 returns true; values of 128 and above do not
                        // count.
                        if (address != null && address.GetSetValueInt(i) < 128)
                            return true;
                    }
                }
            }

            return false;
        }

        public bool IsCloudGenerated()
        {
            // Compares ToolName with a fixed tool name through Utils.StrCmpT.
            return Utils.StrCmpT(ToolName, "ZENBEVIO-BE");
        }

        public DaliPropertyData SearchForProperty(string name)
        {
            // Only the first driver's sub-devices are searched, in list order.
            if (GetFirstEcg()?.SubDevices?.SubDevice != null)
            {
                foreach (var v in GetFirstEcg().SubDevices.SubDevice)
                {
                    // The first sub-device whose PropertiesList has a matching PgmName supplies
                    // the result through its FindProperty, and later sub-devices are skipped.
                    // Returns null when nothing matches or the first driver has no sub-devices.
                    if (v.PropertiesList.Any(x => Utils.StrCmp(name, x.PgmName)))
                        return v.FindProperty(name);
                }
            }
            return null;
        }
    }
}
