/*
 * A hex-bytes property value whose user and programming forms are the same string, so both
 * conversions return their input unchanged.
 */
using System.Text.Json.Serialization;

namespace evvito.Models;

public class HexBytesPropertyValue : IPropertyValueType
{
    [JsonIgnore]
    public long PropertyId { get; set; }

    public string Default { get; set; }
    public string Initial { get; set; }
    public long Lenght { get; set; }

    public string Convert2ProgrammingValue(string value)
    {
        return value;
    }

    public string Convert2UserValue(string programmingValue)
    {
        return programmingValue;
    }

    public ValueMetaInfo CreateValueMetaInfo()
    {
        return new ValueMetaInfo
        {
            Default = Default,
            Length = Lenght,
            Initial = Initial,
        };
    }

    /// <summary>
    /// MemberwiseClone suffices because every field is a string or a number, so changing a field on
    /// the copy leaves the original as it was.
    /// </summary>
    public HexBytesPropertyValue Copy()
    {
        return (HexBytesPropertyValue)MemberwiseClone();
    }
}
