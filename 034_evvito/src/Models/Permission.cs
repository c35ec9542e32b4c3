/*
 * A named permission of a project's driver, identified by its bit index.
 */
using System.Text.Json.Serialization;

namespace evvito.Models;

public class Permission
{
    public long Id { get; set; }
    [JsonIgnore]
    public long ProjectId { get; set; }
    [JsonIgnore]
    public long DriverId { get; set; }
    public string Name { get; set; }
    public int BitIndex { get; set; }
}
