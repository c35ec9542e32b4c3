/*
 * Reads ECG data from an NFC2 tag through the NFC2 hardware interface. Most operations refresh the
 * tag's password areas and identification, then read the table of contents (TOC), whose entries
 * give each bank's base address, sector and length. A bank at or above the tag's protected memory
 * address is read only after UnlockPassword2 for its sector. The full read reports progress and
 * checks the shared halt token between banks. Monitoring edits and resets first require a zero ECG
 * status register, then rewrite the bank, append a CRC and set a per-entry bit in the control
 * register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RentaVik.Common;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;

namespace RentaVik.ReadbackEngines
{
    class Nfc2_ReadbackCore : IReadackCore
    {
        private NFC2_HwInterface Reader;
        private SignalToken HaltRequest;
        public event Action<int> UpdateProgress;

        public Nfc2_ReadbackCore(NFC2_HwInterface ConnectedReader, SignalToken haltToken)
        {
            Reader = ConnectedReader;
            HaltRequest = haltToken;
        }

        /// <summary>
        /// Walks the TOC entries in order and returns their contents keyed by TOC index, so
        /// monitoring entries skipped here leave gaps in the keys.
        /// </summary>
        public EcgReadbackMemorybankStructure PerformDataRead(TagInfoData tag, bool skipMonitoring)
        {
            Reader.UpdateTagVariablePasswordAreas(tag);

            Reader.ReadTagDeviceIdentification(tag);

            var tagInfo = tag;
            if (tagInfo == null) throw new Exception("Error in identify the tag!");

            var TocData = Reader.ReadTOC(tagInfo, 20, (int)tagInfo.MpcCount);
            if (TocData == null) throw new Exception("Error while reading TOC!");

            var data = new Dictionary<int, byte[]>();
            // Limits this read to one unlock: the first protected entry unlocks its sector, and
            // later protected entries are read without another unlock.
            var changePass = false;

            for (int i = 0; i < TocData.EntriesCount(); i++)
            {
                // Checked before each bank, so a halt throws UserHaltRequest and discards every
                // bank read so far.
                if (HaltRequest.Value) throw new UserHaltRequest();

                // Integer percent after this entry: with 8 entries, index 0 reports 12 and index 7
                // reports 100. With zero entries the loop never runs, so there is no division by
                // zero.
                UpdateProgress?.Invoke(100 * (i + 1) / TocData.EntriesCount());

                // An entry is skipped only when it has a nonzero ID that appears in the monitoring
                // bank list; ID 0 is always read.
                if (skipMonitoring && TocData.GetID(i) != 0 && ReadbackConstants.NfcMonitoringBanksIDs.Any(o => o.ID == TocData.GetID(i)))
                {
                    continue;
                }

                if (TocData.GetBaseAddress(i) >= tagInfo.ProtectedMemoryAddress && !changePass)
                {
                    Reader.UnlockPassword2(new List<TagInfoData>() { tagInfo }, TocData.GetBaseSector(i));
                    changePass = true;
                }

                var block = Reader.ReadByteAddress(tagInfo, TocData.GetBaseAddress(i), TocData.GetLength(i));

                if (block == null) throw new Exception("Error in reading data! Index = " + i + ", Base address = " + TocData.GetBaseAddress(i));

                // Forces the block to the TOC length, cutting extra bytes or padding with zeros.
                Array.Resize(ref block, TocData.GetLength(i));

                data.Add(i, block);
            }

            return new EcgReadbackMemorybankStructure(tagInfo, EcgReadbackDataType.NFC2, data);
        }

        /// <summary>
        /// Password areas are updated through the Reader field, while identification and the TOC
        /// read use the reader argument; every caller shown passes Reader. Throws instead of
        /// returning null on failure.
        /// </summary>
        public void ReadInfoAndToc(NFC2_HwInterface reader, TagInfoData tag, out TagInfoData tagInfo, out TOC tagToc)
        {
            Reader.UpdateTagVariablePasswordAreas(tag);

            reader.ReadTagDeviceIdentification(tag);

            var taginfo = tag;
            if (taginfo == null) throw new Exception("Error in identify the tag!");

            var toc = reader.ReadTOC(tag, 20, (int)taginfo.MpcCount);
            if (toc == null) throw new Exception("Error while reading TOC!");

            tagInfo = taginfo;
            tagToc = toc;
        }

        /// <summary>
        /// Reads the bank found by FindMemoryBank(0) and turns its serial bytes into a decimal
        /// string stored on tagInfo.
        /// </summary>
        public EcgIdentificationData ReadEcgIdentificationData(TagInfoData tag)
        {
            var serialNzmbr = new byte[8];
            ulong serialDec = 0;

            ReadInfoAndToc(Reader, tag, out TagInfoData tagInfo, out TOC tagToc);

            if (tagInfo != null && tagToc != null)
            {
                var IDinfo = tagToc.FindMemoryBank(0);
                var changePass = false;
                if (tagToc.GetBaseAddress(IDinfo.index) >= tagInfo.ProtectedMemoryAddress && !changePass)
                {
                    Reader.UnlockPassword2(new List<TagInfoData>() { tagInfo }, tagToc.GetBaseSector(IDinfo.index));
                    changePass = true;
                }
                var data = Reader.ReadByteAddress(tag, tagToc.GetBaseAddress(IDinfo.index), tagToc.GetLength(IDinfo.index));
                if (data == null) throw new Exception("Error in reading info data!");


                Array.Resize(ref data, tagToc.GetLength(IDinfo.index));

                // The serial number is the 8 bytes from offset 9, so the bank must be at least 17
                // bytes long or Array.Copy throws.
                Array.Copy(data, 9, serialNzmbr, 0, 8);
                // Big-endian assembly: bytes 00 00 00 00 00 00 01 02 give 258.
                serialDec = ((ulong)serialNzmbr[0] << 56) + ((ulong)serialNzmbr[1] << 48) + ((ulong)serialNzmbr[2] << 40) + ((ulong)serialNzmbr[3] << 32) + ((ulong)serialNzmbr[4] << 24) + ((ulong)serialNzmbr[5] << 16) + ((ulong)serialNzmbr[6] << 8) + ((ulong)serialNzmbr[7]);
                tagInfo.SerialNumber = serialDec.ToString();


                return new EcgIdentificationData(tagInfo);
            }

            Utils.ConsoleOut("DEBUG: TOC reading failed!");
            return null;
        }

        /// <summary>
        /// Returns the first 6 bytes of the bank found by FindMemoryBank(1), read as a big-endian
        /// number in decimal.
        /// </summary>
        public string ReadLuminaireGtin(TagInfoData tag)
        {
            var gtinBytes = new byte[6];
            ulong gtinDec = 0;

            ReadInfoAndToc(Reader, tag, out TagInfoData tagInfo, out TOC tagToc);

            // Memory bank 1 contains GTIN at 0x00-0x05
            var IDinfo = tagToc.FindMemoryBank(1);
            var changePass = false;
            if (tagToc.GetBaseAddress(IDinfo.index) >= tagInfo.ProtectedMemoryAddress && !changePass)
            {
                Reader.UnlockPassword2(new List<TagInfoData>() { tagInfo }, tagToc.GetBaseSector(IDinfo.index));
                changePass = true;
            }

            var data = Reader.ReadByteAddress(tag, tagToc.GetBaseAddress(IDinfo.index), tagToc.GetLength(IDinfo.index));
            if (data == null) throw new Exception("Error in reading data!");

            Array.Resize(ref data, tagToc.GetLength(IDinfo.index));

            Array.Copy(data, gtinBytes, 6);
            // Example: bytes 00 00 00 00 01 00 give the string "256".
            gtinDec = ((ulong)gtinBytes[0] << 40) + ((ulong)gtinBytes[1] << 32) + ((ulong)gtinBytes[2] << 24) + ((ulong)gtinBytes[3] << 16) + ((ulong)gtinBytes[4] << 8) + gtinBytes[5];
            return gtinDec.ToString();
        }

        /// <summary>
        /// Every TOC entry whose ID is in the monitoring list is read, with its sector unlocked
        /// first whatever its address. The n-th entry of each ID goes into the block for instance
        /// n, because the counter restarts at 0 for each ID. That groups matching occurrences
        /// across IDs.
        /// </summary>
        public List<EcgMonitoringReadbackBlock> PerformMonitoringDataRead(TagInfoData tag)
        {
            ReadInfoAndToc(Reader, tag, out TagInfoData tagInfo, out TOC toc);

            var IDs = toc.GetTocEntries();

            var retval = new List<EcgMonitoringReadbackBlock>();

            foreach (var bankData in ReadbackConstants.NfcMonitoringBanksIDs)
            {
                var entries = IDs.Where(o => o.ID == bankData.ID);

                var instance = 0;
                foreach (var entry in entries)
                {
                    Reader.UnlockPassword2(new List<TagInfoData> { tagInfo }, entry.SectorAddress);
                    var data = Reader.ReadByteAddress(tag, entry.address, (int)entry.length);

                    if (data != null)
                    {
                        // Shifts the data right by the bank's DataOffset, leaving leading zeros:
                        // offset 2 and 4 read bytes give a 6-byte block.
                        var block = new byte[data.Length + bankData.DataOffset];
                        Array.Copy(data, 0, block, bankData.DataOffset, data.Length);
                        if (!retval.Any(x => x.Instance == instance))
                        {
                            retval.Add(new EcgMonitoringReadbackBlock(instance, 0));
                        }
                        retval.FirstOrDefault(x => x.Instance == instance).MonitoringRawData.Add(new EcgMonitoringRawDataContainer((byte)entry.ID, (byte)entry.index, block));
                    }
                    // Advances even when the read returned null, so a failed entry leaves its
                    // instance without data for this ID.
                    instance++;
                }
            }

            return retval;
        }

        /// <summary>
        /// The ECG counts as off only when the status register reads exactly zero. The register
        /// address comes from tagInfo and the read goes to tag.
        /// </summary>
        public bool IsEcgOff(NFC2_HwInterface reader, TagInfoData tag, TagInfoData tagInfo)
        {
            var status = reader.ReadStatusRegister(tag, (int)tagInfo.StatusRegisterAddress);
            return (status == 0);
        }

        /// <summary>
        /// bank indexes the TOC entry list by position, not by ID. The low length bytes of newData
        /// are written most significant first, starting at data[offset - 3].
        /// </summary>
        public void EditMonitorData(TagInfoData tag, byte bank, byte offset, int length, long newData)
        {
            ReadInfoAndToc(Reader, tag, out TagInfoData tagInfo, out TOC toc);

            if (!IsEcgOff(Reader, tag, tagInfo)) throw new NfcExceptionEcgIsOn("ECG status is not off");

            var IDs = toc.GetTocEntries();

            var entry = IDs[bank];
            Reader.UnlockPassword2(new List<TagInfoData> { tagInfo }, entry.SectorAddress);
            var data = Reader.ReadByteAddress(tag, entry.address, (int)entry.length);

            if (data == null) throw new NfcExceptionReadingFailure("Unable to read the tag");

            var newdataBytes = BitConverter.GetBytes(newData);
            // After this, byte 0 is always the least significant byte, whatever the host's byte
            // order.
            if (!BitConverter.IsLittleEndian) Array.Reverse(newdataBytes);

            // Example: offset 5, length 2, newData 0x1234 gives loopShift 2, data[2] = 0x12 and
            // data[3] = 0x34. An offset below 3 gives a negative index and throws.
            int loopShift = offset - 3;
            for (int i = 0; i < length; i++)
            {
                data[i + loopShift] = newdataBytes[length - i - 1];
            }
            NFC2_HwInterface.AppendCrc(ref data, (int)entry.length);

            Reader.WriteBytesAddressed(tag, entry.address, data);
            // Sets one bit per TOC entry index: index 3 sets 0x08.
            Reader.SetPrrBits(tag, (int)tagInfo.ControlRegisterAddress, (uint)(1 << entry.index));
        }

        /// <summary>
        /// Zeroes a monitoring bank except its first byte, with the same ECG-off check, CRC, write
        /// and control-bit steps as EditMonitorData.
        /// </summary>
        public void ResetMonitoringBank(TagInfoData tag, byte bank)
        {
            ReadInfoAndToc(Reader, tag, out TagInfoData tagInfo, out TOC toc);

            if (!IsEcgOff(Reader, tag, tagInfo)) throw new NfcExceptionEcgIsOn("ECG status is not off");

            var IDs = toc.GetTocEntries();

            var entry = IDs[bank];
            Reader.UnlockPassword2(new List<TagInfoData> { tagInfo }, entry.SectorAddress);
            var data = Reader.ReadByteAddress(tag, entry.address, (int)entry.length);

            if (data == null) throw new NfcExceptionReadingFailure("Unable to read the tag");

            // Starting at 1 keeps data[0]. The bound is the TOC length, so the read data must be
            // at least that long.
            for (var i = 1U; i < entry.length; i++)
            {
                data[i] = 0;
            }
            NFC2_HwInterface.AppendCrc(ref data, (int)entry.length);

            Reader.WriteBytesAddressed(tag, entry.address, data);
            Reader.SetPrrBits(tag, (int)tagInfo.ControlRegisterAddress, (uint)(1 << entry.index));
        }

        /// <summary>
        /// Reads only the identification and no TOC. GTIN and firmware and hardware values come
        /// from what ReadTagDeviceIdentification filled into the tag.
        /// </summary>
        public EcgFullInfo DetectEcg(TagInfoData tag)
        {
            Reader.UpdateTagVariablePasswordAreas(tag);

            Reader.ReadTagDeviceIdentification(tag);

            var tagInfo = tag;
            if (tagInfo == null) throw new Exception("Error in identify the tag!");

            return new EcgFullInfo(tagInfo.GTIN, 0, 0, (int)tagInfo.Fw_high, (int)tagInfo.Hw_high);
        }
    }
}
