/*
 * Extension helpers that let mappings transform a property's programming value while leaving off
 * values alone. Each first checks the property's scale for an off value, skipping that check when
 * ScaleValue is null, then parses the value and applies the supplied function.
 */
using System;
using evvito.Models;

namespace evvito.Services.ProductionFileService.PropertyMappings.Utils;

public static class PropertyCalcUtil
{
    public static string CalcLong(this InternalProperty property, Func<long, long> calcFuction)
    {
        if (property.ScaleValue != null
            && property.ScaleValue.IsOffValue(property.ProgrammingValue))
        {
            return property.ProgrammingValue;
        }
        long propertyValue = long.Parse(property.ProgrammingValue);
        return calcFuction.Invoke(propertyValue).ToString();
    }

    /// <summary>
    /// An off value counts as false without calling the check; other values must parse as long.
    /// </summary>
    public static bool CheckLong(this InternalProperty property, Func<long, bool> calcFuction)
    {
        if (property.ScaleValue != null
            && property.ScaleValue.IsOffValue(property.ProgrammingValue))
        {
            return false;
        }
        long propertyValue = long.Parse(property.ProgrammingValue);
        return calcFuction.Invoke(propertyValue);
    }

    public static string CalcBool(this InternalProperty property, Func<bool, bool> calcFuction)
    {
        if (property.ScaleValue != null
            && property.ScaleValue.IsOffValue(property.ProgrammingValue))
        {
            return "0";
        }
        // Anything other than "0" is true, so "2" and "-1" both enter the function as true; the
        // result is written back as "1" or "0".
        bool propertyValue = property.ProgrammingValue != "0";
        bool result = calcFuction.Invoke(propertyValue);
        if (!result)
        {
            return "0";
        }
        return "1";
    }
}
