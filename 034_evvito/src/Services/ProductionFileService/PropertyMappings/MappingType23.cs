/*
 * Maps astro dimming to AstroA-0 XML values; unlike the Astro-1 and Astro-2 mappings it emits no
 * mode element.
 */
using System.Collections.Generic;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType23 : IPropertyMapping
    {
        public string MappingType => "23";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var midnightShiftService = new MidnightShiftService.MidnightShiftService();
            // A multiplier of -1 makes the mode 0 start time the first timing minus the virtual
            // midnight, and a divisor of 2 halves each duration, so gaps of 60, 60, 60 become "30"
            // each.
            var astroDim = new AstroDimHelper(midnightShiftService, context, "ast", 4, -1, 2);

            yield return new UpdatableProperty { XmlName = "AstroA-0:DimStartTime", Value = astroDim.DimStartTime };
            yield return new UpdatableProperty { XmlName = "AstroA-0:DimDuration1", Value = astroDim.DimDurations[0] };
            yield return new UpdatableProperty { XmlName = "AstroA-0:DimDuration2", Value = astroDim.DimDurations[1] };
            yield return new UpdatableProperty { XmlName = "AstroA-0:DimDuration3", Value = astroDim.DimDurations[2] };

            var locationHelper = new GeoLocationHelper(context, "ast");
            yield return locationHelper.Latitude;
            yield return locationHelper.Longitude;
            yield return locationHelper.TimeZone;

            yield return astroDim.SwitchOffTime;
        }
    }
}
