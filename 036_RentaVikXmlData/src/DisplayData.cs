/*
 * Multilingual display texts: Description, Name and Unit each hold LangString entries pairing a
 * lang attribute with text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class DisplayPropertyData
  {
    [XmlAttribute]
    public string lang { get; set; }

    [XmlText]
    public string Value { get; set; }
  }

  [Serializable]
  public class DisplayListData
  {
    [XmlElement("LangString", IsNullable = false)]
    public List<DisplayPropertyData> LangString;
  }

  [Serializable]
  public class DisplayData
  {
    [XmlElement("Description", IsNullable = false)]
    public DisplayListData Description;

    [XmlElement("Name", IsNullable = false)]
    public DisplayListData Name;

    [XmlElement("Unit", IsNullable = false)]
    public DisplayListData Unit;

    public DisplayData()
    {
      // Creating the three containers here keeps them non-null even when the XML omits those
      // elements, so callers can skip null checks.
      Description = new DisplayListData();
      Name = new DisplayListData();
      Unit = new DisplayListData();
    }
  }
}
