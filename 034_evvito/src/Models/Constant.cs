/*
 * Holds a named string value tied to a project and a driver by their ids, and formats id, name and
 * quoted value for display.
 */
namespace evvito.Models
{
    public class Constant
    {
        public long Id { get; set; }
        public long ProjectId { get; set; }
        public long DriverId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return $"Constant({Id}) {Name} '{Value}' ";
        }
    }
}
