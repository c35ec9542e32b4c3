/*
 * Models a monitoring database read from XML, with pages, entries and resettable banks each under
 * their own wrapper element. DecodeDatabase builds the object from text and turns a
 * deserialization failure into null. Entries carry PageID, Offset and Length along with sign,
 * flag, scaling and converter settings as attributes. The code here only stores these values and
 * formats pages and entries as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot("MonitoringDataDB")]
    public class MonitoringDataDB
    {
        /// <summary>
        /// XmlArrayItem places the list under a Pages wrapper with one Page child per item. Entries
        /// and ResettableBanks follow the same pattern.
        /// </summary>
        [XmlArrayItem("Page", IsNullable = false)]
        public List<MonitoringDataPage> Pages;

        [XmlArrayItem("Entry", IsNullable = false)]
        public List<MonitoringDataEntry> Entries;

        [XmlArrayItem("Bank", IsNullable = false)]
        public List<MonitorDataResettableBank> ResettableBanks;

        public static MonitoringDataDB DecodeDatabase(string dataText)
        {
            var deserializer = new XmlSerializer(typeof(MonitoringDataDB));
            var myStringReader = new StringReader(dataText);
            // Only the Deserialize call is guarded, so malformed XML returns null.
            try
            {
                return (MonitoringDataDB)deserializer.Deserialize(myStringReader);
            }
            catch
            {
                return null;
            }
        }
    }

    [Serializable]
    public class MonitoringDataPage
    {
        [System.Xml.Serialization.XmlAttribute] public string ID;

        [System.Xml.Serialization.XmlAttribute] public int BankID;

        [System.Xml.Serialization.XmlAttribute] public int Version;

        [System.Xml.Serialization.XmlAttribute] public string Name;

        public override string ToString()
        {
            // BankID appears under the DaliBank label.
            return string.Format("ID: {0}, DaliBank: {1}, Version: {2}, Name: {3}", ID, BankID, Version, Name);
        }
    }

    [Serializable]
    public class MonitoringDataEntry
    {
        [System.Xml.Serialization.XmlAttribute] public string Name;

        [System.Xml.Serialization.XmlAttribute] public string Unit;

        [System.Xml.Serialization.XmlAttribute] public string PageID;

        [System.Xml.Serialization.XmlAttribute] public string EntryID;

        [System.Xml.Serialization.XmlAttribute] public int Offset;

        [System.Xml.Serialization.XmlAttribute] public int Length;

        [System.Xml.Serialization.XmlAttribute] public bool IsFlag;

        [System.Xml.Serialization.XmlAttribute] public bool HasScale;

        [System.Xml.Serialization.XmlAttribute] public bool Signed;

        [System.Xml.Serialization.XmlAttribute] public bool CanReset;

        [System.Xml.Serialization.XmlAttribute] public bool CanEdit;

        [System.Xml.Serialization.XmlAttribute] public double DataOffset;

        [System.Xml.Serialization.XmlAttribute] public double DataMultiplier;

        [System.Xml.Serialization.XmlAttribute] public string DataConverter;

        [System.Xml.Serialization.XmlAttribute] public string EditUnitName;

        [System.Xml.Serialization.XmlAttribute] public string EditConverter;

        public override string ToString()
        {
            // Only name, unit, page, offset and length appear; the scaling, flag and converter
            // settings are left out.
            return string.Format("{0}, {1}, ID: {2}, Offset: {3}, Length: {4}", Name, Unit, PageID, Offset, Length);
        }
    }

    [Serializable]
    public class MonitorDataResettableBank
    {
        [System.Xml.Serialization.XmlAttribute] public string ID;

        [System.Xml.Serialization.XmlAttribute] public int Version;
    }
}
