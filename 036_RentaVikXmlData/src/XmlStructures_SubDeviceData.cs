/*
 * Models a subdevice of an ECG description and turns its properties into programming data.
 * Properties are found by exact or substring name, and typed getters read set values as decimal
 * first, then hex. Bank helpers read memory addresses from allocations.
 * ExtractGeneralProgrammableData collects raw records from writable, non-skipped properties, while
 * ProcessActiveRef copies cached data-source bytes into active-reference set values. Most members
 * dereference Properties without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RentaVik.Common;
using System.Globalization;

namespace RentaVik.XmlData
{
    /// <summary>
    /// Property record carrying an access type, PgmName, a Volatile flag, PermW and repeated
    /// Allocation, Display and Format elements.
    /// </summary>
    [Serializable]
    public class SubPropertyData
    {
        //-------------------------------------------------------------
        [XmlAttribute]
        public string AccessType;
        [XmlAttribute]
        public string PgmName;
        [XmlAttribute]
        public bool Volatile;
        [XmlAttribute]
        public int PermW;
        [XmlElement("Allocation", IsNullable = false)]
        public List<AllocationData> Allocations;
        [XmlElement("Display", IsNullable = false)]
        public List<DisplayData> Display;
        [XmlElement("Format", IsNullable = false)]
        public List<FormatData> Formats;
    }

    [Serializable()]
    public class SubDeviceData : ISubdeviceProcess
    {
        //-------------------------------------------------------------
        [XmlAttribute]
        public string PgmName { get; set; }
        [XmlAttribute]
        public bool Programming { get; set; }
        [XmlAttribute]
        public string PwdClass { get; set; }
        [XmlElement("Property")]
        public List<DaliPropertyData> Properties;       // Return type can NOT be ICollection !!!!
        [XmlAttribute]
        public bool MultipleInstance { get; set; }
        [XmlAttribute]
        public bool ForceInstanceEqual { get; set; }
        [XmlAttribute]
        public bool CRCCheckNotSupported { get; set; }

        [XmlIgnore]
        public int? SubsetIndex_Value;
        /// <summary>
        /// SubsetIndex_Value holds the number, and this attribute is its text. Unlike
        /// ReadbackDataEntry, only null clears it, so an empty attribute makes Int32.Parse throw.
        /// </summary>
        [XmlAttribute]
        public string SubsetIndex
        {
            get => this.SubsetIndex_Value.HasValue ? this.SubsetIndex_Value.ToString() : null;
            set
            {
                this.SubsetIndex_Value = value != null ? (int?)Int32.Parse(value) : null;
            }
        }
        [XmlAttribute]
        public bool LockProgramming { get; set; }
        [XmlIgnore]
        public bool PreReadBank;
        [XmlIgnore]
        public bool HasActiveRef => this.Properties.Any(x => x.Format.ActiveRefEnable);

        //------------------------------------------------------------

        [XmlIgnore]
        public bool ToProgram => this.Programming;

        /// <summary>
        /// ToProgram and PropertiesList satisfy ISubdeviceProcess by returning Programming and the
        /// same Properties list, and XmlIgnore keeps them out of the XML.
        /// </summary>
        [XmlIgnore]
        public List<DaliPropertyData> PropertiesList => this.Properties;

        //------------------------------------------------------------

        [XmlIgnore]
        private static readonly string[] SubdeviceNameToOmit = new[] {
            "Bank0",
            "ValData202-",
            "ValData203-",
            "ValData204-",
            "ValData205-",
            "ValData206-",
            "BIO-0",
            "Pwd1-",
            "Pwd2-",
            "NFC3",
            "PowerInfo-0",
            "PwmOut-0",
            "ValData-"
        };

        /// <summary>
        /// Shows the program name and the programming flag, e.g. "NFC3 - False".
        /// </summary>
        public override string ToString()
        {
            return this.PgmName + " - " + this.Programming.ToString();
        }

        public DaliPropertyData GetProperty(string pName)
        {
            // Needs an exact name match through Utils.StrCmp and returns the first hit or null.
            return this.Properties.FirstOrDefault(x => Utils.StrCmp(x.PgmName, pName));
        }

        public DaliPropertyData FindProperty(string pName)
        {
            // Matches on a substring, so a short key such as ":EncryptedPassword" finds the
            // property under any prefix. With several matches, the first in list order wins.
            return this.Properties.FirstOrDefault(x => Utils.StrContains(x.PgmName, pName));
        }

        public bool SetProperyScaleSetValue(string pName, int pInstance, string newValue)
        {
            // Returns false and changes nothing when no property has exactly this name. Otherwise
            // the value is written for the given instance.
            var fProp = this.Properties.FirstOrDefault(o => Utils.StrCmp(o.PgmName, pName));
            if(fProp == null)
            {
                return false;
            }
            fProp.SetSetValue(newValue, pInstance);
            return true;
        }


        public int GetIntScaleSetValue(string pName, int pInstance)
        {
            var fProp = this.Properties.FirstOrDefault(o => Utils.StrCmp(o.PgmName, pName));
            if (fProp != null)
            {
                // A null set value is read as "0". Decimal is tried first, so "10" gives 10, not
                // 16. If that fails, every "0x" is removed and the rest is read as hex, so "0x1A"
                // gives 26. Unparsable text or a missing property gives 0.
                if(Int32.TryParse(fProp.GetSetValue(pInstance) ?? "0", out var dec1))
                {
                    return dec1;
                }
                else if (Int32.TryParse((fProp.GetSetValue(pInstance) ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex1))
                {
                    return hex1;
                }
            }
            return 0;
        }

        public ulong GetUlongScaleSetValue(string pName, int pInstance)
        {
            var fProp = this.Properties.FirstOrDefault(o => Utils.StrCmp(o.PgmName, pName));
            if (fProp != null)
            {
                // Follows the same decimal-then-hex rule as GetIntScaleSetValue over the full
                // ulong range, e.g. "0xFFFFFFFFFFFF" gives 281474976710655.
                if (UInt64.TryParse(fProp.GetSetValue(pInstance) ?? "0", out var dec1))
                {
                    return dec1;
                }
                else if (UInt64.TryParse((fProp.GetSetValue(pInstance) ?? "0").Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex1))
                {
                    return hex1;
                }
            }
            return 0;
        }

        private DaliPropertyData GetLastMemoryLocationProperty()
        {
            foreach (DaliPropertyData item in this.Properties)
            {
                // Returns the first property whose name contains ":LastMemoryLocation"; properties
                // with null names are passed over.
                if (item.PgmName != null && Utils.StrContains(item.PgmName, ":LastMemoryLocation"))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the bank number from the allocation of the LastMemoryLocation property. It returns
        /// -1 when that property, a suitable allocation or its MemAddress is missing.
        /// </summary>
        public int GetDaliMemoryBankNumber(int Instance)
        {
            DaliPropertyData fProp = this.GetLastMemoryLocationProperty();
            if (fProp == null)
            {
                return -1;
            }
            AllocationData alloc;
            // With several allocations, the one for this instance on the DALI interface is chosen.
            // A single allocation is used whatever its instance or interface. An empty list gives
            // null and therefore -1.
            if (fProp.Allocations.Count > 1)
            {
                alloc = fProp.Allocations.FirstOrDefault(
                    x => x.Instance == Instance && Utils.StrCmp(x.Interface, "DALI")
                    );
            }
            else
            {
                alloc = fProp.Allocations.FirstOrDefault();
            }
            return alloc?.MemAddress?.Bank ?? -1;
        }

        public List<int> GetSubdeviceBankNumbers(String PI)
        {
            // The set removes duplicates, so a bank shared by many properties appears once. The
            // list follows HashSet enumeration order and is not sorted.
            HashSet<int> bankNums = new HashSet<int>();

            foreach (DaliPropertyData prop in this.Properties)
            {
                foreach (AllocationData alloc in prop.Allocations)
                {
                    // Allocations are chosen by comparing their interface name with PI through
                    // Utils.StrCmp.
                    if (Utils.StrCmp(alloc.Interface, PI))
                    {
                        bankNums.Add(alloc.MemAddress.Bank);
                    }
                }
            }

            return bankNums.ToList();
        }

        //-------------------------------------------------------------
        public void MarkAllPropertiesToSkip()
        {
            // A null Properties list is tolerated here. Every property is flagged so extraction
            // skips it, even though the subdevice may still be marked for programming.
            if (this.Properties != null)
            {
                foreach (DaliPropertyData property in Properties)
                {
                    property.InternalSkipProgramming = true;
                }
            }
        }

        //-------------------------------------------------------------
        public bool InReport()
        {
            // A subdevice is left out of reports when its name contains any fragment in
            // SubdeviceNameToOmit. For example, "Pwd2-1" is omitted, while "3DIM" is reported.
            return !SubdeviceNameToOmit.Any(o => Utils.StrContains(this.PgmName, o));
        }

        //--------------------------------------------------------------
        public List<RawProgrammablePropertyData> ExtractProgrammableData(string PI, int pInstance = 0, bool ignoreAccessType = false)
        {
            // Plain and active-ref extraction share one routine and differ only in the
            // activeRefOnly flag. The plain form defaults to instance 0 and respects access rights
            // unless told otherwise.
            return this.ExtractGeneralProgrammableData(PI, pInstance, ignoreAccessType, false);
        }

        public List<RawProgrammablePropertyData> ExtractActiveRefProgrammableData(string PI, int pInstance, bool ignoreAccessType)
        {
            return this.ExtractGeneralProgrammableData(PI, pInstance, ignoreAccessType, true);
        }

        //--------------------------------------------------------------
        public List<RawProgrammablePropertyData> ExtractGeneralProgrammableData(string PI, int pInstance, bool ignoreAccessType, bool activeRefOnly)
        {
            List<RawProgrammablePropertyData> ret = new List<RawProgrammablePropertyData>();
            // A subdevice with Programming set to false returns an empty list; this is how the
            // ValData settings in XmlFixes take effect.
            if (this.Programming != false)
            {
                foreach (DaliPropertyData property in this.Properties)
                {
                    // In active-ref mode, properties without ActiveRefEnable are passed over
                    // before any other check.
                    if (!activeRefOnly || property.Format.ActiveRefEnable)
                    {
                        // Skip flags set by MarkAllPropertiesToSkip or XmlFixes take priority even
                        // over ignoreAccessType.
                        if(property.InternalSkipProgramming)
                        {
                            continue;
                        }

                        // ignoreAccessType also lets properties without write access through;
                        // otherwise only writable properties are collected.
                        if (ignoreAccessType || property.HasWriteAccess())
                        {
                            // ForceInstanceEqual is passed through to the property, and a null
                            // result adds nothing to the list.
                            RawProgrammablePropertyData data = property.GetProgrammableData(PI, pInstance, this.ForceInstanceEqual);
                            if (data != null)
                            {
                                // Readable records whether the property can also be read back,
                                // separately from the write check above.
                                data.Readable = property.HasReadAccess();
                                ret.Add(data);
                            }
                        }
                    }
                }
            }
            return ret;
        }


        //------------------------------------------------------------

        public void ProcessActiveRef(List<DataSourceReference> dataSources)
        {
            // Only properties whose format enables active refs are touched. Each ActiveRef entry
            // is matched to a data source by ID through StrCmpT, and references with no matching
            // source are ignored.
            var filteredSources = this.Properties.Where(o => o.Format.ActiveRefEnable);
            foreach (DaliPropertyData property in filteredSources)
            {
                foreach (ActiveRefData aref in property.Format.ActiveRef)
                {
                    var dataSource = dataSources.FirstOrDefault(o => Utils.StrCmpT(o.ID, aref.ID));
                    if (dataSource != null)
                    {

                        // The same source is applied to each of the property's format entries in
                        // turn.
                        for (int i = 0; i < property.Format.FormatCount; i++)
                        {
                            switch (property.Format.GetFormatType())
                            {
                                case FormatTypeEnum.HexBytes:
                                    char[] bytes = property.Format.GetFormatBase(i).SetValue.ToCharArray();
                                    // For HexBytes, SetValue is hex text with two characters per
                                    // byte, and the source is written over it starting at byte
                                    // Offset, only if the text is long enough. For example, Offset
                                    // 2 and ByteSize 3 need at least 10 characters and replace
                                    // characters 4 to 9.
                                    if (bytes.Length >= (dataSource.ByteSize + aref.Offset) * 2)
                                    {
                                        // Only the first ByteSize*2 characters of the rendered
                                        // cache are copied.
                                        string src = Utils.ByteArrayToString(dataSource.DataCache);
                                        for (int j = 0; j < dataSource.ByteSize * 2; j++)
                                        {
                                            bytes[aref.Offset * 2 + j] = src[j];
                                        }
                                        property.Format.GetFormatBase(i).SetValue = new string(bytes);
                                    }

                                    break;
                                case FormatTypeEnum.Scale:
                                    // For Scale, the whole cache is rendered by
                                    // Utils.ByteArrayToString and replaces the value with a 0x
                                    // prefix; Offset and ByteSize play no part. Other format types
                                    // are left unchanged.
                                    property.Format.GetFormatBase(i).SetValue = "0x" + Utils.ByteArrayToString(dataSource.DataCache);
                                    break;
                            }
                        }
                    }
                }
            }
        }

    }

    [Serializable()]
    public class SubDeviceGroupData
    {
        /// <summary>
        /// SubDevice elements sit directly under the group, with no extra list element.
        /// </summary>
        [XmlElement(ElementName = "SubDevice")]
        public List<SubDeviceData> SubDevice;       // Return type can NOT be ICollection !!!!
    }

}
