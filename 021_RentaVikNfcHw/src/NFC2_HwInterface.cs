/*
 * Reads and writes NFC2 tags in 4-byte blocks, building tag-specific steps on the base class's
 * general read and write routines. Byte-addressed reads round out to whole blocks; for FuDan_P04V
 * and FuDan_T083V tags they split at block 200 between ReadBlocks and ReadMultipleMemoryFuDan.
 * Byte-addressed writes read back the partial first and last blocks and merge them in. The device
 * ID, TOC, status and control registers are accepted only when the CRC-16 CCITT over data plus
 * stored CRC comes out zero, and AppendCrc builds that trailer for writes. UnlockPassword2 uses
 * GetTagSecurityStatus to pick a password number, then presents a password to every tag in a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORTAVIO;
using RentaVik.Common;
using static RentaVik.NfcHw.NFC2_HwInterface;

namespace RentaVik.NfcHw {

    public class NFC2_HwInterface : NfcHwInterfaceBase, INfcReader {

        public NFC2_HwInterface() : base() {
        }

        public NFC2_HwInterface(NfcHwInterfaceBase interfaceBase) : base() {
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
            get { return 20; }
        }

        /// <summary>
        /// Same limits as NFC1: 2 retries 100 ms apart and at most 16 blocks per request.
        /// </summary>
        public override byte[] ReadBlocks(TagInfoData tag, int startBlock, int nblocks) {
            return ReadDataGeneral(tag, startBlock, nblocks, BlockSize,
                2,
                100, 16);
        }
        /// <summary>
        /// The result is not cut to length here. Callers such as ReadByteAddressedWithCrc trim it
        /// themselves.
        /// </summary>
        public byte[] ReadByteAddress(TagInfoData tag, int address, int length) {
            int startBlock = address / BlockSize;
            int shift = address % BlockSize;
            int Amount = (length + shift + BlockSize - 1) / BlockSize;
            byte[] data;

            // On these FuDan tags, blocks 0–199 use the normal read and blocks from 200 up use
            // ReadMultipleMemoryFuDan. Example: startBlock 198 with Amount 4 ends at block 201. It
            // is split into 2 blocks read normally (198, 199) and 2 read from block 200.
            if (tag.Type == NfcTagType.FuDan_P04V || tag.Type == NfcTagType.FuDan_T083V) {
                if (startBlock + Amount - 1 <= 199) {
                    data = ReadBlocks(tag, startBlock, Amount); // normal read instruction
                } else if (startBlock <= 199) {
                    byte[] low = ReadBlocks(tag, startBlock, 200 - startBlock); // normal read instruction
                    byte[] high = ReadMultipleMemoryFuDan(tag, 200, Amount - (200 - startBlock)); // different read command is sent
                    // If either half fails, the whole read counts as failed.
                    data = (low == null || high == null) ? null : low.Concat(high).ToArray();
                } else {
                    data = ReadMultipleMemoryFuDan(tag, startBlock, Amount); // different read command is sent
                }
            } else {
                data = ReadBlocks(tag, startBlock, Amount); // normal read instruction
            }

            if (data == null) { return null; }
            Utils.ShiftRightArray(ref data, -shift);
            return data;
        }
        /// <summary>
        /// Reads byte address and verifies 2-byte CRC at the end of data
        /// </summary>
        /// <returns>Success if CRC is OK</returns>
        /// <param name="data">Byte array of requested data (w/o CRC)</param>
        public NfcReadResult ReadByteAddressedWithCrc(TagInfoData tag, int address, int length, out byte[] data) {
            // Two more bytes are requested so the stored CRC that follows the data is read too.
            // Example: length 10 reads 12 bytes, rounded up to 3 blocks.
            byte[] rawData = ReadByteAddress(tag, address, length + 2);
            data = null;

            if (rawData == null || rawData.Length < (length + 2)) {
                return NfcReadResult.ReaderError;
            }

            // The resize drops the block padding so the checksum covers exactly data plus CRC. A
            // correct trailer then makes the result zero.
            Array.Resize(ref rawData, length + 2);
            Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
            ushort crc = crc16.ComputeChecksum(rawData);
            // data is filled in on CrcError as well, so callers must check the result before using
            // it. On ReaderError, data stays null.
            data = rawData.Take(length).ToArray();

            return (crc == 0) ? NfcReadResult.Success : NfcReadResult.CrcError;
        }

        public int WriteBroadcast(TagInfoData tag, int start_block, byte[] data) {
            return WriteBroadcastGeneral(tag, start_block, data, BlockSize, BroadcastWriteDelay);
        }

        public int WriteAddressed(TagInfoData tag, int start_block, byte[] data) {
            return WriteAddressedDataGeneral(tag, start_block, data, BlockSize,
                16,
                BroadcastWriteDelay);
        }

        /// <summary>
        /// Writes bytes in byte-addressed manner (the operation may not be aligned to block).
        /// </summary>
        /// <returns>The number of blocks that were written.</returns>
        /// <param name="tag">Tag.</param>
        /// <param name="startByte">Address of the first byte to write.</param>
        /// <param name="data">Data to write.</param>
        public int WriteBytesAddressed(TagInfoData tag, int startByte, byte[] data) {
            // Example: startByte 6 and 5 data bytes give startBlock 1, startByteInBlock 2,
            // endBlock 11/4 = 2 and endByteInBlock 3.
            int startBlock = startByte / BlockSize;
            int startByteInBlock = startByte % BlockSize;
            int endBlock = (startByte + data.Length) / BlockSize;
            int endByteInBlock = (startByte + data.Length) % BlockSize;

            // Works on a copy, so the shifts and resizes below never change the caller's array.
            byte[] dataToWrite = new byte[data.Length];
            Array.Copy(data, dataToWrite, data.Length);

            if (startByteInBlock != 0) {
                // The first block is read back so its bytes before startByte are written again
                // unchanged. In the example, the tag's bytes 4 and 5 fill the first two positions.
                byte[] dataStart = ReadBlocks(tag, startBlock, 1);
                if (dataStart == null) { throw new NfcExceptionReadingFailure("Impossible to read from tag!"); }
                Utils.ShiftRightArray(ref dataToWrite, startByteInBlock);
                Array.Copy(dataStart, 0, dataToWrite, 0, startByteInBlock);
            }

            // The tail bytes of the last block are merged too, also when the end falls inside
            // the start block.
            if (endByteInBlock != 0) {
                // In the example, block 2 is read and its byte 3 is appended, so the write ends
                // exactly on a block boundary.
                byte[] dataStop = ReadBlocks(tag, endBlock, 1);
                if (dataStop == null) { throw new NfcExceptionReadingFailure("Impossible to read from tag!"); }
                int dtwLength = dataToWrite.Length;
                Array.Resize(ref dataToWrite, dtwLength + BlockSize - endByteInBlock);
                Array.Copy(dataStop, endByteInBlock, dataToWrite, dtwLength, BlockSize - endByteInBlock);
            }

            // Any read failure above throws before anything is written, so a partial block is
            // never written without its merged neighbours.
            return WriteAddressed(tag, startBlock, dataToWrite);
        }

        /// <summary>
        /// Sends one raw frame, built differently for each tag family, and returns the reader's
        /// transceive code. UnlockPassword2 treats 0 as an accepted password. FuDan frames leave
        /// out PwdNumber. The ST25DVC frame sends the password twice. Other tags use a 0xB1 frame
        /// with the UUID converted straight from its hex string instead of going through
        /// Prepare_UUID.
        /// </summary>
        public int PresentPassword(TagInfoData tag, byte PwdNumber, byte[] password) {

            List<byte> command = new List<byte>();
            DataBuffer db_resp = new DataBuffer();

            if (tag.Type == NfcTagType.FuDan_Any || tag.Type == NfcTagType.FuDan_P04V || tag.Type == NfcTagType.FuDan_T083V) {
                command.Add(0xBF);
                command.Add(0x02);
                command.Add(0x00);
                command.Add(0x28);
                command.Add(0x00);
                command.Add(0x00);
                command.Add(0x22);  // flags: 0x02 - addressing requested + 0x20 - write UID and data (addressing mode) 
                command.Add(0xC6);  // PRESENT_PASSWORD
                command.Add(0x1D);  // Custom Command code follows

                command.AddRange(Prepare_UUID(tag.UUID, true));
                command.AddRange(password);
                
            } else if (tag.Type == NfcTagType.ST_ST25DVC) {

                command.Add(0xBF);          // static
                command.Add(0x02);          // addressing request
                command.Add(0x00);
                command.Add(0x18);          // Length - static
                command.Add(0x00);
                command.Add(0x00);
                command.Add(0x22);          // write UID and data (addressing mode) 
                command.Add(0xB3);          // ST command
                command.Add(0x02);
                command.AddRange(Prepare_UUID(tag.UUID, true));
                command.Add(PwdNumber);

                command.AddRange(password); //dataToSend
                command.AddRange(password); //additional requirements for ST
                
            } else {

                command.Add(0xB1);
                command.Add(0x02);
                command.Add(0xB3);                    // static - WR_PW_CMD 
                command.Add(0x01);                    // static - Custom Command code
                command.AddRange(Utils.HexStringToByteArray(tag.UUID));
                command.Add(PwdNumber);
                command.AddRange(password);           //  - Pwd1
            }

            // Only the return code is used. The response contents are not checked.
            int rv = NfcReaderInstance.transceive(new DataBuffer(command.ToArray()), db_resp);
            string ret = db_resp.toHexString();

            return rv;
        }

        /// <summary>
        /// Reads security status of required memory block
        /// </summary>
        /// <returns>Security status from addressed block.</returns>
        /// <param name="address">Block number for which the security status should be determined</param>
        public byte GetTagSecurityStatus(TagInfoData tag, int address) {
            // Throws at once if no reader is attached, before any frame is built.
            if (NfcReaderInstance == null) { throw new Exception("NfcReaderInstance is null!"); }
            string ret;
            byte[] data;
            int retInt;

            // For ST tags, the security status comes from the area boundaries stored on the tag,
            // not from the tag itself. Bit 0 means protected, and bits 3–4 hold the password number.
            if (tag.Type == NfcTagType.ST_ST25DVC) {
                int pwdNumber = -1;

                // Areas are checked in order against StartArea2, StartArea3 and StartArea4, so the
                // result depends on those starts rising in that order. Example: an address below
                // StartArea2 with PwdArea1 = 2 returns (2 << 3) | 1 = 0x11.
                if (address < tag.StartArea2) {
                    pwdNumber = tag.PwdArea1;
                } else if (address < tag.StartArea3) {
                    pwdNumber = tag.PwdArea2;
                } else if (address < tag.StartArea4) {
                    pwdNumber = tag.PwdArea3;
                } else {
                    pwdNumber = tag.PwdArea4;
                }

                if (pwdNumber < 0) { // security not enabled
                    return 0x00;
                }
                return (byte)(pwdNumber << 3 | 0x01);
            }

            // M24 tags use command 0x6A and a two-byte block address, so the frame needs one more
            // byte. Other tags use 0x62 with only the low address byte. Example: address 0x1234
            // puts 0x34 in data[15] and 0x12 in data[16].
            if (tag.needsExtendedAddress == NfcExtendedAddressType.M24) {
                data = new byte[17];
                data[5] = 0x6A;
            }
            else {
                data = new byte[16];
                data[5] = 0x62;
            }

            data[0] = 0x01;
            data[1] = 0x00;
            data[2] = 0x40;
            data[3] = 0x00;
            data[4] = 0x00;
            data[6] = 0x20;
            Prepare_UUID(tag.UUID, true).CopyTo(data, 7);
            data[15] = (byte)(address & 0xFF);
            if (tag.needsExtendedAddress == NfcExtendedAddressType.M24) {
                data[16] = (byte)((address & 0xFF00) >> 8);
            }

            // The frame is sent as a hex string prefixed with "BF". The status byte is taken from
            // characters 6–7 of the hex reply.
            retInt = NfcReaderInstance.transceive("BF" + BitConverter.ToString(data).Replace("-", ""), out ret);
            
            // On a nonzero return code, a reply byte of 0x15 becomes 0xFF, which UnlockPassword2
            // reads as no valid area status. Every other failure, or a reply of 4 characters or
            // fewer, throws.
            if (ret.Length > 4) {
                if (retInt == 0) {
                    return byte.Parse(ret.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                } else if (byte.Parse(ret.Substring(6, 2), System.Globalization.NumberStyles.HexNumber) == 0x15) {
                    return 0xFF;
                }
            }

            throw new Exception("Reading Error!");
        }

        public void ReadTagDeviceIdentification(TagInfoData Tag) {
            // The CRC must come out zero over all 20 bytes before the ID is decoded. A failed read
            // returns quietly without an exception.
            byte[] data = ReadBlocks(Tag, 0x0, 5); // 20 [B]
            if (data != null) {
                Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
                ushort crc = crc16.ComputeChecksum(data);
                if (crc == 0) {
                    Tag.Decode_Nfc2_tag_data(data);
                } else {
                    throw new NfcExceptionCrcError("CRC error in device ID");
                }
            }
        }

        public TOC ReadTOC(TagInfoData tag, int start_address, int entries) {
            // Each TOC entry is 6 bytes, followed by one 2-byte CRC over all entries. Example: 3
            // entries give to_read 20 and 5 blocks. start_address >> 2 turns the byte address into
            // a block number, dropping any offset within the block.
            int block_n = start_address >> 2;
            int to_read = entries * 6 + 2;
            int blocks_to_read = (to_read + 3) / 4;
            byte[] data = ReadBlocks(tag, block_n, blocks_to_read);
            if (data != null && data.Length >= to_read) {
                // Trimmed to entries plus CRC so the checksum covers exactly those bytes and not
                // the block padding.
                Array.Resize<byte>(ref data, to_read);
                Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
                if (crc16.ComputeChecksum(data) == 0) {
                    TOC toc = new TOC();
                    byte[] entry = new byte[6];
                    for (byte i = 0; i < entries; i++) {
                        Array.Copy(data, i * 6, entry, 0, 6);
                        toc.Append(entry);
                    }
                    return toc;
                }
                throw new NfcExceptionCrcError("Wrong CRC in TOC");
            }
            throw new NfcExceptionReadingFailure("TOC cannot be read!");
        }

        public byte ReadStatusRegister(TagInfoData tag, int statusRegByteAddress) {

            // Returns byte 0 of the block holding the address, whatever the offset within that
            // block. The checksum over the whole 4-byte block must be zero.
            int block_n = statusRegByteAddress / 4;

            byte[] data = ReadBlocks(tag, block_n, 1);

            if (data != null) {
                Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
                if (crc16.ComputeChecksum(data) == 0) {
                    return data[0];
                }
                throw new NfcExceptionCrcError("Wrong CRC in Status register");
            }
            throw new NfcExceptionReadingFailure("Cannot read the ECG status!");
        }

        public byte[] ReadControlRegisters(TagInfoData tag, int controlRegAddress) {
            
            int block_n = controlRegAddress / 4;

            // 3 blocks = 12 bytes, trimmed to 11: 9 register bytes plus a 2-byte CRC, which is the
            // layout SetPrrBits rebuilds with AppendCrc(ref cr, 9).
            byte[] data = ReadBlocks(tag, block_n, 3);

            if (data != null) {
                Array.Resize<byte>(ref data, 11);
                Crc16Ccitt crc16 = new Crc16Ccitt(InitialCrcValue.NonZero1);
                if (crc16.ComputeChecksum(data) == 0) {
                    return data;
                }
                throw new NfcExceptionCrcError("Wrong CRC in Control register");
            }
            // This failure throws a plain Exception, not NfcExceptionReadingFailure, so handlers
            // for that type do not catch it.
            throw new Exception("Cannot read the ECG control registers!");            
        }

        /// <summary>
        /// Set the nfc2 control bits of the tag (prr - both memory mapping, RPRA)
        /// </summary>
        /// <returns>The PRR bits.</returns>
        /// <param name="tag">Tag.</param>
        /// <param name="controlRegisterAddress">Control register address. Address of MSB byte.</param>
        public int SetPrrBits(TagInfoData tag, int controlRegisterAddress, uint bitsToSet) {
            // The first four register bytes are read as one big-endian value, the bits are ORed
            // in, and the value is written back. Example: 00 00 01 02 with bitsToSet 0x00010000
            // becomes 00 01 01 02.
            byte[] cr = ReadControlRegisters(tag, controlRegisterAddress);
            uint startVal = cr[3];
            startVal += ((uint)cr[2] << 8);
            startVal += ((uint)cr[1] << 16);
            startVal += ((uint)cr[0] << 24);

            startVal |= bitsToSet;
            cr[0] = (byte)((startVal >> 24) & 0xFF);
            cr[1] = (byte)((startVal >> 16) & 0xFF);
            cr[2] = (byte)((startVal >> 8) & 0xFF);
            cr[3] = (byte)((startVal >> 0) & 0xFF);

            // add CRC
            AppendCrc(ref cr, 9);

            return WriteAddressed(tag, controlRegisterAddress / 4, cr);
        }

        /// <summary>
        /// Only the first tag's security status picks the password number. The first tag is tried
        /// with its stored Rf_pwd, then with a default 4-byte array. Whichever works is then
        /// presented to the other tags without checking their results. A status with bit 0 clear,
        /// other than 0xFF, presents nothing.
        /// </summary>
        public void UnlockPassword2(List<TagInfoData> Tags, int blockAddress) {
            byte psw_nr = GetTagSecurityStatus(Tags.First(), blockAddress);

            if (psw_nr == 0xFF) { // Tag Does Not provide a valid area 2 security status
                byte[] defaultPassword = new byte[4];
                if (PresentPassword(Tags[0], 2, Tags[0].Rf_pwd) == 0) { // Try with tag password from DB
                    for (int i = 1; i < Tags.Count; i++) {
                        PresentPassword(Tags[i], 2, Tags[i].Rf_pwd);
                    }
                } else if (PresentPassword(Tags[0], 2, defaultPassword) == 0) { // Try with default (0) password
                    for (int i = 1; i < Tags.Count; i++) {
                        PresentPassword(Tags[i], 2, defaultPassword);
                    }
                } else { // No Password!
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.UsrLogAndSupportLog, "Unknown tag password!");
                    throw new Exception("Unknown tag password!");
                }
            } else if ((psw_nr & 0x01) != 0) { // is valid password
                // Bits 3–4 hold the password number. Example: status 0x11 gives (0x11 >> 3) & 0x03
                // = 2.
                byte acc_psw = (byte)((psw_nr >> 3) & 0x03);
                byte[] defaultPassword = new byte[4];

                if (PresentPassword(Tags[0], acc_psw, Tags[0].Rf_pwd) == 0) { // Try with tag password from DB
                    for (int i = 1; i < Tags.Count; i++) {
                        PresentPassword(Tags[i], acc_psw, Tags[i].Rf_pwd);
                    }
                } else if (PresentPassword(Tags[0], acc_psw, defaultPassword) == 0) { // Try with default (0) password
                    for (int i = 1; i < Tags.Count; i++) {
                        PresentPassword(Tags[i], acc_psw, defaultPassword);
                    }
                } else { // No Password!
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.UsrLogAndSupportLog, "Unknown tag password!");
                    throw new Exception("Unknown tag password!");
                }
            }
        }

        /// <summary>
        /// Grows the array if it is too short for two CRC bytes at crcOffset. It computes the CRC
        /// over the first crcOffset bytes only and stores the two result bytes in reverse order
        /// from ComputeChecksumBytes. Bytes after crcOffset + 1 are kept.
        /// </summary>
        public static void AppendCrc(ref byte[] data, int crcOffset) {

            // check passed length
            if (data.Length < (crcOffset + 2)) {
                Array.Resize<byte>(ref data, crcOffset + 2);
            }

            byte[] tmp = new byte[crcOffset];
            Array.Copy(data, tmp, crcOffset);
            Crc16Ccitt crc = new Crc16Ccitt(InitialCrcValue.NonZero1);
            byte[] crcCalc = crc.ComputeChecksumBytes(tmp);

            data[crcOffset] = crcCalc[1];
            data[crcOffset + 1] = crcCalc[0];

        }

        /// <summary>
        /// Uses the full length as the offset, so the array grows by exactly two CRC bytes.
        /// </summary>
        public static void AppendCrc(ref byte[] data) {
            AppendCrc(ref data, data.Length);
        }
    }
}
