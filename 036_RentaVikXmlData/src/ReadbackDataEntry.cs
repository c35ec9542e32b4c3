/*
 * Holds one read-back record for XML. Instance and Bank are kept as nullable ints but written as
 * string attributes, so a missing value leaves its attribute out. Property, Meta and hex-encoded
 * Data are stored as plain text, and DataBinary decodes Data whenever it is read.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    public class ReadbackDataEntry
    {
        [XmlIgnore]
        public int? Instance;

        [XmlAttribute("Instance")]
        public string InstanceString
        {
            get => Instance.HasValue ? Instance.ToString() : null;
            // Null or empty text clears Instance. Any other text goes through Int32.Parse, so
            // non-numeric text such as "x" throws during deserialization.
            set => Instance = String.IsNullOrEmpty(value) ? (int?)null : Int32.Parse(value);
        }

        //-------------------------------------------------------------
        [XmlAttribute]
        public string Property { get; set; }

        [XmlIgnore]
        public int? Bank;

        /// <summary>
        /// Bank uses the same pattern as Instance: null text omits the attribute, and empty text
        /// reads back as no bank.
        /// </summary>
        [XmlAttribute("Bank")]
        public string BankString
        {
            get => Bank.HasValue ? Bank.ToString() : null;
            set => Bank = String.IsNullOrEmpty(value) ? (int?)null : Int32.Parse(value);
        }

        [XmlAttribute]
        public string Meta { get; set; }

        [XmlAttribute]
        public string Data { get; set; }

        [XmlIgnore]
        public byte[] DataBinary
        {
            get
            {
                // Data is decoded again on every read, so changing the returned array never
                // changes Data. Null or empty Data gives an empty array rather than null, so
                // callers can read Length without a check.
                if (this.Data != null)
                {
                    if (this.Data.Length > 0)
                    {
                        return Utils.HexStringToByteArray(this.Data, false);
                    }
                }
                return new byte[0];
            }
        }


        //-------------------------------------------------------------
        public ReadbackDataEntry()
        {
        }

        /// <summary>
        /// Instance is non-nullable here, so every entry built through this constructor carries
        /// one, while bank stays optional.
        /// </summary>
        public ReadbackDataEntry(int instance, string property, int? bank, string meta, string data)
        {
            this.Instance = instance;
            this.Property = property;
            this.Bank = bank;
            this.Meta = meta;
            this.Data = data;
        }
    }
}
