/*
 * Converts the four colour-temperature properties dw.c0 to dw.c3 from Kelvin to Mirek through
 * PropertyCalcUtil.CalcLong. They are yielded in order as D2W-0:CCTLevel0 to CCTLevel3, one update
 * per property.
 */
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// D2W-1 / D2W-2 / D2W-3 (Multichip dw.c0 ... dw.c3)
    /// </summary>
    public class MappingType26 : IPropertyMapping
    {
        public string MappingType => "26";
        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            // The method is an iterator, so this lookup runs only when enumeration reaches it; a
            // consumer that stops after the first update never reads the later properties.
            var prop = context.PropertyMap["dw.c0"];
            string value = PropertyCalcUtil.CalcLong(prop, 
                v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "D2W-0:CCTLevel0",
                Value = value
            };

            // The prop and value variables are reused for each channel. Only the property key and
            // the target attribute name differ between the four blocks, so a new channel needs
            // both changed together.
            prop = context.PropertyMap["dw.c1"];
            value = PropertyCalcUtil.CalcLong(prop, 
                v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "D2W-0:CCTLevel1",
                Value = value
            };

            prop = context.PropertyMap["dw.c2"];
            value = PropertyCalcUtil.CalcLong(prop, 
                v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "D2W-0:CCTLevel2",
                Value = value
            };

            prop = context.PropertyMap["dw.c3"];
            value = PropertyCalcUtil.CalcLong(prop, 
                v => MirekConverter.Kelvin2Mirek(v));
            yield return new UpdatableProperty()
            {
                XmlName = "D2W-0:CCTLevel3",
                Value = value
            };
        }
    }
}
