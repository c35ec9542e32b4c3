/*
 * Holds the data types for ECG readback results and a facade that hands each readback call to an
 * engine chosen by programming interface type. ReadingStrategyFactory must run first: it creates
 * the engine for the interface, gives it the interface and subscribes handlers that re-raise the
 * engine's events on this class. Every other public method forwards to that engine through a
 * null-conditional call, so before a successful factory call they do nothing or return null.
 * EcgReadbackMemorybankStructure carries identification data plus the raw bank bytes in the shape
 * its constructor chose. EcgMonitoringReadbackBlock groups raw monitoring bank data per instance
 * and address.
 */
using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.DaliHw;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;

namespace RentaVik.ReadbackEngines
{
    internal static class ReadbackConstants
    {
        public const int ClassicMemoryBankEnd = 60;
        public const int PmdMemoryBankStart = 200;

        /// <summary>
        /// Pairs monitoring bank IDs with a data offset. Banks 0 and 28 have their own offsets, and
        /// banks 201 to 209 all use 3.
        /// </summary>
        public static NfcMonitoringBankData[] NfcMonitoringBanksIDs = new NfcMonitoringBankData[]
            {
                new NfcMonitoringBankData { ID = 0x00, DataOffset = 2 }, // Memory bank 0
                new NfcMonitoringBankData { ID = 28,   DataOffset = 5 }, // Memory bank 28
                new NfcMonitoringBankData { ID = 201,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 202,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 203,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 204,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 205,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 206,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 207,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 208,  DataOffset = 3 },
                new NfcMonitoringBankData { ID = 209,  DataOffset = 3 }
            };

        /// <summary>
        /// Because this is a struct, reading an element from the array gives a copy, so changing
        /// that copy leaves the table unchanged.
        /// </summary>
        public struct NfcMonitoringBankData
        {
            public byte ID;
            public int DataOffset;
        }
    }

    /// <summary>
    /// Raw bytes of one bank, tagged with its bank ID and address; ToString shows only the ID, for
    /// example "BankID = 28".
    /// </summary>
    public class EcgMonitoringRawDataContainer
    {
        public byte BankID;
        public byte BankAddress;
        public byte[] Data;

        public EcgMonitoringRawDataContainer(byte bankID, byte bankAddress,byte[] data)
        {
            BankID = bankID;
            BankAddress = bankAddress;
            Data = data;
        }

        public override string ToString()
        {
            return "BankID = " + BankID.ToString();
        }
    }

    /// <summary>
    /// The list starts empty, so callers can add bank containers without a null check.
    /// </summary>
    public class EcgMonitoringReadbackBlock
    {
        public int Instance;
        public int Address;
        public List<EcgMonitoringRawDataContainer> MonitoringRawData;

        public EcgMonitoringReadbackBlock( int instance, int address)
        {
            Instance = instance;
            Address = address;
            MonitoringRawData = new List<EcgMonitoringRawDataContainer>();
        }
    }

    /// <summary>
    /// The three constructors fill different subsets. The tag and bank 0 constructors leave ModelID
    /// at 0, and the model ID constructor leaves GTIN and versions at 0 and SerialNumber null.
    /// </summary>
    public class EcgIdentificationData
    {
        public ulong GTIN;
        public uint ModelID;
        public byte FwMajor;
        public byte FwMinor;
        public byte HwMajor;
        public string SerialNumber;

        public EcgIdentificationData(TagInfoData tagData)
        {
            GTIN = tagData.GTIN;
            FwMajor = tagData.Fw_high;
            FwMinor = tagData.Fw_low;
            HwMajor = tagData.Hw_high;
            SerialNumber = tagData.SerialNumber;
        }

