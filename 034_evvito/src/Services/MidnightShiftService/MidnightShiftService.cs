/*
 * Estimates how far the middle of the night lies from local midnight at a given UTC offset and
 * location, averaged over a year and returned in whole minutes. CalculateMidnightShift walks 366
 * consecutive days starting January 1 of the current year. For each day it takes that day's sunset
 * and the next day's sunrise from CalcSolarAltitude. CalcSolarAltitude finds those times by
 * sampling an approximation of the solar elevation on a 15-minute grid and then bisecting down to
 * about one second.
 */
namespace evvito.Services.MidnightShiftService;

public class CalcSolarAltitude
{
    /// <summary>
    /// Returns both times as fractional local hours, where 6.5 means 06:30, and NaN for a time
    /// whose search fails; only the year, month and day of today are used.
    /// </summary>
    public static SunDawn CalcSunrise(DateTime today, double timeOffset, GeographicalPosition position)
    {
        var sunDawn = new SunDawn();
        sunDawn.Rise = SunRise(today.Year, today.Month, today.Day, position.Latitude, position.Longitude, timeOffset);
        sunDawn.Set = SunSet(today.Year, today.Month, today.Day, position.Latitude, position.Longitude, timeOffset);
        return sunDawn;
    }

    private static int DayOfYear(int year, int month, int day)
    {
        return new DateTime(year, month, day).DayOfYear;
    }

    private static double Grad(double rad) => rad * 180.0 / 3.1415926536;

    private static double Rad(double grad) => grad * 3.1415926536 / 180.0;

    /// <summary>
    /// Approximates the sun's elevation in degrees for a local clock time, rounded to three
    /// decimals; the rise and set searches only test whether it is above, at or below zero.
    /// </summary>
    private static double SunPosition(int year, int month, int day,
        int hour, int min, int sec, double lat, double lon, double timezone)
    {
        // The number of days in the year, 365 or 366, used to turn the day number into an angle.
        double dayno = new DateTime(year, 12, 31).DayOfYear;

        var today = DayOfYear(year, month, day);
        
        var tz = timezone;
        // Subtracting the offset and adding one hour puts the clock on UTC+1, whose reference
        // meridian is 15 degrees east, matching the longitude correction below.
        var J_date = hour + 0.01666666666666666666666666666666 * min +
            0.00027777777777777777777777777777778 * sec - tz + 1.0;

        // Four minutes per degree of longitude away from 15 degrees east; at 10 degrees east, 20
        // minutes are subtracted.
        J_date -= (4.0 * (15.0 - lon)) / 60;
        // Turns the date into a year angle in whole degrees: day 91 of 365 at noon gives
        // 91*360/365 ≈ 89.75, plus 0.5, truncated to 90.
        today = (int)((today * 360) / dayno + (J_date / 24));

        // Approximate the solar declination in degrees and the equation of time in minutes, both
        // as functions of that angle.
        var delta = 0.3948 - 23.2559 * Math.Cos(Rad(today + 9.1)) - 0.3915 * Math.Cos(Rad(2 * today + 5.4)) - 0.1764 * Math.Cos(Rad(3 * today + 26));
        var eot = 0.0066 + 7.3525 * Math.Cos(Rad(today + 85.9)) + 9.9359 * Math.Cos(Rad(2 * today + 108.9)) + 0.3387 * Math.Cos(Rad(3 * today + 105.2));

        var solar_time = J_date + (eot / 60);
        // Zero at true solar noon, changing by 15 degrees per hour away from it.
        var hour_angle = (12.0 - solar_time) * 15.0;

        var alpha = (Math.Cos(Rad(hour_angle)) * Math.Cos(Rad(lat)) * Math.Cos(Rad(delta)) +
            Math.Sin(Rad(lat)) * Math.Sin(Rad(delta)));
            
        // Clamped so that rounding cannot push the value outside the domain of Asin and produce
        // NaN.
        alpha = alpha > 1.0 ? 1.0 : (alpha < -1.0 ? -1.0 : alpha);
        
        var elevation = Grad(Math.Asin(alpha));

        var alpha_contr_sunrise = (Math.Sin(Rad(elevation)) * Math.Sin(Rad(lat)) - Math.Sin(Rad(delta))) /
            (Math.Cos(Rad(elevation)) * Math.Cos(Rad(lat)));
            
        alpha_contr_sunrise = alpha_contr_sunrise > 1.0 ? 1.0 : (alpha_contr_sunrise < -1.0 ? -1.0 : alpha_contr_sunrise);
        
        var azimut = Grad(Math.Acos(alpha_contr_sunrise));

        if ((solar_time > 12.0) || (solar_time < 0.0))
            azimut = 180.0 + azimut;
        else
            azimut = 180.0 - azimut;

        return (double)(Math.Round((elevation * 1000.0), 0) / 1000.0);
    }

