/*
 * Holds a DALI subdevice's programming flags and property list, and turns the properties into raw
 * programmable records. MarkAllPropertiesToSkip sets a per-property flag that
 * ExtractProgrammableData later honors, so calling it first makes extraction yield nothing for
 * those properties.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using RentaVik.Common;

namespace RentaVik.XmlData
{
  [System.Serializable]
  public class DALIPropertiesData : ISubdeviceProcess
  {
    [XmlAttribute]
    public bool Programming;

    [XmlAttribute]
    public bool MultipleInstance;

    [XmlAttribute]
    public bool ForceInstanceEqual;

    [XmlElement]
    public int DALIdevicetype;

    [XmlElement("Property")]
    public List<DaliPropertyData> Properties;

    [XmlIgnore]
    public bool ToProgram
    {
      get { return Programming; }
    }

    [XmlIgnore]
    public List<DaliPropertyData> PropertiesList
    {
      get { return Properties; }
    }

    public void MarkAllPropertiesToSkip()
    {
      if (Properties != null)
      {
        foreach (DaliPropertyData p in Properties)
        {
          p.InternalSkipProgramming = true;
        }
      }
    }

    public DaliPropertyData FindProperty(string name)
    {
      // Returns the first property whose PgmName matches name by StrContains, or null when none
      // does.
      return Properties.FirstOrDefault(x => Utils.StrContains(x.PgmName, name));
    }

    public List<RawProgrammablePropertyData> ExtractProgrammableData(string PI, int pInstance, bool ignoreAccessType, List<int> AvailableDeviceTypes)
    {
      List<RawProgrammablePropertyData> output = new List<RawProgrammablePropertyData>();
      // With Programming false the result is an empty list, not null.
      if (Programming)
      {
        foreach (DaliPropertyData property in Properties)
        {
          if (!property.InternalSkipProgramming)
          {
            // ignoreAccessType lets properties without write access through as well.
            if (ignoreAccessType || property.HasWriteAccess())
            {
              RawProgrammablePropertyData rData = property.GetProgrammableData(PI, pInstance, ForceInstanceEqual);
              if (rData != null)
              {
                // A null AvailableDeviceTypes means no filtering; an empty list filters every
                // record out.
                if (AvailableDeviceTypes == null || AvailableDeviceTypes.Contains(rData.DeviceType))
                {
                  rData.Readable = property.HasReadAccess();
                  output.Add(rData);
                }
              }
            }
          }
        }
      }
      return output;
    }
  }
}
