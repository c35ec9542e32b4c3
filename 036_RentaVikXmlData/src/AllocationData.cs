/*
 * Maps an allocation element: interface name, instance, byte order, a memory address (bank, byte,
 * bit), a size in bytes and bits, and a class type. The XmlIgnore properties wrap the raw fields
 * so callers get zero or empty defaults instead of null checks. They also classify the interface
 * and class strings into enum values.
 */
using System;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
  [Serializable]
  public class MemAdressData
  {
    [XmlAttribute]
    public int Bank;

    [XmlAttribute]
    public int Bit;

    [XmlAttribute]
    public int Byte;
  }

  [Serializable]
  public class SizeData
  {
    [XmlAttribute]
    public int BitCount;

    [XmlAttribute]
    public int ByteCount;
  }

  [Serializable]
  public class AllocationData
  {
    [XmlAttribute("Interface")]
    public string Interface_Xml;

    [XmlAttribute]
    public int Instance;

    [XmlAttribute]
    public bool NetworkByteOrder;

    [XmlElement("MemAddress")]
    public MemAdressData MemAddress;

    [XmlElement("Size")]
    public SizeData Size;

    [XmlElement(ElementName = "Class", IsNullable = false)]
    public ClassData Class;

    public AllocationData()
    {
      // XmlSerializer runs this constructor before applying attributes, so a missing
      // NetworkByteOrder attribute leaves the value true.
      NetworkByteOrder = true;
    }

    [XmlIgnore]
    public int ByteSize
    {
      get
      {
        if (Size == null)
        {
          return 0;
        }

        // A Size element with zero or negative ByteCount still counts as one byte; only a missing
        // Size yields 0.
        if (Size.ByteCount <= 0)
        {
          return 1;
        }

        return Size.ByteCount;
      }
    }

    [XmlIgnore]
    public int ByteAddress
    {
      get
      {
        if (MemAddress == null)
        {
          return 0;
        }

        return MemAddress.Byte;
      }
    }

    [XmlIgnore]
    public int BitSize
    {
      get
      {
        if (Size != null)
        {
          return Size.BitCount;
        }
        return 0;
      }
    }

    [XmlIgnore]
    public int BitPosition
    {
      get
      {
        if (MemAddress != null)
        {
          return MemAddress.Bit;
        }
        return 0;
      }
    }

    [XmlIgnore]
    public string Interface
    {
      get
      {
        if (Interface_Xml != null)
        {
          return Interface_Xml;
        }
        return "";
      }
    }

    [XmlIgnore]
    public AllocationInterfaceEnum InterfaceType
    {
      get
      {
        // Tests run in order and the first match wins; INV2 is tested before INV because any name
        // holding INV2 also holds INV.
        if (Utils.StrContains(Interface, "NFC")) return AllocationInterfaceEnum.NFC;
        if (Utils.StrContains(Interface, "DALI")) return AllocationInterfaceEnum.DALI;
        if (Utils.StrContains(Interface, "OSR-SER")) return AllocationInterfaceEnum.OSR;
        if (Utils.StrContains(Interface, "INV2")) return AllocationInterfaceEnum.INV2;
        if (Utils.StrContains(Interface, "INV")) return AllocationInterfaceEnum.INV;
        return AllocationInterfaceEnum.Default;
      }
    }

    [XmlIgnore]
    public ClassTypeEnum ClassType
    {
      get
      {
        // A missing class or empty Type gives None, while a Type matching neither known name gives
        // Unknown, so the two cases stay distinguishable.
        if (Class == null || string.IsNullOrEmpty(Class.Type)) return ClassTypeEnum.None;
        if (Utils.StrCmpT("QUASI_CONSTANT", Class.Type)) return ClassTypeEnum.QuasiConstant;
        if (Utils.StrCmpT("FREQUENTLY_CHANGING", Class.Type)) return ClassTypeEnum.FrequentlyChanging;
        return ClassTypeEnum.Unknown;
      }
    }
  }

  [Serializable]
  public class ClassData
  {
    [XmlAttribute]
    public string Type;
  }
}
