/*
 * One Default entry mapping a file extension to its content type; the empty constructor lets
 * XmlSerializer create instances.
 */
using System;
using System.Xml.Serialization;

namespace RentaVik.XmlData
{
  [Serializable]
  public class DefaultXmlTagData
  {
    [XmlAttribute]
    public string Extension;

    [XmlAttribute]
    public string ContentType;

    public DefaultXmlTagData()
    {
    }

    public DefaultXmlTagData(string extension, string contentType)
    {
      Extension = extension;
      ContentType = contentType;
    }
  }
}
