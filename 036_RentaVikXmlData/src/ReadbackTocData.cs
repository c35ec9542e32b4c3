/*
 * Holds one indexed table-of-contents entry. Its bytes live in DataBinary and travel through XML
 * as the text of the Data attribute, converted by Utils in both directions.
 */
using System;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    public class ReadbackTocData
    {
        [XmlAttribute]
        public int Index;

        [XmlIgnore]
        public byte[] DataBinary;

        [XmlAttribute]
        public string Data
        {
            get
            {
                // Null or empty bytes are written as an empty string rather than as a missing
                // attribute.
                if (this.DataBinary != null && this.DataBinary.Length > 0)
                {
                    return Utils.ByteArrayToString(this.DataBinary);
                }
                else
                {
                    return String.Empty;
                }
            }
            set
            {
                // Each assignment replaces the whole byte array with the parsed text.
                DataBinary = Utils.HexStringToByteArray(value, false);
            }
        }


        //-------------------------------------------------------------
        public ReadbackTocData()
        {
        }

        public ReadbackTocData(int index, byte[] data)
        {
            this.Index = index;
            this.DataBinary = data;
        }
    }
}
