/*
 * Pairs a DTR1 byte with a length byte, both set by the constructor and kept as public fields.
 */
using RentaVik.Common;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines
{
    class DaliMemBank
    {
        public byte Dtr1;
        public byte Length;

        public DaliMemBank(byte dtr1, byte length)
        {
            Dtr1 = dtr1;
            Length = length;
        }
    }

}
