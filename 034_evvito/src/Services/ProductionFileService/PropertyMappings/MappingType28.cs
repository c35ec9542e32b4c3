/*
 * Only when td.mo's Value is "3", converts the power-on and switch-on colour temperatures from
 * kelvin to mirek and yields them for TDiCorridor-5; otherwise nothing is yielded.
 */
using System;
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 28
/// </summary>
public class MappingType28 : IPropertyMapping
{
    public string MappingType => "28";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        // Reads Value rather than ProgrammingValue, unlike the colour properties below.
        var rotateType = context.PropertyMap["td.mo"].Value;
        if (rotateType == "3")
        {
            var powerOnProperty = context.PropertyMap["td.poc"];
            // CalcLong passes an off value through unconverted; any other value is parsed as a
            // long before MirekConverter is applied.
            string cct = PropertyCalcUtil.CalcLong(powerOnProperty, v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "TDiCorridor-5:TD2PowerOnColour",
                Value = cct,
            };
            var switchOnProperty = context.PropertyMap["td.soc"];
            cct = PropertyCalcUtil.CalcLong(switchOnProperty, v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "TDiCorridor-5:TD2SwitchOnColour",
                Value = cct,
            };
        }
    }
}
