/*
 * Reads and writes NFC1 tags through a shared reader in 4-byte blocks. Block reads and writes go
 * to the base class's general routines, using the retry, delay and batch limits set here.
 * ReadByteAddress turns a byte address and length into a whole-block read and then cuts the result
 * down. The identification and status readers are built on ReadByteAddress. The second constructor
 * takes over another interface's reader object and its slow-read, slow-write, extra-unlock and
 * reader-type settings.
 */
using NORTAVIO;
using System;
using static RentaVik.NfcHw.NFC1_HwInterface;
using RentaVik.Common;
using static RentaVik.NfcHw.NFC1_HwInterface.NFC1_HwInternalConstants;

namespace RentaVik.NfcHw {
    public class NFC1_HwInterface : NfcHwInterfaceBase, INfcReader {

        public static class NFC1_HwConstants {
            public const int BlockSize = 4;
        }

        /// <summary>
        /// Timing and batch limits passed to the base routines: 2 read retries 100 ms apart, 20 ms
        /// after a write, and at most 16 blocks per read or write request.
        /// </summary>
        internal static class NFC1_HwInternalConstants {
            public const int Hw_Read_Retry_Delay_ms = 100;
            public const int Hw_Read_Retry_Count = 2;
            public const int Hw_Post_Write_Delay_ms = 20;
            public const int Hw_Post_PresentPwd_Delay_ms = 20;

            public const int Write_Mutple_Blocks_Max = 16;
            public const int Read_Multiple_Blocks_Max = 16;
        }

        public NFC1_HwInterface() : base() {
        }

        /// <summary>
        /// The new instance shares the source interface's reader object rather than getting one of
        /// its own, and copies its flags as they are at construction time.
        /// </summary>
        public NFC1_HwInterface(NfcHwInterfaceBase interfaceBase) : base() {
            NfcReaderInstance = (ReaderModule)interfaceBase.GetNfcReaderInstance();
            UseSlowWrite = interfaceBase.UseSlowWrite;
            UseSlowRead = interfaceBase.UseSlowRead;
            ExtraPasswordUnlockRequired = interfaceBase.ExtraPasswordUnlockRequired;
            ReaderTypeCode = interfaceBase.ReaderTypeCode;
        }

        public int BlockSize {
            get { return NFC1_HwConstants.BlockSize; }
        }

        /// <summary>
        /// The same 20 ms delay is also passed to addressed writes in WriteAddressed.
        /// </summary>
        public int BroadcastWriteDelay {
            get { return Hw_Post_Write_Delay_ms; }
        }

        /// <summary>
        /// Callers treat a null return as a failed read, as ReadByteAddress does below.
        /// </summary>
        public override byte[] ReadBlocks(TagInfoData tag, int startBlock, int nBlocks) {
            return ReadDataGeneral(tag, startBlock, nBlocks, BlockSize, Hw_Read_Retry_Count, Hw_Read_Retry_Delay_ms, Read_Multiple_Blocks_Max);
        }

        public byte[] ReadByteAddress(TagInfoData tag, int address, int length) {
            // Example: address 0x102 and length 5 give startBlock 64, shift 2 and Amount (5+2+3)/4
            // = 2 blocks, so 8 bytes are read and then moved by the 2-byte offset.
            int startBlock = address / BlockSize;
            int shift = address % BlockSize;
            int Amount = (length + shift + BlockSize - 1) / BlockSize;
            byte[] data = ReadBlocks(tag, startBlock, Amount);
            // A failed block read is passed on as null and does not throw.
            if (data == null) { return null; }
            Utils.ShiftRightArray(ref data, -shift);
            // Cuts off the extra bytes that came from rounding up to whole blocks, so the caller
            // gets exactly length bytes.
            Array.Resize<byte>(ref data, length);
            return data;
        }

        public int WriteBroadcast(TagInfoData tag, int start_block, byte[] data) {
            return WriteBroadcastGeneral(tag, start_block, data, BlockSize, BroadcastWriteDelay);
        }

        public int WriteAddressed(TagInfoData tag, int start_block, byte[] data) {
            return WriteAddressedDataGeneral(tag, start_block, data, BlockSize, Write_Mutple_Blocks_Max, BroadcastWriteDelay);
        }

        public void ReadTagDeviceIdentification(TagInfoData Tag) {
            // 24 bytes from byte 0x100 is exactly 6 blocks starting at block 64. If the read
            // fails, the tag object is left unchanged and no exception is thrown.
            byte[] identData = ReadByteAddress(Tag, 0x100, 24);
            if (identData != null) {
                Tag.Decode_Nfc1_tag_data(identData);
            }
        }

        /// <summary>
        /// Gets ECG status (On/Off).
        /// </summary>
        /// <returns>
        /// byte value: 0 - off, 1 - on. Throws NfcExceptionReadingFailure exception on error.
        /// </returns>
        /// <param name="tag"></param>
        public byte ReadEcgOn(TagInfoData tag) {
            // Only the first block is read. The on/off value is its byte 0.
            byte[] data = ReadByteAddress(tag, 0x00, 4);
            if (data != null) {
                return data[0];
            } else {
                throw new NfcExceptionReadingFailure("Cannot read the ECG status!");
            }
        }

        /// <summary>
        /// Gets ECG type (ECG NFC1 or NFC2).
        /// </summary>
        /// <returns>
        /// bool value: true - NFC1 false - NFC2. Throws NfcExceptionReadingFailure exception on error.
        /// </returns>
        /// <param name="tag"></param>
        public bool IsNfc1(TagInfoData tag) {
            byte[] data = ReadByteAddress(tag, 0x00, 4);
            if (data != null) {
                // Byte 2 of the first block decides the type. A value of 0 or 1 means NFC1, and
                // any larger value means NFC2.
                return data[2] <= 1;
            } else {
                throw new NfcExceptionReadingFailure("Cannot read the ECG status!");
            }
        }
    }
}
