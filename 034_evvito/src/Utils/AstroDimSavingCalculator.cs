/*
 * Estimates a dimming schedule's average yearly energy saving as a whole percentage.
 * CalculateSaving parses the switch times into minutes with a free slot at each end.
 * CalculateSavings then walks 365 days, filling those slots with dusk and the next dawn from
 * CalculateSunRiseSet. It turns the slots into interval lengths weighted by each dim level's
 * saving. Astro mode treats the times as clock times clamped to the night, while time-based mode
 * treats them as offsets from dusk.
 */
using System;
using System.Linq;

namespace evvito.Utils;

public static class AstroDimSavingCalculator
{
    /// <summary>
    /// dimLvls must be non-empty, holding one percent level per interval (times.Length + 1 values);
    /// longitude is in degrees east and timezone in hours east of UTC.
    /// </summary>
    public static decimal CalculateSaving(bool isTimeBased, string[] times, double[] dimLvls, double latitude, double longitude, double timezone)
    {
        decimal saving = 0;
        var astroTimes = ConvertHourMin2Min(isTimeBased ? "1" : "0", times);
        saving += Convert.ToDecimal(CalculateSavings(isTimeBased, astroTimes, dimLvls, latitude, longitude, timezone));
        // The sum of daily fractions becomes a percentage of 365 days and is cut to an integer: a
        // sum of 146 gives 40, and a constant level 50 gives 183 × 100 / 365 ≈ 50.1, which returns
        // 50.
        return Math.Truncate(Math.Round(saving, 2) * 100 / 365);
    }

    private static double[] ConvertHourMin2Min(string mode, string[] times)
    {
        AstroDimTimings astroDimTimings = new AstroDimTimings(mode, times); 
        // In astro mode, "22:00" and "02:00" give Timings 1320 and 1560, and the result is [0,
        // 1320, 1560, 0].
        var astroTimes = new double[times.Length + 2];
        for (int i = 1; i < astroTimes.Length - 1; i++)
        {
            astroTimes[i] = astroDimTimings.Timings[i-1];
        }

        return astroTimes;
    }

    private static double CalculateSavings(bool isTimeBased, double[] astroTimes, double[] dimLvls, 
        double latitude, double longitude, double timezone)
    {
        double saving = 0;
        // Equal levels save the same share of every night, so the daily loop is skipped.
        var dimmingConst = dimLvls.All(x => x == dimLvls[0]);
        if (dimmingConst)
            return 366.0 * (100 - dimLvls[0]) / 100;

        // The year comes from the current clock, so the same input can give different results in
        // different years.
        DateTime dt = new DateTime(DateTime.Now.Year, 1, 1);
        var times = new double[astroTimes.Length];
        for (int i = 0; i < 365; i++)
        {
            var (dawn, dusk) = CalculateSunRiseSet(dt, latitude, longitude, timezone);
            dt = dt.AddDays(1);  // dawn/dusk is computed with dt at midnights for today is tomorrow.

            times[0] = (dusk - dusk.Date).TotalMinutes;
            // Middle slots are copied again each day because the interval methods below clamp
            // times in place.
            for (int j2 = 1; j2 < times.Length - 1; j2++)
            {
                times[j2] = astroTimes[j2];
            }

            // Dusk at 17:30 gives 1050, and dawn at 07:00 plus 24 hours gives 1860, which makes a
            // night of 810 minutes.
            times[times.Length - 1] = (dawn - dawn.Date).TotalMinutes + 24 * 60;

            double noOfDimmingMinutes = times[times.Length - 1] - times[0];
            var intervallLenInMin = CalcIntervallLenInMin(isTimeBased, times);
            double savingPerDay = 0;
            for (int k = 0; k < intervallLenInMin.Length; k++)
            {
                savingPerDay += (100 - dimLvls[k]) * intervallLenInMin[k];
            }
            // For example, intervals of 270, 240 and 300 minutes at levels 0, 50 and 100 give
            // (27000 + 12000) / 81000 ≈ 0.48.
            savingPerDay /= noOfDimmingMinutes * 100;
            saving += savingPerDay;
        }

        return saving;
    }

    // calculate the saving for the intervalls between the times below
    // 0:50:00 	1:50:00 	2:50:00 	3:50:00 	4:50:00 	20:00:00
    // 10 30 50 100 100
    private static double[] CalcIntervallLenInMin(bool isTimeBased, double[] times)
    {
        if (isTimeBased)
            return CalcTimeBasedIntervallLenInMin(times);

        return CalcAstroBasedIntervallLenInMin(times);
    }

    private static double[] CalcAstroBasedIntervallLenInMin(double[] times)
    {
        // checks
        for (int i = 1; i < times.Length - 1; i++)
        {
            // Clock times outside dusk to dawn are pulled onto those edges, which makes their
            // intervals zero length.
            if (times[0] > times[i])
                times[i] = times[0];
        }
        for (int i = times.Length - 2; i > 0; i--)
        {
            if (times[times.Length - 1] < times[i])
                times[i] = times[times.Length - 1];
        }

        var x = new double[times.Length - 1];
        for (int i = 0; i < times.Length - 1; i++)
            x[i] = times[i + 1] - times[i];
        return x;
    }

