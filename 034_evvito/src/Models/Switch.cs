using System.Text.Json.Serialization;

namespace evvito.Models;

/// <summary>
/// A fixed value that the selected operating mode writes into a driver's XML element.
/// </summary>
public class Switch
{
    [JsonIgnore]
    public long Id { get; set; }
    [JsonIgnore]
    public long ProjectId { get; set; }
    [JsonIgnore]
    public long DriverId { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
    public string MappedElement { get; set; }
}
