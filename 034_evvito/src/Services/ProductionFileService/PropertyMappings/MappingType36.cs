/*
 * Sets both O2T-1 voltage trigger points from the ajdim feature, but only when its on or off
 * trigger is switched off.
 */
using System.Collections.Generic;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType36 : IPropertyMapping
    {
        public string MappingType => "36";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            // If neither ajdim.tron nor ajdim.troff is off, nothing is yielded.
            if (!context.PropertyIsOff("ajdim.tron") && !context.PropertyIsOff("ajdim.troff"))
            {
                yield break;
            }

            var value = "0";

            // Both points get "1000" when ajdim.xv is greater than ajdim.yv, otherwise "0"; equal
            // values give "0".
            var hvIsActive = context.GetPropertyValueAsLong("ajdim.xv") > context.GetPropertyValueAsLong("ajdim.yv");
            if (hvIsActive)
            {
                value = "1000";
            }

            yield return new UpdatableProperty { XmlName = "O2T-1:TriggerDimOnVoltagePoint", Value = value };
            yield return new UpdatableProperty { XmlName = "O2T-1:TriggerDimOffVoltagePoint", Value = value };
        }
    }
}
