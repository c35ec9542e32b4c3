namespace evvito.Models;

/// <summary>
/// A typed property value: converts between the stored programming value and the value the user sees.
/// </summary>
public interface IPropertyValueType
{
    string Convert2ProgrammingValue(string value);
    string Convert2UserValue(string programmingValue);
    ValueMetaInfo CreateValueMetaInfo();
}
