/*
 * Maps the tunable-white astro feature "asttw" to Astro-3 XML values. It uses nine timing slots
 * and therefore eight durations, which are written as DimDuration2 through DimDuration9. It also
 * converts the colour-temperature properties to mirek and appends the location and switch-off
 * values.
 */
using System;
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    public class MappingType34 : IPropertyMapping
    {
        public string MappingType => "34";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            var midnightShiftService = new MidnightShiftService.MidnightShiftService();
            var astroDim = new AstroDimHelper(midnightShiftService, context, "asttw", 9);
            yield return context.CreateUpdateableProperty("Astro-3:Control-AstroDimSubMode", astroDim.Mode.ToString());
            yield return context.CreateUpdateableProperty("Astro-3:DimStartTime", astroDim.DimStartTime);

            for (var i = 0; i < 8; i++)
            {
                yield return context.CreateUpdateableProperty($"Astro-3:DimDuration{i + 2}", astroDim.DimDurations[i]);
            }

            for (var i = 1; i <= 10; i++)
            {
                // Ten colour entries, asttw.col1 to asttw.col10, are emitted, followed by
                // asttw.ci; an entry whose mapped element does not end in "|T" comes out as a null
                // item in the sequence.
                yield return MapColorProperty(context.PropertyMap[$"asttw.col{i}"]);
            }

            yield return MapColorProperty(context.PropertyMap["asttw.ci"]);

            var locationHelper = new GeoLocationHelper(context, "asttw");
            yield return locationHelper.Latitude;
            yield return locationHelper.Longitude;
            yield return locationHelper.TimeZone;

            yield return astroDim.SwitchOffTime;
        }

        /// <summary>
        /// The element name is the text before the first '|', so "X|T" maps to "X"; the Kelvin
        /// value is converted to mirek through PropertyCalcUtil.CalcLong.
        /// </summary>
        private UpdatableProperty MapColorProperty(InternalProperty color)
        {
            if (color.MappedElement != null && color.MappedElement.EndsWith("|T"))
            {
                var mirek = PropertyCalcUtil.CalcLong(color, (v) => MirekConverter.Kelvin2Mirek(v));
                var xmlName = color.MappedElement.Split('|')[0];
                return new UpdatableProperty {XmlName = xmlName, Value = mirek};
            }

            return null;
        }
    }
}
