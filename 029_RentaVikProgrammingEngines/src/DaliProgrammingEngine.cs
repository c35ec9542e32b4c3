using Syrovio.Encryptor;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using RentaVik.Common;
using RentaVik.DaliHw;
using RentaVik.FamilyProgramming;
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    /// <summary>
    /// The aim of the PE is to send the data to the ECGs using a DALI interface.
    /// The events display the current status of the PE and the programming progress.
    /// </summary>
    public class DaliProgrammingEngine : IProgrammingEngineCore, IProgrammingEngineEvents, ILogger
    {
        private static class cDaliPeConst
        {
            public const int InterLevelQueryDelay_ms = 200;
        }
        /// <summary>
        /// Percent shares of the progress bar. Start, Detection and Addressing are used as absolute
        /// marks through ProgressSet, while ProgramMb and ProgramDali are slices spread over a
        /// batch by ProgressManager. Traced for one single-channel gear with verification on:
        /// Addressing sets 10, the bank writes add 60 to reach 70, the variable writes add half of
        /// 20 to reach 80, the read-back adds the other 10 to reach 90, and the cycle ends with
        /// ProgressSet(100).
        /// </summary>
        private static class cDaliProgrammingConstants
        {
            public const double ProgressStart = 0.0;
            public const double ProgressDetection = 5.0;
            public const double ProgressAddressing = 10.0;
            public const double ProgressProgramMb = 60.0;
            public const double ProgressProgramDali = 20.0;
            public const double ProgressClosing = 5.0;
        }

        /// <summary>
        /// Replaced by every Start_Programming and ScanForECGs call. Its token goes into the
        /// hardware interface created by that call, and the thread also polls
        /// IsCancellationRequested between cycles, so Stop_Programming reaches whichever run was
        /// started last.
        /// </summary>
        private CancellationTokenSource haltRequest = null;

        /// <summary>
        /// These events are raised synchronously on the thread that runs DaliProgrammingThread.
        /// When Start_Programming starts its own thread, handlers run on that thread and not on the
        /// caller's thread.
        /// </summary>
        public event System.Action OnEcgProgrammingCycleStart = null;
        public event System.Action OnEcgProgrammingStarted = null;
        public event System.Action<int> OnDetectedEcgUpdated = null;
        public event System.Action<int> OnProgressUpdated = null;
        public event System.Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated = null;
        /// <summary>
        /// Raised through the thread's RaiseCriticalError helper, which also stores the code as the
        /// value DaliProgrammingThread returns. A later error in the same run replaces an earlier
        /// one.
        /// </summary>
        public event System.Action<ProgrammingErrorsEnum, string> OnCriticalError = null;
        public event System.Action OnEcgProgrammingEnded = null;
        public event System.Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate = null;
        public event System.Action OnProgrammingSuccessful = null;
        public event System.Action OnProgrammingThreadFinished = null;
        public event System.Action<FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors = null;

        /// <summary>
        /// Raised when unlocking reports missing MSK permissions. A handler that sets StopExecution
        /// ends the run; otherwise the current gear keeps being programmed with the permissions it
        /// has.
        /// </summary>
        public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning = null;
        /// <summary>
        /// Every Log call goes through this event, so with no subscriber the messages are dropped.
        /// </summary>
        public event EventHandler<LogEventArgs> OnLog = null;

        /// <summary>
        /// Set from the options on each Start_Programming and passed to the family programming
        /// check when the detected gear do not match the file directly.
        /// </summary>
        private IFamilyProgramming FamilyEngine = null;
        /// <summary>
        /// ProgressBuffer is the value reached before the current batch, and ProgressAccumulator is
        /// the last value reported. ProgressDivider splits every slice: the thread sets it to the
        /// number of gear and, when a single gear has several channels, to the channel count.
        /// </summary>
        private double ProgressAccumulator = 0.0;
        private double ProgressBuffer = 0.0;
        private double ProgressDivider = 1.0;
        /// <summary>
        /// StopMeasuringTime logs only while this is non-null.
        /// </summary>
        private Stopwatch Stopwatch = null;
        /// <summary>
        /// Holds the same object the task configuration keeps as lumDescription, so
        /// UpdateProductionFileData edits the data a running task reads.
        /// </summary>
        private LuminaireDescriptionData DataInUseReference = null;

        /// <summary>
        /// Options for the memory bank command queue. OldDaliNonIncrementingDtrFix makes
        /// CreateMemoryBankCommandQueue repeat the two enable-write commands after each DTR jump.
        /// OldRelockMemoryBanks makes ProgramLogicalUnit relock every bank after writing it. The
        /// thread sets both flags for every gear.
        /// </summary>
        [Flags]
        public enum DaliSpecialFlags
        {
            OldDaliNonIncrementingDtrFix = 0x01,
            OldRelockMemoryBanks         = 0x02
        }
        /// <summary>
        /// Each of these three private exceptions is caught by its own block in
        /// DaliProgrammingThread. An unlock failure is reported as DaliDriverLocked, and the two
        /// configuration exceptions as DALI_Configuration with different text keys.
        /// </summary>
        private class DaliExceptionCannotUnlock : Exception
        {
            public DaliExceptionCannotUnlock(string message) : base(message)
            {
            }
        }
        private class DaliExceptionCannotConfigure : Exception
        {
            public DaliExceptionCannotConfigure(string message) : base(message)
            {
            }
        }
        private class DaliExceptionConfigurationNotMatching : Exception
        {
            public DaliExceptionConfigurationNotMatching(string message) : base(message)
            {
            }
        }
        private enum DaliParametersLockStatus : int
        {
            Unlocked = 0,
            Locked,
        }

        /// <summary>
        /// Result of the local unlock functions in UnlockBallastAndSetConfiguration. For MSK,
        /// Success passes, and InsufficientPermissions passes only for a secondary user. For OEM
        /// passwords and OtConfig, any value other than Success ends in DaliExceptionCannotUnlock.
        /// </summary>
        private enum UnlockResult : int
        {
            Unknown = 0,
            Success,
            Locked,
            WrongPassword,
            DaliError,
            InsufficientPermissions
        }

        /// <summary>
        /// Switches read by DaliProgrammingThread. SkipMacConfig skips the whole unlock and
        /// configuration step. ForceEcg overwrites the identity of the first detected gear with
        /// Gtin, FW and HW before matching. ForceEcgDeviceTypes is appended to the device types
        /// found on the gear.
        /// </summary>
        private class DaliDebugging
        {
            public bool SkipMacConfig = false;
            public bool ForceEcg = false;
            public UInt64 Gtin = 0;
            public byte FW = 0;
            public byte HW = 0;
            public List<int> ForceEcgDeviceTypes = null;
        }

        /// <summary>
        /// All overrides are off here, so detected data is used as read.
        /// </summary>
        private readonly DaliDebugging DebuggingData =
            new DaliDebugging()
            {
                SkipMacConfig = false,
                ForceEcg = false,
                ForceEcgDeviceTypes = null
            };

        /// <summary>
        /// Raised before several gear are addressed in non-selective mode. A handler that sets
        /// CancelPressed stops the run before any address is assigned.
        /// </summary>
        public event System.EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;

        public DaliProgrammingEngine()
        {
        }

        /// <summary>
        /// Adds a fraction of progressAmount to the base saved by ProgressPrepare, divided by
        /// ProgressDivider. For a base of 10, an amount of 60, step 3 of 6 and a divider of 2, the
        /// result is 10 + 60 × 0.5 / 2 = 25, reported as the integer 25.
        /// </summary>
        private void ProgressManager(int currentValue, int targetValue, double progressAmount)
        {
            ProgressAccumulator = ProgressBuffer + (progressAmount * ((double)currentValue / (double)targetValue)) / ProgressDivider;

            OnProgressUpdated?.Invoke((int)ProgressAccumulator);
        }
        /// <summary>
        /// Fixes the current value as the base for the next batch. Without it, a following batch
        /// would start again from the previous base and the bar would jump back.
        /// </summary>
        private void ProgressPrepare()
        {
            ProgressBuffer = ProgressAccumulator;
        }

        /// <summary>
        /// Clears both values without raising OnProgressUpdated; the thread follows it with
        /// ProgressSet, which does report.
        /// </summary>
        private void ProgressReset()
        {
            ProgressBuffer = 0.0;
            ProgressAccumulator = 0.0;
        }

        /// <summary>
        /// Sets an absolute value and zeroes the buffer, so a later ProgressPrepare takes
        /// newProgress as its base.
        /// </summary>
        private void ProgressSet(double newProgress)
        {
            ProgressBuffer = 0.0;
            ProgressAccumulator = newProgress;
            OnProgressUpdated?.Invoke((int)ProgressAccumulator);
        }

        private void StartMeasureingTime()
        {
        }
        /// <summary>
        /// Writes the elapsed time to the log file before stopping the watch.
        /// </summary>
        private void StopMeasuringTime()
        {
            if (Stopwatch != null)
            {
                Log(this.ToString(), LogMessageSeverity.Debug, LogDestination.File, string.Format("Programming time: {0} ms", Stopwatch.ElapsedMilliseconds));
                Stopwatch.Stop();
            }
        }

        /// <summary>
        /// Wraps the message in LogEventArgs with this engine as sender.
        /// </summary>
        protected void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        #region PublicFunctions
        /// <summary>
        /// Starts the programming procedure for the connected ECGs.
        /// Is an asynchronous operation, events for success/fail are raised.
        /// </summary>
        /// <param name="programmingData">The production file data.</param>
        /// <param name="options">Options for the programming.</param>
        public ProgrammingErrorsEnum Start_Programming(LuminaireDescriptionData programmingData, ProgrammingTaskOption options)
        {
            // Bad input throws instead of returning an error code, and it does so before any event
            // is raised.
            if ((programmingData == null) || (options.SelectedPI.Type != ProgrammingInterfaceType.DALI))
            {
                throw new Exception("DALI PE: wrong configuration");
            }

            FamilyEngine = options.FamilyProgrammingEngine;

            // UnlockKey is read as hexadecimal with the invariant culture, so "1A2B" becomes 6699.
            // Text that does not parse leaves the key at 0.
            DaliProgrammingConfiguration taskConfig =
                new DaliProgrammingConfiguration()
                {
                    MaxWaitTime_ms = options.MaxEcgWaitTime_ms,
                    DaliInterface = (ProgrammingInterfaceDaliBase)options.SelectedPI,
                    lumDescription = programmingData,
                    ecgDescriptionsList = new EcgConfiguration(programmingData.ECGDescriptions.ECGDescription),
                    DisableFamilyProgramming = options.FamilyProgrammingDisabled,
                    SingleProgramming = options.SingleProgramming,
                    VerifyData = options.VerifyProgramming,
                    UserType = options.ProgramAs,
                    UnlockEcg = options.UnlockEcg,
                    UnlockKey = (UInt32.TryParse(options.UnlockKey, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out UInt32 result)) ? result : 0,
                };

            DataInUseReference = programmingData;

            // Without an address list, every detected gear is programmed, and whether existing
            // addresses are cleared comes from the metadata of the first gear description; First
            // throws when the file has none. With a list, only those addresses are programmed and
            // existing addresses are kept.
            if (options.AddressesToProgram == null)
            {
                taskConfig.UseSelectiveProgramming = false;
                taskConfig.clearExistingAddresses = taskConfig.ecgDescriptionsList.GetEcgsList().First().MetaData.DALIClearAddress;
            }
            else
            {
                taskConfig.UseSelectiveProgramming = true;
                taskConfig.AddressesToProgram = options.AddressesToProgram;
                taskConfig.clearExistingAddresses = false;
            }

            taskConfig.IsEnableSingleProgramming = options.IsEnableSingleProgramming;

            // A new source per start, so once this line has run, an earlier run can no longer be
            // cancelled through Stop_Programming.
            haltRequest = new CancellationTokenSource();

            // A thread is used only when asked for, and never for a simulation interface. The
            // threaded call returns OperationInProgress at once and the outcome arrives through
            // the events. The inline call returns the value DaliProgrammingThread ends with.
            if (options.UseThread && ! taskConfig.DaliInterface.IsSimulation)
            {
                Thread thr = new Thread(() => { DaliProgrammingThread(taskConfig); });
                thr.Start();
                return ProgrammingErrorsEnum.OperationInProgress;
            }
            return DaliProgrammingThread(taskConfig);
        }

        /// <summary>
        /// Stops the programming simulation.
        /// Does not raise any event, must be considered interrupt.
        /// </summary>
        public void Stop_Programming()
        {
            // Does nothing before any start because of the null check. The running code sees the
            // cancel through the token and through its own IsCancellationRequested checks.
            haltRequest?.Cancel();
        }

        /// <summary>
        /// Discover the ECGs connected to the DALI Magic.
        /// Ignores any selected ECGs, never uses address division.
        /// </summary>
        /// <returns>List of connected devices. May be empty or null</returns>
        public List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi)
        {
            // A non-DALI interface yields null rather than an empty list.
            if (pi.Type != ProgrammingInterfaceType.DALI)
            {
                return null;
            }

            // A fresh source here lets Stop_Programming interrupt a scan as well.
            haltRequest = new CancellationTokenSource();

            return ScanForConnectedDrivers(pi);
        }

        /// <summary>
        /// Opens the interface, powers the bus, reads memory bank 0 of every addressed driver and
        /// closes it again. Null when the interface cannot be opened.
        /// </summary>
        private List<EcgInformation> ScanForConnectedDrivers(ProgrammingInterfaceBase pi)
        {
            // The interface class follows the type of pi, and both constructors get a false
            // simulation flag, so a scan always talks to real hardware.
            DaliHwInterface dMagic = pi is CalvarixProgrammerDali
                ? new CalvarixProgrammerDaliInterface(haltRequest.Token, false)
                : new MagicHardwareInterface(haltRequest.Token, false);
            try
            {
                dMagic.Open(pi.ID, (pi as ProgrammingInterfaceDaliBase)?.SerialNumber);
                dMagic.CheckAndPowerOn();
                // Gear whose memory bank 0 could not be read come back as null and are left out.
                // Each remaining entry keeps the GTIN, the firmware and hardware major versions,
                // and the serial number.
                return dMagic.ScanAddressedEcgsAndReadMB0().Values.Where(mb0 => mb0 != null)
                    .Select(mb0 => new EcgInformation(mb0.GTIN, mb0.Fw_high, mb0.Hw_high) { SerialNumber = mb0.SerialNumber })
                    .ToList();
            }
            catch (Exception ex)
            {
                // Any failure while opening, powering or scanning is logged and turns into null.
                // Callers therefore see null for a failed scan and a list, possibly empty, for a
                // successful one.
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Cannot scan the DALI bus. Exception: " + ex.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure. Errors while powering off or closing go to the
                // console only, so they do not replace the scan result.
                try
                {
                    dMagic.SwitchPowerOff();
                    dMagic.Close();
                }
                catch (Exception e)
                {
                    Utils.ConsoleOut("Cannot close the DALI Magic. Exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Only the id "powerondelay", compared without case, is handled. Its value is written to
        /// scale index 0 of the EOL-0:HoldOnTime property of the data last passed to
        /// Start_Programming.
        /// </summary>
        public void UpdateProductionFileData(string dataId, string value, int instance)
        {
            if(DataInUseReference != null)
            {
                // Other ids, a missing property, or a call before any start change nothing.
                if ("powerondelay".Equals(dataId.ToLower()))
                {
                    DaliPropertyData powerOnDelayProperty = DataInUseReference.SearchForProperty("EOL-0:HoldOnTime");
                    if (powerOnDelayProperty != null)
                    {
                        powerOnDelayProperty.SetScaleSetValue(value, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Only a file with one gear description is checked, and only when its operating mode has
        /// more than one instance and it has both a GFM-1 subdevice and an Address property; any
        /// other file passes with baseMultiCh at -1. The per-instance addresses pass if every one
        /// is 254 or 255 (base stays -1), or if they rise by exactly one each step, in which case
        /// the first is the base. Examples: 3, 4, 5 gives base 3; 3, 5 fails; 254, 7 fails.
        /// </summary>
        public bool IsAddressingInLuminaireValid(LuminaireDescriptionData lum, out int baseMultiCh)
        {
            bool result = true;

            baseMultiCh = -1;

            if (lum.ECGDescriptions.ECGDescription.Count == 1)
            {
                int instances = lum.GetFirstEcg().GetCurrentOperatingModeInstances();
                EcgDescriptionData ecgDescription = lum.GetFirstEcg();

                if (instances > 1)
                {
                    // A file missing either the GFM-1 subdevice or the Address property is not
                    // examined further and passes.
                    SubDeviceData macSubdevice = ecgDescription.GetSubDevice("GFM-1");
                    DaliPropertyData addressProperty = ecgDescription.DALIProperties.FindProperty("Address");
                    if (macSubdevice != null && addressProperty != null)
                    {
                        bool invalid = false;

                        List<int> addressList = new List<int> { };

                        // When ForceInstanceEqual is set, instances beyond the scale entries reuse
                        // entry 0. With one entry of 5 and three instances the list is 5, 5, 5,
                        // which fails the step check below. With one entry of 255 it is 255, 255,
                        // 255, which passes.
                        if (instances <= addressProperty.Format.Scale.Count ||  ecgDescription.DALIProperties.ForceInstanceEqual)
                        {
                            for(int i = 0; i < instances; i++)
                            {
                                if (i < addressProperty.Format.Scale.Count)
                                {
                                    addressList.Add(addressProperty.GetSetValueInt(i));
                                }
                                else
                                {
                                    addressList.Add(addressProperty.GetSetValueInt(0));
                                }
                            }
                        }
                        else // if format scale != instances, use any instance with NFC form
                        {
                            addressList.Add(254);
                            addressList.Add(254);
                        }

                        if (addressList.Any(x => (x == 255 || x == 254)))
                        {
                            // invalid if there is at least one with fixed address but more than 1 (51 to 54 not supported)
                            if (!(addressList.All(x => (x == 254 || x == 255))))
                            {
                                // result is true from its declaration to here, so this marks the
                                // layout invalid.
                                invalid |= result;
                            }
                            else
                            {
                                baseMultiCh = -1;
                            }
                        }
                        else
                        {
                            // Each neighbour pair must differ by exactly +1, so descending or
                            // gapped lists fail.
                            for (int i = 0; i < (instances - 1); i++)
                            {
                                if ((addressList[i + 1] - addressList[i]) != 1)
                                {
                                    invalid |= result;
                                }
                            }

                            // The base is set even when the loop above found a gap, but that case
                            // returns false just below.
                            baseMultiCh = addressList[0];
                        }

                        if (invalid)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Holds the touch-dim byte that CheckTouchDimConfig takes out of the normal bank write,
        /// along with the bank and offset where ProgramTouchDimConfig later writes it on its own.
        /// </summary>
        private class TouchDimMode
        {
            public byte Mode;
            public byte Mb;
            public byte Address;

            public TouchDimMode(byte mode, byte mb, byte address)
            {
                Mode = mode;
                Mb = mb;
                Address = address;
            }
        }

        /// <summary>
        /// Snapshot of the task built by Start_Programming and read by DaliProgrammingThread.
        /// AddressesToProgram stays null unless selective programming is used.
        /// </summary>
        private class DaliProgrammingConfiguration
        {
            public LuminaireDescriptionData lumDescription;
            public EcgConfiguration ecgDescriptionsList;
            public bool DisableFamilyProgramming;
            public bool SingleProgramming;
            public bool VerifyData;
            public bool IsEnableSingleProgramming;
            public bool UnlockEcg;
            public UInt32 UnlockKey;
            public ProgrammingRoleEnum UserType;
            public bool clearExistingAddresses;
            public int MaxWaitTime_ms;
            public ProgrammingInterfaceDaliBase DaliInterface;
            public bool UseSelectiveProgramming;
            public List<byte> AddressesToProgram;
        }

        /// <summary>
        /// Holds the gear descriptions of one file. The constructor changes each description in
        /// place, applying the known subdevice fixes and preparing the password fields. The thread
        /// builds a second instance over the family-mapped data at the point where it switches to
        /// that data.
        /// </summary>
        private class EcgConfiguration
        {
            public List<EcgDescriptionData> ecgDescriptions;

            public EcgConfiguration(List<EcgDescriptionData> ecgDescriptions)
            {
                this.ecgDescriptions = ecgDescriptions;

                foreach (EcgDescriptionData ecgDescriptionsData in this.ecgDescriptions)
                {
                    XmlFixes.FixSubdevicesKnownBugs(ecgDescriptionsData);
                    PreparePasswordHandling(ecgDescriptionsData);
                }
            }

            /// <summary>
            /// Counts expected gear per identity hash, summing multiplicities. Two descriptions
            /// with the same hash and multiplicities 1 and 2 give that hash a count of 3.
            /// </summary>
            public Dictionary<string, int> GetEcgsInConfigurationCounts()
            {
                Dictionary<string, int> ecgCounts = new Dictionary<string, int> { };

                foreach (EcgDescriptionData ecgDescriptionData in ecgDescriptions)
                {
                    string hash = ecgDescriptionData.GetEcgHashString();
                    if (!ecgCounts.ContainsKey(hash)) { ecgCounts.Add(hash, 0); }
                    ecgCounts[hash] += ecgDescriptionData.GetEcgMultiplicity();
                }

                return ecgCounts;
            }

            /// <summary>
            /// Exact hash match only; null when no description matches.
            /// </summary>
            public EcgDescriptionData GetEcgDescription(string EcgId)
            {
                return ecgDescriptions.FirstOrDefault(o => Utils.StrCmp(o.GetEcgHashString(), EcgId));
            }

            /// <summary>
            /// When no description has the exact hash, the paired GTIN from
            /// FamilyProgrammingDeviceList is tried with the same firmware and hardware majors. The
            /// result is null if neither matches.
            /// </summary>
            public EcgDescriptionData GetEcgDescriptionEx(string EcgId)
            {
                EcgDescriptionData rtv = ecgDescriptions.FirstOrDefault(o => Utils.StrCmp(o.GetEcgHashString(), EcgId));
                if (rtv == null)
                {
                    // search also for other gtin
                    EcgIdentification ecgIdentification = Utils.DecodeEcgHash(EcgId);
                    ulong gtin = FamilyProgrammingDeviceList.GetOtherGtin(ecgIdentification.GTIN);
                    string otherHash = Utils.GenerateEcgHash(gtin, (byte)ecgIdentification.FwMajor, (byte)ecgIdentification.HwMajor);
                    rtv = ecgDescriptions.FirstOrDefault(o => Utils.StrCmp(o.GetEcgHashString(), otherHash));
                }
                return rtv;
            }

            /// <summary>
            /// Names each block after the subdevice whose first DALI bank number it holds. The
            /// names decide how SplitMemoryBanksForProcessing and CreateMemoryBankCommandQueue
            /// treat the block. Blocks that no subdevice points at keep their earlier name.
            /// </summary>
            private void NameMemoryBanks(Dictionary<byte, MemoryBankDataBlock> mbData, EcgDescriptionData ecgDescription)
            {
                foreach (SubDeviceData subDevice in ecgDescription.SubDevices.SubDevice)
                {
                    int daliMb = subDevice.GetDaliMemoryBankNumber(0);
                    // A negative bank number, or a bank with no block in the dictionary, is passed
                    // over.
                    if ((daliMb >= 0) && mbData.ContainsKey((byte)daliMb))
                    {
                        mbData[(byte)daliMb].Name = subDevice.PgmName;
                    }
                }
            }

            /// <summary>
            /// With a programmed MSK subdevice, the current master password becomes the new master
            /// password and the service confirmation is generated. Master password data marked for
            /// programming turns on Pwd1-1 and Pwd2-1 and sets their passwords, with Pwd2 set to
            /// "0" for a partial lock. Otherwise both are turned off so their banks are not
            /// written.
            /// </summary>
            private void PreparePasswordHandling(EcgDescriptionData EcgData)
            {
                SubDeviceData subdeviceMsk = EcgData.GetSubDevice("MSK-0");

                if ((subdeviceMsk != null) && (subdeviceMsk.Programming))
                {
                    // Both stored passwords must be hexadecimal text, or parsing throws while the
                    // configuration is built. Parsing and then formatting with "X8" gives eight
                    // upper-case digits, so "1a2b" becomes "00001A2B".
                    uint oldPassword = uint.Parse(EcgData.GetMasterPassword(), NumberStyles.HexNumber);
                    uint oldPasswordSvc = uint.Parse(EcgData.GetServicePassword(), NumberStyles.HexNumber);

                    EcgData.SetMskNewMasterPasswordAndConfirm(oldPassword.ToString("X8"));
                    EcgData.GenerateServicePasswordConfirm();
                }
                if (EcgData.MasterPasswordData.toBeProgrammed)
                {
                    SubDeviceData subdeviceOem1 = EcgData.GetSubDevice("Pwd1-1");

                    if (subdeviceOem1 != null)
                    {
                        subdeviceOem1.Programming = true;

                        EcgData.SetOemPassword(1, EcgData.MasterPasswordData.code);
                        // Each instance index from 0 to GetMaxInstances - 1 gets its own
                        // confirmation, and the same loop follows for the second password.
                        for (int i = 0; i < EcgData.GetMaxInstances(); i++)
                        {
                            EcgData.ConfirmOemPassword(1, i);
                        }
                    }

                    SubDeviceData subdeviceOem2 = EcgData.GetSubDevice("Pwd2-1");
                    if (subdeviceOem2 != null)
                    {
                        subdeviceOem2.Programming = true;

                        if (EcgData.MasterPasswordData.LockPartial)
                        {
                            EcgData.SetOemPassword(2, "0");
                        }
                        else
                        {
                            EcgData.SetOemPassword(2, EcgData.MasterPasswordData.code);
                        }

                        for (int i = 0; i < EcgData.GetMaxInstances(); i++)
                        {
                            EcgData.ConfirmOemPassword(2, i);
                        }
                    }
                }
                else
                {
                    SubDeviceData subdeviceOem1 = EcgData.GetSubDevice("Pwd1-1");
                    if (subdeviceOem1 != null) { subdeviceOem1.Programming = false; }
                    SubDeviceData subdeviceOem2 = EcgData.GetSubDevice("Pwd2-1");
                    if (subdeviceOem2 != null) { subdeviceOem2.Programming = false; }

                }
            }

            /// <summary>
            /// Merges the programmable properties of the given instance into dataOutput, one block
            /// per bank, creating blocks on first use and keeping whatever the dictionary already
            /// holds. The interface key comes from the first allocation of Bank0's
            /// :LastMemoryLocation, or is "DALI" without it. Every block is then named and
            /// optimised for the given device types, or for the description's maximum when none are
            /// given.
            /// </summary>
            public void ExtractAndCompactSubdevicesData(Dictionary<byte, MemoryBankDataBlock> dataOutput, EcgDescriptionData ecgDescription, int instance, List<int> AvailableDeviceTypes = null)
            {
                DaliPropertyData lastMemoryLocation = ecgDescription.GetSubDevice("Bank0")?.FindProperty(":LastMemoryLocation");
                string interfaceToUse =
                    lastMemoryLocation?.Allocations.First()?.Interface
                    ?? "DALI";

                List<RawProgrammablePropertyData> daliProgrammingData = ecgDescription.ExtractSubdevicesProgrammingData(interfaceToUse, instance);

                foreach (RawProgrammablePropertyData rawProgrammableProp in daliProgrammingData)
                {
                    if (rawProgrammableProp.bank >= 0 && rawProgrammableProp.address >= 0)
                    {
                        // Entries with a negative bank or address never reach this point; a block
                        // is created the first time its bank appears.
                        if (!dataOutput.ContainsKey((byte)rawProgrammableProp.bank))
                        {
                            dataOutput.Add((byte)rawProgrammableProp.bank, new MemoryBankDataBlock(rawProgrammableProp.bank));
                        }

                        // A zero mask means whole bytes; any other mask inserts only the masked
                        // bits, leaving the rest of that byte to other properties.
                        if (rawProgrammableProp.bitMask == 0)
                        {
                            dataOutput[(byte)rawProgrammableProp.bank].InsertRaw((byte)rawProgrammableProp.address, rawProgrammableProp.byteData);
                        }
                        else
                        {
                            dataOutput[(byte)rawProgrammableProp.bank].InsertBitfield((byte)rawProgrammableProp.address, rawProgrammableProp.bitData, rawProgrammableProp.bitMask);
                        }
                    }
                }

                NameMemoryBanks(dataOutput, ecgDescription);

                foreach (MemoryBankDataBlock mb in dataOutput.Values)
                {
                    MemoryBanksCustomBehaviour.OptimizeMemoryBank(mb, AvailableDeviceTypes ?? ecgDescription.GetMaxDaliDeviceType());
                }
            }

            /// <summary>
            /// Turns the DALI properties of one instance into variables, then combines and reorders
            /// them. Names the hardware interface does not offer get Size 0.
            /// </summary>
            public List<DaliVariable> ExtractDaliVariables(EcgDescriptionData ecgDescription, int instance, List<int> AvailableDeviceTypes)
            {
                List<DaliVariable> rtv = new List<DaliVariable> { };

                List<RawProgrammablePropertyData> daliProgrammingData = ecgDescription.ExtractDaliProgrammingData("----", instance, AvailableDeviceTypes);
                foreach (RawProgrammablePropertyData rawProgrammableProp in daliProgrammingData)
                {
                    // Two bytes are read low byte first, so 0x34, 0x12 gives 0x1234. More than two
                    // bytes stay a byte array, and one byte becomes a plain value.
                    if (rawProgrammableProp.byteData.Length == 2)
                    {
                        uint data = ((uint)rawProgrammableProp.byteData[0] + rawProgrammableProp.byteData[1] * 256u);
                        rtv.Add(new DaliVariable(rawProgrammableProp.name, data, rawProgrammableProp.byteData.Length));
                    }
                    else if (rawProgrammableProp.byteData.Length > 2)
                    {
                        rtv.Add(new DaliVariable(rawProgrammableProp.name, rawProgrammableProp.byteData, rawProgrammableProp.byteData.Length));
                    }
                    else
                    {
                        rtv.Add(new DaliVariable(rawProgrammableProp.name, (uint)rawProgrammableProp.byteData[0]));
                    }
                }

                PreprocessDaliVariables(rtv);
                rtv = ReorderDaliVariables(rtv);

                foreach (DaliVariable dv in rtv)
                {
                    // The name check runs after combining and reordering, so combined entries are
                    // checked under their new names.
                    if (!(DaliHwInterface.AvailableDaliVariables.Any(o => Utils.StrCmp(o.Name, dv.Name))))
                    {
                        dv.Size = 0; // skip invalid ID
                    }
                }

                return rtv;
            }

            /// <summary>
            /// Merges related variables into the combined forms the hardware interface takes. Base
            /// 0x05 with multiplier 0x03 becomes one extended fade byte 0x35, built from the base's
            /// low four bits and the multiplier's low three bits shifted up by four. A multiplier
            /// of 0 gives 0. Both source entries are then removed.
            /// </summary>
            private void PreprocessDaliVariables(List<DaliVariable> vList)
            {
                if (vList.Any(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeBase")))
                {
                    if (vList.Any(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeMultiplier")))
                    {
                        byte tBase = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeBase")).Value;
                        byte tMult = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeMultiplier")).Value;

                        uint finalValue;
                        if (tMult == 0)
                        {
                            finalValue = 0;
                        }
                        else
                        {
                            finalValue = ((uint)(tBase & 0x0F) | ((uint)(tMult & 0x07) << 4));
                        }

                        vList.Add(new DaliVariable("CombinedExtendedFadeTime", finalValue, 1));
                        vList.RemoveAll(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeBase"));
                        vList.RemoveAll(x => Utils.StrCmp(x.Name, "ExtendedFadeTimeMultiplier"));
                    }
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "SysFailureColour")))
                {
                    // The colour goes in the low 16 bits and the level above it: colour 0x0123
                    // with level 0xFE gives 0xFE0123.
                    UInt16 valColor = (UInt16)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "SysFailureColour")).Value;
                    byte valLvl = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "SystemFailureLevel")).Value;
                    vList.Add(new DaliVariable("CombinedSysFailureColourAndLevel", (valColor) | (uint)(valLvl << 16)));
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "PowerOnColour")))
                {
                    UInt16 valColor = (UInt16)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "PowerOnColour")).Value;
                    byte valLvl = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "PowerOnLevel")).Value;
                    vList.Add(new DaliVariable("CombinedPowerOnColourAndLevel", (valColor) | (uint)(valLvl << 16)));
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "MinLevelDummy")))
                {
                    vList.RemoveAll(x => Utils.StrCmp(x.Name, "MinLevelDummy"));
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "CombinedSysFailureColourAndLevel")))
                {
                    foreach (DaliVariable item in vList)
                    {
                        if( Utils.StrCmp(item.Name, "CombinedSysFailureColourAndLevel"))
                        {
                            item.Size = 0;
                        }
                    }
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "CombinedPowerOnColourAndLevel")))
                {
                    foreach (DaliVariable item in vList)
                    {
                        if( Utils.StrCmp(item.Name, "CombinedPowerOnColourAndLevel"))
                        {
                            item.Size = 0;
                        }
                    }
                }

                // Fade rate and fade time are both disabled with Size 0 and replaced by one byte
                // that holds the time in the upper nibble and the rate in the lower: time 2 with
                // rate 7 gives 0x27.
                if(vList.Any(x => Utils.StrCmp(x.Name, "FadeRate")))
                {
                    if (vList.Any(x => Utils.StrCmp(x.Name, "FadeTime")))
                    {
                        byte valLvl = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "FadeRate")).Value;
                        byte valLvl2 = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "FadeTime")).Value;

                        foreach (DaliVariable item in vList)
                        {
                            if(Utils.StrCmp(item.Name, "FadeRate") ||Utils.StrCmp(item.Name, "FadeTime") )
                            {
                                item.Size = 0;
                            }
                        }

                        vList.Add(new DaliVariable("FadeRateAndTimeClean", (uint)((valLvl2 << 4) | (valLvl))));
                    }
                }
                // When the control byte, the colour bytes and the power-on level are all present,
                // one array is built: the level first, then the control byte, then the colour
                // bytes in reverse order. The system failure values below get the same layout.
                if(vList.Any(x => Utils.StrCmp(x.Name, "RGBWAFControlPowerOn")))
                {
                    if (vList.Any(x => Utils.StrCmp(x.Name, "RGBWAFPowerOn")))
                    {
                        if (vList.Any(x => Utils.StrCmp(x.Name, "PowerOnLevel")))
                        {
                            byte[] valLvl = vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "RGBWAFPowerOn")).ListData;
                            byte valLvl2 = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "PowerOnLevel")).Value;
                            byte valLvl4 = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "RGBWAFControlPowerOn")).Value;
                            Array.Reverse(valLvl);
                            List<byte> data = new List<byte> { valLvl2, valLvl4 };
                            data.AddRange(valLvl);
                            vList.Add(new DaliVariable("CombinedPowerOnLevelAndRGBW", data.ToArray(), 0));
                        }
                    }
                }
                if (vList.Any(x => Utils.StrCmp(x.Name, "RGBWAFControlSysFailure")))
                {
                    if (vList.Any(x => Utils.StrCmp(x.Name, "RGBWAFSysFailure")))
                    {
                        if (vList.Any(x => Utils.StrCmp(x.Name, "SystemFailureLevel")))
                        {
                            byte[] valLvl = vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "RGBWAFSysFailure")).ListData;
                            byte valLvl2 = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "SystemFailureLevel")).Value;
                            byte valLvl4 = (byte)vList.FirstOrDefault(x => Utils.StrCmp(x.Name, "RGBWAFControlSysFailure")).Value;
                            Array.Reverse(valLvl);
                            List<byte> data = new List<byte> { valLvl2, valLvl4 };
                            data.AddRange(valLvl);
                            vList.Add(new DaliVariable("CombinedSystemFailureAndRGBW", data.ToArray(), 0));
                        }
                    }
                }
            }

            /// <summary>
            /// Puts DimmingCurve, MinLevel and MaxLevel first in that order, adds a second MinLevel
            /// entry after MaxLevel when both exist, and then appends the remaining variables in
            /// their original order. Found entries are removed from vList, so the caller must use
            /// the returned list.
            /// </summary>
            private List<DaliVariable> ReorderDaliVariables(List<DaliVariable> vList)
            {
                List<DaliVariable> returnValues = new List<DaliVariable> { };

                DaliVariable dc = vList.FirstOrDefault(o => Utils.StrCmp(o.Name, "DimmingCurve"));
                if (dc != null)
                {
                    returnValues.Add(dc);
                    vList.Remove(dc);
                }

                DaliVariable min = vList.FirstOrDefault(o => Utils.StrCmp(o.Name, "MinLevel"));
                if (min != null)
                {
                    returnValues.Add(min);
                    vList.Remove(min);
                }
                DaliVariable max = vList.FirstOrDefault(o => Utils.StrCmp(o.Name, "MaxLevel"));
                if (max != null)
                {
                    returnValues.Add(max);
                    vList.Remove(max);
                }

                // The repeated MinLevel is a new object with the same name, value and size.
                // VerifyDaliProperties leaves every MinLevel entry out of its read-back.
                if((min != null) && (max != null))
                {
                    returnValues.Add(new DaliVariable(min.Name, min.Value, min.Size));
                }

                foreach (DaliVariable item in vList)
                {
                    returnValues.Add(item);
                }

                return returnValues;
            }

            public List<EcgDescriptionData> GetEcgsList()
            {
                return ecgDescriptions;
            }

            /// <summary>
            /// Find out how many ECGs we expect in the string. Driver + MCU = 2
            /// </summary>
            /// <returns>Total number of expected ECGs.</returns>
            public int GetTotalNumberOfEcgsInTheConfiguration()
            {
                // Two descriptions with multiplicities 1 and 2 give a total of 3.
                Dictionary<string, int> expectedCounts = GetEcgsInConfigurationCounts();
                int t = 0;

                foreach (KeyValuePair<string, int> pair in expectedCounts)
                {
                    t += pair.Value;
                }

                return t;
            }

            /// <summary>
            /// Counts descriptions, not distinct hashes. The thread rejects a single or simple
            /// multi detection when this is above 1.
            /// </summary>
            public int GetUniqueEcgCount()
            {
                return ecgDescriptions.Count;
            }
        }

        #region threadCode

        /// <summary>
        /// Unlocks the driver with the scheme it supports (MSK, OEM passwords or OtConfig), then
        /// sets the device operating configuration. Unlock failures throw
        /// DaliExceptionCannotUnlock, and a missing MSK permission for a tertiary user throws
        /// PeExceptionInsufficientPermissions. Secondary users report missing permissions through
        /// missingPemissions and the same exception, raised only after the configuration is set.
        /// </summary>
        private void UnlockBallastAndSetConfiguration(DaliHwInterface dMagic, EcgDescriptionData ecgDescription, byte daliAddress, int baseAddress, Dictionary<byte, MemoryBankDataBlock> memoryBankData, bool UnlockEcg, ProgrammingRoleEnum userType, uint UnlockPassword, bool UseSelectiveAddressing, bool IsSimulation, out uint missingPemissions, out bool multiChannelClear, out int specialChannelCount)
        {
            // The unlock schemes are exclusive: MSK is used when present, OEM passwords only
            // without MSK, and OtConfig only without either; a description with none of them is
            // not unlocked. The local functions capture dMagic, daliAddress and UnlockPassword.
            // UnlockMSK sets UnlockPassword to 0 when the gear stores no password, which changes
            // the bytes its later write sends. Out parameters write straight into the caller's
            // variables, so values set before the final permission throw stay visible to the
            // caller.
            missingPemissions = 0;
            multiChannelClear = false;
            specialChannelCount = -1;

            if (ecgDescription.HasMSK())
            {
                dMagic.SetComment("Unlock MSK");

                UnlockResult state = UnlockMSK((byte)ecgDescription.GetMskDaliBankNumber(), IsSimulation, out uint missingPermissionMask);

                switch (state)
                {
                    case UnlockResult.Success:
                        missingPemissions = missingPermissionMask;
                        break;
                    case UnlockResult.InsufficientPermissions:
                        // A secondary user may go on without some permissions. The mask is kept
                        // and the exception is thrown at the end, after the configuration step, so
                        // the caller can still ask whether to continue.
                        if (userType == ProgrammingRoleEnum.Secondary)
                        {
                            missingPemissions = missingPermissionMask;
                            break;
                        }
                        throw new PeExceptionInsufficientPermissions($"Insufficient permissione! ECG:  { ecgDescription.GetEcgReadableID()}", missingPermissionMask);
                    case UnlockResult.Unknown:
                    case UnlockResult.Locked:
                    case UnlockResult.DaliError:
                    default:
                        throw new DaliExceptionCannotUnlock($"Unlocking failed! ECG:  { ecgDescription.GetEcgReadableID()}");
                }
            }
            else if(ecgDescription.HasPassword())
            {
                dMagic.SetComment("Unlock OEM key");
                UnlockResult state = UnlockOem((byte)ecgDescription.GetPwdDaliBankNumber(1), (byte)ecgDescription.GetPwdDaliBankNumber(2), IsSimulation);

                if (state != UnlockResult.Success)
                {
                    throw new DaliExceptionCannotUnlock($"Unlocking failed! ECG:  { ecgDescription.GetEcgReadableID()}");
                }
            }
            else
            {
                if(ecgDescription.HasSubDevice("OTConfig-0"))
                {
                    // OtConfig is only checked, not written: a stored password that differs from
                    // the expected one fails the unlock.
                    UnlockResult state = UnlockOtConfig((byte)ecgDescription.GetSubDevice("OTConfig-0").GetDaliMemoryBankNumber(0));

                    if (state != UnlockResult.Success)
                    {
                        throw new DaliExceptionCannotUnlock($"Unlocking OtConfig failed! ECG:  { ecgDescription.GetEcgReadableID()}");
                    }
                }
            }

            SubDeviceData gfmSubdevice = ecgDescription.GetSubDevice("GFM-1"); // GFM-X subdevice does not manage operating mode but it does manage configuration

            if (gfmSubdevice != null)
            {
                dMagic.SetComment("Set driver operation");
                PrepareDeviceOperationSection(gfmSubdevice, baseAddress, out multiChannelClear, out specialChannelCount);
            }
            else
            {
                // Without a GFM-1 subdevice, the gear is configured through the OperatingMode
                // property, and only on real hardware.
                if(!IsSimulation)
                {
                    // DALI AUTO
                    if (UseSelectiveAddressing)
                    {
                        DaliPropertyData operatingModeProperty2 = ecgDescription.DALIProperties.FindProperty("OperatingMode");
                        if (operatingModeProperty2 != null)
                        {
                            // Selective programming does not change the operating mode. The gear's
                            // answer to command 158 is compared with the file, and a difference
                            // fails only when one side is 140. A gear at 140 with a file value of
                            // 0 throws; a gear at 3 with a file value of 5 carries on unchanged.
                            DaliAnswerData answer = dMagic.SendCommand(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(daliAddress), (byte)158));

                            if (answer.Type != DaliAnswerType.Value)
                            {
                                throw new MagicDaliMagicFailure($"Error reading the Operating Oode. ECG:  { ecgDescription.GetEcgReadableID()}");
                            }
                            if (answer.Type == DaliAnswerType.Value && ((answer.Answer == 140) || (operatingModeProperty2.GetSetValueInt(0) == 140)) && (answer.Answer != operatingModeProperty2.GetSetValueInt(0)))
                            {
                                throw new DaliExceptionConfigurationNotMatching($"Production file DALI configuration is not matching! Change of operating mode not supported in Selective Programming mode. ECG: { ecgDescription.GetEcgReadableID()}");
                            }
                        }
                    }
                    else // old dali2 without auto instances, there is no address to set.
                    {
                        PrepareOperatingMode(out multiChannelClear, out specialChannelCount);
                    }
                }
            }

            // Reached after configuration, so a secondary user's missing permissions are reported
            // once the gear is already configured.
            if (missingPemissions != 0)
            {
                throw new PeExceptionInsufficientPermissions($"Insufficient permissione! ECG:  { ecgDescription.GetEcgReadableID()}", missingPemissions);
            }

            // Reads the stored value from the MSK bank, checks the password, then writes it. A
            // primary user's check reads four bytes at offset 5, a secondary user's at offset 17.
            // The unlock and DTR commands queued at the end of each case run together with the
            // write in the block after the switch. A tertiary user never writes a password; only
            // its permission mask is checked.
            UnlockResult UnlockMSK(byte mskMbNumber, bool isSimulation, out uint missingPermissionMask)
            {
                missingPermissionMask = 0;
                uint encryptedPassword = Pin.EncryptMsk(UnlockPassword);
                dMagic.ClearBuffer();

                switch (userType)
                {
                    case ProgrammingRoleEnum.Primary:
                        if (isSimulation)
                        {
                            if (!UnlockEcg)
                            {
                                UnlockPassword = 0;
                            }
                        }
                        else
                        {
                            dMagic.ClearBuffer();
                            dMagic.EnqueueMemoryBankSetup(mskMbNumber, 5);
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.ExecuteSequence();

                            List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();
                            dMagic.ClearBuffer();

                            if (answers.Count < 4 || answers.Any(x => x.Type != DaliAnswerType.Value))
                            {
                                throw new MagicDaliMagicFailure("Error reading the MSK bank.");
                            }

                            // The answers are taken most significant byte first, so 0x12, 0x34,
                            // 0x56, 0x78 give 0x12345678 on a little-endian machine. A non-zero
                            // stored value must equal the encrypted key, and UnlockEcg must be on.
                            // A zero value means no password is set, and 0 is written instead of
                            // the key.
                            uint permisson = BitConverter.ToUInt32(answers.Select(x => x.Answer).Reverse().ToArray(), 0);
                            if (permisson != 0)
                            {
                                if (!UnlockEcg || permisson != encryptedPassword)
                                {
                                    return UnlockResult.WrongPassword;
                                }
                            }
                            else
                            {
                                UnlockPassword = 0;
                            }
                        }

                        dMagic.EnqueueUnlockMemoryBank(daliAddress, mskMbNumber);
                        dMagic.Enqueue(new DaliActionSetDTR(5));

                        break;
                    case ProgrammingRoleEnum.Secondary:
                        if (isSimulation)
                        {
                            if (!UnlockEcg)
                            {
                                UnlockPassword = 0;
                            }
                        }
                        else
                        {
                            dMagic.ClearBuffer();
                            dMagic.EnqueueMemoryBankSetup(mskMbNumber, 17);
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.ExecuteSequence();

                            List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();
                            dMagic.ClearBuffer();

                            if (answers.Count < 4 || answers.Any(x => x.Type != DaliAnswerType.Value))
                            {
                                throw new MagicDaliMagicFailure("Error reading the MSK bank.");
                            }

                            uint permisson = BitConverter.ToUInt32(answers.Select(x => x.Answer).Reverse().ToArray(), 0);
                            if (permisson != 0)
                            {
                                if (!UnlockEcg || permisson != encryptedPassword)
                                {
                                    return UnlockResult.WrongPassword;
                                }
                            }
                            else
                            {
                                UnlockPassword = 0;
                            }

                            // The low byte of the required mask is ignored. The two four-byte
                            // masks read below are ORed, and the missing bits are the required
                            // ones not present: a requirement of 0x00000300 against 0x00000100
                            // leaves 0x00000200 missing.
                            uint requiredPermission = ecgDescription.RequiredProgrammingPermissionsMask() & 0xFFFFFF00;
                            dMagic.ClearBuffer();
                            dMagic.EnqueueMemoryBankSetup(mskMbNumber, 29); // permission mask
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.EnqueueMemoryBankSetup(mskMbNumber, 25); // permission unlocker mask
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.ExecuteSequence();

                            answers = dMagic.GetKeptAnswerList();

                            if (answers.Count < 8 || answers.Any(x => x.Type != DaliAnswerType.Value))
                            {
                                throw new MagicDaliMagicFailure("Error reading the MSK bank.");
                            }

                            uint mask = BitConverter.ToUInt32(answers.Take(4).Select(x => x.Answer).Reverse().ToArray(), 0);  // backup mask
                            mask |= BitConverter.ToUInt32(answers.Skip(4).Take(4).Select(x => x.Answer).Reverse().ToArray(), 0);  // current mask

                            if ((mask & requiredPermission) != requiredPermission)
                            {
                                missingPermissionMask = ~(mask & requiredPermission) & requiredPermission;
                            }
                        }

                        dMagic.ClearBuffer();
                        dMagic.EnqueueUnlockMemoryBank(daliAddress, mskMbNumber);
                        dMagic.Enqueue(new DaliActionSetDTR(17));

                        break;
                    case ProgrammingRoleEnum.Tertiary:
                        {
                            // In simulation, a tertiary user passes without any bus traffic.
                            if (isSimulation)
                            {
                                return UnlockResult.Success;
                            }

                            uint requiredPermission = ecgDescription.RequiredProgrammingPermissionsMask() & 0xFFFFFF00;
                            dMagic.ClearBuffer();
                            dMagic.EnqueueMemoryBankSetup(mskMbNumber, 25); // permission mask
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                            dMagic.ExecuteSequence();

                            List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                            if (answers.Count < 4 || answers.Any(x => x.Type != DaliAnswerType.Value))
                            {
                                throw new MagicDaliMagicFailure("Error reading the MSK bank.");
                            }

                            uint mask = BitConverter.ToUInt32(answers.Select(x => x.Answer).Reverse().ToArray(), 0);  // current mask

                            if ((mask & requiredPermission) != requiredPermission)
                            {
                                missingPermissionMask = ~(mask & requiredPermission) & requiredPermission;
                            }

                            if (missingPermissionMask != 0)
                            {
                                return UnlockResult.InsufficientPermissions;
                            }

                            return UnlockResult.Success;
                        }
                    default:
                        throw new Exception("Wrong parameters.");
                }

                {
                    // The key is sent most significant byte first: 0x12345678 goes out as 12, 34,
                    // 56, 78. The bytes land from the offset set by the DTR command queued in the
                    // role's case: 5 for a primary user, 17 for a secondary user.
                    byte[] startAddress = BitConverter.GetBytes(UnlockPassword);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(startAddress);
                    }

                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(startAddress[0]));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(startAddress[1]));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(startAddress[2]));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(startAddress[3]));
                    // The DTR moves to 14 or 22 for the read that follows. Only the two roles that
                    // break out of the switch above reach this block; the tertiary case returns
                    // earlier.
                    switch (userType)
                    {
                        case ProgrammingRoleEnum.Primary:
                            dMagic.Enqueue(new DaliActionSetDTR(14));
                            break;
                        case ProgrammingRoleEnum.Secondary:
                            dMagic.Enqueue(new DaliActionSetDTR(22));
                            break;
                        default:
                            throw new Exception("Impossible parameter!");
                    }
                    dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                    dMagic.EnqueueLockCurrentMemoryBank(daliAddress);
                    dMagic.ExecuteSequence();

                    if (isSimulation)
                    {
                        return UnlockResult.Success;
                    }

                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();
                    // The sixth kept answer decides: non-zero counts as unlocked, zero as a wrong
                    // password. Missing permissions found earlier still turn a success into
                    // InsufficientPermissions.
                    if (answers.Count < 6 || answers[5].Type != DaliAnswerType.Value)
                    {
                        throw new MagicDaliMagicFailure("Error reading the MSK bank.");
                    }
                    else
                    {
                        if (answers[5].Answer != 0x00)
                        {
                            if (missingPermissionMask != 0)
                            {
                                return UnlockResult.InsufficientPermissions;    // even if unlocked we can still have missing permissions!
                            }

                            return UnlockResult.Success;
                        }
                        else
                        {
                            return UnlockResult.WrongPassword;
                        }
                    }
                }
            }

            // Checks both OEM password banks in turn. Bit 0x02 at offset 5 marks a bank as locked.
            // For a locked bank, the first two password bytes are written from offset 8 and offset
            // 5 is read again; a bit still set means the password was wrong. The first read may go
            // unanswered without failing, and in simulation the reads are queued but no password
            // is written.
            UnlockResult UnlockOem(byte mbNumberPwd1, byte mbNumberPwd2, bool isSimulation)
            {
                byte[] password = Utils.GetOtPasswordBytes(UnlockPassword);
                List<DaliAnswerData> answers = null;

                dMagic.ClearBuffer();
                dMagic.EnqueueMemoryBankSetup(mbNumberPwd1, 5);
                dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                dMagic.ExecuteSequence();
                answers = dMagic.GetKeptAnswerList();

                if ((answers.Count < 1) || (answers[0].Type != DaliAnswerType.NoAnswer))
                {
                    if ((answers.Count < 1) || (answers[0].Type != DaliAnswerType.Value))
                    {
                        throw new MagicDaliMagicFailure("Error reading the Pwd1 bank.");
                    }
                }

                if (!isSimulation && (0x02 == (answers[0].Answer & 0x02)))
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueUnlockMemoryBank(daliAddress, mbNumberPwd1);
                    dMagic.Enqueue(new DaliActionSetDTR(8));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(password[0]));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(password[1]));
                    dMagic.Enqueue(new DaliActionSetDTR(5));
                    dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                    dMagic.EnqueueLockCurrentMemoryBank(daliAddress);
                    dMagic.ExecuteSequence();

                    if (!isSimulation)
                    {
                        answers = dMagic.GetKeptAnswerList();
                        if ((answers.Count < 4) || (answers[3].Type != DaliAnswerType.Value))
                        {
                            throw new MagicDaliMagicFailure("Error reading the Pwd1 bank.");
                        }

                        if (0x02 == (answers[3].Answer & 0x02))
                        {
                            return UnlockResult.WrongPassword;
                        }
                    }
                }

                dMagic.ClearBuffer();
                dMagic.EnqueueMemoryBankSetup(mbNumberPwd2, 5);
                dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                dMagic.ExecuteSequence();
                answers = dMagic.GetKeptAnswerList();

                if ((answers.Count < 1) || (answers[0].Type != DaliAnswerType.NoAnswer))
                {
                    if ((answers.Count < 1) || (answers[0].Type != DaliAnswerType.Value))
                    {
                        throw new MagicDaliMagicFailure("Error reading the Pwd1 bank.");
                    }
                }

                if (!isSimulation && (0x02 == (answers[0].Answer & 0x02)))
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueUnlockMemoryBank(daliAddress, mbNumberPwd2);
                    dMagic.Enqueue(new DaliActionSetDTR(8));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(password[0]));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(password[1]));
                    dMagic.Enqueue(new DaliActionSetDTR(5));
                    dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                    dMagic.EnqueueLockCurrentMemoryBank(daliAddress);
                    dMagic.ExecuteSequence();

                    if (!isSimulation)
                    {
                        answers = dMagic.GetKeptAnswerList();
                        if ((answers.Count < 4) || (answers[3].Type != DaliAnswerType.Value))
                        {
                            throw new MagicDaliMagicFailure("Error reading the Pwd1 bank.");
                        }

                        if (0x02 == (answers[3].Answer & 0x02))
                        {
                            return UnlockResult.WrongPassword;
                        }
                    }
                }

                return UnlockResult.Success;
            }

            // With selective programming nothing is written: the gear's byte at offset 29 of the
            // GFM bank must already equal :DeviceConfig (0 when absent), otherwise
            // DaliExceptionConfigurationNotMatching is thrown. Without selective programming,
            // offset 29 is written when the file writes it, then read back, and a mismatch throws
            // DaliExceptionCannotConfigure. In both reads no answer is accepted. The channel count
            // and the auto-addressing offset are settled afterwards.
            void PrepareDeviceOperationSection(SubDeviceData macSubdevice, int baseDaliAddress, out bool autoAddressingUsed, out int realChannelNumber)
            {
                autoAddressingUsed = false;
                realChannelNumber = -1;

                if (macSubdevice == null)
                {
                    return;
                }

                byte daliMbNumber = (byte)macSubdevice.GetDaliMemoryBankNumber(0);

                int operatingModeInstances = ecgDescription.GetCurrentOperatingModeInstancesOrMax();

                if (UseSelectiveAddressing)
                {
                    byte RequiredMacSubdeviceConfiguration = (byte)(macSubdevice.FindProperty(":DeviceConfig")?.GetSetValueInt(0) ?? 0);
                    dMagic.ClearBuffer();
                    dMagic.EnqueueMemoryBankSetup(daliMbNumber, 29);
                    dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                    dMagic.ExecuteSequence();
                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                    if (answers.Count < 1 || answers[0].Type != DaliAnswerType.NoAnswer)
                    {
                        if (answers.Count < 1 || answers[0].Type != DaliAnswerType.Value)
                        {
                            throw new MagicDaliMagicFailure($"Error reading the MAC bank. ECG:  { ecgDescription.GetEcgReadableID()}");
                        }
                        if (answers[0].Answer != RequiredMacSubdeviceConfiguration)
                        {
                            throw new DaliExceptionConfigurationNotMatching($"Production file DALI configuration is not matching! ECG: { ecgDescription.GetEcgReadableID()}");
                        }
                    }
                }
                else
                {
                    if (memoryBankData.ContainsKey(daliMbNumber) && memoryBankData[daliMbNumber].ToWrite[29])
                    {
                        int operatingModeOverrideRequired = -1;

                        byte RequiredMacSubdeviceConfiguration = memoryBankData[daliMbNumber].Content[29];
                        dMagic.ClearBuffer();
                        // The current OperatingMode decides the preparation: a gear that does not
                        // answer is first set to mode 0.
                        dMagic.EnqueueGetDaliVariable(DaliAction.GenerateCmdAddressByte(daliAddress), new DaliVariable("OperatingMode", 0, 1));
                        dMagic.ExecuteSequence();
                        List<DaliAnswerData> opModeAnalisys = dMagic.GetKeptAnswerList();

                        if (opModeAnalisys.Count > 0 && opModeAnalisys[0].Type == DaliAnswerType.NoAnswer)
                        {
                            dMagic.ClearBuffer();
                            dMagic.EnqueueSetDaliVariable(DaliAction.GenerateCmdAddressByte(daliAddress), new DaliVariable("OperatingMode", 0, 1));
                            dMagic.ExecuteSequence();
                        }
                        else if ((opModeAnalisys.Count > 0) && (opModeAnalisys[0].Type == DaliAnswerType.Value) && (opModeAnalisys[0].Answer == 0x8c)) // PWM change check
                        {
                            // fix for touch-dim configuration: first reset to basic mode, then get back to the required config.
                            SubDeviceData subdeviceEmyConfig = ecgDescription.GetSubDevice("Emergency-0");
                            // When the gear reports 0x8c, has an emergency page and has bit 0x02
                            // set at offset 6, that byte is zeroed before the mode reset. It is
                            // restored afterwards only when the file does not program the
                            // emergency bank; when the file does, its own value follows in the
                            // later bank writes.
                            int daliMbNumber1 = subdeviceEmyConfig?.GetDaliMemoryBankNumber(0) ?? -1;
                            int mbValue = -1;
                            if (subdeviceEmyConfig != null)
                            {
                                byte[] bytes = dMagic.ReadMemoryBankOffset(daliAddress, (byte)daliMbNumber1, 6, 6);
                                if (bytes != null)
                                {
                                    if ((bytes[6] & 0x02) != 0)
                                    {
                                        if (subdeviceEmyConfig.Programming == false)
                                        {
                                            mbValue = bytes[6];
                                        }
                                        dMagic.ClearBuffer();
                                        dMagic.EnqueueUnlockMemoryBank(daliAddress, (byte)daliMbNumber1);
                                        dMagic.EnqueueMemoryBankSetup((byte)daliMbNumber1, (byte)6);
                                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                                        dMagic.Enqueue(new DaliActionWriteMemoryLocation(0)); // no need of safety during internal operations
                                        dMagic.ExecuteSequence();
                                    }
                                }
                            }

                            DaliPropertyData prop = ecgDescription.DALIProperties?.FindProperty("OperatingMode");
                            if (prop != null)
                            {
                                // When the file does not program OperatingMode, the gear's current
                                // mode is remembered and set again after the configuration byte is
                                // written, so the reset to 0 does not remain.
                                if (!(ecgDescription.DALIProperties.Programming == true) || (ecgDescription.DALIProperties.Programming == true && prop.InternalSkipProgramming))
                                {
                                    operatingModeOverrideRequired = opModeAnalisys[0].Answer;
                                }
                            }

                            dMagic.ClearBuffer();
                            dMagic.EnqueueSetDaliVariable(DaliAction.GenerateCmdAddressByte(daliAddress), new DaliVariable("OperatingMode", 0, 1));
                            dMagic.ExecuteSequence();

                            if (mbValue >= 0)
                            {
                                dMagic.ClearBuffer();
                                dMagic.EnqueueUnlockMemoryBank(daliAddress, (byte)daliMbNumber1);
                                dMagic.EnqueueMemoryBankSetup((byte)daliMbNumber1, (byte)6);
                                dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                                dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                                dMagic.Enqueue(new DaliActionWriteMemoryLocation((byte)mbValue));
                                dMagic.ExecuteSequence();
                            }
                        }
                        // There are pauses of 50 ms before and 500 ms after writing the
                        // configuration byte. When the file gives no instance count (-1), a
                        // further 10 s pass with status messages before the read-back.
                        System.Threading.Thread.Sleep(50);
                        dMagic.ClearBuffer();
                        dMagic.EnqueueUnlockMemoryBank(daliAddress, daliMbNumber);
                        dMagic.Enqueue(new DaliActionSetDTR(29));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation(RequiredMacSubdeviceConfiguration));
                        dMagic.ExecuteSequence();
                        System.Threading.Thread.Sleep(500);
                        if (operatingModeInstances == -1)
                        {
                            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tWaitAutodected");
                            System.Threading.Thread.Sleep(10000);
                            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tMSCWriteCfg");
                        }
                        dMagic.ClearBuffer();
                        // The read-back sets both DTR registers directly rather than using a bank
                        // setup, then reads offset 29 once.
                        dMagic.Enqueue(new DaliActionSetDTR1(daliMbNumber));
                        dMagic.Enqueue(new DaliActionSetDTR(29));
                        dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                        dMagic.ExecuteSequence();
                        List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                        if (answers.Count < 1 || answers[0].Type != DaliAnswerType.NoAnswer)
                        {
                            if (answers.Count < 1 || answers[0].Type != DaliAnswerType.Value)
                            {
                                throw new MagicDaliMagicFailure($"Error reading the MAC bank. ECG:  { ecgDescription.GetEcgReadableID()}");
                            }
                            if (answers[0].Answer != RequiredMacSubdeviceConfiguration)
                            {
                                throw new DaliExceptionCannotConfigure($"Impossible to set the configuration! ECG: { ecgDescription.GetEcgReadableID()}");
                            }
                        }

                        if (operatingModeOverrideRequired >= 0)
                        {
                            dMagic.ClearBuffer();
                            dMagic.EnqueueSetDaliVariable(DaliAction.GenerateCmdAddressByte(daliAddress), new DaliVariable("OperatingMode", (uint)(byte)operatingModeOverrideRequired, 1));
                            dMagic.ExecuteSequence();
                        }
                    }
                }
                // Outside selective mode, a non-positive instance count is replaced by the count
                // the gear reports; fewer than one means the configuration failed.
                if (operatingModeInstances <= 0 && !UseSelectiveAddressing)
                {
                    int operatingModeInstances2 = dMagic.GetDaliDeviceInstances();
                    if(operatingModeInstances2 < 1)
                    {
                        throw new DaliExceptionCannotConfigure($"Impossible to set the configuration! ECG: { ecgDescription.GetEcgReadableID()}");
                    }

                    operatingModeInstances = operatingModeInstances2;
                }

                // Outside selective mode, several channels need an address above 64. Offset 30
                // then gets 64 plus the base address, with a negative base counted as 0: base 3
                // writes 67, base -1 writes 64. This sets autoAddressingUsed, which leads the
                // thread to write 255 as the Address variable when no base was found.
                if (operatingModeInstances > 1 && !UseSelectiveAddressing)
                {
                    if (daliAddress > 64)
                    {
                        dMagic.ClearBuffer();
                        dMagic.EnqueueUnlockMemoryBank(daliAddress, daliMbNumber);
                        dMagic.Enqueue(new DaliActionSetDTR(30));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation((byte)(64 + Math.Max(baseDaliAddress,0))));
                        dMagic.ExecuteSequence();
                        autoAddressingUsed = true;
                    }
                    else
                    {
                        throw new DaliExceptionCannotConfigure($"Auto Addressing works only in Broadcast mode!");
                    }
                }

                // -1 remains here only when the count was never read, which is the selective case
                // with no count in the file.
                realChannelNumber = operatingModeInstances;
            }

            // Only compares, never writes. The low 16 bits of the key are encrypted, and the first
            // two resulting bytes are compared with the two bytes read from offset 6 onward. No
            // answer, or two zero bytes, count as unlocked. A key of 0x12345 is cut to 0x2345
            // before encryption.
            UnlockResult UnlockOtConfig(byte otConfigNumber)
            {
                byte[] password = Utils.GetOtPasswordBytes((uint)Pin.Encrypt((ushort)UnlockPassword));

                dMagic.ClearBuffer();
                dMagic.EnqueueMemoryBankSetup(otConfigNumber, 6);
                dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                dMagic.ExecuteSequence();
                List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                if (answers.Count >= 1 && (int)answers[0].Type == (int)DaliAnswerType.NoAnswer)
                {
                    // unlocked
                    return UnlockResult.Success;
                }
                else if (answers.Count < 2 || answers[0].Type != DaliAnswerType.Value || answers[1].Type != DaliAnswerType.Value)
                {
                    throw new MagicDaliMagicFailure("Error reading the OtConfig bank.");
                }
                else
                {
                    if (answers[0].Answer == 0 && answers[1].Answer == 0)
                    {
                        //unlocked but not listed
                        return UnlockResult.Success;
                    }
                    else
                    {
                        if (password[0] != answers[0].Answer || password[1] != answers[1].Answer)
                        {
                            return UnlockResult.WrongPassword;
                        }
                    }
                }

                return UnlockResult.Success;
            }

            // Writes the file's OperatingMode when the description has no OperatingModes block or
            // that block is marked for programming. It then settles the channel count: from the
            // file when positive, otherwise from the gear, after a 10 s wait when the file gives
            // -1. More than one channel runs PerformAddressing(false), and the count becomes the
            // number of addresses it returns.
            void PrepareOperatingMode(out bool addressingUsed, out int realChannelNumber)
            {
                addressingUsed = false;
                realChannelNumber = -1;
                DaliPropertyData prop = ecgDescription.DALIProperties.FindProperty("OperatingMode");
                if (prop != null)
                {
                    int operatingModeInstances = 0;

                    int ecgInputInstances = ecgDescription.GetCurrentOperatingModeInstancesOrMax();

                    if ( (ecgDescription.OperatingModes == null) || ( ((ecgDescription.OperatingModes != null) && ecgDescription.OperatingModes.Programming) ) )
                    {
                        dMagic.ClearBuffer();
                        dMagic.EnqueueSetDaliVariable(DaliAction.GenerateCmdAddressByte(daliAddress), new DaliVariable("OperatingMode", (uint)(byte)prop.GetSetValueInt(0), 1));
                        dMagic.ExecuteSequence();
                    }

                    if (ecgInputInstances == -1)
                    {
                        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tWaitAutodected");
                        System.Threading.Thread.Sleep(10000);
                        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tMSCWriteCfg");
                    }
                    if (ecgInputInstances > 0)
                    {
                        operatingModeInstances = ecgInputInstances;
                    }
                    else
                    {
                        operatingModeInstances = dMagic.GetDaliDeviceInstances();
                    }
                    if (operatingModeInstances > 1)
                    {
                        operatingModeInstances = dMagic.PerformAddressing(false).Count;
                        addressingUsed = true;
                    }
                    realChannelNumber = operatingModeInstances;
                }
            }
        }

        /// <summary>
        /// Clears the parameter lock at offset 6 of the emergency and QTi configuration pages, then
        /// reads back to confirm. When the file does not program a page, its original byte is added
        /// to BanksToProgram at offset 6 so the normal bank write puts it back. The emergency byte
        /// is cleared to 0 whenever it is non-zero. The QTi byte loses only bits 0x06, so 0x07
        /// becomes 0x01.
        /// </summary>
        private void CheckAndPrepareParametersLockPages(DaliHwInterface dMagic, EcgDescriptionData ecgData, byte addressToUse, Dictionary<byte, MemoryBankDataBlock> BanksToProgram, bool isSimulation)
        {

            SubDeviceData subdeviceEmyConfig = ecgData.GetSubDevice("Emergency-0");

            if (subdeviceEmyConfig != null)
            {
                byte mbNumber = (byte)subdeviceEmyConfig.GetDaliMemoryBankNumber(0);
                dMagic.SetComment("Preparing EMCY for writing");
                // In simulation, a programmed emergency page gets the clearing write without a
                // read, and the method returns, so the QTi page is not handled in that case.
                if (isSimulation && subdeviceEmyConfig.Programming == true)
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueUnlockMemoryBank(addressToUse, mbNumber);
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(0x00));
                    dMagic.EnqueueLockCurrentMemoryBank(addressToUse);
                    dMagic.ExecuteSequence();
                    return;
                }
                else
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueMemoryBankSetup(mbNumber, addressToUse);
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                    dMagic.ExecuteSequence();
                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();
                    if (answers.Count < 1 || answers[0].Type == DaliAnswerType.Error)
                    {
                        throw new MagicDaliMagicFailure($"Error reading emergency bank. ECG: {ecgData.GetEcgReadableID()}");
                    }

                    if (answers[0].Answer != 0x00)
                    {
                        if (subdeviceEmyConfig.Programming == false)
                        {
                            if (! BanksToProgram.ContainsKey(mbNumber))
                            {
                                BanksToProgram.Add(mbNumber, new MemoryBankDataBlock(mbNumber));
                            }
                            // Recording the original byte here makes the later bank write restore
                            // it, because this page is not part of the file's programming.
                            BanksToProgram[mbNumber].InsertByte(6, answers[0].Answer);
                        }
                        dMagic.ClearBuffer();
                        dMagic.EnqueueUnlockCurrentMemoryBank(addressToUse);
                        dMagic.Enqueue(new DaliActionSetDTR(6));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation(0x00));
                        dMagic.Enqueue(new DaliActionSetDTR(6));
                        dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                        dMagic.EnqueueLockCurrentMemoryBank(addressToUse);
                        dMagic.ExecuteSequence();

                        answers = dMagic.GetKeptAnswerList(); // diagnostic
                        if (answers.Count < 2 || answers[1].Type != DaliAnswerType.Value || answers[1].Answer != 0x00)
                        {
                            throw new DaliExceptionCannotConfigure($"Cannot unlock DALI parameters' lock. ECG: {ecgData.GetEcgReadableID()}");
                        }
                    }
                }
            }
            subdeviceEmyConfig = ecgData.GetSubDevice("QTiConfig-0");

            if (subdeviceEmyConfig != null)
            {
                dMagic.SetComment("Preparing QTI-Config for writing");
                if (isSimulation && subdeviceEmyConfig.Programming == true)
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueUnlockCurrentMemoryBank(addressToUse); // force use of FF mb selector for this validation part
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(0x00));
                    dMagic.EnqueueLockCurrentMemoryBank(addressToUse);
                    dMagic.ExecuteSequence();
                }
                else
                {
                    byte mbNumber = (byte)subdeviceEmyConfig.GetDaliMemoryBankNumber(0);
                    dMagic.ClearBuffer();
                    dMagic.EnqueueMemoryBankSetup(mbNumber, addressToUse);
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                    dMagic.ExecuteSequence();
                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                    if (answers.Count < 1 || answers[0].Type != DaliAnswerType.Value)
                    {
                        throw new MagicDaliMagicFailure($"Error reading emergency bank. ECG: {ecgData.GetEcgReadableID()}");
                    }
                    if ((answers[0].Answer & 0x06) != 0x00)
                    {
                        if (subdeviceEmyConfig.Programming == false)
                        {
                            if (!BanksToProgram.ContainsKey(mbNumber))
                            {
                                BanksToProgram.Add(mbNumber, new MemoryBankDataBlock(mbNumber));
                            }
                            BanksToProgram[mbNumber].InsertByte(6, answers[0].Answer);
                        }

                        dMagic.ClearBuffer();
                        dMagic.EnqueueUnlockCurrentMemoryBank(addressToUse);
                        dMagic.Enqueue(new DaliActionSetDTR(6));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(addressToUse));
                        // Masking with 0xF9 keeps every bit except 0x02 and 0x04.
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation((byte)(answers[0].Answer & 0xF9)));
                        dMagic.Enqueue(new DaliActionSetDTR(6));
                        dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                        dMagic.EnqueueLockCurrentMemoryBank(addressToUse);
                        dMagic.ExecuteSequence();

                        answers = dMagic.GetKeptAnswerList(); // diagnostic
                        if (answers.Count < 2 || answers[1].Type != DaliAnswerType.Value || (answers[1].Answer & 0x06) != 0x00)
                        {
                            throw new DaliExceptionCannotConfigure($"Cannot unlock DALI parameters' lock. ECG: {ecgData.GetEcgReadableID()}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns bit 0x02 of offset 6 from the emergency page, or from the QTi page when there is
        /// no emergency page, and 0 when neither exists or in simulation. The thread uses a zero
        /// result to set the address directly and a non-zero one to go through the random-address
        /// search.
        /// </summary>
        private byte ReadDaliParametersSafetey(DaliHwInterface dMagic, EcgDescriptionData ecgData, byte addressToUse, bool isSimulation)
        {
            if (isSimulation)
            {
                return 0;
            }

            SubDeviceData subdevice = ecgData.GetSubDevice("Emergency-0");

            if (subdevice != null)
            {
                dMagic.SetComment("Preparing EMCY for writing");

                byte mbNumber = (byte)subdevice.GetDaliMemoryBankNumber(0);
                if (! isSimulation)
                {
                    dMagic.ClearBuffer();
                    dMagic.EnqueueMemoryBankSetup(mbNumber, addressToUse);
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                    dMagic.ExecuteSequence();
                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();
                    if (answers.Count < 1 || answers[0].Type != DaliAnswerType.Value)
                    {
                        throw new MagicDaliMagicFailure($"Error reading emergency bank. ECG: {ecgData.GetEcgReadableID()}");
                    }

                    // An emergency page answers here, so a QTi page on the same gear is not
                    // consulted.
                    return (byte)(answers[0].Answer & 0x02);
                }
            }
            subdevice = ecgData.GetSubDevice("QTiConfig-0");

            if (subdevice != null)
            {
                dMagic.SetComment("Preparing QTI-Config for writing");

                byte mbNumber = (byte)subdevice.GetDaliMemoryBankNumber(0);
                if (! isSimulation)
                {

                    dMagic.ClearBuffer();
                    dMagic.EnqueueMemoryBankSetup(mbNumber, addressToUse);
                    dMagic.Enqueue(new DaliActionSetDTR(6));
                    dMagic.Enqueue(new DaliActionReadMemory(addressToUse));
                    dMagic.ExecuteSequence();
                    List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                    if (answers.Count < 1 || answers[0].Type != DaliAnswerType.Value)
                    {
                        throw new MagicDaliMagicFailure($"Error reading emergency bank. ECG: {ecgData.GetEcgReadableID()}");
                    }

                    return (byte)(answers[0].Answer & 0x02);
                }
            }

            // no data present, no safety
            return 0;
        }

        /// <summary>
        /// Keeps the MSK password fields out of the bank write according to the role. A primary
        /// user loses the range at offset 5. A secondary user loses the ranges starting at 5, 9, 17
        /// and 29. A tertiary user loses every byte from 5 to 32. Nothing happens when the bank is
        /// not in the dictionary or the role is undefined.
        /// </summary>
        private void DisableMskPasswordUnlocking(byte bankNumber, Dictionary<byte, MemoryBankDataBlock> memoryBankData, ProgrammingRoleEnum userType)
        {
            if (memoryBankData.ContainsKey(bankNumber))
            {
                switch (userType)
                {
                    case ProgrammingRoleEnum.Primary: // => user program
                        memoryBankData[bankNumber].RemoveRange(5, 4); // PWD-M
                        break;
                    case ProgrammingRoleEnum.Secondary: // => service
                        memoryBankData[bankNumber].RemoveRange(5, 4); // PWD-M
                        memoryBankData[bankNumber].RemoveRange(9, 5); // PWD-1M
                        memoryBankData[bankNumber].RemoveRange(17, 5); // PWD-PM
                        memoryBankData[bankNumber].RemoveRange(29, 4); // PWD-SRV
                        break;
                    case ProgrammingRoleEnum.Tertiary: // => TRF
                        for (byte i = 5; i <= 32; i++)
                        {
                            memoryBankData[bankNumber].RemoveByte(i); //whole configuration
                        }
                        break;
                    default:    // Undefined
                        break;
                }
            }
        }

        /// <summary>
        /// Marks the GFM-1 :DeviceConfig and :DaliAutoAddressing properties with
        /// InternalSkipProgramming. The device configuration has already been handled by
        /// PrepareDeviceOperationSection before this runs in the channel loop.
        /// </summary>
        private void FixDeviceConfigurationMemoryBank(EcgDescriptionData ecgDescription)
        {
            DaliPropertyData deviceCfg = ecgDescription.GetSubDevice("GFM-1")?.FindProperty(":DeviceConfig");
            DaliPropertyData daliAutoAddressing = ecgDescription.GetSubDevice("GFM-1")?.FindProperty(":DaliAutoAddressing");

            if (deviceCfg != null)
            {
                deviceCfg.InternalSkipProgramming = true;
            }
            if (daliAutoAddressing != null)
            {
                daliAutoAddressing.InternalSkipProgramming = true;
            }
        }

        /// <summary>
        /// Reads the gear's current byte for each qualifying operating-mode property and stores it
        /// in memoryBankDb. A property qualifies when its subdevice is programmed and has at least
        /// one skipped property, and the property has a DALI allocation and a format entry for this
        /// instance. Nothing is read in simulation or when no property qualifies.
        /// </summary>
        private void PreReadRequiredBytes(DaliHwInterface dMagic, byte daliAddress, int instance, EcgDescriptionData ecgDescription, Dictionary<byte, MemoryBankDataBlock> memoryBankDb, bool isSimulation)
        {
            if(isSimulation == true)
            {
                return;
            }

            List<SubDeviceLocation> subdeviceList = ecgDescription.GetOperatingModeSubdeviceProperties();

            List<MemoryBankLocation> memoryBankLocationList = new List<MemoryBankLocation> { };

            foreach (SubDeviceLocation subdeviceLocation in subdeviceList)
            {
                SubDeviceData subdevice = ecgDescription.GetSubDevice(subdeviceLocation.Subdevice);
                DaliPropertyData property = subdevice?.FindProperty(subdeviceLocation.Property);

                if( (property != null) && (subdevice.Programming) )
                {
                    if( (subdevice.Properties.Any(o => o.InternalSkipProgramming)) && (property.GetAllocationCount("DALI") > 0) && (property.GetFormatCount() > instance) )
                    {
                        memoryBankLocationList.Add(property.GetMemoryBankLocation("DALI", 0));
                    }
                }
            }

            if(memoryBankLocationList.Count > 0)
            {
                memoryBankLocationList.OrderBy(o => o.MB);

                dMagic.ClearBuffer();

                // A new bank needs a full bank setup; a further location in the same bank only
                // moves the DTR.
                int lastMbIndex = -1;
                foreach (MemoryBankLocation memoryBankLocation in memoryBankLocationList)
                {
                    if (lastMbIndex != memoryBankLocation.MB)
                    {
                        dMagic.EnqueueMemoryBankSetup((byte)memoryBankLocation.MB, (byte)memoryBankLocation.Address);
                    }
                    else
                    {
                        dMagic.Enqueue(new DaliActionSetDTR((byte)memoryBankLocation.Address));
                    }
                    lastMbIndex = memoryBankLocation.MB;

                    dMagic.Enqueue(new DaliActionReadMemory(daliAddress));
                }

                dMagic.ExecuteSequence();
                List<DaliAnswerData> answers = dMagic.GetKeptAnswerList();

                // Fewer answers than locations throws. Otherwise answer i is stored at location i,
                // creating the bank block when needed.
                if (answers.Count < memoryBankLocationList.Count)
                {
                    throw new MagicDaliMagicFailure($"Error reading memory bank.");
                }
                else
                {
                    for (int i = 0; i < answers.Count; i++)
                    {
                        if (! memoryBankDb.ContainsKey((byte)memoryBankLocationList[i].MB))
                        {
                            memoryBankDb.Add((byte)memoryBankLocationList[i].MB, new MemoryBankDataBlock((byte)memoryBankLocationList[i].MB));
                        }

                        memoryBankDb[(byte)memoryBankLocationList[i].MB].InsertByte((byte)memoryBankLocationList[i].Address, answers[i].Answer);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the device types the gear reports to integers for the checks in the thread.
        /// </summary>
        private List<int> GetEcgDeviceTypes(DaliHwInterface dMagic, byte address)
        {
            List<int> returnValue = dMagic.GetDeviceTypesList(address).ConvertAll(x => (int)x);

            return returnValue;
        }

        /// <summary>
        /// Runs programming cycles until a halt, an error, a single-run finish or a failed
        /// verification, and returns the code of the last critical error or of success. Each cycle
        /// waits for gear, power-cycles the bus and reads memory bank 0, identifies the gear and
        /// matches them against the file, then unlocks, configures and writes each gear channel by
        /// channel and sets its address. Breaks and gotos in the loop lead to the haltThread label.
        /// </summary>
        private ProgrammingErrorsEnum DaliProgrammingThread(DaliProgrammingConfiguration taskConfiguration)
        {
            DaliHwInterface dMagic = null;
            bool singleEcg = false;
            EcgDetectionStatus connectedEcgStatus;
            List<DaliAnswerData> answersMB0;
            Dictionary<int, MemoryBank0> detectedEcgs;

            List<KeyValuePair<int, MemoryBank0>> ecgSubset = null;
            List<ProgrammedEcgData> outputEcgSerials;
            DaliSpecialFlags convertToUse = 0;

            bool inTouchDimMode = false;
            DaliPostProgrammingOperations postOperations = new DaliPostProgrammingOperations();

            ProgrammingErrorsEnum LastResult = ProgrammingErrorsEnum.OperationSuccessful;

            void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
            {
                // The stored code is what the method finally returns. The success helper below
                // resets it each cycle, so in continuous mode the outcome of the last cycle wins.
                LastResult = code;
                OnCriticalError?.Invoke(code, textCode);
            }

            void RaiseProgrammingSuccessful()
            {
                LastResult = ProgrammingErrorsEnum.OperationSuccessful;
                OnProgrammingSuccessful?.Invoke();
            }
            // start
            uint unlockPassword;
            EcgConfiguration ecgDescriptionsList;
            LuminaireDescriptionData luminaireDescriptionData;
            bool useMultiChannelInterface = false;

            bool chAddressSetRequested = false;

            // Set by the addressing check below: -1 when the file has no consecutive channel
            // layout, otherwise the first channel address.
            int baseDaliAddressMutiCh = -1;
            bool isSimulation = taskConfiguration.DaliInterface.IsSimulation;

            // An invalid addressing layout is reported once and the loop is skipped entirely.
            // dMagic stays null here, so the simulation branch under haltThread checks for it.
            if (!IsAddressingInLuminaireValid(taskConfiguration.lumDescription, out baseDaliAddressMutiCh))
            {
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Address settings are not compatible with DALI programming!");
                RaiseCriticalError(ProgrammingErrorsEnum.DALI_UDSSetInvalidAdressingSettings, "tInvalidAddressingSettings");
            }
            else
            {
                // The hardware object follows the interface type; any other type throws here
                // before anything is opened.
                if (taskConfiguration.DaliInterface is CalvarixProgrammerDali)
                {
                    dMagic = new CalvarixProgrammerDaliInterface(haltRequest.Token, isSimulation);
                }
                else if (taskConfiguration.DaliInterface is DaliMagicInterface || taskConfiguration.DaliInterface is DaliSimulationInterface)
                {
                    dMagic = new MagicHardwareInterface(haltRequest.Token, isSimulation);
                }
                else
                {
                    throw new Exception();
                }

                // A simulation interface is never opened. The commands sent to it are collected
                // for the command list copied out at haltThread.
                if (!isSimulation)
                {
                    try
                    {
                        dMagic.Open(taskConfiguration.DaliInterface.ID, taskConfiguration.DaliInterface.SerialNumber);
                    }
                    catch (Exception ex)
                    {
                        dMagic = null;
                        Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Cannot open the DALI Magic. Exception: " + ex.Message);
                        Utils.ConsoleOut("Cannot open the DALI Magic. Exception: " + ex.Message);
                        RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                        goto haltThread;
                    }
                }

                // Each pass is one cycle for one set of connected gear. It ends by break, which
                // falls through to haltThread, or by a goto to that label.
                while (true) // loop until hal request
                {
                    chAddressSetRequested = false;
                    useMultiChannelInterface = false;
                    singleEcg = false;

                    OnDetectedEcgUpdated?.Invoke(0);
                    OnEcgProgrammingCycleStart?.Invoke();
                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.I_WAIT, "tMSCWaitForEcgs");
                    ProgressReset();
                    ProgressSet(cDaliProgrammingConstants.ProgressStart);

                    postOperations.Reset();

                    // In simulation, a query is sent to the selected address, or to 255 without a
                    // selection; more than one selected address is refused.
                    if (isSimulation) // control gear creation
                    {
                        if (taskConfiguration.UseSelectiveProgramming && taskConfiguration.AddressesToProgram != null && taskConfiguration.AddressesToProgram.Count > 0)
                        {
                            if (taskConfiguration.AddressesToProgram.Count == 1)
                            {
                                dMagic.SendCommand(new DaliActionQueryControlGear(taskConfiguration.AddressesToProgram.First()));
                            }
                            else
                            {
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Only one programming address is supported when generating a command list.");
                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                                break;
                            }
                        }
                        else
                        {
                            dMagic.SendCommand(new DaliActionQueryControlGear(255));
                        }

                    }
                    else // normal scan
                    {
                        try
                        {
                            // Waits until gear answer on 0xFF, for up to MaxWaitTime_ms. A timeout
                            // ends the run as a wrong gear count; a user halt ends it without
                            // raising an error.
                            dMagic.WaitForEcgConnected(0xFF, 200, 3, taskConfiguration.MaxWaitTime_ms);
                        }
                        catch (TimeoutException)
                        {
                            Log(this.ToString(), LogMessageSeverity.Warning, LogDestination.File, "Timeout expired: " + taskConfiguration.MaxWaitTime_ms.ToString() + " ms");
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_OpenEcgIncorrectNumber, "tEcgIncorrectNumber");
                            break;
                        }
                        catch (UserHaltRequest)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (4): " + ex.Message);
                            Utils.ConsoleOut("Exception: " + ex.StackTrace);
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                            break;
                        }

                        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.PLSLOAD, "tDeviceDetection");
                        try
                        {
                            // The bus is switched off for 200 ms and back on before memory bank 0
                            // is read, so each cycle reads the gear after a fresh power-up.
                            dMagic.SwitchPowerOff();
                            Thread.Sleep(200);
                            dMagic.CheckAndPowerOn();
                        }
                        catch (Exception ex)
                        {
                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (5): " + ex.Message);
                            Utils.ConsoleOut("Exception: " + ex.StackTrace);
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                            break;
                        }
                    }

                    try
                    {
                        dMagic.SetComment("Reading MB0");
                        Thread.Sleep(200);
                        // A broadcast read of memory bank 0. Its answers are classified as single,
                        // multi, multi with identification, or multi without identification.
                        answersMB0 = dMagic.ReadAddressedMB0(255);
                        OnDetectedEcgUpdated?.Invoke(-1);
                        connectedEcgStatus = DaliHwInterface.AnalizyMemoryBank0(answersMB0);
                    }
                    catch (UserHaltRequest)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (6): " + ex.Message);
                        Utils.ConsoleOut("Exception: " + ex.StackTrace);
                        RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                        break;
                    }

                    if (!isSimulation)
                    {
                        try
                        {
                            OnEcgProgrammingStarted?.Invoke();
                            ProgressSet(cDaliProgrammingConstants.ProgressDetection);

                            // ID PHASE
                            switch (connectedEcgStatus)
                            {
                                // One gear found: a file with several descriptions is rejected. In
                                // selective mode, the gear is taken from an address scan under its
                                // own address. Otherwise it is addressed by broadcast, recorded
                                // under key 255, and marked with singleEcg.
                                case EcgDetectionStatus.Single:
                                    {
                                        if (taskConfiguration.ecgDescriptionsList.GetUniqueEcgCount() > 1)
                                        {
                                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"More drivers were expected, only one connected!");
                                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tEcgIncorrectNumber");
                                            goto haltThread;
                                        }
                                        else
                                        {
                                            detectedEcgs = new Dictionary<int, MemoryBank0>();

                                            if (taskConfiguration.UseSelectiveProgramming)
                                            {
                                                Dictionary<byte, MemoryBank0> collectedData = dMagic.ScanAddressedEcgsAndReadMB0();
                                                detectedEcgs.Add(collectedData.First().Key, collectedData.First().Value);
                                                singleEcg = false;
                                            }
                                            else
                                            {
                                                detectedEcgs.Add(255, new MemoryBank0());
                                                // The broadcast answer itself is decoded as this
                                                // gear's memory bank 0, so no second read is needed.
                                                detectedEcgs[255].DecodeDali2rawData(DaliHwInterface.ExtractDataFromAnswerList(answersMB0));
                                                singleEcg = true;

                                                Log(this.ToString(), LogMessageSeverity.Debug, LogDestination.Log, $"ECG detected, ID: {detectedEcgs[255].GTIN}-{detectedEcgs[255].Fw_high}-{detectedEcgs[255].Hw_high}");
                                            }
                                        }

                                        break;
                                    }
                                // Several answers on broadcast with one description. A
                                // multi-channel description is treated as one gear at 255. A
                                // single-channel description whose identity matches the file
                                // continues as several identical gear through the MultiDetected
                                // case. Any other identity is rejected.
                                case EcgDetectionStatus.Multi:
                                    {
                                        if (taskConfiguration.ecgDescriptionsList.GetUniqueEcgCount() > 1)
                                        {
                                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"More drivers were expected, only one connected!");
                                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tEcgIncorrectNumber");
                                            goto haltThread;
                                        }
                                        else
                                        {
                                            if(taskConfiguration.ecgDescriptionsList.GetEcgsList().First().GetMaxInstances() > 1)
                                            {
                                                detectedEcgs = new Dictionary<int, MemoryBank0> { { 255, new MemoryBank0() } };
                                                detectedEcgs[255].DecodeDali2rawData(DaliHwInterface.ExtractDataFromAnswerList(answersMB0));

                                                Log(this.ToString(), LogMessageSeverity.Debug, LogDestination.Log, $"ECG detected, ID: {detectedEcgs[255].GTIN}-{detectedEcgs[255].Fw_high}-{detectedEcgs[255].Hw_high}, Logical units: {detectedEcgs[255].LogicalUnitCount}");
                                            }
                                            else
                                            {
                                                MemoryBank0 ecgIdentfier = new MemoryBank0();
                                                ecgIdentfier.DecodeDali2rawData(DaliHwInterface.ExtractDataFromAnswerList(answersMB0));
                                                if (Utils.StrCmp(taskConfiguration.ecgDescriptionsList.GetEcgsList().First().GetEcgHashString(), ecgIdentfier.GetEcgHash()))
                                                {
                                                    // Jumps into the MultiDetected handling below, which
                                                    // discovers or addresses the individual gear.
                                                    goto case EcgDetectionStatus.MultiDetected;
                                                }
                                                else
                                                {
                                                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"Connected ECGs' configuration is not compatible!");
                                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tMSCBallastInComp");
                                                    goto haltThread;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case EcgDetectionStatus.MultiDetected:
                                case EcgDetectionStatus.MultiNoId:
                                    {
                                        Log(this.ToString(), LogMessageSeverity.Debug, LogDestination.Log, $"Bunch of ECGs detected");
                                        // Selective mode scans existing addresses and reads each
                                        // gear's memory bank 0. Otherwise, once commissioning data
                                        // has been refused and the user has agreed, the gear are
                                        // addressed, keeping existing addresses unless the file
                                        // asks to clear them. chAddressSetRequested then leads
                                        // each gear to get 255 as its Address variable after
                                        // programming, unless a base channel address was found.
                                        if (taskConfiguration.UseSelectiveProgramming)
                                        {
                                            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_INFO, "tDiscoverEcgs");
                                            List<byte> addr = dMagic.ScanAddressedEcgs();
                                            detectedEcgs = DiscoverConnectedEcgs(dMagic, addr);
                                            for (byte i = 0; i<64; i++)
                                            {
                                                // Addresses 0 to 63 that are present but not
                                                // selected are removed, so only the selection is
                                                // programmed.
                                                if(!(taskConfiguration.AddressesToProgram.Contains(i)) && detectedEcgs.ContainsKey(i))
                                                {
                                                    // remove not selected addresses from detected dictionary
                                                    detectedEcgs.Remove(i);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (taskConfiguration.lumDescription.HasAddressCommissioning())
                                            {
                                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"Multiple ECGs detected: commissioning cannot be programmed to multiple ECGs");
                                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tCommissioningMultipleProgramming");
                                                goto haltThread;
                                            }

                                            ProgrammingUserQueryEventArgs peArgs = new ProgrammingUserQueryEventArgs("tAddressClearingOnMultiProgrammingWarning", "UserQueryId_DaliMultipleEcgs");
                                            UserConfirmation?.Invoke(this, peArgs);
                                            if (peArgs.CancelPressed)
                                            {
                                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"User halt request (clearing address user question).");
                                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tProgrammingHalted");
                                                goto haltThread;
                                            }

                                            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_INFO, "tDaliAddressingInProgress");
                                            detectedEcgs = DiscoverConnectedEcgs(dMagic, dMagic.PerformAddressing(!taskConfiguration.clearExistingAddresses));
                                            chAddressSetRequested = true;
                                        }
                                        break;
                                    }
                                default:
                                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"Unexpected error while reading from ECGs, impossible to identify the connected drivers.");
                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tMSCBallastInComp");
                                    goto haltThread;
                            }
                        }
                        catch (UserHaltRequest)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (7): " + ex.Message);
                            Utils.ConsoleOut("Exception: " + ex.StackTrace);
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                            break;
                        }

                        // selection matching

                        if (taskConfiguration.UseSelectiveProgramming)
                        {
                            // Gear with a non-zero logical unit index come first, and those with
                            // index 0 last. Every selected address must be among them, or the run
                            // stops.
                            ecgSubset = new List<KeyValuePair<int, MemoryBank0>>();
                            ecgSubset.AddRange(detectedEcgs.Where(o => o.Value.LogicalUnitIndex != 0).ToList());
                            ecgSubset.AddRange(detectedEcgs.Where(o => o.Value.LogicalUnitIndex == 0).ToList());

                            foreach (byte addr in taskConfiguration.AddressesToProgram)
                            {
                                if (! ecgSubset.Any(x => x.Key == addr))
                                {
                                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"One of selected address cannot be reached. Stopping the programming.");
                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tCommissioningAddressNotFound");
                                    goto haltThread;
                                }
                            }
                        }
                        else
                        {
                            // All detected gear are programmed; the debug override changes only
                            // the first one's identity.
                            ecgSubset = detectedEcgs.ToList();

                            if (DebuggingData.ForceEcg)
                            {
                                ecgSubset.First().Value.GTIN = DebuggingData.Gtin;
                                ecgSubset.First().Value.Fw_high = DebuggingData.FW;
                                ecgSubset.First().Value.Hw_high = DebuggingData.HW;
                            }
                        }

                        if (haltRequest.IsCancellationRequested)
                        {
                            break;
                        }
                    }

                    // The file's data is used unless family mapping replaces it below. The
                    // cloud-generated check on addresses reads whichever data is chosen.
                    luminaireDescriptionData = taskConfiguration.lumDescription;

                    // check connected ECGS against expected list
                    if (isSimulation)
                    {
                        // Simulation skips matching: the first description's identity becomes one
                        // logical unit at the selected address or at 255.
                        unlockPassword = taskConfiguration.UnlockKey;
                        ecgDescriptionsList = taskConfiguration.ecgDescriptionsList;
                        MemoryBank0 simulatedMb0 = new MemoryBank0()
                        {
                            GTIN = taskConfiguration.ecgDescriptionsList.GetEcgsList().First().GetGTIN(),
                            Fw_high = (byte)taskConfiguration.ecgDescriptionsList.GetEcgsList().First().GetFwMajor(),
                            Hw_high = (byte)taskConfiguration.ecgDescriptionsList.GetEcgsList().First().GetHwMajor(),
                            LogicalUnitCount = 1,
                            LogicalUnitIndex = 0
                        };

                        ecgSubset = new List<KeyValuePair<int, MemoryBank0>>();
                        if (taskConfiguration.UseSelectiveProgramming)
                        {
                            ecgSubset.Add(new KeyValuePair<int, MemoryBank0>(taskConfiguration.AddressesToProgram.First(), simulatedMb0));
                        }
                        else
                        {
                            ecgSubset.Add(new KeyValuePair<int, MemoryBank0>(255, simulatedMb0));
                        }
                    }
                    else
                    {
                        // Matching decides between using the file directly, using family-mapped
                        // data, or stopping. As the loop below shows, a direct match is still
                        // moved to family mapping for listed devices.
                        ConfigurationCompareStatus result = CompareConfigurations(taskConfiguration.ecgDescriptionsList.GetEcgsInConfigurationCounts(), ecgSubset, taskConfiguration.UseSelectiveProgramming);

                        if (result == ConfigurationCompareStatus.Correct)
                        {
                            foreach (KeyValuePair<int, MemoryBank0> ecg in ecgSubset)
                            {
                                // Listed devices are pushed into family mapping even when they
                                // already compare as Correct, except non-ZENBEVIO-D multi-channel
                                // files, which keep the direct path.
                                if (ForceFamilyProgrammingEcgsContainer.GetList().Any(x => x.GTIN == ecg.Value.GTIN && x.FwHigh == ecg.Value.Fw_high && x.HwHigh == ecg.Value.Hw_high))
                                {
                                    // forcing family programming
                                    EcgDescriptionData ecgOpData = taskConfiguration.ecgDescriptionsList.GetEcgDescription(ecg.Value.GetEcgHash());
                                    if (ecgOpData != null)
                                    {
                                        if (!Utils.StrCmpT(taskConfiguration.lumDescription.ToolName, "ZENBEVIO-D")
                                            && ((ecgOpData.OperatingModes?.Mode == null)
                                            || (ecgOpData.OperatingModes.Mode.First().Module.Any(x => Utils.StrCmp(x.Ref, "CV:Channels")))))
                                        {
                                            continue; //  if is not ZENBEVIO-D and is multi channel, family programming is not allowed
                                        }
                                        result = ConfigurationCompareStatus.FamilyProgramming;
                                    }
                                }
                            }
                        }

                        if (result == ConfigurationCompareStatus.Correct)
                        {
                            unlockPassword = taskConfiguration.UnlockKey;
                            ecgDescriptionsList = taskConfiguration.ecgDescriptionsList;
                        }
                        else if (result == ConfigurationCompareStatus.FamilyProgramming)
                        {
                            // The detected identities are passed to the family check, which
                            // reports its own errors through the events handed to it. On success,
                            // the mapped data replaces the descriptions, the key is converted
                            // between the two lock key types, and the mapped luminaire data is
                            // used for the address decisions.
                            List<EcgIdentification> ecgConfigurations = new List<EcgIdentification>();
                            foreach (KeyValuePair<int, MemoryBank0> item in ecgSubset)
                            {
                                ecgConfigurations.Add(new EcgIdentification(item.Value.GTIN, item.Value.Fw_high, item.Value.Hw_high));
                            }
                            ecgConfigurations.OrderBy(x => (x.GTIN*100) + (ulong)x.FwMajor);

                            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.I_INFO, "tFamilyConversionInProgress");
                            if (!ProgrammingEnginesCommon.FamilyProgrammingCheck(FamilyEngine, taskConfiguration.lumDescription, ecgConfigurations, OnFamilyProgrammingShowErrors, OnCriticalError, out LuminaireDescriptionData openData))
                            {
                                break;
                            }
                            else
                            {
                                // workaround: copy the lock-state to the family data
                                openData.CopyMetadataPasswordData();
                                ProgrammingEnginesCommon.CopyPowerOnTimeValue(taskConfiguration.lumDescription, openData);

                                // Building a new configuration runs the subdevice fixes and
                                // password preparation on the mapped descriptions.
                                ecgDescriptionsList = new EcgConfiguration(openData.ECGDescriptions.ECGDescription);

                                unlockPassword = XmlFixes.ConvertKey(taskConfiguration.UnlockKey, taskConfiguration.lumDescription.GetLockKeyType(), openData.GetLockKeyType());

                                luminaireDescriptionData = openData;
                                Log(this.ToString(), LogMessageSeverity.Information, LogDestination.Log, $"Using family programming mapped data.");
                            }
                        }
                        else
                        {
                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, $"Cannot perform family programming mapping, incompatible configuration.");
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_UnexpectedEcgNumberFound, "tIncorrectEcgsConfiguration");
                            break;
                        }
                    }

                    if (!ecgDescriptionsList.ecgDescriptions.First().ApplyWorkarounds()) // unifed security check
                    {
                        RaiseCriticalError(ProgrammingErrorsEnum.DaliProgrammingError, "tFamilyProgrammingInvalidParameter");
                        break;
                    }

                    // programming execution
                    outputEcgSerials = new List<ProgrammedEcgData>();
                    // One result entry per gear, keyed by the serial number as text. Each entry
                    // starts with pass code 0 and is updated after that gear is written.
                    foreach (KeyValuePair<int, MemoryBank0> ecg in ecgSubset)
                    {
                        outputEcgSerials.Add(new ProgrammedEcgData(ecgDescriptionsList.GetEcgDescriptionEx(ecg.Value.GetEcgHash()), ecg.Value.SerialNumber.ToString(), 0, "DALI"));
                    }

                    StartMeasureingTime();
                    ProgressSet(cDaliProgrammingConstants.ProgressAddressing);

                    OnDetectedEcgUpdated?.Invoke(ecgSubset.Count);

                    // Progress slices are split among the gear; with a single gear, this is
                    // changed to the channel count further down.
                    ProgressDivider = ecgSubset.Count();

                    foreach (KeyValuePair<int, MemoryBank0> connectedEcg in ecgSubset)
                    {
                        string ecgId = connectedEcg.Value.GetEcgHash();
                        byte actualDaliAddress = (byte)connectedEcg.Key;
                        inTouchDimMode = false;

                        // A clone per gear, so flags and settings changed while programming one
                        // gear do not reach the shared descriptions or the next gear.
                        EcgDescriptionData ecgDescription = ecgDescriptionsList.GetEcgDescriptionEx(ecgId).Clone();

                        // init conversion
                        if (ecgDescription.GetProgrammingInterfaceList().Any(o => Utils.StrCmpT(o, "DALI2")))
                        {
                            // Both branches set the same flags; gear that list DALI2 also request
                            // the broadcast save command after the cycle.
                            convertToUse = DaliSpecialFlags.OldDaliNonIncrementingDtrFix | DaliSpecialFlags.OldRelockMemoryBanks;
                            postOperations.sendSaveParameters = true;
                        }
                        else
                        {
                            convertToUse = DaliSpecialFlags.OldDaliNonIncrementingDtrFix | DaliSpecialFlags.OldRelockMemoryBanks;
                        }

                        ecgDescription.PrepareDataSources(0);
                        ecgDescription.UpdateAllActiveReferences();

                        // Descriptions not marked for programming are passed over and keep pass
                        // code 0 in the results.
                        if (ecgDescription.IsProgramming)
                        {
                            TouchDimMode TdMode = null;
                            byte addressToUse;
                            // The file's channel count, or its maximum, is the starting value; the
                            // configuration step may replace it.
                            int instanceNumber = ecgDescription.GetCurrentOperatingModeInstancesOrMax();
                            bool programmingSuccess = true;

                            int logicalUnitIndex = 0;
                            int autoAssignedInstanceNumber = 0;

                            // Broadcast is used for a single gear found without a selection,
                            // otherwise the gear's own address; with several channels the address
                            // is replaced per channel below.
                            if (singleEcg)
                            {
                                addressToUse = 255;
                            }
                            else
                            {
                                addressToUse = actualDaliAddress;
                            }

                            if (taskConfiguration.UseSelectiveProgramming)
                            {
                                logicalUnitIndex = connectedEcg.Value.LogicalUnitIndex;
                            }

                            Dictionary<byte, MemoryBankDataBlock> memoryBankData = new Dictionary<byte, MemoryBankDataBlock>();
                            // This first extraction uses the logical unit index and feeds the
                            // configuration step, which checks whether the file writes offset 29
                            // of the GFM bank. The dictionary is cleared and rebuilt for each
                            // channel later.
                            ecgDescriptionsList.ExtractAndCompactSubdevicesData(memoryBankData, ecgDescription, logicalUnitIndex);

                            try
                            {
                                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tMSCWriteCfg");

                                if (taskConfiguration.UseSelectiveProgramming && memoryBankData.ContainsKey(0x0F))
                                {
                                    memoryBankData[0x0F].RemoveByte(30);
                                }

                                // The configuration step fills useMultiChannelInterface and
                                // autoAssignedInstanceNumber, which decide the channel count and
                                // the address handling below.
                                if (!DebuggingData.SkipMacConfig)
                                {
                                    UnlockBallastAndSetConfiguration(dMagic, ecgDescription, addressToUse, baseDaliAddressMutiCh, memoryBankData, taskConfiguration.UnlockEcg, taskConfiguration.UserType, unlockPassword, taskConfiguration.UseSelectiveProgramming, isSimulation, out uint missingPemissions, out useMultiChannelInterface, out autoAssignedInstanceNumber);
                                }
                            }
                            catch (UserHaltRequest)
                            {
                                goto haltThread; // escape inner cycle, then escape main cycle
                            }
                            catch (DaliExceptionCannotUnlock ex)
                            {
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Driver cannot be unlocked: " + ex.Message);
                                RaiseCriticalError(ProgrammingErrorsEnum.DaliDriverLocked, "tMSCDrvLocked");
                                goto haltThread;
                            }
                            catch (DaliExceptionCannotConfigure ex)
                            {
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Configuration of the driver failed: " + ex.Message);
                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_Configuration, "dDaliconfigurationFailed");
                                goto haltThread;
                            }
                            catch (DaliExceptionConfigurationNotMatching ex)
                            {
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Driver configuration is not matching the production file in selective programming: " + ex.Message);
                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_Configuration, "dDaliconfigurationNotMatching");
                                goto haltThread;
                            }
                            catch (PeExceptionInsufficientPermissions ex)
                            {
                                // The handler's answer decides: without StopExecution, this gear
                                // continues with the permissions it has.
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Missing permissions: " + ecgDescription.PermissionMaskToText(ex.MissingPermissions));
                                MissinPermissionsEventArgs peArgs = new MissinPermissionsEventArgs(ecgDescription.PermissionMaskToList(ex.MissingPermissions));
                                OnEcgPermissionWarning?.Invoke(this, peArgs);
                                if (peArgs.StopExecution)
                                {
                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_Configuration, "tInsufficientPermissions");
                                    goto haltThread;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (8): " + ex.Message);
                                Utils.ConsoleOut("Exception: " + ex.StackTrace);
                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                                goto haltThread;
                            }

                            // The channel count is the auto-detected count when that is positive,
                            // otherwise the file's value; selective mode works on one logical
                            // unit.
                            if (autoAssignedInstanceNumber > 0)
                            {
                                instanceNumber = autoAssignedInstanceNumber;
                            }
                            if (taskConfiguration.UseSelectiveProgramming)
                            {
                                instanceNumber = 1;
                            }

                            // With one gear but several channels, the slices are split per
                            // channel: four channels give each channel 15 of the 60 bank points.
                            if (ProgressDivider < 2.0 && instanceNumber > 1)
                            {
                                ProgressDivider = instanceNumber;
                            }

                            ecgDescription.MarkOperatingModeSettings(); // FIX: Need to programm it anyway ...

                            // Quiescent mode is sent twice to 255 before the channel writes.
                            dMagic.SendCommandDouble(new DaliActionStartQuiescentMode(255));

                            for (int instance = 0; instance < instanceNumber; instance++)
                            {
                                // In selective mode, the loop variable is replaced by the gear's
                                // own logical unit index, and the break at the end of the body
                                // ends the loop after this one pass.
                                if (taskConfiguration.UseSelectiveProgramming)
                                {
                                    instance = connectedEcg.Value.LogicalUnitIndex;
                                }

                                if (instanceNumber > 1) // force all address coherence
                                {
                                    // Channel addresses are the base plus the instance, with a
                                    // negative base counted as 0: base 3 with three channels gives
                                    // 3, 4 and 5; base -1 gives 0, 1 and 2.
                                    addressToUse = (byte)(instance + Math.Max(baseDaliAddressMutiCh, 0));
                                }

                                // Each channel starts from an empty dictionary. The lock-page step
                                // and the pre-read add gear bytes before the file's data is merged
                                // in.
                                memoryBankData.Clear();

                                try
                                {
                                    CheckAndPrepareParametersLockPages(dMagic, ecgDescription, addressToUse, memoryBankData, isSimulation);
                                    PreReadRequiredBytes(dMagic, addressToUse, instance, ecgDescription, memoryBankData, isSimulation);
                                    FixDeviceConfigurationMemoryBank(ecgDescription);
                                }
                                catch (UserHaltRequest)
                                {
                                    goto haltThread; // escape inner cycle, then escape main cycle
                                }
                                catch (Exception ex)
                                {
                                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (9): " + ex.Message);
                                    Utils.ConsoleOut("Exception: " + ex.StackTrace);
                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                                    goto haltThread;
                                }

                                List<int> availableDeviceTypes = null;

                                // In simulation, the file's maximum device types are used. On
                                // hardware, type 0 is always included. Type 1 is added when the
                                // gear reports device type 6. With device type 8, the colour
                                // status adds 2 for bit 0x20 and 3 for bit 0x80.
                                if (isSimulation)
                                {
                                    availableDeviceTypes = ecgDescription.GetMaxDaliDeviceType();
                                }
                                else
                                {
                                    List<int> ecgDeviceTypes = GetEcgDeviceTypes(dMagic, addressToUse);

                                    availableDeviceTypes = new List<int>(); // device 0
                                    availableDeviceTypes.Add(0);

                                    if (ecgDeviceTypes.Contains(6)) // device 1
                                    {
                                        availableDeviceTypes.Add(1);
                                    }

                                    if (ecgDeviceTypes.Contains(8)) // device 2 and 3
                                    {
                                        int colourStatus = dMagic.GetColourStatus(addressToUse);
                                        if ((colourStatus & 0x20) != 0)
                                        {
                                            availableDeviceTypes.Add(2);
                                        }
                                        if ((colourStatus & 0x80) != 0)
                                        {
                                            availableDeviceTypes.Add(3);
                                        }
                                    }

                                    if (DebuggingData.ForceEcgDeviceTypes != null)
                                    {
                                        availableDeviceTypes.AddRange(DebuggingData.ForceEcgDeviceTypes);
                                    }
                                }

                                // Variables and bank blocks are built for the detected device
                                // types. The MSK password fields the role must not write are
                                // removed, and the touch-dim byte is taken out before the banks
                                // are split.
                                List<DaliVariable> daliParametersData = ecgDescriptionsList.ExtractDaliVariables(ecgDescription, instance, availableDeviceTypes);

                                ecgDescriptionsList.ExtractAndCompactSubdevicesData(memoryBankData, ecgDescription, instance, availableDeviceTypes);

                                DisableMskPasswordUnlocking((byte)ecgDescription.GetMskDaliBankNumber(), memoryBankData, taskConfiguration.UserType);

                                TdMode = CheckTouchDimConfig(memoryBankData, ecgDescription, instance);

                                SplitMemoryBanksForProcessing(ecgDescription, memoryBankData, out List<MemoryBankDataBlock> memoryBankDataMain, out List<MemoryBankDataBlock> memoryBankDataSpecial, out List<MemoryBankDataBlock> memoryBankDataEnd);

                                try
                                {
                                    // The main banks are written with every variable except
                                    // Address, with progress reported. The end banks and special
                                    // banks follow without variables or progress. Failures are
                                    // logged and mark the gear as failed without stopping the
                                    // remaining writes.
                                    if (ProgramLogicalUnit(dMagic, addressToUse, memoryBankDataMain, daliParametersData.ToList().Where(x => ! Utils.StrCmp(x.Name, "Address")).ToList(), convertToUse, taskConfiguration.VerifyData, true, isSimulation) != ExecutionStatus.Success)
                                    {
                                        Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, "Preprocess verification failed");
                                        programmingSuccess = false; // dumb workaround
                                    }
                                    if (ProgramLogicalUnit(dMagic, addressToUse, memoryBankDataEnd, null, convertToUse, taskConfiguration.VerifyData, false, isSimulation) != ExecutionStatus.Success)
                                    {
                                        Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, "Post process verification failed");
                                        programmingSuccess = false; // dumb workaround
                                    }
                                    ExecutionStatus specialMbStatus = ProgramSpecialMemoryBanks(dMagic, addressToUse, memoryBankDataSpecial, convertToUse, taskConfiguration.VerifyData, false, isSimulation);
                                    if ((specialMbStatus != ExecutionStatus.Success) && (specialMbStatus == ExecutionStatus.Error))
                                    {
                                        Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, "Special memory bank verification failed");
                                        programmingSuccess = false; // dumb workaround
                                    }

                                    dMagic.SendCommand(new DaliActionQueryActualLevel(addressToUse)); // was here before, maybe it is a security feature or partial reply bug fix.

                                    // The separately held touch-dim byte is written after the
                                    // banks, and its bit 0 is collected into the cycle's
                                    // post-operations.
                                    inTouchDimMode = ProgramTouchDimConfig(dMagic, TdMode, convertToUse, addressToUse);
                                    postOperations.inTouchDimMode |= inTouchDimMode;

                                    bool chAddressSetForced = false;
                                    DaliVariable channelAddress = null;

                                    // Address handling runs only when all writes succeeded. A
                                    // found base means no Address is written here. Multi-channel
                                    // or freshly addressed gear get 255. Otherwise, for
                                    // cloud-generated files the file's Address is used, with 0xFF
                                    // skipped and 0xFE written as 255. For other files, 0xFF is
                                    // written only when clearing is requested.
                                    if (programmingSuccess)
                                    {
                                        if (baseDaliAddressMutiCh >= 0)
                                        {
                                            chAddressSetForced = false;
                                        }
                                        else if (useMultiChannelInterface || chAddressSetRequested)
                                        {
                                            channelAddress = new DaliVariable("Address", 255, 1);
                                            chAddressSetForced = true;
                                        }
                                        else if (daliParametersData.Any(x => Utils.StrCmp(x.Name, "Address")))
                                        {
                                            channelAddress = daliParametersData.FirstOrDefault(x => Utils.StrCmp(x.Name, "Address"));

                                            if (channelAddress != null)
                                            {
                                                chAddressSetForced = true;

                                                // For a cloud-generated file with Address 12, the
                                                // value 12 is written as it stands.
                                                if (luminaireDescriptionData.IsCloudGenerated())
                                                {
                                                    if (channelAddress.Value == 0xFF)
                                                    {
                                                        chAddressSetForced = false;
                                                    }
                                                    else if (channelAddress.Value == 0xFE)
                                                    {
                                                        channelAddress.Value = 255;
                                                    }
                                                }
                                                else
                                                {
                                                    if (taskConfiguration.clearExistingAddresses)
                                                    {
                                                        channelAddress.Value = 0xFF;
                                                    }
                                                    else
                                                    {
                                                        chAddressSetForced = false;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (chAddressSetForced && channelAddress != null)
                                    {
                                        // With the safety bit clear, or in simulation, the Address
                                        // variable is set directly. With the bit set, the gear is
                                        // found through its random address: initialise and
                                        // randomise, read the three random-address parts at the
                                        // current address, search for them, program the short
                                        // address, and terminate. Either way, the new address must
                                        // answer a level query unless it is 0xFF.
                                        if (ReadDaliParametersSafetey(dMagic, ecgDescription, addressToUse, isSimulation) == 0 || isSimulation)
                                        {
                                            dMagic.ClearBuffer();
                                            dMagic.SetComment("Programming DALI Address");
                                            dMagic.EnqueueSetDaliVariable(addressToUse, channelAddress);
                                            dMagic.ExecuteSequence();

                                            DaliAnswerData response = dMagic.SendCommand(new DaliActionQueryActualLevel((byte)channelAddress.Value));

                                            // an answer means the device obeyed to the command to set the address
                                            if (response.Type != DaliAnswerType.Value && channelAddress.Value != 0xFF)
                                            {
                                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Setting address failed! Answer: " + response.Type.ToString());
                                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_SetAddress, "tCannotSetAddress");
                                                goto haltThread;
                                            }
                                        }
                                        else
                                        {
                                            dMagic.SendCommandDouble(new DaliActionInitialize());
                                            dMagic.SendCommandDouble(new DaliActionRandomize());

                                            DaliAnswerData response = dMagic.SendCommand(new DaliActionQueryRandomAddressHigh(addressToUse));
                                            dMagic.SendCommand(new DaliActionSearchRandomAddressHigh(response.Answer));

                                            response = dMagic.SendCommand(new DaliActionQueryRandomAddressMid(addressToUse));
                                            dMagic.SendCommand(new DaliActionSearchRandomAddressMid(response.Answer));

                                            response = dMagic.SendCommand(new DaliActionQueryRandomAddressLow(addressToUse));
                                            dMagic.SendCommand(new DaliActionSearchRandomAddressLow(response.Answer));

                                            dMagic.SendCommand(new DaliActionProgramShortAddress((byte)channelAddress.Value));
                                            dMagic.SendCommand(new DaliActionTerminate());

                                            DaliAnswerData response2 = dMagic.SendCommand(new DaliActionQueryActualLevel((byte)channelAddress.Value));

                                            if (response2.Type != DaliAnswerType.Value && channelAddress.Value != 0xFF)
                                            {
                                                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Setting address failed! Answer: " + response2.Type.ToString());
                                                RaiseCriticalError(ProgrammingErrorsEnum.DALI_SetAddress, "tCannotSetAddress");
                                                goto haltThread;
                                            }
                                        }
                                    }
                                }
                                catch (UserHaltRequest)
                                {
                                    goto haltThread; // escape inner cycle, then escape main cycle
                                }
                                catch (Exception ex)
                                {
                                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (10): " + ex.ToString());
                                    Utils.ConsoleOut("Exception: " + ex.StackTrace);
                                    RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                                    goto haltThread;
                                }

                                if (taskConfiguration.UseSelectiveProgramming)
                                {
                                    break; // exit mulichannel loop
                                }
                            }

                            // The gear's entry gets a clone of the programmed description, and a
                            // failure code when any write failed. A gear whose serial has no entry
                            // throws.
                            ProgrammedEcgData toUpdate = outputEcgSerials.FirstOrDefault(o => o.SN.Equals(connectedEcg.Value.SerialNumber.ToString()));

                            if (toUpdate != null)
                            {
                                toUpdate.ecgData = ecgDescription.Clone();
                                toUpdate.PassFailCode = programmingSuccess ? 0 : (int)ProgrammingErrorsEnum.DALI_SetAddress;
                            }
                            else
                            {
                                throw new Exception("Unknown error!");
                            }
                        }
                    }

                    // Sent once per cycle, after all gear, when any gear listed DALI2: a broadcast
                    // standard command 34 sent twice, followed by 500 ms.
                    if (postOperations.sendSaveParameters)
                    {
                        try
                        {
                            dMagic.SetComment("Force Save Variables");
                            dMagic.SendCommandDouble(new DaliActionStandardCommand(255, 34, false));
                            Thread.Sleep(500);
                        }
                        catch (UserHaltRequest)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (11): " + ex.Message);
                            Utils.ConsoleOut("Exception: " + ex.StackTrace);
                            RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                            break;
                        }
                    }

                    StopMeasuringTime();
                    dMagic.SetComment("");

                    // Results are published before the verification check, so a failed cycle still
                    // reports which serials passed.
                    OnProgrammedSerialsUpdate?.Invoke(outputEcgSerials);

                    // A failed gear ends the run even when continuous programming was asked for.
                    if (outputEcgSerials.Any(x => (x.PassFailCode != 0)))
                    {
                        RaiseCriticalError(ProgrammingErrorsEnum.DALI_SetAddress, "tMSCVerifyErr");
                        break; // interrupt if verify error
                    }

                    ProgressSet(100.0);
                    OnEcgProgrammingEnded?.Invoke();
                    RaiseProgrammingSuccessful();

                    // A single run ends after the first successful cycle; otherwise the operator
                    // is asked to remove the gear.
                    if (taskConfiguration.SingleProgramming)
                    {
                        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_SUCCESS, "tMSCProgSuccess");
                        break; // interrupt main cycle
                    }

                    OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.I_REMOVE, "tMSCRemoveEcgs");

                    try
                    {
                        // Waits for the gear to be removed and switches the bus off, then polls
                        // the halt request for 500 ms before the next cycle begins.
                        dMagic.WaitForEcgRemoval(200, 3);
                        dMagic.SwitchPowerOff();
                    }
                    catch (UserHaltRequest)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.Log, "Dali magic communication error (12): " + ex.Message);
                        Utils.ConsoleOut("Exception: " + ex.StackTrace);
                        RaiseCriticalError(ProgrammingErrorsEnum.DALI_DALIMagicCommError, "dDaliMagicCommError");
                        break;
                    }

                    CancellationTokenSource cancel = new CancellationTokenSource(500);
                    while (!cancel.IsCancellationRequested)
                    {
                        if (haltRequest.IsCancellationRequested)
                        {
                            goto haltThread;
                        }
                    }
                }
            }

        // Simulation output is copied only when the hardware object exists. On real hardware,
        // power-off and close errors go to the console. OnProgrammingThreadFinished fires on every
        // path that reaches this label, and the returned code is seen only by an inline caller.
        haltThread:

            if (isSimulation && dMagic != null) // simulation
            {
                ((DaliSimulationInterface)(taskConfiguration.DaliInterface)).OutputData = dMagic.GetGeneratedCommandList(((DaliSimulationInterface)(taskConfiguration.DaliInterface)).OutputType);
            }
            else
            {
                try
                {
                    dMagic?.SwitchPowerOff();
                    dMagic?.Close();
                }
                catch (Exception e)
                {
                    Utils.ConsoleOut("Cannot close the DALI Magic. Exception: " + e.Message);
                }
            }

            OnProgrammingThreadFinished?.Invoke();

            return LastResult;
        }

        /// <summary>
        /// Attempts to read the memory bank 0 of each connected ECG.
        /// In case of multi-serial the identification data is stored more than once. 
        /// Due to limited diagnostic data is not possible to understand how many channels are in one serial.
        /// </summary>
        /// <param name="ECGs">The addresses or broadcast address (should only be broadcast).</param>
        /// <returns>A list with the connected ECGs.</returns>
        private Dictionary<int, MemoryBank0> DiscoverConnectedEcgs(DaliHwInterface dMagic, List<byte> ECGs)
        {
            // Reads memory bank 0 from each given address. A failed read keeps the address with a
            // null value instead of dropping it, and an empty list gives an empty dictionary.
            Dictionary<int, MemoryBank0> detectedEcgs = new Dictionary<int, MemoryBank0>();

            if (ECGs.Count > 0)
            {
                foreach (byte item in ECGs)
                {
                    try
                    {
                        byte[] answersRaw = dMagic.ReadAddressedMB0(item).Select(x => x.Answer).ToArray();
                        detectedEcgs.Add(item, new MemoryBank0(MemoryBankRawSource.DaliAnswer, answersRaw));
                    }
                    catch
                    {
                        detectedEcgs.Add(item, null);
                    }
                }
            }

            return detectedEcgs;
        }

        private enum ConfigurationCompareStatus
        {
            Correct = 0,
            Incompatible,
            FamilyProgramming
        }

        /// <summary>
        /// Selective mode is loose: each connected gear needs its hash, or its paired-GTIN hash, in
        /// the required set, and the result is only ever Correct or Incompatible. Otherwise both
        /// sides are grouped by hash after GTIN normalisation and counted, and a different number
        /// of groups is Incompatible. With several groups, a required group missing among the
        /// connected ones gives FamilyProgramming and a count mismatch gives Incompatible,
        /// whichever key comes first.
        /// </summary>
        private ConfigurationCompareStatus CompareConfigurations(Dictionary<string, int> RequiredConfiguration, List<KeyValuePair<int, MemoryBank0>> ConnectedConfiguration, bool useSelectiveProgrammingCompare)
        {
            if (useSelectiveProgrammingCompare)
            {
                // loosy selective programming algorithm
                foreach (var item in ConnectedConfiguration)
                {
                    if (!RequiredConfiguration.ContainsKey(item.Value.GetEcgHash()))
                    {
                        EcgIdentification itemId = item.Value.GetEcgID();
                        ulong otherGtin = FamilyProgrammingDeviceList.GetOtherGtin(itemId.GTIN);
                        itemId.GTIN = otherGtin;
                        if (otherGtin == 0 || !(RequiredConfiguration.ContainsKey(itemId.GetHash())))
                        {
                            return ConfigurationCompareStatus.Incompatible;
                        }
                    }
                }

                return ConfigurationCompareStatus.Correct;
            }
            else
            {
                // programming all connected ecgs

                Dictionary<string, int> RequiredConfigurationInternal = new Dictionary<string, int> { };
                Dictionary<string, int> ConnectedConfigurationInternal = new Dictionary<string, int> { };

                foreach (KeyValuePair<string, int> requiredItem in RequiredConfiguration)
                {
                    EcgIdentification requiredItemId = Utils.DecodeEcgHash(requiredItem.Key);
                    string requiredItemHash = Utils.GenerateEcgHash(FamilyProgrammingDeviceList.GetCalvarixGtinOrDefault(requiredItemId.GTIN), (byte)requiredItemId.FwMajor, (byte)requiredItemId.HwMajor);

                    if (!(RequiredConfigurationInternal.ContainsKey(requiredItemHash)))
                    {
                        RequiredConfigurationInternal.Add(requiredItemHash, 0);
                    }
                    RequiredConfigurationInternal[requiredItemHash] += requiredItem.Value;
                }

                foreach (KeyValuePair<int, MemoryBank0> connectedItem in ConnectedConfiguration)
                {
                    string connectedItemHash = Utils.GenerateEcgHash(FamilyProgrammingDeviceList.GetCalvarixGtinOrDefault(connectedItem.Value.GTIN), connectedItem.Value.Fw_high, connectedItem.Value.Hw_high);
                    if (!(ConnectedConfigurationInternal.ContainsKey(connectedItemHash)))
                    {
                        ConnectedConfigurationInternal.Add(connectedItemHash, 0);
                    }
                    ConnectedConfigurationInternal[connectedItemHash]++;
                }

                if (RequiredConfigurationInternal.Count != ConnectedConfigurationInternal.Count)
                {
                    return ConfigurationCompareStatus.Incompatible;
                }
                else if (RequiredConfigurationInternal.Count > 1)
                {
                    // basic algorith for multi and family programming
                    foreach (string key in RequiredConfigurationInternal.Keys)
                    {
                        if (!ConnectedConfigurationInternal.ContainsKey(key))
                        {
                            return ConfigurationCompareStatus.FamilyProgramming;
                        }
                        else if (RequiredConfigurationInternal[key] != ConnectedConfigurationInternal[key])
                        {
                            return ConfigurationCompareStatus.Incompatible;
                        }
                    }

                    return ConfigurationCompareStatus.Correct;
                }
                else
                {
                    // unique ecg basic algorithm for multi and family programming

                    // first check multiplicity
                    if (ConnectedConfigurationInternal.First().Value % RequiredConfiguration.First().Value != 0)
                    {
                        return ConfigurationCompareStatus.Incompatible;
                    }

                    string requiredConfiguration = RequiredConfiguration.First().Key;

                    // then familiy programming
                    if (!ConnectedConfigurationInternal.ContainsKey(requiredConfiguration))
                    {
                        // The raw required hash is compared with the normalised connected groups.
                        // When it is absent, its paired-GTIN form is tried, and FamilyProgramming
                        // follows only if that is absent too.
                        EcgIdentification requiredConfigId = Utils.DecodeEcgHash(requiredConfiguration);
                        string otherConfigHash = Utils.GenerateEcgHash(FamilyProgrammingDeviceList.GetOtherGtin(requiredConfigId.GTIN), (byte)requiredConfigId.FwMajor, (byte)requiredConfigId.HwMajor);

                        if (!ConnectedConfigurationInternal.ContainsKey(otherConfigHash))
                        {
                            return ConfigurationCompareStatus.FamilyProgramming;
                        }
                    }

                    return ConfigurationCompareStatus.Correct;
                }
            }
        }

        /// <summary>
        /// Sorts the blocks into lists of clones carrying their bank number. An EOL block goes to
        /// the first list; when the file writes bit 0 at its offset 6 and a ValData206-0 subdevice
        /// exists, a bank 206 block that zeroes offsets 10 to 13 is added to the end list. Other
        /// ordinary blocks go to the first list.
        /// </summary>
        private void SplitMemoryBanksForProcessing(EcgDescriptionData ecgDescription, Dictionary<byte, MemoryBankDataBlock> completeMemoryBanks, out List<MemoryBankDataBlock> preProcess, out List<MemoryBankDataBlock> specialHandlingMB, out List<MemoryBankDataBlock> postProcess)
        {
            specialHandlingMB = new List<MemoryBankDataBlock>();
            preProcess = new List<MemoryBankDataBlock>();
            postProcess = new List<MemoryBankDataBlock>();
            List<MemoryBankDataBlock> potentialSpecialHandling = new List<MemoryBankDataBlock>();

            foreach (KeyValuePair<byte, MemoryBankDataBlock> item in completeMemoryBanks)
            {
                string block = item.Value.Name.ToLower();
                switch (block)
                {
                    case "tdicorridor-0":
                    case "qticonfig-0":
                    case "emergency-0":
                    case "pwd1-1":
                    case "pwd1-0":
                    case "pwd2-1":
                    case "pwd2-0":
                        potentialSpecialHandling.Add(item.Value.Clone());
                        potentialSpecialHandling.Last().MB = item.Key;
                        break;
                    case "eol-0":
                        {
                            preProcess.Add(item.Value.Clone());
                            preProcess.Last().MB = item.Key;

                            if (item.Value.ToWrite[6] == true)
                            {
                                if ((item.Value.Content[6] & 0x01) != 0)
                                {
                                    if (ecgDescription.GetSubDevice("ValData206-0") != null)
                                    {
                                        MemoryBankDataBlock mb = new MemoryBankDataBlock();
                                        mb.MB = 206;
                                        mb.Name = "EOL_Count_Fix-0";
                                        mb.InsertByte(10, 0x00);
                                        mb.InsertByte(11, 0x00);
                                        mb.InsertByte(12, 0x00);
                                        mb.InsertByte(13, 0x00);
                                        postProcess.Add(mb);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        {
                            preProcess.Add(item.Value.Clone());
                            preProcess.Last().MB = item.Key;
                        }
                        break;
                }
            }

            // The end list gets the emergency and QTi blocks first, then the touch-dim block, then
            // Pwd1 and Pwd2, so the password banks are written after everything else. Only the
            // first block matching each pattern is moved behind the others; a second pwd1 block
            // would stay in the earlier group.
            MemoryBankDataBlock qtiFix = potentialSpecialHandling.FirstOrDefault(o => Utils.StrContains(o.Name, "pwd1-"));
            potentialSpecialHandling.Remove(qtiFix);
            MemoryBankDataBlock qtiFix2 = potentialSpecialHandling.FirstOrDefault(o => Utils.StrContains(o.Name, "pwd2-"));
            potentialSpecialHandling.Remove(qtiFix2);
            MemoryBankDataBlock touchDim = potentialSpecialHandling.FirstOrDefault(o => Utils.StrContains(o.Name, "tdicorridor-0"));
            potentialSpecialHandling.Remove(touchDim);

            foreach (MemoryBankDataBlock block in potentialSpecialHandling)
            {
                postProcess.Add(block);
            }

            if (touchDim != null)
            {
                postProcess.Add(touchDim);
            }

            if (qtiFix != null)
            {
                postProcess.Add(qtiFix);
            }

            if (qtiFix2 != null)
            {
                postProcess.Add(qtiFix2);
            }
        }

        /// <summary>
        /// Queues the writes for one bank and returns the bytes expected back, one per write.
        /// Emergency pages write offset 7 before the safety byte at 6. QTi pages write offsets 7 to
        /// 10 before 6. Each of these writes is preceded by its own DTR and two enable-write
        /// commands.
        /// </summary>
        public List<byte> CreateMemoryBankCommandQueue(DaliHwInterface dMagic, MemoryBankDataBlock Data, DaliSpecialFlags fixesToUse, byte daliAddress)
        {
            List<byte> verifyList = new List<byte> { };
            int skipStep = 0;

            if (Utils.StrCmpT(Data.Name, "Emergency-0"))
            {
                if ((Data.ToWrite.Length > 7) && Data.ToWrite[7])
                {
                    dMagic.Enqueue(new DaliActionSetDTR(7)); // special configuration register
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(Data.Content[7]));
                    verifyList.Add(Data.Content[7]);
                }
                if ((Data.ToWrite.Length > 6) && Data.ToWrite[6])
                {

                    dMagic.Enqueue(new DaliActionSetDTR(6)); // safety register
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(Data.Content[6]));
                    verifyList.Add(Data.Content[6]);
                }
            }
            else if (Utils.StrCmpT(Data.Name, "QTiConfig-0"))
            {
                for (byte i = 0; i < 4; i++)
                {
                    byte dtrToProgram = (byte)(7 + i);
                    if ((Data.ToWrite.Length > dtrToProgram) && Data.ToWrite[dtrToProgram])
                    {
                        dMagic.Enqueue(new DaliActionSetDTR(dtrToProgram)); // special configuration register
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation(Data.Content[dtrToProgram]));
                        verifyList.Add(Data.Content[dtrToProgram]);
                    }
                }

                if ((Data.ToWrite.Length > 6) && Data.ToWrite[6])
                {
                    dMagic.Enqueue(new DaliActionSetDTR(6)); // safety register
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                    dMagic.Enqueue(new DaliActionWriteMemoryLocation(Data.Content[6]));
                    verifyList.Add(Data.Content[6]);
                }
            }
            else
            {
                for (byte i = 0; i <= Data.HighestAddressToWrite; i++)
                {
                    // Other banks are walked from offset 0 up to the highest offset to write.
                    // Consecutive bytes follow one another without DTR commands, and a gap queues
                    // a DTR jump, plus two enable-write commands when the flag is set. Example
                    // with offsets 3, 4 and 7: DTR 3, writes for 3 and 4, DTR 7, write for 7. A
                    // write at offset 0 gets no DTR command.
                    if (Data.ToWrite[i] == true)
                    {
                        if (skipStep > 0)
                        {
                            skipStep = 0;
                            dMagic.Enqueue(new DaliActionSetDTR(i));
                            if (fixesToUse.HasFlag(DaliSpecialFlags.OldDaliNonIncrementingDtrFix))
                            {
                                dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
                                dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress)); // fake missed replay
                            }
                        }
                        verifyList.Add(Data.Content[i]);
                        dMagic.Enqueue(new DaliActionWriteMemoryLocation(Data.Content[i]));
                    }
                    else
                    {
                        skipStep++;
                    }
                }
            }

            return verifyList;
        }

        /// <summary>
        /// A touch-dim byte at offset 5 of tdicorridor-0 is removed from the bank and returned for
        /// its own write. Otherwise, for tdicorridor-1 with operating mode 0x81 for this instance,
        /// bit 0 of offset 6 is cleared, so 0x03 is written as 0x02. Only the first case returns a
        /// value; every other path returns null.
        /// </summary>
        private TouchDimMode CheckTouchDimConfig(Dictionary<byte, MemoryBankDataBlock> memoryBankData, EcgDescriptionData ecgDescription, int instance)
        {
            MemoryBankDataBlock bankTemp = memoryBankData.Values.FirstOrDefault(o => Utils.StrContains(o.Name, "tdicorridor-0"));
            if ((bankTemp != null) && (bankTemp.Content.Length > 5) && bankTemp.ToWrite[5]) // touch dim
            {
                byte resultMode = bankTemp.Content[5];
                bankTemp.RemoveByte(5); // remove from default programming
                return new TouchDimMode(resultMode, (byte)bankTemp.MB, 0x05);
            }
            else
            {
                bankTemp = memoryBankData.Values.FirstOrDefault(o => Utils.StrContains(o.Name, "tdicorridor-1"));
                if (bankTemp != null)
                {
                    int cfgTdAvailable = ecgDescription.GetProgrammedDaliOperatingMode(instance); // check dimming_touch_aval
                    if ((cfgTdAvailable >= 0) && (cfgTdAvailable == 0x81) && (bankTemp.Content.Length > 6) && bankTemp.ToWrite[6])
                    {
                        byte valTd = bankTemp.Content[6]; // check dim_mode = forced touch dim
                        bankTemp.RemoveByte(6);
                        bankTemp.InsertByte(6, (byte)(valTd & 0xFE));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the byte at its stored bank and offset without a read-back and returns whether
        /// bit 0 is set. A null argument means there is nothing to write.
        /// </summary>
        private bool ProgramTouchDimConfig(DaliHwInterface dMagic, TouchDimMode TdMode, DaliSpecialFlags fixesToUse, byte daliAddress)
        {
            if (TdMode == null)
            {
                return false;
            }

            dMagic.SetComment("Programming TD config");
            dMagic.ClearBuffer();
            dMagic.EnqueueMemoryBankSetup(TdMode.Mb, TdMode.Address);
            dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            dMagic.Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            dMagic.Enqueue(new DaliActionWriteMemoryLocation(TdMode.Mode));
            dMagic.ExecuteSequence();

            return ((TdMode.Mode & 1) != 0);
        }

        private enum ExecutionStatus
        {
            Success = 0,
            Error,
            SuccessInTouchDimMode
        }

        /// <summary>
        /// Reads back every variable except MinLevel and compares byte by byte. In simulation the
        /// reads are only queued, and the result is Success.
        /// </summary>
        private void VerifyDaliProperties(DaliHwInterface dMagic, byte daliAddress, List<DaliVariable> daliParametersData, DaliSpecialFlags bugFixes, bool UpdateProgress, bool isSimulation, out ExecutionStatus result)
        {
            bool verifyFailed = false;

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_VERIFY, "tMSCVerifyData");
            List<DaliVariable> variableData = new List<DaliVariable> { };

            foreach (DaliVariable variable in daliParametersData)
            {
                if (!Utils.StrCmp(variable.Name, "MinLevel"))
                {
                    variableData.Add(variable);
                }
            }

            dMagic.SetComment("Reading DALI Properties");
            dMagic.ClearBuffer();
            dMagic.EnqueueGetDaliVariables(daliAddress, variableData);
            ProgressPrepare();
            dMagic.ExecuteSequence((int current, int target) =>
            {
                if (UpdateProgress)
                {
                    ProgressManager(current, target, cDaliProgrammingConstants.ProgressProgramDali * 0.5);
                }
            });

            if (isSimulation)
            {
                result = ExecutionStatus.Success;
                return;
            }

            List<DaliAnswerData> dataD4MemoryData = dMagic.GetKeptAnswerList();
            List<byte> dataD4ShadowData = new List<byte> { };

            foreach (DaliVariable variable in variableData)
            {
                // Plain values are expected most significant byte first over Size bytes, so Size 2
                // with 0x1234 gives 0x12, 0x34. Arrays give their first Size bytes, and Size 0
                // gives none.
                if (variable.ListData == null)
                {
                    for (int i = (variable.Size - 1); i >= 0; i--)
                    { // big endian to memory
                        dataD4ShadowData.Add((byte)((variable.Value >> (i * 8)) & 0xFF));
                    }
                }
                else
                {
                    for (int i = 0; i < variable.Size; i++)
                    {
                        dataD4ShadowData.Add(variable.ListData[i]);
                    }
                }
            }

            // A count mismatch fails at once; byte mismatches are all logged before the method
            // fails.
            if (dataD4MemoryData.Count != dataD4ShadowData.Count)
            {
                Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, string.Format("Wrong Dali answer count! Expected {0}, received {1}", dataD4ShadowData.Count, dataD4MemoryData.Count));
                result = ExecutionStatus.Error;
                return;
            }

            for (int i = 0; i < dataD4MemoryData.Count; i++)
            {
                if (dataD4MemoryData[i].Answer != dataD4ShadowData[i])
                {
                    Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, string.Format("Verify DALI error! Index: {0}, expected: {1}, received {2}", i, dataD4ShadowData[i], dataD4MemoryData[i].Answer));
                    verifyFailed = true;
                }
            }

            if (verifyFailed)
            {
                result = ExecutionStatus.Error;
                return;
            }

            result = ExecutionStatus.Success;
        }

        /// <summary>
        /// Writes all banks in one sequence and compares the kept answers only when verification is
        /// on and the hardware is real. An empty bank list counts the whole bank slice as done. The
        /// variables follow; they are read back when verification is on or in simulation.
        /// </summary>
        private ExecutionStatus ProgramLogicalUnit(DaliHwInterface dMagic, byte daliAddress, List<MemoryBankDataBlock> memoryBankData, List<DaliVariable> daliParametersData, DaliSpecialFlags bugFixes, bool verifyData, bool updateProgress, bool isSimulation)
        { // starts with edited bank (skippable) and continues with signature bank (noskippable)

            List<Tuple<int, string>> bankAnswerEnds = new List<Tuple<int, string>> { };
            List<byte> expectedAnswers = new List<byte> { };

            OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.P_ONGOING, "tMSCWriteCfg");
            if (memoryBankData != null && memoryBankData.Count > 0)
            {
                dMagic.ClearBuffer();
                foreach (MemoryBankDataBlock bankData in memoryBankData)
                {
                    dMagic.SetComment("Programming MB " + bankData.MB);

                    // Each bank is unlocked first (answer 0x55 expected), and byte 2 is taken out
                    // so it is never written.
                    dMagic.EnqueueUnlockMemoryBank(daliAddress, (byte)bankData.MB);
                    expectedAnswers.Add(0x55);
                    bankData.RemoveByte(2);
                    expectedAnswers.AddRange(CreateMemoryBankCommandQueue(dMagic, bankData, bugFixes, daliAddress));
                    bankAnswerEnds.Add(new Tuple<int, string>(expectedAnswers.Count, "MB: " + bankData.MB));

                    // A relock (answer 0xFF expected) is added when the relock flag is set or for
                    // password banks. bankAnswerEnds keeps the running answer count after each
                    // bank for error messages.
                    if (bugFixes.HasFlag(DaliSpecialFlags.OldRelockMemoryBanks) || Utils.StrContains(bankData.Name, "pwd1-") || Utils.StrContains(bankData.Name, "pwd2-"))
                    {
                        dMagic.EnqueueLockCurrentMemoryBank(daliAddress);
                        expectedAnswers.Add(0xFF);
                    }
                }

                ProgressPrepare();
                dMagic.ExecuteSequence((int current, int target) =>
                {
                    if (updateProgress)
                    {
                        ProgressManager(current, target, cDaliProgrammingConstants.ProgressProgramMb);
                    }
                });

                if (verifyData && !isSimulation)
                {
                    List<DaliAnswerData> dataD2MemoryData = dMagic.GetKeptAnswerList();
                    bool verifyFailed = false;

                    if (dataD2MemoryData.Count != expectedAnswers.Count)
                    {
                        Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, string.Format("Wrong answer count! Expected {0}, received {1}", expectedAnswers.Count, dataD2MemoryData.Count));
                        return ExecutionStatus.Error;
                    }
                    else
                    {
                        for (int i = 0; i < dataD2MemoryData.Count; i++)
                        {
                            if (dataD2MemoryData[i].Answer != expectedAnswers[i])
                            {
                                string message = "---";
                                int msgIndex = bankAnswerEnds.FindLastIndex(x => x.Item1 < i);
                                if (msgIndex >= bankAnswerEnds.Count - 1)
                                {
                                    msgIndex = bankAnswerEnds.Count - 1;
                                }
                                message = bankAnswerEnds[msgIndex + 1].Item2;

                                Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Log, string.Format("Verify error! Index: {0}, expected: {1}, received {2}, {3}", i, expectedAnswers[i], dataD2MemoryData[i].Answer, message));
                                verifyFailed = true;
                            }
                        }
                    }

                    if (verifyFailed)
                    {
                        return ExecutionStatus.Error;
                    }
                }
            }
            else
            {
                if (updateProgress)
                {
                    ProgressPrepare();
                    ProgressManager(100, 100, cDaliProgrammingConstants.ProgressProgramMb);
                }
            }

            // D4 DALI PARAMETERS SECTION
            if (daliParametersData != null && daliParametersData.Count > 0)
            {
                dMagic.ClearBuffer();
                dMagic.SetComment("Programming DALI Properties");
                dMagic.EnqueueSetDaliVariables(daliAddress, daliParametersData);
                ProgressPrepare();
                dMagic.ExecuteSequence((int current, int target) =>
                {
                    if (updateProgress)
                    {
                        // With verification, the write uses half of the variable slice and
                        // VerifyDaliProperties the other half.
                        if (verifyData)
                        {
                            ProgressManager(current, target, cDaliProgrammingConstants.ProgressProgramDali * 0.5);
                        }
                        else
                        {
                            ProgressManager(current, target, cDaliProgrammingConstants.ProgressProgramDali);
                        }
                    }
                });

                if (verifyData || isSimulation)
                {
                    VerifyDaliProperties(dMagic, daliAddress, daliParametersData, bugFixes, updateProgress, isSimulation, out ExecutionStatus dpResult);

                    if (dpResult != ExecutionStatus.Success)
                    {
                        return dpResult;
                    }
                }
            }
            else
            {
                if (updateProgress)
                {
                    ProgressPrepare();
                    ProgressManager(100, 100, cDaliProgrammingConstants.ProgressProgramDali);
                }
            }

            return ExecutionStatus.Success;
        }

        /// <summary>
        /// Writes each bank in its own call, without variables or progress. It keeps going after a
        /// failure and reports Error if any bank failed; an empty list is Success.
        /// </summary>
        private ExecutionStatus ProgramSpecialMemoryBanks(DaliHwInterface dMagic, byte daliAddress, List<MemoryBankDataBlock> memoryBankData, DaliSpecialFlags bugFixes, bool verify, bool UpdateProgress, bool isSimulation)
        {
            ExecutionStatus returnValue = ExecutionStatus.Success;

            foreach (MemoryBankDataBlock bankData in memoryBankData)
            {
                string blockName = bankData.Name.ToLower();
                if (ProgramLogicalUnit(dMagic, daliAddress, new List<MemoryBankDataBlock> { bankData }, null, bugFixes, verify, false, isSimulation) != ExecutionStatus.Success)
                {
                    returnValue = ExecutionStatus.Error;
                }
            }

            return returnValue;
        }
        #endregion // threadCode

        /// <summary>
        /// Per-cycle flags, reset at the start of every cycle. sendSaveParameters triggers the
        /// broadcast save after all gear are written.
        /// </summary>
        private class DaliPostProgrammingOperations
        {
            public bool inTouchDimMode;
            public bool sendSaveParameters;
            public DaliPostProgrammingOperations()
            {
            }

            public void Reset()
            {
                inTouchDimMode = false;
                sendSaveParameters = false;
            }
        }
    }
}
