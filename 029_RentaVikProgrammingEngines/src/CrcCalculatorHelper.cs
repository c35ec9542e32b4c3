/*
 * Holds an address and a size as two public fields, both set by the constructor.
 */
namespace RentaVik.ProgrammingEngines
{
    internal class CrcCalculatorHelper
    {
        public int Address;
        public int Size;

        public CrcCalculatorHelper(int address, int size)
        {
            Address = address;
            Size = size;
        }
    }
}
