/*
 * XML-bound record holding a reference ID and an integer Offset attribute.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class ActiveRefData
  {
    [XmlAttribute]
    public string ID;

    [XmlAttribute]
    public int Offset;
  }
}