        public EcgIdentificationData( byte[] MB0_RawData )
        {
            MemoryBanks.MemoryBank0 memBank0 = new MemoryBanks.MemoryBank0();
            // Decoding must run before the fields below are read, since they come from the decoded
            // bank.
            memBank0.DecodeDali2rawData(MB0_RawData);

            GTIN = memBank0.GTIN;
            FwMajor = memBank0.Fw_high;
            FwMinor = memBank0.Fw_low;
            HwMajor = memBank0.Hw_high;
            // The decoded serial number is turned into a string here, while the tag path copies a
            // string directly.
            SerialNumber = memBank0.SerialNumber.ToString();
        }

        public EcgIdentificationData(uint modelID)
        {
            ModelID = modelID;
        }
    }

    /// <summary>
    /// Type names the source of the data, and which raw data field is set depends on the
    /// constructor. The NFC constructor sets only the bank dictionary, and the list constructor
    /// sets only the bank dictionary list. The unused fields stay null, so consumers must check
    /// Type or null first.
    /// </summary>
    internal class EcgReadbackMemorybankStructure
    {
        public EcgReadbackDataType Type;
        public EcgIdentificationData EcgIdentification;
        public Dictionary<int, byte[]> EcgNfcBanksRawData;
        public List<Dictionary<int, byte[]>> EcgMemoryBanksRawData;
        public List<Dictionary<string, uint>> DaliPropertiesData;

        internal EcgReadbackMemorybankStructure(TagInfoData tagData, EcgReadbackDataType type,
                                                Dictionary<int, byte[]> ecgNfcBanksRawData)
        {
            Type = type;
            EcgIdentification = new EcgIdentificationData(tagData);
            EcgMemoryBanksRawData = null;
            DaliPropertiesData = null;

            EcgNfcBanksRawData = ecgNfcBanksRawData;
        }

        internal EcgReadbackMemorybankStructure(TagInfoData tagData, EcgReadbackDataType type,
                                                List<Dictionary<int, byte[]>> ecgMemoryBanksRawData)
        {
            Type = type;
            EcgIdentification = new EcgIdentificationData(tagData);
            EcgMemoryBanksRawData = ecgMemoryBanksRawData;
            DaliPropertiesData = null;

            EcgNfcBanksRawData = null;
        }

        /// <summary>
        /// The DALI variant decodes identification from bank 0 and starts with empty bank and
        /// property lists, ready to be filled.
        /// </summary>
        internal EcgReadbackMemorybankStructure ( byte[] MB0_RawData )
        {
            Type = EcgReadbackDataType.DALI;
            EcgIdentification = new EcgIdentificationData(MB0_RawData);
            EcgMemoryBanksRawData = new List<Dictionary<int, byte[]>>();
            DaliPropertiesData = new List<Dictionary<string, uint>>();

            EcgNfcBanksRawData = null;
        }
    }

    public class GeneralReadbackEngine : IReadbackEngineEvents, ILogger
    {
        /// <summary>
        /// Null until ReadingStrategyFactory succeeds, and reset to null at the start of each
        /// factory call.
        /// </summary>
        IReadbackEngine ReadingEngineStrategy;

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
        /// Raises OnLog with this instance as sender; entries from the engine also pass through
        /// here via Handler_OnLog.
        /// </summary>
        void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        public GeneralReadbackEngine()
        {
        }

        /// <summary>
        /// Replaces the listed events' handlers with empty lambdas, so earlier subscribers are
        /// dropped and the events stay non-null. OnLog and OnMonitorReadingStart keep their
        /// subscribers.
        /// </summary>
        public void ClearEventsSubscribers()
        {
            OnReadProgressUpdate = e => { };

            OnReadingCriticalError = (e, i) => { };
            OnReadingStatusUpdate = (e, i) => { };
            OnReadingThreadFinished = () => { };
            OnReadingSuccessful = () => { };

            OnMonitoringThreadFinished = () => { };
            OnMonitoringDataUpdate = (e) => { };

            OnResetThreadFinished = () => { };

            OnDetectingEcgFinished = (e) => { };

            OnBanksReadFinished = (e) => { };
        }

