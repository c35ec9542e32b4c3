/*
 * Only Id is serialized to JSON; ProjectId, Xml and DriverCount (default 1) are skipped.
 */
using System.Text.Json.Serialization;

namespace evvito.Models;

public class ProjectDriverInfo
{
    public long Id { get; set; }

    [JsonIgnore]
    public long ProjectId { get; set; }

    [JsonIgnore]
    public string Xml { get; set; }

    [JsonIgnore]
    public int DriverCount { get; set; } = 1;
}
