/*
 * A project or driver property whose stored ProgrammingValue is converted to and from the
 * user-visible Value by one of four typed value objects, chosen by Format. TypedProperty performs
 * that choice, and Value and ValueMeta both go through it. DeepCopy makes a copy whose Info and
 * value objects are independent of the original, while ShallowCopy shares them.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace evvito.Models;

public class InternalProperty : Property
{
    [JsonIgnore]
    public long ProjectId { get; set; }
    [JsonIgnore]
    public long DriverId { get; set; }
    [NotMapped]
    public override string Value
    {
        get
        {
            // Reads go through TypedProperty, so the Format must be one of the four handled cases
            // with its matching value object set.
            return TypedProperty.Convert2UserValue(ProgrammingValue);
        }
        set
        {
            // If no typed value object matches the Format, the stored programming value becomes
            // "0" instead of the given value.
            ProgrammingValue = TypedProperty?.Convert2ProgrammingValue(value) ?? "0";
        }
    }
    [NotMapped]
    public override ValueMetaInfo ValueMeta => TypedProperty.CreateValueMetaInfo();
    public string ProgrammingValue { get; set; }
    public Format Format { get; set; }
    public string AccessType { get; set; }
    public long PermissionIndex { get; set; }
    public bool Hidden { get; set; }

    public string Json { get; set; }
    public string MappedElement { get; set; }

    [JsonIgnore]
    [NotMapped]
    public IPropertyValueType TypedProperty
    {
        get
        {
            // Only the value object matching Format is used; the other three may be set or null
            // without affecting Value or ValueMeta.
            return Format switch
            {
                Format.Scale => ScaleValue,
                Format.EnumValues => EnumValue,
                Format.HexBytes => HexBytesValue,
                Format.TimeStamp => TimeStampValue,
                _ => null,
            };
        }
    }
    public virtual ScalePropertyValue ScaleValue { get; set; }
    public virtual EnumPropertyValue EnumValue { get; set; }
    public virtual HexBytesPropertyValue HexBytesValue { get; set; }
    public virtual TimeStampPropertyValue TimeStampValue { get; set; }

    public InternalProperty ShallowCopy()
    {
        // The copy shares Info and all four value objects with the original, so changing them
        // through either one shows in both.
        return (InternalProperty)MemberwiseClone();
    }

    public InternalProperty DeepCopy()
    {
        InternalProperty other = (InternalProperty)MemberwiseClone();
        // Info and each non-null value object are replaced by their own copies, so editing the
        // copy's metadata or typed values cannot alter this instance.
        other.Info = Info.Copy();

        if (ScaleValue != null)
        {
            other.ScaleValue = ScaleValue.Copy();
        }
        if (EnumValue != null)
        {
            other.EnumValue = EnumValue.Copy();
        }
        if (HexBytesValue != null)
        {
            other.HexBytesValue = HexBytesValue.Copy();
        }
        if (TimeStampValue != null)
        {
            other.TimeStampValue = TimeStampValue.Copy();
        }

        return other;
    }
}
