/*
 * A HexBytes format whose data length comes from the Length attribute.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class HexBytesData : FormatDataBase
  {
    [XmlAttribute]
    public int Length;

    [XmlIgnore]
    public override string ConversionType
    {
      get
      {
        // A fixed label rather than an xsd type name.
        return "HexBytes";
      }
    }

    [XmlIgnore]
    public override FormatTypeEnum FormatType
    {
      get { return FormatTypeEnum.HexBytes; }
    }

    [XmlIgnore]
    public override int DataLength
    {
      get
      {
        // A missing Length attribute leaves this 0.
        return Length;
      }
    }
  }
}
