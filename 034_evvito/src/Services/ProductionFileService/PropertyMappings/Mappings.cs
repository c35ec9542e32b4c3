/*
 * Turns named properties and constants from a MappingContext into lists of UpdatableProperty
 * entries, each an XML name with a string value. Each class implements IPropertyMapping, names
 * itself with its MappingType string, and produces its entries in MappingFunc. Every MappingFunc
 * except MappingType8's is an iterator, so its lookups and parsing run, and any exception they
 * throw surfaces, only when the caller enumerates the result. MappingType8 is the most involved.
 * It resamples a time/level curve onto fixed steps, remaps the levels through a table and packs
 * them into nibble-based CLO values.
 */
using System.Runtime.CompilerServices;
using evvito.Models;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;

namespace evvito.Services.ProductionFileService.PropertyMappings;

/// <summary>
/// Converts the clm.* curve settings into eight CLO entries and one CLO-Adjust entry. MappingFunc
/// is not an iterator here, so the curve is read, resampled and remapped at once through the ToList
/// calls, before GenerateMappings is returned.
/// </summary>
public class MappingType8 : IPropertyMapping
{
    public string MappingType => "8";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var clm_en = context.GetPropertyOrNull("clm.en");
        // A programming value of "0" skips the curve and returns the fixed default set. Any other
        // value runs the full pipeline.
        if(clm_en.ProgrammingValue == "0")
            return DefautMapping();

        // The order of steps matters. Resampling produces interpolated levels that
        // AdjustedLevelPairs can index only if they lie in 51..98. GenerateMappings relies on the
        // eight pairs that MapToFixedTimeBase returns.
        var timeLevelPairs = GetTimeLevelPairs(context).ToList();
        var mappedTimeLevelPairs = MapToFixedTimeBase(timeLevelPairs).ToList();
        var adjustedLevelPairs = AdjustedLevelPairs(mappedTimeLevelPairs).ToList();

