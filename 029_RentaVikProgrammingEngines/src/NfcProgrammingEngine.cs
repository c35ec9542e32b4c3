/*
 * Runs an NFC programming session. Start_Programming clones the luminaire description, builds a
 * task configuration from the options, then runs NfcProgramOperationThread on a new thread or
 * inline. That method connects the reader and loops: it waits for tags, checks they share one
 * type, picks an NFC1, NFC2 or NFC3 programming core, runs one pass, then shows a removal prompt
 * and waits on the reader again. Core events are re-raised through this engine's events, and
 * success and critical errors are recorded in LastResult, which the session returns.
 * Stop_Programming cancels the loop, and Force_Programming sets a token that the tag wait
 * receives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    public class NfcProgrammingEngine : IProgrammingEngineCore, IProgrammingEngineEvents, ILogger, IProgrammingEngineForceProgramming
    {
        #region Events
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
        #endregion

        #region Variables

        /// <summary>
        /// Set by Force_Programming and cleared before each tag wait and again before the RF reset,
        /// so a request only reaches the wait that is running or comes next.
        /// </summary>
        private SignalToken ForceProgrammingToken;
        /// <summary>
        /// Replaced on every Start_Programming call. Stop_Programming cancels it, which ends the
        /// session loop at its next check or inside a wait that is given the token.
        /// </summary>
        private CancellationTokenSource HaltProgrammingSource;
        /// <summary>
        /// Outcome the session returns. Only RaiseCriticalError and RaiseProgrammingSuccessful
        /// write it, including when a programming core reports success or an error.
        /// </summary>
        private ProgrammingErrorsEnum LastResult;
        private Stopwatch Stopwatch;
        private const bool MeasureProgrammingTime = false;
        /// <summary>
        /// Points to the description the session works on, so UpdateProductionFileData can change a
        /// value while programming runs.
        /// </summary>
        private LuminaireDescriptionData DataInUseReference;

        #endregion

        #region privateMethods
        /// <summary>
        /// Stops and clears any stopwatch held in the field; it does not create one.
        /// </summary>
        private void StartMeasureingTime()
        {
            if(Stopwatch != null)
            {
                Stopwatch.Stop();
                Stopwatch = null;
            }
        }
        /// <summary>
        /// Logs the elapsed time only when a stopwatch is held; otherwise it does nothing.
        /// </summary>
        private void StopMeasuringTime()
        {
            if(Stopwatch != null)
            {
                Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, $"Programming time: {Stopwatch.ElapsedMilliseconds} ms");
                Stopwatch.Stop();
            }
        }
        /// <summary>
        /// Stores the code as the session result before raising OnCriticalError; errors reported by
        /// a core also pass through here.
        /// </summary>
        private void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
        {
            LastResult = code;
            OnCriticalError?.Invoke(code, textCode);
        }

        private void RaiseProgrammingSuccessful()
        {
            LastResult = ProgrammingErrorsEnum.Ok;
            OnProgrammingSuccessful?.Invoke();
        }
        /// <summary>
        /// Engine and core log entries all leave through OnLog; nothing is written anywhere
        /// directly from here.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        #endregion

        public NfcProgrammingEngine()
        {
            ForceProgrammingToken = new SignalToken();
        }
        /// <summary>
        /// Only sets the token; the loop passes it to WaitForDetectedEcgs and clears it again
        /// before each wait.
        /// </summary>
        public void Force_Programming()
        {
            ForceProgrammingToken.Value = true;
        }

        #region standard programming
        public ProgrammingErrorsEnum Start_Programming(LuminaireDescriptionData programmingData, ProgrammingTaskOption options)
        {
            NfcProgrammingTaskConfiguration programmingOptions = new NfcProgrammingTaskConfiguration();
            // The fixes below and UpdateProductionFileData act on the value Clone returns, which
            // DataInUseReference keeps.
            programmingOptions.lumDescription = programmingData.Clone();
            DataInUseReference = programmingOptions.lumDescription;

            // These fixes run before any option is copied, so the core receives the adjusted
            // description: the first two act on the first ECG, the DALI address step on the whole
            // description.
            XmlFixes.FixSubdevicesKnownBugs(programmingOptions.lumDescription.GetFirstEcg());
            ProgrammingEnginesCommon.PrepareEcgDescriptionPasswords(programmingOptions.lumDescription.GetFirstEcg());
            ProgrammingEnginesCommon.FixDaliAddressNfc(programmingOptions.lumDescription);

            programmingOptions.AntennaPower = options.AntennaPower;
            programmingOptions.SingleProgramming = options.SingleProgramming;
            programmingOptions.DisablePowerOnCheck = options.DisablePowerOnCheck;

            // Disabling family programming is passed on as a null engine.
            if (options.FamilyProgrammingDisabled)
                programmingOptions.familyProgrammingEngine = null;
            else
                programmingOptions.familyProgrammingEngine = options.FamilyProgrammingEngine;
            // Box programming expects BoxProgrammingEcgNumber tags; otherwise one tag is expected.
            // For example, a box of 4 sets ExpectedEcgCount to 4.
            if(options.BoxProgrammingEnabled)
                programmingOptions.ExpectedEcgCount = options.BoxProgrammingEcgNumber;
            else
                programmingOptions.ExpectedEcgCount = 1;
            programmingOptions.MaxEcgWaitTime_ms = options.MaxEcgWaitTime_ms;
            // Stays null until the reader is connected; the loop sets it to the live interface
            // before each core run.
            programmingOptions.InterfaceInUse = null;
            // A direct cast, so a selected interface of any other type throws InvalidCastException
            // here, before any thread starts.
            programmingOptions.PI = (NfcSelretecInterface)options.SelectedPI;
            programmingOptions.UnlockEcg = options.UnlockEcg;
            programmingOptions.UserType = options.ProgramAs;
            // Removes every "0x" in the key, so "0x1A2B" becomes "1A2B"; a null key stays null.
            programmingOptions.UnlockKey = options.UnlockKey != null?options.UnlockKey.Replace("0x",""):null ;


            // A new source for each call; the thread lambda reads this field when it runs.
            HaltProgrammingSource = new CancellationTokenSource();
            // Threaded mode returns OK_ProgrammingOnGoing at once and reports the outcome only
            // through events. Inline mode blocks and returns LastResult.
            if (options.UseThread)
            {
                Thread programmingTask = new Thread(() =>
                {
                    NfcProgramOperationThread(programmingOptions, HaltProgrammingSource.Token);
                });
                programmingTask.Start();
                return ProgrammingErrorsEnum.OK_ProgrammingOnGoing;
            }
            else
                return NfcProgramOperationThread(programmingOptions, HaltProgrammingSource.Token);
        }
        public void Stop_Programming()
        {
            // Before the first Start_Programming call there is nothing to cancel.
            if(HaltProgrammingSource!=null)
                HaltProgrammingSource.Cancel();
        }

        // No bus to scan on a reader: the caller reads a tag's identification itself (as for OT, null).
        public List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi) => null;

        /// <summary>
        /// Owns the reader for the whole session. Every exit from the loop reaches the shared
        /// cleanup, which switches RF off, disconnects and raises OnProgrammingThreadFinished, and
        /// then returns LastResult.
        /// </summary>
        private ProgrammingErrorsEnum NfcProgramOperationThread(NfcProgrammingTaskConfiguration taskConfiguration, CancellationToken haltRequestToken)
        {
            NfcHw.NfcHwInterfaceBase IF;
            List<NfcHw.TagInfoData> tagInfoList = null;
            float progress;
            // Kept across loop passes, so a core of the same type is reused and its handlers are
            // attached only once.
            IProgrammingEngineNfcCore programmingCore = null;
            // Cleared when reader setup fails. The loop is then skipped, but cleanup and the
            // finish event still run.
            bool readerReady = true;
            #region Update Progress
            OnProgressUpdated?.Invoke(0);
            #endregion

            #region NFC Interface connection
            IF = new NfcHw.NfcHwInterfaceBase();
            Log(ToString(), LogMessageSeverity.Debug, LogDestination.File, "NFC Programming session starting: creating interface");
            try
            {
                // Connect, set antenna power, configure, then switch the RF field on. An exception
                // at any step skips the remaining steps.
                IF.ConnectReader(taskConfiguration.PI.ConnectionDetails);
                IF.SetAntennaPower(taskConfiguration.AntennaPower);
                IF.ConfigureReader();
                IF.SwitchRf(true);
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, $"Config: Exception: {e.Message}");
                RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tMSCReaderInitErr");
                readerReady = false;
            }
            #endregion

            #region Search for ECG cycle (loops until halt request or error)
            // Each pass handles one set of tags. The loop ends on halt, on any break below, or
            // when the core result is not Continue.
            while (readerReady && !haltRequestToken.IsCancellationRequested)
            {
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.Normal, "tMSCWaitForEcgs");
                OnProgressUpdated?.Invoke(0);
                progress = 5;

                #region Card detection, detect both DTG and DALI card types, termination on criticalError event, will end programming thread
                // Cleared so that a force request from an earlier pass is not seen by this wait.
                ForceProgrammingToken.Value = false;
                try
                {
                    // Asks for ExpectedEcgCount tags within MaxEcgWaitTime_ms, and passes
                    // OnDetectedEcgUpdated so the wait can report counts.
                    tagInfoList = IF.WaitForDetectedEcgs(taskConfiguration.ExpectedEcgCount, haltRequestToken, ForceProgrammingToken, OnDetectedEcgUpdated, taskConfiguration.MaxEcgWaitTime_ms);
                }
                catch (TimeoutException)
                {
                    Log(this.ToString(), LogMessageSeverity.Error, LogDestination.Both, $"Timeout expired: {taskConfiguration.MaxEcgWaitTime_ms } ms");
                    RaiseCriticalError(ProgrammingErrorsEnum.NFC_TimeoutDetectEcgExpired, "tEcgIncorrectNumber");
                    break;
                }
                catch (UserHaltRequest)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, $"Inventory: Exception: {e.Message}");
                    RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                    break;
                }
                #endregion

                #region Time count starts
                StartMeasureingTime();
                #endregion

                #region Reset RF field
                // Cleared again after detection, so a force used to end the wait does not carry
                // into later steps.
                ForceProgrammingToken.Value = false;
                try
                {
                    IF.ResetRF();
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, $"ResetRF: Exception: {e.Message}");
                    RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                    break;
                }
                #endregion

                #region Read Tagtype from list
                progress = 10;
                OnProgressUpdated?.Invoke((int)progress);
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.Success, "tMSCReadEcgInf");
                OnEcgProgrammingStarted?.Invoke();

                // Distinct tag types in the field. A mix, such as one Nfc2_ECG and one Nfc3_ECG
                // tag, stops the session.
                var taglist = tagInfoList.Select(x => x.Type).Distinct();
                if (taglist.Count() > 1)
                {
                    #region Different type of Tags on NFC field
                    RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tMSCDiffEcgTypeInRange");
                    break;
                    #endregion
                }
                bool newProgrammingEngineRequired = false;
                bool tagDetectionFailed = false;
                // With a single type, the first entry picks the core for every tag in the list.
                switch (taglist.First())
                {
                    // Undefined, unknown and any type not listed below end the session with an
                    // error.
                    case NfcHw.NfcTagType.UnknownType:
                    case NfcHw.NfcTagType.Undefined:
                    default:
                    {
                        RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tUnknownTagTypeDetected");
                        tagDetectionFailed = true;
                        break;
                    }
                    // A generic tag, or one the inventory names by its NFC2 chip, is first read as
                    // NFC2; if its identification can't be read, NFC1 is tried, and if that fails
                    // too, the session ends.
                    case NfcHw.NfcTagType.Nfc2_GenericTag:
                    case NfcHw.NfcTagType.ST_ST25DVC:
                    case NfcHw.NfcTagType.FuDan_P04V:
                    case NfcHw.NfcTagType.FuDan_T083V:
                    case NfcHw.NfcTagType.Infineon_NLM001:
                    {
                        bool coreSelected = false;
                        NfcHw.NFC2_HwInterface nfc2HW_IF = new NfcHw.NFC2_HwInterface(IF);
                        try
                        {
                            var singleTag = tagInfoList.First();
                            nfc2HW_IF.ReadTagDeviceIdentification(singleTag);
                            if (singleTag != null)
                            {
                                // A core is created only when none exists or the current one is of
                                // another type; the flag then makes the code below attach its
                                // handlers.
                                if ((programmingCore == null) || (programmingCore.GetType() == typeof(ProgrammingEngines.ProgrammingEngineCoreNfc2)) == false)
                                {
                                    programmingCore = new ProgrammingEngines.ProgrammingEngineCoreNfc2();
                                    newProgrammingEngineRequired = true;
                                }
                                coreSelected = true;
                            }
                        } catch(Exception e)
                        {
                            // An NFC2 read failure is only logged at Debug level; control then
                            // falls to the NFC1 attempt.
                            Log(ToString(), LogMessageSeverity.Debug, LogDestination.Both, $"!! Exception: {e.Message}");
                        }
                        if (coreSelected)
                            break;
                        try
                        {
                            var singleTag = tagInfoList.First();
                            NfcHw.NFC1_HwInterface nfc1HW_IF = new NfcHw.NFC1_HwInterface(IF);
                            // A tag that is not NFC1 is turned into an exception, so it takes the
                            // same error path as an NFC1 read failure.
                            if (nfc1HW_IF.IsNfc1(singleTag) == true)
                            {
                                if ((programmingCore == null) || (programmingCore.GetType() == typeof(ProgrammingEngines.ProgrammingEngineCoreNfc1)) == false)
                                {
                                    programmingCore = new ProgrammingEngines.ProgrammingEngineCoreNfc1();
                                    newProgrammingEngineRequired = true;
                                }
                            }
                            else
                                throw new Exception("Invalid tag!");
                        } catch (Exception e)
                        {
                            Log(ToString(), LogMessageSeverity.Warn, LogDestination.File, $"!! Exception: {e.Message}");
                            RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tCannotDetectTagRestartNotice");
                            tagDetectionFailed = true;
                        }
                        break;
                    }
                    case NfcHw.NfcTagType.Nfc2_ECG:
                    case NfcHw.NfcTagType.Nfc2_CT:
                    case NfcHw.NfcTagType.Nfc2_EM2:
                    case NfcHw.NfcTagType.Nfc2_EM3:
                    case NfcHw.NfcTagType.Nfc2_NEW:
                    {
                        // Tags the inventory already types as NFC2 devices go straight to the NFC2
                        // core, with no identification read.
                        if ((programmingCore == null)
                            || (programmingCore.GetType() == typeof(ProgrammingEngines.ProgrammingEngineCoreNfc2)) == false)
                        {
                            programmingCore = new ProgrammingEngines.ProgrammingEngineCoreNfc2();
                            newProgrammingEngineRequired = true;
                        }
                        break;
                    }
                    case NfcHw.NfcTagType.Nfc3_ECG:
                    {
                        if ((programmingCore == null)
                            || (programmingCore.GetType() == typeof(ProgrammingEngines.ProgrammingEngineCoreNfc3)) == false)
                        {
                            programmingCore = new ProgrammingEngines.ProgrammingEngineCoreNfc3();
                            newProgrammingEngineRequired = true;
                        }
                        break;
                    }
                }
                if (tagDetectionFailed)
                    break;
                // Handlers are attached only to a newly created core; a reused core keeps the ones
                // attached when it was created.
                if (newProgrammingEngineRequired)
                {
                    programmingCore.OnCriticalError += NfcProgrammingCore_OnCriticalError;
                    programmingCore.OnCurrentStatusUpdated += NfcProgrammingCore_OnCurrentStatusUpdated;
                    programmingCore.OnFamilyProgrammingShowErrors += NfcProgrammingCore_OnFamilyProgrammingShowErrors;
                    programmingCore.OnProgrammedSerialsUpdate += NfcProgrammingCore_OnProgrammedSerialsUpdate;
                    programmingCore.OnProgrammingSuccessful += NfcProgrammingCore_OnProgrammingSuccessful;
                    programmingCore.OnProgressUpdated += NfcProgrammingCore_OnProgressUpdated;
                    programmingCore.OnEcgPermissionWarning += NfcProgrammingCore_OnEcgPermissionWarning;
                }
                #endregion

                #region prepare Programming task configuration
                // The core runs on the reader connected above.
                taskConfiguration.InterfaceInUse = IF;

                // Removing the handler before adding it keeps exactly one OnLog handler on the
                // core, however many passes reuse it.
                programmingCore.OnLog -= NfcProgrammingCore_OnLog;
                programmingCore.OnLog += NfcProgrammingCore_OnLog;

                // The core programs the detected tags and reports through the re-raised events;
                // its return value decides whether the loop goes on.
                var result = programmingCore.SingleProgrammingRun(taskConfiguration, tagInfoList, haltRequestToken);
                StopMeasuringTime();
                // Any result other than Continue ends the session through the cleanup below.
                if (result != ProgrammingCoreResult.Continue)
                    break;
                #endregion

                #region Wait for line removal
                OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.ProgrammingPostExecutions, "tMSCRemoveEcgs");
                try
                {
                    // Passes an expected count of 0 and a wait time of 0 while the removal prompt
                    // is shown; the returned list is not used.
                    IF.WaitForDetectedEcgs(0, haltRequestToken, ForceProgrammingToken, OnDetectedEcgUpdated, 0);
                } catch(UserHaltRequest)
                {
                    break;
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Warn, LogDestination.File, $"!! Exception: {e.Message}");
                    RaiseCriticalError(ProgrammingErrorsEnum.ReaderError, "tMSCReaderErr");
                    break;
                }
                // Pauses 200 ms before the next pass starts waiting again.
                Thread.Sleep(200);
                #endregion

            }
            #endregion

            #region Thread End
            #region End program
            // Cleanup runs only when the reader is connected. Each step has its own try, so a
            // failed RF switch-off still leads to Disconnect.
            if (IF.IsConnected() == true)
            {
                try
                {
                    IF.SwitchRf(false);
                }
                catch(Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Info, LogDestination.File, $"Deinit error. Exception: {e.Message}");
                }
                try
                {
                    IF.Disconnect();
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Info, LogDestination.File, $"Deinit error. Exception: {e.Message}"); 
                }
            }
            IF = null;
            #endregion
            Log(ToString(), LogMessageSeverity.Debug, LogDestination.File, "Closing NFC Programming session");
            #region Closing operation
            // Raised on every way out of the loop, including when the reader never became ready.
            OnProgrammingThreadFinished?.Invoke();
            #endregion
            #endregion
            // Returns the last recorded outcome; a pass ended by halt records none.
            return LastResult;
        }

        #endregion

        #region Production file On-line updates
        /// <summary>
        /// Only the "powerondelay" id is handled, matched case-insensitively through ToLower. It
        /// writes the value into the EOL-0:HoldOnTime property of the description in use. The
        /// instance argument is not read, and before any Start_Programming call the method does
        /// nothing.
        /// </summary>
        public void UpdateProductionFileData(string dataId, string value, int instance)
        {
            if (DataInUseReference != null && dataId.ToLower() == "powerondelay")
            {
                var poh = DataInUseReference.SearchForProperty("EOL-0:HoldOnTime");
                if (poh != null)
                {
                    poh.SetScaleSetValue(value, 0);
                }
            }
        }
        #endregion

        #region Programming Core Events
        /// <summary>
        /// Core log entries keep the core's own source, severity and destination.
        /// </summary>
        private void NfcProgrammingCore_OnLog(object sender, LogEventArgs e)
        {
            Log(e.Source, e.Severity, e.Destination, e.Message);
        }
        private void NfcProgrammingCore_OnProgressUpdated(int obj)
        {
            OnProgressUpdated?.Invoke(obj);
        }
        /// <summary>
        /// Success and critical errors from the core go through the Raise methods, so LastResult
        /// follows the core's outcome.
        /// </summary>
        private void NfcProgrammingCore_OnProgrammingSuccessful()
        {
            RaiseProgrammingSuccessful();
        }
        private void NfcProgrammingCore_OnProgrammedSerialsUpdate(List<ProgrammedEcgData> obj)
        {
            OnProgrammedSerialsUpdate?.Invoke(obj);
        }
        private void NfcProgrammingCore_OnFamilyProgrammingShowErrors(FamilyProgrammingMessagesContainer obj)
        {
            OnFamilyProgrammingShowErrors?.Invoke(obj);
        }
        private void NfcProgrammingCore_OnCurrentStatusUpdated(ProgrammingMessagesEnum arg1, string arg2)
        {
            OnCurrentStatusUpdated?.Invoke(arg1, arg2);
        }
        private void NfcProgrammingCore_OnCriticalError(ProgrammingErrorsEnum arg1, string arg2)
        {
            RaiseCriticalError(arg1, arg2);
        }
        private void NfcProgrammingCore_OnEcgPermissionWarning(object sender, MissinPermissionsEventArgs e)
        {
            OnEcgPermissionWarning?.Invoke(sender, e);
        }
        #endregion
    }
}
