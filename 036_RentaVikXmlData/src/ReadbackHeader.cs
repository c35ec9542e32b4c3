/*
 * Holds a device's read-back identity (GTIN, firmware, hardware, serial number) as XML attribute
 * strings. The numeric views are parsed again each time they are read.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    public class ReadbackHeader
    {
        //-------------------------------------------------------------
        [XmlAttribute]
        public string Gtin;
        [XmlAttribute]
        public string Fw;
        [XmlAttribute]
        public string Hw;
        [XmlAttribute]
        public string SerialNumber;

        //-------------------------------------------------------------
        [XmlIgnore]
        public ulong iGtin { get { return UInt64.TryParse(this.Gtin, out var i) ? i : 0; } }

        /// <summary>
        /// As with the GTIN view, missing or non-numeric text gives 0, so a real 0 cannot be told
        /// apart from a failed parse.
        /// </summary>
        [XmlIgnore]
        public int iFw { get { return Int32.TryParse(this.Fw, out var i) ? i : 0; } }

        [XmlIgnore]
        public int iHw { get { return Int32.TryParse(this.Hw, out var i) ? i : 0; } }

        //-------------------------------------------------------------

        public ReadbackHeader()
        {
        }

        /// <summary>
        /// SerialNumber is not set here and stays null unless it is assigned separately.
        /// </summary>
        public ReadbackHeader(string gtin, string fw, string hw)
        {
            this.Gtin = gtin;
            this.Fw = fw;
            this.Hw = hw;
        }
    }
}
