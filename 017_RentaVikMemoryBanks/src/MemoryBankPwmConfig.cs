/*
 * Decodes a PWM configuration bank that begins with the same four password and permission words as
 * the BIO bank. These are followed by a 16-bit default current, minimum, maximum and current
 * tuning-factor bytes, and an LED-set enable byte. There is no constructor taking a source, so
 * callers choose the NFC decoder (offset 0) or the DALI decoder (offset 5). An array too short for
 * all 22 payload bytes is ignored without an error.
 */
using System.Linq;
using RentaVik.Common;

namespace RentaVik.MemoryBanks
{
    public class MemoryBankPwmConfig : IMasterServicePassword
    {

        public ushort DefaultCurrent;

        public byte TuningFactorMin;
        public byte TuningFactorMax;
        public byte TuningFactor;
        public byte LedsetEnable;

        public uint MasterPassword { get; private set; }
        
        public uint ServicePassword { get; private set; }
        
        public uint UserPermissions { get; private set; }
        
        public uint ServicePermissions { get; private set; }

        public void DecodeData(byte[] rawData, byte offset)
        {
            // This needs at least 22 bytes for NFC or 27 bytes for DALI. Every field is set at
            // once or none are.
            if (rawData.Length > 21 + offset)
            {
                MasterPassword = Utils.JoinBytesToUint(rawData.Skip(offset).Take(4).ToArray(), true);
                ServicePassword = Utils.JoinBytesToUint(rawData.Skip(4 + offset).Take(4).ToArray(), true);
                UserPermissions = Utils.JoinBytesToUint(rawData.Skip(8 + offset).Take(4).ToArray(), true);
                ServicePermissions = Utils.JoinBytesToUint(rawData.Skip(12 + offset).Take(4).ToArray(), true);

                // The default current is big-endian, so the bytes 0x01 and 0xF4 give 500.
                DefaultCurrent = (ushort)((rawData[16 + offset] << 8) + rawData[17 + offset]);
                TuningFactorMin = rawData[18 + offset];
                TuningFactorMax = rawData[19 + offset];
                TuningFactor = rawData[20 + offset];
                LedsetEnable = rawData[21 + offset];
            }
        }

        public void DecodeNfcRawData(byte[] rawData)
        {
            DecodeData(rawData, 0);
        }

        public void DecodeDaliRawData(byte[] rawData)
        {
            DecodeData(rawData, 5);
        }
    }
}
