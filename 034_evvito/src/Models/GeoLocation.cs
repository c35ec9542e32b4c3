/*
 * Location data for a project; midnightShift is not mapped, so it is kept only in memory and not
 * persisted.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace evvito.Models;

public class GeoLocation
{
    [JsonIgnore]
    public long ProjectId { get; set; }

    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double TimeZone { get; set; }
    [NotMapped]
    public int midnightShift { get; set; }
}
