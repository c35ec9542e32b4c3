/*
 * Checks programmed dim levels against the lowest level the driver can physically reach and
 * against DALI limits, and posts warnings or errors to the message store. Validate first derives a
 * physical minimum percentage. It takes the PhysicalMinLevel constant, or computes the value from
 * currents when that constant is missing, and then raises it to MinimumRatedDimmingLevel unless
 * d2d.en is true. Percentage properties are compared with that percentage directly. DALI
 * properties are compared after DaliDimmingConverter maps the percentage onto the 0 to 254 scale,
 * linearly or logarithmically depending on da.dc.
 */
using System.Globalization;
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class DimLevelValidationRule : IValidationRule
{
    /// <summary>
    /// Properties holding a percentage level; each one that is present and not off is compared only
    /// against the physical minimum percentage, with no upper bound.
    /// </summary>
    private readonly string[] _dimLevelProperties = new[]
    {
        "ast.l1", "ast.l2", "ast.l3", "ast.l4", "ast.l5",
        "sd.l0", "sd.l1",
        "md.sl", "md.el",
        "asttw.l1", "asttw.l2", "asttw.l3", "asttw.l4", "asttw.l5",
        "asttw.l6", "asttw.l7", "asttw.l8", "asttw.l9", "asttw.l10"
    };

    /// <summary>
    /// Properties holding a DALI level, compared against the converted physical minimum and against
    /// the da.ma maximum.
    /// </summary>
    private readonly string[] _daliLevelProperties = new[]
    {
        "em.set",
        "da.ma",
        "da.mi",
        "da.pc",
        "da.sf",
        "da.po",
        "td.po", "td.so", "td.l0", "td.l1", "td.l2"
    };

    /// <summary>
    /// Names listed here skip the da.ma upper bound: their own value is passed as the maximum, so
    /// only the physical-minimum warning can fire for them.
    /// </summary>
    private readonly string[] _excludeFromDaliMinMaxLevelCheck = new string[] { "em.set" };

    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        double physicalMinLevel = DeterminePhysicalMinLevel(context);
        double ratedMinLevel = DetermineRatedMinLevel(context);
        ValidateDimLevelProperties(messageStore, context, physicalMinLevel, ratedMinLevel);
    }

    private double DeterminePhysicalMinLevel(ValidationContext context)
    {
        // The constant wins when it is present; the current-based calculation runs only when it is
        // missing.
        var physicalMinLevel = SelectPhysicalMinLevel(context, TryGetPhysicalMinLevelFromConstant, CalcPhysicalMinLevel);
        physicalMinLevel = AdjustPhysicalMinLevelWithMinRatedLevel(context, physicalMinLevel);
        return physicalMinLevel;
    }

    private double SelectPhysicalMinLevel(
        ValidationContext context,
        Func<ValidationContext, double?> tryGetPml,
        Func<ValidationContext, double> calcPml)
    {
        var pml = tryGetPml(context);
        if (pml.HasValue)
        {
            return pml.Value;
        }
        var calcedPml = calcPml(context);
        return calcedPml;
    }

    private static double? TryGetPhysicalMinLevelFromConstant(ValidationContext context)
    {
        var pml = context.GetConstantAsDouble("PhysicalMinLevel");
        return pml;
    }

    private static double CalcPhysicalMinLevel(ValidationContext context)
    {
        var minimumDimmingCurrent = GetMinimumDimmingCurrent(context);
        var operatingCurrent = GetOperatingCurrent(context);
        // Without the cur feature the operating current is 0, so the physical minimum becomes 0
        // unless the rated minimum raises it later.
        if (operatingCurrent == 0)
        {
            return 0d;
        }
        // Example: RealMinimumOutputCurrent 50 and an operating current of 500 give 50 / 500 * 100
        // = 10 percent.
        var physicalMinLevel = minimumDimmingCurrent / operatingCurrent * 100d;
        return physicalMinLevel;
    }

    private static double GetMinimumDimmingCurrent(ValidationContext context)
    {
        var minimumDimmingCurrent = context.GetConstantAsDouble("RealMinimumOutputCurrent");
        if (minimumDimmingCurrent.HasValue)
        {
            return minimumDimmingCurrent.Value;
        }
        return 0d;
    }

    private static double GetOperatingCurrent(ValidationContext context)
    {
        if (!context.IsFeatureExisting("cur"))
        {
            return 0d;
        }

        double operatingCurrent = 0;
        var isDualCurrent = context.PropertyIsTrue("cur.en");
        // With cur.en true the programmed cur.0 value is the operating current; otherwise the
        // upper bound of cur.0's allowed range is used.
        if (isDualCurrent)
        {
            operatingCurrent = context.GetPropertyValueAsLong("cur.0");
        }
        else
        {
            var currentProperty = context.PropertyMap["cur.0"];
            operatingCurrent = Convert.ToDouble(currentProperty.ValueMeta.Max, CultureInfo.InvariantCulture);
        }
        return operatingCurrent;
    }

    private static double AdjustPhysicalMinLevelWithMinRatedLevel(ValidationContext context, double physicalMinLevel)
    {
        // -1 passes through unchanged, and DaliDimmingConverter.Convert also maps -1 back to -1.
        if (physicalMinLevel == -1)
        {
            return -1;
        }

        bool useD2DPercentLow = context.PropertyIsTrueOrDefault("d2d.en", false);
        var minimumRatedDimmingLevel = context.GetConstantAsDouble("MinimumRatedDimmingLevel");
        // Example: a physical minimum of 3 and a MinimumRatedDimmingLevel of 5 give 5; when d2d.en
        // is true the constant is ignored and 3 stays.
        if (minimumRatedDimmingLevel.HasValue && !useD2DPercentLow)
        {
            physicalMinLevel = Math.Max(physicalMinLevel, minimumRatedDimmingLevel.Value);
        }
        return physicalMinLevel;
    }

    private double DetermineRatedMinLevel(ValidationContext context)
    {
        var minRatedLevel = context.GetConstantAsDouble("RatedDimmingRangeMin");
        if (minRatedLevel.HasValue)
        {
            return minRatedLevel.Value;
        }
        return 0d;
    }


    private void ValidateDimLevelProperties(IDiagnosticMessageStore messageStore, ValidationContext context,
        double physicalMinLevel, double ratedMinLevel)
    {
        ConvertPercentLevelProperties(messageStore, context, physicalMinLevel, ratedMinLevel);
        ConvertDaliLevelProperties(messageStore, context, physicalMinLevel, ratedMinLevel);
    }

    private void ConvertPercentLevelProperties(IDiagnosticMessageStore messageStore, ValidationContext context, double physicalMinLevel, double ratedMinLevel)
    {
        foreach (var name in _dimLevelProperties)
        {
            if (context.PropertyMap.TryGetValue(name, out var property) && context.PropertyIsNotOff(name))
            {
                var value = Convert.ToDouble(property.ProgrammingValue, CultureInfo.InvariantCulture);
                ValidateDimLevelProperty(messageStore, property.Id, value, physicalMinLevel, ratedMinLevel);
            }
        }
    }

    private void ConvertDaliLevelProperties(IDiagnosticMessageStore messageStore, ValidationContext context, double physicalMinLevel, double ratedMinLevel)
    {
        // A missing da.dc property leaves the converter linear; it is logarithmic only when
        // da.dc's programming value is "0".
        var dc = context.GetPropertyOrDefault("da.dc");
        var daliDimmingConverter = new DaliDimmingConverter(dc);

        // A missing da.ma reads as long.MaxValue and a missing da.mi reads as 0, so the
        // min-greater-than-max error cannot fire when da.ma is absent.
        double daliMax = context.GetPropertyValueAsLongOrDefault("da.ma", long.MaxValue);
        double daliRatedMin = context.GetPropertyValueAsLongOrDefault("da.mi", 0);
        if (daliRatedMin > daliMax)
        {
            messageStore.PostDiagnosticMessage(new DaliMinGreaterMaxLevelError(context.GetPropertyIds("da.mi")));
        }

        foreach (var name in _daliLevelProperties)
        {
            if (context.PropertyMap.TryGetValue(name, out var property) && context.PropertyIsNotOff(name))
            {
                bool isExcludedFromMinMaxCheck = _excludeFromDaliMinMaxLevelCheck.Contains(property.Info.Name);

                var value = Convert.ToDouble(property.ProgrammingValue, CultureInfo.InvariantCulture);
                // Example: a physical minimum of 10 percent becomes ceil(10 * 2.54) = 26 on a
                // linear curve, and ceil((log10(10) + 1) * 253 / 3 + 1) = 170 on a logarithmic
                // one.
                var daliPhysicalMinLevel = daliDimmingConverter.Convert(physicalMinLevel);
                var daliRatedMinLevel = daliDimmingConverter.Convert(ratedMinLevel);
                var daliRatedAndRatedMinMax = Math.Max(daliRatedMinLevel, daliRatedMin);

                if (isExcludedFromMinMaxCheck)
                {
                    var excludedRatedMinDaliLevel = daliPhysicalMinLevel;
                    var excludedRatedMaxDaliLevel = value;
                    ValidateDimLevelProperty(messageStore, property.Id, value, daliPhysicalMinLevel, excludedRatedMinDaliLevel, excludedRatedMaxDaliLevel);
                }
                else
                {
                    ValidateDimLevelProperty(messageStore, property.Id, value, daliPhysicalMinLevel, daliRatedAndRatedMinMax, daliMax);
                }

                // Only da.mi gets this extra warning, and only when the converted physical minimum
                // is known (not -1) and da.mi is above it; example: on a linear curve 10 percent
                // gives 26, so a da.mi of 40 warns here.
                if ((property.Info.Name == "da.mi") && ((daliPhysicalMinLevel >= 0) && (value > daliPhysicalMinLevel)))
                {
                    messageStore.PostDiagnosticMessage(new MinDimLevelGreaterPhysMinValidationWarning(daliPhysicalMinLevel, value, 0d, property.Id));
                }
            }
        }
    }

    private void ValidateDimLevelProperty(IDiagnosticMessageStore messageStore, long propertyId, double value,
        double physicalMinLevel, double ratedMinLevel, double max = double.MaxValue)
    {
        // A value of 0 is never reported, even when the physical minimum is higher.
        if (value == 0)
        {
            return;
        }
        // At most one message is posted per value, and being below the physical minimum takes
        // precedence; example: with a minimum of 26 and a maximum of 200, the values 20 and 210
        // warn, while 26 and 200 do not.
        if (value < physicalMinLevel)
        {
            messageStore.PostDiagnosticMessage(new PhysMinDimLevelValidationWarning(physicalMinLevel, propertyId));
        }
        else if (value > max)
        {
            messageStore.PostDiagnosticMessage(new DaliPropertyOutOfRangeWarning(physicalMinLevel.ToString(), max.ToString(), propertyId));
        }
    }
}
