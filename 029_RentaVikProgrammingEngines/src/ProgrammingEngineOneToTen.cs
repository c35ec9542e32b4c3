/*
 * Programs one connected ECG at a time through a serial programmer, choosing between a banked
 * memory layout (the Dx2 path) and a flat memory layout (the Dx1 path). Start_Programming checks
 * the interface, builds the settings and runs ProgrammingThread either inline or on a new thread.
 * The thread opens the port, waits for a single ECG and tries to select bank 0 to pick the path,
 * then loops until single-shot mode or cancellation. Both paths turn the luminaire description
 * into address blocks, write them, read them back, and report progress, status text keys, serials
 * and errors through events. HaltRequest is the shared cancellation state checked between blocks,
 * and DataInUseReference lets UpdateProductionFileData change the active description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using RentaVik;
using RentaVik.MemoryBanks;
using RentaVik.FamilyProgramming;

using RentaVik.XmlData;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;

using OneToTenHW;

namespace RentaVik.ProgrammingEngines
{
    public class ProgrammingEngineOneToTen : IProgrammingEngineCore, IProgrammingEngineEvents, ILogger
    {
        /// <summary>
        /// One contiguous run of bytes to write to, or read back from, a bank, starting at Address;
        /// the default constructor reserves the largest run of 8 bytes, and BankDx2.GetWriteBlocks
        /// trims it with Array.Resize.
        /// </summary>
        private class DataBlock
        {
            public byte[] Data;
            public int Address;

            public DataBlock()
            {
                Data = new byte[8];
            }

            public DataBlock(byte[] data, int address)
            {
                Data = data;
                Address = address;
            }

            public override string ToString()
            {
                // Formats as the address followed by the bytes in dash-separated hex, for example
                // "Adr: 16 -> 01-02-03".
                return string.Format("Adr: {0} -> {1}", Address, BitConverter.ToString(Data));
            }
        }

        /// <summary>
        /// Image of one 256-byte bank in the banked layout, where -1 marks an address with nothing
        /// to write, so written bytes can be told apart from zero bytes.
        /// </summary>
        private class BankDx2
        {
            public int Bank;
            public int[] Data;
            public byte[] Mask;

            public bool HasData
            {
                get
                {
                    // True when at least one address received data; ExtractDataDx2 drops banks for
                    // which this is false.
                    return Data.Any(x => x >= 0);
                }
            }

            public BankDx2(int bank)
            {
                Bank = bank;
                Data = new int[256];
                Mask = new byte[256];
                // Every address starts as -1 (unset); only AddData makes an entry non-negative.
                Utils.ArrayFill(Data, -1);
            }

            /// <summary>
            /// Merges one property into the bank image; null data or a negative bank or address is
            /// ignored.
            /// </summary>
            public void AddData(RawProgrammablePropertyData data)
            {
                if (data == null) return;
                if (data.bank < 0 || data.address < 0) return;       

                // A zero bitMask means whole bytes: byteData is copied from data.address onward,
                // and an address plus length past 255 would throw on the array index.
                if (data.bitMask == 0)
                {
                    for (int i = 0; i < data.byteData.Length; i++)
                    {
                        Data[data.address+i] = data.byteData[i];
                        Mask[data.address+i] = 0;
                    }
                }
                else
                {                    
                    // Bit-field case: an unset byte is first treated as 0, then the masked bits
                    // are replaced and the rest kept. Example: existing 0xF0, bitMask 0x0F,
                    // bitData 0x05 gives 0xF0 | 0x05 = 0xF5; a second field in the same byte then
                    // merges with that value.
                    if (Data[data.address] < 0) Data[data.address] = 0;
                    int tmp = Data[data.address];
                    tmp &= ~data.bitMask;
                    tmp |= (data.bitData & data.bitMask);
                    Data[data.address] = tmp;
                }
            }

            /// <summary>
            /// Splits the set addresses into blocks of at most 8 bytes in ascending address order.
            /// A run is closed by an unset address or when it reaches 8 bytes. Example: addresses
            /// 0..9 and 20..21 set give blocks at 0 (8 bytes), 8 (2 bytes) and 20 (2 bytes).
            /// </summary>
            public List<DataBlock> GetWriteBlocks()
            {
                List<DataBlock> result = new List<DataBlock>();
                DataBlock db = null;
                int state = 0;

                // Every bank except bank 1 gets a fixed one-byte block at address 0x02 placed
                // before its data blocks; the verify loop in ProgrammingDx2 skips address 0x02 on
                // these banks.
                if (Bank != 1) result.Add(new DataBlock(new byte[] { 0x55 }, 0x02));

                for (int i = 0; i < Data.Length; i++)
                {
                    if (Data[i] >= 0)
                    {
                        // state counts the bytes already in the current block: 0 means no open
                        // block, so a new one starts at this address.
                        if (state == 0)
                        {
                            db = new DataBlock();
                            db.Address = i;
                            db.Data[0] = (byte)Data[i];
                            state++;
                        }
                        else if (state < 8)
                        {
                            db.Data[state] = (byte)Data[i];
                            state++;
                            if (state == 8)
                            {
                                // A full 8-byte block is kept as created and the next set address
                                // opens a new block.
                                result.Add(db);
                                state = 0;
                            }
                        }
                    }
                    else
                    {
                        // An unset address ends a partial block, which is shrunk to the number of
                        // bytes it holds.
                        if (state > 0)
                        {
                            Array.Resize(ref db.Data, state);
                            result.Add(db);
                            state = 0;
                        }
                    }
                }

                // Closes a run that reaches address 255 without a gap, which the loop itself never
                // emits.
                if (state > 0)
                {
                    Array.Resize(ref db.Data, state);
                    result.Add(db);
                }

                return result;
            }            
        }

        /// <summary>
        /// Receives every message from Log, with this engine's ToString() as the source text.
        /// </summary>
        public event EventHandler<LogEventArgs> OnLog;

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
        public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;

        /// <summary>
        /// Created anew by each Start_Programming call; Stop_Programming cancels it and MustStop
        /// and the wait calls in ProgrammingThread observe it.
        /// </summary>
        CancellationTokenSource HaltRequest;
        /// <summary>
        /// The luminaire from the latest Start_Programming, which UpdateProductionFileData edits
        /// while programming runs.
        /// </summary>
        LuminaireDescriptionData DataInUseReference;

        /// <summary>
        /// Read size used by ReadBank and the largest block GetWriteBlocks makes, both 8 bytes.
        /// </summary>
        const int BlockSizeDx2 = 8;
        /// <summary>
        /// Interface key passed to the property extraction calls for the banked path; the shorter
        /// key below serves the flat path.
        /// </summary>
        const string InterfaceStringDx2 = "INV2";
        const string InterfaceString1to10 = "INV";

        /// <summary>
        /// Flat-path data extraction: gathers the programmable data of every sub device, without
        /// checking ToProgram, plus the DALI properties under the flat interface key with the bank
        /// list { 0 }. It then loads everything into a 0x100-sized OneToTenMemory and asks it for
        /// the blocks covering that range.
        /// </summary>
        private void ExtractFullData(EcgDescriptionData descriptionData, out List<OneToTenProgrammingBlock> blocksList)
        {
            OneToTenMemory memory = new OneToTenMemory(0x100);
            List<RawProgrammablePropertyData> list = new List<RawProgrammablePropertyData>();
            foreach (SubDeviceData sub in descriptionData.SubDevices.SubDevice)
            {
                //add all properties from the sub devices
                list.AddRange(sub.ExtractProgrammableData(""));
            }
            //add all DALI properties
            if (descriptionData.DALIProperties != null)
            {
                list.AddRange(descriptionData.DALIProperties.ExtractProgrammableData(InterfaceString1to10, 0, false, new List<int>() { 0 }));
            }
            //add programmable data to memory
            foreach (RawProgrammablePropertyData data in list)
            {
                memory.Add(data);
            }
            //extract sequence
            blocksList = memory.GetProgrammableBlocks(0x100);
        }

        private void Log(string text, LogMessageSeverity severity = LogMessageSeverity.NORMAL, LogDestination d = LogDestination.DEBUG)
        {
            // The null-conditional call makes logging a no-op when nobody subscribed.
            OnLog?.Invoke(this, new LogEventArgs(ToString(), severity, d, text));
        }

        public List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi)
        {
            // Scanning is not offered by this engine; callers must connect a single ECG and use
            // Start_Programming.
            throw new NotSupportedException();
        }

        public void Stop_Programming()
        {
            // Does nothing before the first Start_Programming, because HaltRequest is only created
            // there.
            HaltRequest?.Cancel();    
        }

        bool MustStop()
        {
            // Reads as false when no run has been started yet.
            return HaltRequest?.IsCancellationRequested ?? false;
        }

        /// <summary>
        /// Returns PGM202 at once for any interface type other than CalvarixProgrammer110V. With
        /// UseThread the call returns PGM1003 right after starting the thread, so the real outcome
        /// arrives only through the events; otherwise it returns the result of the last programmed
        /// ECG.
        /// </summary>
        public ProgrammingErrorsEnum Start_Programming(LuminaireDescriptionData programmingData, ProgrammingTaskOption options)
        {
            if (!(options.SelectedPI is CalvarixProgrammer110V))
            {
                Log("Invalid programming interface!", LogMessageSeverity.NORMAL);
                return ProgrammingErrorsEnum.PGM202;
            }

            //extract settings
            OneToTenProgrammingSettings PgmSettings = new OneToTenProgrammingSettings(programmingData, options);
          
            //setup trigger
            HaltRequest = new CancellationTokenSource();

            //setup reference
            DataInUseReference = PgmSettings.Luminaire;

            //disable family programming control
            if (PgmSettings.DisableFamilyProgramming)
            {
                // With the engine set to null, the family conversion check in ProgrammingDx2 has
                // no engine to use when the connected ECG does not match the file.
                PgmSettings.FamilyProgrammingEngine = null;
            }

            //spawn thread
            if (options.UseThread)
            {
                Thread th = new Thread(() => ProgrammingThread(PgmSettings));
                th.Start();
                return ProgrammingErrorsEnum.PGM1003;
            }
            else return ProgrammingThread(PgmSettings);
        }

        /// <summary>
        /// Only the data id "powerondelay", compared case-insensitively, is handled: the value goes
        /// to the "EOL-0:HoldOnTime" property of the luminaire in use. Other ids, a missing
        /// property or no prior Start_Programming leave everything unchanged, and a null dataId
        /// throws from ToLower.
        /// </summary>
        public void UpdateProductionFileData(string dataId, string value, int instance)
        {
            if (DataInUseReference != null)
            {
                if (dataId.ToLower() == "powerondelay")
                {
                    DaliPropertyData holdOnTime = DataInUseReference.SearchForProperty("EOL-0:HoldOnTime");
                    if (holdOnTime != null)
                    {
                        holdOnTime.SetScaleSetValue(value, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole station cycle: open the port, then repeatedly wait for exactly one ECG,
        /// program it, and wait for it to be removed. LastResult keeps the result of the most
        /// recent ECG or the last critical error, and the port is always closed at Finish before
        /// OnProgrammingThreadFinished is raised.
        /// </summary>
        ProgrammingErrorsEnum ProgrammingThread(OneToTenProgrammingSettings Settings)
        {
            ProgrammingErrorsEnum LastResult = ProgrammingErrorsEnum.PGM1003;

            // Local helper that records the error code as this method's result and raises
            // OnCriticalError with the status text key.
            void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
            {
                LastResult = code;
                OnCriticalError?.Invoke(code, textCode);
            }

            OneToTenCalvarixHwDx2 pi = null;

            OnProgressUpdated?.Invoke(0);
            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO, "tMSCInit");

            if (Settings.ProgrammingInterface is CalvarixProgrammer110V)
            {
                try
                {
                    pi = new OneToTenCalvarixHwDx2();                    
                    // An exception while creating or opening the port is reported as PGM205 and
                    // skips straight to cleanup.
                    pi.Open((Settings.ProgrammingInterface as CalvarixProgrammer110V).ComPort);
                }
                catch (Exception ex)
                {
                    Log("Error opening the 1to10 Calvarix Programmer.");
                    Log(ex.ToString());
                    RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "dNoProgrammingInterface");
                    goto Finish;
                }
            }

            // Reached when Settings.ProgrammingInterface is not a CalvarixProgrammer110V, since
            // the open-failure path has already jumped to Finish.
            if (pi == null)
            {
                Log("Invalid programming interface!", LogMessageSeverity.NORMAL);
                RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "dNoProgrammingInterface");
                goto Finish;
            }

            while (true)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.BUSY, "tMSCWaitForOneEcg");

                // A false return ends the loop without programming, for example once the halt
                // token stops the wait.
                if (!pi.WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus.ConnectedOneEcg, HaltRequest.Token)) break;
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.READY, "tDetectingEcg");

                // Bank selection doubles as detection: a device that accepts bank 0 is handled by
                // the banked path, any other by the flat path.
                if (pi.SelectBank(0))
                {
                    LastResult = ProgrammingDx2(pi, Settings);
                }
                else
                {
                    LastResult = ProgrammingDx1(pi, Settings);
                }

                // Checked after programming, so a halt during a write still lets that ECG's path
                // return its own result first.
                if (Settings.SingleProgramming || HaltRequest.IsCancellationRequested) break;

                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.WARNING, "tMSCRemoveEcgs");
                // The next ECG is only accepted after the fixture reports no ECG, so the same
                // device is not programmed twice in a row.
                if (!pi.WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus.ConnectedNoEcgs, HaltRequest.Token)) break;

                OnProgressUpdated?.Invoke(0);
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.READY, "tPPReady");
            }

            Finish:
            try
            {
                // pi is still null when opening failed before construction finished, hence the
                // null-conditional call; a failing Close is only logged.
                pi?.Close();
            }
            catch (Exception e)
            {
                Utils.ConsoleOut("Cannot close the interface. Exception: " + e.Message);
                Log("Error closing the 1to10 Calvarix Programmer.");
            }

            OnProgrammingThreadFinished?.Invoke();

            return LastResult;
        }

        /// <summary>
        /// Trace hook used throughout the banked path; its body is empty, so these calls have no
        /// effect.
        /// </summary>
        void DebugWrite(string text)
        {
        }

        /// <summary>
        /// Builds one BankDx2 per sub device marked ToProgram that has at least one bank number
        /// under the banked interface key; only the first bank number is used. Read-only
        /// properties, properties flagged InternalSkipProgramming and names containing ":LockByte"
        /// are left out. Two sub devices sharing a bank number give two separate entries, written
        /// one after the other.
        /// </summary>
        void ExtractDataDx2(EcgDescriptionData ecg, List<BankDx2> dataToWrite)
        {
            foreach (SubDeviceData sub in ecg.SubDevices.SubDevice)
            {
                DebugWrite(sub.PgmName);
                if (sub.ToProgram)
                {
                    List<int> banks = sub.GetSubdeviceBankNumbers(InterfaceStringDx2);
                    if (banks.Count > 0)
                    {
                        BankDx2 singleBank = new BankDx2(banks.First());
                        foreach (DaliPropertyData pu in sub.PropertiesList)
                        {
                            if (!pu.IsReadOnly() && !pu.InternalSkipProgramming && !Utils.StrContains(pu.PgmName, ":LockByte"))
                            {
                                DebugWrite(" > " + pu.PgmName);
                                RawProgrammablePropertyData data = pu.GetProgrammableData(InterfaceStringDx2);
                                singleBank.AddData(data);
                            }
                        }

                        if (singleBank.HasData) dataToWrite.Add(singleBank);
                    }
                }
            }
        }

        /// <summary>
        /// Banked path: reads bank 0 to identify the ECG, maps the file data to the device if
        /// needed, writes every bank, resets, optionally verifies, and reports the serial from bank
        /// 0. Write and verify failures do not stop the run; they clear verOk so that a final
        /// PGM1007 is raised. Exceptions, a halt and an incompatible device jump to Finish with the
        /// error code set.
        /// </summary>
        ProgrammingErrorsEnum ProgrammingDx2(OneToTenCalvarixHwDx2 pi, OneToTenProgrammingSettings Settings)
        {
            ProgrammingErrorsEnum LastResult = ProgrammingErrorsEnum.PGM1;
            IOneToTenHwProgrammer hwInterface = null;

            void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
            {
                LastResult = code;
                OnCriticalError?.Invoke(code, textCode);
            }

            void RaiseProgrammingSuccessful()
            {
                LastResult = ProgrammingErrorsEnum.PGM_SUCCESSFUL;
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.SUCCESS, "tMSCProgSuccess");
                OnProgrammingSuccessful?.Invoke();
            }

            // Reads addresses 0x00 to 0xFF in 8-byte reads, for 32 reads and 256 bytes when all
            // succeed. A failed 8-byte read retries that span byte by byte; a failed single-byte
            // read sets address to 1000 to leave both loops, so the returned array is shorter than
            // 256 bytes.
            byte[] ReadBank()
            {
                List<byte> result = new List<byte>();
                int address = 0;
                while (address < 0x100)
                {
                    if (hwInterface.Read(address, BlockSizeDx2, out byte[] buffer))
                    {
                        result.AddRange(buffer);
                        address += BlockSizeDx2;
                    }
                    else
                    {
                        for (int i = 0; i < BlockSizeDx2; i++)
                        {
                            if (hwInterface.ReadByte(address, out byte singleByte))
                            {
                                result.Add(singleByte);
                                address++;
                            }
                            else
                            {
                                address = 1000;
                                break;
                            }
                        }
                    }
                }

                return result.ToArray();
            }


            EcgDescriptionData ecg = Settings.Luminaire.GetFirstEcg();

            MemoryBank0 Bank0Memory = null;
            hwInterface = pi;

            try
            {
                // Bank 0 is read before anything is written, so the identity and serial number
                // describe the device as it was connected.
                hwInterface.SelectBank(0);
                byte[] bank0raw = ReadBank();
                Bank0Memory = new MemoryBank0(MemoryBankRawSource.FROM_ECG, bank0raw);

            }
            catch (Exception e)
            {
                Log("Cannot correctly read bank 0!");
                Log(e.ToString());
                RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "tProgrammingInterfaceError");
                goto Finish;
            }


            // A clone, so setting the GTIN below does not change the luminaire held in Settings.
            EcgDescriptionData fileEcg = Settings.Luminaire.GetFirstEcg().Clone();

            // The data is used unchanged only when both the GTIN and the major firmware version
            // from bank 0 match the file's first ECG.
            if (Bank0Memory.GTIN != fileEcg.GetGTIN() || Bank0Memory.Fw_high != fileEcg.GetFwMajor())
            {
                //first, check maybe the GTIN is the same for Hw/Fw version mismatch
                if (Bank0Memory.Fw_high == fileEcg.GetFwMajor() && FamilyProgrammingDeviceList.IsTheSameEcg(Bank0Memory.GTIN, fileEcg.GetGTIN()))
                {
                    //just set the same GTIN
                    fileEcg.MetaData.GTIN = Bank0Memory.GTIN;
                }
                //second, probably there is a need to do a family conversion
                else
                {
                    //build the ECGIdentification based on the connected ECG data
                    List<EcgIdentification> connectedEcgIdentification = new List<EcgIdentification>();
                    // Any other mismatch builds a one-entry identification list from the device's
                    // GTIN, firmware and hardware versions and asks the family programming engine
                    // for mapped luminaire data.
                    connectedEcgIdentification.Add(new EcgIdentification(Bank0Memory.GTIN, (int)Bank0Memory.Fw_high, (int)Bank0Memory.Hw_high));

                    //set status
                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.PROCESSING, "tFamilyConversionInProgress");

                    //write info to the log
                    Log(string.Format("Connected ECG: {0}-{1} -- Expected: {2}-{3}", Bank0Memory.GTIN, Bank0Memory.Fw_high, fileEcg.GetGTIN(), fileEcg.GetFwMajor()));

                    //launch conversion
                    if(ProgrammingEnginesCommon.FamilyProgrammingCheck(Settings.FamilyProgrammingEngine, Settings.Luminaire, connectedEcgIdentification, OnFamilyProgrammingShowErrors, OnCriticalError, out LuminaireDescriptionData LuminaireDataMapped))
                    {
                        fileEcg = LuminaireDataMapped.GetFirstEcg();
                        Log("Using family programming mapped data.");
                    }
                    else
                    {
                        // With no mapping available the device is reported as incompatible
                        // (PGM303) and nothing is written.
                        Log("Cannot perform family programming mapping, incompatible configuration.");
                        RaiseCriticalError(ProgrammingErrorsEnum.PGM303, "tMSCBallastInComp");
                        goto Finish;
                    }

                }
            }
            else
            {
                // Matching device: a fresh clone of the whole luminaire, so data source
                // preparation below does not change Settings.
                fileEcg = Settings.Luminaire.Clone().GetFirstEcg();
            }

            // Data sources and references are prepared on the chosen copy before extraction, so
            // the extracted bytes reflect those references.
            fileEcg.PrepareDataSources(0);
            fileEcg.UpdateAllActiveReferences();

            List<BankDx2> DataToWrite = new List<BankDx2>();
            ExtractDataDx2(fileEcg, DataToWrite);

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.WORKING, "tProgramming");

            bool verOk = true;
            int idx = 0;

            try
            {
                foreach (BankDx2 dx2 in DataToWrite)
                {
                    // With verification the write phase fills 0 to 50 percent and the verify phase
                    // 50 to 100. Example: 4 banks with verification report 0, 12, 25 and 37 before
                    // each bank during writing (integer division).
                    if (Settings.VerifyData) OnProgressUpdated?.Invoke(50 * idx / DataToWrite.Count);
                    else OnProgressUpdated?.Invoke(100 * idx / DataToWrite.Count);

                    List<DataBlock> blocks = dx2.GetWriteBlocks();
                    DebugWrite("Writing bank: " + dx2.Bank);
                    // If a bank cannot be selected, its blocks are not written and the run
                    // continues with the next bank, but verOk is cleared.
                    if (hwInterface.SelectBank(dx2.Bank))
                    {
                        foreach (DataBlock db in blocks)
                        {
                            DebugWrite(" > Writing block @ " + db.Address);
                            // Halt is checked before each block, so a cancel takes effect between
                            // blocks and leaves the device partly written.
                            if (MustStop())
                            {
                                RaiseCriticalError(ProgrammingErrorsEnum.PGM312, "tProgrammingHalted");
                                goto Finish;
                            }
                            if (!hwInterface.Write(db.Address, db.Data))
                            {
                                Log(string.Format("Write failed! Bank: {0}, Address: {1}", dx2.Bank, db.Address));
                                DebugWrite("   > Failed!!!");
                                verOk = false;
                            }
                        }
                    }
                    else
                    {
                        DebugWrite(" > Failed!!!");
                        Log(string.Format("Bank selection failed! Bank: {0}", dx2.Bank));
                        verOk = false;
                    }

                    idx++;
                }

            }
            catch (Exception e)
            {
                Log("Error during write!");
                Log("Exception: " + e.ToString());
                RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "tProgrammingInterfaceError");
                goto Finish;
            }

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INIT, "tResettingDevice");

            // The reset runs only when every bank was selected and every block written.
            if (verOk)
            {
                try
                {
                    hwInterface.Reset();
                }
                catch (Exception e)
                {
                    Log("Error during reset!");
                    Log("Exception: " + e.ToString());

                    RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "tProgrammingInterfaceError");
                    goto Finish;
                }

            }

            if (verOk && Settings.VerifyData)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INIT, "tMSCVerifyData");
                try
                {
                    // Waits one second after the reset before reading anything back.
                    Thread.Sleep(1000);                    
                    
                    // Verification rebuilds the same blocks from the same bank images, so each
                    // read-back is compared with exactly the bytes that were written.
                    idx = 0;
                    foreach (BankDx2 dx2 in DataToWrite)
                    {
                        List<DataBlock> blocks = dx2.GetWriteBlocks();
                        OnProgressUpdated?.Invoke(50 + 50 * idx / DataToWrite.Count);
                        DebugWrite("Verifying bank: " + dx2.Bank);
                        if (hwInterface.SelectBank(dx2.Bank))
                        {
                            foreach (DataBlock db in blocks)
                            {
                                DebugWrite(" > Reading block @ " + db.Address);
                                // On every bank except bank 1, any block starting at 0x02, which
                                // includes the fixed block added by GetWriteBlocks, is not read
                                // back.
                                if (dx2.Bank == 1 || db.Address != 0x02)
                                {
                                    if (MustStop())
                                    {
                                        RaiseCriticalError(ProgrammingErrorsEnum.PGM312, "tProgrammingHalted");
                                        goto Finish;
                                    }
                                    if (!hwInterface.Read(db.Address, db.Data.Length, out byte[] buffer))
                                    {
                                        Log(string.Format("Read failed! Bank: {0}, Address: {1}, Length: {2}", dx2.Bank, db.Address, db.Data.Length));
                                        verOk = false;
                                    }
                                    else
                                    {
                                        DebugWrite("   > Failed!!!");
                                        // The read length equals the written block length, so the
                                        // comparison covers exactly the bytes this run wrote.
                                        if (!Utils.CompareArrayData(db.Data, buffer))
                                        {
                                            Log(string.Format("Verify failed! Bank: {0}, Address: {1}, Length: {2}", dx2.Bank, db.Address, db.Data.Length));
                                            verOk = false;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            DebugWrite(" > Failed!!!");
                            Log(string.Format("Bank selection during verify failed! Bank: {0}", dx2.Bank));
                            verOk = false;
                        }

                        idx++;
                    }
                }
                catch (Exception e)
                {
                    Log("Error during verifying!");
                    Log("Exception: " + e.ToString());
                    RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "tProgrammingInterfaceError");
                    goto Finish;
                }
            }

            OnProgressUpdated?.Invoke(100);

            if (verOk)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.SUCCESS, "tResettingDevice");

                // The serial comes from the bank 0 read taken before programming and is reported
                // in decimal.
                ulong serial = Bank0Memory.SerialNumber;

                OnProgrammedSerialsUpdate?.Invoke(new List<ProgrammedEcgData> { new ProgrammedEcgData(fileEcg, serial.ToString(), 0, InterfaceStringDx2, 0 , 1)});
                RaiseProgrammingSuccessful();
                LastResult = ProgrammingErrorsEnum.PGM_SUCCESSFUL;
            }
            else
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ERROR, "tResettingDevice");

                // Both branches raise PGM1007 and differ only in the status text key.
                if (Settings.VerifyData)RaiseCriticalError(ProgrammingErrorsEnum.PGM1007, "tMSCVerifyErr");
                else RaiseCriticalError(ProgrammingErrorsEnum.PGM1007, "wFailed");
            }
            Finish:
            return LastResult;
        }


        /// <summary>
        /// Flat-memory path for devices that reject bank selection: identifies the device from
        /// fixed addresses and checks its model id against the file, writes every block from
        /// ExtractFullData, then verifies all of them. Unlike the banked path there is no family
        /// conversion, and a model id mismatch is rejected.
        /// </summary>
        ProgrammingErrorsEnum ProgrammingDx1(OneToTenCalvarixHwDx2 pi, OneToTenProgrammingSettings Settings)
        {
            ProgrammingErrorsEnum LastResult = ProgrammingErrorsEnum.PGM1003;
            IOneToTenHwProgrammer hwInterface = null;


            // Mask 0 writes the block's bytes as they are. Otherwise a single byte is read, the
            // masked bits are cleared and Bytes[0] is OR-ed in. Example: read 0xAB, Mask 0x0F,
            // Bytes[0] 0x05 gives (0xAB & 0xF0) | 0x05 = 0xA5. A failed read returns false without
            // writing.
            bool WritePgm(OneToTenProgrammingBlock block)
            {
                bool result;

                if (block.Mask == 0)
                {
                    result = hwInterface.Write(block.StartAddress, block.Bytes);
                }
                else
                {
                    bool ok =  hwInterface.ReadByte(block.StartAddress, out byte singleByte);
                    if (!ok) return false;

                    singleByte &= (byte)~block.Mask;
                    singleByte |= block.Bytes[0];

                    result = hwInterface.WriteByte(block.StartAddress, singleByte);
                }
                return result;
            }

            // Mask 0 compares the whole read-back with the block's bytes. Otherwise only the
            // masked bits are compared with Bytes[0]. Example: read 0xA5, Mask 0x0F gives 0x05,
            // which matches Bytes[0] 0x05; a Bytes[0] with bits outside the mask would never
            // match.
            bool VerifyPgm(OneToTenProgrammingBlock block)
            {
                if (block.Mask == 0)
                {
                    bool ok = hwInterface.Read(block.StartAddress, block.Bytes.Length, out byte[] buffer);
                    if (!ok || !Utils.CompareArrayData(block.Bytes, buffer))
                    {
                        Log("Verify error! "+block.ToString()+" != " + BitConverter.ToString(buffer), LogMessageSeverity.WARNING);
                        return false;
                    }
                    return true;
                }
                else
                {
                    bool ok = hwInterface.ReadByte(block.StartAddress, out byte singleByte);
                    if(!ok)
                    {
                        Log("Verify error! " + block.ToString() + ", reading error!", LogMessageSeverity.WARNING);
                        return false;
                    }
                    singleByte &= block.Mask;                        
                    
                    if (singleByte == block.Bytes[0])
                    {                        
                        return true;
                    }
                    Log(string.Format("Verify error! {0} != {1}", block.ToString(), singleByte), LogMessageSeverity.WARNING);
                    return false;
                }               
            }

            void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
            {
                LastResult = code;
                OnCriticalError?.Invoke(code, textCode);
            }

            void RaiseProgrammingSuccessful()
            {
                LastResult = ProgrammingErrorsEnum.PGM_SUCCESSFUL;
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.SUCCESS, "tMSCProgSuccess");
                OnProgrammingSuccessful?.Invoke();
            }


            // The file's first ECG, used for the model id check and for the serial report.
            EcgDescriptionData ecg = Settings.Luminaire.GetFirstEcg();
            string serialText = "";
            ulong serial = 0;

            // Wraps the opened port in the flat-memory programmer; the banked path instead uses
            // the port object itself.
            hwInterface = new OneToTenCalvarixHw(pi);


            try
            {
                //check for Comlight430R
                bool ok = hwInterface.Read(0x39, 2, out byte[] buffer);

                if (ok && Utils.CompareArrayData(new byte[] { 89, 0 }, buffer))
                {
                    ok = hwInterface.Read(0x2C, 4, out byte[] buffer2);
                    // The four bytes are treated as big-endian: on a little-endian host they are
                    // reversed before conversion, so bytes 00 00 01 02 give 258.
                    if (BitConverter.IsLittleEndian) Array.Reverse(buffer2);
                    UInt32 id = BitConverter.ToUInt32(buffer2, 0);
                    if (id != ecg.MetaData.ModelIDint)
                    {
                        Log(string.Format("ECG is not compatible with this production file! Connected: {0} => Expected: {1}", id, ecg.MetaData.ModelIDstring), LogMessageSeverity.WARNING);
                        RaiseCriticalError(ProgrammingErrorsEnum.PGM303, "tMSCBallastInComp");
                        goto Finish;
                    }

                    ok = hwInterface.Read(0x32, 7, out buffer2);
                    serialText = Utils.ByteArrayToString(buffer2);

                }
                else
                {
                    //check for Comlight325 as alternative
                    ok = hwInterface.Read(0x14, 5, out buffer);
                    if (ok && Utils.CompareArrayData(new byte[] { 73, 110, 118, 101, 110 }, buffer))
                    {
                        ok = hwInterface.Read(0x0B, 5, out buffer);
                        // The id is the big-endian pair at offsets 3 and 4 of the 5 bytes read
                        // from 0x0B, for example 0x01, 0x02 giving 258.
                        UInt32 id = (UInt32)(buffer[3] * 256) + buffer[4];

                        if (id != ecg.MetaData.ModelIDint)
                        {
                            Log(string.Format("ECG is not compatible with this production file! Connected: {0} => Expected: {1}", id, ecg.MetaData.ModelIDint), LogMessageSeverity.WARNING);
                            RaiseCriticalError(ProgrammingErrorsEnum.PGM303, "tMSCBallastInComp");
                            goto Finish;
                        }

                        ok = hwInterface.Read(0x00, 8, out buffer);
                        serialText = Utils.ByteArrayToString(buffer);
                    }
                    else
                    {
                        // Neither signature matched: a successful read means an unknown device
                        // (PGM303), a failed read means a communication error (PGM1009).
                        if (ok)
                        {
                            Log("Unknown ECG connected");
                            RaiseCriticalError(ProgrammingErrorsEnum.PGM303, "tMSCBallastInComp");
                        }
                        else
                        {
                            Log("Cannot read the ID memory locations");
                            RaiseCriticalError(ProgrammingErrorsEnum.PGM1009, "dOTProgrammerCommError");
                        }
                        goto Finish;
                    }
                }
            }
            catch (Exception e)
            {
                Log("Error reading block! >> " + e.ToString(), LogMessageSeverity.WARNING);
                RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "dNoProgrammingInterface");
                goto Finish;
            }


            // The blocks come straight from the file's first ECG in Settings, with no cloning or
            // mapping; the model id check above is the only compatibility gate.
            ExtractFullData(Settings.Luminaire.GetFirstEcg(), out List<OneToTenProgrammingBlock> BlocksList);

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.WORKING, "tProgramming");

            // Verification is always switched on for this path, so the 50/50 progress split below
            // always applies and the setting stays true in Settings afterwards.
            Settings.VerifyData = true;

            int progress = 100;
            if (Settings.VerifyData) progress = 50;

            // A halt is checked before each block; an exception from a write aborts with PGM205,
            // while a false return from WritePgm does not stop the loop.
            for (int i = 0; i < BlocksList.Count; i++)
            {
                OnProgressUpdated?.Invoke(progress * i / BlocksList.Count);
                OneToTenProgrammingBlock block = BlocksList[i];
                if (MustStop())
                {
                    RaiseCriticalError(ProgrammingErrorsEnum.PGM312, "tProgrammingHalted");
                    goto Finish;
                }
                try
                {
                    WritePgm(block);
                }
                catch (Exception e)
                {
                    Log("Error Writing block! " + block.ToString() + " >> " + e.ToString(), LogMessageSeverity.WARNING);
                    RaiseCriticalError(ProgrammingErrorsEnum.PGM205, "tProgrammingInterfaceError");
                    goto Finish;
                }
            }

            // In this method verOk becomes true once any block fails to verify or throws during
            // reading, and true leads to PGM311.
            bool verOk = false;

            if (Settings.VerifyData)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INIT, "tMSCVerifyData");
                for (int i = 0; i < BlocksList.Count; i++)
                {
                    // Progress runs from 50 to 100 percent; for example, 10 blocks report 50, 55,
                    // 60 and so on.
                    OnProgressUpdated?.Invoke(progress + progress * i / BlocksList.Count);
                    OneToTenProgrammingBlock block = BlocksList[i];
                    if (MustStop())
                    {
                        RaiseCriticalError(ProgrammingErrorsEnum.PGM312, "tProgrammingHalted");
                        goto Finish;
                    }
                    try
                    {
                        // Verification keeps going after a mismatch, so every failing block is
                        // logged before the result is decided.
                        if (!VerifyPgm(block)) verOk = true;
                        
                    }
                    catch (Exception e)
                    {
                        Log("Error Reading block! " + block.ToString() + " >> " + e.ToString(), LogMessageSeverity.WARNING);
                        verOk = true;
                    }
                }
            }

            OnProgressUpdated?.Invoke(100);

            if (verOk)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ERROR, "tProgramming");

                RaiseCriticalError(ProgrammingErrorsEnum.PGM311, "tMSCVerifyErr");
            }
            else
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.SUCCESS, "tProgramming");

                // The serial text is parsed as a hexadecimal number and reported in decimal, so
                // "1A" becomes "26".
                serial = ulong.Parse(serialText, System.Globalization.NumberStyles.HexNumber);

                // Reports the file's first ECG, the decimal serial and the flat interface key to
                // OnProgrammedSerialsUpdate before raising success.
                OnProgrammedSerialsUpdate?.Invoke(new List<ProgrammedEcgData> { new ProgrammedEcgData(ecg, serial.ToString(), 0, InterfaceString1to10,0,1) });
                RaiseProgrammingSuccessful();
            }
            Finish:
            return LastResult;
        }
    }
}