        return GenerateMappings(adjustedLevelPairs);
    }

    /// <summary>
    /// Fixed values used when the curve is disabled. Here CLO-Adjust comes first, whereas
    /// GenerateMappings yields it last.
    /// </summary>
    private IEnumerable<UpdatableProperty> DefautMapping() 
    {
        yield return new() {
            XmlName = $"NFC3:CLO-Adjust",
            Value = "65535"
        };

        yield return new() {
            XmlName = $"NFC3:CLO1",
            Value = "240"
        };

        yield return new() {
            XmlName = $"NFC3:CLO2",
            Value = "241"
        };

        yield return new() {
            XmlName = $"NFC3:CLO3",
            Value = "242"
        };

        yield return new() {
            XmlName = $"NFC3:CLO4",
            Value = "243"
        };

        yield return new() {
            XmlName = $"NFC3:CLO5",
            Value = "244"
        };

        yield return new() {
            XmlName = $"NFC3:CLO6",
            Value = "245"
        };

        yield return new() {
            XmlName = $"NFC3:CLO7",
            Value = "246"
        };

        yield return new() {
            XmlName = $"NFC3:CLO8",
            Value = "247"
        };
    }

    /// <summary>
    /// Yields CLO1 to CLO8 from the pairs in list order, then CLO-Adjust. Indexes 0 to 7 are read
    /// directly, so the list needs at least eight pairs.
    /// </summary>
    private IEnumerable<UpdatableProperty> GenerateMappings(IEnumerable<TimeLevelPair> adjustedLevelPairs)
    {
        var i = 1;
        var pairList = adjustedLevelPairs.ToList();
        foreach (var pair in pairList)
        {
            var value = GetCloValue(pair);

            yield return new() {
                XmlName = $"NFC3:CLO{i++}",
                Value = value
            };
        }

        ushort adjustValues = 0;

        // Each CLO byte keeps only four level bits. Bits 4 and 5 of pair k's level (mask 0b110000)
        // are therefore moved to bits 2k and 2k+1 of this 16-bit value. Example: level 40
        // (0b101000) in pair 0 puts 0b10 in bits 0-1, and the same level in pair 3 puts it in bits
        // 6-7.
        var pair7_bit64 = (ushort)(pairList[7].level & 0b110000) << 10;

        var pair6_bit64 = (ushort)(pairList[6].level & 0b110000) << 8;
        var pair5_bit64 = (ushort)(pairList[5].level & 0b110000) << 6;
        var pair4_bit64 = (ushort)(pairList[4].level & 0b110000) << 4;
        var pair3_bit64 = (ushort)(pairList[3].level & 0b110000) << 2;

        var pair2_bit64 = (ushort)(pairList[2].level & 0b110000);
        var pair1_bit64 = (ushort)(pairList[1].level & 0b110000) >> 2;
        var pair0_bit64 = (ushort)(pairList[0].level & 0b110000) >> 4;

        // The shifted parts occupy disjoint bit pairs, so adding them is the same as OR-ing them,
        // and the total is at most 65535.
        adjustValues = (ushort)(pair7_bit64 + pair6_bit64 + pair5_bit64 + pair4_bit64 + pair3_bit64 + pair2_bit64 + pair1_bit64 + pair0_bit64); ;

        yield return new() {
            XmlName = $"NFC3:CLO-Adjust",
            Value = adjustValues.ToString()
        };
    }

    /// <summary>
    /// Puts the low four bits of the level in the high nibble and the low four bits of the time in
    /// the low nibble. The byte cast drops level bits 4 and 5, which GenerateMappings stores in
    /// CLO-Adjust. Example: level 40 and time 3 give 643, truncated to 131.
    /// </summary>
    private string GetCloValue(TimeLevelPair pair)
    {
        int value = (byte)((pair.level << 4) + (pair.time & 0b1111));

        return value.ToString();
    }

    /// <summary>
    /// Replaces each level with adjustedLevels[level - 51], so only levels 51 to 98 fit the
    /// 48-entry table. The table skips values such as 4, 9 and 13. Example: level 51 becomes 1 and
    /// level 54 becomes 5. The pair itself is modified and yielded again.
    /// </summary>
    private IEnumerable<TimeLevelPair> AdjustedLevelPairs(IEnumerable<TimeLevelPair> mappedPairs)
    {
        int[] adjustedLevels = new[] {
            1,2,3,
            5,6,7,8,
            10,11,12,
            14,15,16,17,
            19,20,21,
            23,24,25,26,
            28,29,30,31,
            33,34,35,
            37,38,39,40,
            42,43,44,
            46,47,48,49,
            51,52,53,
            55,56,57,58,
            60,61,62,63
        };

        foreach (var pair in mappedPairs)
        {
            var i = pair.level - 51;
            pair.level = adjustedLevels[i];
            yield return pair;
        }
    }

    /// <summary>
    /// Resamples the source curve and returns exactly eight pairs: the first source pair unchanged,
    /// then one pair for each sample step whose segment index has advanced, then padding up to
    /// eight. An empty source list throws at list[0].
    /// </summary>
    private IEnumerable<TimeLevelPair> MapToFixedTimeBase(IEnumerable<TimeLevelPair> timeLevelPairs)
    {
        var list = timeLevelPairs.ToList();
        yield return list[0];

        int lastIndex = 0;
        var target_index = 0;
        var level = list[0].level;

        // Sample i is taken at time Math.Round(i * 8.192), which gives 8, 16, 25, 33 and so on up
        // to 123 for i = 1..15. The pair stores the step number i, not that time.
        for (int i = 1; i < 16; i++)
        {
            (level, var index) = GetLevelAndIndex(list, Math.Round(i * 8.192));

            // The index is that of the source point ending the segment the sample fell into.
            // Samples 8 and 16 that both fall before source point 1 therefore emit only step 1.
            if (index > lastIndex)
            {
                //Nur, wenn der aktuelle Wert sich zum letztern Wert geändert hat, wird der Wert als Ergebnis zurück gegeben,
                //dadurch steht max das 8. Element im Ergebnis.

                target_index++;
                lastIndex = index;

                yield return new((long)i, level);
            }
            // Index 7 or 8 means the last segment or the end of the curve has been reached. The
            // index rises by at least one per emitted pair, so at most seven pairs follow the
            // first.
            if (lastIndex >= 7)
            {
                break;
            }
        }

        //Sollte noch nicht alle Werte übergeben wurden sein, (level 15)
        if (target_index < 7)
        {
            // Fills the remaining slots with step 15 and the level from the most recent lookup,
            // which may come from a sample that was not emitted.
            for (int i = target_index; i < 7; i++)
            {
               yield return new(15, level); 
            }
        }
    }

    /// <summary>
    /// Walks the source points in order. It linearly interpolates the level at targetTime between
    /// the previous point and the first point whose time is at least targetTime, and returns that
    /// point's index. A time or level of 255 ends the curve. In that case, and when targetTime lies
    /// beyond point 7, the last level reached is returned with index 8. Example: points (0, 50) and
    /// (20, 70) at time 8 give 50 + 8/20 * 20 = 58, with index 1.
    /// </summary>
    private (long level, int index) GetLevelAndIndex(List<TimeLevelPair> source, double targetTime)
    {
        var start = source[0];
        // A non-positive time returns the first level with index 0, which can never pass the
        // caller's index > lastIndex test.
        if (targetTime <= 0)
        {
            return new(start.level, 0);
        }

        for (int i = 1; i < 8; i++)
        {
            if (source[i].time == 255 || source[i].level == 255)
            {
                //Ende der Kenlinie erreicht.
                return new(start.level, 8);
            }

            if (targetTime <= source[i].time)
            {
                var level = (targetTime - start.time) / (source[i].time - start.time) * (source[i].level - start.level) + start.level;
                return new(
                    (long)Math.Round(level),
                    i
                );
            }

            start = source[i];
        }

        return new(start.level, 8);
    }

    /// <summary>
    /// Pairs every clm.t* property with each clm.l* property whose name ends in the same character,
    /// for example clm.t3 with clm.l3. The results are ordered by time name, then level name. Both
    /// programming value strings are handed to TimeLevelPair.
    /// </summary>
    private static IEnumerable<TimeLevelPair> GetTimeLevelPairs(MappingContext context)
    {
        var (properties, constants, switches) = context;

        var timeLevelPairs =
            from time in properties.Where(x => x.Info.Name.StartsWith("clm.t"))
            from level in properties.Where(x => x.Info.Name.StartsWith("clm.l"))
            select new { time, level };

        var r = from b in timeLevelPairs
                where b.time.Info.Name.Last() == b.level.Info.Name.Last()
                orderby b.time.Info.Name, b.level.Info.Name
                select new TimeLevelPair(b.time.ProgrammingValue, b.level.ProgrammingValue);

        return r;
    }
}

