/*
 * Models one programmable device property and a device compatibility catalog, both read from XML
 * through XmlSerializer attributes. DaliPropertyData holds a property's access rights, memory
 * allocations and format. GetProgrammableData and GetFormatData turn the textual set value from
 * Format into raw bytes via ConvertValue, placed at the bank and address of the matching
 * allocation. The SetSetValue overloads write device bytes or plain values back into that same set
 * value text. The DeviceXml classes nest Families, Generation, HwVariants and Device elements
 * under an ECGCompatibility root, with a separate list of GTIN pairs, and
 * DeviceXmlRoot.Deserialize builds the whole tree from one string.
 */
namespace RentaVik.XmlData
{
    #region Device Type - with applications
    using global::System;
    using System.Xml;
    using System.Xml.Serialization;
    using System.Text;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using RentaVik.Common;
    using System.Globalization;
    using Newtonsoft.Json;

    [Serializable()]
    public class DaliPropertyData
    {
        /// <summary>
        /// Numeric backing store for the DeviceType attribute; it is ignored by the serializer, so
        /// only the string form appears in XML.
        /// </summary>
        [XmlIgnore()] public int? DeviceType_Value;

        /// <summary>
        /// Numeric backing store for the PermW attribute, kept in sync through the PermW property
        /// in the same way as DeviceType_Value.
        /// </summary>
        [XmlIgnore()] public int? PermW_Value;

        /// <summary>
        /// Runtime-only flag that is never serialized; within this class it is only read by
        /// ToString.
        /// </summary>
        [XmlIgnore()] public bool InternalSkipProgramming = false;

        [XmlAttribute()] public string AccessType { get; set; }

        [XmlAttribute()] public string PgmName { get; set; }

        /// <summary>
        /// A null attribute clears the value; any other text goes through Int32.Parse, so
        /// non-numeric text throws FormatException during deserialization.
        /// </summary>
        [XmlAttribute()]
        public string DeviceType { get => DeviceType_Value?.ToString(); set => DeviceType_Value = value == null ? (int?)null : Int32.Parse(value); }

        [XmlAttribute()] public bool Volatile { get; set; }

        [XmlAttribute("PermW")] public string PermW { get => PermW_Value?.ToString(); set => PermW_Value = value == null ? (int?)null : Int32.Parse(value); }

        [XmlAttribute()] public string SimpleID = null;

        [XmlAttribute()] public string SimpleMapping = null;

        [XmlAttribute()] public int AdditionalType = 0;

        /// <summary>
        /// Starts null when no Allocation element is read; of the methods here, only
        /// GetAllocationCount checks for null before querying it.
        /// </summary>
        [XmlElement("Allocation", IsNullable = true)] public List<AllocationData> Allocations = null;

        [XmlElement("Display", IsNullable = false)] public DisplayData Display = null;

        [XmlElement("Format", IsNullable = true)] public FormatData Format = null;


        /// <summary>
        /// Substrings of PgmName that keep a property out of reports; InReport matches them
        /// anywhere in the name.
        /// </summary>
        [XmlIgnore()]
        private static readonly string[] PropertiesNameToOmit = { ":LastMemoryLocation", ":Checksum", ":LastMemoryBank", ":IndicatorByte", ":LockByte", ":MultipurposeCenter",
            ":MultipurposeCenterVersion", "-unused", ":unused", "ConfigLock-DCLightLevelLock", "ProtSettingCurrent",
            ":MasterPwdConfirm", ":NewMasterPwd", ":MasterPwd", ":ServicePwd", ":ServicePwdConfirm", ":ModeSetting-EnableLEDset2HoldMode", ":Command-ReloadFactory"};

        public override string ToString()
        {
            return PgmName + " " + AccessType + " (SK: " + InternalSkipProgramming + ")";
        }

