/*
 * Writes the ThermProtA-0 derating start and end resistances and the derating level from tp.sr,
 * tp.er and tp.dl, yielding three entries in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 19
/// Source:
/// Programming: tp.sr (schwelle2 Wiederanlaufwiderstand), tp.er (schwelle 1 DR-Schweller), tp.dl (DR-Level Schweller 1)
/// Configurator: ThermProtA-0:StartDeratingResistance, ThermProtA-0:EndDeratingResistance, ThermProtA-0:DeratingLevel
/// </summary>
public class MappingType19 : IPropertyMapping
{
    public string MappingType => "19";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var sr = context.PropertyMap["tp.sr"].ProgrammingValue;
        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-0:StartDeratingResistance",
            Value = CalcDR(sr),
        };

        var er = context.PropertyMap["tp.er"].ProgrammingValue;
        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-0:EndDeratingResistance",
            Value = CalcDR(er)
        };

        var dl = context.PropertyMap["tp.dl"].ProgrammingValue;

        yield return new UpdatableProperty()
        {
            XmlName = "ThermProtA-0:DeratingLevel",
            Value = CalcDL(dl)
        };
    }

    /// <summary>
    /// Scales the level by 327.68 and rounds, so 50 gives 16384. The input is parsed with the
    /// invariant culture, so a decimal point is expected.
    /// </summary>
    private string CalcDL(string tp_dl)
    {
        var deratingLevel = Convert.ToDouble(tp_dl, CultureInfo.InvariantCulture);

        return ((int)Math.Round(327.68 * deratingLevel)).ToString();
    }

    /// <summary>
    /// Adds 5/R to a fixed offset and scales the sum. For R = 10000: 0.000338 + 0.0005 = 0.000838,
    /// and 0.000838 × 6.736739e+06 ≈ 5645.39, giving "5645"; larger resistances give smaller
    /// results.
    /// </summary>
    private string CalcDR(string tp_sr)
    {
        var resistance = Convert.ToDouble(tp_sr, CultureInfo.InvariantCulture);
        var allResistance = 0.000338 + 5.0 / resistance;

        return ((int)Math.Round(6.736739e+06 * allResistance)).ToString();
    }
}
