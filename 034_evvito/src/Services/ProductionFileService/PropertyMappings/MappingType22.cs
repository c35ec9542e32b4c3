/*
 * Maps the astro-dimming feature into Astro-2 XML values, using the shared AstroDimHelper and
 * GeoLocationHelper with four timing slots.
 */
using System.Collections.Generic;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType22 : IPropertyMapping
    {
        public string MappingType => "22";

        /// <summary>
        /// Same sequence as MappingType21, but the mode goes to Control-AstroDimSubMode and the
        /// values are built through context.CreateUpdateableProperty instead of plain initialisers.
        /// </summary>
        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var midnightShiftService = new MidnightShiftService.MidnightShiftService();
            // Default multiplier and divisor, so the mode 0 start time is the virtual midnight
            // minus the first timing, and durations are the raw gaps.
            var astroDim = new AstroDimHelper(midnightShiftService, context, "ast", 4);

            yield return context.CreateUpdateableProperty("Astro-2:Control-AstroDimSubMode", astroDim.Mode.ToString());
            yield return context.CreateUpdateableProperty("Astro-2:DimStartTime", astroDim.DimStartTime);
            yield return context.CreateUpdateableProperty("Astro-2:DimDuration1", astroDim.DimDurations[0]);
            yield return context.CreateUpdateableProperty("Astro-2:DimDuration2", astroDim.DimDurations[1]);
            yield return context.CreateUpdateableProperty("Astro-2:DimDuration3", astroDim.DimDurations[2]);

            var locationHelper = new GeoLocationHelper(context, "ast");
            yield return locationHelper.Latitude;
            yield return locationHelper.Longitude;
            yield return locationHelper.TimeZone;

            yield return astroDim.SwitchOffTime;
        }
    }
}
