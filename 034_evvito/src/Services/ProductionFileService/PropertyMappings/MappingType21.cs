/*
 * Maps the astro-dimming feature into Astro-1 XML values and holds the helpers that the other
 * astro mappings share. AstroDimHelper reads the mode, the timing slots and the .fe value from the
 * context's PropertyMap and converts the timings through AstroDimTimings. From these it derives a
 * start time and the gaps between consecutive slots. GeoLocationHelper produces latitude,
 * longitude and time-zone values, copying in context.GeoLocation when present. MappingType21
 * combines both and builds the helpers only when its iterator is enumerated.
 */
using System.Collections.Generic;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    internal class AstroDimHelper
    {
        public int Mode { get; }
        public string DimStartTime { get; }
        public string[] DimDurations { get; }
        public UpdatableProperty SwitchOffTime { get; private set; }

        /// <summary>
        /// Expects PropertyMap entries featureName + ".mo", ".t0" through ".t{timingSlots-1}" and
        /// ".fe", and the mode must parse as an int. DimDurations has timingSlots - 1 entries, one
        /// per gap between consecutive timings.
        /// </summary>
        public AstroDimHelper(IMidnightShiftService midnightShiftService, MappingContext context, string featureName,
            int timingSlots, int dimStartTimeMultiplier = 1, int dimDurationDivisor = 1)
        {
            var modeProp = context.PropertyMap[featureName + ".mo"];
            Mode = int.Parse(modeProp.ProgrammingValue);
            DimDurations = new string[timingSlots - 1];

            var timingStrings = new string[timingSlots];
            for (var i = 0; i < timingSlots; i++)
            {
                timingStrings[i] = context.PropertyMap[featureName + $".t{i}"].ProgrammingValue;
            }

            var astroDimTimings = new AstroDimTimings(modeProp.ProgrammingValue, timingStrings);

            var timings = astroDimTimings.Timings;
            // Modes other than 0, 1 and 2 leave DimStartTime and DimDurations[0] null; the later
            // loop still fills the remaining gaps.
            switch (Mode)
            {
                case 0:
                    // Mode 0 counts back from the virtual midnight: with no location and
                    // timings[0] = 1380 this gives 1440 - 1380 = 60, or -60 when MappingType23
                    // passes a multiplier of -1.
                    DimStartTime =
                        ((GetVirtualMidnight(midnightShiftService, context.GeoLocation) - timings[0]) *
                         dimStartTimeMultiplier).ToString();
                    DimDurations[0] = ((timings[1] - timings[0]) / dimDurationDivisor).ToString();
                    break;

                case 1:
                    // Mode 1 uses the first timing directly: timings 10, 70, 130, 190 give start
                    // "10" and durations "60", "60", "60".
                    DimStartTime = timings[0].ToString();
                    DimDurations[0] = ((timings[1] - timings[0]) / dimDurationDivisor).ToString();
                    break;

                case 2:
                    // Mode 2 uses a fixed start and takes the first duration from timings[1]
                    // alone, without subtracting timings[0].
                    DimStartTime = "120";
                    DimDurations[0] = (timings[1] / dimDurationDivisor).ToString();
                    break;
            }

            // Starts at 1 because the mode switch above has already set the first gap.
            for (var i = 1; i < timingSlots - 1; i++)
            {
                DimDurations[i] = ((timings[i + 1] - timings[i]) / dimDurationDivisor).ToString();
            }

            // Any positive mode discards the configured value and forces 255.
            var switchOffTime = context.GetPropertyValueAsLongOrDefault(featureName + ".fe", 255);
            if (Mode > 0)
            {
                switchOffTime = 255;
            }

            SwitchOffTime = context.CreateUpdateableProperty(context.PropertyMap[featureName + ".fe"].MappedElement,
                switchOffTime.ToString());
        }

        /// <summary>
        /// Without a location the base value 1440 is used unshifted; otherwise the midnight shift
        /// for the time zone and coordinates is added to it.
        /// </summary>
        private int GetVirtualMidnight(IMidnightShiftService midnightShiftService, Models.GeoLocation geoLocation)
        {
            if (geoLocation == null)
            {
                return 1440;
            }
            return 1440 + midnightShiftService.CalculateMidnightShift(geoLocation.TimeZone, geoLocation.Latitude,
                geoLocation.Longitude);
        }
    }

    public class GeoLocationHelper
    {
        public UpdatableProperty Latitude { get; private set; }
        public UpdatableProperty Longitude { get; private set; }
        public UpdatableProperty TimeZone { get; private set; }

        /// <summary>
        /// Tolerates a missing context.GeoLocation, like AstroDimHelper; the imported values are
        /// then kept.
        /// </summary>
        public GeoLocationHelper(MappingContext context, string featureName)
        {
            // Requires featureName + ".la", ".lo" and ".ts" in PropertyMap; each location value is
            // written into the property's Value before the updatable property is built from its
            // ProgrammingValue.
            var latitude = context.PropertyMap[featureName + ".la"];
            if (context.GeoLocation != null)
            {
                latitude.Value = context.GeoLocation.Latitude.ToString();
            }
            Latitude = context.CreateUpdateableProperty(latitude.MappedElement, latitude.ProgrammingValue);

            var longitude = context.PropertyMap[featureName + ".lo"];
            if (context.GeoLocation != null)
            {
                longitude.Value = context.GeoLocation.Longitude.ToString();
            }
            Longitude = context.CreateUpdateableProperty(longitude.MappedElement, longitude.ProgrammingValue);

            var timeZone = context.PropertyMap[featureName + ".ts"];
            if (context.GeoLocation != null)
            {
                timeZone.Value = context.GeoLocation.TimeZone.ToString();
            }
            TimeZone = context.CreateUpdateableProperty(timeZone.MappedElement, timeZone.ProgrammingValue);
        }
    }

    public class MappingType21 : IPropertyMapping
    {
        public string MappingType => "21";

        /// <summary>
        /// Yields in a fixed order: mode, start time, three durations, location, then switch-off
        /// time. A new MidnightShiftService is created on each call.
        /// </summary>
        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var midnightShiftService = new MidnightShiftService.MidnightShiftService();
            var astroDim = new AstroDimHelper(midnightShiftService, context, "ast", 4);

            yield return new UpdatableProperty { XmlName = "Astro-1:Control-TimingRef", Value = astroDim.Mode.ToString() };
            yield return new UpdatableProperty { XmlName = "Astro-1:DimStartTime", Value = astroDim.DimStartTime };
            yield return new UpdatableProperty { XmlName = "Astro-1:DimDuration1", Value = astroDim.DimDurations[0] };
            yield return new UpdatableProperty { XmlName = "Astro-1:DimDuration2", Value = astroDim.DimDurations[1] };
            yield return new UpdatableProperty { XmlName = "Astro-1:DimDuration3", Value = astroDim.DimDurations[2] };

            var locationHelper = new GeoLocationHelper(context, "ast");
            yield return locationHelper.Latitude;
            yield return locationHelper.Longitude;
            yield return locationHelper.TimeZone;

            yield return astroDim.SwitchOffTime;
        }
    }
}
