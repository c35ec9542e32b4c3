/*
 * Programs a group of NFC3 tags (ECGs) in one run and reports progress, status and errors through
 * events. SingleProgrammingRun first unlocks and identifies the tags, and it requires them all to
 * share one identification string. It then picks the ECG description: the configured one, the
 * configured one with the tag's GTIN, or a mapping from family programming. Bank-0 properties are
 * merged into per-block memory images and written once by broadcast, and then every tag is read
 * back and compared. HaltProgramming is set at the start of the run and is polled by the write and
 * verify loops. Progress moves through 15, 30, 65 and 99, and reaches 100 only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.FamilyProgramming;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    internal class ProgrammingEngineCoreNfc3 : IProgrammingEngineNfcCore
    {

        /// <summary>
        /// The token is stored per run. WriteAllData and VerifyAllEcgs throw UserHaltRequest when
        /// it is cancelled, and SingleProgrammingRun catches that and ends the run.
        /// </summary>
        private CancellationToken HaltProgramming;

        //--[ IProgrammingEngine custom events - interface declaration ]-------------------

        public event Action<int> OnDetectedEcgUpdated;
        public event Action<int> OnProgressUpdated;
        public event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
        public event Action<ProgrammingErrorsEnum, string> OnCriticalError;
        public event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;
        public event Action OnProgrammingSuccessful;
        public event Action OnProgrammingThreadFinished;
        public event Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
        public event Action OnEcgProgrammingStarted;
        public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
        public event EventHandler<LogEventArgs> OnLog;
        public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;

        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        /// <summary>
        /// Unlock details. (For NFC3 ONLY!)
        /// </summary>
        private void UnlockEcgs(NFC3_HwInterface NfcReaderInstance, List<TagInfoData> ECGs)
        {
            // Tags are unlocked in list order. An exception from any tag stops the loop, and
            // SingleProgrammingRun turns it into a reader error.
            foreach (var tag in ECGs)
            {
                NfcReaderInstance.UnlockEcg(tag);
            }
        }

        /// <summary>
        /// Format the raw data of the device-definition into a succint format.
        /// </summary>
        private void CompactProgrammingRawData(ref Dictionary<int, MemoryBankDataBlock> compactData, List<RawProgrammablePropertyData> rawData)
        {
            // Only bank-0 entries are used. The key is the 4-byte block number, so byte address
            // 0x0D lands in block 3, and entries that fall in the same block are merged into one
            // MemoryBankDataBlock.
            foreach (var data in rawData)
            {
                if (data.bank == 0)
                {
                    int RawAddress = data.address >> 2;
                    if (!compactData.ContainsKey(RawAddress))
                    {
                        compactData.Add(RawAddress, new MemoryBankDataBlock(RawAddress));
                    }

                    // A nonzero bitMask marks a bitfield entry, and any other entry is inserted as
                    // raw bytes. The insert calls receive the byte address cast to byte.
                    if (data.bitMask != 0)
                    {
                        compactData[RawAddress].InsertBitfield((byte)data.address, data.bitData, data.bitMask);
                    }
                    else
                    {
                        compactData[RawAddress].InsertRaw((byte)data.address, data.byteData);
                    }
                }
            }
        }

        /// <summary>
        /// Convert compacts-data into the generic data-object used for writing into target.
        /// </summary>
        private List<TagDataBlock> GenerateRawTagData(Dictionary<int, MemoryBankDataBlock> compactData)
        {

            List<TagDataBlock> output = new List<TagDataBlock>();
            // A null dictionary gives an empty list, and WriteAllData then writes nothing.
            if (compactData != null)
            {
                foreach (var row in compactData.Values)
                {
                    // Rows with a negative MB are skipped and produce no tag block.
                    if (row.MB >= 0)
                    {
                        var tagData = new TagDataBlock();

                        // Rounds the written span up to whole 4-byte words; copying starts at the
                        // word holding LowestAddressToWrite, so every byte keeps its position.
                        // Content is indexed by byte address, so that word is block MB.
                        int startByte = row.LowestAddressToWrite & ~3;
                        // This value is a count of words, not an address. For example, with
                        // LowestAddressToWrite 5 and a Content length of 10, startByte is 4 and
                        // the count is (10 - 4 + 3) / 4 = 2. That gives 8 data bytes, of which 6
                        // are copied and the last 2 stay zero.
                        int RawAddress = (row.Content.Length - startByte + 3) / 4;
                        tagData.address = (byte)row.MB;
                        tagData.data = new byte[RawAddress * 4];
                        Array.Copy(row.Content, startByte, tagData.data, 0, row.Content.Length - startByte);
                        output.Add(tagData);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Write all provided data blocks
        /// </summary>
        private void WriteAllData(NFC3_HwInterface NfcReaderInstance, TagInfoData tag, List<TagDataBlock> rawData, ref float progressCounter, int finalProgress)
        {
            // The progress span from the starting value to finalProgress is split evenly across
            // blocks. For example, going from 30 to 65 over 7 blocks adds 5 per block. An empty
            // list skips the loop, so no division happens.
            float oldProgressCount = progressCounter;
            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "Writing:");
            foreach (var row in rawData)
            {
                if (HaltProgramming.IsCancellationRequested)
                {
                    throw new UserHaltRequest();
                }
                // Each block is written once, by broadcast through the first tag. VerifyAllEcgs
                // then reads every tag to confirm that each one received the data.
                NfcReaderInstance.WriteBroadcast(tag, row.address, row.data);
                progressCounter += (finalProgress - oldProgressCount) / rawData.Count;
                OnProgressUpdated?.Invoke((int)progressCounter);
                Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "> Block: " + row.address + " - Data: " + BitConverter.ToString(row.data));
            }
        }

        /// <summary>
        /// Read back all provided tags (ECGs) and check that they hold the written data.
        /// </summary>
        private List<ProgrammedEcgData> VerifyAllEcgs(NFC3_HwInterface NfcReaderInstance, List<TagInfoData> ECGs, List<TagDataBlock> rawData, EcgDescriptionData ecgData, uint readerType, ref float progressCounter, int finalProgress)
        {
            // Progress is spread over every read, that is, tags multiplied by blocks. For example,
            // going from 65 to 99 with 2 tags and 17 blocks adds 1 per read.
            float oldProgressCount = progressCounter;
            List<ProgrammedEcgData> result = new List<ProgrammedEcgData>();
            foreach (TagInfoData item in ECGs)
            {
                // A single mismatch makes the tag's PassFailCode 311, otherwise it is 0. The hex
                // UUID is stored as decimal text, so "1A" becomes "26".
                bool readFail = false;
                foreach (var row in rawData)
                {
                    if (HaltProgramming.IsCancellationRequested)
                    {
                        throw new UserHaltRequest();
                    }
                    // The read starts at the same block address and covers the same number of
                    // 4-byte blocks as the write, so the two arrays can be compared directly.
                    var readData = ((NfcHwInterfaceBase)NfcReaderInstance).ReadBlocks(item, row.address, row.data.Length / 4);
                    // A failed block marks the tag as failed, but checking goes on with the
                    // remaining blocks so that every difference is logged.
                    if (readData == null || !Common.Utils.CompareArrayData(row.data, readData))
                    {
                        //Dismiss this ECG had an error
                        Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "Error: UUID = " + item.UUID + ", address = " + row.address);
                        Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "> Expected: " + BitConverter.ToString(row.data));
                        if (readData == null)
                        {
                            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "> Read: null");
                        }
                        else
                        {
                            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "> Read: " + BitConverter.ToString(readData));
                        }
                        readFail = true;
                    }
                    progressCounter += (finalProgress - oldProgressCount) / (ECGs.Count * rawData.Count);
                    OnProgressUpdated?.Invoke((int)progressCounter);
                }
                //Save results
                result.Add(new ProgrammedEcgData(ecgData, ulong.Parse(item.UUID, System.Globalization.NumberStyles.HexNumber).ToString(), readFail ? 311 : 0, "NFC", readerType, ECGs.Count));
            }
            return result;
        }

        /// <summary>
        /// Any reader error, cancellation, ECG mismatch or verification failure returns End.
        /// Success returns End in single-programming mode and Continue otherwise.
        /// </summary>
        public ProgrammingCoreResult SingleProgrammingRun(NfcProgrammingTaskConfiguration taskConfiguration, List<TagInfoData> tagsList, CancellationToken haltRequest)
        {
            NFC3_HwInterface NfcReaderInstance;

            List<ProgrammedEcgData> serialNumbers = null;
            EcgDescriptionData selectedEcg = null;

            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "NFC3 tag detected");
            HaltProgramming = haltRequest;

            //====================================================================
            //== 1. Setup
            //====================================================================
            NfcReaderInstance = new NFC3_HwInterface(taskConfiguration.InterfaceInUse);

            try
            {
                // The basic UUID is available only after unlocking
                UnlockEcgs(NfcReaderInstance, tagsList);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Both, "!! Exception !! " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }

            // Unlocking completed, so progress moves to 15 before the identification read.
            float progressCounter = 15;
            OnProgressUpdated?.Invoke((int)progressCounter);
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ReadingEcgInfo, "tMSCReadEcgInf");

            try
            {
                //Read only ID configurationx
                NfcReaderInstance.ReadTagsListIdentification(tagsList);
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Both, "!! Exception !! " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }
            progressCounter = 30;
            OnProgressUpdated?.Invoke((int)progressCounter);

            //====================================================================
            //== Verify the range contains exactly single ECG type only ==
            //====================================================================
            HashSet<string> ecgsPresent = new HashSet<string>();
            // Identification strings are collected into a set, so two or more distinct device
            // types in range stop the run before anything is written.
            foreach (var item in tagsList)
            {
                ecgsPresent.Add(item.IdentificationString);
            }
            if (ecgsPresent.Count > 1)
            {
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ManyECGsInRange, "tMSCDiffEcgTypeInRange");
                return ProgrammingCoreResult.End;
            }

            //====================================================================
            //== 3. Family programming 
            //====================================================================
            if (!ecgsPresent.Contains(taskConfiguration.GetEcgString()))
            {
                //something has failed and the selected device is NOT present
                if (tagsList.First().Fw_high == taskConfiguration.FwMajor && tagsList.First().Hw_high == taskConfiguration.HwMajor && FamilyProgrammingDeviceList.IsTheSameEcg(tagsList.First().GTIN, taskConfiguration.GTIN))
                {
                    // The identification string differs, but the firmware and hardware majors and
                    // the GTIN family match. The configured ECG is therefore reused with the tag's
                    // GTIN, and family mapping is not needed.
                    selectedEcg = taskConfiguration.lumDescription.GetFirstEcg().Clone();
                    selectedEcg.MetaData.GTIN = tagsList.First().GTIN;
                }
                else
                {
                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.FamilyConversion, "Family conversion: parameter mapping...");

                    // Family programming maps the luminaire onto the tag's GTIN, firmware and
                    // hardware. On failure it reports through the passed error events, and the run
                    // ends with nothing written.
                    if (!ProgrammingEnginesCommon.FamilyProgrammingCheck(taskConfiguration.familyProgrammingEngine, taskConfiguration.lumDescription, new List<Common.EcgIdentification> { new Common.EcgIdentification(tagsList[0].GTIN, tagsList[0].Fw_high, tagsList[0].Hw_high) }, OnFamilyProgrammingShowErrors, OnCriticalError, out LuminaireDescriptionData newLum))
                    {
                        return ProgrammingCoreResult.End;
                    }

                    //we get here ONLY if the family programming has been performed successfully
                    EcgDescriptionData newEcgData2 = newLum.GetFirstEcg();
                    XmlFixes.FixSubdevicesKnownBugs(newEcgData2);
                    selectedEcg = newEcgData2;
                    Log(ToString(), LogMessageSeverity.Warning, LogDestination.Both, "Using family programming mapped data.");
                }
            }
            else
            {
                //unchanged
                selectedEcg = taskConfiguration.lumDescription.GetFirstEcg().Clone();
            }


            // A failure in the workarounds ends the run before any data is decoded or written.
            if (!selectedEcg.ApplyWorkarounds())
            {
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.InvalidParameterForDefaultRestore, "tFamilyProgrammingInvalidParameter");
                return ProgrammingCoreResult.End;
            }

            //====================================================================
            //== 4. Data decoding
            //====================================================================

            var preparedData = new Dictionary<int, MemoryBankDataBlock>();
            preparedData.Clear();
            // Every instance contributes both DALI and subdevice data to the same dictionary, so
            // entries that share a block end up in a single write.
            for (int currentInstance = 0; currentInstance < selectedEcg.GetMaxInstances(); currentInstance++)
            {
                CompactProgrammingRawData(ref preparedData, selectedEcg.ExtractDaliProgrammingData("NFC", currentInstance));
                CompactProgrammingRawData(ref preparedData, selectedEcg.ExtractSubdevicesProgrammingData("NFC", currentInstance));
            }
            List<TagDataBlock> rawBlocks = GenerateRawTagData(preparedData);

            //====================================================================
            //== 5. Data sending (programming)
            //====================================================================
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.WritingData, "tMSCWriteCfg");

            try
            {
                // Writing advances progress from 30 to 65. Only the first tag is passed, because
                // the write is a broadcast.
                WriteAllData(NfcReaderInstance, tagsList.First(), rawBlocks, ref progressCounter, 65);
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Both, "!! Exception !! " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }
            OnProgressUpdated?.Invoke((int)progressCounter);

            //====================================================================
            //== 6. Verification - data readout
            //====================================================================
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.VerifyingData, "tMSCVerifyData");
            try
            {
                // Verification advances progress to 99, and each result records the reader type.
                serialNumbers = VerifyAllEcgs(NfcReaderInstance, tagsList, rawBlocks, selectedEcg, taskConfiguration.PI.ReaderType, ref progressCounter, 99);
            }
            catch (UserHaltRequest)
            {
                return ProgrammingCoreResult.End;
            }
            catch (Exception ex)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Both, "!! Exception !! " + ex.Message);
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                return ProgrammingCoreResult.End;
            }
            // Serials are reported before the pass/fail check, so tags that failed are listed as
            // well.
            OnProgrammedSerialsUpdate?.Invoke(serialNumbers);
            //Check if any device failed
            if (serialNumbers.FirstOrDefault(x => x.PassFailCode != 0) != null)
            {
                OnCriticalError?.Invoke(ProgrammingErrorsEnum.DataVerivicactionFailed, "tMSCVerifyErr");
                return ProgrammingCoreResult.End;
            }
            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, "ECGs successfully programmed");
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ProgramCompleted, "tMSCProgSuccess");
            OnProgressUpdated?.Invoke(100);
            OnProgrammingSuccessful?.Invoke();
            // The result tells the caller whether to wait for another group of tags.
            return taskConfiguration.SingleProgramming ? ProgrammingCoreResult.End : ProgrammingCoreResult.Continue;
        }

    }
}
