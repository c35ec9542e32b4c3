/*
 * Pairs a subdevice name with a property name; ToString joins them with a colon, as in
 * "subdevice:property".
 */
namespace RentaVik.XmlData
{
  public class SubDeviceLocation
  {
    public string Subdevice;

    public string Property;

    public SubDeviceLocation(string subdevice, string property)
    {
      Subdevice = subdevice;
      Property = property;
    }

    public override string ToString()
    {
      return Subdevice + ":" + Property;
    }
  }
}