        /// <summary>
        /// Gets the localized name of the proporty
        /// </summary>
        /// <returns>Name</returns>
        public string GetDisaplyName()
        {
            // Falls back to PgmName when there is no Display element or no localized string;
            // otherwise the first LangString wins regardless of language.
            if (Display == null)
                return (PgmName);
            var lang = Display.Name.LangString.FirstOrDefault();
            if (lang != null) return (lang.Value);
            return (PgmName);
        }

        /// <summary>
        /// Converts a textual set value into raw bytes by conversion type. Numbers are laid out
        /// little-endian first, and MSB_Order reverses the finished array at the end. A positive
        /// length truncates or zero-pads the result. It returns null when value is null or cannot
        /// be parsed.
        /// </summary>
        private byte[] ConvertValue(string value, string type, int length, bool MSB_Order)
        {
            byte[] returnData = null;
            if (value == null) return null;
            if (string.Compare(type, "xsd:float", true) == 0 || string.Compare(type, "xsd:floatSingle", true) == 0)
            {
                // Parsing uses the en-US culture, so a dot is the decimal separator; SetSetValue
                // writes floats back with a dot so the round trip holds.
                if (float.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out float dataFloat))
                {
                    returnData = BitConverter.GetBytes(dataFloat);
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(returnData);
                    if (length > 0)
                        Array.Resize(ref returnData, length);
                }
            }
            else if (string.Compare(type, "xsd:string", true) == 0 || string.Compare(type, "HexBytes", true) == 0)
            {
                // Hex text is already written most significant byte first, so the flag is
                // inverted; with MSB_Order false, "0x1234" becomes [0x12,0x34] and is reversed to
                // [0x34,0x12] at the end.
                MSB_Order = !MSB_Order;
                value = value.Replace("0x", "").Replace("0X", "");
                if (length > 0)
                {
                    returnData = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        try
                        {
                            // A pair that is not valid hex, or that lies past the end of the text,
                            // becomes 0 instead of failing, so a fixed length always yields
                            // exactly length bytes.
                            returnData[i] = byte.Parse(value.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
                        }
                        catch
                        {
                            returnData[i] = 0;
                        }
                    }
                }
                else
                {
                    var retData = new List<byte>();
                    // Without a fixed length, the byte count is the text length divided by two, so
                    // an odd trailing character is dropped.
                    for (int i = 0; i < value.Length / 2; i++)
                    {
                        try
                        {
                            retData.Add(byte.Parse(value.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier));
                        }
                        catch
                        {
                            retData.Add(0);
                        }
                    }
                    returnData = retData.ToArray();
                }
            }
            else if (string.Compare(type, "xsd:MSKPassword", true) == 0)
            {
                // Password values are hex text parsed as a 32-bit unsigned number and stored as
                // four little-endian bytes before any resizing.
                if (uint.TryParse(value.Replace("0x", "").Replace("0X", ""), NumberStyles.AllowHexSpecifier, null, out uint dataUint))
                {
                    returnData = BitConverter.GetBytes(dataUint);
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(returnData);
                    if (length > 0)
                        Array.Resize(ref returnData, length);
                }
            }
            else
            {
                // Only a lowercase "0x" switches to hex parsing; text with only "0X" falls to the
                // decimal branch, where it does not parse.
                if (value.Contains("0x"))
                {
                    value = value.Replace("0x", "").Replace("0X", "");
                    if (ulong.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong dataUlong))
                    {
                        returnData = BitConverter.GetBytes(dataUlong);
                    }
                    else if (long.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long dataLong))
                    {
                        returnData = BitConverter.GetBytes(dataLong);
                    }
                }
                else
                {
                    // Decimal text tries ulong first and falls back to long, so negatives become
                    // 8-byte two's complement; for example "-1" gives eight 0xFF bytes.
                    if (ulong.TryParse(value, out ulong dataUlong))
                    {
                        returnData = BitConverter.GetBytes(dataUlong);
                    }
                    else if (long.TryParse(value, out long dataLong))
                    {
                        returnData = BitConverter.GetBytes(dataLong);
                    }
                }