/// <summary>
/// Output depends on the LEDSetVersion constant. Version 2 writes an inverted cur.en as
/// LEDsetEnable plus LEDsetProtDisable = 0. Version 1 and any other value write nothing.
/// </summary>
public class MappingType1 : IPropertyMapping
{
    public string MappingType => "1";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];
        // Single throws when the constant is missing or listed twice. Because this is an iterator,
        // that exception appears on enumeration, not when MappingFunc is called.
        var constant = context.Constants.Single(x => x.Name == "LEDSetVersion");

        // Only "1" maps to "0". Every other value, including "0", maps to "1".
        var own_cur_en = cur_en.ProgrammingValue == "1" ? "0" : "1";

        if (constant.Value == "1")
        {
            //Für version 1 , LEDSetEnable muss nichts gemacht werden.
            yield break;
        }
        if (constant.Value == "2")
        {
            yield return new()
            {
                XmlName = "OTConfig-0:Command-LEDsetEnable",
                Value = own_cur_en
            };

            yield return new()
            {
                XmlName = "OTConfig-0:Command-LEDsetProtDisable",
                Value = "0"
            };
        }
    }
}

/// <summary>
/// Writes the inverted cur.en to both the LEDset2 protection and interface settings of OTConfig-1.
/// It reads cur.en through the PropertyMap indexer with no default.
/// </summary>
public class MappigType2 : IPropertyMapping
{
    public string MappingType => "2";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];
        var not_cur_en = cur_en.ProgrammingValue == "1" ? "0" : "1";

        yield return new()
        {
            XmlName = "OTConfig-1:ModeSetting-EnableLEDset2Protection",
            Value = not_cur_en
        };

        yield return new()
        {
            XmlName = "OTConfig-1:ModeSetting-EnableLEDset2Interface",
            Value = not_cur_en
        };
    }
}

