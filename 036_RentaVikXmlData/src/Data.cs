/*
 * Holds XML-serializable records that describe ECG drivers, two lazily loaded lists of driver
 * fingerprints, and small data holders for family-programming messages and printers.
 * EcgDescriptionsData wraps the ECGDescription list and finds an entry by GTIN and by the firmware
 * and hardware majors in each entry's MetaData. IncompatibleDataContainer and
 * ForceFamilyProgrammingEcgsContainer each read a comma-separated resource file on their first
 * GetList call. Each keeps the parsed EcgModelFingerprint list in a static field and returns it on
 * every later call.
 */
using System;
using System.Linq;

namespace RentaVik.XmlData
{
    [Serializable]
    public class EcgDescriptionsData
    {
        [System.Xml.Serialization.XmlElement(ElementName = "ECGDescription")]
        public System.Collections.Generic.List<EcgDescriptionData> ECGDescription;

        /// <summary>
        /// Exposing GetEnumerator lets callers write foreach directly over the container. It
        /// forwards to the list, so a null ECGDescription throws here.
        /// </summary>
        public System.Collections.Generic.IEnumerator<EcgDescriptionData> GetEnumerator()
        {
            return ECGDescription.GetEnumerator();
        }

        /// <summary>
        /// Returns the first entry whose GTIN, FW_Major and HW_Major all equal the arguments, or
        /// null when none match. A later entry with the same three values is never returned.
        /// </summary>
        public EcgDescriptionData FindEcg(ulong GTIN, int FwHigh, int HwHigh)
        {
            return ECGDescription.FirstOrDefault(o => o.MetaData.GTIN == GTIN && o.MetaData.FW_Major == FwHigh && o.MetaData.HW_Major == HwHigh);
        }
    }

    // defines for min and max DIM-level of actual device
    [Serializable]
    public class RatedDimmingRangeData
    {
        /// <summary>
        /// Both bounds are XML attributes, so &lt;RatedDimmingRange Min="1" Max="100"/&gt; gives
        /// Min 1 and Max 100.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public double Min;
        [System.Xml.Serialization.XmlAttribute] public double Max;
    }

    [Serializable]
    public class InterfaceEntry
    {
        /// <summary>
        /// The element's text becomes Name and its BoxQty attribute becomes the count, so each
        /// InterfaceType element maps to one entry.
        /// </summary>
        [System.Xml.Serialization.XmlText]
        public string Name;

        [System.Xml.Serialization.XmlAttribute]
        public int BoxQty;
    }

    // defines general required data for ECG identification
    [Serializable]
    public class EcgDescriptionMetadata
    {
        /// <summary>
        /// Fields without attributes are read as child elements named after the field. The initial
        /// values stand when an element is absent.
        /// </summary>
        public string BasicCode = null;
        public string NAED = null;
        public string ModelID = null;
        public bool DALIClearAddress = false;
        public string DeviceDescription = null;
        public string DeviceTypeName = null;
        public int FW_Major = 0;
        public ulong GTIN = 0ul;
        public int HW_Major = 0;
        public string ImageFileName = null;
        public string Vendor = null;

        /// <summary>
        /// Each repeated InterfaceType element directly under MetaData adds one entry, with no
        /// wrapping list element.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "InterfaceType")]
        public System.Collections.Generic.List<InterfaceEntry> InterfaceType;
        public string ECGType = null;
        public string Application = null;
        public string Multiplicity = null;
        public int LEDSetVersion = 0;
        public RatedDimmingRangeData RatedDimmingRange = null;
        public string Slowprogramming;
        public string URL;
        public int MaxInstance;
        public string MonitoringDataVersion;
        public string DaliName;
        public string Scope;

