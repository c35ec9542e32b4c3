using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// Maps feature properties whose mapped element ends with "|T" (colour temperatures).
    /// The value is converted from Kelvin to Mirek and written to the PMW XML element
    /// named by the part of the mapped element before the '|'.
    /// </summary>

    public class MappingType32 : IPropertyMapping
    {
        public string MappingType => "32";
        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            foreach (var featProp in context.FeatureProperties)
            {
                if (featProp.MappedElement != null && featProp.MappedElement.EndsWith("|T"))
                {
                    // CalcLong is given the Kelvin-to-Mirek conversion, so the file receives Mirek
                    // rather than the Kelvin value held in the property.
                    string value = PropertyCalcUtil.CalcLong(featProp, 
                        v => MirekConverter.Kelvin2Mirek(v)); 
                    // cut off the "|T" part to get the XML element name
                    string elementName = featProp.MappedElement.Split('|')[0];
                    // One update is yielded per matching property; properties without a mapped
                    // element or without the "|T" ending produce nothing.
                    yield return new UpdatableProperty()
                    {
                        XmlName = elementName,
                        Value = value
                    };
                }
            }
        }
    }
}
