/*
 * Fills DataCache with bytes built from SourceType: a machine and time stamp, the week of year,
 * the two-digit year, or ByteSize zero bytes otherwise. DataCache stays unset until CalculateValue
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using RentaVik.Common;

namespace RentaVik.XmlData
{
  [Serializable]
  public class DataSourceReference
  {
    [XmlAttribute]
    public string ID;

    [XmlAttribute]
    public string SourceType;

    [XmlAttribute]
    public string DataType;

    [XmlAttribute]
    public int ByteSize;

    [XmlIgnore]
    public byte[] DataCache;

    public void CalculateValue()
    {
      DataCache = GetActiveRefData(0);
    }

    public void CalculateValue(int hint)
    {
      if (hint < 0)
      {
        hint = -hint;
      }

      hint %= 100;
      DataCache = GetActiveRefData(hint);
    }

    private byte[] GetActiveRefData(int hint)
    {
      if (Utils.StrCmpT(SourceType, "System.Date.Time"))
      {
        // Six two-digit time fields plus two hint digits give 14 decimal digits; even the largest,
        // 59592331129999, fits the 12 hex digits of X12.
        string dtStr = DateTime.Now.ToString("ssmmHHddMMyy");
        string macId = GetSumOfMachineID(Utils.GetMachineId());
        string tooling = ulong.Parse(dtStr + hint.ToString("00")).ToString("X12");
        return Utils.HexStringToByteArray(macId + tooling, false);
      }

      if (Utils.StrCmpT(SourceType, "System.Date.WW"))
      {
        CultureInfo ci = CultureInfo.CurrentCulture;
        byte[] res = new byte[ByteSize];
        // Only the first byte is set; the remaining bytes stay zero.
        res[0] = (byte) ci.Calendar.GetWeekOfYear(DateTime.Today, ci.DateTimeFormat.CalendarWeekRule,
                                                  ci.DateTimeFormat.FirstDayOfWeek);
        return res;
      }

      if (Utils.StrCmpT(SourceType, "System.Date.YY"))
      {
        byte[] res = new byte[ByteSize];
        res[0] = (byte) (DateTime.Today.Year % 100);
        return res;
      }
      return new byte[ByteSize];
    }

    private string GetSumOfMachineID(string machineID)
    {
      List<string> split = new List<string>();
      // Each dash-separated group is cut into two-character hex pieces, with a trailing odd
      // character standing alone; e.g. "AB-C" gives AB and C, summing 171 + 12 = 183, padded to
      // "0183".
      foreach (string s in machineID.Split('-'))
      {
        string[] b = new string[s.Length / 2 + (s.Length % 2 != 0 ? 1 : 0)];
        for (int i = 0; i < b.Length; i++)
        {
          b[i] = s.Substring(i * 2, i * 2 + 2 > s.Length ? 1 : 2);
        }

        split.AddRange(b);
      }
      int sum = split.Select(x => int.Parse(x, NumberStyles.HexNumber)).ToList().Sum();
      string sumStr = sum.ToString();
      if (sumStr.Length != 4)
      {
        while (sumStr.Length != 4)
        {
          sumStr = "0" + sumStr;
        }
      }
      return sumStr;
    }
  }

}
