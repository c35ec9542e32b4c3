/*
 * Decodes an identification memory bank into a serial number, a GTIN, firmware and hardware
 * version bytes, and logical-unit fields. The source-based constructor chooses the framing. For
 * DALI data, the byte at index 2 is stored as LastMemoryBank and the payload starts at index 3.
 * For NFC data, the payload starts at index 1 when the array is longer than 17 bytes, and at index
 * 0 otherwise. DecodeData reads each field only when the array reaches it, so a short array leaves
 * those fields at zero. Any source without a case, such as DaliAfterLockByte, decodes nothing.
 */
using System;
using RentaVik.Common;

namespace RentaVik.MemoryBanks
{
    public class MemoryBank0
    {
        public ulong SerialNumber;
        public ulong GTIN;

        public byte Fw_high;
        public byte Fw_low;
        public byte Hw_high;
        public byte Hw_low;

        public byte LogicalUnitCount;

        // Logical Unit Index - physical LED HW index
        public byte LogicalUnitIndex;

        public byte LastMemoryBank;
        public MemoryBank0()
        {
            SerialNumber = 0;
            GTIN = 0;

            Fw_high = 0;
            Fw_low = 0;
            Hw_high = 0;
            Hw_low = 0;

            LogicalUnitCount = 0;
            LogicalUnitIndex = 0;

            LastMemoryBank = 0;
        }

        public MemoryBank0(MemoryBankRawSource source, byte[] data)
        {
            switch (source)
            {
                case MemoryBankRawSource.NFC2:
                    DecodeNfcRawData(data);
                    break;
                case MemoryBankRawSource.Dali:
                    DecodeDali2rawData(data);
                    break;
            }
        }

        public void DecodeData(byte[] data, byte offset)
        {
            // The serial number is big-endian across payload bytes 8 to 15, with byte 8 as the
            // most significant. With the DALI offset of 3, this needs at least 19 bytes.
            if (data.Length > 15 + offset)
                SerialNumber = data[15 + offset]
                    + ((ulong)data[14 + offset] << 8)
                    + ((ulong)data[13 + offset] << 16)
                    + ((ulong)data[12 + offset] << 24)
                    + ((ulong)data[11 + offset] << 32)
                    + ((ulong)data[10 + offset] << 40)
                    + ((ulong)data[9 + offset] << 48)
                    + ((ulong)data[8 + offset] << 56);

            // The GTIN is a 48-bit big-endian value in payload bytes 0 to 5.
            if (data.Length > 5 + offset)
                GTIN = data[5 + offset]
                    + ((ulong)data[+4 + offset] << 8)
                    + ((ulong)data[3 + offset] << 16)
                    + ((ulong)data[2 + offset] << 24)
                    + ((ulong)data[1 + offset] << 32)
                    + ((ulong)data[0 + offset] << 40);

            if (data.Length > 7 + offset)
            {
                Fw_high = data[6 + offset];
                Fw_low = data[7 + offset];
            }

            // The two hardware bytes are checked separately, so a payload ending at byte 16 sets
            // Hw_high only.
            if (data.Length > 16 + offset)
            {
                Hw_high = data[16 + offset];
            }

            if (data.Length > 17 + offset)
            {
                Hw_low = data[17 + offset];
            }

            // Bytes 22 and 23 are read together once byte 23 exists. Payload bytes 18 to 21 are
            // not decoded.
            if (data.Length > 23 + offset)
            {
                LogicalUnitCount = data[22 + offset];
                LogicalUnitIndex = data[23 + offset];
            }
        }

        public void DecodeDali2rawData(byte[] data)
        {
            // There is no length check here, so an array shorter than 3 bytes throws
            // IndexOutOfRangeException.
            LastMemoryBank = data[2];

            DecodeData(data, 3);
        }

        public void DecodeNfcRawData(byte[] data)
        {
            // For example, an 18-byte NFC array is decoded from offset 1, and a 17-byte array from
            // offset 0.
            if (data.Length > 17)
            {
                DecodeData(data, 1);
            }
            else
            {
                DecodeData(data, 0);
            }
        }

        /// <summary>
        /// Only the high version bytes go into the hash and the ID, so Fw_low and Hw_low do not
        /// affect them.
        /// </summary>
        public string GetEcgHash()
        {
            return Utils.GenerateEcgHash(GTIN, Fw_high, Hw_high);
        }

        public EcgIdentification GetEcgID()
        {
            return new EcgIdentification(GTIN, Fw_high, Hw_high);
        }
    }
}
