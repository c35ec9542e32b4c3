/*
 * Models tag memory as 128 blocks of 4 bytes, addressed per byte, with write, read and error flags
 * on each block; the Merge methods write through the indexer, which marks blocks as written.
 */
namespace RentaVik.ProgrammingEngines
{
    internal class TagModelNfc1
    {
        public class TagBlock
        {
            public bool Written;
            public bool Read;
            public bool Error;

            public byte[] Data = new byte[4];



            public override string ToString()
            {
                return (Written ? "W" : "") + (Read ? "R " : " ") +
                    string.Format("{0}, {1}, {2}, {3}", Data[0], Data[1], Data[2], Data[3], Written) +
                    (Error ? " ERR!" : "");
            }
        }

        public TagBlock[] tagBlocks;

        public TagModelNfc1()
        {
            tagBlocks = new TagBlock[128];
            for (int i = 0; i < tagBlocks.Length; i++)
                tagBlocks[i] = new TagBlock();
        }

        public byte this[int address]
        {
            get
            {
                // Address 13 maps to block 3 (13 >> 2) and offset 1 (13 & 3); the getter has no
                // range check, so addresses outside 0..511 throw IndexOutOfRangeException.
                int block = address >> 2;
                int offset = address & 3;
                return tagBlocks[block].Data[offset];
            }

            set
            {
                // Writes outside 0..511 (128 blocks x 4) are silently dropped.
                if (address >= 0 && address < 512)
                {
                    int block = address >> 2;
                    int offset = address & 3;
                    tagBlocks[block].Data[offset] = value;
                    tagBlocks[block].Written = true;
                }
            }
        }

        public void Merge(byte[] data, int address)
        {
            for (int i = 0; i < data.Length; i++)
            {
                this[i + address] = data[i];
            }
        }

        /// <summary>
        /// Clears the masked bits, then ORs in data; for example, 0xF0 with mask 0x0F and data 0x05
        /// becomes 0xF5. Data bits outside the mask get set as well.
        /// </summary>
        public void Merge(byte data, int address, int bitmask)
        {
            byte temp = this[address];
            temp &= (byte)~bitmask;
            temp |= data;
            this[address] = temp;
        }
    }
}
