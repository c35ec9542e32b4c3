/*
 * Holds one property update by XML name, value, Programming flag and instance; ToString joins name
 * and value with a hyphen, such as "Level-80".
 */
namespace evvito.Services.ProductionFileService.Contracts
{
    public class UpdatableProperty
    {
        public string XmlName { get; set; }
        public string Value { get; set; }
        public bool Programming { get; set; }

        public string Instance { get; set; }

        public override string ToString()
        {
            return XmlName + "-" + Value;
        }

        public UpdatableProperty()
        {

        }
    }
}
