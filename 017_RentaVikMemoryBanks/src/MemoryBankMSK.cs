/*
 * Decodes a password-management bank made of the current master password, a new master password,
 * and the current service password, each followed by four single bytes. These are a confirm byte,
 * a status byte, an unlock counter and an error counter. Two permission words follow at the end.
 * Each 32-bit value comes from Utils.JoinBytesToUint with its flag set to true, so the layout
 * matches the one the BIO bank uses for its password words. NFC data starts at index 0 and DALI
 * data at index 5. If the array is shorter than the full 28-byte layout, nothing is decoded and
 * every field keeps its earlier value.
 */
using System.Linq;
using RentaVik.Common;

namespace RentaVik.MemoryBanks
{
    public class MemoryBankMSK : IMasterServicePassword
    {
        /// <summary>
        /// The single-byte fields are public and writable, while the interface values can be set
        /// only by decoding.
        /// </summary>
        public uint MasterPasswordNew;
        public byte MasterPasswordConfirm;
        public byte MasterPasswordStatus;
        public byte MasterPasswordUnlockCount;
        public byte MasterPasswordErrorCount;

        public byte ServicePasswordConfirm;
        public byte ServicePasswordStatus;
        public byte ServicePasswordUnlockCount;
        public byte ServicePasswordErrorCount;

        public string MasterPasswordString
        {
            get { return MasterPassword.ToString("X8"); }
        }

        public string MasterPasswordNewString
        {
            get { return MasterPasswordNew.ToString("X8"); }
        }

        /// <summary>
        /// This property formats ServicePassword, since this bank has no separate new service
        /// password field.
        /// </summary>
        public string ServicePasswordNewString
        {
            get { return ServicePassword.ToString("X8");
            }
        }

        public uint MasterPassword { get; private set; }
        
        public uint ServicePassword { get; private set; }
        
        public uint UserPermissions { get; private set; }
        
        public uint ServicePermissions { get; private set; }

        public MemoryBankMSK() { }

        public MemoryBankMSK(MemoryBankRawSource source, byte[] data)
        {
            switch (source)
            {
                case MemoryBankRawSource.NFC2:
                    DecodeNfcRawData(data);
                    break;
                case MemoryBankRawSource.Dali:
                    DecodeDaliRawData(data);
                    break;
            }
        }

        public void DecodeData(byte[] rawData, byte offset)
        {
            // The whole layout is all or nothing: a DALI array needs at least 33 bytes and an NFC
            // array at least 28.
            if (rawData.Length >= 28 + offset)
            {
                MasterPassword = Utils.JoinBytesToUint(rawData.Skip(offset).Take(4).ToArray(), true);
                MasterPasswordNew = Utils.JoinBytesToUint(rawData.Skip(offset + 4).Take(4).ToArray(), true);
                // Payload bytes 8 to 11 come straight from the array, and the service password
                // begins at byte 12.
                MasterPasswordConfirm = rawData[offset + 8];
                MasterPasswordStatus = rawData[offset + 9];
                MasterPasswordUnlockCount = rawData[offset + 10];
                MasterPasswordErrorCount = rawData[offset + 11];

                ServicePassword = Utils.JoinBytesToUint(rawData.Skip(offset + 12).Take(4).ToArray(), true);
                ServicePasswordConfirm = rawData[offset + 16];
                ServicePasswordStatus = rawData[offset + 17];
                ServicePasswordUnlockCount = rawData[offset + 18];
                ServicePasswordErrorCount = rawData[offset + 19];

                // The permission words sit after both password groups at payload bytes 20 and 24.
                // In the BIO bank they sit at 8 and 12 instead.
                UserPermissions = Utils.JoinBytesToUint(rawData.Skip(offset + 20).Take(4).ToArray(), true);
                ServicePermissions = Utils.JoinBytesToUint(rawData.Skip(offset + 24).Take(4).ToArray(), true);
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