    private static double[] CalcTimeBasedIntervallLenInMin(double[] times)
    {
        // Time-based mode reads the last entry (dawn), so the night span runs from dusk to
        // dawn.
        double dtFor5Steps = times[times.Length - 1] - times[0];
        // check
        for (int i = times.Length - 2; i > 0; i--)
        {
            // Offsets beyond the night's length are capped to it, which shrinks the later
            // intervals to zero.
            if (dtFor5Steps < times[i])
                times[i] = dtFor5Steps;
        }

        var x = new double[times.Length - 1];
        x[0] = times[1];
        // Offsets 60 and 180 over an 810-minute night give intervals of 60, 120 and 630.
        for (int i = 1; i < times.Length - 2; i++)
            x[i] = times[i + 1] - times[i];
        // last would be
        x[x.Length - 1] = dtFor5Steps - times[x.Length - 1];
        return x;
    }

    // source https://www.esrl.noaa.gov/gmd/grad/solcalc/
    public static (DateTime dawn, DateTime dusk) CalculateSunRiseSet(DateTime date, double latitude, double longitude, double timezone)
    {
        // Julian day at local noon of the date, shifted to UTC by the timezone; JC counts Julian
        // centuries from J2000.
        double JD = date.ToOADate() + 2415018.5 + 0.5 - timezone / 24;
        double JC = (JD - 2451545) / 36525;

        double GeomMeanLongSun = (280.46646 + JC * (36000.76983 + JC * 0.0003032)) % 360;
        double GeomMeanAnomSun = 357.52911 + JC * (35999.05029 - 0.0001537 * JC);
        double EccentEarthOrbit = 0.016708634 - JC * (0.000042037 + 0.0000001267 * JC);

        double val_rad = Math.Sin(Deg2Rad(GeomMeanAnomSun)) * (1.914602 - JC * (0.004817 + 0.000014 * JC)) +
            Math.Sin(Deg2Rad(2 * GeomMeanAnomSun)) * (0.019993 - 0.000101 * JC) +
            Math.Sin(Deg2Rad(3 * GeomMeanAnomSun)) * 0.000289;

        double SunTrueLong = GeomMeanLongSun + val_rad;
        double SunTrueAnom = GeomMeanAnomSun + val_rad;
        double SunRadVector = (1.000001018 * (1 - EccentEarthOrbit * EccentEarthOrbit)) / (1 + EccentEarthOrbit * Math.Cos(Deg2Rad(SunTrueAnom)));

        double SunAppLong = SunTrueLong - 0.00569 - 0.00478 * Math.Sin(Deg2Rad(125.04 - 1934.136 * JC));
        double MeanObliqEcliptic = 23 + (26 + (21.448 - JC * (46.815 + JC * (0.00059 - JC * 0.001813))) / 60) / 60;
        double ObliqCorr = MeanObliqEcliptic + 0.00256 * Math.Cos(Deg2Rad(125.04 - 1934.136 * JC));

        double SunRightAscension = Rad2Deg(Math.Atan2(Math.Cos(Deg2Rad(SunAppLong)), Math.Cos(Deg2Rad(ObliqCorr)) * Math.Sin(Deg2Rad(SunAppLong))));
        double SunDeclination = Rad2Deg(Math.Asin(Math.Sin(Deg2Rad(ObliqCorr)) * Math.Sin(Deg2Rad(SunAppLong))));

        var var_Y = Math.Tan(Deg2Rad(ObliqCorr / 2)) * Math.Tan(Deg2Rad(ObliqCorr / 2));
        double EquationOfTime = 4 * Rad2Deg(var_Y * Math.Sin(2 * Deg2Rad(GeomMeanLongSun)) -
            2 * EccentEarthOrbit * Math.Sin(Deg2Rad(GeomMeanAnomSun)) +
            4 * EccentEarthOrbit * var_Y * Math.Sin(Deg2Rad(GeomMeanAnomSun)) * Math.Cos(2 * Deg2Rad(GeomMeanLongSun)) -
            0.5 * var_Y * var_Y * Math.Sin(4 * Deg2Rad(GeomMeanLongSun)) -
            1.25 * EccentEarthOrbit * EccentEarthOrbit * Math.Sin(2 * Deg2Rad(GeomMeanAnomSun)));

        // reference 90.833
        double HASunrise = Rad2Deg(Math.Acos(Math.Cos(Deg2Rad(90.833)) / (Math.Cos(Deg2Rad(latitude)) * Math.Cos(Deg2Rad(SunDeclination))) - Math.Tan(Deg2Rad(latitude)) * Math.Tan(Deg2Rad(SunDeclination))));
        // Solar noon is computed as a day fraction; with longitude 15, timezone 1 and a zero
        // equation of time, it is (720 − 60 + 60) / 1440 = 0.5.
        double solarNoon = (720 - 4 * longitude - EquationOfTime + timezone * 60) / 1440;
        // Each degree of hour angle moves sunrise 4 minutes from noon, so an angle of 90 gives 0.5
        // − 0.25 = 06:00.
        double _sunrise = (solarNoon * 1440 - HASunrise * 4) / 1440;
        double _sunset = (solarNoon * 1440 + HASunrise * 4) / 1440;

        // Both times fall on the given date; CalculateSavings itself adds the day for dawn.
        DateTime ttDawn = date.Date.AddDays(_sunrise);
        DateTime ttDusk = date.Date.AddDays(_sunset);
        return (ttDawn, ttDusk);
    }

    private static double Deg2Rad(double degree)
    {
        return degree * (Math.PI / 180);
    }
    private static double Rad2Deg(double rad)
    {
        return rad * (180 / Math.PI);
    }
}