        [System.Xml.Serialization.XmlIgnore]
        public int NAEDint
        {
            get
            {
                // Null, non-numeric or out-of-range NAED text yields 0. Surrounding whitespace is
                // accepted, so " 42 " gives 42.
                if (int.TryParse(NAED, out var result))
                    return result;
                else
                    return 0;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int ModelIDint
        {
            get
            {
                // Applies the NAEDint rule to ModelID, so 0 covers both a real 0 and an
                // unparseable value.
                if (int.TryParse(ModelID, out var result))
                    return result;
                else
                    return 0;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string ModelIDstring
        {
            get
            {
                // Null or empty gives null, otherwise the trimmed text is returned. A ModelID made
                // only of spaces therefore gives an empty string.
                if (string.IsNullOrEmpty(ModelID))
                    return null;
                else
                    return ModelID.Trim();
            }
        }
    }

    /// <summary>
    /// Key that identifies a driver model by GTIN, firmware major and hardware major; used for
    /// entries of the resource lists below. It is an EcgIdentification under the list's names.
    /// </summary>
    public class EcgModelFingerprint : RentaVik.Common.EcgIdentification
    {
        /// <summary>
        /// FwHigh and HwHigh are aliases for the base FwMajor and HwMajor, written and read as XML
        /// attributes under these names.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public int FwHigh { get => FwMajor; set => FwMajor = value; }
        [System.Xml.Serialization.XmlAttribute] public int HwHigh { get => HwMajor; set => HwMajor = value; }

        /// <summary>
        /// The parameterless constructor, which XML deserialization needs, starts with GTIN 0 and
        /// both majors 0.
        /// </summary>
        public EcgModelFingerprint() : base(0, 0, 0)
        { }

        public EcgModelFingerprint(ulong gTIN, int fwHigh, int hwHigh) : base(gTIN, fwHigh, hwHigh)
        { }
    }

    public static class IncompatibleDataContainer
    {
        /// <summary>
        /// Stays null until the first GetList call, then holds the cached list for the rest of the
        /// process.
        /// </summary>
        static System.Collections.Generic.List<EcgModelFingerprint> Ecgs = null;

        public static System.Collections.Generic.List<EcgModelFingerprint> GetList()
        {
            if (Ecgs == null)
            {
                // The list is assigned before the file is read. A missing file, or one with no
                // valid lines, therefore leaves an empty list that is cached and never read again.
                Ecgs = new System.Collections.Generic.List<EcgModelFingerprint>();
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "Resources\\Ecglist.dat");

                if (System.IO.File.Exists(path))
                {
                    foreach (var v in System.IO.File.ReadAllLines(path))
                    {
                        // Each line needs at least three comma-separated fields: GTIN, firmware
                        // major and hardware major. Extra fields are ignored, and a line with any
                        // field that fails to parse is skipped. For example, "123,4,2" adds GTIN
                        // 123, FwHigh 4 and HwHigh 2.
                        var r = v.Split(',');
                        if (r.Length >= 3)
                        {
                            if (ulong.TryParse(r[0], out ulong gtin))
                                if (int.TryParse(r[1], out int fwHigh))
                                    if (int.TryParse(r[2], out int hwHigh))
                                        Ecgs.Add(new EcgModelFingerprint(gtin, fwHigh, hwHigh));
                        }
                    }
                }
            }
            // Every call returns the same list instance.
            return Ecgs;
        }
    }

    public static class ForceFamilyProgrammingEcgsContainer
    {
        /// <summary>
        /// Cached and parsed the same way as IncompatibleDataContainer, but read from
        /// ForceFamilylist.dat with the same line format and skip rules.
        /// </summary>
        static System.Collections.Generic.List<EcgModelFingerprint> Ecgs = null;

        public static System.Collections.Generic.List<EcgModelFingerprint> GetList()
        {
            if (Ecgs == null)
            {
                Ecgs = new System.Collections.Generic.List<EcgModelFingerprint>();
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory + "Resources\\ForceFamilylist.dat");

                if (System.IO.File.Exists(path))
                {
                    foreach (string v in System.IO.File.ReadAllLines(path))
                    {
                        var r = v.Split(',');
                        if (r.Length >= 3)
                        {
                            if (ulong.TryParse(r[0], out ulong gtin))
                                if (int.TryParse(r[1], out int fwHigh))
                                    if (int.TryParse(r[2], out int hwHigh))
                                        Ecgs.Add(new EcgModelFingerprint(gtin, fwHigh, hwHigh));
                        }
                    }
                }
            }
            return Ecgs;
        }
    }

    public class FamilyProgrammingMessages
    {
        public int type { get; set; }
        public int msgId { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public System.Collections.Generic.List<int> relatedProperties { get; set; }

        /// <summary>
        /// Joins the ids with commas, so [3, 7] gives "3,7". A null list gives an empty string.
        /// </summary>
        public string relatedPropertiesString
        {
            get
            {
                if (relatedProperties != null)
                    return string.Join(",", relatedProperties);
                else
                    return "";
            }
        }
    }

    public class FamilyProgrammingMessagesContainer
    {
        public System.Collections.Generic.List<FamilyProgrammingMessages> messages { get; set; }
        public bool isValid { get; set; }
        public int warningCount { get; set; }
        public int errorCount { get; set; }
    }

    public class PrinterEntry
    {
        public string Name { get; set; }
        public string DriverName { get; set; }
        public string Status { get; set; }
        public bool Default { get; set; }
        public bool Network { get; set; }

        public PrinterEntry(string name, string driverName, string status, bool defaultVal, bool networkVal)
        {
            DriverName = driverName;
            Name = name;
            Status = status;
            Default = defaultVal;
            Network = networkVal;
        }

        public override string ToString()
        {
            // DriverName is left out of the text.
            return string.Format("{0} (Status: {1}, Default: {2}, Net: {3})", Name, Status, Default, Network);
        }
    }
}
