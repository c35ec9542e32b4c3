using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    /// <summary>
    /// One driver (ECG) of a luminaire description: its identification, DALI properties,
    /// sub-devices (memory banks), operating modes and active-reference data sources, plus the
    /// password data and workarounds that the programming engines attach at run time.
    /// </summary>
    [Serializable]
    public class EcgDescriptionData
    {
        [XmlAttribute("Programming")]
        public bool IsProgramming = true;

        [XmlElement(ElementName = "MetaData")]
        public EcgDescriptionMetadata MetaData;

        [XmlElement(ElementName = "DALIProperties")]
        public DALIPropertiesData DALIProperties;

        [XmlElement(ElementName = "SubDevices")]
        public SubDeviceGroupData SubDevices;

        [XmlElement(ElementName = "OperatingModes")]
        public OperatingModesData OperatingModes;

        [XmlElement(ElementName = "LEDModule")]
        public LedModuleData LEDModule;

        /// <summary>
        /// The active-reference sources: &lt;DataSource&gt;&lt;Ref ID=... /&gt;&lt;/DataSource&gt;, as the
        /// production file generator writes them.
        /// </summary>
        [XmlArray("DataSource"), XmlArrayItem("Ref")]
        public List<DataSourceReference> DataSources;

        public bool ShouldSerializeDataSources() => DataSources?.Count > 0;

        [XmlElement(ElementName = "Permissions")]
        public PermissionData Permissions;

        [XmlElement(ElementName = "SimpleData")]
        public SimpleExtraData SimpleData;

        /// <summary>
        /// Copied from the luminaire metadata (LuminaireDescriptionData.CopyMetadataPasswordData).
        /// </summary>
        [XmlIgnore]
        public OEMdata MasterPasswordData;

        [XmlIgnore]
        public ServiceKeyData ServicePasswordData;

        /// <summary>
        /// Values to put back into Bank1 after a family conversion; not part of the file.
        /// </summary>
        [XmlIgnore]
        public EcgDescriptionWorkaround EcgWorkaroundData;

        #region identification

        public ulong GetGTIN() => MetaData.GTIN;

        public int GetFwMajor() => MetaData.FW_Major;

        public int GetHwMajor() => MetaData.HW_Major;

        public string GetDeviceName() => MetaData?.DeviceTypeName;

        public string GetBasicCode() => MetaData?.BasicCode;

        /// <summary>
        /// The same hash as MemoryBank0.GetEcgHash of a connected driver of this model.
        /// </summary>
        public string GetEcgHashString() => Utils.GenerateEcgHash(GetGTIN(), (byte)GetFwMajor(), (byte)GetHwMajor());

        /// <summary>
        /// For messages, e.g. "SDC 35W DALI (GTIN 4052899123456, FW 2, HW 1)".
        /// </summary>
        public string GetEcgReadableID() => $"{GetDeviceName()} (GTIN {MetaData?.GTIN}, FW {MetaData?.FW_Major}, HW {MetaData?.HW_Major})";

        /// <summary>
        /// How many drivers of this description the luminaire holds; a missing or unreadable
        /// Multiplicity counts as 1.
        /// </summary>
        public int GetEcgMultiplicity() => int.TryParse(MetaData?.Multiplicity, out int count) ? count : 1;

        /// <summary>
        /// The names of the InterfaceType entries, e.g. "DALI", "NFC".
        /// </summary>
        public List<string> GetProgrammingInterfaceList()
        {
            return MetaData?.InterfaceType?.Select(o => o.Name?.Trim()).ToList() ?? new List<string>();
        }

        #endregion

        #region sub-devices and instances

        public SubDeviceData GetSubDevice(string name)
        {
            return SubDevices?.SubDevice?.FirstOrDefault(o => Utils.StrCmpT(o.PgmName, name));
        }

        public bool HasSubDevice(string name) => GetSubDevice(name) != null;

        public bool HasMSK() => HasSubDevice("MSK-0");

        public bool HasPwmConfig() => HasSubDevice("PwmConfig-0");

        public bool HasPassword() => HasSubDevice("Pwd1-1") || HasSubDevice("Pwd2-1");

        public int GetMskDaliBankNumber() => GetSubDevice("MSK-0")?.GetDaliMemoryBankNumber(0) ?? -1;

        public int GetPwdDaliBankNumber(int passwordNumber) => GetSubDevice("Pwd" + passwordNumber + "-1")?.GetDaliMemoryBankNumber(0) ?? -1;

        /// <summary>
        /// The DALI properties first, then every sub-device.
        /// </summary>
        public List<ISubdeviceProcess> GetDaliAndSubdevices()
        {
            List<ISubdeviceProcess> list = new List<ISubdeviceProcess>();
            if (DALIProperties != null)
                list.Add(DALIProperties);
            if (SubDevices?.SubDevice != null)
                list.AddRange(SubDevices.SubDevice);
            return list;
        }

        /// <summary>
        /// MetaData.MaxInstance, at least 1.
        /// </summary>
        public int GetMaxInstances() => Math.Max(1, MetaData?.MaxInstance ?? 0);

        /// <summary>
        /// The channel count ("CV:Channels" module) of the active operating mode; 0 when there is
        /// none.
        /// </summary>
        public int GetCurrentOperatingModeInstances()
        {
            ModeData mode = OperatingModes?.Mode?.FirstOrDefault(o => o.Active);
            ModeChild channels = mode?.Module?.FirstOrDefault(o => Utils.StrCmp(o.Ref, "CV:Channels"));
            return int.TryParse(channels?.Value, out int count) ? count : 0;
        }

        public int GetCurrentOperatingModeInstancesOrMax()
        {
            int count = GetCurrentOperatingModeInstances();
            return count != 0 ? count : GetMaxInstances();
        }

        /// <summary>
        /// The OperatingMode DALI property value that is to be programmed for the instance, or -1
        /// when none is.
        /// </summary>
        public int GetProgrammedDaliOperatingMode(int instance)
        {
            if (DALIProperties?.Properties == null || !DALIProperties.Programming)
                return -1;
            DaliPropertyData property = DALIProperties.FindProperty("OperatingMode");
            if (property == null || property.InternalSkipProgramming)
                return -1;
            return property.GetSetValueInt(instance);
        }

        /// <summary>
        /// The sub-device properties that the operating modes set ("subdevice:property" in the
        /// Setting refs of every mode), each once.
        /// </summary>
        public List<SubDeviceLocation> GetOperatingModeSubdeviceProperties()
        {
            List<SubDeviceLocation> list = new List<SubDeviceLocation>();
            foreach (ModeChild setting in OperatingModes?.Mode?.Where(o => o.Setting != null).SelectMany(o => o.Setting) ?? Enumerable.Empty<ModeChild>())
            {
                string[] parts = setting.Split();
                if (parts.Length >= 2 && !list.Any(o => Utils.StrCmp(o.Subdevice, parts[0]) && Utils.StrCmp(o.Property, parts[1])))
                    list.Add(new SubDeviceLocation(parts[0], parts[1]));
            }
            return list;
        }

        /// <summary>
        /// When the operating mode is not to be programmed, the sub-device properties that the
        /// modes set are skipped, so the driver keeps its current mode.
        /// </summary>
        public void MarkOperatingModeSettings()
        {
            if (OperatingModes == null || OperatingModes.Programming)
                return;
            foreach (SubDeviceLocation location in GetOperatingModeSubdeviceProperties())
            {
                DaliPropertyData property = GetSubDevice(location.Subdevice)?.FindProperty(location.Property);
                if (property != null)
                    property.InternalSkipProgramming = true;
            }
        }

        /// <summary>
        /// The internal device types the DALI properties use (always 0, the base device), so that
        /// nothing is filtered out when no driver can be asked.
        /// </summary>
        public List<int> GetMaxDaliDeviceType()
        {
            List<int> types = new List<int> { 0 };
            if (DALIProperties?.Properties != null)
                types.AddRange(DALIProperties.Properties.Select(o => o.DeviceType_Value ?? 0));
            return types.Distinct().ToList();
        }

        /// <summary>
        /// The banks that the DALI properties' allocations on interface PI use.
        /// </summary>
        public List<int> GetDaliPropertiesMemoryBanksList(string PI)
        {
            return (DALIProperties?.Properties ?? new List<DaliPropertyData>())
                .Where(o => o.Allocations != null)
                .SelectMany(o => o.Allocations)
                .Where(o => o.MemAddress != null && Utils.StrContains(o.Interface, PI))
                .Select(o => o.MemAddress.Bank)
                .Distinct()
                .ToList();
        }

        #endregion

        #region programming data

        public List<RawProgrammablePropertyData> ExtractDaliProgrammingData(string PI, int instance, List<int> AvailableDeviceTypes = null)
        {
            return DALIProperties?.ExtractProgrammableData(PI, instance, false, AvailableDeviceTypes) ?? new List<RawProgrammablePropertyData>();
        }

        public List<RawProgrammablePropertyData> ExtractSubdevicesProgrammingData(string PI, int instance)
        {
            return (SubDevices?.SubDevice ?? new List<SubDeviceData>()).SelectMany(o => o.ExtractProgrammableData(PI, instance, false)).ToList();
        }

        public List<RawProgrammablePropertyData> ExtractSubdevicesActiveRefData(string PI, int instance)
        {
            return (SubDevices?.SubDevice ?? new List<SubDeviceData>()).SelectMany(o => o.ExtractActiveRefProgrammableData(PI, instance, false)).ToList();
        }

        /// <summary>
        /// True when a sub-device to be programmed has a property fed by an active reference.
        /// </summary>
        public bool HasActiveRef()
        {
            return SubDevices?.SubDevice?.Any(o => o.Programming && o.Properties != null && o.Properties.Any(p => p.Format?.ActiveRefEnable == true)) ?? false;
        }

        /// <summary>
        /// The value each active reference put into its property (after UpdateAllActiveReferences),
        /// by reference ID: a Scale value as a decimal number, any other format as its set text.
        /// </summary>
        public Dictionary<string, string> GetActiveRefFormatValues()
        {
            var values = new Dictionary<string, string>();
            foreach (SubDeviceData sub in SubDevices?.SubDevice?.Where(o => o.Programming && o.Properties != null) ?? Enumerable.Empty<SubDeviceData>())
                foreach (var property in sub.Properties.Where(p => p.Format?.ActiveRefEnable == true && p.Format.ActiveRef != null))
                    foreach (ActiveRefData aref in property.Format.ActiveRef)
                        values.TryAdd(aref.ID, property.Format.GetFormatType() == FormatTypeEnum.Scale
                            ? sub.GetUlongScaleSetValue(property.PgmName, 0).ToString() : property.GetSetValue());
            return values;
        }

        /// <summary>
        /// Computes every data source for the given driver index.
        /// </summary>
        public void PrepareDataSources(int hint)
        {
            DataSources?.ForEach(o => o.CalculateValue(hint));
        }

        public void UpdateAllActiveReferences()
        {
            if (DataSources != null)
                SubDevices?.SubDevice?.ForEach(o => o.ProcessActiveRef(DataSources));
        }

        /// <summary>
        /// One bit per PermW number of each property that is to be written.
        /// </summary>
        public uint RequiredProgrammingPermissionsMask()
        {
            uint mask = 0;
            foreach (ISubdeviceProcess container in GetDaliAndSubdevices().Where(o => o.ToProgram && o.PropertiesList != null))
            {
                foreach (DaliPropertyData property in container.PropertiesList)
                {
                    if (!property.InternalSkipProgramming && property.HasWriteAccess() && property.PermW_Value is int bit && bit >= 0 && bit < 32)
                        mask |= 1u << bit;
                }
            }
            return mask;
        }

        /// <summary>
        /// The names (Permissions table) of the bits set in the mask; a bit without a name is given
        /// by its number.
        /// </summary>
        public List<string> PermissionMaskToList(uint mask)
        {
            List<string> names = new List<string>();
            for (int bit = 0; bit < 32; bit++)
            {
                if ((mask & (1u << bit)) != 0)
                    names.Add(Permissions?.PermissionsList?.FirstOrDefault(o => o.Value == bit)?.PermW ?? bit.ToString());
            }
            return names;
        }

        public string PermissionMaskToText(uint mask) => string.Join(", ", PermissionMaskToList(mask));

        #endregion

        #region passwords

        /// <summary>
        /// The master password (hex digits without "0x") of the MSK or PwmConfig bank.
        /// </summary>
        public string GetMasterPassword() => GetPasswordValue("MasterPwd");

        public string GetServicePassword() => GetPasswordValue("ServicePwd");

        public void SetMasterPassword(string hexPassword) => SetPasswordValue("MasterPwd", hexPassword);

        public void SetServicePassword(string hexPassword) => SetPasswordValue("ServicePwd", hexPassword);

        /// <summary>
        /// The new master password of the MSK bank and its confirmation byte.
        /// </summary>
        public void SetMskNewMasterPasswordAndConfirm(string hexPassword)
        {
            SubDeviceData msk = GetSubDevice("MSK-0");
            SetAllInstances(FindPasswordProperty(msk, "NewMasterPwd"), hexPassword);
            SetAllInstances(FindPasswordProperty(msk, "MasterPwdConfirm"), PasswordConfirmation(hexPassword).ToString());
        }

        /// <summary>
        /// The confirmation byte of the service password that is to be written.
        /// </summary>
        public void GenerateServicePasswordConfirm()
        {
            SubDeviceData msk = GetSubDevice("MSK-0");
            string value = FindPasswordProperty(msk, "ServicePwd")?.GetSetValue(0);
            SetAllInstances(FindPasswordProperty(msk, "ServicePwdConfirm"), PasswordConfirmation(value).ToString());
        }

        /// <summary>
        /// Zero passwords with a confirmation that does not match them, so a write of the MSK bank
        /// changes no password.
        /// </summary>
        public void MskInvalidatePasswords()
        {
            SubDeviceData msk = GetSubDevice("MSK-0");
            SetAllInstances(FindPasswordProperty(msk, "NewMasterPwd"), "00000000");
            SetAllInstances(FindPasswordProperty(msk, "MasterPwdConfirm"), "255");
            SetAllInstances(FindPasswordProperty(msk, "ServicePwd"), "00000000");
            SetAllInstances(FindPasswordProperty(msk, "ServicePwdConfirm"), "255");
        }

        public void MskSetServicePermissions(string permissions) => SetAllInstances(FindPasswordProperty(GetSubDevice("MSK-0"), "ServicePermissions"), permissions);

        public void MskSetUserPermissions(string permissions) => SetAllInstances(FindPasswordProperty(GetSubDevice("MSK-0"), "UserPermissions"), permissions);

        /// <summary>
        /// The new OEM password of bank Pwd1-1 or Pwd2-1, for every instance.
        /// </summary>
        public void SetOemPassword(int passwordNumber, string code)
        {
            SetAllInstances(GetSubDevice("Pwd" + passwordNumber + "-1")?.FindProperty(":NewPassword"), code);
        }

        /// <summary>
        /// The OEM confirmation byte: low plus high byte of the new password, modulo 256.
        /// </summary>
        public void ConfirmOemPassword(int passwordNumber, int instance)
        {
            SubDeviceData pwd = GetSubDevice("Pwd" + passwordNumber + "-1");
            DaliPropertyData newPassword = pwd?.FindProperty(":NewPassword");
            DaliPropertyData confirm = pwd?.FindProperty(":PwdConfirm");
            if (newPassword != null && confirm != null)
            {
                int value = newPassword.GetSetValueInt(instance);
                if (value >= 0)
                    confirm.SetScaleSetValue((((value & 0xff) + ((value >> 8) & 0xff)) & 0xff).ToString(), instance);
            }
        }

        private string GetPasswordValue(string name)
        {
            DaliPropertyData property = FindPasswordProperty(GetSubDevice("MSK-0"), name) ?? FindPasswordProperty(GetSubDevice("PwmConfig-0"), name);
            string value = property?.GetSetValue(0) ?? "00000000";
            return value.Replace("0x", "").Replace("0X", "");
        }

        private void SetPasswordValue(string name, string hexPassword)
        {
            SetAllInstances(FindPasswordProperty(GetSubDevice("MSK-0"), name), hexPassword);
            SetAllInstances(FindPasswordProperty(GetSubDevice("PwmConfig-0"), name), hexPassword);
        }

        /// <summary>
        /// The property named "subdevice:name" exactly, so "MasterPwd" does not find
        /// "MasterPwdConfirm".
        /// </summary>
        private static DaliPropertyData FindPasswordProperty(SubDeviceData subDevice, string name)
        {
            return subDevice?.Properties?.FirstOrDefault(o => o.PgmName != null && o.PgmName.EndsWith(":" + name, StringComparison.OrdinalIgnoreCase));
        }

        private static void SetAllInstances(DaliPropertyData property, string value)
        {
            if (property?.Format == null)
                return;
            for (int i = 0; i < property.GetFormatCount(); i++)
            {
                if (property.GetFormatBase(i) != null)
                    property.SetSetValue(value, i);
            }
        }

        /// <summary>
        /// The sum of the password's bytes, modulo 256 (the OEM rule widened to four bytes).
        /// </summary>
        private static int PasswordConfirmation(string hexPassword)
        {
            uint value = Utils.ParseUintOrZero("0x" + (hexPassword ?? "0").Replace("0x", "").Replace("0X", ""));
            return (int)((value + (value >> 8) + (value >> 16) + (value >> 24)) & 0xff);
        }

        #endregion

        #region workarounds and copies

        /// <summary>
        /// Remembers a Bank1 (OEM information) value, so it is written again after a family
        /// conversion replaces this description.
        /// </summary>
        public void AddBank1Workaround(string field, string value)
        {
            EcgWorkaroundData ??= new EcgDescriptionWorkaround();
            EcgWorkaroundData.Bank1Replacements.RemoveAll(o => Utils.StrCmp(o.Item1, field));
            EcgWorkaroundData.Bank1Replacements.Add(Tuple.Create(field, value));
        }

        public void CopyWorkarounds(EcgDescriptionWorkaround source)
        {
            EcgWorkaroundData = new EcgDescriptionWorkaround();
            if (source?.Bank1Replacements != null)
                EcgWorkaroundData.Bank1Replacements.AddRange(source.Bank1Replacements);
        }

        /// <summary>
        /// Writes the remembered Bank1 values into this description and marks Bank1 for
        /// programming. False when a value has no property here to go to.
        /// </summary>
        public bool ApplyWorkarounds()
        {
            if (EcgWorkaroundData?.Bank1Replacements == null || EcgWorkaroundData.Bank1Replacements.Count == 0)
                return true;
            SubDeviceData bank1 = GetSubDevice("Bank1");
            foreach (Tuple<string, string> replacement in EcgWorkaroundData.Bank1Replacements)
            {
                DaliPropertyData property = bank1?.GetProperty("Bank1:" + replacement.Item1);
                if (property?.Format == null || property.GetFormatCount() == 0)
                    return false;
                SetAllInstances(property, replacement.Item2);
                bank1.Programming = true;
            }
            return true;
        }

        /// <summary>
        /// Deep copy through JSON, as LuminaireDescriptionData.Clone.
        /// </summary>
        public EcgDescriptionData Clone()
        {
            return JsonConvert.DeserializeObject<EcgDescriptionData>(
                JsonConvert.SerializeObject(this),
                new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }

        #endregion
    }
}
