/*
 * Converts six D8 colour-temperature properties from Kelvin to Mirek and yields one update for
 * each. Entries of two parallel arrays are paired by index to get each target attribute name.
 */
using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// D8 pcc/pwc/cc/wc
    /// Default = factory default
    /// </summary>
    public class MappingType27 : IPropertyMapping
    {
        public string MappingType => "27";
        /// <summary>
        /// Must keep the same length and order as mapNames. The loop runs over this array's length,
        /// and entry i here is written to attribute mapNames[i].
        /// </summary>
        string[] props2Map = new string[]
        {
            "d8.pcc","d8.pwc","d8.cc","d8.wc", "d8.sfc", "d8.poc"
        };
        string[] mapNames = new string[]
        {
            "CtPhysCoolest","CtPhysWarmest","CtCoolest","CtWarmest", "SysFailureColour", "PowerOnColour"
        };
                
        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            // Example: i = 4 reads d8.sfc and writes the converted value to SysFailureColour.
            for (int i = 0; i < props2Map.Length; i++)
            {
                var prop = context.PropertyMap[props2Map[i]];
                string value = PropertyCalcUtil.CalcLong(prop, 
                    v => MirekConverter.Kelvin2Mirek(v));
                yield return new UpdatableProperty()
                {
                    XmlName = mapNames[i],
                    Value = value
                };
            }
        }
    }
}