                if (returnData != null)
                {
                    if (!BitConverter.IsLittleEndian)
                        Array.Reverse(returnData);
                    // Because the bytes are little-endian here, resizing keeps the low-order
                    // bytes. For example, "-1" with type "xsd:short" and no length becomes
                    // [0xFF,0xFF].
                    int size = 1;
                    if (length > 0)
                    {
                        size = length;
                    }
                    else
                    {
                        size = 1;
                        // Size is inferred from substrings in the type name in this order, so
                        // "unsignedInt" matches "int" and gives 4, and an unrecognized type gives
                        // 1.
                        if (type.ToLower().Contains("byte") || type.ToLower().Contains("boolean"))
                            size = 1;
                        else if (type.ToLower().Contains("short"))
                            size = 2;
                        else if (type.ToLower().Contains("int"))
                            size = 4;
                        else if (type.ToLower().Contains("long"))
                            size = 8;
                    }
                    Array.Resize(ref returnData, size);
                }
            }

            if ((returnData != null) & MSB_Order)
                Array.Reverse(returnData);
            return (returnData);

        }

        /// <summary>
        /// Builds the raw write record for this property on interface PI. An allocation whose
        /// Interface contains PI gives bank, address and either a bit field or a byte run. Without
        /// one, bank and address are -1 and the device type is filled in instead. It returns null
        /// when the value cannot be converted or no allocation fits the instance.
        /// </summary>
        public RawProgrammablePropertyData GetProgrammableData(string PI, int instance = 0, bool forceInstanceEqual = false)
        {
            RawProgrammablePropertyData p = new RawProgrammablePropertyData() { name = PgmName, };

            if (Allocations.Any(x => x.Interface.Contains(PI)))
            {
                // Prefers the allocation for the requested instance and falls back to instance 0,
                // so one shared allocation can serve every instance.
                var alloc = Allocations.FirstOrDefault(x => x.Interface.Contains(PI) && x.Instance == instance);
                if (alloc == null)
                    alloc = Allocations.FirstOrDefault(x => x.Interface.Contains(PI) && x.Instance == 0);
                if (alloc == null) return null;

                p.bank = alloc.MemAddress.Bank;
                p.address = alloc.MemAddress.Byte;

                int actualInstance;
                // With forceInstanceEqual, the value always comes from format instance 0, although
                // the allocation is still chosen by the requested instance.
                if (forceInstanceEqual)
                    actualInstance = 0;
                else
                    actualInstance = instance;

                if (alloc.Size.BitCount > 0)
                {
                    byte bc = (byte)alloc.Size.BitCount;
                    byte bs = (byte)alloc.MemAddress.Bit;

                    // The mask covers bc bits starting at bit bs; for example bc=3 and bs=2 give
                    // 0xFF>>5 = 0x07, shifted to 0x1C.
                    byte bitMask = (byte)(0xff >> (8 - bc));
                    bitMask = (byte)(bitMask << bs);
                    p.bitMask = bitMask;

                    // A bit field reads a single converted byte and shifts it into position to
                    // line up with bitMask; byteData stays null so the record carries only bit
                    // data.
                    byte[] dataBits = GetFormatData(actualInstance, 1, alloc.NetworkByteOrder);
                    if (dataBits == null) return null;
                    p.bitData = dataBits[0];
                    p.bitData = (byte)(p.bitData << bs);
                    p.byteData = null;
                }
                else
                {
                    p.bitData = 0;
                    p.bitMask = 0;
                    byte byteCount = (byte)alloc.Size.ByteCount;
                    byte[] data = GetFormatData(actualInstance, byteCount, alloc.NetworkByteOrder);
                    if (data == null) return null;
                    p.byteData = data;
                }
            }
            else
            {
                p.bitData = 0;
                p.bitMask = 0;
                p.bank = -1;
                p.address = -1;
                p.DeviceType = DeviceType_Value ?? 0;
                p.AdditionalType = AdditionalType;
                // This branch uses the requested instance, ignoring forceInstanceEqual, and passes
                // length -1 so ConvertValue infers the size from the type name.
                p.byteData = GetFormatData(instance, -1, false);
                if (p.byteData == null) p = null;
            }
            return p;
        }

        public MemoryBankLocation GetMemoryBankLocation(string PI, int instance)
        {
            // Unlike GetProgrammableData, this needs an allocation for exactly this instance,
            // compares Interface with Utils.StrCmp and has no fallback to instance 0.
            AllocationData allocation = Allocations.FirstOrDefault(o => o.Instance == instance && Utils.StrCmp(o.Interface, PI));
            if (allocation != null)
                return new MemoryBankLocation(allocation.MemAddress.Bank, allocation.MemAddress.Byte, allocation.Size.ByteCount);
            return null;

        }

        /// <summary>
        /// A missing format entry for the instance passes a null value, so ConvertValue returns
        /// null rather than throwing.
        /// </summary>
        private byte[] GetFormatData(int instance, int length, bool MSB_Order)
        {
            var fb = Format.GetFormatBase(instance);
            return (ConvertValue(fb?.SetValue, fb?.ConversionType, length, MSB_Order));
        }

        public bool HasWriteAccess()
        {
            return Utils.StrContains(AccessType, "W");
        }

        public bool HasReadAccess()
        {
            return Utils.StrContains(AccessType, "R");
        }

        public bool IsReadOnly()
        {

            return Utils.StrCmpT(AccessType, "R");
        }

        public bool IsWriteOnly()
        {
            return Utils.StrCmpT(AccessType, "W");
        }

        public bool IsRW()
        {
            return Utils.StrContains(AccessType, "RW");
        }

        public FormatDataBase GetFormatBase(int instance)
        {
            return Format.GetFormatBase(instance);
        }

        public string GetSetValue(int instance = 0)
        {
            // Returns "0" both when the instance has no format entry and when its set value is
            // null.
            return Format.GetFormatBase(instance)?.SetValue ?? "0";
        }

        public int GetSetValueInt(int instance = 0)
        {
            string Str = Format.GetFormatBase(instance)?.SetValue;
            // Returns -1 for anything that is not an integer, including hex text such as "0x10",
            // so a stored -1 cannot be told apart from a failure.
            if (int.TryParse(Str, out int Data))
                return Data;
            return (-1);
        }

        public int GetFormatCount()
        {
            return Format.FormatCount;
        }

        public int GetAllocationCount(string PI)
        {
            if (Allocations != null)
                return Allocations.Count(o => Utils.StrCmp(o.Interface, PI));
            else
                return 0;
        }

        public AllocationData GetAllocation(AllocationInterfaceEnum PI)
        {
            return Allocations.FirstOrDefault(o => o.InterfaceType == PI);
        }

        public AllocationData GetAllocation(AllocationInterfaceEnum PI, int instance)
        {
            return Allocations.FirstOrDefault(o => o.InterfaceType == PI && o.Instance == instance);
        }

        public void SetScaleSetValue(string Value, int instance)
        {
            // Does nothing unless the format is of the Scale type; it throws if that format has no
            // entry for the instance.
            if (Format.GetFormatType() == FormatTypeEnum.Scale) GetFormatBase(instance).SetValue = Value;
        }

        public void SetSignedScaleSetValue(byte[] data, int instance)
        {
            int value;
            // Sign-extends 1, 2 or 4 bytes into an int, read in machine byte order for 2 and 4;
            // any other length leaves the set value unchanged.
            switch (data.Length)
            {
                default: return;
                case 1: value = (sbyte)data[0]; break;
                case 2: value = BitConverter.ToInt16(data, 0); break;
                case 4: value = BitConverter.ToInt32(data, 0); break;
                case 3: return;
            }
            SetScaleSetValue(value.ToString(), instance);
        }

        /// <summary>
        /// Reverses ConvertValue: bytes read from the device become the set value text that matches
        /// the conversion type. Nothing happens when the instance has no format entry.
        /// </summary>
        public void SetSetValue(byte[] data, int instance)
        {
            FormatDataBase fd = Format.GetFormatBase(instance);
            if (fd != null)
            {
                if (Utils.StrCmp(fd.ConversionType, "xsd:float") || Utils.StrCmp(fd.ConversionType, "xsd:floatsingle"))
                {
                    // Reads the first four bytes and replaces commas so cultures with a comma
                    // separator still store a dot.
                    float v = BitConverter.ToSingle(data, 0);
                    fd.SetValue = v.ToString().Replace(",", ".");
                    return;
                }

                if (Utils.StrCmp(fd.ConversionType, "xsd:string"))
                {
                    fd.SetValue = "0x" + BitConverter.ToString(data).Replace("-", "");
                    return;
                }

                if (Utils.StrCmp(fd.ConversionType, "xsd:MSKPassword"))
                {
                    fd.SetValue = "0x" + BitConverter.ToString(data).Replace("-", "");
                    return;
                }

                if (Utils.StrCmp(fd.ConversionType, "HexBytes"))
                {
                    // Reverses the caller's array in place and writes hex without a "0x" prefix,
                    // unlike the xsd:string and password cases.
                    Array.Reverse(data);
                    fd.SetValue = BitConverter.ToString(data).Replace("-", "");
                    return;
                }

                // Any other type is zero-padded to 8 bytes and read as unsigned, so [0xFF,0xFF]
                // gives "65535" and the sign of a negative value is lost. Array.Resize replaces
                // the local array, so the caller's array keeps its length.
                Array.Resize(ref data, 8);
                fd.SetValue = BitConverter.ToUInt64(data, 0).ToString();
            }
        }

        public void SetSetValue<T>(T data, int instance)
        {
            // Stores data.ToString() unchanged; it throws when data is null or the instance has no
            // format entry.
            Format.GetFormatBase(instance).SetValue = data.ToString();
        }

        public void SetSetValue(string data, int instance)
        {
            Format.GetFormatBase(instance).SetValue = data;
        }

        public void SetSetValueToDefault(int instance)
        {
            // Leaves the set value untouched when there is no format entry or no default.
            FormatDataBase df = Format.GetFormatBase(instance);
            if ((df != null) && (df.Default != null))
                df.SetValue = df.Default;
        }

        /// <summary>
        /// Uses the same allocation lookup and fallback as GetProgrammableData. A bit field, where
        /// ByteCount is 0, counts as one byte. Without a matching allocation, the size comes from
        /// the format's DataLength. It returns -1 when no allocation fits the instance.
        /// </summary>
        public int GetByteSize(string PI, int instance)
        {
            if (Allocations.Any(x => x.Interface.Contains(PI)))
            {
                var alloc = Allocations.FirstOrDefault(x => x.Interface.Contains(PI) && x.Instance == instance);
                if (alloc == null)
                    alloc = Allocations.FirstOrDefault(x => x.Interface.Contains(PI) && x.Instance == 0);
                if (alloc == null)
                    return -1;
                if (alloc.Size.ByteCount > 0)
                    return alloc.Size.ByteCount;
                else
                    return 1;
            }
            else
            {
                return (GetFormatBase(instance).DataLength);
            }
        }

        public bool InReport()
        {
            // For example, a PgmName containing ":Checksum" is left out of reports.
            return !PropertiesNameToOmit.Any(o => Utils.StrContains(PgmName, o));
        }
    }
    #endregion
    #region DeviceDataXML

    /// <summary>
    /// One hardware entry identified by GTIN with firmware and hardware numbers; it is a leaf of
    /// the Family, Generation and HwVariants tree.
    /// </summary>
    [Serializable()]
    public class DeviceXmlDevice
    {
        [XmlAttribute()]
        public UInt64 GTIN;

        [XmlAttribute()]
        public int FW;

        [XmlAttribute()]
        public int HW;

        [XmlAttribute()]
        public string BasicCode;

        public override string ToString()
        {
            return string.Format("Device {0}: {1}, {2}, {3}", BasicCode, GTIN, FW, HW);
        }
    }

    [Serializable()]
    public class DeviceXmlHardwareVariants
    {
        [XmlAttribute()]
        public string Type;

        [XmlElement("Device")]
        public List<DeviceXmlDevice> Devices;

        public override string ToString()
        {
            return string.Format("Variant: {0} - {1} entries", Type, Devices.Count);
        }
    }

    [Serializable()]
    public class DeviceXmlGeneration
    {
        [XmlAttribute()]
        public string Name;
        [XmlAttribute()]
        public int Index;

        [XmlElement("HwVariants")]
        public List<DeviceXmlHardwareVariants> Variants;

        public override string ToString()
        {
            return string.Format("Generation: {0}, {1} - {2} entries", Name, Index, Variants.Count);
        }
    }
    [Serializable()]
    public class DeviceXmlFamily
    {
        [XmlAttribute()]
        public string Name;

        [XmlElement("Generation")]
        public List<DeviceXmlGeneration> Generations;

        public override string ToString()
        {
            return string.Format("Family: {0} - {1} entries", Name, Generations.Count);
        }
    }

    [Serializable()]
    public class DeviceXmlFamilies
    {
        [XmlElement("Family")]
        public List<DeviceXmlFamily> Families;
    }

    /// <summary>
    /// Pairs two GTINs read from one Map element; ToString shows OsGtin first.
    /// </summary>
    [Serializable()]
    public class DeviceXmlMap
    {
        [XmlAttribute()]
        public UInt64 InvGtin;
        [XmlAttribute()]
        public UInt64 OsGtin;

        public override string ToString()
        {
            return string.Format("Map: {0} <-> {1}", OsGtin, InvGtin);
        }
    }

    [Serializable()]
    public class DeviceXmlMapContainer
    {
        [XmlElement("Map")]
        public List<DeviceXmlMap> Maps;
    }

    /// <summary>
    /// Root of the compatibility catalog; the XML root element must be ECGCompatibility with no
    /// namespace, or deserialization fails.
    /// </summary>
    [Serializable()]
    [XmlRootAttribute("ECGCompatibility", Namespace = "")]
    public class DeviceXmlRoot
    {
        [XmlAttribute()]
        public int Version;

        [XmlAttribute()]
        public string Serial;

        [XmlAttribute()]
        public string Author;

        [XmlAttribute()]
        public string LastChange;

        [XmlAttribute()]
        public string ToolName;

        [XmlAttribute()]
        public string Comment;

        [XmlElement()]
        public DeviceXmlFamilies Families;

        [XmlElement()]
        public DeviceXmlMapContainer InvSyrovioMapping;

        // Deserialize string into object
        public static DeviceXmlRoot Deserialize(string txt)
        {
            // Builds a new serializer on each call; malformed XML or a wrong root element makes
            // XmlSerializer throw InvalidOperationException.
            var sr = new StringReader(txt);
            var ser = new XmlSerializer(typeof(DeviceXmlRoot));
            return (DeviceXmlRoot)ser.Deserialize(sr);
        }
    }
    #endregion

    #region workaround

    /// <summary>
    /// Holds replacement string pairs for bank 1; the constructor starts the list empty, so a new
    /// instance has a usable list.
    /// </summary>
    [Serializable()]
    public class EcgDescriptionWorkaround
    {
        public List<Tuple<string, string>> Bank1Replacements;
        public EcgDescriptionWorkaround()
        {
            Bank1Replacements = new List<Tuple<string, string>>();
        }
    }

    #endregion

    #region simple customization data

    /// <summary>
    /// Plain holder for two optional text values with no behavior of its own.
    /// </summary>
    [Serializable()]
    public class SimpleExtraData
    {
        
        public string ProgrammingCurrent;
        public string OrderCode;
    }

    #endregion
}
