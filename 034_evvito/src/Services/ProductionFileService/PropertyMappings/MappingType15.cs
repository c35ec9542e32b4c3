/*
 * Sets the soft switch-off mode setting from the sso.en and sso.ti properties, and lets the
 * SSOMode-Allowed switch force it off. Exactly one entry is yielded: "0" when that switch is "0"
 * or sso.en is 0, otherwise sso.ti as parsed.
 */
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Mapping Type 15
/// </summary>
public class MappingType15 : IPropertyMapping
{
    public string MappingType => "15";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        (var properties, var constants, var switches) = context;
        // Single throws unless exactly one property has each name, and long.Parse throws on
        // non-numeric text. Both run before the switch is checked, on the first enumeration step.
        long en = long.Parse(
            properties.Single(x => x.Info.Name == "sso.en").ProgrammingValue);
        long ti = long.Parse(
            properties.Single(x => x.Info.Name == "sso.ti").ProgrammingValue);

        string softSwitchOffSwitchValue = switches
            .SingleOrDefault(x => x.Name == "OTConfig-1:SSOMode-Allowed")?.Value;
        if (!string.IsNullOrEmpty(softSwitchOffSwitchValue))
        {
            if (softSwitchOffSwitchValue == "0")
            {
                yield return new UpdatableProperty()
                {
                    XmlName = "OTConfig-1:ModeSetting-SoftSwitchOff",
                    Value = "0",
                };
                yield break;
            }
        }

        if (en == 0)
        {
            yield return new UpdatableProperty()
            {
                XmlName = "OTConfig-1:ModeSetting-SoftSwitchOff",
                Value = "0",
            };
        }
        else
        {
            yield return new UpdatableProperty()
            {
                XmlName = "OTConfig-1:ModeSetting-SoftSwitchOff",
                Value = ti.ToString(),
            };
        }
    }
}