/// <summary>
/// Same as MappigType2, but for OTConfig-2.
/// </summary>
public class MappigType3 : IPropertyMapping
{
    public string MappingType => "3";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];
        var not_cur_en = cur_en.ProgrammingValue == "1" ? "0" : "1";

        yield return new()
        {
            XmlName = $"OTConfig-2:ModeSetting-EnableLEDset2Protection",
            Value = not_cur_en
        };

        yield return new()
        {
            XmlName = $"OTConfig-2:ModeSetting-EnableLEDset2Interface",
            Value = not_cur_en
        };
    }
}

/// <summary>
/// Same pair of settings for OTConfig-3. Here cur.en is read through PropertyIsTrueOrDefault with
/// false as the default, so the boolean that call returns decides the value instead of a string
/// comparison.
/// </summary>
public class MappigType4 : IPropertyMapping
{
    public string MappingType => "4";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var enable_cur = context.PropertyIsTrueOrDefault("cur.en", false);
        var not_cur_en = enable_cur ? "0" : "1";

        yield return context.CreateUpdateableProperty($"OTConfig-3:ModeSetting-EnableLEDset2Protection", not_cur_en);
        yield return context.CreateUpdateableProperty($"OTConfig-3:ModeSetting-EnableLEDset2Interface", not_cur_en);
    }
}

/// <summary>
/// Writes the inverted enable flag and a PWM pulse width for output 0. The tf.set tuning factor is
/// in percent, and 100 is passed as its default, which leaves the width unscaled.
/// </summary>
public class MappigType5 : IPropertyMapping
{
    public string MappingType => "5";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];
        
        var own_cur_en = cur_en.ProgrammingValue == "1" ? "0" : "1";

        yield return new()
        {
            XmlName = $"PwmConfig-0:EnableLEDset",
            Value = own_cur_en
        };

        var tuningFactor = context.GetPropertyValueAsLongOrDefault("tf.set", 100);

        var pwmPulseWith = CalcPwmPulsWith(context.PropertyMap["cur.0"], tuningFactor);
        yield return new()
        {
            XmlName = $"PwmOut-0:PwmPulsWidth",
            Value = pwmPulseWith.ToString()
        };
    }

    /// <summary>
    /// Scales 5000 by the cur.0 value relative to its scale maximum and by the tuning percent. The
    /// result is kept no lower than the same scaling of the scale minimum, then 0x8000 is added.
    /// Example: value 350, min 100, max 700 and tuning 100 give max(2500, 714) + 32768 = 35268.
    /// </summary>
    private long CalcPwmPulsWith(InternalProperty current, long tuningFactor)
    {
        // Int64.Parse throws on a programming value that is not an integer.
        var curValue = Int64.Parse(current.ProgrammingValue);
        var scaleContext = current.ScaleValue;
        var minValue = scaleContext.Min;
        var maxValue = scaleContext.Max;

        var maxDim = (long)Math.Round((5000 * ((double)curValue / maxValue) * (tuningFactor / 100.0)));
        var minDim = (long)Math.Round((5000 * ((double)minValue / maxValue)));

        return Math.Max(maxDim, minDim) + 0x8000;
    }
}

/// <summary>
/// Same outputs as MappigType5, but the pulse width scales the NominalPwmCycle constant, with 1024
/// passed as its default, and has no 0x8000 offset.
/// </summary>
public class MappigType33 : IPropertyMapping
{
    public string MappingType => "33";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];

        var own_cur_en = cur_en.ProgrammingValue == "1" ? "0" : "1";

        yield return new()
        {
            XmlName = $"PwmConfig-0:EnableLEDset",
            Value = own_cur_en
        };

        var tuningFactor = context.GetPropertyValueAsLongOrDefault("tf.set", 100);
        var dutyCycleCounter = context.GetConstantAsIntOrDefault("NominalPwmCycle",1024);

        var pwmPulseWith = CalcPwmPulsWith(context.PropertyMap["cur.0"], tuningFactor, dutyCycleCounter);
        yield return new()
        {
            XmlName = $"PwmOut-0:PwmPulsWidth",
            Value = pwmPulseWith.ToString()
        };
    }

    /// <summary>
    /// Example: value 350, min 100, max 700, tuning 80 and cycle 1024 give max(round(409.6),
    /// round(146.3)) = 410.
    /// </summary>
    private long CalcPwmPulsWith(InternalProperty current, long tuningFactor, double dutyCycleCounter)
    {
        var curValue = Int64.Parse(current.ProgrammingValue);
        var scaleContext = current.ScaleValue;
        var minValue = scaleContext.Min;
        var maxValue = scaleContext.Max;

        var maxDim = (long)Math.Round((dutyCycleCounter * ((double)curValue / maxValue) * (tuningFactor / 100.0)));
        var minDim = (long)Math.Round(dutyCycleCounter * ((double)minValue / maxValue));

        return Math.Max(maxDim, minDim);
    }
}

