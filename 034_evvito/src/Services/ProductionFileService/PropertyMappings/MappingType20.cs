/*
 * Writes the ThermProtA-1 derating values from tp.sr, tp.er and tp.dl. The derating level is
 * computed once and yielded under both DeratingLevel and DeratingLevelAux.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 20
/// </summary>
public class MappingType20 : IPropertyMapping
{
    public string MappingType => "20";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var startValue = context.PropertyMap["tp.sr"].ProgrammingValue;
        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-1:StartDeratingResistance",
            Value = CalcDR(startValue,startValue),
        };

        var endValue = context.PropertyMap["tp.er"].ProgrammingValue;
        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-1:EndDeratingResistance",
            Value = CalcDR(endValue, endValue),
        };

        var dl = context.PropertyMap["tp.dl"].ProgrammingValue;
        string deratingLevel = CalcDL(dl);

        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-1:DeratingLevel",
            Value = deratingLevel,
        };

        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-1:DeratingLevelAux",
            Value = deratingLevel,
        };
    }

    /// <summary>
    /// Maps a 0–100 level onto 0–1023. Math.Round rounds halves to even, so 50 gives 511.5 and then
    /// 512.
    /// </summary>
    private string CalcDL(string tp_dl)
    {
        var deratingLevel = Convert.ToDouble(tp_dl, CultureInfo.InvariantCulture);

        return ((int)Math.Round(deratingLevel / 100 * 1023)).ToString();
    }

    /// <summary>
    /// Returns value / (startValue + 10000) scaled to 65535. Both callers pass the same string
    /// twice, so 10000 gives 10000/20000 × 65535 = 32767.5, which rounds to 32768.
    /// </summary>
    private string CalcDR(string value, string startValue)
    {
        var dr = Convert.ToDouble(value, CultureInfo.InvariantCulture);
        var sr = Convert.ToDouble(startValue, CultureInfo.InvariantCulture);

        return ((int)Math.Round(dr / (sr + 10000) * 65535)).ToString();
    }
}
