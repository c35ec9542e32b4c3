/*
 * Reads electronic control gear data from an NFC tag through a reader and reports progress,
 * failures and most results through events. Most operations follow one path: connect and configure
 * a base reader, wait until six inventories in a row see exactly one tag, map the tag type to an
 * NFC1, NFC2 or NFC3 reader wrapper and the matching readback core, make one core call, then
 * disconnect and raise a finished event. All tag operations share the HaltRequest flag: each
 * clears it at its start and StopOperation sets it. Full readback, detection and monitoring can
 * run on their own threads, while identification, GTIN, edit, reset and barcode calls block the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines
{
    class NfcReadbackEngine : IReadbackEngine,IReadbackEngineEvents, ILogger
    {
        /// <summary>
        /// Used for its connection details when a tag operation connects; ReadBarcodeBlocking does
        /// not use it and takes the interface passed to it.
        /// </summary>
        ProgrammingInterfaceBase ProgrammingInterface;
        
        /// <summary>
        /// Result of the last full readback that completed. It is assigned only on success, so a
        /// failed or halted readback keeps the previous value, and it stays null until the first
        /// success.
        /// </summary>
        ReadbackFormat ReadbackRawData;
        /// <summary>
        /// One flag shared by every tag operation and by every readback core built here. Each
        /// operation clears it at its start, so a StopOperation call made before an operation
        /// begins has no effect on it.
        /// </summary>
        SignalToken HaltRequest;

        /// <summary>
        /// These events fire on whichever thread runs the operation, which is a worker thread for
        /// the threaded entry points, so handlers that touch UI state must switch threads
        /// themselves.
        /// </summary>
        public event Action<int> OnReadProgressUpdate;
        public event Action<ProgrammingErrorsEnum, string> OnReadingCriticalError;
        public event Action<ProgrammingMessagesEnum, string> OnReadingStatusUpdate;
        public event Action OnReadingThreadFinished;
        public event Action OnReadingSuccessful;
        public event Action<EcgIdentificationData> OnReadingDriverInfoSuccessful;
        public event Action OnMonitoringThreadFinished;
        public event Action<List<EcgMonitoringReadbackBlock>> OnMonitoringDataUpdate;
        public event Action OnResetThreadFinished;
        public event Action<EcgFullInfo> OnDetectingEcgFinished;
        public event System.EventHandler<LogEventArgs> OnLog;

        /// <summary>
        /// Raised at the start of each monitoring cycle, before the data read.
        /// </summary>
        public event Action OnMonitorReadingStart;

        /// <summary>
        /// Forwards to OnLog with this engine as sender; nothing is logged when no handler is
        /// attached.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }
        /// <summary>
        /// Holds the last barcode: empty until ReadBarcodeBlocking runs, the read text on success
        /// and null after any failure.
        /// </summary>
        string ReadBarcode = string.Empty;
        public NfcReadbackEngine()
        {
            // This single flag instance lives for the whole engine and is handed to every core, so
            // StopOperation reaches whichever core is running.
            HaltRequest = new SignalToken();
        }




        public void SetProgrammingInterface(ProgrammingInterfaceBase PI)
        {
            ProgrammingInterface = PI;
        }

        public ReadbackFormat GetRawReadbackValues()
        {
            return ReadbackRawData;
        }

        /// <summary>
        /// With disableThread the readback runs on the caller's thread and returns only after
        /// OnReadingThreadFinished has fired. Otherwise it starts a new thread and returns at once;
        /// the thread is a foreground thread because IsBackground is left false.
        /// </summary>
        public void StartConnectedEcgReadback(bool skipMonitoring, bool disableThread)
        {
            if (disableThread)
            {
                EcgReadbackThread(skipMonitoring);
                return;
            }
            Thread thread = new Thread(() =>
            {
                EcgReadbackThread(skipMonitoring);
            });
            thread.Start();
        }

        /// <summary>
        /// Connects and configures the reader, then polls inventories until six in a row each find
        /// exactly one tag; any other count resets the tally. Example: counts 1,1,1,0,1,1,1,1,1,1
        /// end on the tenth poll, because the 0 restarts the count. There is no time limit, so only
        /// a halt, which throws UserHaltRequest, or a reader exception ends the wait early.
        /// </summary>
        private void ConnectAndWaitForOneEcg(NfcHwInterfaceBase hwReader, out TagInfoData detectedTag)
        {

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            // The cast assumes the interface set through SetProgrammingInterface is an
            // NfcSelretecInterface. ConnectReader therefore receives its ConnectionDetails, and it
            // must be set before any operation starts.
            hwReader.ConnectReader((ProgrammingInterface as NfcSelretecInterface).ConnectionDetails);

            hwReader.ConfigureReader();

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcWaitForOneEcg, "tMSCWaitForOneEcg");

            int agreementCounter = 0;
            List<TagInfoData> inventoryResult = null;

            do
            {
                inventoryResult = hwReader.PerformInventory();
                // The halt check comes after each inventory, so a stop takes effect within one
                // inventory call.
                if (HaltRequest.Value)
                    throw new UserHaltRequest();

                if (inventoryResult.Count == 1)
                {
                    agreementCounter++;
                }
                else
                {
                    agreementCounter = 0;
                }
            }
            while (agreementCounter < 6);

            // The loop ends only after an inventory with exactly one tag, so First() returns that
            // tag.
            if (inventoryResult != null)
                detectedTag = inventoryResult.First();
            else
                detectedTag = null;
        }


        /// <summary>
        /// Runs on the thread started by DetectConnectedEcg and reports only through
        /// OnDetectingEcgFinished, which receives null after a halt or any failure.
        /// </summary>
        private void EcgDetectionThread()
        {
            NfcHwInterfaceBase hwReader = new NfcHwInterfaceBase();
            TagInfoData detectedTag = null;
            EcgFullInfo retVal = null;
            // Cleared here so a stop left over from an earlier operation does not end this one at
            // once.
            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            try
            {
                ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch (UserHaltRequest)
            {
                // A halt during the wait raises no error event; OnDetectingEcgFinished then gets
                // null.
                goto FinalPart;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                goto FinalPart;
            }

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcReadInProgress, "tMSCReadInProgress");

            // Chooses the reader wrapper from the tag type; every case that leaves by break
            // reaches the core selection below.
            switch (detectedTag.Type)
            {
                // A None tag keeps the unwrapped base reader, so the type test below matches none
                // of the three wrappers and the unknown reader error is raised.
                case NfcTagType.None:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Invalid tag type detected: 0x" + detectedTag.TypeCode.ToString("X8"));
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Tag code: " + hwReader.GetType().ToString());
                    break;
                // An Unknown tag is probed: the NFC2 identification read is tried first and any
                // exception falls back to the NFC1 test. If both fail the reader becomes null and
                // the cannot-detect error follows.
                case NfcTagType.Unknown:
                    NFC2_HwInterface nfc2Reader = new NFC2_HwInterface(hwReader);
                    try
                    {
                        TagInfoData temp = detectedTag;
                        nfc2Reader.ReadTagDeviceIdentification(temp);
                        if (temp == null)
                        {
                            throw new Exception("Not NFC2!");
                        }
                        hwReader = new NFC2_HwInterface(hwReader);
                    }
                    catch
                    {
                        if (new NFC1_HwInterface(hwReader).IsNfc1(detectedTag))
                        {
                            hwReader = new NFC1_HwInterface(hwReader);
                        }
                        else
                        {
                            hwReader = null;
                        }

                    }
                    break;
                // Both of these types map to the NFC2 wrapper, while the 2k type maps to NFC3.
                case NfcTagType.ISO15693:
                case NfcTagType.ISO15693_1k:
                    hwReader = new NFC2_HwInterface(hwReader);
                    break;
                case NfcTagType.ISO15693_2k:
                    hwReader = new NFC3_HwInterface(hwReader);
                    break;
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Impossible error! Value: " + detectedTag.Type.ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    goto FinalPart;
            }

            IReadackCore readbackCore = null;
            if (hwReader == null)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Cannot detect Tag type");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tCannotDetectTagRestartNotice");
            }
            else
            {
                // The test compares exact types, not is, so a subclass of any wrapper would fall
                // to the unknown reader branch.
                if (hwReader.GetType() == typeof(NFC1_HwInterface))
                {
                    readbackCore = new Nfc1_ReadbackCore((NFC1_HwInterface)hwReader, HaltRequest);
                }
                else if (hwReader.GetType() == typeof(NFC2_HwInterface))
                {
                    readbackCore = new Nfc2_ReadbackCore((NFC2_HwInterface)hwReader, HaltRequest);

                }
                else if (hwReader.GetType() == typeof(NFC3_HwInterface))
                {
                    readbackCore = new Nfc3_ReadbackCore((NFC3_HwInterface)hwReader, HaltRequest);
                }
                else
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unknown reader error! Value: " + hwReader.GetType().ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    goto FinalPart;
                }


                try
                {
                    // Detection only: the detected data goes out through OnDetectingEcgFinished
                    // and is not stored in ReadbackRawData.
                    retVal = readbackCore.DetectEcg(detectedTag);
                }
                catch (UserHaltRequest)
                {
                    retVal = null;
                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tMSCReaderErr");
                    retVal = null;
                }

            }

        // Every path, including halts and errors, ends here: the reader is disconnected and the
        // finished event fires once.
        FinalPart:
            try
            {
                hwReader?.Disconnect();
            }
            catch
            {
                // no op, non chiamabile se non connesso
            }

            OnDetectingEcgFinished?.Invoke(retVal);
        }


        /// <summary>
        /// After the tag wait it picks a wrapper and then jumps to the None case, which serves as
        /// the shared tail that builds the core, reads the banks and fills ReadbackRawData.
        /// OnReadingSuccessful fires only when a result is built, and OnReadingThreadFinished fires
        /// at the end of every path.
        /// </summary>
        private void EcgReadbackThread(bool skipMonitoring)
        {
            NfcHwInterfaceBase hwReader = new NfcHwInterfaceBase();
            TagInfoData detectedTag = null;
            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            try { 
            ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch(UserHaltRequest)
            {
                goto FinalPart;
            }
            catch(Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                goto FinalPart;
            }

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcReadInProgress, "tMSCReadInProgress");

            // Unlike the detection, identification and GTIN paths, this switch also sends the two
            // further tag types listed with ISO15693 to the NFC2 wrapper.
            switch (detectedTag.Type)
            {

                case NfcTagType.Unknown:
                    NFC2_HwInterface nfc2Reader = new NFC2_HwInterface(hwReader);
                    try
                    {
                        TagInfoData temp = detectedTag;
                        nfc2Reader.ReadTagDeviceIdentification(temp);
                        if (temp == null)
                        {
                            throw new Exception("Not NFC2!");
                        }
                        hwReader = new NFC2_HwInterface(hwReader);
                    }
                    catch
                    {
                        if (new NFC1_HwInterface(hwReader).IsNfc1(detectedTag))
                        {
                            hwReader = new NFC1_HwInterface(hwReader);
                        }
                        else
                        {
                            hwReader = null;

                        }

                    }
                    // goto case reuses the None case as common code. A tag whose type really is
                    // None enters it still holding the base reader, which ends in the unknown
                    // reader error.
                    goto case NfcTagType.None;
                case NfcTagType.ISO15693:
                case NfcTagType.ISO15693_1k:
                case NfcTagType.ElumiaPro:
                case NfcTagType.ElumiaESD:
                        hwReader = new NFC2_HwInterface(hwReader);
                    goto case NfcTagType.None;
                case NfcTagType.ISO15693_2k:
                    hwReader = new NFC3_HwInterface(hwReader);
                    goto case NfcTagType.None;
                // Only types not listed in any case reach default, which logs and leaves the
                // switch without a read.
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Impossible error! Value: " + detectedTag.Type.ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tCannotDetectTagType");
                    break;

                case NfcTagType.None:
                    IReadackCore readbackCore = null;
                    if (hwReader == null)
                    {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unsupported/corrupted tag: " + detectedTag.UUID.ToString());
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tCannotDetectTagType");
                    }
                    else
                    {
                        if (hwReader.GetType() == typeof(NFC1_HwInterface))
                        {
                            readbackCore = new Nfc1_ReadbackCore((NFC1_HwInterface)hwReader, HaltRequest);
                        }
                        else if (hwReader.GetType() == typeof(NFC2_HwInterface))
                        {
                            readbackCore = new Nfc2_ReadbackCore((NFC2_HwInterface)hwReader, HaltRequest);

                        }
                        else if (hwReader.GetType() == typeof(NFC3_HwInterface))
                        {
                            readbackCore = new Nfc3_ReadbackCore((NFC3_HwInterface)hwReader, HaltRequest);
                        }
                        else
                        {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unknown reader error! Value: " + hwReader.GetType().ToString());
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                            // This break, and the one in the reader-failure catch, leaves the
                            // whole switch, so control goes straight to FinalPart.
                            break;
                        }
                        // The core is new for each readback, so this handler is attached once per
                        // core and does not pile up over later runs.
                        readbackCore.UpdateProgress += (int value) =>
                        {
                            OnReadProgressUpdate?.Invoke(value);
                        };

                        EcgReadbackMemorybankStructure EcgRawBanksRetVal;
                        try
                        {
                            EcgRawBanksRetVal = readbackCore.PerformDataRead(detectedTag, skipMonitoring);
                        }
                        catch (UserHaltRequest)
                        {
                            // A halt gives a canceled status and a null result, so the completion
                            // status and the result assembly below are both skipped.
                            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcCanceled, "tMSCCanceled");
                            EcgRawBanksRetVal = null;
                            System.Threading.Thread.Sleep(500);
                        }
                        catch (Exception e)
                        {
                            Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                            OnReadingCriticalError.Invoke(ProgrammingErrorsEnum.InternalError, "tMSCReaderErr");
                            break;
                        }



                        if (EcgRawBanksRetVal != null)
                        {
                            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcCompleted, "tMSCCompleted");

                        }


                            // Converts the raw bank structure into the ReadbackFormat returned by
                            // GetRawReadbackValues.
                            if (EcgRawBanksRetVal != null)
                            {
                                // Prepare readback raw data structure

                                ReadbackFormat readback = new ReadbackFormat();
                                // The interface type text follows the data type; Unknown and any
                                // unlisted value give an empty string.
                                switch (EcgRawBanksRetVal.Type)
                                {
                                    case EcgReadbackDataType.DALI:
                                        readback.Interface.Type = "DALI";
                                        break;
                                    case EcgReadbackDataType.NFC1:
                                        readback.Interface.Type = "NFC1";
                                        break;
                                    case EcgReadbackDataType.NFC2:
                                        readback.Interface.Type = "NFC2";
                                        break;
                                    case EcgReadbackDataType.NFC3:
                                        readback.Interface.Type = "NFC3";
                                        break;
                                    case EcgReadbackDataType.Unknown:
                                    default:
                                        readback.Interface.Type = "";
                                        break;
                                }



                                if (EcgRawBanksRetVal.EcgMemoryBanksRawData != null)
                                {
                                    readback.Interface.Data = new List<ReadbackDataEntry>();
                                    // Each entry records the list index i2, the integer key of the
                                    // item and its bytes as text from Utils.ByteArrayToString; the
                                    // second and fourth constructor arguments are null.
                                    for (int i2 = 0; i2 < EcgRawBanksRetVal.EcgMemoryBanksRawData.Count; i2++)
                                    {
                                        foreach (KeyValuePair<int, byte[]> item in EcgRawBanksRetVal.EcgMemoryBanksRawData[i2])
                                        {
                                            readback.Interface.Data.Add(new ReadbackDataEntry(i2, null, item.Key, null, Utils.ByteArrayToString(item.Value)));
                                        }
                                    }
                                }

                                if (EcgRawBanksRetVal.DaliPropertiesData != null)
                                {
                                    // Data may already hold memory bank entries, so the list is
                                    // created only when missing and the property entries are
                                    // appended after them.
                                    if (readback.Interface.Data == null)
                                    {
                                        readback.Interface.Data = new List<ReadbackDataEntry>();
                                    }
                                    for (int i3 = 0; i3 < EcgRawBanksRetVal.DaliPropertiesData.Count; i3++)
                                    {
                                        foreach (KeyValuePair<string, uint> item2 in EcgRawBanksRetVal.DaliPropertiesData[i3])
                                        {
                                            // Values print as uppercase hex with at least four
                                            // digits: 255 gives 00FF and 0x12345 gives 12345.
                                            readback.Interface.Data.Add(new ReadbackDataEntry(i3, item2.Key, null, null, item2.Value.ToString("X4")));
                                        }
                                    }
                                }

                                if (EcgRawBanksRetVal.EcgNfcBanksRawData != null)
                                {
                                    // Toc entries keep the raw byte arrays as they are, under the
                                    // same integer key as in the source dictionary.
                                    readback.Interface.Toc = new List<ReadbackTocData>();
                                    foreach (KeyValuePair<int, byte[]> item3 in EcgRawBanksRetVal.EcgNfcBanksRawData)
                                    {
                                        readback.Interface.Toc.Add(new ReadbackTocData(item3.Key, item3.Value));
                                    }
                                }

                                if (EcgRawBanksRetVal.EcgIdentification != null)
                                {
                                    // GTIN, firmware major and hardware major are stored as their
                                    // ToString text.
                                    readback.Interface.Header = new ReadbackHeader(EcgRawBanksRetVal.EcgIdentification.GTIN.ToString(), EcgRawBanksRetVal.EcgIdentification.FwMajor.ToString(), EcgRawBanksRetVal.EcgIdentification.HwMajor.ToString());

                                // This test sits inside the identification block, so Header is
                                // never null here; only NFC3 data takes its serial number from the
                                // tag UUID.
                                if (EcgRawBanksRetVal.Type == EcgReadbackDataType.NFC3)
                                {
                                    readback.Interface.Header.SerialNumber = detectedTag.UUID;
                                }
                            }

                                // Stored only after the whole structure is built, just before
                                // OnReadingSuccessful fires.
                                ReadbackRawData = readback;

                                OnReadingSuccessful?.Invoke();
                            }
                        }
                    

                    break;
            }

        // Reached by fall-through after the switch as well as by goto, so the disconnect and the
        // finished event run on every path.
        FinalPart:
            //  RESTORING OPERATION 
            try
            {
                hwReader?.Disconnect();
            }
            catch
            {
                // no op, non chiamabile se non connesso
            }

            OnReadingThreadFinished?.Invoke();
        }

        /// <summary>
        /// Runs on the caller's thread and returns the identification data, or null after a halt,
        /// an unsupported tag or a reader error. It still raises OnReadingThreadFinished before it
        /// returns.
        /// </summary>
        private EcgIdentificationData NfcReadDriverInfoThread()
        {
            EcgIdentificationData retVal = null;
            NfcHwInterfaceBase hwReader = new NfcHwInterfaceBase();
            TagInfoData detectedTag = null;

            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            try
            {
                ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch (UserHaltRequest)
            {
                retVal = null;
                goto FinalPart;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                retVal = null;
                goto FinalPart;
            }

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcReadInProgress, "tMSCReadInProgress");

            switch (detectedTag.Type)
            {
                case NfcTagType.Unknown:
                    NFC2_HwInterface nfc2Reader = new NFC2_HwInterface(hwReader);
                    try
                    {
                        TagInfoData temp = detectedTag;
                        nfc2Reader.ReadTagDeviceIdentification(temp);
                        if (temp == null)
                        {
                            throw new Exception("Not NFC2!");
                        }
                        hwReader = new NFC2_HwInterface(hwReader);
                    }
                    catch
                    {
                        if (new NFC1_HwInterface(hwReader).IsNfc1(detectedTag))
                        {
                            hwReader = new NFC1_HwInterface(hwReader);
                        }
                        else
                        {
                            hwReader = null;

                        }

                    }
                    break;
                case NfcTagType.ISO15693:
                case NfcTagType.ISO15693_1k:
                    hwReader = new NFC2_HwInterface(hwReader);
                    break;
                case NfcTagType.ISO15693_2k:
                    hwReader = new NFC3_HwInterface(hwReader);
                    break;
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Impossible error! Value: " + detectedTag.Type.ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    retVal = null;
                    goto FinalPart;
            }
            IReadackCore readbackCore = null;
            if (hwReader == null)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unsupported/corrupted tag: " + detectedTag.UUID.ToString());
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tCannotDetectTagType");
            }
            else
            {

                if (hwReader.GetType() == typeof(NFC1_HwInterface))
                {
                    readbackCore = new Nfc1_ReadbackCore((NFC1_HwInterface)hwReader, HaltRequest);
                }
                else if (hwReader.GetType() == typeof(NFC2_HwInterface))
                {
                    readbackCore = new Nfc2_ReadbackCore((NFC2_HwInterface)hwReader, HaltRequest);

                }
                else if (hwReader.GetType() == typeof(NFC3_HwInterface))
                {
                    readbackCore = new Nfc3_ReadbackCore((NFC3_HwInterface)hwReader, HaltRequest);

                }
                else
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unknown reader error! Value: " + hwReader.GetType().ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    retVal = null;
                    goto FinalPart;
                }
                try
                {

                    // Only identification is read here, not the bank set, and ReadbackRawData is
                    // not touched.
                    retVal = readbackCore.ReadEcgIdentificationData(detectedTag);

                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                    OnReadingCriticalError.Invoke(ProgrammingErrorsEnum.InternalError, "tMSCReaderErr");
                    retVal = null;
                }



            }

        FinalPart:
            //  RESTORING OPERATION 
            try
            {
                // Unlike the detection and full readback paths, a failed disconnect is logged
                // here.
                hwReader?.Disconnect();
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
            }

            OnReadingThreadFinished?.Invoke();
            return retVal;
        }

        /// <summary>
        /// Same flow as the identification read, but the core call returns the luminaire GTIN
        /// string; null means a halt or a failure.
        /// </summary>
        private string NfcReadLuminaireGtinThread()
        {
            string retVal = null;
            NfcHwInterfaceBase hwReader = new NfcHwInterfaceBase();
            TagInfoData detectedTag = null;

            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            try
            {
                ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch (UserHaltRequest)
            {
                retVal = null;
                goto FinalPart;
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                retVal = null;
                goto FinalPart;
            }

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcReadInProgress, "tMSCReadInProgress");

            switch (detectedTag.Type)
            {
                case NfcTagType.Unknown:
                    NFC2_HwInterface nfc2Reader = new NFC2_HwInterface(hwReader);
                    try
                    {
                        TagInfoData temp = detectedTag;
                        nfc2Reader.ReadTagDeviceIdentification(temp);
                        if (temp == null)
                        {
                            throw new Exception("Not NFC2!");
                        }
                        hwReader = new NFC2_HwInterface(hwReader);
                    }
                    catch
                    {
                        if (new NFC1_HwInterface(hwReader).IsNfc1(detectedTag))
                        {
                            hwReader = new NFC1_HwInterface(hwReader);
                        }
                        else
                        {
                            hwReader = null;

                        }

                    }
                    break;
                case NfcTagType.ISO15693:
                case NfcTagType.ISO15693_1k:
                    hwReader = new NFC2_HwInterface(hwReader);
                    break;
                case NfcTagType.ISO15693_2k:
                    hwReader = new NFC3_HwInterface(hwReader);
                    break;
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Impossible error! Value: " + detectedTag.Type.ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    retVal = null;
                    goto FinalPart;
            }

            IReadackCore readbackCore = null;
            if (hwReader == null)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unsupported/corrupted tag: " + detectedTag.UUID.ToString());
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tCannotDetectTagType");
            }
            else
            {

                if (hwReader.GetType() == typeof(NFC1_HwInterface))
                {
                    readbackCore = new Nfc1_ReadbackCore((NFC1_HwInterface)hwReader, HaltRequest);
                }
                else if (hwReader.GetType() == typeof(NFC2_HwInterface))
                {
                    readbackCore = new Nfc2_ReadbackCore((NFC2_HwInterface)hwReader, HaltRequest);

                }
                else if (hwReader.GetType() == typeof(NFC3_HwInterface))
                {
                    readbackCore = new Nfc3_ReadbackCore((NFC3_HwInterface)hwReader, HaltRequest);

                }
                else
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Unknown reader error! Value: " + hwReader.GetType().ToString());
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dErrorInternal");
                    retVal = null;
                    goto FinalPart;
                }
                try
                {

                    retVal = readbackCore.ReadLuminaireGtin(detectedTag);

                }
                catch (Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                    OnReadingCriticalError.Invoke(ProgrammingErrorsEnum.InternalError, "tMSCReaderErr");
                    retVal = null;
                }



            }

        FinalPart:
            //  RESTORING OPERATION 
            try
            {
                hwReader?.Disconnect();
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
            }

            OnReadingThreadFinished?.Invoke();
            return retVal;
        }

        /// <summary>
        /// Both overloads ignore the address, because the engine works with whichever single tag
        /// the reader sees.
        /// </summary>
        public EcgIdentificationData ReadDriverInfo()
        {
            return NfcReadDriverInfoThread();
        }

        public EcgIdentificationData ReadDriverInfo(byte address)
        {
            return NfcReadDriverInfoThread();
        }

        public string ReadLuminaireGtin()
        {
            return NfcReadLuminaireGtinThread();
        }

        public string ReadLuminaireGtin(byte address)
        {
            return NfcReadLuminaireGtinThread();
        }

        /// <summary>
        /// The address is ignored and the call is forwarded unchanged.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, bool skipMonitoring, bool disableThread)
        {
            StartConnectedEcgReadback(skipMonitoring, disableThread);
        }

        /// <summary>
        /// A tag is read whole, through its TOC, so every bank asked for is in the result; the
        /// bank list and readProperties are not used.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, List<byte> banks, bool readProperties, bool disableThread)
        {
            // skipMonitoring is passed as false, so this overload always asks the core to include
            // monitoring data.
            StartConnectedEcgReadback(false, disableThread);
        }

        /// <summary>
        /// Works only through NFC2: it builds the NFC2 wrapper up front and accepts Unknown and 1k
        /// tags only when the NFC2 identification read succeeds. It then refreshes the tag's
        /// variable password areas and reads monitoring data in cycles until a halt or an error, or
        /// once when timeout is 0 or less.
        /// </summary>
        private void NfcMonitoringReadThread(byte address, int timeout)
        {
            NFC2_HwInterface hwReader = new NFC2_HwInterface();
            TagInfoData detectedTag = null;
            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcMonitorWaitForOneEcg, "");

            try
            {
                ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch (UserHaltRequest)
            {
                goto FinalPart;
            }
            catch(Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                goto FinalPart;
            }
            if (detectedTag == null)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: Tag not readable");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dTagNotFound");
                goto FinalPart;
            }

            switch (detectedTag.Type)
            {
                case NfcTagType.Unknown:
                case NfcTagType.ISO15693_1k:
                    try
                    {
                        TagInfoData temp = detectedTag;
                        hwReader.ReadTagDeviceIdentification(temp);
                        if (temp == null)
                        {
                            throw new Exception();
                        }
                        // temp refers to the same object as detectedTag, so the password-area
                        // update and every later monitoring read work on the tag data filled by
                        // the identification read.
                        hwReader.UpdateTagVariablePasswordAreas(temp);
                        // The break leaves the switch on success; an exception in either call goes
                        // to the catch and ends the operation with the not-supported error.
                        break;
                    }
                    catch
                    {
                        Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Monitoring not supported for this technology.");
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tMonitoringNotSupported");
                        goto FinalPart;
                    }
                case NfcTagType.None:
                case NfcTagType.ISO15693_2k:
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Monitoring not supported for this technology.");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tMonitoringNotSupported");
                    goto FinalPart;
            }
                
            Nfc2_ReadbackCore readbackCore = new Nfc2_ReadbackCore(hwReader, HaltRequest);
            Stopwatch stopwatch = new Stopwatch();
            // Each cycle restarts the stopwatch before the read, so the wait below counts from the
            // start of the read. With timeout 5 the loop waits until 5000 ms after the restart,
            // read time and the 100 ms pause included; a read longer than that starts the next
            // cycle at once.
            do
            {
                OnMonitorReadingStart?.Invoke();
                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcMonitorReadInProgress, "");
                stopwatch.Restart();
                List<EcgMonitoringReadbackBlock> result;
                try
                {
                    result = readbackCore.PerformMonitoringDataRead(detectedTag);
                }
                catch (UserHaltRequest)
                {
                    goto FinalPart;
                }
                catch(Exception e)
                {
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                    goto FinalPart;
                }
                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.NfcMonitorReadOnGoing, "");


                
                    Thread.Sleep(100);
                
                OnMonitoringDataUpdate?.Invoke(result);

                if (timeout > 0)
                {
                    // The halt flag is polled every 100 ms, so during the wait a stop takes effect
                    // within about that delay.
                    while(stopwatch.ElapsedMilliseconds<timeout * 1000)
                    {
                        Thread.Sleep(100);
                        if (HaltRequest.Value)
                        {
                            goto FinalPart;
                        }
                    }
                }
            }
            while (timeout > 0);
            // Reached only when timeout is 0 or less, because a positive timeout leaves the loop
            // only through goto.
            stopwatch?.Stop();

        FinalPart:
            try
            {
                hwReader?.Disconnect();
            }
              catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
            }            
            OnMonitoringThreadFinished?.Invoke();
        }

        /// <summary>
        /// Clears the halt flag before the thread starts, and the thread clears it again. With a
        /// positive timeout, monitoring ends only through StopOperation or an error.
        /// </summary>
        public void StartMonitoringReadback(byte address, int timeout)
        {
            HaltRequest.Value = false;
            Thread thread = new Thread(() =>
            {
                NfcMonitoringReadThread(address, timeout);
            });
            thread.Start();
        }

        /// <summary>
        /// DaliAddress is ignored. A length of zero or less sends PerformDataReset down its reset
        /// path, which resets the whole bank rather than writing newData.
        /// </summary>
        public void EditMonitorData(byte DaliAddress, byte bank, byte offset, int length, long newData)
        {
            PerformDataReset( bank, offset, length, newData);
        }

        /// <summary>
        /// Passes length -1 so PerformDataReset takes its bank reset path, where offset and newData
        /// are not used.
        /// </summary>
        public void ResetMonitoringDataBank(byte DaliAddress, byte bank)
        {
            PerformDataReset( bank, 0, -1, 0);
        }

        /// <summary>
        /// Runs on the caller's thread and blocks until done, then raises OnResetThreadFinished.
        /// Like monitoring, it accepts only Unknown and 1k tags and always uses the NFC2 core.
        /// </summary>
        public void PerformDataReset( byte bank, byte offset, int length, long newData)
        {

            NFC2_HwInterface hwReader = new NFC2_HwInterface();
            TagInfoData detectedTag = null;
            HaltRequest.Value = false;

            OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.GenericMsg, "tMSCInit");

            try
            {
                ConnectAndWaitForOneEcg(hwReader, out detectedTag);
            }
            catch (UserHaltRequest)
            {
                goto FinalPart;
            }
            catch(Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
                goto FinalPart;
            }
            if (detectedTag == null)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: Tag not readable");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dTagNotFound");
                goto FinalPart;
            }

            // Unlike monitoring, no identification read or password-area update happens here
            // before the core call.
            switch (detectedTag.Type)
            {
                case NfcTagType.Unknown:
                case NfcTagType.ISO15693_1k:
                    break;
                default:
                    Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Monitoring not supported for this technology.");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tMonitoringNotSupported");
                    goto FinalPart;
            }

            Nfc2_ReadbackCore readbackCore = new Nfc2_ReadbackCore(hwReader, HaltRequest);
            try
            {

                // A positive length selects an edit of that length at offset in the bank;
                // otherwise the whole bank is reset.
                if (length > 0)
                {
                    readbackCore.EditMonitorData(detectedTag, bank, offset, length, newData);
                }
                else
                {
                    readbackCore.ResetMonitoringBank(detectedTag, bank);
                }
            }
            catch (NfcExceptionEcgIsOn)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Ecg is on!");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.EcgIsOn, "tMSCEcgOn");
            }
            catch (NfcExceptionReadingFailure)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "Impossible to read the tag!");
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "tMSCReaderErr");
            }
            catch(Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
                OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.InternalError, "dNoProgrammingInterface");
            }
            
        // Reached by fall-through after the try as well as by the goto jumps, so disconnect and
        // the finished event always run.
        FinalPart:
            try
            {
                hwReader?.Disconnect();
            }
            catch (Exception e)
            {
                Log(ToString(), LogMessageSeverity.Error, LogDestination.File, "NFC Reader failure: " + e.Message);
            }
            
            
            OnResetThreadFinished?.Invoke();
        }

        /// <summary>
        /// Always threaded; the outcome arrives only through OnDetectingEcgFinished.
        /// </summary>
        public void DetectConnectedEcg()
        {
            Thread thread = new Thread(EcgDetectionThread);
            thread.Start();
        }

        /// <summary>
        /// Only sets the shared flag. Each running step sees it at its next check, and the next
        /// operation to start clears it again.
        /// </summary>
        public void StopOperation()
        {
            HaltRequest.Value = true;
        }

        public void PrepareCancelToken()
        {
        }

        /// <summary>
        /// Returns the text kept by the last ReadBarcodeBlocking call, or an empty string if none
        /// has run.
        /// </summary>
        public string GetReadBarcode()
        {
            return ReadBarcode;
        }

        /// <summary>
        /// Uses the interface passed in, not the stored one, and needs an NFC reader whose
        /// ReaderType equals the one value tested below. Any other interface or reader type sets
        /// the barcode to null and raises MissingParameter.
        /// </summary>
        public void ReadBarcodeBlocking(ProgrammingInterfaceBase PI)
        {
            if (PI.Type != ProgrammingInterfaceType.NfcReader)
            {
                ReadBarcode = null;
                OnReadingCriticalError(ProgrammingErrorsEnum.MissingParameter, "");
                return;
            }
            NfcSelretecInterface pif = (NfcSelretecInterface)PI;
            if (pif.ReaderType!=0x28E)
            {
                ReadBarcode = null;
                OnReadingCriticalError(ProgrammingErrorsEnum.MissingParameter, "");
                return;
            }

            // A fresh base reader is connected and configured for this call alone; there is no tag
            // wait and the halt flag plays no part.
            NfcHwInterfaceBase hwReader = new NfcHwInterfaceBase();
            try
            {
                hwReader.ConnectReader(pif.ConnectionDetails);
                hwReader.ConfigureReader();
                string readBarcode = hwReader.ReadBarcode();
                ReadBarcode = readBarcode;
                // Disconnect here runs only on success. When ReadBarcode throws, the catch block
                // disconnects the reader.
                hwReader.Disconnect();
                // Fires only after the barcode is stored and the reader is disconnected, so a
                // handler can fetch it through GetReadBarcode.
                OnReadingSuccessful();
            }
            catch (Exception e)
            {
                ReadBarcode = null;
                try
                {
                    hwReader.Disconnect();
                }
                catch
                {
                    // no op, non chiamabile se non connesso
                }
                // Null is already stored when the error event fires; the exception text is then
                // logged as a warning.
                OnReadingCriticalError(ProgrammingErrorsEnum.InternalError, "");
                Log(ToString(), LogMessageSeverity.Warning, LogDestination.File, e.ToString());
            }
        }
    }
}
