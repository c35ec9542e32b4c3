/*
 * Reads data from DALI control gear through one of two hardware adapters and can also rewrite or
 * reset monitoring memory banks. Each hardware operation builds a fresh adapter wrapper from the
 * interface given to SetProgrammingInterface, opens and powers the bus, does its work and closes
 * the wrapper at the end. Progress, errors and completion are reported only through events. The
 * read paths first call DiscoverEcgs, which checks memory bank 0 and returns the list of addresses
 * the later loops walk. A shared CancellationTokenSource field is replaced when most public
 * operations start and is cancelled by StopOperation; a UserHaltRequest from the hardware calls
 * ends the work quietly, without an error event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.DaliHw;
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines {
    /// <summary>
    /// Public methods either run their work on the caller's thread or start a new thread and return
    /// at once, so the events can be raised on a worker thread. Results come back through return
    /// values (driver info, GTIN), through events (detection, monitoring), or through
    /// GetRawReadbackValues after a full readback.
    /// </summary>
    class DaliReadbackEngine: IReadbackEngine, IReadbackEngineEvents, ILogger {
        public event EventHandler<LogEventArgs> OnLog;

        /// <summary>
        /// Wraps the arguments in a LogEventArgs and raises OnLog; nothing happens if no handler is
        /// attached.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message) {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        /// <summary>
        /// Carries a percentage: 0 at discovery, 1 when bank reading begins, growing per bank, and
        /// 100 on success.
        /// </summary>
        public event Action<int> OnReadProgressUpdate;
        /// <summary>
        /// Carries an error code plus a text key such as "tMSCMagicErr" rather than a display
        /// message.
        /// </summary>
        public event Action<ProgrammingErrorsEnum, string> OnReadingCriticalError;
        public event Action<ProgrammingMessagesEnum, string> OnReadingStatusUpdate;
        /// <summary>
        /// Raised at the end of the driver-info, GTIN and full readback workers, whether they
        /// succeeded or not.
        /// </summary>
        public event Action OnReadingThreadFinished;
        public event Action OnReadingSuccessful;

        public event Action OnMonitoringThreadFinished;
        public event Action<List<EcgMonitoringReadbackBlock>> OnMonitoringDataUpdate;

        public event Action OnResetThreadFinished;

        public event Action<EcgFullInfo> OnDetectingEcgFinished;

        public event Action<List<EcgMonitoringReadbackBlock>> OnBanksReadFinished;

        public event Action OnMonitorReadingStart;

        public DaliReadbackEngine() {
        }

        /// <summary>
        /// Must hold a ProgrammingInterfaceDaliBase before any hardware operation starts, because
        /// every worker casts it to that type and then picks the adapter wrapper from its concrete
        /// type.
        /// </summary>
        private ProgrammingInterfaceBase ProgrammingInterface;

        public void SetProgrammingInterface(ProgrammingInterfaceBase PI) {
            ProgrammingInterface = PI;
        }

        /// <summary>
        /// Shared by all operations. A new source replaces the old one when an operation starts, so
        /// StopOperation reaches only the latest one. Wrappers that were already built keep the
        /// token they were given.
        /// </summary>
        private CancellationTokenSource haltRequestSource;
        /// <summary>
        /// Holds the result of the last full readback. It is cleared when a readback starts and set
        /// only when one finishes without aborting, so it is null while a read runs and after a
        /// failed read.
        /// </summary>
        private ReadbackFormat ReadbackEcgData;

        /// <summary>
        /// Reads every bank up to the last one the gear reports, plus its DALI variables. When
        /// skipMonitoring is true, reading stops at the classic-bank limit.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, bool skipMonitoring, bool disableThread) {
            ReadbackEcgData = null;
            haltRequestSource = new CancellationTokenSource();
            // When disableThread is true, the whole readback, events included, runs before this
            // method returns.
            if (disableThread) {
                NewReadbackThread(address, skipMonitoring, null, false);
            } else {
                System.Threading.Thread readingThread = new System.Threading.Thread(delegate () {
                    NewReadbackThread(address, skipMonitoring, null, false);
                });
                readingThread.Start();
            }
        }

        /// <summary>
        /// Reads only the banks in the list; a null or empty list means all banks. Monitoring banks
        /// are never skipped on this path.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, List<byte> banks, bool readProperties, bool disableThread) {
            ReadbackEcgData = null;
            haltRequestSource = new CancellationTokenSource();
            if (disableThread) {
                // The worker takes a skip flag, so readProperties is inverted here: false skips
                // the DALI variables and the address entry.
                NewReadbackThread(address, false, banks, !readProperties);
            }else {
                System.Threading.Thread readingThread = new System.Threading.Thread(delegate () {
                    NewReadbackThread(address, false, banks, !readProperties);
                });
                readingThread.Start();
            }
        }

        /// <summary>
        /// Passes 255 as the address, which the worker treats as "no specific short address".
        /// </summary>
        public EcgIdentificationData ReadDriverInfo() {
            return ReadDriverInfo(255);
        }

        /// <summary>
        /// Runs on the caller's thread and returns null if discovery fails or is stopped.
        /// OnReadingThreadFinished is still raised before it returns.
        /// </summary>
        public EcgIdentificationData ReadDriverInfo(byte ecgAddress) {
            haltRequestSource = new CancellationTokenSource();
            return DaliReadDriverInfoThread(ecgAddress);
        }

        public string ReadLuminaireGtin() {
            return ReadLuminaireGtin(255);
        }

        /// <summary>
        /// Runs on the caller's thread; the result is null when discovery fails or the GTIN read
        /// fails.
        /// </summary>
        public string ReadLuminaireGtin(byte ecgAddress) {
            haltRequestSource = new CancellationTokenSource();
            return DaliReadLuminaireGtinThread(ecgAddress);
        }

        /// <summary>
        /// Discovers the gear at the address and builds EcgIdentificationData from the raw bank 0
        /// bytes. Errors are reported through events, not thrown, except for an unknown interface
        /// type, which throws before the device is opened.
        /// </summary>
        private EcgIdentificationData DaliReadDriverInfoThread(byte ecgAddress) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            // The same adapter choice appears in every worker: only DaliMagicInterface and
            // CalvarixProgrammerDali are supported, and each wrapper gets the current halt token.
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            // DALI short addresses run from 0 to 63, so any larger value is folded to 255.
            // DiscoverEcgs and the loops treat 255 as the unaddressed case. For example, 64
            // becomes 255 and 12 stays 12.
            if (ecgAddress >= 64) {
                ecgAddress = 255;
            }
            EcgIdentificationData readData = null;
            byte[] dataMB0 = null;
            bool discovered = false;
            try {
                Utils.ConsoleOut(">>> Discovering ECGs");
                DiscoverEcgs(selectedInterface, hwMagic, ecgAddress,
                    out List<byte> availableAddressList,
                    out dataMB0,
                    out int instancesNumeber);
                // Set only when discovery ran to the end, because the out values are usable only
                // then.
                discovered = true;
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                // A halt is swallowed silently; any other failure, including
                // MultipleDriversConnectedException, is reported here as a generic MagicFailure.
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
            }
            if (discovered) {
                MemoryBank0 instanceMB0 = new MemoryBank0();
                instanceMB0.DecodeDali2rawData(dataMB0);

                // Built from the raw bytes that DiscoverEcgs extracted from the bank 0 answers.
                readData = new EcgIdentificationData(dataMB0);
            }
            // Close failures are ignored so that the finished event and the return still happen.
            try {
                hwMagic.Close();
            } catch {
            }
            OnReadingThreadFinished?.Invoke();

            return readData;
        }

        /// <summary>
        /// Discovers the gear, then reads six bytes from memory bank 1 and turns them into a
        /// decimal GTIN string.
        /// </summary>
        private string DaliReadLuminaireGtinThread(byte ecgAddress) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            string gtin = null;
            if (ecgAddress >= 64) {
                ecgAddress = 255;
            }
            List<byte> availableAddressList = null;
            bool discovered = false;
            try {
                DiscoverEcgs(selectedInterface, hwMagic, ecgAddress,
                    out availableAddressList,
                    out byte[] dataMB0,
                    out int instancesNumeber);
                discovered = true;
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
            }

            if (discovered) {
                // Only the first address in the list is read, because the loop body always ends
                // with break or returns a failure through break.
                foreach (byte addr in availableAddressList) {
                    try {
                        hwMagic.SendCommand(
                            new DaliActionQueryActualLevel(255)
                        );
                    } catch (UserHaltRequest) {
                        break;
                    } catch (Exception e) {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                        break;
                    }

                    // The answer buffer is cleared so that GetKeptAnswerList returns only the six
                    // answers queued here. The bank setup points reads at bank 1, position 3, and
                    // each queued read returns one byte.
                    hwMagic.ClearBuffer();
                    hwMagic.EnqueueMemoryBankSetup(1, 3);
                    for (int i = 0; i < 6; i++) {
                        hwMagic.Enqueue(new DaliActionReadMemory(addr));
                    }

                    try {
                        hwMagic.ExecuteSequence();
                    } catch (UserHaltRequest) {
                        break;
                    } catch (Exception e) {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                        break;
                    }

                    // The six answers are combined as a big-endian 48-bit number, with uid[0] as
                    // the most significant byte. For example, the bytes 00 00 00 00 01 02 give 258
                    // and the string "258".
                    byte[] uid = hwMagic.GetKeptAnswerList().Select(o => o.Answer).ToArray();
                    gtin = (((ulong)uid[0] << 40) + ((ulong)uid[1] << 32) + ((ulong)uid[2] << 24) + ((ulong)uid[3] << 16) + ((ulong)uid[4] << 8) + uid[5]).ToString();
                    break;
                }
            }

            try {
                hwMagic.Close();
            } catch {
            }
            OnReadingThreadFinished?.Invoke();

            return gtin;
        }

        /// <summary>
        /// Opens the adapter, powers the bus, waits for gear at the address, power-cycles it with
        /// 200 ms pauses, then reads and checks memory bank 0. It decides how many logical
        /// instances exist and which addresses to read. It throws on failure, so callers must catch
        /// and report the error; the out values are set only when it returns normally.
        /// </summary>
        private void DiscoverEcgs(ProgrammingInterfaceDaliBase selectedInterface, DaliHwInterface hwMagic, byte ecgAddress, out List<byte> availableAddressList, out byte[] dataMB0, out int instancesNumeber) {
            OnReadProgressUpdate?.Invoke(0);
            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.Initializing, "tMSCInit");

            Utils.ConsoleOut(">>> Open: " + selectedInterface.ID + " - " + selectedInterface.SerialNumber);
            // Opening and powering must come before every bus command below. Callers close the
            // wrapper themselves, even after this method throws.
            hwMagic.Open(selectedInterface.ID, selectedInterface.SerialNumber);

            Utils.ConsoleOut(">>> Check and power on");
            hwMagic.CheckAndPowerOn(0);

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.OneSearchingForSingleEcg, "tMSCWaitForOneEcg");
            // Blocks until gear answers at ecgAddress or the adapter gives up; the three numeric
            // arguments are passed straight to the wrapper.
            hwMagic.WaitForEcgConnected(ecgAddress, 100, 4, 0);

            // The bus is switched off, left off for 200 ms, then powered again before bank 0 is
            // read.
            hwMagic.SwitchPowerOff();
            Thread.Sleep(200);
            hwMagic.CheckAndPowerOn(0);

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.OneDiscoveringEcg, "tDiscoverEcgs");
            Thread.Sleep(200);

            // Bank 0 is read twice over: once as answer records for status analysis, and once as
            // plain bytes for the out parameter and MemoryBank0 decoding.
            List <DaliAnswerData> dataMB0toValidate = hwMagic.ReadAddressedMB0(ecgAddress);
            EcgDetectionStatus status = DaliHwInterface.AnalizyMemoryBank0(dataMB0toValidate);
            dataMB0 = DaliHwInterface.ExtractDataFromAnswerList(dataMB0toValidate);
            MemoryBank0 instanceMB0 = new MemoryBank0(MemoryBankRawSource.DaliMemoryBank, dataMB0);

            // Only two statuses continue: a single compliant device gives one instance, and a
            // multi-instance device gives its LogicalUnitCount. Every other status throws.
            switch (status) {
                case EcgDetectionStatus.OneNewAndFullCompliant:
                    instancesNumeber = 1;
                    break;
                case EcgDetectionStatus.OneMultiInstance:
                    instancesNumeber = instanceMB0.LogicalUnitCount;
                    break;
                default:
                    // NewReadbackThread reports this exception as MultipleEcgsConnected; the other
                    // workers report it as a generic MagicFailure.
                    throw new MultipleDriversConnectedException("dMultipleEcgsConnected");
            }

            // The address list depends on two things. Unaddressed with one instance gives {0xFF}.
            // Unaddressed with several instances runs addressing. Addressed with one instance
            // gives {ecgAddress}. Addressed with several instances scans for sibling instances.
            if (ecgAddress == 255) {
                if (instancesNumeber > 1) {
                    // With instances but no address given, PerformAddressing assigns or collects
                    // the short addresses and returns them.
                    availableAddressList = hwMagic.PerformAddressing(true);
                } else {
                    availableAddressList = new List<byte>() { 0xFF };
                }
            } else {
                if (instancesNumeber > 1) {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.OneDiscoveringEcg, "tFindingOtherInstances");
                    // Sibling instances are recognised by having the same bank 0 serial number as
                    // the device read above. Every addressed device on the bus is scanned and
                    // filtered.
                    IEnumerable<KeyValuePair<byte,MemoryBank0>> discoveredEcgsList = hwMagic.ScanAddressedEcgsAndReadMB0().Where(o => o.Value.SerialNumber == instanceMB0.SerialNumber);
                    availableAddressList = discoveredEcgsList.Select(o => o.Key).ToList();
                    // The requested address must be among the matches; otherwise the instance
                    // search counts as failed.
                    if (!availableAddressList.Contains(ecgAddress)) {
                        throw new Exception("dInstancesSearchFailed");
                    }
                } else {
                    availableAddressList = new List<byte>() { ecgAddress };
                }
            }
        }

        /// <summary>
        /// The full readback worker. After discovery it reads each selected bank of each address
        /// into a ReadbackFormat, then optionally the DALI variables and the address. Any hardware
        /// failure or halt sets aborted and leaves ReadbackEcgData null. Close and
        /// OnReadingThreadFinished happen in every case once the adapter is built.
        /// </summary>
        private void NewReadbackThread(byte ecgAddress, bool skipMonitoring, List<byte> selectedBanks, bool skipProperties) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            if (ecgAddress >= 64) {
                ecgAddress = 255;
            }

            // The progress fields are doubles so that fractional steps add up before rounding.
            // Example: one instance and lastMB 50 give a step of 100/51 ≈ 1.96 per bank.
            double rawProgress = 0;
            double progressIncrements = 0;
            List<byte> availableAddressList = null;
            byte[] dataMB0 = null;
            int instancesNumeber = 0;
            bool discovered = false;
            try {
                DiscoverEcgs(selectedInterface, hwMagic, ecgAddress,
                    out availableAddressList,
                    out dataMB0,
                    out instancesNumeber);
                discovered = true;
            } catch (UserHaltRequest) {
            } catch (MultipleDriversConnectedException) {
                // This is the only worker that reports the multiple-ECG case under its own error
                // code.
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Multiple ECGs detected");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MultipleEcgsConnected, "dMultipleEcgsConnected");
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.ToString());
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
            }

            if (discovered) {
                // The header takes GTIN, firmware and hardware values from the decoded bank 0.
                // Bank 0 itself is stored raw as the first data entry with instance 0 and bank
                // number 0.
                MemoryBank0 instanceMB0 = new MemoryBank0(MemoryBankRawSource.DaliMemoryBank, dataMB0);
                ReadbackFormat readback = new ReadbackFormat("DALI");
                readback.Interface.Header = new ReadbackHeader(
                    instanceMB0.GTIN.ToString(),
                    instanceMB0.Fw_high.ToString(),
                    instanceMB0.Hw_high.ToString()
                );
                readback.Interface.Data = new List<ReadbackDataEntry>() { new ReadbackDataEntry(0, null, 0, null, Utils.ByteArrayToString(dataMB0)) };

                // LastMemoryBank bounds the bank loop below. numberOfMonitoringBanks is the
                // highest bank read before jumping to the PMD start, and 255 means no jump is
                // made.
                int lastMB = instanceMB0.LastMemoryBank;
                byte numberOfMonitoringBanks;
                // Skipping monitoring caps lastMB at MaxClassicBank and never jumps. The step
                // count is instances × lastMB plus one.
                if (skipMonitoring) {
                    if (lastMB >= DaliReadbackConstants.MaxClassicBank) {
                        lastMB = DaliReadbackConstants.MaxClassicBank;
                    }

                    numberOfMonitoringBanks = 255;
                    // Example: two instances and lastMB 20 give 100 / (1 + 40) ≈ 2.44 per bank
                    // read.
                    progressIncrements = (100 / (1 + (instancesNumeber * 1.0 * lastMB)));
                } else {
                    // When the gear has PMD banks, banks above MaxClassicBank are jumped to
                    // PmdBankStart. The step divisor uses lastMB − 140 instead of lastMB; for
                    // example, lastMB 209 with one instance gives 100/70 ≈ 1.43.
                    if (lastMB >= DaliReadbackConstants.PmdBankStart) {
                        progressIncrements = (100 / (1 + (instancesNumeber * 1.0 * (lastMB - 140))));
                        numberOfMonitoringBanks = DaliReadbackConstants.MaxClassicBank;
                    } else {
                        numberOfMonitoringBanks = 255;
                        progressIncrements = (100 / (1 + (instancesNumeber * 1.0 * lastMB)));
                    }
                }

                // Progress goes to 1 before the first bank. Steps then add on top of 0 held in
                // rawProgress, so the reported value can briefly fall back below 1.
                OnReadProgressUpdate?.Invoke(1);

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.OneDiscoveringEcg, "tMSCReadInProgress");
                // A single flag carries a halt or failure out of the nested loops. Each inner
                // break is followed by a check of it so that the outer loop stops too.
                bool aborted = false;
                foreach (byte addr in availableAddressList) {
                    // This number tags every data entry for the address; it stays 0 for
                    // single-instance gear.
                    int driverInstanceNumber = 0;
                    try {
                        hwMagic.SendCommand(
                            new DaliActionQueryActualLevel(255)
                        );
                    } catch (UserHaltRequest) {
                        aborted = true;
                        break;
                    } catch (Exception e) {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                        aborted = true;
                        break;
                    }

                    // Multi-instance gear has its instance number read from one byte of bank 0 at
                    // MemoryBank0InstanceAddress, so the entries of each instance can be told
                    // apart.
                    if (instancesNumeber > 1) {
                        hwMagic.ClearBuffer();
                        hwMagic.EnqueueMemoryBankSetup(0, DaliReadbackConstants.MemoryBank0InstanceAddress);
                        hwMagic.Enqueue(new DaliActionReadMemory(addr));
                        try {
                            hwMagic.ExecuteSequence();
                        } catch (UserHaltRequest) {
                            aborted = true;
                            break;
                        } catch (Exception e) {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                            aborted = true;
                            break;
                        }

                        List<DaliAnswerData> answerList = hwMagic.GetKeptAnswerList();
                        // Only the first answer is used; it holds the instance number read from
                        // that one memory location.
                        driverInstanceNumber = answerList[0].Answer;
                    }

                    // Bank numbers start at 1 because bank 0 was already stored from discovery.
                    for (byte mb = 1; mb <= lastMB; mb++) {
                        // A null or empty selection reads every bank. Progress advances only for
                        // the banks actually attempted.
                        if (selectedBanks == null || selectedBanks.Count <= 0 || selectedBanks.Contains(mb)) {
                            // The loop variable itself is moved, so after one jump the loop
                            // carries on from PmdBankStart. With numberOfMonitoringBanks at 255
                            // this never fires, because a byte cannot exceed 255.
                            if (mb > numberOfMonitoringBanks && mb < DaliReadbackConstants.PmdBankStart) {
                                mb = DaliReadbackConstants.PmdBankStart;
                            }
                            hwMagic.ClearBuffer();
                            hwMagic.EnqueueMemoryBankSetup(mb, 0);
                            hwMagic.Enqueue(new DaliActionReadMemory(addr));
                            try {
                                hwMagic.ExecuteSequence();
                            } catch (UserHaltRequest) {
                                aborted = true;
                                break;
                            } catch (Exception e) {
                                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                                aborted = true;
                                break;
                            }
                            List<DaliAnswerData> answerList = hwMagic.GetKeptAnswerList();
                            // Each bank read first returns one byte holding the count of bytes
                            // that follow. A bank that does not answer with data is left out of
                            // the readback but still counts towards progress.
                            if (answerList[0].Type == DaliAnswerType.DataReceived) {
                                int nextBytes = answerList[0].Answer;
                                // The stored buffer is the count byte followed by the data.
                                // Example: a first answer of 5 gives a 6-byte array with [0]=5,
                                // and five more reads fill [1] to [5].
                                byte[] newDataBankRaw = new byte[nextBytes + 1];
                                newDataBankRaw[0] = answerList[0].Answer;

                                hwMagic.ClearBuffer();
                                // One read action is queued for each remaining byte; the memory
                                // position moves on between reads, so the answers arrive in bank
                                // order.
                                for (int i = 0; i < nextBytes; i++) {
                                    hwMagic.Enqueue(new DaliActionReadMemory(addr));
                                }

                                try {
                                    hwMagic.ExecuteSequence();
                                } catch (UserHaltRequest) {
                                    aborted = true;
                                    break;
                                } catch (Exception e) {
                                    Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                                    aborted = true;
                                    break;
                                }
                                answerList = hwMagic.GetKeptAnswerList();
                                byte[] answerData = answerList.Select(o => o.Answer).ToArray();
                                // The answers are copied after the count byte. If fewer answers
                                // come back than were queued, the tail of the buffer stays zero.
                                Array.Copy(answerData, 0, newDataBankRaw, 1, answerData.Length);

                                readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, null, mb, null, Utils.ByteArrayToString(newDataBankRaw)));
                            }
                            // Progress is rounded with Convert.ToInt32, which rounds halves to
                            // even; for example, 2.5 reports 2.
                            rawProgress += progressIncrements;
                            OnReadProgressUpdate?.Invoke(Convert.ToInt32(rawProgress));
                        }
                    }
                    // Stops the address loop when the bank loop ended on a halt or failure.
                    if (aborted) {
                        break;
                    }

                    // The variable list always starts with all device-type-0 definitions. Then,
                    // for each device type the gear reports, that type's definitions are added.
                    if (!skipProperties) {
                        List<byte> supportedDevTypes;
                        List<DaliVariable> DALIvars;
                        try {
                            supportedDevTypes = hwMagic.GetDeviceTypesList(addr);
                            DALIvars = new List<DaliVariable>();
                        } catch (UserHaltRequest) {
                            aborted = true;
                            break;
                        } catch (Exception e) {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                            aborted = true;
                            break;
                        }

                        List<DaliVariableDefinition> cvarsToProcess;
                        cvarsToProcess = DaliHwInterface.AvailableDaliVariables.Where(o => o.DeviceType == 0).ToList();

                        foreach (DaliVariableDefinition vardef in cvarsToProcess) {
                            DALIvars.Add(new DaliVariable(vardef.Name, 0, vardef.Size));
                        }

                        foreach (byte devtype in supportedDevTypes) {
                            // Device type 8 definitions are filtered by the colour status. Bit
                            // 0x20 adds the ColorOnly definitions and bit 0x80 adds the Tc
                            // definitions; with neither bit set, no DT8 variables are added.
                            if (devtype == DaliHwInterface.DT8_CODE) {
                                cvarsToProcess = new List<DaliVariableDefinition>();
                                int colorCapabilities;
                                try {
                                    colorCapabilities = hwMagic.GetColourStatus(addr);
                                } catch (UserHaltRequest) {
                                    aborted = true;
                                    break;
                                } catch (Exception e) {
                                    Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                                    aborted = true;
                                    break;
                                }
                                if ((colorCapabilities & 0x20) != 0) {
                                    cvarsToProcess.AddRange(DaliHwInterface.AvailableDaliVariables.Where(o => o.DeviceType == devtype && o.DeviceSubType == DaliDeviceSubType.ColorOnly).ToList());
                                }
                                if ((colorCapabilities & 0x80) != 0) {
                                    cvarsToProcess.AddRange(DaliHwInterface.AvailableDaliVariables.Where(o => o.DeviceType == devtype && o.DeviceSubType == DaliDeviceSubType.Tc).ToList());
                                }
                            } else {
                                cvarsToProcess = DaliHwInterface.AvailableDaliVariables.Where(o => o.DeviceType == devtype).ToList();
                            }

                            foreach (DaliVariableDefinition vardef in cvarsToProcess) {
                                DALIvars.Add(new DaliVariable(vardef.Name, 0, vardef.Size));
                            }

                        }
                        // A failed colour-status query ends only the device-type loop, so this
                        // check carries the abort out of the address loop.
                        if (aborted) {
                            break;
                        }

                        try {
                            hwMagic.ClearBuffer();
                            // All variables are queried in one sequence. Their answers come back
                            // in the same order as DALIvars, one answer per byte of each
                            // variable's size.
                            hwMagic.EnqueueGetDaliVariables(addr, DALIvars);
                            hwMagic.ExecuteSequence();
                        } catch (UserHaltRequest) {
                            aborted = true;
                            break;
                        } catch (Exception e) {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                            aborted = true;
                            break;
                        }
                        List<DaliAnswerData> answerList2 = hwMagic.GetKeptAnswerList();

                        // currentIndex walks the flat answer list. Each variable consumes exactly
                        // Size answers, whether they were valid or not, so later variables stay
                        // aligned.
                        int currentIndex = 0;
                        foreach (DaliVariable dv in DALIvars) {
                            UInt32 varvalue = 0;
                            bool validanswer = false;
                            try {
                                // Multi-byte values are big-endian, with the first answer as the
                                // most significant byte. Example: a size-2 variable answering 0x12
                                // then 0x34 gives 0x1234. If any byte lacks data, the whole
                                // variable is dropped.
                                switch (dv.Size) {
                                    case 1:
                                        if (answerList2[currentIndex].Type == DaliAnswerType.DataReceived) {
                                            varvalue = answerList2[currentIndex].Answer;
                                            validanswer = true;
                                        }
                                        currentIndex++;
                                        break;
                                    case 2:
                                        if ((answerList2[currentIndex].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 1].Type == DaliAnswerType.DataReceived)) {
                                            varvalue = answerList2[currentIndex + 1].Answer;
                                            varvalue += (uint)(answerList2[currentIndex].Answer << 8);
                                            validanswer = true;
                                        }
                                        currentIndex += 2;
                                        break;
                                    case 3:
                                        if ((answerList2[currentIndex].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 1].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 2].Type == DaliAnswerType.DataReceived)) {
                                            varvalue = answerList2[currentIndex + 2].Answer;
                                            varvalue += (uint)(answerList2[currentIndex + 1].Answer << 8);
                                            varvalue += (uint)(answerList2[currentIndex].Answer << 16);
                                            validanswer = true;
                                        }
                                        currentIndex += 3;
                                        break;
                                    case 4:
                                        if ((answerList2[currentIndex].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 1].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 2].Type == DaliAnswerType.DataReceived) && (answerList2[currentIndex + 3].Type == DaliAnswerType.DataReceived)) {
                                            varvalue = answerList2[currentIndex + 3].Answer;
                                            varvalue += (uint)(answerList2[currentIndex + 2].Answer << 8);
                                            varvalue += (uint)(answerList2[currentIndex + 1].Answer << 16);
                                            varvalue += (uint)(answerList2[currentIndex].Answer << 24);
                                            validanswer = true;
                                        }
                                        currentIndex += 4;
                                        break;
                                }
                            } catch {
                                // An index past the end of the answer list throws and lands here,
                                // so that variable is skipped. Sizes other than 1 to 4 match no
                                // case and are also skipped.
                                validanswer = false;
                            }
                            if (validanswer) {
                                // Two combined variables are split into nibbles. Example: 0x27 for
                                // faderateandtimeclean gives FadeRate "07" and FadeTime "02".
                                // Every other variable is stored under its own name.
                                switch (dv.Name.ToLower()) {
                                    case "faderateandtimeclean":
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "FadeRate", null, null, (varvalue & 0xF).ToString("X2")));
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "FadeTime", null, null, ((varvalue >> 4) & 0xF).ToString("X2")));
                                        break;
                                    case "combinedextendedfadetime":
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "ExtendedFadeTimeBase", null, null, (varvalue & 0xF).ToString("X2")));
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "ExtendedFadeTimeMultiplier", null, null, ((varvalue >> 4) & 0xF).ToString("X2")));
                                        break;
                                    default:
                                        // "X2" pads to at least two upper-case hex digits; wider
                                        // values show every digit, for example 0x1234 becomes
                                        // "1234".
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, dv.Name, null, null, varvalue.ToString("X2")));
                                        break;
                                }
                            }
                        }

                        try {
                            // With no short address in hand, a standard query is sent first. If
                            // nothing answers, short addresses 0 to 63 are polled with
                            // QueryActualLevel, and the first one that returns data is recorded.
                            if (addr == 0xFF) {
                                if (hwMagic.SendCommand(new DaliActionStandardQueryCommand(0xFF96, true)).Type == DaliAnswerType.NoAnswer) {
                                    byte waddr = 0;
                                    // The poll stops at the first address that answers; if none
                                    // answer, waddr ends at 64 and only an informational log entry
                                    // is made.
                                    for (; waddr < 64; waddr++) {
                                        if (hwMagic.SendCommand(new DaliActionQueryActualLevel(waddr)).Type == DaliAnswerType.DataReceived) {
                                            break;
                                        }
                                    }
                                    if (waddr < 64) {
                                        readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "Address", null, null, waddr.ToString("X2")));
                                    } else {
                                        Log(ToString(), LogMessageSeverity.Info, LogDestination.Neither, "Cannot read the DALI address.");
                                    }
                                } else {
                                    // When the initial query does answer, the address is stored as
                                    // FE.
                                    readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "Address", null, null, 0xfe.ToString("X2")));
                                }
                            } else {
                                // With a known address, that address is stored directly as two hex
                                // digits.
                                readback.Interface.Data.Add(new ReadbackDataEntry(driverInstanceNumber, "Address", null, null, addr.ToString("X2")));
                            }
                        } catch (UserHaltRequest) {
                            aborted = true;
                            break;
                        } catch (Exception e) {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                            aborted = true;
                            break;
                        }
                    }
                }

                // Only a readback with no abort is published. It also sets progress to 100 and
                // raises the success events; a halted or failed read leaves ReadbackEcgData null.
                if (!aborted) {
                    ReadbackEcgData = readback;

                    OnReadProgressUpdate?.Invoke(100);
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.OneReadOk, "tMSCCompleted");
                    OnReadingSuccessful?.Invoke();
                }
            }

            // Closing is wrapped so that OnReadingThreadFinished always follows, even when Close
            // throws.
            try {
                hwMagic.Close();
            } catch{
            }
            OnReadingThreadFinished?.Invoke();
        }

        /// <summary>
        /// Polls monitoring banks for every discovered address. When readTimeout is positive, it
        /// repeats every readTimeout seconds until stopped; otherwise it runs one pass. Each pass
        /// delivers its blocks through OnMonitoringDataUpdate, and OnMonitoringThreadFinished ends
        /// the worker.
        /// </summary>
        private void ReadMonitoringDataThread(byte ecgAddress, int readTimeout) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            if (ecgAddress >= 64) {
                ecgAddress = 255;
            }

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.Nothing, null);

            List<byte> availableAddressList = null;
            byte[] dataMB0 = null;
            bool discovered = false;
            try {
                DiscoverEcgs(selectedInterface, hwMagic, ecgAddress,
                    out availableAddressList,
                    out dataMB0,
                    out int instancesNumeber);
                discovered = true;
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
            }

            if (discovered) {
                MemoryBank0 instanceMB0 = new MemoryBank0();
                instanceMB0.DecodeDali2rawData(dataMB0);

                int lastMB = instanceMB0.LastMemoryBank;
                // Gear whose last bank is below 50 has no monitoring banks to read, so it is
                // reported as NoMonitoringData without reading anything.
                if (lastMB < 50) {
                    Log(ToString(), LogMessageSeverity.Warning, LogDestination.Display, "No monitoring data found.");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.NoMonitoringData, "dNoMonitoringData");
                } else {
                    Stopwatch timer = new Stopwatch();
                    bool stopped = false;
                    // The timer restarts at the top of each pass, so passes start about
                    // readTimeout seconds apart no matter how long the reads take. Example: a
                    // timeout of 5 waits until 5000 ms after the pass began.
                    do {
                        timer.Restart();
                        OnMonitorReadingStart?.Invoke();
                        OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.Two, null);

                        List<EcgMonitoringReadbackBlock> monitorReadback = new List<EcgMonitoringReadbackBlock>();
                        foreach (byte driverInstanceNumber in availableAddressList) {
                            try {
                                // The first byte read from bank 0 at offset 26 sets the block's
                                // count; an empty result gives 0.
                                byte[] numberOfProperties = hwMagic.ReadMemoryBankOffset(driverInstanceNumber, 0, 26, 26);
                                EcgMonitoringReadbackBlock readbackBlock = new EcgMonitoringReadbackBlock(numberOfProperties == null ? 0 : numberOfProperties[0], driverInstanceNumber);

                                List<byte> banksToRead = new List<byte>();
                                // PMD-capable gear has bank 0 and banks 201 to 209 read; other
                                // gear with lastMB of 50 or more has banks 0 and 50 read.
                                if (lastMB >= DaliReadbackConstants.PmdBankStart) {
                                    banksToRead = new List<byte>() { 0, 201, 202, 203, 204, 205, 206, 207, 208, 209 };
                                } else if (lastMB >= 50) {
                                    banksToRead = new List<byte>() { 0, 50 };
                                }
                                hwMagic.ClearBuffer();
                                foreach (byte banktoRead in banksToRead) {
                                    byte[] monitoringRawData = hwMagic.ReadCompleteMemoryBank(driverInstanceNumber, banktoRead);
                                    // Banks that return null are left out of the block rather than
                                    // stopping the pass.
                                    if (monitoringRawData != null) {
                                        readbackBlock.MonitoringRawData.Add(new EcgMonitoringRawDataContainer(banktoRead, banktoRead, monitoringRawData));
                                    }
                                }

                                monitorReadback.Add(readbackBlock);
                            } catch (UserHaltRequest) {
                                stopped = true;
                                break;
                            } catch (Exception e) {
                                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
                                stopped = true;
                                break;
                            }
                        }
                        // A halt or failure on any address drops the whole pass, including the
                        // blocks already read for other addresses.
                        if (stopped) {
                            break;
                        }

                        OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.Three, null);
                        Thread.Sleep(100);
                        // The update is raised after a 100 ms pause, and only for passes that
                        // finished reading every address.
                        OnMonitoringDataUpdate?.Invoke(monitorReadback);

                        // While waiting, the current halt source field is checked every 100 ms.
                        // StopOperation therefore ends the wait within about 100 ms, even though
                        // the wrapper's own token is untouched.
                        if (readTimeout > 0) {
                            while (timer.ElapsedMilliseconds < readTimeout * 1000) {
                                Thread.Sleep(100);
                                if (haltRequestSource.IsCancellationRequested) {
                                    stopped = true;
                                    break;
                                }
                            }
                        }
                    } while (readTimeout > 0 && !stopped);

                    timer?.Stop();
                }
            }
            try {
                hwMagic.Close();
            } catch {
            }
            OnMonitoringThreadFinished?.Invoke();
        }

        /// <summary>
        /// Returns null until a full readback succeeds, and again once a new readback starts.
        /// </summary>
        public ReadbackFormat GetRawReadbackValues() {
            return ReadbackEcgData;
        }

        /// <summary>
        /// Always runs on a new thread. A timeout of 0 or less reads once; a positive timeout
        /// repeats until StopOperation is called.
        /// </summary>
        public void StartMonitoringReadback(byte address, int timeout) {
            haltRequestSource = new CancellationTokenSource();

            Thread readbackMonitorThread = new Thread(
                (x) => {
                    ReadMonitoringDataThread(address, timeout);
                }
            );
            readbackMonitorThread.Start();
        }

        /// <summary>
        /// Runs on the caller's thread. It writes the low length bytes of newData into the bank at
        /// the given offset, then raises OnResetThreadFinished.
        /// </summary>
        public void EditMonitorData(byte DaliAddress, byte bank, byte offset, int length, long newData) {
            haltRequestSource = new CancellationTokenSource();
            ResetMonitorDataThread(DaliAddress, bank, offset, length, newData);
        }

        /// <summary>
        /// Opens and power-cycles the bus, then queues one sequence: unlock the bank, point DTR at
        /// offset, enable writing, write the bytes, and lock the bank. Errors are logged and
        /// reported with the dErrorWhileResetting key.
        /// </summary>
        void ResetMonitorDataThread(byte daliAddress, byte bank, byte offset, int length, long newData) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            try {
                hwMagic.Open(selectedInterface.ID, selectedInterface.SerialNumber);
                hwMagic.CheckAndPowerOn();
                // The connection wait gives up after 10 seconds; the wrapper keeps the operation's
                // token, so a stop still reaches it.
                hwMagic.WaitForEcgConnected(daliAddress, MaxTimeout_ms: 10000);
                hwMagic.SwitchPowerOff();
                Thread.Sleep(200);
                hwMagic.CheckAndPowerOn();
                hwMagic.ClearBuffer();
                hwMagic.EnqueueUnlockMemoryBank(daliAddress, bank);
                hwMagic.Enqueue(new DaliActionSetDTR(offset));
                hwMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                hwMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                // The bytes are brought into little-endian order on any platform, then the low
                // length bytes are picked out most significant first. Example: length 3 and
                // 0x0A0B0C give 0A 0B 0C. A length above 8 reads past the 8-byte array, throws,
                // and is reported as an error.
                var bits = BitConverter.GetBytes(newData);
                byte[] bytes = new byte[length];
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(bits);
                for (int i = 0; i < length; i++) {
                    bytes[i] = bits[length - 1 - i];
                }
                for (int i = 0; i < length; i++) {
                    hwMagic.Enqueue(new DaliActionWriteMemoryLocation(bytes[i]));
                }
                // The bank is locked again in the same sequence, after the written bytes.
                hwMagic.EnqueueLockCurrentMemoryBank(daliAddress);
                hwMagic.ExecuteSequence();
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Error resetting the data: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "dErrorWhileResetting");
            }
            // Unlike the read workers, Close is not wrapped here, so an exception from it would
            // skip OnResetThreadFinished.
            hwMagic?.Close();
            OnResetThreadFinished?.Invoke();
        }

        /// <summary>
        /// Runs on the caller's thread with whatever halt source is already set. An earlier start
        /// method or PrepareCancelToken must have created one before this is called.
        /// </summary>
        public void ResetMonitoringDataBank(byte DaliAddress, byte bank) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            try {
                hwMagic.Open(selectedInterface.ID, selectedInterface.SerialNumber);
                hwMagic.CheckAndPowerOn();
                hwMagic.WaitForEcgConnected(DaliAddress, MaxTimeout_ms: 10000);
                hwMagic.SwitchPowerOff();
                Thread.Sleep(200);
                hwMagic.CheckAndPowerOn();
                hwMagic.ClearBuffer();
                hwMagic.EnqueueUnlockMemoryBank(DaliAddress, bank);
                // DTR is loaded with the bank number before the reset action is queued.
                hwMagic.Enqueue(new DaliActionSetDTR(bank));
                hwMagic.Enqueue(new DaliActionResetBank(DaliAddress));
                hwMagic.Enqueue(new DaliActionResetBank(DaliAddress));
                hwMagic.ExecuteSequence();
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Error resetting the data: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "dErrorWhileResetting");
            }
            hwMagic?.Close();
            OnResetThreadFinished?.Invoke();
        }

        /// <summary>
        /// Discovers the gear and passes an EcgFullInfo built from bank 0 to
        /// OnDetectingEcgFinished. The event always fires, carrying null when discovery failed or
        /// was halted.
        /// </summary>
        private void DetectEcgThread(byte ecgAddress) {
            ProgrammingInterfaceDaliBase selectedInterface = (ProgrammingInterfaceDaliBase)ProgrammingInterface;
            DaliHwInterface hwMagic;
            if (selectedInterface is DaliMagicInterface) {
                hwMagic = new MagicHardwareInterface(haltRequestSource.Token);
            } else if (selectedInterface is CalvarixProgrammerDali) {
                hwMagic = new CalvarixProgrammerDaliInterface(haltRequestSource.Token);
            } else {
                throw new Exception("Invalid interface");
            }

            EcgFullInfo ret = null;
            if (ecgAddress >= 64) {
                ecgAddress = 255;
            }

            byte[] dataMB0 = null;
            bool discovered = false;
            try {
                DiscoverEcgs(selectedInterface, hwMagic, ecgAddress,
                    out List<byte> availableAddressList,
                    out dataMB0,
                    out int instancesNumeber);
                discovered = true;
            } catch (UserHaltRequest) {
            } catch (Exception e) {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.Display, "Magic failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.MagicFailure, "tMSCMagicErr");
            }
            if (discovered) {
                MemoryBank0 instanceMB0 = new MemoryBank0(MemoryBankRawSource.DaliMemoryBank, dataMB0);
                // The third EcgFullInfo argument is always 0 here; the other values come from the
                // decoded bank 0.
                ret = new EcgFullInfo(instanceMB0.GTIN, instanceMB0.SerialNumber, 0, instanceMB0.Fw_high, instanceMB0.Hw_high);
            }
            try {
                hwMagic.Close();
            } catch {
            }
            OnDetectingEcgFinished?.Invoke(ret);
        }

        /// <summary>
        /// Always runs on a new thread and always passes 255, so detection does not target a
        /// specific short address.
        /// </summary>
        public void DetectConnectedEcg() {
            haltRequestSource = new CancellationTokenSource();
            Thread detect = new Thread(delegate () {
                DetectEcgThread(255);
            });
            detect.Start();
        }

        /// <summary>
        /// Cancels the current halt source, if one exists. Running workers see this through their
        /// wrapper's token or, while monitoring waits, through the field itself.
        /// </summary>
        public void StopOperation() {
            haltRequestSource?.Cancel();
        }

        /// <summary>
        /// Gives synchronous calls that take the field as it stands, such as
        /// ResetMonitoringDataBank, a fresh uncancelled token.
        /// </summary>
        public void PrepareCancelToken() {
            haltRequestSource = new CancellationTokenSource();
        }

        /// <summary>Barcodes are read by NFC readers only.</summary>
        public string GetReadBarcode() {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This engine has no barcode reading, so this method always throws NotSupportedException.
        /// </summary>
        public void ReadBarcodeBlocking(ProgrammingInterfaceBase PI) {
            throw new NotSupportedException();
        }
    }
}
