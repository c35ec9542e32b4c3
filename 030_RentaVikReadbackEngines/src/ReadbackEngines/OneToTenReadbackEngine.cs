/*
 * Reads the memory of one ECG attached to a CalvarixProgrammer110V interface and publishes the
 * result through events and GetRawReadbackValues. Each StartConnectedEcgReadback overload clears
 * the stored result, creates a new cancellation source and runs OneToTenReadBackThread inline or
 * on a new thread. That method opens the hardware, waits for the ECG and probes bank 0. If bank 0
 * is selectable, ReadbackCodeDx2 reads banks through ReadBankDx2; otherwise ReadbackCodeGen1 reads
 * a flat 256-byte image. StopOperation cancels the token that the read loops poll, and
 * ReadDriverInfo runs a synchronous bank-0 read and interprets the stored result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;
using RentaVik.XmlData;
using OneToTenHW;


namespace ReadbackEngines
{
    /// <summary>
    /// One bank's readback: the bank number and its byte values, kept as ints so ReadbackCodeDx2
    /// can check and encode them.
    /// </summary>
    class BankDataContainer
    {
        public int                  Bank;
        public List<int>            Data;

        public BankDataContainer()
        {
            Data = new List<int>();
        }

        public BankDataContainer(int bank,  List<int>   data)
        {
            Bank = bank;
            Data = data;
        }

        /// <summary>
        /// Used only for display and debugging, e.g. a 32-byte bank 3 prints "Bank: 3, Length: 32".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Bank: {0}, Length: {1}", Bank, Data.Count);
        }
    }

    class OneToTenReadbackEngine : IReadbackEngine, IReadbackEngineEvents, ILogger
    {
        #region public events

        public event Action<int>                                                                               OnReadProgressUpdate;
        public event Action<ProgrammingErrorsEnum, string>                                                     OnReadingCriticalError;
        public event Action<ProgrammingMessagesEnum, string>                                                   OnReadingStatusUpdate;
        public event Action                                                                                    OnReadingSuccessful;
        public event Action                                                                                    OnReadingThreadFinished;
        public event Action<EcgFullInfo>                                                                       OnDetectingEcgFinished;
        public event Action<List<EcgMonitoringReadbackBlock>>                                                  OnMonitoringDataUpdate;
        public event Action                                                                                    OnMonitoringThreadFinished;
        public event Action                                                                                    OnResetThreadFinished;
        public event EventHandler<LogEventArgs>                                                                OnLog;
#pragma warning disable 67
        public event Action OnMonitorReadingStart;
#pragma warning restore 67

        #endregion

        #region private fields

        /// <summary>
        /// Set through SetProgrammingInterface before a readback; its type picks the hardware
        /// driver, and its ID is used to open the device.
        /// </summary>
        private ProgrammingInterfaceBase        ProgrammingInterface;
        /// <summary>
        /// Replaced by every readback start and by PrepareCancelToken, so StopOperation only
        /// cancels the operation started last; every read loop and the ECG wait poll this token.
        /// </summary>
        private CancellationTokenSource         haltRequestSource;
        /// <summary>
        /// Result of the last readback; reset to null at each start and only assigned by a reader
        /// that returned true, so null means failed, cancelled or still running.
        /// </summary>
        private ReadbackFormat                  ReadbackEcgData;
        #endregion

        #region ILogger implementation

        private void Log(string message, LogMessageSeverity severity = LogMessageSeverity.Normal, LogDestination destination = LogDestination.Console)
        {
            // The engine's ToString is passed as the source name of every log entry.
            OnLog?.Invoke(this, new LogEventArgs(this.ToString(), severity, destination, message));
        }

        #endregion

        #region IReadbackEngine

        public string GetReadBarcode()
        {
            throw new NotSupportedException();
        }

        public void ReadBarcodeBlocking(ProgrammingInterfaceBase PI)
        {
            throw new NotSupportedException();
        }

        public void StopOperation()
        {
            // The null check lets a stop arrive before any readback has created the token.
            haltRequestSource?.Cancel();
        }

        public void PrepareCancelToken()
        {
            haltRequestSource = new CancellationTokenSource();
        }

        public void SetProgrammingInterface(ProgrammingInterfaceBase PI)
        {
            ProgrammingInterface = PI;
        }

        #endregion

        #region Connected ECG readback

        public RentaVik.XmlData.ReadbackFormat GetRawReadbackValues()
        {
            return ReadbackEcgData;
        }

        public void DetectConnectedEcg()
        {
            throw new NotImplementedException();
        }

        public void EditMonitorData(byte DaliAddress, byte bank, byte offset, int length, long newData)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Used for running DALI external
        /// </summary>
        public EcgIdentificationData ReadDriverInfo()
        {
            return ReadDriverInfo(0);
        }

        public EcgIdentificationData ReadDriverInfo(byte address)
        {
            // Runs synchronously with banks {0}: ReadbackCodeDx2 removes bank 0 from that list
            // because it always reads it first, so only bank 0 is read and the progress loop never
            // runs, which avoids a division by a zero bank count.
            StartConnectedEcgReadback(0, new List<byte> { 0 }, false, true);

            EcgIdentificationData identificationData = null;
            // If the read failed or was cancelled, ReadbackEcgData stays null and null is
            // returned.
            if (ReadbackEcgData == null)
            {
                return null;
            }
            // ReadbackCodeGen1 tags its result OSRSER with the decoded serial in Header.Gtin,
            // while ReadbackCodeDx2 tags it INV2 and always puts bank 0 into Data, which the First
            // call in the other branch depends on.
            if (Utils.StrCmp(ReadbackEcgData.Interface.Type, "OSRSER") || Utils.StrCmp(ReadbackEcgData.Interface.Type, "INV"))
            {
                // A flat memory that matches neither serial layout leaves the header serial empty:
                // the driver cannot be identified.
                if (!uint.TryParse(ReadbackEcgData.Interface.Header.Gtin, out uint modelId))
                {
                    return null;
                }
                identificationData = new EcgIdentificationData(modelId);
            }
            else
            {
                var bank0 = ReadbackEcgData.Interface.Data.First(x => x.Bank == 0);
                identificationData = new EcgIdentificationData(bank0.DataBinary);
            }

            return identificationData;
        }

        public string ReadLuminaireGtin()
        {
            EcgIdentificationData identificationData = this.ReadDriverInfo(0);

            if (identificationData == null)
            {
                return null;
            }
            // A nonzero ModelID, as the flat-memory path yields from the serial, is preferred;
            // otherwise the GTIN from bank 0 is returned as text.
            if (identificationData.ModelID != 0)
            {
                return identificationData.ModelID.ToString();
            }
            else
            {
                return identificationData.GTIN.ToString();
            }
        }

        public string ReadLuminaireGtin(byte address)
        {
            return this.ReadLuminaireGtin();
        }

        public void ResetMonitoringDataBank(byte DaliAddress, byte bank)
        {
            throw new NotImplementedException();
        }

        public void StartMonitoringReadback(byte address, int timeout)
        {
            // Monitoring is never read by this engine: the error and the finished event are raised
            // at once on the caller's thread.
            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.NotRecognized, "tMonitoringNotSupported");
            OnMonitoringThreadFinished?.Invoke();
        }

        public void StartConnectedEcgReadback(byte address, bool skipMonitoring, bool disableThread)
        {
            // Clearing the result before the thread starts means a caller polling
            // GetRawReadbackValues sees null until the new read has succeeded.
            ReadbackEcgData = null;
            haltRequestSource = new CancellationTokenSource();
            if (disableThread)
            {
                // Inline mode blocks the caller until the whole readback, including the ECG wait,
                // is finished.
                OneToTenReadBackThread(skipMonitoring, null);
            }
            else
            {
                Thread thr = new Thread(() =>
                {
                    OneToTenReadBackThread(skipMonitoring, null);
                });
                thr.Start();
            }
        }

        /// <summary>
        /// A null banksToRead lets ReadbackCodeDx2 choose the banks from bank 0 and the monitoring
        /// flag; a list overrides that choice.
        /// </summary>
        private void OneToTenReadBackThread(bool skipMonitoring, List<int> banksToRead)
        {
            ReadbackEcgData = null;
            OneToTenHW.IOneToTenHwProgrammer    programmer = null;
            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.FwInitialize, "tMSCInit");

            //Is it a programming interface we cant read (would have died before this)?
            if (ProgrammingInterface != null && ProgrammingInterface is CalvarixProgrammer110V)
            {
                programmer = new OneToTenHW.OneToTenCalvarixHwDx2();
            }   

            if (programmer == null)
            {
                throw new Exception("Invalid programmer");
            }

            ReadConnectedEcg();

            try
            {
                // The local function may have replaced programmer with the OneToTenCalvarixHw
                // wrapper, so this closes the object that was used last; close errors are
                // swallowed so OnReadingThreadFinished is always raised after a read attempt.
                programmer?.Close();
            }
            catch { }

            OnReadingThreadFinished?.Invoke();

            // Every failure path raises at most one critical error and returns, so the success
            // events at its end fire only when a reader stored data and no stop was requested.
            void ReadConnectedEcg()
            {
                try
                {
                    programmer.Open(ProgrammingInterface.ID);
                }
                catch (Exception ex)
                {
                    Log("Cannot open the interface: " + ex.ToString(), LogMessageSeverity.Error, LogDestination.Console);
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MessageToProgrammingInterface, "tProgrammingInterfaceError");
                    return;
                }

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.InputDevice_WaitingForEcg, "tMSCWaitForOneEcg");
                try
                {
                    // The halt token lets StopOperation end the wait; a false result returns
                    // without any error event.
                    if (!programmer.WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus.AllConnected, haltRequestSource.Token, -1))
                    {
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Log("Read from the device error: " + ex.ToString(), LogMessageSeverity.Error, LogDestination.Console);
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.AssignShortAddressFail, "tProgrammingInterfaceError");
                    return;
                }

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.InputDevice_ReadingECG, "tREWReadingECG");

                // Whether bank 0 can be selected decides the protocol: selectable means banked
                // memory, otherwise the flat 256-byte layout read through the OneToTenCalvarixHw
                // wrapper.
                bool bankSelected;
                try
                {
                    bankSelected = programmer.SelectBank(0);
                }
                catch (Exception ex)
                {
                    Log("Read from the device error: " + ex.ToString(), LogMessageSeverity.Error, LogDestination.Console);
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.AssignShortAddressFail, "tProgrammingInterfaceError");
                    return;
                }
                if (bankSelected)
                {
                    try
                    {
                        // The out argument writes straight into ReadbackEcgData, so it stays null
                        // whenever the reader returns false before assigning it.
                        if (!ReadbackCodeDx2(programmer, skipMonitoring ? ReadbackMode.NoMonitoring : ReadbackMode.All, banksToRead, out ReadbackEcgData))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Read from the device error: " + ex.ToString(), LogMessageSeverity.Error, LogDestination.Console);
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.AssignShortAddressFail, "tProgrammingInterfaceError");
                        return;
                    }
                }
                else
                {
                    // The wrapper takes the already opened programmer, and the flat read below
                    // goes through it.
                    programmer = new OneToTenCalvarixHw(programmer);
                    try
                    {
                        if (!ReadbackCodeGen1(programmer, out ReadbackEcgData))
                        {
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Read from the device error: " + ex.ToString(), LogMessageSeverity.Error, LogDestination.Console);
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.AssignShortAddressFail, "tProgrammingInterfaceError");
                        return;
                    }
                }

                // A stop requested after the data was stored suppresses the completion events, but
                // ReadbackEcgData keeps the result.
                if (haltRequestSource.IsCancellationRequested)
                {
                    return;
                }

                OnReadProgressUpdate?.Invoke(100);
                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.InputDevice_Finnished, "tMSCCompleted");
                OnReadingSuccessful?.Invoke();
            }
        }

        /// <summary>
        /// Reads 32 blocks of 8 bytes, a 256-byte image, and falls back to single-byte reads for
        /// any block that fails; the result is returned even when bytes were unreadable, with an
        /// error event raised first.
        /// </summary>
        private bool ReadbackCodeGen1(OneToTenHW.IOneToTenHwProgrammer programmer, out ReadbackFormat readData)
        {
            List<int>       data = new List<int>();
            readData = null;
            bool            anyFailures = false;

            for (int idx = 0; idx < 32; idx++)
            {
                if (haltRequestSource.IsCancellationRequested)
                {
                    return false;
                }

                byte[] readbytes;

                if (programmer.Read(idx * 8, 8, out readbytes))
                {
                    data.AddRange(readbytes.Select(x => (int)(x)));
                }
                else
                {
                    Log($"Reading failed at block {idx * 8}", LogMessageSeverity.Debug, LogDestination.LogFile);
                    for (int internalIdx = 0; internalIdx < 8; internalIdx++)
                    {
                        byte readbyte;
                        if (programmer.ReadByte(internalIdx + idx * 8, out readbyte))
                        {
                            data.Add(readbyte);
                        }
                        else
                        {
                            Log($"Reading failed at address {internalIdx + idx * 8}", LogMessageSeverity.Debug, LogDestination.LogFile);
                            anyFailures = true;
                            // An unreadable byte is kept as -1 so later offsets stay aligned; the
                            // byte casts below turn it into 0xFF.
                            data.Add(-1);
                        }
                    }
                }

                // Progress runs 0..96 here, e.g. block 31 gives 800 * 31 / 256 = 96; the caller
                // reports 100 at the end.
                OnReadProgressUpdate?.Invoke((800 * idx) / 256);
            }

            if (anyFailures)
            {
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MessageToProgrammingInterface, "tProgrammingInterfaceError");
            }

            string serialNoDecoded = "";
            // Two fixed byte signatures pick the serial layout; if neither matches, the serial
            // stays an empty string.
            if (Utils.CompareArrayData(data.Skip(57).Take(2).Select(x => (byte)x).ToArray(), new byte[] { 0x59, 0x00 }))
            {
                // SerialNoRead
                byte[] arr = data.Skip(44).Take(4).Select(x => (byte)x).ToArray();
                // The four bytes at offsets 44..47 are read as a big-endian number, e.g. 00 00 01
                // 02 gives 258, so they are reversed on little-endian hosts before BitConverter.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(arr);
                }

                uint snValue = BitConverter.ToUInt32(arr, 0);

                serialNoDecoded = snValue.ToString();
            }
            else if (Utils.CompareArrayData(data.Skip(20).Take(5).Select(x => (byte)x).ToArray(), new byte[] { 0x49, 0x6E, 0x76, 0x65, 0x6E }))
            {
                //SerialNoRead2
                byte[] arr = data.Skip(11).Take(5).Select(x => (byte)x).ToArray();
                // Only the last two of the five bytes, offsets 14 and 15, form the serial as a
                // big-endian 16-bit value, e.g. 0x12 and 0x34 give 4660.
                serialNoDecoded = ((ushort)(arr[3] * 256 + arr[4])).ToString();
            }

            readData = new ReadbackFormat("OSRSER");
            readData.Interface.Mem = new List<ReadbackMemData>();
            readData.Interface.Mem.Add(new ReadbackMemData(Utils.ByteArrayToString(data.Select(x => (byte)x).ToArray())));
            // The flat layout has no firmware or hardware version, so those header fields are "-".
            readData.Interface.Header = new ReadbackHeader(serialNoDecoded, "-", "-");

            return true;
        }

        /// <summary>
        /// Returns null when the bank cannot be selected or a stop is requested. Otherwise it reads
        /// 8-byte blocks from offset 0, and after a failed block it reads single bytes until the
        /// first byte that fails. The bank length is therefore where reading stops: for an 11-byte
        /// bank, block 0 gives 8 bytes, block 8 fails, and bytes 8..10 are read before byte 11
        /// fails, giving 11 values.
        /// </summary>
        private List<int> ReadBankDx2(OneToTenHW.IOneToTenHwProgrammer programmer, int bank)
        {
            List<int>   data;

            if (programmer.SelectBank(bank))
            {
                data = new List<int>();

                bool goOn = true;
                int current = 0;

                while (goOn)
                {
                    //We cycled the whole roll over bank at 256 address. Theoretically impossible.
                    if (current >= 256)
                    {
                        // The 256 cap ends the loop for a bank whose every address answers, e.g.
                        // 32 successful blocks.
                        break;
                    }

                    if (haltRequestSource != null && haltRequestSource.IsCancellationRequested)
                    {
                        return null;
                    }

                    byte[] readbytes;

                    if (programmer.Read(current, 8, out readbytes))
                    {
                        data.AddRange(readbytes.Select(x => (int)x));
                        current += 8;
                    }
                    else
                    {
                        for (int internalIdx = 0; internalIdx < 8; internalIdx++)
                        {
                            if (haltRequestSource != null && haltRequestSource.IsCancellationRequested)
                            {
                                return null;
                            }

                            byte readbyte;
                            if (programmer.ReadByte(current, out readbyte))
                            {
                                data.Add(readbyte);
                            }
                            else
                            {
                                goOn = false;
                                break;
                            }

                            current++;
                        }
                    }
                }


                return data;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Reads bank 0 first and parses it as MemoryBank0 to learn LastMemoryBank and the header
        /// values, then reads the chosen banks and encodes each one into an INV2 ReadbackFormat.
        /// Returns false only on a stop between banks; consistency problems raise an error event
        /// but still return true.
        /// </summary>
        private bool ReadbackCodeDx2(
            OneToTenHW.IOneToTenHwProgrammer programmer,
            ReadbackMode readMode,
            List<int> listOfBanksToRead,
            out ReadbackFormat readData)
        {
            List<BankDataContainer> retList = new List<BankDataContainer>();
            List<int> listOfBanks = new List<int>();
            readData = null;
 
            var bank0 = ReadBankDx2(programmer, 0);

            MemoryBank0 mb0 = new MemoryBank0(MemoryBankRawSource.ArrayOfBytes, bank0.Select(x => (byte)x).ToArray());
            // Bank 0 is always the first entry, which ReadDriverInfo relies on when it searches
            // Data for bank 0.
            retList.Add(new BankDataContainer(0, bank0));

            if (listOfBanksToRead == null || listOfBanksToRead.Count == 0)
            {
                switch (readMode)
                {
                    case ReadbackMode.All:
                        // Above 200, banks 1..60 hold configuration and banks from 200 hold
                        // monitoring data. Enumerable.Range takes a count, so for LastMemoryBank
                        // 205 this adds banks 200..205.
                        if (mb0.LastMemoryBank > ReadbackConstants.PmdMemoryBankStart)
                        {
                            listOfBanks.AddRange(Enumerable.Range(1, ReadbackConstants.ClassicMemoryBankEnd));
                            // The count LastMemoryBank - 199 includes LastMemoryBank itself
                            // because the range starts at PmdMemoryBankStart.
                            listOfBanks.AddRange(Enumerable.Range(ReadbackConstants.PmdMemoryBankStart, mb0.LastMemoryBank - 199));
                        }
                        else
                        {
                            listOfBanks.AddRange(Enumerable.Range(1, mb0.LastMemoryBank));
                        }
                        break;

                    case ReadbackMode.NoMonitoring:
                        if (mb0.LastMemoryBank > ReadbackConstants.PmdMemoryBankStart)
                        {
                            listOfBanks.AddRange(Enumerable.Range(1, ReadbackConstants.ClassicMemoryBankEnd));
                        }
                        else
                        {
                            listOfBanks.AddRange(Enumerable.Range(1, mb0.LastMemoryBank));
                        }
                        break;

                    case ReadbackMode.OnlyMonitoring:
                        if (mb0.LastMemoryBank > ReadbackConstants.PmdMemoryBankStart)
                        {
                            // When LastMemoryBank is not above PmdMemoryBankStart, no monitoring
                            // banks exist and the list stays empty, so only bank 0 is returned.
                            listOfBanks.AddRange(Enumerable.Range(ReadbackConstants.PmdMemoryBankStart, mb0.LastMemoryBank - 199));
                        }
                        break;


                }
            }
            else
            {
                listOfBanks.AddRange(listOfBanksToRead);
                // Bank 0 is already read above, so it is dropped from an explicit list; other
                // duplicates stay and are read and stored again.
                listOfBanks.RemoveAll(x => x == 0);
            }

            int progCount = listOfBanks.Count;

            int current = 0;
            foreach (int bank in listOfBanks)
            {
                if (MustCancel())
                {
                    return false;
                }

                current++;

                // Reported before each read, e.g. with 3 banks: 33, 66, 100. An empty list never
                // enters the loop, so progCount is never used as a zero divisor.
                OnReadProgressUpdate?.Invoke(100 * current / progCount);

                var data = ReadBankDx2(programmer, bank);
                // A bank that cannot be selected is left out of the result instead of failing the
                // readback.
                if (data != null)
                {
                    retList.Add(new BankDataContainer(bank, data));
                }
            }

            // Validate the consistency

            foreach (var bankData in retList)
            {
                if (bankData.Bank != 0)
                {
                    // The first byte of a bank must equal its last address, e.g. an 11-byte bank
                    // must start with 10; only the first mismatching bank raises the error.
                    if (bankData.Data.Count == 0 || bankData.Data[0] != bankData.Data.Count - 1)
                    {
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MessageToProgrammingInterface, "tProgrammingInterfaceError");
                        break;
                    }

                }
            }

            readData = new ReadbackFormat("INV2");
            readData.Interface.Header = new ReadbackHeader(mb0.GTIN.ToString(), mb0.Fw_high.ToString(), mb0.Hw_high.ToString());
            readData.Interface.Data = new List<ReadbackDataEntry>();
            foreach (var bankdata in retList)
            {
                ReadbackDataEntry readbackBank = new ReadbackDataEntry();

                readbackBank.Bank = bankdata.Bank;
                // ReadBankDx2 stores only real byte values, so this cast loses nothing.
                readbackBank.Data = Utils.ByteArrayToString(bankdata.Data.Select(x => (byte)(x)).ToArray());

                readData.Interface.Data.Add(readbackBank);
            }

            OnReadProgressUpdate?.Invoke(100);
            return true;

            // Polled once per bank; a stop inside ReadBankDx2 shows up as a null bank, which the
            // loop leaves out of the result.
            bool MustCancel()
            {
                if (haltRequestSource != null && haltRequestSource.IsCancellationRequested)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Always skips monitoring and passes the banks as an explicit list. An empty list still
        /// lets ReadbackCodeDx2 pick the non-monitoring banks from bank 0.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, List<byte> banks, bool readProperties, bool disableThread)
        {
            ReadbackEcgData = null;
            haltRequestSource = new CancellationTokenSource();
            if (disableThread)
            {
                OneToTenReadBackThread(true, banks.Select(x => (int)x).ToList());
            }
            else
            {
                Thread thr = new Thread(() =>
                {
                    OneToTenReadBackThread(true, banks.Select(x => (int)x).ToList());
                });
                thr.Start();
            }
        }

        #endregion
    }
}
