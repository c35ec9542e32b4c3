using System.Text.Json.Serialization;

namespace evvito.Models;

/// <summary>
/// A time stamp value, stored and shown as the same text.
/// </summary>
public class TimeStampPropertyValue : IPropertyValueType
{
    [JsonIgnore]
    public long PropertyId { get; set; }

    public string Default { get; set; }

    public string Convert2ProgrammingValue(string value) => value;

    public string Convert2UserValue(string programmingValue) => programmingValue;

    public ValueMetaInfo CreateValueMetaInfo() => new ValueMetaInfo { Default = Default };

    public TimeStampPropertyValue Copy() => (TimeStampPropertyValue)MemberwiseClone();
}