        /// <summary>
        /// Each handler below re-raises one engine event unchanged on this class's matching event.
        /// </summary>
        private void HandlerOnReadProgressUpdate(int arg)
        {
            OnReadProgressUpdate?.Invoke(arg);
        }

        private void HandlerOnReadingCriticalError(ProgrammingErrorsEnum arg, string str)
        {
            OnReadingCriticalError?.Invoke(arg, str);
        }

        private void HandlerOnReadingStatusUpdate(ProgrammingMessagesEnum arg, string str)
        {
            OnReadingStatusUpdate?.Invoke(arg, str);
        }

        private void HandlerOnReadingThreadFinished()
        {
            OnReadingThreadFinished?.Invoke();
        }

        private void HandlerOnMonitoringThreadFinished()
        {
            OnMonitoringThreadFinished?.Invoke();
        }

        private void HandlerResetThreadFinished()
        {
            OnResetThreadFinished?.Invoke();
        }

        private void HandlerOnMonitoringDataUpdate(List<EcgMonitoringReadbackBlock> arg)
        {
            OnMonitoringDataUpdate?.Invoke(arg);
        }

        public void HandlerOnReadingSuccessful()
        {
            OnReadingSuccessful?.Invoke();
        }

        public ReadbackFormat GetRawReadbackValues()
        {
            return ReadingEngineStrategy?.GetRawReadbackValues();
        }

        public void HandleReadingStart()
        {
            OnMonitorReadingStart?.Invoke();
        }

        /// <summary>
        /// Clears the current engine first, so a null interface or an unlisted type returns false
        /// and leaves no engine. An UNKNOWN type throws instead of returning false.
        /// </summary>
        public bool ReadingStrategyFactory(ProgrammingInterfaceBase PI)
        {
            ReadingEngineStrategy = null;

            if (PI == null)
            {
                return false;
            }

            switch (PI.Type)
            {
                case ProgrammingInterfaceType.UNKNOWN:
                    {
                        throw new Exception("Unknown programming interface");
                    }
                case ProgrammingInterfaceType.DALI:
                    {
                        ReadingEngineStrategy = new DaliReadbackEngine();
                        break;
                    }
                case ProgrammingInterfaceType.NFC:
                    {
                        ReadingEngineStrategy = new NfcReadbackEngine();
                        break;
                    }
                case ProgrammingInterfaceType.OPTICAL:
                    {
                        ReadingEngineStrategy = new OTReadbackEngine();
                        break;
                    }
                case ProgrammingInterfaceType.OneToTen:
                    {
                        // The global:: prefix resolves this engine from the root namespace
                        // ReadbackEngines, not RentaVik.ReadbackEngines.
                        ReadingEngineStrategy = new global::ReadbackEngines.OneToTenReadbackEngine();
                        break;
                    }
                default:
                    {
                        return false;
                    }
            }

            if (ReadingEngineStrategy != null)
            {
                // The interface is handed over before the events are wired, and the engine then
                // keeps it for the calls below.
                ReadingEngineStrategy.SetProgrammingInterface(PI);

                // Wires the engine's events to the relay handlers, so subscribers of this class
                // get engine events without holding the engine. OnBanksReadFinished has no relay
                // here.
                ReadingEngineStrategy.OnReadingCriticalError += HandlerOnReadingCriticalError;
                ReadingEngineStrategy.OnReadingStatusUpdate += HandlerOnReadingStatusUpdate;
                ReadingEngineStrategy.OnReadProgressUpdate += HandlerOnReadProgressUpdate;
                ReadingEngineStrategy.OnReadingThreadFinished += HandlerOnReadingThreadFinished;

                ReadingEngineStrategy.OnReadingSuccessful += HandlerOnReadingSuccessful;

                ReadingEngineStrategy.OnMonitoringDataUpdate += HandlerOnMonitoringDataUpdate;
                ReadingEngineStrategy.OnMonitoringThreadFinished += HandlerOnMonitoringThreadFinished;

                ReadingEngineStrategy.OnResetThreadFinished += HandlerResetThreadFinished;
                ReadingEngineStrategy.OnDetectingEcgFinished += HandlerOnDetectingEcgFinished;
                ReadingEngineStrategy.OnMonitorReadingStart += HandleReadingStart;
                ReadingEngineStrategy.OnLog += Handler_OnLog;
                return true;
            }

            return false;
        }

