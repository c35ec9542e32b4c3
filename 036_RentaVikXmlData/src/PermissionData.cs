/*
 * A list of PermW elements, each pairing an integer Value attribute with its text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class Permission
  {
    [XmlAttribute]
    public int Value { get; set; }

    [XmlText]
    public string PermW { get; set; }
  }

  [Serializable]
  public class PermissionData
  {
    [XmlElement("PermW")]
    public List<Permission> PermissionsList;
  }
}