/// <summary>
/// Writes one flag for OpsCur-0, computed by CalcBool on cur.en with a negating function.
/// </summary>
public class MappigType6 : IPropertyMapping
{
    public string MappingType => "6";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_en = context.PropertyMap["cur.en"];
        var protectionCurrent = cur_en.CalcBool(b => !b);

        yield return new()
        {
            XmlName = $"OpsCur-0:EnableLEDSetMode",
            Value = protectionCurrent
        };
    }
}

/// <summary>
/// Writes the cur.0 programming value unchanged as Current and derives PWM-Cycle from it.
/// </summary>
public class MappigType24 : IPropertyMapping
{
    public string MappingType => "24";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var cur_set = context.PropertyMap["cur.0"];

        yield return new()
        {
            XmlName = $"NFC3:Current",
            Value = cur_set.ProgrammingValue
        };

        var nominalPwmCycle = context.GetConstantAsInt("NominalPwmCycle");
        var maxCur = (int)cur_set.ScaleValue.Max;

        // Maps the value from 0..scale maximum onto 0..NominalPwmCycle and rounds it. Example: 350
        // of 700 with a cycle of 1024 gives 512. GetConstantAsInt is called without a default
        // here, unlike in MappigType33.
        var pwmValue = cur_set.CalcLong(c => (long)Math.Round((double)c * (double)nominalPwmCycle / maxCur));
        yield return new()
        {
            XmlName = $"NFC3:PWM-Cycle",
            Value = pwmValue
        };
    }
}

/// <summary>
/// Writes address, group and scene entries from the dadr.* properties.
/// </summary>
public class MappingType30 : IPropertyMapping
{
    public string MappingType => "30";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var dallEnabled = context.GetPropertyOrNull("dadr.en");
        //Ist nicht aktiv, deshalb alles löschen, damit keine Adresse gespeichert wird.
        if (!context.PropertyIsTrueOrDefault("dadr.en", false))
        {
            // In this branch, which false as the passed default also reaches, Address is set to
            // 255. LowGroup, HighGroup and all 16 scene entries get the $DELETE$ marker.
            yield return context.CreateUpdateableProperty("Address", "255");
            yield return context.CreateUpdateableProperty("LowGroup", "$DELETE$");
            yield return context.CreateUpdateableProperty("HighGroup", "$DELETE$");
            for (int i = 0; i < 16; i++)
            {
                yield return context.CreateUpdateableProperty($"Scene{i}", "$DELETE$");
            }
        }
        else
        {
            // Splits the group value into two bytes. Example: 261 (0x0105) gives LowGroup 5 and
            // HighGroup 1. Address is not written in this branch.
            var group = context.GetPropertyValueAsLongOrDefault("dadr.grp", 0);
            yield return context.CreateUpdateableProperty("LowGroup", (group & 0xff).ToString());
            yield return context.CreateUpdateableProperty("HighGroup", ((group >> 8) & 0xff).ToString());

            // Scenes are read as a hex string, two characters for each of 16 scenes. A short
            // string is padded with F, so missing scenes become 255, and characters after the 32nd
            // are ignored. Example: "0A" at the start gives Scene0 = 10. Convert.ToByte throws on
            // characters that are not hex.
            var scenes = context.GetPropertyValueAsStringOrDefault("dadr.sz", "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF");
            if (scenes.Length < (16 * 2))
            {
                scenes = scenes.PadRight((16 * 2), 'F');
            }
            for (int i = 0; i < 16; i++)
            {
                var hexValue = scenes.Substring(i * 2, 2);
                var value = Convert.ToByte(hexValue, 16);
                yield return context.CreateUpdateableProperty($"Scene{i}", value.ToString());
            }
        }
    }
}

