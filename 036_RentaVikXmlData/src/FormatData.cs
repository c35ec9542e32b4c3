/*
 * Collects the format lists parsed from one XML element and picks which one applies. The first
 * non-empty list, by a fixed precedence, decides the count, the type and the per-instance entry.
 * All five format lists must be non-null before these members run, because each reads Count
 * unchecked. ActiveRef is never consulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
  [Serializable]
  public class FormatData
  {
    [XmlAttribute("ActiveRef")]
    public bool ActiveRefEnable;

    [XmlElement("Scale", IsNullable = true)]
    public List<ScaleData> Scale;

    [XmlElement("EnumValues", IsNullable = true)]
    public List<EnumValuesData> EnumValues;

    [XmlElement("Enum", IsNullable = true)]
    public List<OldEnumData> OldEnums;

    [XmlElement("ExpValues", IsNullable = true)]
    public List<ExpValuesData> ExpValues;

    [XmlElement("HexBytes", IsNullable = true)]
    public List<HexBytesData> HexBytes;

    [XmlElement("ActiveRef", IsNullable = true)]
    public List<ActiveRefData> ActiveRef;

    [XmlIgnore]
    public int FormatCount
    {
      get
      {
        // Precedence here is EnumValues, ExpValues, Scale, HexBytes, OldEnums; GetFormatType uses
        // the same order.
        if (EnumValues.Count > 0) return EnumValues.Count;
        if (ExpValues.Count > 0) return ExpValues.Count;
        if (Scale.Count > 0) return Scale.Count;
        if (HexBytes.Count > 0) return HexBytes.Count;
        if (OldEnums.Count > 0) return OldEnums.Count;
        return 0;
      }
    }

    public FormatDataBase GetFormatBase(int instance)
    {
      // Unlike FormatCount, Scale is tested first here. With both Scale and EnumValues present,
      // this returns a Scale entry while FormatCount reports the EnumValues count.
      if(Scale.Count>0)
      {
        // Returns null when the chosen list has no entry with that Instance; later lists are not
        // searched.
        return Scale.FirstOrDefault(o => o.Instance == instance);
      }
      if (EnumValues.Count > 0)
      {
        return EnumValues.FirstOrDefault(o => o.Instance == instance);
      }
      if (ExpValues.Count > 0)
      {
        return ExpValues.FirstOrDefault(o => o.Instance == instance);
      }
      if (HexBytes.Count > 0)
      {
        return HexBytes.FirstOrDefault(o => o.Instance == instance);
      }
      if (OldEnums.Count > 0)
      {
        return OldEnums.FirstOrDefault(o => o.Instance == instance);
      }

      return null;
    }

    public FormatTypeEnum GetFormatType()
    {
      if (EnumValues.Count > 0)
      {
        return EnumValues.First().FormatType;
      }

      if (ExpValues.Count > 0)
      {
        return ExpValues.First().FormatType;
      }

      if (Scale.Count > 0)
      {
        return Scale.First().FormatType;
      }

      if (HexBytes.Count > 0)
      {
        return HexBytes.First().FormatType;
      }

      if (OldEnums.Count > 0)
      {
        return OldEnums.First().FormatType;
      }

      return FormatTypeEnum.Unknown;
    }
  }
}
