/*
 * Models operating modes read from XML: a container with two programming flags and a list of
 * modes. Each mode holds Setting and Module children that carry a Ref string and a Value.
 */
using System;

namespace RentaVik.XmlData
{
    [Serializable]
    public class ModeChild
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Ref;  // name:index byte

        [System.Xml.Serialization.XmlAttribute]
        public string Value;

        /// <summary>
        /// Splits Ref at each colon. A Ref with no colon gives a single element, and a null Ref
        /// throws.
        /// </summary>
        public string[] Split()
        {
            return Ref.Split(new char[] { ':' });
        }
    }

    [Serializable]
    public class ModeData
    {
        [System.Xml.Serialization.XmlAttribute]
        public string Name;

        [System.Xml.Serialization.XmlAttribute]
        public bool Active;

        /// <summary>
        /// Repeated Setting and Module elements fill these lists directly, with no wrapper element.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Setting")]
        public System.Collections.Generic.List<ModeChild> Setting;

        [System.Xml.Serialization.XmlElement("Module")]
        public System.Collections.Generic.List<ModeChild> Module;
    }

    [Serializable]
    public class OperatingModesData
    {
        [System.Xml.Serialization.XmlAttribute]
        public bool Programming;

        [System.Xml.Serialization.XmlAttribute]
        public bool LockProgramming;

        [System.Xml.Serialization.XmlElement("Mode")]
        public System.Collections.Generic.List<ModeData> Mode;
    }
}
