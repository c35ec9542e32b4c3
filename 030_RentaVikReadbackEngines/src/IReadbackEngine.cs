using System;
using System.Collections.Generic;

using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines
{
    /// <summary>describes the events that a readback engine may fire</summary>
    public interface IReadbackEngineEvents
    {
        /// <summary>
        /// Gives percentage progress, 0 to 100.
        /// </summary>
        event Action<int> OnReadProgressUpdate;
        /// <summary>
        /// The string is a message key for the operator's display rather than finished text.
        /// </summary>
        event Action<ProgrammingErrorsEnum, string> OnReadingCriticalError;
        event Action<ProgrammingMessagesEnum, string> OnReadingStatusUpdate;
        event Action OnReadingSuccessful;
        /// <summary>
        /// Raised when a read ends, whatever the outcome, so it is the place to release UI or
        /// hardware locks.
        /// </summary>
        event Action OnReadingThreadFinished;

        event Action<EcgFullInfo> OnDetectingEcgFinished;

        event Action OnMonitorReadingStart;

        event Action<List<EcgMonitoringReadbackBlock>> OnMonitoringDataUpdate;

        event Action OnMonitoringThreadFinished;

        event Action OnResetThreadFinished;
    }

    public interface IReadbackEngine : IReadbackEngineEvents, ILogger
    {
        //readback commonds

        /// <summary>
        /// starts the connected ECG readback process
        /// </summary>
        /// <param name="address">address of programmer in network hardware</param>
        /// <param name="skipMonitoring">if set to true, the monitoring banks will be skipped</param>
        /// <param name="disableThread">if set to true, it will execute on the same thread</param>
        void StartConnectedEcgReadback(byte address, bool skipMonitoring, bool disableThread);

        /// <summary>
        /// starts a selective ECG readback, the operator selects the banks that need to be read
        /// </summary>
        /// <param name="address">DALI address of programmer in network hardware</param>
        /// <param name="banks">list of banks to read</param>
        /// <param name="readProperties">set to true to also read -XML property- banks</param>
        /// <param name="disableThread">if set to true, this will run on the same thread</param>
        void StartConnectedEcgReadback(byte address, List<byte> banks, bool readProperties, bool disableThread);

        /// <summary>
        /// Returns null until a readback has finished successfully.
        /// </summary>
        ReadbackFormat GetRawReadbackValues();

        string GetReadBarcode();
        EcgIdentificationData ReadDriverInfo();
        EcgIdentificationData ReadDriverInfo(byte address);
        string ReadLuminaireGtin();
        string ReadLuminaireGtin(byte address);

        void DetectConnectedEcg();
        void StartMonitoringReadback(byte address, int timeout);
        void EditMonitorData(byte DaliAddress, byte bank, byte offset, int length, long newData);
        void ResetMonitoringDataBank(byte DaliAddress, byte bank);

        /// <summary>
        /// Asks the running operation to stop; it notices at its next cancellation check.
        /// </summary>
        void StopOperation();

        /// <summary>
        /// Add this here for asynchronous mode
        /// </summary>
        void PrepareCancelToken();

        void ReadBarcodeBlocking(ProgrammingInterfaceBase PI);

        void SetProgrammingInterface(ProgrammingInterfaceBase PI);
    }

    /// <summary>This enum tells the thread what banks need to be read. 
    /// All: all banks (0-255) NoMonitoring: 0-60 + 200-255 OnlyMonitoring: 0-60 (skipping property banks)
    /// </summary>
    internal enum ReadbackMode
    { All, NoMonitoring, OnlyMonitoring }
}
