/*
 * A Scale format whose string attributes describe range and scaling, with its byte length derived
 * from the Type name.
 */
using System;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
  [Serializable]
  public class ScaleData : FormatDataBase
  {
    [XmlAttribute]
    public string Exponent { get; set; }

    [XmlAttribute]
    public string Max { get; set; }

    [XmlAttribute]
    public string Min { get; set; }

    [XmlAttribute]
    public string Multiplier { get; set; }

    [XmlAttribute]
    public string Off { get; set; }

    [XmlAttribute]
    public string Offset { get; set; }

    [XmlAttribute]
    public string Initial { get; set; }

    [XmlAttribute]
    public string Type { get; set; }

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
      get { return FormatTypeEnum.Scale; }
    }

    public override int DataLength
    {
      get
      {
        // Substring tests run in order and the first hit wins: e.g. xsd:short gives 2, xsd:float
        // 4, xsd:long 8, and xsd:double, matching none, gives -1.
        if (Utils.StrContains(ConversionType, "byte") || Utils.StrContains(ConversionType, "boolean"))
        {
          return 1;
        }

        if (Utils.StrContains(ConversionType, "short"))
        {
          return 2;
        }

        // Any name containing int, such as xsd:integer, lands here as four bytes.
        if (Utils.StrContains(ConversionType, "int") || Utils.StrContains(ConversionType, "float"))
        {
          return 4;
        }

        if (Utils.StrContains(ConversionType, "long"))
        {
          return 8;
        }

        // -1 marks an unrecognized type.
        return -1;
      }
    }
  }
}
