using System.Collections.Generic;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// ConstLum-0:AdjustmentLevel0/1/2/3/4/5/6/7/8 -> The last valid pair is continued - so the last one of the table (T1 L0 at T5) is continued
    /// ConstLum-0:AdjustmentTime0/1/2/3/4 -> will be saved as such)
    /// Never changes the values of level <> 0 and does not change or modify time
    /// </summary>
    public static class ClmEndOfTableMapping
    {
        public static IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            string lastLevel = "100";

            // Levels are walked from 1 to 8 in order so that each switched-off time inherits the
            // last level seen before it. The level starts at 100 if clm.t1 is off.
            for (int i = 1; i <= 8; i++)
            {
                var lvlProp = context.GetPropertyOrNull($"clm.l{i}");
                if (context.PropertyIsOff($"clm.t{i}"))
                {
                    yield return context.CreateUpdateableProperty(lvlProp.MappedElement, lastLevel);
                    continue;
                }
                // Only entries whose time is on update the carried level. Off entries are
                // overwritten, and on entries are never emitted.
                lastLevel = lvlProp.ProgrammingValue;
            }
        }
    }
}
