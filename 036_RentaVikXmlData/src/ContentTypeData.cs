/*
 * Deserializes the Types root of a package content-types part into its list of Default
 * extension-to-content-type mappings.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  [XmlRoot(ElementName = "Types", Namespace = "http://schemas.openxmlformats.org/package/2006/content-types")]
  public class ContentTypeData
  {
    [XmlElement("Default")]
    public List<DefaultXmlTagData> DefaultsTags;
  }
}
