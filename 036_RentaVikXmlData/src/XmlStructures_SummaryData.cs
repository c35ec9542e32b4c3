/*
 * Models summary reports as XML under a Reports root. Each ECGReport has metadata and named
 * sections of name, value and unit entries. SummaryDataContainer reads and writes the XML and
 * returns null for text that fails to parse. UpdateRefValue rewrites the value of every matching
 * entry across all reports.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable()]
    [XmlRoot("Reports")]
    public class SummaryDataContainer
    {
        [XmlElement(ElementName = "ECGReport")]
        public List<EcgSummaryData> EcgReports;       // Return type can NOT be ICollection !!!!

        public static SummaryDataContainer DecodeReportData(string text)
        {
            var serializer = new XmlSerializer(typeof(SummaryDataContainer));
            StringReader sr = new StringReader(text);
            // Any parse error, including empty or non-XML text, comes back as null rather than as
            // an exception.
            try
            {
                SummaryDataContainer temp = (SummaryDataContainer)serializer.Deserialize(sr);
                return temp;
            }
            catch
            {
                return null;
            }
        }

        public string GetXmlCode()
        {
            XmlSerializer serializerObj = new XmlSerializer(typeof(SummaryDataContainer));

            // Written through Utf8StringWriter, as in SavedInterfaceData.GetXmlCode.
            Utf8StringWriter utfStringWriter = new Utf8StringWriter();

            serializerObj.Serialize(utfStringWriter, this);
            return utfStringWriter.ToString();
        }

        /// <summary>
        /// Sets Value on every summary item whose Ref equals refStr, or contains it when
        /// searchSubstring is true, and returns how many were changed. A null report list gives 0,
        /// and a section with a null Values list is skipped. Null Sections lists throw.
        /// </summary>
        public int UpdateRefValue(string refStr, string newValue, bool searchSubstring = false)
        {
            if (this.EcgReports == null)
            {
                return 0;
            }
            int count = 0;
            foreach (var report in this.EcgReports)
            {
                foreach (var section in report.Sections)
                {
                    if (section.Values != null)
                    foreach (var item in section.Values)
                    {
                        // Substring mode matches more widely. For example, refStr "DimLevel"
                        // updates both "Astro-0:DimLevel_1" and "3DIM:DimLevel_1", adding 2 to the
                        // count.
                        if (searchSubstring)
                        {
                            if (Utils.StrContains(item.Ref, refStr))
                            {
                                item.Value = newValue;
                                count++;
                            }
                        }
                        else
                        {
                            if (Utils.StrCmp(item.Ref, refStr))
                            {
                                item.Value = newValue;
                                count++;
                            }
                        }
                    }
                }
            }
            return count;
        }

    }

    [Serializable()]
    public class EcgSummaryData
    {
        /// <summary>
        /// A plain field, so it is written as a child element named MetaData.
        /// </summary>
        public SummaryMetadataData MetaData;

        [XmlElement(ElementName = "Section")]
        public List<SummarySectionData> Sections;       // Return type can NOT be ICollection !!!!
    }

    [Serializable]
    public class SummarySectionData
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Enabled;
        [XmlElement(ElementName = "Value")]
        public List<SummaryValueData> Values;

        /// <summary>
        /// Enabled maps to true or false only when bool.TryParse accepts it, e.g. "True" or
        /// "false". Empty or other text such as "yes" gives null, so callers can tell an unset flag
        /// from false.
        /// </summary>
        [XmlIgnore]
        public bool? EnabledFlag => !String.IsNullOrEmpty(Enabled) && bool.TryParse(Enabled, out var flag) ? (bool?)flag : null;

        public SummarySectionData()
        {
        }

        public SummarySectionData(string name, string enabled, List<SummaryValueData> values)
        {
            Name = name;
            Enabled = enabled;
            Values = values;
        }


    }

    [Serializable]
    public class SummaryValueData
    {
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public string Value;
        [XmlAttribute]
        public string Unit;
        [XmlAttribute]
        public string Ref;   // Optional reference to property, mostly by name containing it

        public SummaryValueData()
        {
        }

        /// <summary>
        /// Ref is not set here and stays null unless it is assigned afterwards.
        /// </summary>
        public SummaryValueData(string name, string value, string unit)
        {
            Name = name;
            Value = value;
            Unit = unit;
        }
    }

    [Serializable]
    public class SummaryMetadataData
    {
        /// <summary>
        /// These plain fields are written as child elements of MetaData rather than as attributes.
        /// </summary>
        public string GTIN;
        public string BasicCode;
        public string DeviceTypeName;
        public string DeviceDescription;
        public string URL;
        public int FW_Major;
        public string NAED;

        public SummaryMetadataData()
        {
            
        }

        /// <summary>
        /// URL is not among the parameters and stays null unless it is assigned separately.
        /// </summary>
        public SummaryMetadataData(string gTIN, string basicCode, string deviceTypeName, string deviceDescription, int fW_Major, string nAED)
        {
            GTIN = gTIN;
            BasicCode = basicCode;
            DeviceTypeName = deviceTypeName;
            DeviceDescription = deviceDescription;
            FW_Major = fW_Major;
            NAED = nAED;
        }
    }
}
