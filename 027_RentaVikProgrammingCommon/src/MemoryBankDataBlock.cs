using System;

namespace RentaVik.ProgrammingCommon
{
    /// <summary>
    /// The bytes of one memory bank, indexed by their address in the bank, with a write mask:
    /// ToWrite[a] tells whether Content[a] is to be written. Inserting a byte sets its mask bit and
    /// grows the block as needed; removing one only clears the bit, so Content keeps its value and
    /// length.
    /// </summary>
    public class MemoryBankDataBlock
    {
        public MemoryBankDataBlock()
            : this(-1)
        {
        }

        public MemoryBankDataBlock(int mb)
        {
            MB = mb;
            Content = new byte[0];
            ToWrite = new bool[0];
        }

        /// <summary>
        /// A block holding the bank's current bytes, none of them to be written yet.
        /// </summary>
        public MemoryBankDataBlock(int mb, byte[] content)
            : this(mb)
        {
            Content = (byte[])content.Clone();
            ToWrite = new bool[Content.Length];
        }

        public int MB { get; set; }

        public string Name { get; set; } = "";

        public byte[] Content { get; private set; }

        public bool[] ToWrite { get; private set; }

        /// <summary>
        /// The first address to write, or -1 when there is none.
        /// </summary>
        public int LowestAddressToWrite => Array.IndexOf(ToWrite, true);

        /// <summary>
        /// The last address to write, or -1 when there is none.
        /// </summary>
        public int HighestAddressToWrite => Array.LastIndexOf(ToWrite, true);

        public void InsertByte(byte address, byte value)
        {
            Grow(address + 1);
            Content[address] = value;
            ToWrite[address] = true;
        }

        public void InsertRaw(byte address, byte[] data)
        {
            Grow(address + data.Length);
            Array.Copy(data, 0, Content, address, data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                ToWrite[address + i] = true;
            }
        }

        /// <summary>
        /// Sets the bits of mask to those of data; the other bits keep what the byte holds.
        /// </summary>
        public void InsertBitfield(byte address, byte data, byte mask)
        {
            Grow(address + 1);
            Content[address] = (byte)((Content[address] & ~mask) | (data & mask));
            ToWrite[address] = true;
        }

        public void RemoveByte(byte address)
        {
            RemoveRange(address, 1);
        }

        public void RemoveRange(int address, int count)
        {
            for (int i = Math.Max(address, 0); i < address + count && i < ToWrite.Length; i++)
            {
                ToWrite[i] = false;
            }
        }

        public MemoryBankDataBlock Clone()
        {
            MemoryBankDataBlock copy = new MemoryBankDataBlock(MB, Content);
            copy.ToWrite = (bool[])ToWrite.Clone();
            copy.Name = Name;
            return copy;
        }

        private void Grow(int length)
        {
            if (length > Content.Length)
            {
                byte[] content = Content;
                bool[] toWrite = ToWrite;
                Array.Resize(ref content, length);
                Array.Resize(ref toWrite, length);
                Content = content;
                ToWrite = toWrite;
            }
        }
    }
}