        private void Handler_OnLog(object sender, LogEventArgs e)
        {
            Log(e.Source, e.Severity, e.Destination, e.Message);
        }

        private void HandlerOnDetectingEcgFinished(EcgFullInfo obj)
        {
            OnDetectingEcgFinished?.Invoke(obj);
        }

        /// <summary>
        /// Full readback of the device at this address; skipMonitoring and disableThread are passed
        /// through unchanged.
        /// </summary>
        public void StartReading(byte address, bool skipMonitoring = false, bool disableThread = false)
        {
            ReadingEngineStrategy?.StartConnectedEcgReadback(address, skipMonitoring, disableThread);
        }

        /// <summary>
        /// Reads only the listed banks, and the DALI properties when readProperties is true.
        /// </summary>
        public void StartReading(byte address, List<byte> banks, bool readProperties, bool disableThread = false)
        {
            ReadingEngineStrategy?.StartConnectedEcgReadback(address, banks, readProperties, disableThread);
        }

        public EcgIdentificationData ReadDriverInfo()
        {
            return ReadingEngineStrategy?.ReadDriverInfo();
        }

        public string GetReadBarcode()
        {
            return ReadingEngineStrategy?.GetReadBarcode();
        }

        public string ReadLuminaireGtin()
        {
            return ReadingEngineStrategy?.ReadLuminaireGtin(); 
        }

        public string ReadLuminaireGtin(byte address)
        {
            return ReadingEngineStrategy?.ReadLuminaireGtin();
        }

        /// <summary>
        /// StopReading, StopMonitoring and StopDetection all call the same StopOperation, so any of
        /// them stops whatever operation the engine is running.
        /// </summary>
        public void StopReading()
        {
            ReadingEngineStrategy?.StopOperation();
        }

        /// <summary>
        /// Starts monitoring readback at this address with the given timeout.
        /// </summary>
        public void StartMonitoring(byte address, int timeout)
        {
            ReadingEngineStrategy?.StartMonitoringReadback(address, timeout);
        }

        public void StopMonitoring()
        {
            ReadingEngineStrategy?.StopOperation();
        }

        /// <summary>
        /// Asks the engine to write newData over length bytes at offset in the given bank, for the
        /// device at address.
        /// </summary>
        public void EditMonitoringData(byte address, byte bank, byte offset, int length, long newData)
        {
            ReadingEngineStrategy?.EditMonitorData(address, bank, offset, length, newData);
        }

        public void ResetMonitoringDataBank(byte address, byte bank)
        {
            ReadingEngineStrategy?.ResetMonitoringDataBank(address, bank);
        }

        public void PrepareCancelToken()
        {
            ReadingEngineStrategy?.PrepareCancelToken();
        }

        public void StartDetection()
        {
            ReadingEngineStrategy?.DetectConnectedEcg();
        }

        public void StopDetection()
        {
            ReadingEngineStrategy?.StopOperation();
        }

        /// <summary>
        /// Runs the engine's blocking barcode read on the given interface, which may differ from
        /// the one passed to the factory.
        /// </summary>
        public void StartBarcodeReading(ProgrammingInterfaceBase PI)
        {
            ReadingEngineStrategy?.ReadBarcodeBlocking(PI);
        }

        /// <summary>
        /// Raised by HandleReadingStart, which the factory subscribes to the engine's event of the
        /// same name.
        /// </summary>
        public event Action OnMonitorReadingStart;
    }
}
