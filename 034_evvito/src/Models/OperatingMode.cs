/*
 * An operating mode of a driver, with two text fields parsed on demand. ValuesSet is a
 * semicolon-separated list of name=value switch settings, and FeatureSet is a comma-separated list
 * of feature references, each optionally suffixed with ":count". GetFeatureInstanceCount and
 * CompareValueSet build on these parsers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace evvito.Models;

public class OperatingMode
{
    public long Id { get; set; }
    [JsonIgnore]
    public long ProjectId { get; set; }
    [JsonIgnore]
    public long DriverId { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Description { get; set; }
    [JsonIgnore]
    public long DisplayIndex { get; set; }
    [JsonIgnore]
    public string ValuesSet { get; set; }
    [JsonIgnore]
    public string FeatureSet { get; set; }

    /// <summary>
    /// "S1=on;S2=off" yields two switches; a null or blank ValuesSet yields none, and every
    /// non-empty entry must contain '=' so that pair[1] exists.
    /// </summary>
    public IEnumerable<Switch> GetReferenceSwitchSettings()
    {
        if (!string.IsNullOrWhiteSpace(ValuesSet))
        {
            var ary = ValuesSet.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            foreach (var prop in ary)
            {
                var pair = prop.Split(new char[] { '=' });
                yield return new Switch
                {
                    Name = pair[0],
                    Value = pair[1],
                };
            }
        }
    }


    /// <summary>
    /// FeatureSet must be non-null when this is enumerated; "Dim:2, Astro" yields "Dim:2" and
    /// "Astro".
    /// </summary>
    public IEnumerable<string> GetAvailableFeatureRefNames()
    {
        var ary = FeatureSet.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
        foreach (var prop in ary)
        {
            yield return prop.Trim();
        }
    }

    public IEnumerable<string> GetAvailableFeatureNames()
    {
        // Drops any count suffix, so "Dim:2" becomes "Dim".
        var names = GetAvailableFeatureRefNames().Select(f => f.Split(':')[0]);
        return names;
    }

    public override string ToString()
    {
        return Name;
    }

    public int GetFeatureInstanceCount(string featureName)
    {
        // Matching is by the whole name before any count suffix, so "Dim" matches "Dim:2" but not
        // "DimX".
        var featureRef = GetAvailableFeatureRefNames().SingleOrDefault(f => f.Split(':')[0] == featureName);
        // A feature not listed in the mode has zero instances.
        if (featureRef == null)
        {
            return 0;
        }
        var arr = featureRef.Split(':');
        if (arr.Length > 1)
        {
            // "Dim:3" gives 3; a suffix that is not an integer makes int.Parse throw.
            return int.Parse(arr[1]);
        }

        // A listed feature without a suffix counts as one instance.
        return 1;
    }

    /// <summary>
    /// Sorting by name makes the comparison ignore order, so "b=2;a=1" equals "a=1;b=2", and two
    /// modes with blank ValuesSet compare equal.
    /// </summary>
    internal bool CompareValueSet(OperatingMode om)
    {
        var cur = string.Join(';', GetReferenceSwitchSettings().OrderBy(s => s.Name).Select(s => s.Name + "=" + s.Value));
        var oth = string.Join(';', om.GetReferenceSwitchSettings().OrderBy(s => s.Name).Select(s => s.Name + "=" + s.Value));

        return cur.Equals(oth);
    }
}
