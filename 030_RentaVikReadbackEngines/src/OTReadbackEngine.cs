/*
 * Reads the whole EEPROM of an OT driver through a serial OT programmer and hands it on as a
 * ReadbackFormat, or identifies the connected driver by its model ID. A readback creates a fresh
 * cancellation source, then runs OTReadbackThread either inline or on a new thread; that method
 * connects, waits for a driver, reads the memory byte by byte while raising progress, and stores
 * the result for GetRawReadbackValues. ReadDriverInfo repeats the connect and detect steps
 * synchronously and returns identification data instead. SetProgrammingInterface must be called
 * before any read, and StopOperation cancels whichever run last created the token. Monitoring,
 * barcode and selective bank operations are not supported here.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using RentaVik.Common;
using RentaVik.OTProgrammerHw;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines
{
    /// <summary>
    /// readback engine for the OT driver programmer
    /// </summary>
    internal class OTReadbackEngine : IReadbackEngine, ILogger
    {
        /// <summary>
        /// Raised with a percentage from 0 to 100 while the EEPROM loop runs.
        /// </summary>
        public event Action<int> OnReadProgressUpdate;
        public event Action<ProgrammingErrorsEnum, string> OnReadingCriticalError;
        public event Action<ProgrammingMessagesEnum, string> OnReadingStatusUpdate;
        public event Action OnReadingThreadFinished;
        public event Action OnReadingSuccessful;

        public event Action OnMonitoringThreadFinished;
        public event Action<List<EcgMonitoringReadbackBlock>> OnMonitoringDataUpdate;

        public event Action OnResetThreadFinished;

        public event Action<EcgFullInfo> OnDetectingEcgFinished;

        public event Action<List<EcgMonitoringReadbackBlock>> OnBanksReadFinished;

        public event EventHandler<LogEventArgs> OnLog;
        /// <summary>
        /// Wraps the arguments in LogEventArgs; nothing happens when no one subscribes.
        /// </summary>
        private void Log(string src, LogMessageSeverity severity, LogDestination destination, string message) { OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message)); }

        public event Action OnMonitorReadingStart;

        /// <summary>
        /// Its ID selects the programmer hardware opened by each read, so it has to be set first.
        /// </summary>
        private ProgrammingInterfaceBase ProgrammingInterface;
        /// <summary>
        /// Replaced at the start of every readback or driver-info read; its token goes to the
        /// hardware interface and is polled between EEPROM bytes.
        /// </summary>
        private CancellationTokenSource haltRequest;
        /// <summary>
        /// Holds only the last successful dump; it is reset to null when a readback starts, so it
        /// stays null while reading and after a failed or cancelled run.
        /// </summary>
        private ReadbackFormat ReadbackEcgData;

        public OTReadbackEngine() { }

        public void SetProgrammingInterface(ProgrammingInterfaceBase PI)
        {
            ProgrammingInterface = PI;
        }

        /// <summary>
        /// The OT programmer has no DALI address or monitoring banks, so address and skipMonitoring
        /// are ignored.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, bool skipMonitoring, bool disableThread) // address shall be ignored for OT programmer
        {
            StartConnectedEcgReadback(disableThread);
        }

        public void StartConnectedEcgReadback(bool disableThread)
        {
            ReadbackEcgData = null;
            haltRequest = new CancellationTokenSource();
            // With disableThread the whole read, including every event, happens on the caller's
            // thread before this method returns.
            if (disableThread)
                OTReadbackThread();
            else
            {
                // A new thread is foreground by default, so it keeps the process alive until the
                // read ends.
                Thread readbackThread = new Thread(() => OTReadbackThread());
                readbackThread.Start();
            }
        }

        public EcgIdentificationData ReadDriverInfo(byte ecgAddress)
        {
            return ReadDriverInfo();
        }

        /// <summary>
        /// Runs synchronously and returns null after any connection failure, missing driver or
        /// cancellation, each of which is also reported through an event.
        /// </summary>
        public EcgIdentificationData ReadDriverInfo()
        {
            haltRequest = new CancellationTokenSource();
            return OTReadDriverInfoThread();
        }

        public string ReadLuminaireGtin(byte ecgAddress)
        {
            return ReadLuminaireGtin();
        }

        /// <summary>
        /// OT drivers expose no luminaire GTIN here, so callers always get null.
        /// </summary>
        public string ReadLuminaireGtin()
        {
            return null;
        }

        /// <summary>
        /// Performs only the connect and detect stages of the readback; no EEPROM bytes are read.
        /// </summary>
        private EcgIdentificationData OTReadDriverInfoThread()
        {
            EcgIdentificationData ecgInfo = null;

            // A new hardware interface is made per call and released in the finally block on every
            // exit path.
            OTProgrammerHwInterface OTProgrammer = new OTProgrammerHwInterface(ProgrammingInterface.ID, haltRequest.Token);
            OTProgrammer.InitSerialPortSettings();

            OTReadbackDebug.ConsoleOut("OT Readback Thread: starting...");

            try
            {
                // Each stage has its own try so that a UserHaltRequest is reported as a
                // stopped-reading status rather than as a critical error.
                try
                {
                    if (OTProgrammer.Connect())
                    {
                        OTReadbackDebug.ConsoleOut("OT Programmer connected @ " + OTProgrammer.PortName);
                    }
                    else
                    {
                        OTReadbackDebug.ConsoleOut("OT Programmer connection failed");
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                        return null;
                    }
                }
                catch (UserHaltRequest) // the operator canceled the reading
                {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingStopped, "tMSCCanceled");
                    return null;
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.ERROR, LogDestination.Everywhere, $"OT Programmer connection failed. Exception: {ex.Message}");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                    return null;
                }

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.InitialCommDone, "tMSCWaitForOneEcg");
                OTReadbackDebug.ConsoleOut("OT Readback Thread: wait for 1 ecg...");

                ushort driver_type = 0;
                try
                {
                    // Returns the driver's model ID; 0 is treated as no driver present.
                    driver_type = OTProgrammer.WaitForOTDriverDetected();
                    if (driver_type != 0)
                    {
                        OTReadbackDebug.ConsoleOut("OT driver (model ID " + driver_type.ToString() + ") connected and powered");
                    }
                    else
                    {
                        OTReadbackDebug.ConsoleOut("No OT driver detected");
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerCommunicationError, "dOTProgrammerCommError");
                        return null;
                    }
                }
                catch (UserHaltRequest) // the operator canceled the reading
                {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingStopped, "tMSCCanceled");
                    return null;
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.ERROR, LogDestination.Everywhere, $"OT Programmer communication error. Exception: {ex.Message}");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                    return null;
                }

                // The 16-bit model ID is widened to uint to build the identification data.
                ecgInfo = new EcgIdentificationData((uint)driver_type);
            }
            finally
            {
                OTReadbackDebug.ConsoleOut("OT Readback Thread: closing thread...");
                OTProgrammer?.Close();
                OTProgrammer?.Dispose();

                OnReadingThreadFinished?.Invoke();
            }

            return ecgInfo;
        }

        /// <summary>
        /// Full readback: connect, detect the driver, dump the EEPROM, then publish it; any failing
        /// stage raises one event and returns early.
        /// </summary>
        private void OTReadbackThread()
        {
            OTProgrammerHwInterface OTProgrammer = new OTProgrammerHwInterface(ProgrammingInterface.ID, haltRequest.Token);
            OTProgrammer.InitSerialPortSettings();

            OTReadbackDebug.ConsoleOut("OT Readback Thread: starting...");

            try
            {
                try
                {
                    if (OTProgrammer.Connect())
                    {
                        OTReadbackDebug.ConsoleOut("OT Programmer connected @ " + OTProgrammer.PortName);
                    }
                    else
                    {
                        OTReadbackDebug.ConsoleOut("OT Programmer connection failed");
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                        return;
                    }
                }
                catch (UserHaltRequest) // the operator canceled the reading
                {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingStopped, "tMSCCanceled");
                    return;
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.ERROR, LogDestination.Everywhere, $"OT Programmer connection failed. Exception: {ex.Message}");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                    return;
                }

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.InitialCommDone, "tMSCWaitForOneEcg");
                OTReadbackDebug.ConsoleOut("OT Readback Thread: wait for 1 ecg...");

                ushort driver_type = 0;
                try
                {
                    driver_type = OTProgrammer.WaitForOTDriverDetected();
                    if (driver_type != 0)
                    {
                        OTReadbackDebug.ConsoleOut("OT driver (model ID " + driver_type.ToString() + ") connected and powered");
                    }
                    else
                    {
                        OTReadbackDebug.ConsoleOut("No OT driver detected");
                        OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerCommunicationError, "dOTProgrammerCommError");
                        return;
                    }
                }
                catch (UserHaltRequest) // the operator canceled the reading
                {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingStopped, "tMSCCanceled");
                    return;
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.ERROR, LogDestination.Everywhere, $"OT Programmer communication error. Exception: {ex.Message}");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "dOTProgrammerCommError");
                    return;
                }

                OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.DataReadingProgress, "tMSCReadInProgress");

                OTReadbackDebug.ConsoleOut("Reading EEPROM...");
                // The loop fills indices 0 to 254, one byte per EEPROM address.
                byte[] OTEEPROMData = new byte[255];
                int progress = 0;

                try
                {
                    for (int i = 0; i < 255; ++i)
                    {
                        // Integer math keeps progress below 100 inside the loop: i=0 gives 0,
                        // i=128 gives 12800/255=50, i=254 gives 25400/255=99; 100 is sent only
                        // after the loop.
                        progress = i * 100 / 255;
                        OnReadProgressUpdate?.Invoke(progress);

                        // A failed read stops the dump; the partly filled buffer is discarded and
                        // ReadbackEcgData stays null.
                        if (!OTProgrammer.ReadByte((byte)i, out OTEEPROMData[i]))
                        {
                            OTReadbackDebug.ConsoleOut("\nReading byte @ EEPROM address" + i.ToString() + "failed");
                            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerReadError, "dOTProgrammerCommError");
                            return;
                        }

                        // Cancellation is checked after each byte, so a stop request takes effect
                        // once the current byte has been read.
                        if (haltRequest.IsCancellationRequested)
                            throw new UserHaltRequest();
                    }
                }
                catch (UserHaltRequest) // the operator canceled the reading
                {
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingStopped, "tMSCCanceled");
                    return;
                }
                catch (Exception ex)
                {
                    Log(ToString(), LogMessageSeverity.ERROR, LogDestination.Everywhere, $"OT Programmer communication error. Exception: {ex.Message}");
                    OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerReadError, "dOTProgrammerCommError");
                    return;
                }

                OTReadbackDebug.ConsoleOut("\nOT driver EEPROM dump successful.");

                if (OTEEPROMData != null)
                {
                    OnReadProgressUpdate?.Invoke(100);
                    OnReadingStatusUpdate?.Invoke(ProgrammingMessagesEnum.ReadingSuccessful, "tMSCCompleted");
                }

                if (OTEEPROMData != null)
                {
                    ReadbackFormat Tempdata = new ReadbackFormat();

                    // The type string matches the OSRSER member of EcgReadbackDataType.
                    Tempdata.Interface.Type = "OSRSER";

                    Tempdata.Interface.Mem = new List<ReadbackMemData>();
                    // The whole dump is stored as one memory entry, converted to text by
                    // Common.Utils.ByteArrayToString.
                    Tempdata.Interface.Mem.Add(new ReadbackMemData(Common.Utils.ByteArrayToString(OTEEPROMData)));

                    // The model ID goes into the header as a decimal string; the other two header
                    // fields stay empty.
                    Tempdata.Interface.Header = new ReadbackHeader(driver_type.ToString(), "", "");

                    // Assigned before OnReadingSuccessful fires, so its handlers can fetch the
                    // data through GetRawReadbackValues.
                    ReadbackEcgData = Tempdata;
                    OnReadingSuccessful?.Invoke();
                }
            }
            finally
            {
                OTReadbackDebug.ConsoleOut("OT Readback Thread: closing thread...");
                OTProgrammer?.Close();
                OTProgrammer?.Dispose();

                OnReadingThreadFinished?.Invoke();
            }
        }


        public ReadbackFormat GetRawReadbackValues()
        {
            return ReadbackEcgData;
        }

        /// <summary>
        /// Monitoring is not available on this programmer: the error and the finished event are
        /// both raised synchronously and no thread is started.
        /// </summary>
        public void StartMonitoringReadback(byte address, int timeout)
        {
            OnReadingCriticalError?.Invoke(ProgrammingErrorsEnum.OTProgrammerConnectionFailed, "tMonitoringNotSupported");
            OnMonitoringThreadFinished?.Invoke();
        }

        /// <summary>
        /// Editing monitoring data requires DALI memory banks, which this engine does not read.
        /// </summary>
        public void EditMonitorData(byte DaliAddress, byte bank, byte offset, int length, long newData)
        {
            throw new NotSupportedException();
        }

        public void ResetMonitoringDataBank(byte DaliAddress, byte bank)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// ECG detection is not offered; ReadDriverInfo performs driver detection for OT drivers.
        /// </summary>
        public void DetectConnectedEcg()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Cancels the token of the most recent run; the hardware interface and the EEPROM loop
        /// both observe it.
        /// </summary>
        public void StopOperation()
        {
            haltRequest.Cancel();
        }

        public void StartConnectedEcgBankRead(byte address, List<int> BanksToRead)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Left empty because every start or driver-info call creates its own cancellation source.
        /// </summary>
        public void PrepareCancelToken()
        {
        }

        public string GetReadBarcode()
        {
            throw new NotSupportedException();
        }

        public void ReadBarcodeBlocking(ProgrammingInterfaceBase PI)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Selective bank readback does not apply to the OT EEPROM, which is always read as a
        /// whole.
        /// </summary>
        public void StartConnectedEcgReadback(byte address, List<byte> banks, bool readProperties, bool disableThread)
        {
            throw new NotSupportedException();
        }
    }
}
