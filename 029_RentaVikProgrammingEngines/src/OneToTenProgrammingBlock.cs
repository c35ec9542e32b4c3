/*
 * Holds one programming unit: a start address and its bytes. Mask is 0x00 for a run of whole
 * bytes, or it holds the defined bits when the unit is a single partial byte.
 */
using System;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    class OneToTenProgrammingBlock
    {
        public int StartAddress;
        public Byte[] Bytes;
        public Byte Mask;

        public OneToTenProgrammingBlock(int startAddress, byte[] bytes)
        {
            StartAddress = startAddress;
            Bytes = bytes;
            Mask = 0x00;
        }

        public OneToTenProgrammingBlock(int startAddress, byte data, byte mask)
        {
            StartAddress = startAddress;
            Bytes = new byte[] { data };
            Mask = mask;
        }

        public override string ToString()
        {
            // The address is printed in decimal and the bytes as dash-separated hex, for example
            // "16 => 0A-FF".
            return string.Format("{0} => {1}", StartAddress, BitConverter.ToString(Bytes));
        }
    }
}
