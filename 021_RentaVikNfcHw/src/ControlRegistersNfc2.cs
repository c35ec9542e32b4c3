using System.Linq;
using RentaVik.Common;

namespace RentaVik.NfcHw
{
    /// <summary>
    /// represents the control registers of a NFC2 Tag
    /// </summary>
    public class ControlRegistersNfc2
    {
        /// <summary>
        /// Password Request Register
        /// bitencoded
        /// </summary>
        private uint iPRR;

        /// <summary>
        /// User Request Register
        /// bitencoded
        /// </summary>
        private uint iURR;

        /// <summary>
        /// Lock of the memory
        /// </summary>
        private byte iMemoryLock;


        /// <summary>
        /// returns a control registers object for NFC2  tags
        /// controle registers of a Nfc2 Tag is build like this
        /// Password Request Register (4 Byte)
        /// User Request Register (4 Bytes)
        /// Lock (1 Byte)
        /// </summary>
        public ControlRegistersNfc2()
        {
        }


        /// <summary>
        /// returns a control registers object for NFC2  tags
        /// controle registers of a Nfc2 Tag is build like this
        /// Password Request Register (4 Byte)
        /// User Request Register (4 Bytes)
        /// Lock (1 Byte)
        /// </summary>
        /// <param name="rawData">raw data of control registers</param>
        public ControlRegistersNfc2(byte[] rawData)
        {
            // Needs at least 9 bytes: the PRR in bytes 0 to 3, the URR in bytes 4 to 7, and the
            // lock in byte 8.
            iPRR = Utils.JoinBytesToUint(rawData.Take(4).ToArray(), true);
            iURR = Utils.JoinBytesToUint(rawData.Skip(4).Take(4).ToArray(), true);
            // Bytes past index 8 are ignored; fewer than 9 bytes throws here.
            iMemoryLock = rawData[8];
        }

        /// <summary>
        /// Decode the raw data of control registers
        /// </summary>
        /// <param name="rawData">Raw data, coming from NFC-Tag</param>
        public void DecodeData(byte[] rawData)
        {
            // Uses the same layout as the byte[] constructor, so an existing object can be decoded
            // again in place; keep the two in step.
            iPRR = Utils.JoinBytesToUint(rawData.Take(4).ToArray(), true);
            iURR = Utils.JoinBytesToUint(rawData.Skip(4).Take(4).ToArray(), true);
            iMemoryLock = rawData[8];
        }


        /// <summary>
        /// the password request register
        /// </summary>
        public uint PRR => iPRR;

        /// <summary>
        /// the user request register
        /// </summary>
        public uint URR => iURR;

        /// <summary>
        /// state of the lock register
        /// </summary>
        public byte MemoryLock => iMemoryLock;
    }
}
