/*
 * Reads and writes NFC3 tags. Reads go through the base ReadBlocksGeneral, but writes use local
 * loops that send each 4-byte block as its own "BF"-prefixed frame, followed by a 35 ms pause.
 * Broadcast frames carry no UUID, while addressed frames carry the tag's UUID. UnlockEcg tests
 * whether the tag takes writes by writing a random pattern to block 4 and reading it back. If the
 * read-back does not match, it writes the stored password to block 0x0C.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using RentaVik.Common;
using System.Collections.Generic;
using NORTAVIO;
using static RentaVik.NfcHw.NFC3_HwInterface;

namespace RentaVik.NfcHw {
    public class NFC3_HwInterface : NfcHwInterfaceBase, INfcReader {
        
        public NFC3_HwInterface() : base() {
        }

        public NFC3_HwInterface(NfcHwInterfaceBase interfaceBase) : base() {
            NfcReaderInstance = (ReaderModule)interfaceBase.GetNfcReaderInstance();
            UseSlowRead = interfaceBase.UseSlowRead;
            UseSlowWrite = interfaceBase.UseSlowWrite;
            ExtraPasswordUnlockRequired = interfaceBase.ExtraPasswordUnlockRequired;
            ReaderTypeCode = interfaceBase.ReaderTypeCode;
        }

        public int BlockSize {
            get { return 4; }
        }

        public int BroadcastWriteDelay {
            get { return 35; }
        }

        /// <summary>
        /// Any zero byte becomes 1, so the check pattern never holds a zero byte.
        /// </summary>
        private byte[] GenerateRandomCheckArray() {
            byte[] sendData = new byte[4];
            Random rnd = new Random();
            rnd.NextBytes(sendData);
            for (int i = 0; i < sendData.Length; i++) {
                if (sendData[i] == 0) {
                    sendData[i]++;
                }
            }
            return sendData;
        }

        /// <summary>
        /// Retries a failed read twice, 100 ms apart. Unlike NFC1 and NFC2, no per-request block
        /// limit is passed.
        /// </summary>
        public override byte[] ReadBlocks(TagInfoData tag, int address, int nblocks) {
            return ReadBlocksGeneral(tag, address, nblocks, BlockSize, 2, 100);
        }

        /// <summary>
        /// Same rounding as the other interfaces. Example: address 5 and length 4 read 2 blocks
        /// from block 1. The result is not trimmed to length.
        /// </summary>
        public byte[] ReadByteAddress(TagInfoData tag, int address, int length) {
            int startBlock = address / BlockSize;
            int shift = address % BlockSize;
            int Amount = (length + shift + BlockSize - 1) / BlockSize;
            byte[] data = ReadBlocks(tag, startBlock, Amount);
            if (data == null) { return null; }
            Utils.ShiftRightArray(ref data, -shift);
            return data;
        }

        public int WriteBroadcast(TagInfoData tag, int startBlock, byte[] data) {
            if (NfcReaderInstance == null) { throw new Exception("NfcReaderInstance is null!"); }
            // Pads with zero bytes to a whole number of blocks. Example: 6 bytes become 8. Only
            // the local array is resized.
            if ((data.Length % 4) > 0) {
                Array.Resize<byte>(ref data, data.Length + (4 - data.Length % 4));
            }
            byte[] sendData = new byte[12];
            string retMsg = "";
            int iRet = 0;

            sendData[0] = 0x02; // static
            sendData[1] = 0x00; // static
            sendData[2] = 24; // static - message length, always 24.
            sendData[3] = 0x00; // static
            sendData[4] = 0x00; // static
            sendData[5] = 0x02; // static - for swc
            sendData[6] = 0x21; // static - write multiple, no options

            // One frame per block. The block number is cast to a single byte, so only its low 8
            // bits are sent.
            for (int i = 0; i < data.Length; i += 4) {
                sendData[7] = (byte)(startBlock + i / 4);
                Array.Copy(data, i, sendData, 8, 4);
                iRet = NfcReaderInstance.transceive("BF" + BitConverter.ToString(sendData).Replace("-", ""), out retMsg);
                Thread.Sleep(35);
            }
            // Only the last frame's return code comes back to the caller.
            return iRet;
        }

        public int WriteAddressed(TagInfoData tag, int start_block, byte[] data) {
            if (NfcReaderInstance == null) { throw new Exception("NfcReaderInstance is null!"); }
            if ((data.Length % 4) > 0) {
                Array.Resize<byte>(ref data, data.Length + (4 - data.Length % 4));
            }
            // Frame layout: a 7-byte header, the UUID at bytes 7–14, the block number at byte 15
            // and the block data at bytes 16–19.
            byte[] sendData = new byte[20];
            string retMsg = "";
            int iRet = 0;

            sendData[0] = 0x02; // static
            sendData[1] = 0x00; // static
            sendData[2] = 24; // static - message length, always 24.
            sendData[3] = 0x00; // static
            sendData[4] = 0x00; // static
            sendData[5] = 0x22; // static - addressed mode = 0x22
            sendData[6] = 0x21; // static - for swc, write CMD code = 0x21
            Prepare_UUID(tag.UUID, true).CopyTo(sendData, 7);

            for (int i = 0; i < data.Length; i += 4) {
                sendData[15] = (byte)(start_block + i / 4);
                Array.Copy(data, i, sendData, 16, 4);
                iRet = NfcReaderInstance.transceive("BF" + BitConverter.ToString(sendData).Replace("-", ""), out retMsg);
                Thread.Sleep(35);
            }
            return iRet;
        }

        /// <summary>
        /// Only the 4-byte length is checked. WriteAddressed's return code is not looked at, so
        /// this returns 0 whenever the size is right.
        /// </summary>
        public int WritePassword(TagInfoData tag, byte[] pwd) {
            if (pwd.Length != 4) {
                throw new Exception("Incorrect password size (in WritePassword)");
            }
            WriteAddressed(tag, 0x0C, pwd);

            return 0;
        }

        public void ReadTagDeviceIdentification(TagInfoData Tag) {
            // Reads blocks 7 and 8. A failed read leaves the tag object unchanged.
            byte[] data = ReadBlocks(Tag, 0x07, 2); // 2 blocks to read, 8 bytes read
            if (data!=null) {
                Tag.Decode_Nfc3_tag_data(data);
            }
        }

        public void ReadTagsListIdentification(List<TagInfoData> tag_list) {
            if (tag_list != null) {
                foreach (TagInfoData t in tag_list) {
                    ReadTagDeviceIdentification(t);
                }
            }
        }

        public void UnlockEcg(TagInfoData ECG) {
            byte[] verifySendData = GenerateRandomCheckArray();
            WriteAddressed(ECG, 0x04, verifySendData);

            // The password is written only when the written pattern does not read back the same.
            if (!Utils.CompareArrayStrict(verifySendData, ReadBlocks(ECG, 0x04, 1))) {
                WritePassword(ECG, ECG.Rf_pwd);
            }
        }
    }
}
