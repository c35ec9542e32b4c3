/*
 * Converts a numeric property between the stored programming value and the user value with the
 * scaling formula, for example Multiplier 0.5, Exponent 1 and Offset 2 turn programming 4 into 4 *
 * 0.5 * 10 + 2 = 22, and user "22" back into (22 - 2) / 5 = 4. An Off programming value, when
 * present, is shown as the marker text instead of a number. CreateValueMetaInfo runs the same
 * ToUser conversion over the stored limits.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Text.Json.Serialization;

namespace evvito.Models;

/// <summary>
/// A numeric value: user value = programming value * Multiplier * 10^Exponent + Offset. The raw
/// Default, Max, Off and Initial live in private fields that EvviToContext maps to their columns.
/// </summary>
public class ScalePropertyValue : IPropertyValueType
{
    /// <summary>The user value that stands for the Off programming value.</summary>
    public const string OffValue = "OFF";

    private long _default;
    private long _max;
    private long? _off;
    private long? _initial;

    [JsonIgnore]
    public long PropertyId { get; set; }
    public long Min { get; set; }
    public long Exponent { get; set; }
    public double Multiplier { get; set; } = 1;
    public long Offset { get; set; }
    public bool IsUnsigned { get; set; }
    [NotMapped]
    public long Default { get => _default; set => _default = value; }
    [NotMapped]
    public long Max { get => _max; set => _max = value; }
    [NotMapped]
    public long? Off { get => _off; set => _off = value; }
    [NotMapped]
    public long? Initial { get => _initial; set => _initial = value; }

    public bool IsOffValue(string programmingValue)
    {
        // Matches by invariant text, so "5" counts as Off when _off is 5 but "05" does not.
        return _off != null && programmingValue == _off.Value.ToString(CultureInfo.InvariantCulture);
    }

    public string Convert2ProgrammingValue(string value)
    {
        // The marker is matched case-insensitively and only when an Off value exists; otherwise
        // "off" goes on to double.Parse like any other text.
        if (_off != null && string.Equals(value, OffValue, StringComparison.InvariantCultureIgnoreCase))
            return _off.Value.ToString(CultureInfo.InvariantCulture);
        var user = double.Parse(value, CultureInfo.InvariantCulture);
        // Math.Round rounds a midpoint to the even number by default, so with Multiplier 1,
        // Exponent 0 and Offset 0 the user value "2.5" gives 2 and "3.5" gives 4.
        var programming = Math.Round((user - Offset) / (Multiplier * Math.Pow(10, Exponent)));
        return ((long)programming).ToString(CultureInfo.InvariantCulture);
    }

    public string Convert2UserValue(string programmingValue)
    {
        if (IsOffValue(programmingValue))
            return OffValue;
        return ToUser(long.Parse(programmingValue, CultureInfo.InvariantCulture));
    }

    public ValueMetaInfo CreateValueMetaInfo()
    {
        // Off is reported as the marker only, never as a scaled number.
        return new ValueMetaInfo
        {
            Default = ToUser(_default),
            Initial = _initial == null ? null : ToUser(_initial.Value),
            Min = ToUser(Min),
            Max = ToUser(_max),
            Off = _off == null ? null : OffValue,
        };
    }

    public ScalePropertyValue Copy()
    {
        return (ScalePropertyValue)MemberwiseClone();
    }

    private string ToUser(long programmingValue)
    {
        var user = programmingValue * Multiplier * Math.Pow(10, Exponent) + Offset;
        return user.ToString(CultureInfo.InvariantCulture);
    }
}
