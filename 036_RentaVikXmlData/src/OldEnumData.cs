/*
 * Legacy Enum format read from lowercase type and start attributes, reported as one unsigned byte.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class OldEnumData : FormatDataBase
  {
    [XmlAttribute("type")]
    public string Type;

    [XmlAttribute("start")]
    public int Start;

    [XmlIgnore]
    public override string ConversionType
    {
      get
      {
        // Type is not consulted; the conversion type is fixed.
        return "xsd:UnsignedByte";
      }
    }

    [XmlIgnore]
    public override FormatTypeEnum FormatType
    {
      get { return FormatTypeEnum.OldEnum; }
    }

    [XmlIgnore]
    public override int DataLength
    {
      get
      {
        return 1;
      }
    }
  }
}
