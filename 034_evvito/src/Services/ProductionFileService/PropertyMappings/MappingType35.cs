/*
 * Maps the four-slot "ast" feature onto the Astro-3 layout, filling DimDuration2 to DimDuration4
 * from the three computed gaps and padding the remaining slots.
 */
using System.Collections.Generic;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType35 : IPropertyMapping
    {
        public string MappingType => "35";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var midnightShiftService = new MidnightShiftService.MidnightShiftService();
            // The explicit 1 equals the default multiplier, and no divisor is given, so durations
            // are not divided.
            var astroDim = new AstroDimHelper(midnightShiftService, context, "ast", 4, 1);
            yield return context.CreateUpdateableProperty("Astro-3:Control-AstroDimSubMode", astroDim.Mode.ToString());
            yield return context.CreateUpdateableProperty("Astro-3:DimStartTime", astroDim.DimStartTime);

            yield return context.CreateUpdateableProperty("Astro-3:DimDuration2", astroDim.DimDurations[0]);
            yield return context.CreateUpdateableProperty("Astro-3:DimDuration3", astroDim.DimDurations[1]);
            yield return context.CreateUpdateableProperty("Astro-3:DimDuration4", astroDim.DimDurations[2]);


            // Slots 5 to 9 all get a zero duration and share one level, taken from ast.l4 or the
            // default "0".
            var inBetweenDimLvl = context.GetPropertyValueAsStringOrDefault("ast.l4", "0");
            for (var i = 5; i <= 9; i++) // 5,6,7,8,9
            {
                yield return context.CreateUpdateableProperty($"Astro-3:DimDuration{i}", "0");
                yield return context.CreateUpdateableProperty($"Astro-3:DimLevel{i}", inBetweenDimLvl);
            }

            var locationHelper = new GeoLocationHelper(context, "ast");
            yield return locationHelper.Latitude;
            yield return locationHelper.Longitude;
            yield return locationHelper.TimeZone;

            yield return astroDim.SwitchOffTime;
        }
    }
}
