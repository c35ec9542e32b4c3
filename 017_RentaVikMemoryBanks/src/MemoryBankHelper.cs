/*
 * Defines a class that holds only an empty default constructor.
 */
namespace RentaVik.MemoryBanks
{
    public class MemoryBankHelper
    {
        public MemoryBankHelper()
        {
        }
    }
}
