namespace evvito.Models;

/// <summary>
/// Which typed value object of an <see cref="InternalProperty"/> holds its value; stored as int.
/// </summary>
public enum Format
{
    Scale,
    EnumValues,
    HexBytes,
    TimeStamp,
}
