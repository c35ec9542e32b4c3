namespace evvito.Services.ValidationService.Rules;
using System;
using evvito.Models;

/// <summary>
/// Maps percent levels to DALI arc levels. The curve is logarithmic only when "da.dc" is present
/// and equals "0". Otherwise, including when it is null, the curve is linear.
/// </summary>
public class DaliDimmingConverter
{
    private bool _isLogarythmic;

    public DaliDimmingConverter(InternalProperty dimmingCurve)
    {
        if (dimmingCurve is not null)
        {
            _isLogarythmic = (dimmingCurve.ProgrammingValue == "0");
        }
    }
    /// <summary>
    /// Converts a percentage dim level (0-100%) into a DALI dim level.
    /// </summary>
    /// <param name="level">level in percentage, expects value between 0 and 100 (or -1)</param>
    /// <returns>level in DALI corresponding to a value between 0 and 254 (or -1).</returns>
    public double Convert(double level)
    {
        // Handle illegal level or "NotAvailable" / "DefaultValue" cases.
        if (level == -1)
        {
            return -1;
        }
        if (_isLogarythmic)
        {
            return ConvertLogarithmic(level);
        }
        return ConvertLinear(level);
    }

    private double ConvertLogarithmic(double level)
    {
        // Log10 is undefined for 0 and for negative values, so these map to DALI level 0.
        if (level <= 0)
        {
            return 0;
        }
        // Example: 100 percent gives ceil((2 + 1) * 253 / 3 + 1) = 254, and 1 percent gives
        // ceil(253 / 3 + 1) = 86.
        return Math.Ceiling((Math.Log10(level) + 1) * 253 / 3 + 1);
    }

    private double ConvertLinear(double level)
    {
        // Example: 10 percent gives ceil(25.4) = 26. Rounding up keeps the DALI level from falling
        // below the percent level.
        return Math.Ceiling(level * 2.54);
    }
}
