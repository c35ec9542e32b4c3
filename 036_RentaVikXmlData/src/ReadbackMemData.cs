/*
 * Wraps one block of read-back memory as a single Data attribute string for XML.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
    [Serializable]
    public class ReadbackMemData
    {
        [XmlAttribute]
        public string Data;

        public ReadbackMemData()
        {
        }

        public ReadbackMemData(string data)
        {
            Data = data;
        }
    }

}
