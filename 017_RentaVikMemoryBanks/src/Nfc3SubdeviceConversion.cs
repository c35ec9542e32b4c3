/*
 * Defines a class with only an empty default constructor and no members.
 */
namespace RentaVik.MemoryBanks
{
    public class Nfc3SubdeviceConversion
    {
        public Nfc3SubdeviceConversion()
        {

        }
    }
}