    /// <summary>
    /// Steps forward in 15-minute steps to the first grid point where the sun is at or above the
    /// horizon. It then bisects between the search start and that point, moving earlier while the
    /// sun is up, until the step is at most one second. The result is returned in fractional hours,
    /// or NaN when the bracket is not within the day.
    /// </summary>
    private static double SunRise(int year, int month, int day, double lat, double lon, double timezone)
    {
        var diff = 900.0; //timestep in [sec]
        var sec1 = (0.0 - diff); //start with 0Uhr[sec]
        var dayTime = 86400;
        int hour, minute, seconds;

        do
        {
            sec1 += diff; //increment sec

            hour = Convert.ToInt32(Math.Truncate(sec1 / 3600));
            minute = Convert.ToInt32(Math.Truncate(((sec1 % 3600) / 60)));
            seconds = Convert.ToInt32(Math.Truncate(sec1)) % 60;
            
        } while ((SunPosition(year, month, day, hour, minute, seconds, lat, lon, timezone) > 0.0) && (sec1 > dayTime));

        var sec2 = sec1 - diff;

        do
        {
            sec2 += diff; //increment sec

            hour = Convert.ToInt32(Math.Truncate(sec2 / 3600));
            minute = Convert.ToInt32(Math.Truncate(((sec2 % 3600) / 60)));
            seconds = Convert.ToInt32(Math.Truncate(sec2)) % 60;
            
            if (SunPosition(year, month, day, hour, minute, seconds, lat, lon, timezone) >= 0.0 && sec2 >= sec1)
            {
                break;
            }

        } while (sec2 < dayTime);

        if ((sec1 <= dayTime) && (sec2 <= dayTime))
        {
            diff = sec2 - sec1;
            sec1 = sec1 + (diff / 2);

            while (diff > 1.0)
            {
                diff = diff / 2;

                var h1 = Convert.ToInt32(Math.Truncate(sec1 / 3600));
                var m1 = Convert.ToInt32(Math.Truncate(((sec1 % 3600) / 60)));
                var s1 = Convert.ToInt32(Math.Truncate(sec1)) % 60;
               
                if (SunPosition(year, month, day, h1, m1, s1, lat, lon, timezone) > 0.0)
                {
                    sec1 = sec1 - diff;
                }
                else
                {
                    sec1 = sec1 + diff;
                }
            }

            return (sec1 / 3600.0);
        }

        return double.NaN;
    }

