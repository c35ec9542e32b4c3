/*
 * Decodes a bank of four 32-bit words: master password, service password, user permissions and
 * service permissions. Optional ucID and SvnRevision words may follow. Each word is built from
 * four consecutive bytes by Utils.JoinBytesToUint with its flag set to true. NFC payloads start at
 * index 0 and DALI payloads at index 5. An array too short for the four required words throws, and
 * each optional word is decoded only when all four of its bytes are present.
 */
using System;
using System.Linq;
using RentaVik.Common;

namespace RentaVik.MemoryBanks
{
    public class MemoryBankBIO : IMasterServicePassword
    {
        public uint MasterPassword { get; private set; }
        public uint ServicePassword { get; private set; }
        public uint UserPermissions { get; private set; }
        public uint ServicePermissions { get; private set; }
        public uint ucID { get; private set; }
        public uint SvnRevision { get; private set; }

        public String MasterPasswordString
        {
            // X8 gives eight upper-case hex digits padded with zeros, so 0x1A2B becomes
            // "00001A2B".
            get { return MasterPassword.ToString("X8"); }
        }

        public String ServicePasswordString
        {
            get { return ServicePassword.ToString("X8"); }
        }

        public MemoryBankBIO() { }

        public MemoryBankBIO(MemoryBankRawSource source, byte[] data)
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
            // With the DALI offset of 5, at least 21 bytes are needed. From 25 bytes ucID is also
            // decoded, and from 29 bytes SvnRevision as well.
            if (rawData.Length >= 16 + offset)
            {
                MasterPassword = Utils.JoinBytesToUint(rawData.Skip(offset).Take(4).ToArray(), true);
                ServicePassword = Utils.JoinBytesToUint(rawData.Skip(offset + 4).Take(4).ToArray(), true);
                UserPermissions = Utils.JoinBytesToUint(rawData.Skip(offset + 8).Take(4).ToArray(), true);
                ServicePermissions = Utils.JoinBytesToUint(rawData.Skip(offset + 12).Take(4).ToArray(), true);

                if (rawData.Length >= 20 + offset)
                    ucID = Utils.JoinBytesToUint(rawData.Skip(offset + 16).Take(4).ToArray(), true);

                if (rawData.Length >= 24 + offset)
                    SvnRevision = Utils.JoinBytesToUint(rawData.Skip(offset + 20).Take(4).ToArray(), true);
            }
            else
            {
                // The message reports the whole array length, including any offset bytes.
                throw new Exception("BIO Data Invalid length, expected 16 or longer, got " + rawData.Length.ToString());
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
