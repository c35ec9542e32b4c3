/*
 * Describes an LED module for XML. Name, numeric ID, type and a custom flag are attributes, and
 * repeated Property elements each pair a program name with a numeric set value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
    [Serializable()]
    public class LedModuleProperty
    {
        //-------------------------------------------------------------
        [XmlAttribute]
        public string PgmName;
        [XmlAttribute]
        public double SetValue;
    }

    [Serializable()]
    public class LedModuleData
    {
        //-------------------------------------------------------------
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
        public int ID;
        [XmlAttribute]
        public string Type;
        [XmlAttribute]
        public bool Custom;

        /// <summary>
        /// Property elements sit directly under the module, with no wrapping list element.
        /// </summary>
        [XmlElement("Property")]
        public List<LedModuleProperty> Properties;
    }
}
