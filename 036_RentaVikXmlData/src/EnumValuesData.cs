/*
 * An EnumValues format: labeled integer values, with the conversion type taken from the Type
 * attribute and a fixed one-byte data length.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class EnumValueData
  {
    [XmlAttribute]
    public int Value;

    [XmlAttribute]
    public string Label;
  }

  [Serializable]
  public class EnumValuesData : FormatDataBase
  {
    [XmlAttribute]
    public string Type;

    [XmlElement("EnumValue")]
    public List<EnumValueData> EnumValues;

    [XmlIgnore]
    public override string ConversionType
    {
      get
      {
        return Type;
      }
    }

    [XmlIgnore]
    public override FormatTypeEnum FormatType
    {
      get { return FormatTypeEnum.EnumValues; }
    }

    [XmlIgnore]
    public override int DataLength
    {
      get
      {
        // One byte regardless of Type or how many values are listed.
        return 1;
      }
    }
  }
}
