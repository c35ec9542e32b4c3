/*
 * Parses "HH:mm" strings into minutes after midnight; in astro mode "0", times before noon get 24
 * hours added so that a schedule crossing midnight stays ascending.
 */
using System;
using System.Globalization;

namespace evvito.Utils;

public class AstroDimTimings
{
  public long[] Timings { get; }

    public AstroDimTimings(string astroMode, string[] times)
    {
        Timings = new long[times.Length];
        for (int i = 0; i < times.Length; i++)
        {
            Timings[i] = GetTimeFromProperty(times[i]);
        }

        if (astroMode == "0")
            AdjustValuesAfterMidnight(Timings);
    }

    private int GetTimeFromProperty(string time)
    {
        var d = DateTime.ParseExact(time, "HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return d.Hour * 60 + d.Minute;
    }

    private void AdjustValuesAfterMidnight(long[] ast)
    {
        for (int i = 0; i < ast.Length; ++i)
        {
            // For example, "02:00" becomes 1560, while "12:00" stays 720.
            if (ast[i] < 12 * 60)
                ast[i] = ast[i] + 24 * 60;
        }
    }
}