/// <summary>
/// Splits da.ef into the extended fade base and multiplier, and turns da.ft into FadeTime or
/// FastFadeTime. Each part runs only when its property is present.
/// </summary>
public class MappingType10 : IPropertyMapping
{
    public string MappingType => "10";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var da_ef = context.GetPropertyOrNull("da.ef");
        if (da_ef != null)
        {
            // The base is bits 0-3 and the multiplier is bits 4-6. Example: 53 (0b0110101) gives
            // base 5 and multiplier 3.
            var value = da_ef.CalcLong(v => v & 15);
            yield return context.CreateUpdateableProperty("ExtendedFadeTimeBase", value);

            value = da_ef.CalcLong(v => (v & 0b1110000) / 16);
            yield return context.CreateUpdateableProperty("ExtendedFadeTimeMultiplier", value);
        }

        var da_ft = context.GetPropertyOrNull("da.ft");

        if (da_ft != null)
        {
            // One of the two fade entries carries the value and the other is 0. Example: 12 gives
            // FastFadeTime 12, and 30 gives FadeTime 3.
            if (da_ft.CheckLong(v => v == 0))
            {
                yield return context.CreateUpdateableProperty("FadeTime", "0");
                yield return context.CreateUpdateableProperty("FastFadeTime", "0");
            }
            //255 im TUI wird zu 28 im Device,
            //alle Werte über 28 sind Fade Time
            //bis 27 sind Fast FadeTimes
            else if (da_ft.CheckLong(v => v < 28))
            {
                yield return context.CreateUpdateableProperty("FadeTime", "0");
                yield return context.CreateUpdateableProperty("FastFadeTime", da_ft.ProgrammingValue);
            }
            else
            {
                var value = da_ft.CalcLong(v => (v - 27));
                yield return context.CreateUpdateableProperty("FadeTime", value);
                yield return context.CreateUpdateableProperty("FastFadeTime", "0");
            }
        }
    }
}

/// <summary>
/// Writes PermanentThermalShutdown as 0 when dgps.en parses to zero and as 41 for any other number.
/// Single throws if dgps.en is missing or duplicated, and decimal.Parse throws on text that is not
/// numeric.
/// </summary>
public class MappingType31 : IPropertyMapping
{
    public string MappingType => "31";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var (properties, constants, switches) = context;

        var dgps = properties.Single(x => x.Info.Name == "dgps.en");

        var dgps_en = decimal.Parse(dgps.ProgrammingValue);
        if (dgps_en == 0)
        {
            yield return new() {
                XmlName = $"DG-0:Enable-PermanentThermalShutdown",
                Value = "0"
            };
        }
        else
        {
            yield return new() {
                XmlName = $"DG-0:Enable-PermanentThermalShutdown",
                Value = "41"
            };
        }
    }
}

/// <summary>
/// Writes DG-0:Enable as 0 or 3 from dg.en. Then, only when dg.pd exists, it writes the derating
/// level in tenths of a percent of the scale maximum.
/// </summary>
public class MappingType17 : IPropertyMapping
{
    public string MappingType => "17";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var (properties, constants, switches) = context;

        var dg = properties.Single(x => x.Info.Name == "dg.en");

        var dg_en = decimal.Parse(dg.ProgrammingValue);
        if (dg_en == 0)
        {
            yield return new() {
                XmlName = $"DG-0:Enable",
                Value = "0"
            };
        }
        else
        {
            yield return new() {
                XmlName = $"DG-0:Enable",
                Value = "3"
            };
        }

        var dg_pd = properties.SingleOrDefault(x => x.Info.Name == "dg.pd");
        if (dg_pd != null)
        {
            var curValue = decimal.Parse(dg_pd.ProgrammingValue);
            var maxValue = dg_pd.ScaleValue.Max;
            //device hat einne bereich von 50% , 90%
            var percentValue = (curValue / maxValue) * 100;
            //auf erste stelle hinter komma runden
            var roundedValue = (int)Math.Round(percentValue / 0.1m);
            // Example: 75 of a maximum of 100 is 75 percent and is written as 750. Math.Round on
            // decimal rounds midpoints to the even neighbour.
            yield return new() {
                XmlName = $"DG-0:PowerDeratingLevel",
                Value = roundedValue.ToString()
            };
        }
    }
}

