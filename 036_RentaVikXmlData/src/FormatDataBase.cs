/*
 * Base of every format kind: shared Default, SetValue and Instance attributes, plus each
 * subclass's conversion type, format kind and byte length.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public abstract class FormatDataBase
  {
    [XmlAttribute]
    public string Default { get; set; }

    [XmlAttribute]
    public string SetValue { get; set; }

    [XmlAttribute]
    public int Instance;

    [XmlIgnore]
    public abstract string ConversionType { get; }

    [XmlIgnore]
    public abstract FormatTypeEnum FormatType { get; }

    [XmlIgnore]
    public abstract int DataLength { get; }
  }
}
