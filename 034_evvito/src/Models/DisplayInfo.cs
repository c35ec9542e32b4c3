namespace evvito.Models;

/// <summary>
/// Name and display data of a property; owned by <see cref="InternalProperty"/> (columns of its table).
/// </summary>
public class DisplayInfo
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Unit { get; set; }
    public int ValueType { get; set; }

    public DisplayInfo Copy()
    {
        return (DisplayInfo)MemberwiseClone();
    }
}