/// <summary>
/// Writes 255 when em.en is "0" and otherwise writes em.set as given. Both defaults are "x", so a
/// missing em.en takes the second branch and a missing em.set writes "x".
/// </summary>
public class MappingType16 : IPropertyMapping
{
    public string MappingType => "16";
    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        var enabled = context.GetPropertyValueAsStringOrDefault("em.en", "x");
        var value = context.GetPropertyValueAsStringOrDefault("em.set", "x");

        if (enabled == "0")
        {
            yield return context.CreateUpdateableProperty("Emergency-0:DCLightLevel", "255");
        }
        else
        {
            yield return context.CreateUpdateableProperty("Emergency-0:DCLightLevel", value);
        }
    }
}

/// <summary>
/// Writes NFC3:OpsTime only when ops.en is true. Otherwise the result is empty.
/// </summary>
public class MappingType25 : IPropertyMapping
{
    public string MappingType => "25";

    public IEnumerable<UpdatableProperty> MappingFunc(MappingContext context)
    {
        if(context.PropertyIsTrueOrDefault("ops.en", false))
        {
            var opsTimeValue = CalcNfc3OpsTime(context.GetPropertyValueAsLong("ops.ti"));
            yield return new()
            {
                XmlName = "NFC3:OpsTime",
                Value = opsTimeValue
            };
        }
    }

    /// <summary>
    /// Converts ops.ti minutes to whole hours, then to 4-hour units, both by integer division. The
    /// low 16 bits of that count are encoded nibble by nibble, and the four bytes are returned as
    /// one unsigned number. Example: 1200 minutes is 20 hours, or 5 units. That gives nibbles 5, 0,
    /// 0, 0, encoded bytes 90, 0, 0, 0, and a result of 90.
    /// </summary>
    private string CalcNfc3OpsTime(long opsTimeMins)
    {
        //Minuten -> 1 h
        ulong timeSeconds = (ulong)opsTimeMins / 60;

        //4er inkrement der Zeit für stunden
        timeSeconds /= 4;

        //timeSeconds abarbeiten.
        var nibbles = GetNibbles(timeSeconds);

        //Werte berechnen -> kpomliziert, aber hier	nix zu holen
        CalcNibbleEcc(nibbles);

        //nach unsigned int schreiben.
        return CombineBytes(nibbles).ToString();
    }

    /// <summary>
    /// Replaces each nibble with a byte. Nibble bits 1-3 go to bits 5-7 and nibble bit 0 goes to
    /// bit 3. The check value val XORs 7, 6, 5 and 3 for nibble bits 3, 2, 1 and 0, and its bits go
    /// to byte bits 4, 2 and 1; bit 0 stays 0. Example: nibble 5 gives val 6 ^ 3 = 5 and byte 64 +
    /// 16 + 8 + 2 = 90.
    /// </summary>
    private void CalcNibbleEcc(byte[] nibbles)
    {
        for (int i = 0; i < nibbles.Length; i++)
        {
            var nibble = nibbles[i];
            var val = (byte)(((nibble & 0b1000) == 0b1000 ? 7 : 0) ^
                ((nibble & 0b0100) == 0b0100 ? 6 : 0) ^
                ((nibble & 0b0010) == 0b0010 ? 5 : 0) ^
                ((nibble & 0b0001) == 0b0001 ? 3 : 0));

            nibbles[i] = (byte)(((nibble & 0b1110) << 4) +
                ((val & 0b0100) << 2) +
                ((nibble & 0b0001) << 3) +
                ((val & 0b0011) << 1));
        }
    }

    /// <summary>
    /// Splits the lowest 16 bits into four nibbles, least significant first. Higher bits are
    /// dropped.
    /// </summary>
    private byte[] GetNibbles(ulong time)
    {
        var result = new byte[4];
        result[0] = (byte)(time & 0x0f);
        result[1] = (byte)((time & 0xf0) >> 4);
        result[2] = (byte)((time & 0xf00) >> 8);
        result[3] = (byte)((time & 0xf000) >> 12);
        return result;
    }

    /// <summary>
    /// Packs the bytes little-endian, so bytes[0] becomes the lowest byte of the result.
    /// </summary>
    private ulong CombineBytes(byte[] bytes)
    {
        ulong result = 0;
        result += bytes[0];
        result += ((ulong)bytes[1]) << 8;
        result += ((ulong)bytes[2]) << 16;
        result += ((ulong)bytes[3]) << 24;
        return result;
    }
}
