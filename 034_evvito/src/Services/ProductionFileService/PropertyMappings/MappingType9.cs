/*
 * Writes td.h0 reduced by one as CFHoldTime0 of TDiCorridor-0. "5" becomes "4", while a value the
 * scale marks as off passes through unchanged instead of being decremented.
 */
using System;
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 9
/// </summary>
public class MappingType9 : IPropertyMapping
{
    public string MappingType => "9";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var propertyH0 = context.PropertyMap["td.h0"];
        string h0 = PropertyCalcUtil.CalcLong(propertyH0, (v) => v - 1);
        yield return new UpdatableProperty()
        {
            XmlName = "TDiCorridor-0:CFHoldTime0",
            Value = h0,
        };
    }
}
