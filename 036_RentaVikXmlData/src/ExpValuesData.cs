/*
 * An ExpValues format: a list of string values with a StartIndex, reported as one unsigned byte.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class ExpValueData
  {
    [XmlAttribute]
    public string Value;
  }

  [Serializable]
  public class ExpValuesData : FormatDataBase
  {
    [XmlAttribute]
    public string StartIndex;

    [XmlAttribute]
    public string Type;

    [XmlElement("ExpValue")]
    public List<ExpValueData> ExpValues;

    [XmlIgnore]
    public override string ConversionType
    {
      get
      {
        // The Type attribute is not consulted; conversion is always unsigned byte.
        return "xsd:unsignedByte";
      }
    }

    [XmlIgnore]
    public override FormatTypeEnum FormatType
    {
      get { return FormatTypeEnum.ExpValues; }
    }

    [XmlIgnore]
    public override int DataLength
    {
      get
      {
        // One byte matches the unsigned-byte conversion type.
        return 1;
      }
    }
  }
}
