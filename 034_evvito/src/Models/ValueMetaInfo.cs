namespace evvito.Models;

/// <summary>
/// What the user may enter for a property, in user values: range, off value, default, length or list.
/// </summary>
public class ValueMetaInfo
{
    public string Default { get; set; }
    public string Initial { get; set; }
    public string Min { get; set; }
    public string Max { get; set; }
    public string Off { get; set; }
    public long Length { get; set; }
    public IList<string> AvailableValues { get; set; }
}
