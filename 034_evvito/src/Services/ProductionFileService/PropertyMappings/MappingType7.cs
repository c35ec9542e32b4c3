using System;
using System.Collections.Generic;
using System.Linq;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService.PropertyMappings
{
    /// <summary>
    /// Function handles the TimeX/LevelX properties for multiple Clm-Level functions.
    /// This is a special requirement of the XML format. Each PMW function has its property
    /// tablename and a unique table ending that must be removed to get the xml attribute.
    /// </summary>
    public class MappingType7 : IPropertyMapping
    {
        public string MappingType => "7";

        public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
        {
            long notSet = 255; // value of an unused time/level

            // Usecase Cache manipulates the time/level pairs to follow a step order.
            var stepOrderIndices = new Dictionary<int, int[]>()
            {
                // indexToUse, numIndices in use
                {8, new int[]{0,2,4,7}},
                {7, new int[]{0,2,4,6}},
                {6, new int[]{0,2,4,5}},
                {5, new int[]{0,1,2,4}},
            };

            var instanceProps = GetInstanceProperties(context);
            // Pairs are matched on the last character of the names only, so suffixes above 9 or
            // instance endings can pair unrelated entries. Ordering is by string, meaning
            // "clm.t10" sorts before "clm.t2".
            var mapped = instanceProps
                .Where(x => x.Info.Name.StartsWith("clm.t")) // Take the time
                .SelectMany(time => instanceProps.Where(x => x.Info.Name.StartsWith("clm.l")), // For each pair of time/level
                          (time, level) => new { time, level })
                .Where(b => b.time.Info.Name.Last() == b.level.Info.Name.Last()) // Find matching time/level pair
                .OrderBy(b => b.time.Info.Name) // Sort by element name/index
                .ThenBy(b => b.level.Info.Name)
                .Select(b => new TimeLevelPair(b.time.ProgrammingValue, b.level.ProgrammingValue))
                ;

            var list = mapped.ToList();
            var timeLevelPairCount = list.Count;
            // Padding uses 255/255 pairs so that at least four pairs always exist for the loop
            // below.
            if (timeLevelPairCount < 4)
            {
                // ConstantColour NEEDS 4 timer/level pairs
                list.AddRange(Enumerable.Repeat(new TimeLevelPair(notSet, notSet), 4 - timeLevelPairCount));
            }

            long fillLevel = 100; // Last level used to fill "holes"

            timeLevelPairCount = list.Count;
            int indexToUse = timeLevelPairCount;
            bool validFound = false;
            // indexToUse becomes the first pair with an unset time or level, or the pair count if
            // none is unset. Unset levels are filled from the previous valid level, or 100 if
            // there is none.
            for (int i = 0; i < timeLevelPairCount; i++)
            {
                if (list[i].time == notSet || list[i].level == notSet)
                {
                    if (!validFound)
                    {
                        indexToUse = i;
                        validFound = true;
                    }
                }
                if (list[i].level != notSet)
                {
                    fillLevel = list[i].level;
                }
                else
                {
                    // For example, levels 80, 255, 255 become 80, 80, 80.
                    list[i] = new TimeLevelPair(list[i].time, fillLevel);
                }
            }

            // If the first gap lies at index 5 to 8, fixed source indices are used, for example 7
            // maps to 0, 2, 4, 6. If it lies beyond 8, nothing is emitted.
            if (indexToUse > 4) // CACHE: has its own rule (using absolute indices == last two levels have fixed time)
            {
                if (indexToUse > 8)
                    yield break;

                var indicesToUse = stepOrderIndices[indexToUse];
                for (int i = 1; i <= 4; i++)
                {
                    // This reads from the unpadded, unfilled query and re-runs it, so 255 levels
                    // are not replaced with fill levels here.
                    var pair = mapped.ElementAt(indicesToUse[i - 1]);
                    yield return context.CreateUpdateableProperty($"ConstLum-0:Time{i}", pair.time.ToString());
                    yield return context.CreateUpdateableProperty($"ConstLum-0:AdjustmentLevel{i}", pair.level.ToString());
                }
                yield break;
            }

            for (int i = 1; i <= 4; i++)
            {
                var pair = list[i - 1];
                yield return context.CreateUpdateableProperty($"ConstLum-0:Time{i}", pair.time.ToString());
                yield return context.CreateUpdateableProperty($"ConstLum-0:AdjustmentLevel{i}", pair.level.ToString());
            }
        }

        private IEnumerable<InternalProperty> GetInstanceProperties(MappingContext context)
        {
            // With no instance, every property in the context is used. Otherwise only names ending
            // in "_" plus the instance are kept.
            if (string.IsNullOrEmpty(context.Instance))
            {
                return context.Properties; // e.g. global Sinescan table
            }
            string instanceEnding = "_" + context.Instance;
            return context.Properties.Where(p => p.Info.Name.EndsWith(instanceEnding));
        }
    }

    public class TimeLevelPair
    {
        public long time;
        public long level;

        /// <summary>
        /// long.Parse throws on empty or non-numeric programming values.
        /// </summary>
        public TimeLevelPair(string timeStr, string levelStr)
        {
            this.time = long.Parse(timeStr);
            this.level = long.Parse(levelStr);
        }

        public TimeLevelPair(long timeStr, long levelStr)
        {
            this.time = timeStr;
            this.level = levelStr;
        }
    }
}
