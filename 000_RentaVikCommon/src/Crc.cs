namespace RentaVik.Common
{
    public enum InitialCrcValue : ushort
    {
        NonZero1 = 0xFFFF,
    }

    /// <summary>
    /// CRC-16/CCITT: polynomial 0x1021, MSB first, no final XOR; with NonZero1 this is
    /// CRC-16/CCITT-FALSE. Data followed by its CRC, high byte first, gives 0.
    /// </summary>
    public class Crc16Ccitt
    {
        private const ushort Poly = 0x1021;
        private readonly ushort[] table = new ushort[256];
        private readonly ushort initialValue;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            for (int i = 0; i < table.Length; i++)
            {
                ushort value = (ushort)(i << 8);
                for (int j = 0; j < 8; j++)
                    value = (value & 0x8000) != 0 ? (ushort)((value << 1) ^ Poly) : (ushort)(value << 1);
                table[i] = value;
            }
        }

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = initialValue;
            foreach (byte b in bytes)
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ b]);
            return crc;
        }

        /// <summary>
        /// The checksum low byte first, so index 1 holds the high byte.
        /// </summary>
        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            ushort crc = ComputeChecksum(bytes);
            return new byte[] { (byte)crc, (byte)(crc >> 8) };
        }
    }

    /// <summary>
    /// CRC-32 (polynomial 0x04C11DB7 reflected, initial and final value 0xFFFFFFFF), fed one byte
    /// at a time.
    /// </summary>
    public class CrcNfc32
    {
        private uint crc = 0xFFFFFFFF;

        public void Reset() => crc = 0xFFFFFFFF;

        public void AddByte(byte b)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }

        /// <summary>
        /// The CRC most significant byte first, one tag block of four bytes.
        /// </summary>
        public byte[] GetCrcBytes()
        {
            uint value = ~crc;
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
