/*
 * Stores a type and a password as a small XML document with PasswordStorage as its root. ToXmlText
 * writes through Utf8StringWriter and lets serialization errors propagate. Decode returns null
 * when the text cannot be deserialized.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    [XmlRoot]
    public class PasswordStorage
    {
        [System.Xml.Serialization.XmlElement]
        public string Type;

        [System.Xml.Serialization.XmlElement]
        public string Password;

        public string ToXmlText()
        {
            var serializer = new XmlSerializer(typeof(PasswordStorage));
            var stringWriter = new Utf8StringWriter();
            serializer.Serialize(stringWriter, this);
            return stringWriter.ToString();
        }

        public static PasswordStorage Decode(string text)
        {
            var deserializer = new XmlSerializer(typeof(PasswordStorage));
            var myStringReader = new StringReader(text);
            // Only Deserialize is guarded, so a failure returns null.
            try
            {
                return (PasswordStorage)deserializer.Deserialize(myStringReader);
            }
            catch
            {
                return null;
            }
        }
    }
}
