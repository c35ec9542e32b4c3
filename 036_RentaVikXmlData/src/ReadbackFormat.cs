/*
 * Wraps raw driver readback in an XML document rooted at RawDriverData with a single Interface
 * element. Both constructors create Interface, and the string constructor also sets its Type
 * attribute. GetXmlCode serializes through Utf8StringWriter without catching errors, while Decode
 * returns null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    [XmlRoot("RawDriverData")]
    public class ReadbackFormat
    {
        public ReadbackInterface Interface;

        /// <summary>
        /// XmlSerializer uses this parameterless constructor, so Interface exists even when the XML
        /// has no Interface element.
        /// </summary>
        public ReadbackFormat()
        {
            Interface = new ReadbackInterface();
        }

        public ReadbackFormat(string iface)
        {
            Interface = new ReadbackInterface();
            Interface.Type = iface;
        }

        public string GetXmlCode()
        {
            var serializer = new XmlSerializer(typeof(ReadbackFormat));
            var stringWriter = new Utf8StringWriter();
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static ReadbackFormat Decode(string text)
        {
            try
            {
                var stringReader = new StringReader(text);
                var serializer = new XmlSerializer(typeof(ReadbackFormat));
                return (ReadbackFormat)serializer.Deserialize(stringReader);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    [Serializable]
    public class ReadbackInterface
    {
        [XmlAttribute]
        public string Type;

        public ReadbackHeader Header;

        /// <summary>
        /// Data, Toc and Mem are repeated elements directly under Interface, with no wrapper
        /// element.
        /// </summary>
        [XmlElement("Data")]
        public List<ReadbackDataEntry> Data;

        [XmlElement("Toc")]
        public List<ReadbackTocData> Toc;

        [XmlElement("Mem")]
        public List<ReadbackMemData> Mem;
    }
}
