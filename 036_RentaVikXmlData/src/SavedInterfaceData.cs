/*
 * Stores a list of saved communication interfaces under a SavedInterfacesData XML root and
 * converts it to and from XML text. GetXmlCode writes through a Utf8StringWriter, and Decode turns
 * any deserialization failure into null. AddInterface refuses any entry that matches an existing
 * one on both interface type and unique ID. Lists read by Decode do not pass through that check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RentaVik.Common;

namespace RentaVik.XmlData
{
    [Serializable]
    [XmlRoot("SavedInterfacesData")]
    public class SavedInterfaceData
    {
        public List<SavedInterface> Interfaces; // Return type can NOT be ICollection !!!!

        public SavedInterfaceData()
        {
            // Starting with an empty list lets AddInterface run on a fresh object without a null
            // check.
            Interfaces = new List<SavedInterface>();
        }

        public string GetXmlCode()
        {
            XmlSerializer serializerObj = new XmlSerializer(typeof(SavedInterfaceData));

            Utf8StringWriter utfStringWriter = new Utf8StringWriter();
            serializerObj.Serialize(utfStringWriter, this);
            return utfStringWriter.ToString();
        }

        public static SavedInterfaceData Decode(string text)
        {
            var serializer = new XmlSerializer(typeof(SavedInterfaceData));
            StringReader sr = new StringReader(text);
            // Any exception, including malformed or empty XML, is swallowed and reported as null,
            // so callers must check the result.
            try
            {
                SavedInterfaceData temp = (SavedInterfaceData)serializer.Deserialize(sr);
                return temp;
            }
            catch
            {
                return null;
            }
        }

        public bool AddInterface(SavedInterface i)
        {
            // A duplicate needs both InterfaceType and UniqueID to match through Utils.StrCmp. For
            // example, two entries of the same type with different IDs are both kept. When a match
            // is found, the method returns false and adds nothing.
            if(Interfaces.Any(x=>Utils.StrCmp(i.InterfaceType, x.InterfaceType) && Utils.StrCmp( i.UniqueID, x.UniqueID)))
            {
                return false;
            }
            Interfaces.Add(i);
            return true;
        }
    }

    [Serializable]
    public class SavedInterface
    {
        /// <summary>
        /// These fields have no XmlAttribute, so each one is written as a child element.
        /// </summary>
        public string InterfaceType;
        public string Name;
        public string PortType;
        public string Port;
        public string Type;
        public string Extra;
        public string SerialNumber;
        public string UniqueID;

        public SavedInterface()
        {
        }

        /// <summary>
        /// Parameter order differs from field order: serialNumber comes before extra, and uid comes
        /// last.
        /// </summary>
        public SavedInterface(
            string interfaceType,
            string name,
            string portType,
            string port,
            string type,
            string serialNumber,
            string extra,
            string uid
        )
        {
            InterfaceType = interfaceType;
            Name = name;
            PortType = portType;
            Port = port;
            Type = type;
            Extra = extra;
            SerialNumber = serialNumber;
            UniqueID = uid;
        }
    }

}
