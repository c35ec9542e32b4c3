/*
 * One property's bank, address, byte data and bit mask, ready to program, with text and CSV
 * renderings.
 */
using System;

namespace RentaVik.XmlData
{
  public class RawProgrammablePropertyData
  {
    public string name;

    public int bank;

    public int address;

    public byte[] byteData;

    public byte bitData;

    public byte bitMask;

    public bool Readable;

    public int DeviceType;

    public int AdditionalType;

    public override string ToString()
    {
      return name + ", MB: " + bank + "." + address + " Size: " + byteData?.Length;
    }

    public string ToCsvLine()
    {
      // Seven semicolon-separated fields; bytes render hyphenated, e.g. {0x01, 0xAB} as 01-AB.
      return String.Format("{0};{1};{2};{3};{4};{5};{6}", name, bank, address, bitMask, bitData, DeviceType, byteData == null ? "null":BitConverter.ToString(byteData));
    }
  }
}