    /// <summary>
    /// Mirrors SunRise from the end of the day. It steps back from 24:00 past any points where the
    /// sun is up, then further back to the last 15-minute point where the sun is at or above the
    /// horizon. It then bisects between the two, moving later while the sun is up.
    /// </summary>
    private static double SunSet(int year, int month, int day, double lat, double lon, double timezone)
    {
        var diff = 900.0; //timestep in [sec]
        var dayTime = 86400;
        var sec1 = (0.0 + dayTime + diff); //start one step after 24Uhr[sec]
        int h1, m1, s1;


        do
        {
            sec1 -= diff; //decrement sec

            h1 = Convert.ToInt32(Math.Truncate(sec1 / 3600));
            m1 = Convert.ToInt32(Math.Truncate(((sec1 % 3600) / 60)));
            s1 = Convert.ToInt32(Math.Truncate(sec1)) % 60;
            
        } while ((SunPosition(year, month, day, h1, m1, s1, lat, lon, timezone) > 0.0) && (sec1 > 0.0));

        
        double sec2 = sec1 + diff;
       
        do
        {
            sec2 -= diff; 
            h1 = Convert.ToInt32(Math.Truncate(sec2 / 3600));
            m1 = Convert.ToInt32(Math.Truncate(((sec2 % 3600) / 60)));
            s1 = Convert.ToInt32(Math.Truncate(sec2)) % 60;

            if ((SunPosition(year, month, day, h1, m1, s1, lat, lon, timezone) >= 0.0) && (sec2 <= sec1))
                break;
            
        } while (sec2 > 0.0);

        if ((sec2 >= 0.0) && (sec1 >= 0.0))
        {
            diff = sec1 - sec2;
            sec2 = sec2 + (diff / 2);

            while (diff > 1.0)
            {
                diff /= 2.0;

                h1 = Convert.ToInt32(Math.Truncate(sec2 / 3600));
                m1 = Convert.ToInt32(Math.Truncate(((sec2 % 3600) / 60)));
                s1 = Convert.ToInt32(Math.Truncate(sec2)) % 60;

                if (SunPosition(year, month, day, h1, m1, s1, lat, lon, timezone) > 0.0)
                {
                    sec2 += diff;
                }
                else
                {
                    sec2 -= diff;
                }
            }

            return (sec2 / 3600.0);
        }

        return double.NaN;
    }
}

public class GeographicalPosition
{
    public GeographicalPosition(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

public class SunDawn
{
    public double Rise { get; set; }
    public double Set { get; set; }
}

public class MidnightShiftService : IMidnightShiftService
{
    public int CalculateMidnightShift(double timeZoneOffset, double latitude, double longitude)
    {
        double sunsetTime = 0, sunriseTime = 0;

        double schduleTimer = 0;
        var scheduleDate = new DateTime(DateTime.Now.Year, 1, 1);

        // 366 iterations from January 1 cover a leap year exactly and run one day into the
        // following year otherwise.
        for (int i = 1; i <= 366; i++)
        {
            GetSunLocation(scheduleDate, out SunDawn sunlocationCurrentDay, out SunDawn sunlocationNextDay, timeZoneOffset, latitude, longitude);

            if (sunlocationCurrentDay != null && sunlocationNextDay != null)
            {
                sunsetTime = sunlocationCurrentDay.Set;
                sunriseTime = sunlocationNextDay.Rise;
            }

            scheduleDate = scheduleDate.AddDays(1.0);
            // For example, sunset 20.0 and next sunrise 6.0 give a 10-hour night centred at 25.0,
            // which adds +1 hour after midnight to the sum.
            var nightDuration = 24 + sunriseTime - sunsetTime;
            var middleOfTheNight = sunsetTime + (nightDuration / 2);
            var midnightRelation = (middleOfTheNight - 24);
            schduleTimer = schduleTimer + midnightRelation;
        }


        // The mean offset in hours is converted to minutes and rounded by Convert.ToInt32; a NaN
        // time from a day without a sunrise or sunset makes the sum NaN and this conversion throw.
        var midnightShift = Convert.ToInt32(schduleTimer * 60 / 366);
        return midnightShift;
    }

    private void GetSunLocation(DateTime scheduleDate, out SunDawn sunlocationCurrentDay, out SunDawn sunlocationNextDay, double selectedOffset, double selectedLatitude, double selectedLongitude)
    {
        var nextDays = scheduleDate.AddDays(1);
        sunlocationCurrentDay = CalcSolarAltitude.CalcSunrise(scheduleDate, selectedOffset, new GeographicalPosition(selectedLatitude, selectedLongitude));
        sunlocationNextDay = CalcSolarAltitude.CalcSunrise(nextDays, selectedOffset, new GeographicalPosition(selectedLatitude, selectedLongitude));
    }
}
