/*
 * Drives luminaire programming and readback through a single static entry point, keeping the
 * loaded production description, the task options and the busy flag in static fields that every
 * call shares. LoadProductionFile must run first: it decodes the file, picks and checks an
 * interface, builds currentOptions and wires the shared programming engine's events, and the
 * programming, query and parameter calls refuse to work while those fields are null. Readback
 * calls pick their own interface through CheckProgrammingInterfaceForReading and do not need a
 * loaded file. Engine callbacks are turned into the public events, a one-shot write callback and
 * two AutoResetEvents that the waiting calls block on. Programming results go into the session
 * results store, are written back into the production file when that is enabled, and are sent to
 * the cloud helper.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Net;

using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;
using RentaVik.XmlData;
using RentaVik.ProgrammingEngines;
using RentaVik.Common;
using RentaVik.ResultsManager;
using RentaVik.Importers;
using RentaVik.LabelPrinting;
using RentaVik.FamilyProgramming;

using OnlineServices;

using CommonHw = RentaVik.CommonHw;
using DatabaseUpdateResult = RentaVik.Importers.DbUpdateResult;

namespace ProgrammingAPI
{
    public static class ProgrammingAPI
    {
        /// <summary>
        /// Result of both update checks. The upper-case members are aliases with the same values as
        /// the first three, so either spelling compares equal; Error has no alias.
        /// </summary>
        public enum UpdateCheckEnum
        {
            Timeout,
            UpdateAvailable,
            NoUpdates,
            Error,
            CHECK_TIMEOUT = Timeout,
            NEW_UPDATE_AVAILABLE = UpdateAvailable,
            NO_UPDATE_AVAILABLE = NoUpdates
        }

        /// <summary>
        /// Reports the version of the assembly holding this class, because it reads the executing
        /// assembly and not the calling one.
        /// </summary>
        public static string Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// This and the other Luminaire_ text properties return an empty string until a production
        /// file with metadata has been loaded, so callers can show them without a null check.
        /// </summary>
        public static string Luminaire_Name
        {
            get { return luminaireProductionDM == null || luminaireProductionDM.MetaData == null ? String.Empty : luminaireProductionDM.MetaData.LuminaireName; }
        }

        public static string Luminaire_OrderCode
        {
            get { return luminaireProductionDM == null || luminaireProductionDM.MetaData == null ? String.Empty : luminaireProductionDM.MetaData.OrderNumber; }
        }

        public static string Luminaire_Image
        {
            get { return luminaireProductionDM == null || luminaireProductionDM.MetaData == null ? String.Empty : luminaireImage; }
        }

        public static string Luminaire_Description
        {
            get { return luminaireProductionDM == null || luminaireProductionDM.MetaData == null ? String.Empty : luminaireProductionDM.MetaData.Description; }
        }

        public static string Luminaire_CustomerProject
        {
            get { return luminaireProductionDM == null || luminaireProductionDM.MetaData == null ? String.Empty : luminaireProductionDM.MetaData.Customer; }
        }

        /// <summary>
        /// A lazy iterator: the description is read only when the caller enumerates, so a file
        /// loaded later is picked up by later enumerations. It yields one entry per ECG
        /// description. Multiplicity "*" or empty becomes 1 and any other text goes through
        /// Int32.Parse, so "3" gives 3, while a non-numeric value throws during enumeration and not
        /// when the property is read.
        /// </summary>
        public static IEnumerable<LuminaireConfigurationInfo> Luminaire_Configuration
        {
            get 
            {
                if (luminaireProductionDM == null)
                    yield break;
                if (luminaireProductionDM.ECGDescriptions == null)
                    yield break;
                foreach (var ecg in luminaireProductionDM.ECGDescriptions)
                {
                    yield return new LuminaireConfigurationInfo()
                    {
                        GTIN = ecg.MetaData.GTIN.ToString(),
                        BasicCode = ecg.MetaData.BasicCode,
                        NAEDCode = ecg.MetaData.NAEDint,
                        ModelID = ecg.MetaData.ModelIDint,
                        Multiplicity = ecg.MetaData.Multiplicity == "*" || String.IsNullOrEmpty(ecg.MetaData.Multiplicity) ? 1 : Int32.Parse(ecg.MetaData.Multiplicity)
                    };
                }
            }
        }

        /// <summary>
        /// Runs the updater executable hidden in check-only mode and waits at most 10 seconds for
        /// it. Exit code 0 maps to NoUpdates, 2 to UpdateAvailable and any other code to Error. If
        /// the wait runs out the result is Timeout. Any exception, for example when the executable
        /// cannot be started, is turned into Error, so this method does not throw.
        /// </summary>
        public static UpdateCheckEnum CheckForUpdates()
        {
            UpdateCheckEnum result;
            try
            {
                var process = new Process();
                process.StartInfo.FileName = "wyupdate.exe";
                process.StartInfo.Arguments = "/quickcheck /justcheck /noerr";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                if (process.WaitForExit(10000))
                {
                    switch (process.ExitCode)
                    {
                        case 0:
                            result = UpdateCheckEnum.NoUpdates;
                            break;
                        case 2:
                            result = UpdateCheckEnum.UpdateAvailable;
                            break;
                        default:
                            result = UpdateCheckEnum.Error;
                            break;
                    }
                }
                else
                    result = UpdateCheckEnum.Timeout;
            }
            catch
            {
                result = UpdateCheckEnum.Error;
            }
            return result;
        }

        /// <summary>
        /// Asks the cloud helper whether a newer family programming database exists than the local
        /// on-prem version. The out value is thrown away and the last argument is left at its
        /// default. The four results fold into the shared enum, and unknown results and exceptions
        /// both become Error.
        /// </summary>
        public static UpdateCheckEnum CheckForFamilyProgrammingUpdates()
        {
            UpdateCheckEnum result;
            try
            {
                var resultCheckForUpdateOnline = TunerCloud.CloudUpdateFamilyOnPremDatabase(OnPremDatabaseImporter.GetCurrentDatabaseVersion(), out _,
                    default);
                switch (resultCheckForUpdateOnline)
                {
                    case DatabaseUpdateResult.UpdateAvailable:
                        result = UpdateCheckEnum.UpdateAvailable;
                        break;
                    case DatabaseUpdateResult.UpdateError:
                        result = UpdateCheckEnum.Error;
                        break;
                    case DatabaseUpdateResult.UpToDate:
                        result = UpdateCheckEnum.NoUpdates;
                        break;
                    default:
                        result = UpdateCheckEnum.Error;
                        break;
                }
            }
            catch
            {
                result = UpdateCheckEnum.Error;
            }
            return result;
        }

        /// <summary>
        /// Only the first ECG description is consulted. When it lists exactly one interface type
        /// and its programming interface list contains "DALI2" the answer is DALI, and "NFC2" gives
        /// NFC. Both branches test the same count, so the DALI2 check runs first. Otherwise the
        /// first interface type's name is parsed case-insensitively, so "nfc" gives NFC and an
        /// unknown name gives Unknown. First() needs at least one ECG description.
        /// </summary>
        public static ApplicationConstants.ProgInterfaceType Luminaire_ProgrammingInterfaceType
        {
            get 
            {
                if ((luminaireProductionDM == null) || (luminaireProductionDM.ECGDescriptions == null))
                {
                    return ApplicationConstants.ProgInterfaceType.Unknown;
                }

                // Check for only one supported DALI version
                if (luminaireProductionDM.ECGDescriptions.ECGDescription.First().MetaData.InterfaceType.Count() == 1)
                {
                    List<string> plist = luminaireProductionDM.ECGDescriptions.ECGDescription.First().GetProgrammingInterfaceList();
                
                    if (plist.Contains(ApplicationConstants.ProgInterfaceType.DALI2.ToString()))
                        return ApplicationConstants.ProgInterfaceType.DALI;
                }

                // Check for only one supported NFC version
                if (luminaireProductionDM.ECGDescriptions.ECGDescription.First().MetaData.InterfaceType.Count() == 1)
                {
                    List<string> plist = luminaireProductionDM.ECGDescriptions.ECGDescription.First().GetProgrammingInterfaceList();

                    if (plist.Contains(ApplicationConstants.ProgInterfaceType.NFC2.ToString()))
                        return ApplicationConstants.ProgInterfaceType.NFC;
                }

                ApplicationConstants.ProgInterfaceType result;
                if (Enum.TryParse(luminaireProductionDM.ECGDescriptions.ECGDescription.First().MetaData.InterfaceType[0].Name, true, out result))
                    return result;

                return ApplicationConstants.ProgInterfaceType.Unknown;
            }
        }

        /// <summary>
        /// Scans only the hardware family that matches the requested type and returns the IDs of
        /// what it found. None and any type other than DALI, OSRSER and NFC return null rather than
        /// an empty list, so callers must check for null.
        /// </summary>
        public static List<string> GetInterfaceBasedOnDeviceId(Helper.InterfaceType interfaceType)
        {
            List<ProgrammingInterfaceBase> piList = null;
            switch (interfaceType)
            {
                case Helper.InterfaceType.DALI:
                    piList = CommonHw.InterfacesScan.ScanDaliMagic();
                    break;
                case Helper.InterfaceType.OSRSER:
                    piList = CommonHw.InterfacesScan.ScanOtProgrammers();
                    break;
                case Helper.InterfaceType.NFC:
                    piList = CommonHw.InterfacesScan.ScanSelretecReaders();
                    break;
                case Helper.InterfaceType.None:
                    break;
                default:
                    break;
            }

            if (piList != null)
            {
                return piList.Select(x => x.ID).ToList();
            }
            return null;
        }

        /// <summary>
        /// Runs a full scan of every interface kind and returns each interface's ToString text for
        /// display.
        /// </summary>
        public static List<string> GetInterfaceList()
        {
            var piList = CommonHw.InterfacesScan.scanEverything(InterfaceScanType.ScanAll);
            var piStringList = new List<string>();

            foreach (var pi in piList)
            {
                piStringList.Add(pi.ToString());
            }

            return piStringList;
        }
       
        /// <summary>
        /// Only the start call is wrapped: any exception becomes GeneralApplicationError. The stop,
        /// count and list calls below pass straight through to the scanner, so their exceptions
        /// reach the caller.
        /// </summary>
        public static ApplicationConstants.ReturnCode StartBluetoothScan()
        {
            try
            {
                CommonHw.InterfacesScan.StartSelretecBtScan();
                return ApplicationConstants.ReturnCode.Success;
            }
            catch
            {
                return ApplicationConstants.ReturnCode.GeneralApplicationError;
            }
        }

        public static void StopBluetoothScan()
        {
            CommonHw.InterfacesScan.StoptSelretecBtScan();
        }

        public static int GetBluetoothDeviceCount()
        {
            return CommonHw.InterfacesScan.GetSelretecBtCount();
        }

        public static List<ProgrammingInterfaceBase> GetBluetoothDeviceList()
        {
            return CommonHw.InterfacesScan.GetSelretecBtDevices();
        }
        
        /// <summary>
        /// Each SetLum setter does nothing until a production file is loaded. It changes only the
        /// first ECG's Bank1 property in the in-memory description, which is the object later
        /// handed to the programming engine, so the file on disk is left unchanged.
        /// </summary>
        public static void SetLumGTIN(long value)
        {
            if (luminaireProductionDM != null)
            {
                UpdateOemInformation(luminaireProductionDM.GetFirstEcg(), "OEMGTIN", value.ToString());
            }
        }

        /// <summary>
        /// The number is passed as decimal text. UpdateOemInformation then treats it as text or as
        /// hex pairs, depending on the property's format type.
        /// </summary>
        public static void SetLumIdentificationNumber(ulong value)
        {
            if (luminaireProductionDM != null)
            {
                UpdateOemInformation(luminaireProductionDM.GetFirstEcg(), "OEMIdentification", value.ToString());
            }
        }

        public static void SetLumContentFormatVersion(int value)
        {
            if (luminaireProductionDM != null)
            {
                UpdateOemInformation(luminaireProductionDM.GetFirstEcg(), "ContentFormatVersion", value.ToString());
            }
        }

        public static void SetLumVendorSpecificContent(string value)
        {
            if (luminaireProductionDM != null)
            {
                UpdateOemInformation(luminaireProductionDM.GetFirstEcg(), "VendorSpecificContent", value);
            }
        }

        /// <summary>
        /// Byte overload: the bytes are turned into lower-case hex text before being stored, and
        /// the property is used only when its format type is bytes.
        /// </summary>
        public static void SetLumVendorSpecificContent(byte[] value)
        {
            if (luminaireProductionDM != null)
            {
                UpdateOemInformation(luminaireProductionDM.GetFirstEcg(), "VendorSpecificContent", value);
            }
        }

        /// <summary>
        /// The flag is kept locally as well as passed on, because LoadProductionFile re-creates the
        /// cloud instance and then applies this stored value again.
        /// </summary>
        public static void SetCloudEnable(bool isEnable)
        {
            isCloudEnabled = isEnable;
            TunerCloud.SetCloudEnable(isEnable);
        }

        /// <summary>
        /// Read in two places: LoadProductionFile creates and fills the per-file results store only
        /// when it is set, and UploadSerialsToCloud checks it again for each batch before writing
        /// results into the production file.
        /// </summary>
        public static void SetUpdateResultsEnable(bool isEnable)
        {
            updateResultsToProductionFile = isEnable;
        }

        /// <summary>
        /// A forced disable wins over the production file's own family programming flag.
        /// ProgramPrivate and InitFamilyProgramming both check it, but ProgramPrivate lets an
        /// explicit per-call argument decide the option before InitFamilyProgramming applies the
        /// force again.
        /// </summary>
        public static void ConfigureFamilyProgramming(bool forceDisable)
        {
            forceDisableFamilyProgramming = forceDisable;
        }

        /// <summary>
        /// All five events are static and raised with a null sender, and the raise helpers copy the
        /// delegate first so an unsubscribe during raising does not cause a null call.
        /// </summary>
        public static event EventHandler<ProgrammingStatusEventArgs> ProgrammingStatusChanged;
        public static event EventHandler<ValueEventArgs> ProgressChanged;
        public static event EventHandler<DeviceInfoReceivedEventArgs> DeviceInfoReceived;
        public static event EventHandler<ParameterStatusEventArgs> WriteParameterStatus;
        public static event EventHandler<ReadbackFileAvailableEventArgs> ReadbackFileAvailable;

        /// <summary>
        /// Loads and checks the file, then selects the interface, builds fresh options and wires
        /// engine events. Each failure returns at once with its code, leaving currentOptions from
        /// any earlier load in place. A ListGenerator load only decodes the file and clears
        /// currentOptions, so programming, query and write calls report an error until a normal
        /// load succeeds.
        /// </summary>
        public static ApplicationConstants.ReturnCode LoadProductionFile(string fileName, Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            if (piType == Helper.InterfaceType.ListGenerator)
            {
                currentOptions = null;
                return LoadConfiguration(fileName);
            }
            ApplicationConstants.ReturnCode errorCode = LoadConfiguration(fileName);
            if (errorCode != ApplicationConstants.ReturnCode.Success)
                return errorCode;

            ProgrammingInterfaceBase selectedPi;
            errorCode = CheckProgrammingInterface(piType, piName, out selectedPi);
            if (errorCode != ApplicationConstants.ReturnCode.Success)
            {
                return errorCode;
            }
            
            InitProgrammingTaskOptions(out currentOptions);
            currentOptions.SelectedPI = selectedPi;
            RegisterForProgrammingEvents();
            if (errorCode == ApplicationConstants.ReturnCode.Success)
            {
                if (updateResultsToProductionFile)
                {
                    // A new results store is made on each load. Any failure to read earlier
                    // results from the file starts with an empty set, and FilePath is set either
                    // way so later saves go back into the same production file.
                    ProgrammedEcgDB = new ResultsDB();
                    LuminaireResultsData results;
                    try
                    {
                        results = xml_serial_importer.DecodeLuminaireResultXml(selvolix_decoder.Retrieve_Luminaire_results(fileName));
                    }
                    catch
                    {
                        results = new LuminaireResultsData();
                    }
                    results.FilePath = fileName;
                    ProgrammedEcgDB.LoadResultsFromXml(results);
                }
                // The cloud helper is set up again on each successful load, with the stored enable
                // flag applied before a session is created and the programming data is uploaded.
                TunerCloud.InitInstance();
                TunerCloud.SetCloudEnable(isCloudEnabled);
                TunerCloud.CreateUserSession();
                TunerCloud.UploadProgrammingData(luminaireProductionDM);
            }

            return errorCode;
        }

        /// <summary>
        /// Legacy entry point: every override is null, so verification, unlock and family
        /// programming come from the loaded file. The result is delivered through the callback, and
        /// ProgramPrivate blocks only until devices are detected or the wait time runs out.
        /// </summary>
        public static void Program(WriteCompleteCallback callback, int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool disablePowerOnCheck = false)
        {
            ProgramPrivate(null, null, null, null, callback, boxProgrammingEcgNumber, antennaPowerSelectedIndex, true, disablePowerOnCheck, ThreadConfig.DisableThread);
        }

        /// <summary>
        /// The OEM code is formatted as four upper-case hex digits and used as the master key, so
        /// 0x1A2B becomes "1A2B" and 10 becomes "000A".
        /// </summary>
        public static void Program(UInt16 oemcode, bool verifyProgramming, bool enableSingleProgramming, bool disableFamilyProgramming, WriteCompleteCallback callback, int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool disablePowerOnCheck = false)
        {
            ProgramPrivate(oemcode.ToString("X4"), verifyProgramming, enableSingleProgramming, disableFamilyProgramming, callback, boxProgrammingEcgNumber, antennaPowerSelectedIndex, true, disablePowerOnCheck, ThreadConfig.DisableThread);
        }

        /// <summary>
        /// A master key string may carry a "0x" prefix, because ProgramPrivate removes it before
        /// storing the unlock key.
        /// </summary>
        public static void Program(string masterKey, bool verifyProgramming, bool enableSingleProgramming, bool disableFamilyProgramming, WriteCompleteCallback callback, int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool disablePowerOnCheck = false)
        {
            ProgramPrivate(masterKey, verifyProgramming, enableSingleProgramming, disableFamilyProgramming, callback, boxProgrammingEcgNumber, antennaPowerSelectedIndex, true, disablePowerOnCheck, ThreadConfig.DisableThread);
        }

        /// <summary>
        /// Starts a full readback with every event wired. It returns once reading has started, and
        /// the packed data arrives later through ReadbackFileAvailable from OnReadingSuccessful.
        /// </summary>
        public static ApplicationConstants.ReturnCode EcgReadback(Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            DriverInfo driverInfo;
            string luminaireGtin;
            return EcgReadbackData(piType, piName, Helper.ReadbackType.Complete, false, out driverInfo, out luminaireGtin);
        }

        /// <summary>
        /// Driver info is read while EcgReadbackData runs, so it is ready when this returns. On any
        /// failure the out value is set back to null so callers never get partial data together
        /// with an error code.
        /// </summary>
        public static ApplicationConstants.ReturnCode ReadDriverInfo(out DriverInfo driverInfo, Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            string luminaireGtin;
            ApplicationConstants.ReturnCode errorCode = EcgReadbackData(piType, piName, Helper.ReadbackType.DriverInfo, false, out driverInfo, out luminaireGtin);
            Utils.ConsoleOut(">>> EcgReadbackData returned " + errorCode.ToString());
            if (errorCode != ApplicationConstants.ReturnCode.Success)
            {
                driverInfo = null;
            }
            return errorCode;
        }

        /// <summary>
        /// Same pattern as ReadDriverInfo: the GTIN is read while the call runs, and on failure the
        /// out value is null and the error code is returned unchanged.
        /// </summary>
        public static ApplicationConstants.ReturnCode ReadLuminaireGtin(out string luminaireGtin, Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            DriverInfo driverInfo;
            ApplicationConstants.ReturnCode errorCode = EcgReadbackData(piType, piName, Helper.ReadbackType.LuminaireGTIN, false, out driverInfo, out luminaireGtin);
            if (errorCode != ApplicationConstants.ReturnCode.Success)
            {
                luminaireGtin = null;
                return errorCode;
            }
            return ApplicationConstants.ReturnCode.Success;
        }

        /// <summary>
        /// Acts only while isWorking is set. Subscribers are told about the abort before either
        /// engine is asked to stop. isWorking is not cleared here; the engines' thread-finished
        /// handlers clear it. An exception while stopping goes to the pending write callback as
        /// GeneralApplicationError.
        /// </summary>
        public static void Abort()
        {
            try
            {
                if (isWorking)
                {
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.ProgrammingAborted);
                    if (PEngine != null)
                    { 
                        PEngine.StopProgramming();
                    }
                    if (readbackEngine != null)
                    { 
                        readbackEngine.StopReading();
                    }
                }
            }
            catch (Exception)
            {
                RaiseWriteCallBack(ApplicationConstants.ReturnCode.GeneralApplicationError);
            }
        }

        public static bool IsWorking()
        {
            return isWorking;
        }

        /// <summary>
        /// Each return path ends by raising DeviceInfoReceived, with null on failure, after a
        /// matching ProgrammingStatusChanged, so a caller can wait on that one event. The checks
        /// refuse to run while busy, without a loaded file and options, or with no interface
        /// selected.
        /// </summary>
        public static void QueryDeviceInfo()
        {
            List<ECGInfo> ecgsResult = null;
            
            List<EcgInformation> ecgInfoList = null;

            if (isWorking)
            {
                RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.GeneralApplicationError);
                RaiseDeviceInfoReceived(null);
                return;
            }
            if ((luminaireProductionDM == null) || (currentOptions == null))
            {
                RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.GeneralApplicationError);
                RaiseDeviceInfoReceived(null);
                return;
            }
            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.None)
            {
                RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.PI_NoneFound);
                RaiseDeviceInfoReceived(null);
                return;
            }
            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.PHFEIG) //Set up NFC
            {
                try
                {
                    DriverInfo driverInfo;
                    // The interface ID holds the reader number in decimal, while the NFC path of
                    // ReadDriverInfo parses hex, so the number is re-formatted: ID "255" becomes
                    // "0xFF" and parses back to 255. A failed read leaves driverInfo null, and
                    // that, or a non-numeric GTIN or serial, throws inside this try and takes the
                    // error path.
                    ReadDriverInfo(out driverInfo, Helper.InterfaceType.NFC, "0x" + UInt64.Parse(currentOptions.SelectedPI.ID).ToString("X"));
                    ecgsResult = new List<ECGInfo>();
                    ecgsResult.Add(new ECGInfo() { GTIN = UInt64.Parse(driverInfo.Gtin), SerialNumber = UInt64.Parse(driverInfo.SerialNumber), ModelID = 0 });
                }
                catch
                {
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.GeneralApplicationError);
                    RaiseDeviceInfoReceived(null);
                    return;
                }
                RaiseDeviceInfoReceived(ecgsResult);
                return;
            }

            // For other interfaces the engine first builds a strategy from the loaded description,
            // then scans the selected interface, and only GTIN, serial number and model ID are
            // copied into the public type.
            if (PEngine.ProgrammingStrategyFactory(luminaireProductionDM, currentOptions))
            {
                ecgInfoList = PEngine.ScanForECGs(currentOptions.SelectedPI);

                if (ecgInfoList != null)
                {
                    ecgsResult = new List<ECGInfo>() ;
                    foreach (EcgInformation ecgInfo in ecgInfoList)
                    {
                        ECGInfo ecgLocal = new ECGInfo();
                        ecgLocal.GTIN = ecgInfo.GTIN;
                        ecgLocal.SerialNumber = ecgInfo.SerialNumber;
                        ecgLocal.ModelID = ecgInfo.ModelID;
                        ecgsResult.Add(ecgLocal);
                    }

                    RaiseDeviceInfoReceived(ecgsResult);
                }
                else
                {
                    // this is a separate error code so especially subscribers only
                    // interested in the common case of critical errors don't run
                    // into extra trouble.
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.NoECGConnected);
                    RaiseDeviceInfoReceived(null);
                }
                return;
            }

            // We should only arrive here if ProgrammingStrategyFactory() fails. More or
            // less the only reason for that is an invalid protocol, which is not likely to
            // occur in the production context.
            RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.GeneralApplicationError);
            RaiseDeviceInfoReceived(null);
        }

        /// <summary>
        /// Changes one OEM value in the loaded description's Bank1 sub-device. The device itself is
        /// not written, and the outcome goes out through WriteParameterStatus. The checks match
        /// QueryDeviceInfo, and the luminaire must be marked exactly "Single". Vendor content must
        /// be plain hex digits, so "0A1b" passes while "0A 1B" or an empty string gets
        /// IllegalHexStringValue.
        /// </summary>
        public static void WriteParameter(ApplicationConstants.ParameterType parameterType, object setValue)
        {
            string propertyName = null;
            string subDeviceName = "Bank1";
            DaliPropertyData property = null;
            SubDeviceData subDevice = null;

            if (isWorking)
            {
                RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return;
            }
            if ((luminaireProductionDM == null) || (currentOptions == null))
            {
                RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return;
            }
            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.None)
            {
                RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.PI_NoneFound);
                return;
            }
            if (luminaireProductionDM.MetaData.Multiplicity != "Single")
            {
                RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.NotSupportedForMultiPF);
                return;
            }
            if (parameterType== ApplicationConstants.ParameterType.VendorSpecificContent)
            {
                if (IsHexString(setValue.ToString())==false)
                {
                    RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.IllegalHexStringValue);
                    return;
                }
            }

            // Each parameter maps to a property name qualified with the sub-device, for example
            // GTIN becomes "Bank1:OEMGTIN". Other parameter types are rejected before any lookup.
            switch (parameterType)
            {
                case ApplicationConstants.ParameterType.GTIN:
                    propertyName = subDeviceName + ":" + "OEMGTIN";
                    break;
                case ApplicationConstants.ParameterType.IdentificationNumber:
                    propertyName = subDeviceName + ":" + "OEMIdentification";
                    break;
                case ApplicationConstants.ParameterType.ContentFormatVersion:
                    propertyName = subDeviceName + ":" + "ContentFormatVersion";
                    break;
                case ApplicationConstants.ParameterType.VendorSpecificContent:
                    propertyName = subDeviceName + ":" + "VendorSpecificContent";
                    break;
                default:
                    RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.GeneralApplicationError);
                    return;
            }

            // Both lookups ignore case and use the first ECG description only. A missing property
            // gives ParameterNotSupported.
            subDevice = luminaireProductionDM.ECGDescriptions.ECGDescription[0].SubDevices.SubDevice.FirstOrDefault(o => o.PgmName.Equals(subDeviceName, StringComparison.OrdinalIgnoreCase));
            property = subDevice.Properties.FirstOrDefault(o => o.PgmName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
            if (property == null)
            {
                RaiseWriteParameterStatus(ApplicationConstants.ReturnCode.ParameterNotSupported);
                return;
            }
            
            if (property.HasWriteAccess())
            {
                // Every format entry gets the same value. Vendor content is stored as the raw hex
                // string on each hex-byte entry, while the other parameters go through the
                // sub-device's scaled set-value path by index.
                for (int i = 0; i < property.GetFormatCount(); i++)
                {
                    if (parameterType == ApplicationConstants.ParameterType.VendorSpecificContent)
                    {
                        property.Format.HexBytes[i].SetValue = setValue.ToString();
                    }
                    else
                    {
                        subDevice.SetProperyScaleSetValue(propertyName, i, setValue.ToString());
                    }
                }
            }
            
            RaiseWriteParameterStatus(new ParameterStatusEventArgs(ApplicationConstants.ReturnCode.Success, setValue.ToString()));
        }

        /// <summary>
        /// When turned on with a loaded file that holds no summary data, it asks the report
        /// conversion service to convert one. OnSummaryConversionCompleter later writes the result
        /// into the file. Both failure cases go through OnCriticalError, so they raise
        /// ProgrammingStatusChanged and also use up any pending write callback.
        /// </summary>
        public static void EnableLabelPrinting(bool isEnable)
        {
            isLabelPrintingEnabled = isEnable;
            // If Label printing Activated, convert report if it doesn't exist
            if (isLabelPrintingEnabled && luminaireProductionDM != null && luminaireProductionDM.FilePath != null)
            {
                if (selvolix_decoder.RetrieveSummaryData(luminaireProductionDM.FilePath) == null)
                {
                    // No Summary/Report in production file, convert it
                    if (TunerCloud.IsCloudEnabled)
                    {
                        try
                        {
                            ReportConversionService.Init();
                            ReportConversionService.ReportLoadingComplete += OnSummaryConversionCompleter;
                            ReportConversionService.ConvertReportforDll(luminaireProductionDM.FilePath);
                        }
                        catch
                        {
                            OnCriticalError(ProgrammingErrorsEnum.Unknown, "Could not download report from cloud");
                        }
                    }
                    else // (Not cloud enabled, can not find report)
                    {
                        OnCriticalError(ProgrammingErrorsEnum.Unknown, "Report missing and cloud services disabled");
                    }
                }
            }
        }

        /// <summary>
        /// Checks for a missing name, a missing directory and read-write access, in that order. On
        /// any failure the previous spooling path is kept and the error goes out through
        /// OnCriticalError, not a return value.
        /// </summary>
        public static void SetSpoolingFolderPath(string spoolingFolderName)
        {
            if (String.IsNullOrEmpty(spoolingFolderName))
            {
                OnCriticalError(ProgrammingErrorsEnum.Unknown, "Spooling folder does not exist");
                return;
            }
            DirectoryInfo spoolingFolderDirInfo = new DirectoryInfo(spoolingFolderName);
            if(!spoolingFolderDirInfo.Exists)
            {
                OnCriticalError(ProgrammingErrorsEnum.Unknown, "Spooling folder does not exist");
                return;
            }
            if (!Utils.HasAccess(spoolingFolderDirInfo))
            {
                OnCriticalError(ProgrammingErrorsEnum.Unknown, "User has no RW access for spooling folder");
                return;
            }
            spoolingFolderPath = spoolingFolderName;
        }

        /// <summary>
        /// Stored as given; it is first used when OnSuccess prints labels.
        /// </summary>
        public static void SetLabelDefinitionFile(string labelDefFile)
        {
            labelDefinitionFile = labelDefFile;
        }

        /// <summary>
        /// Runs a separate engine against a simulation interface, so no hardware is touched and the
        /// shared engine and options stay unchanged. The inline handler keeps only the last
        /// critical error code. The simulator's output is returned only when no critical error was
        /// reported; a failed strategy or run gives an empty string, and a missing production file
        /// gives null.
        /// </summary>
        public static string GenerateDaliCommandStreamAsCSV()
        {
            ProgrammingErrorsEnum LastErrorCode = ProgrammingErrorsEnum.None;
            GeneralProgrammingEngine SimulatedProgrammingEngine = new GeneralProgrammingEngine();
            ProgrammingTaskOption options = new ProgrammingTaskOption();

            if (luminaireProductionDM == null)
            {
                RaiseWriteCallBack(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return null;
            }

            DaliSimulationInterface sim = new DaliSimulationInterface();
            options.SelectedPI = sim;
            options.FamilyProgrammingDisabled = true;
            options.SingleProgramming = true;
            options.VerifyProgramming = true;
            SimulatedProgrammingEngine.OnCriticalError += (ProgrammingErrorsEnum code, string str) => LastErrorCode = code; //This implements the event handler inline

            if (SimulatedProgrammingEngine.ProgrammingStrategyFactory(luminaireProductionDM, options))
            {
                SimulatedProgrammingEngine.StartProgramming(luminaireProductionDM, options);
                if (LastErrorCode == ProgrammingErrorsEnum.None)
                {
                    return sim.OutputData;
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Runs ProgramPrivate on the thread pool in non-legacy mode. There is no write callback
        /// and no wait for device detection, so the awaited value is whatever the engine's
        /// StartProgramming returns.
        /// </summary>
        public static async Task<ProgrammingErrorsEnum> ProgramAsync(int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool disableFamilyProgramming = false, bool disablePowerOnCheck = false)
        {
            return await Task.Run(() => ProgramPrivate(null, null, null, disableFamilyProgramming, null, boxProgrammingEcgNumber, antennaPowerSelectedIndex, false, disablePowerOnCheck, ThreadConfig.DisableThread));
        }

        /// <summary>
        /// Same non-legacy path as ProgramAsync but on the caller's thread, so the caller is
        /// blocked for as long as StartProgramming runs.
        /// </summary>
        public static ProgrammingErrorsEnum ProgramBlocking(int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool disableFamilyProgramming = false, bool disablePowerOnCheck = false)
        {
            return ProgramPrivate(null, null, null, disableFamilyProgramming, null, boxProgrammingEcgNumber, antennaPowerSelectedIndex, false, disablePowerOnCheck, ThreadConfig.DisableThread);
        }

        /// <summary>
        /// The event is reset before reading starts so that a signal left over from an earlier
        /// readback cannot release the wait early. Reduced events register only the thread-finished
        /// handler, so this path raises no progress, status or ReadbackFileAvailable events.
        /// WaitOne has no timeout and returns only when OnReadingThreadFinished signals.
        /// </summary>
        public static byte[] EcgReadbackBlocking(Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            CheckReadingDone.Reset();
            DriverInfo driverInfo;
            string luminaireGtin;
            if (EcgReadbackData(piType, piName, Helper.ReadbackType.Complete, true, out driverInfo, out luminaireGtin) != ApplicationConstants.ReturnCode.Success)
            {
                return null;
            }
            CheckReadingDone.WaitOne();
            var readbackData = readbackEngine.GetRawReadbackValues();
            if (readbackData == null)
                return null;
            return EcgReadbackData2osrturFile(readbackData);
        }

        public static async Task<byte[]> EcgReadbackAsync(Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            return await Task.Run(() => EcgReadbackBlocking(piType, piName));
        }

        /// <summary>
        /// Reads a barcode while the call runs, using the reading interface checks. It registers no
        /// readback events and does not set isWorking. An interface that does not support barcodes
        /// gives PI_Not_Supported, and a failed strategy gives ReadFailed. Barcode stays null on
        /// every failure.
        /// </summary>
        public static ApplicationConstants.ReturnCode ReadBarcodesBlocking(out string Barcode, Helper.InterfaceType piType = Helper.InterfaceType.None, string piName = "")
        {
            Barcode = null;
            ProgrammingInterfaceBase selectedPi;
            ApplicationConstants.ReturnCode errorCode = CheckProgrammingInterfaceForReading(piType, piName, out selectedPi);
            if (errorCode != ApplicationConstants.ReturnCode.Success)
            {
                return errorCode;
            }
            if (readbackEngine.ReadingStrategyFactory(selectedPi))
            {
                try
                {
                    readbackEngine.StartBarcodeReading(selectedPi);
                    Barcode = readbackEngine.GetReadBarcode();
                }
                catch (NotSupportedException)
                {
                    return ApplicationConstants.ReturnCode.PI_Not_Supported;
                }
                return ApplicationConstants.ReturnCode.Success;
            }
            return ApplicationConstants.ReturnCode.ReadFailed;
        }

        /// <summary>
        /// Writes the seconds, as text, into format entry 0 of the "EOL-0:HoldOnTime" property of
        /// the loaded description; files without that property give ParameterNotSupported.
        /// </summary>
        public static ApplicationConstants.ReturnCode SetPowerOnDelay(int seconds)
        {
            if (luminaireProductionDM == null)
                return ApplicationConstants.ReturnCode.GeneralApplicationError;

            DaliPropertyData property = luminaireProductionDM.SearchForProperty("EOL-0:HoldOnTime");

            if (property == null)
                return ApplicationConstants.ReturnCode.ParameterNotSupported;

            property.SetScaleSetValue(seconds.ToString(), 0);

            return ApplicationConstants.ReturnCode.Success;
        }

        // * * * * * * Private Implementation * * * * * * //

        private enum ThreadConfig
        {
            /// <summary>
            /// Selects whether ProgramPrivate lets the options keep their threaded setting; every
            /// public programming call passes DisableThread.
            /// </summary>
            UseThread,
            DisableThread
        }

        /// <summary>
        /// CheckProgrammingInterface rejects DALI interfaces whose reported version parses below
        /// this value, returning PI_FWVersionUnsupported.
        /// </summary>
        const float DaliFirmwareVersionMinimum = 2.5f;
        
        /// <summary>
        /// The single shared programming engine; its event subscriptions are replaced on each
        /// successful load, so they last across programming runs.
        /// </summary>
        static GeneralProgrammingEngine PEngine = new GeneralProgrammingEngine();

        static GeneralReadbackEngine readbackEngine = new GeneralReadbackEngine();
        /// <summary>
        /// Signalled by OnDetectedEcgs once the expected devices are seen, and waited on by the
        /// legacy path of ProgramPrivate with the options' maximum wait time.
        /// </summary>
        static AutoResetEvent CheckDetectionEvent = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by OnReadingThreadFinished and waited on, with no timeout, by
        /// EcgReadbackBlocking.
        /// </summary>
        static AutoResetEvent CheckReadingDone = new AutoResetEvent(false);

        /// <summary>
        /// One-shot: RaiseWriteCallBack clears it after the first call, so only the first of a
        /// success or error report reaches the caller.
        /// </summary>
        static WriteCompleteCallback writeCompleteCallback;

        /// <summary>
        /// Set just before an engine starts and cleared by the engines' thread-finished handlers
        /// through Close. QueryDeviceInfo and WriteParameter refuse to run while it is set.
        /// </summary>
        static bool isWorking = false;

        /// <summary>
        /// Null until a file decodes. A missing file or an unreadable container sets it back to
        /// null, but a failed compatibility or version check returns an error while leaving the
        /// decoded description in place.
        /// </summary>
        static LuminaireDescriptionData luminaireProductionDM;
        static ProgrammingTaskOption currentOptions;
        static ResultsDB ProgrammedEcgDB;
        /// <summary>
        /// Gathers every programmed ECG since the library was loaded, across production files.
        /// OnSuccess prints labels from this store, while ProgrammedEcgDB holds only the current
        /// file's results.
        /// </summary>
        static ResultsDB ProgrammedEcgsInCurrentDllSession = new ResultsDB();
        static string luminaireImage = string.Empty;

        static bool isLabelPrintingEnabled = false;
        static string spoolingFolderPath = "";
        static string labelDefinitionFile = "";

        /// <summary>
        /// Both default to on: cloud use and writing results back into the production file stay
        /// active unless the host turns them off.
        /// </summary>
        static bool isCloudEnabled = true;
        static bool updateResultsToProductionFile = true;

        static bool forceDisableFamilyProgramming = false;

        /// <summary>
        /// The shared core of every programming entry point. In legacy mode the callback is kept
        /// and the call waits only for device detection; otherwise the engine's own result is
        /// returned. Nullable arguments mean "use the file's setting" when null. It needs a loaded
        /// file, options and a selected interface, and reports each early failure through the
        /// callback and an error code.
        /// </summary>
        static ProgrammingErrorsEnum ProgramPrivate(string masterKey, bool? verifyProgramming, bool? enableSingleProgramming, bool? disableFamilyProgramming, WriteCompleteCallback callback, int boxProgrammingEcgNumber = 0, int antennaPowerSelectedIndex = 0, bool legacyBehaviour = true, bool disablePowerOnCheck = false, ThreadConfig disableThread = ThreadConfig.UseThread)
        {
            if (legacyBehaviour)
                writeCompleteCallback = callback;
            else
                writeCompleteCallback = null;

            if ((luminaireProductionDM == null) || (currentOptions == null))
            {
                RaiseWriteCallBack(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return ProgrammingErrorsEnum.Unknown;
            }

            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.None)
            {
                RaiseWriteCallBack(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return ProgrammingErrorsEnum.Unknown;
            }

            currentOptions.ProgramAs = ProgrammingRoleEnum.apply;
            currentOptions.DisablePowerOnCheck = disablePowerOnCheck;
            // An explicit master key wins over the file's rework key, and either one turns on
            // unlocking; "0x1A2B" is stored as "1A2B". Without either, the unlock settings keep
            // their values from earlier runs.
            if (!String.IsNullOrEmpty(masterKey))
            {
                currentOptions.UnlockKey = masterKey.Replace("0x", "");
                currentOptions.UnlockEcg = true;
            }
            else if (luminaireProductionDM.MetaData.Rework.selected)
            {
                currentOptions.UnlockKey = luminaireProductionDM.GetLuminaireReworkKeyHex();
                currentOptions.UnlockEcg = true;
            }

            if (verifyProgramming != null)
            {
                currentOptions.VerifyProgramming = verifyProgramming.GetValueOrDefault();
            }
            else
            {
                currentOptions.VerifyProgramming = luminaireProductionDM.MetaData.VerifyParameters;
            }

            if (enableSingleProgramming != null)
            {
                currentOptions.IsEnableSingleProgramming = enableSingleProgramming.GetValueOrDefault();
            }

            // Family programming is decided in this order: explicit argument, then the forced
            // global disable, then the inverse of the file's FamilyProgramming flag.
            if (disableFamilyProgramming != null)
            {
                currentOptions.FamilyProgrammingDisabled = disableFamilyProgramming.GetValueOrDefault();
            }
            else if (forceDisableFamilyProgramming)
            {
                currentOptions.FamilyProgrammingDisabled = true;
            }
            else
            {
                currentOptions.FamilyProgrammingDisabled = !luminaireProductionDM.MetaData.FamilyProgramming;
            }

            // A box count above zero needs an interface that supports box programming.
            // OnDetectedEcgs then signals detection only when exactly this many devices are seen.
            // A count of zero leaves the box settings from earlier runs unchanged.
            if (boxProgrammingEcgNumber > 0)
            {
                if (currentOptions.SelectedPI.BoxProgrammingEnabled == false)
                {
                    RaiseWriteCallBack(ApplicationConstants.ReturnCode.PI_WrongTypeFound);
                    return ProgrammingErrorsEnum.BoxProgrammingNotSupportedByPI;
                }

                currentOptions.BoxProgrammingEnabled = true;
                currentOptions.BoxProgrammingEcgNumber = boxProgrammingEcgNumber;
            }

            // The antenna power index is cast to a byte and applied only for the two ISCLR100
            // reader types. Other readers keep the earlier value, which is 0 after a fresh load.
            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.PHFEIG)
            {
                uint piReaderType = ((NfcSelretecInterface)currentOptions.SelectedPI).ReaderType;
                if ((piReaderType == (uint)RentaVik.ProgrammingCommon.ReaderType.ISCLR100) ||
                    (piReaderType == (uint)RentaVik.ProgrammingCommon.ReaderType.ISCLR100v2))
                {
                    currentOptions.AntennaPower = (byte)antennaPowerSelectedIndex;
                }
            }
            currentOptions.UseThread = legacyBehaviour;
            // PHFEIG interfaces get a 20000 ms device wait and all others 5000 ms. This is the
            // timeout for the detection wait in the legacy path.
            if (currentOptions.SelectedPI.Type == ProgrammingInterfaceType.PHFEIG)
            {
                currentOptions.MaxEcgWaitTime_ms = 20000;
            }
            else
            {
                currentOptions.MaxEcgWaitTime_ms = 5000;
            }
            if (PEngine.ProgrammingStrategyFactory(luminaireProductionDM, currentOptions))
            {
                // InitFamilyProgramming sets the family programming engine after the strategy
                // factory has run. It keeps the value chosen just above, and the forced global flag
                // also disables it.
                InitFamilyProgramming();

                // The DisableThread choice runs after the strategy factory, so the factory saw
                // UseThread equal to the legacy flag, but StartProgramming sees false.
                if (disableThread == ThreadConfig.DisableThread)
                {
                    currentOptions.UseThread = false;
                }

                // The detection event is reset before starting so that a detection left from an
                // earlier run cannot count. isWorking is set before StartProgramming so the
                // finished handler, firing during or after the start, clears it. A signal within
                // the wait time gives WriteStatusBeingDisplayed, since the final result comes
                // through the callback; otherwise the no-ECG timeout is returned.
                if (legacyBehaviour)
                {
                    CheckDetectionEvent.Reset();
                    isWorking = true;
                    PEngine.StartProgramming(luminaireProductionDM, currentOptions);
                    if (CheckDetectionEvent.WaitOne(currentOptions.MaxEcgWaitTime_ms))
                    {
                        return ProgrammingErrorsEnum.WriteStatusBeingDisplayed;
                    }
                    else
                    {
                        return ProgrammingErrorsEnum.CommunicationTimeout_NoECGConnected;
                    }
                }
                else
                {
                    isWorking = true;
                    return PEngine.StartProgramming(luminaireProductionDM, currentOptions);
                }
            }
            else
            {
                RaiseWriteCallBack(ApplicationConstants.ReturnCode.GeneralApplicationError);
                return ProgrammingErrorsEnum.Unknown;
            }
        }

        /// <summary>
        /// Makes the flag and the engine agree: when disabled, locally or by force, the engine is
        /// cleared and the flag forced true; when enabled, a new cloud family engine is created for
        /// each run.
        /// </summary>
        static void InitFamilyProgramming()
        {
            if (forceDisableFamilyProgramming || currentOptions.FamilyProgrammingDisabled)
            {
                currentOptions.FamilyProgrammingDisabled = true;
                currentOptions.FamilyProgrammingEngine = null;
                return;
            }
            currentOptions.FamilyProgrammingDisabled = false;
            currentOptions.FamilyProgrammingEngine = new FamilyProgrammingCloud();
        }

        /// <summary>
        /// The extension must contain "OSRTUP", ignoring case, so ".osrtup" passes while ".xml" or
        /// a name with no extension is rejected with ParamFile_Invalid. The file is decoded in two
        /// steps, container then XML, and FilePath is set before validation so later writes find
        /// the file. OldVersion gives ParamFile_OldVersion, MustUpdate gives ParamFile_Invalid, and
        /// any other result is Success.
        /// </summary>
        private static ApplicationConstants.ReturnCode LoadConfiguration(string path)
        {
            if (File.Exists(path))
            {
                string extension = Path.GetExtension(path);
                if ((extension!=null)&&(!extension.ToUpper().Contains("OSRTUP")))
                {
                    return ApplicationConstants.ReturnCode.ParamFile_Invalid;
                }
                string productionFile = selvolix_decoder.Retrieve_luminaire_configuration(path);
                if (productionFile == null)
                {
                    luminaireProductionDM = null;
                    return ApplicationConstants.ReturnCode.ParamFile_Invalid;
                }
                luminaireProductionDM = xml_serial_importer.decode_luminaire_configuration(productionFile);
                if (luminaireProductionDM != null)
                {
                    luminaireProductionDM.FilePath = path;
                    if (!luminaireProductionDM.AreEcgCompatible())
                    {
                        return ApplicationConstants.ReturnCode.ParamFile_Invalid;
                    }
                    switch (luminaireProductionDM.IsVersionValid())
                    {
                        case XmlVersionResult.OldVersion:
                            return ApplicationConstants.ReturnCode.ParamFile_OldVersion;
                        case XmlVersionResult.MustUpdate:
                            return ApplicationConstants.ReturnCode.ParamFile_Invalid;
                        default:
                            return ApplicationConstants.ReturnCode.Success;
                    }
                }
                else
                    return ApplicationConstants.ReturnCode.ParamFile_Invalid;
            }
            else
            {
                luminaireProductionDM = null;
                return ApplicationConstants.ReturnCode.ParamFile_NotReadable;
            }
        }

        /// <summary>
        /// Matches a found interface's hardware type against the first ECG's programming interface
        /// names by substring. DALI accepts any entry containing "DALI", so "DALI2" also matches;
        /// PHFEIG needs "NFC" and OSRTSER needs "OSR-SER". Any other hardware type is treated as
        /// incompatible.
        /// </summary>
        static bool CompareInterfaceType(ProgrammingInterfaceType type, List<string> interfaceType)
        {
            var eCG = luminaireProductionDM.ECGDescriptions.ECGDescription[0];
            switch (type)
            {
                case ProgrammingInterfaceType.DALI:
                    {
                        if (eCG.GetProgrammingInterfaceList().FirstOrDefault(x => x.Contains(ApplicationConstants.ProgInterfaceType.DALI.ToString())) != null)
                        {
                            return true;
                        }
                        break;
                    }
                case ProgrammingInterfaceType.PHFEIG:
                    {
                        if (eCG.GetProgrammingInterfaceList().FirstOrDefault(x => x.Contains(ApplicationConstants.ProgInterfaceType.NFC.ToString())) != null)
                        {
                            return true;
                        }
                        break;
                    }
                case ProgrammingInterfaceType.OSRTSER:
                    {
                        if (eCG.GetProgrammingInterfaceList().FirstOrDefault(x => x.Contains("OSR-SER")) != null)
                        {
                            return true;
                        }
                        break;
                    }
            }
            return false;
        }

        /// <summary>
        /// Address-based types such as NFC_Com, NFC_Ip, the two PRG_MUL2 programmers and OSRSER are
        /// detected directly and return without a full scan. Everything else goes through a full
        /// scan, filtered by compatibility with the loaded file and then picked by ID. Every
        /// failure sets the out value to null.
        /// </summary>
        static ApplicationConstants.ReturnCode CheckProgrammingInterface(Helper.InterfaceType selectedInterfaceType, string piName, out ProgrammingInterfaceBase selectedPi)
        {
            ProgrammingInterfaceBase result = new UnknownInterface();

            uint portNum;
            uint readerID = 0;
            bool testEnvironment = false;

            int gtin;

            // For NFC the name is a hex reader number with an optional "0x", so "0x1F" gives 31.
            // An empty name leaves readerID at 0, and text that does not parse is an error.
            if (selectedInterfaceType == Helper.InterfaceType.NFC)
            {
                if (!String.IsNullOrEmpty(piName) && !uint.TryParse(piName.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out readerID))
                {
                    selectedPi = null;
                    return ApplicationConstants.ReturnCode.GeneralApplicationError;
                }
            }

            // NFC_Com takes a decimal reader number. If the reader is not detected, the method
            // falls through to the full scan, where this type matches no interface and ends in
            // PI_NoneFound.
            if (selectedInterfaceType == Helper.InterfaceType.NFC_Com)
            {
                if (!String.IsNullOrEmpty(piName))
                {
                    if (!uint.TryParse(piName, out readerID))
                    {
                        selectedPi = null;
                        return ApplicationConstants.ReturnCode.GeneralApplicationError;
                    }
                    string readerType;
                    uint hwVersion;
                    string swVersion;
                    if (CommonHw.InterfacesScan.DetectComSelretecReader(readerID, out readerType, out hwVersion, out swVersion))
                    {
                        selectedPi = new NfcSelretecInterface(ReaderPortType.COM, readerID, "SELRETEC Reader", hwVersion, swVersion);
                        return ApplicationConstants.ReturnCode.Success;
                    }
                }
            }

            // A name without a colon is treated as a host and given port 10001. An unparsable part
            // becomes "---", which fails the IP parse. If the network check fails, the next block
            // still returns an unchecked interface built from the raw name.
            if (selectedInterfaceType == Helper.InterfaceType.NFC_Ip)
            {
                if (!String.IsNullOrEmpty(piName))
                {
                    string ip, port;
                    if (piName.Contains(":"))
                    {
                        try
                        {
                            ip = piName.Split(':')[0].Trim();
                            port = piName.Split(':')[1].Trim();
                        }
                        catch
                        {
                            ip = "---";
                            port = "---";
                        }
                    }
                    else
                    {
                        ip = piName.Trim();
                        port = "10001";
                    }
                    IPAddress ipAddress;
                    int portAddress;
                    if (IPAddress.TryParse(ip, out ipAddress) && Int32.TryParse(port, out portAddress))
                    {
                        string readerType;
                        uint hwVersion;
                        string swVersion;
                        if (CommonHw.InterfacesScan.CheckTpcNfcReader((ip + ":" + port).ToString(), out readerType, out hwVersion, out swVersion))
                        {
                            selectedPi = new NfcSelretecInterface(ReaderPortType.TCP, ip + ":" + port, "SELRETEC Reader", hwVersion, swVersion);
                            return ApplicationConstants.ReturnCode.Success;
                        }
                    }
                }
            }

            if ((selectedInterfaceType == Helper.InterfaceType.NFC_Ip) && !String.IsNullOrEmpty(piName))
            {
                selectedPi = new NfcSelretecInterface(ReaderPortType.MagicDALI_Wifi, piName, "SELRETEC Reader", 0, "0.0");
                return ApplicationConstants.ReturnCode.Success;
            }

            // The port may be given as "COM3" or just "3", because "COM" is stripped before
            // parsing. If nothing is detected on that port the result is PI_NoneFound without a
            // scan. A name that does not parse skips this block and goes on to the full scan.
            if ((selectedInterfaceType == Helper.InterfaceType.PRG_MUL2_1to10) && UInt32.TryParse(piName.Replace("COM", ""), out portNum))
            {
                int gtinInt;
                if (CommonHw.InterfacesScan.DetectCalvarixProgrammer(portNum, out gtinInt))
                {
                    selectedPi = new CalvarixProgrammer110V("COM"+portNum, gtinInt.ToString(), "-");
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    selectedPi = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }

            if ((selectedInterfaceType == Helper.InterfaceType.PRG_MUL2_Dali) && UInt32.TryParse(piName.Replace("COM", ""), out portNum))
            {
                int gtinInt;

                if (CommonHw.InterfacesScan.DetectCalvarixProgrammer(portNum, out gtinInt))
                {
                    selectedPi = new CalvarixProgrammerDali("COM" + portNum, gtinInt.ToString(), "-");
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    selectedPi = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }



            if ((selectedInterfaceType == Helper.InterfaceType.OSRSER) && UInt32.TryParse(piName.Replace("COM", ""), out portNum))
            {
                if (CommonHw.InterfacesScan.DetectOtProgrammer(portNum, out gtin))
                {
                    selectedPi = new OtProgrammerInterface("COM" + portNum, gtin.ToString());
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    selectedPi = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }

            // A file named TestEnvironment.txt in the working directory switches the scan to also
            // include test-environment interfaces.
            if (File.Exists("TestEnvironment.txt"))
            {
                testEnvironment = true;
            }
            List<ProgrammingInterfaceBase> piList = CommonHw.InterfacesScan.scanEverything(testEnvironment ? InterfaceScanType.ScanProductionAndTestEnvironment : InterfaceScanType.ScanAll);

            if (piList.Count == 0)
            {
                selectedPi = null;
                return  ApplicationConstants.ReturnCode.PI_NoneFound;
            }

            IEnumerable<ProgrammingInterfaceBase> checkinterfacepi;
            // Only interfaces compatible with the loaded file's first ECG stay in the list. If
            // none are compatible the result is PI_WrongTypeFound, which tells the caller that
            // hardware was found but not of a usable kind.
            checkinterfacepi = (piList.Where(x => CompareInterfaceType(x.Type, luminaireProductionDM.ECGDescriptions.ECGDescription[0].GetProgrammingInterfaceList())==true));
            ProgrammingInterfaceBase[] checkpi = checkinterfacepi as ProgrammingInterfaceBase[] ?? checkinterfacepi.ToArray();
            if (checkpi.Count() > 0)
            {
                // ListGenerator cannot name an interface, so it succeeds only when exactly one
                // compatible interface exists, and more than one gives PI_TooManyFound.
                if (selectedInterfaceType == Helper.InterfaceType.ListGenerator)
                {
                    if (checkpi.Count() == 1)
                    {
                        result = checkpi[0];
                    }
                    else
                    {
                        selectedPi = null;
                        return ApplicationConstants.ReturnCode.PI_TooManyFound;
                    }
                }
                else
                {
                    // NFC matches the reader number re-formatted as decimal, so "0x1F" matches ID
                    // "31". DALI and OSRSER compare the given name with the ID exactly. The first
                    // match wins.
                    for (int i = 0; i < checkpi.Count(); i++)
                    {
                        if ((selectedInterfaceType == Helper.InterfaceType.NFC) && (checkpi[i].Type == ProgrammingInterfaceType.PHFEIG) && (checkpi[i].ID == readerID.ToString()))
                        {
                            result = checkpi[i];
                            break;
                        }
                        else if ((selectedInterfaceType == Helper.InterfaceType.DALI) && (checkpi[i].Type == ProgrammingInterfaceType.DALI) && (checkpi[i].ID == piName))
                        {
                            result = checkpi[i];
                            break;
                        }
                        else if ((selectedInterfaceType == Helper.InterfaceType.OSRSER) && (checkpi[i].Type == ProgrammingInterfaceType.OSRTSER) && (checkpi[i].ID == piName))
                        {
                            result = checkpi[i];
                            break;
                        }

                    }

                    // If nothing matched, result is still the initial UnknownInterface, and the
                    // None type check turns that into PI_NoneFound.
                    if (result.Type == ProgrammingInterfaceType.None)
                    {
                        selectedPi = null;
                        return ApplicationConstants.ReturnCode.PI_NoneFound;
                    }
                }
            }
            else
            {
                selectedPi = null;
                return ApplicationConstants.ReturnCode.PI_WrongTypeFound;
            }

            if ((result.Type == ProgrammingInterfaceType.DALI) && (float.Parse(result.Version) < DaliFirmwareVersionMinimum))
            {
                selectedPi = null;
                return ApplicationConstants.ReturnCode.PI_FWVersionUnsupported;
            }

            selectedPi = result;
            return ApplicationConstants.ReturnCode.Success;
        }

        /// <summary>
        /// Follows the same direct-detection rules as CheckProgrammingInterface, but does not look
        /// at any loaded file. The fallback scan is tried up to twice with a 300 ms pause between
        /// tries, and the last failure code is returned if both fail.
        /// </summary>
        static ApplicationConstants.ReturnCode CheckProgrammingInterfaceForReading(Helper.InterfaceType selectedInterfaceType, string piName, out ProgrammingInterfaceBase readbackPI)
        {
            bool testEnvironment = false;
            uint readerID = 0;
            if (selectedInterfaceType == Helper.InterfaceType.NFC)
            {
                if (!String.IsNullOrEmpty(piName))
                {
                    if (!uint.TryParse(piName.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out readerID))
                    {
                        Utils.ConsoleOut(">>> Cannot parse the ReaderID Serial");
                        readbackPI = null;
                        return ApplicationConstants.ReturnCode.GeneralApplicationError;
                    }
                }
            }

            if (selectedInterfaceType == Helper.InterfaceType.NFC_Com)
            {
                if (!String.IsNullOrEmpty(piName))
                {
                    if (!uint.TryParse(piName, out readerID))
                    {
                        Utils.ConsoleOut(">>> Cannot parse the ReaderID Com");
                        readbackPI = null;
                        return ApplicationConstants.ReturnCode.GeneralApplicationError;
                    }
                    string readerType;
                    uint hwVersion;
                    string swVersion;
                    if (CommonHw.InterfacesScan.DetectComSelretecReader(readerID, out readerType, out hwVersion, out swVersion))
                    {
                        readbackPI = new NfcSelretecInterface(ReaderPortType.COM, readerID, "SELRETEC Reader", hwVersion, swVersion);
                        return ApplicationConstants.ReturnCode.Success;
                    }
                }
            }

            if (selectedInterfaceType == Helper.InterfaceType.NFC_Ip)
            {
                if (!String.IsNullOrEmpty(piName))
                {
                    string ip, port;
                    if (piName.Contains(":"))
                    {
                        try
                        {
                            ip = piName.Split(':')[0].Trim();
                            port = piName.Split(':')[1].Trim();
                        }
                        catch
                        {
                            ip = "---";
                            port = "---";
                        }
                    }
                    else
                    {
                        ip = piName.Trim();
                        port = "10001";
                    }
                    IPAddress ipAddress;
                    int portAddress;
                    if (IPAddress.TryParse(ip, out ipAddress) && Int32.TryParse(port, out portAddress))
                    {
                        string readerType;
                        uint hwVersion;
                        string swVersion;
                        if (CommonHw.InterfacesScan.CheckTpcNfcReader((ip + ":" + port).ToString(), out readerType, out hwVersion, out swVersion))
                        {
                            readbackPI = new NfcSelretecInterface(ReaderPortType.TCP, ip + ":" + port, "SELRETEC Reader", hwVersion, swVersion);
                            return ApplicationConstants.ReturnCode.Success;
                        }
                    }
                }
            }

            if ((selectedInterfaceType == Helper.InterfaceType.NFC_Ip) && !String.IsNullOrEmpty(piName))
            {
                readbackPI = new NfcSelretecInterface(ReaderPortType.MagicDALI_Wifi, piName, "SELRETEC Reader", 0, "0.0");
                return ApplicationConstants.ReturnCode.Success;
            }


            if ((selectedInterfaceType == Helper.InterfaceType.OSRSER) && UInt32.TryParse(piName.Replace("COM", ""), out UInt32 portNum))
            {
                int gtin;
                if (CommonHw.InterfacesScan.DetectOtProgrammer(portNum, out gtin))
                {
                    readbackPI = new OtProgrammerInterface("COM" + portNum, gtin.ToString());
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    readbackPI = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }

            if ((selectedInterfaceType == Helper.InterfaceType.PRG_MUL2_1to10) && UInt32.TryParse(piName.Replace("COM", ""), out UInt32 foundportnumber))
            {
                if (CommonHw.InterfacesScan.DetectCalvarixProgrammer(foundportnumber, out int gtin))
                {
                    readbackPI = new CalvarixProgrammer110V("COM" + foundportnumber, gtin.ToString(), "-");
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    readbackPI = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }

            if ((selectedInterfaceType == Helper.InterfaceType.PRG_MUL2_Dali) && UInt32.TryParse(piName.Replace("COM", ""), out UInt32 foundportnumberdali))
            {

                if (CommonHw.InterfacesScan.DetectCalvarixProgrammer(foundportnumberdali, out int gtin))
                {
                    readbackPI = new CalvarixProgrammerDali("COM" + foundportnumberdali, gtin.ToString(), "-");
                    return ApplicationConstants.ReturnCode.Success;
                }
                else
                {
                    readbackPI = null;
                    return ApplicationConstants.ReturnCode.PI_NoneFound;
                }
            }

            if (File.Exists("TestEnvironment.txt"))
            {
                testEnvironment = true;
            }

            var ret = ApplicationConstants.ReturnCode.Success;
            int repetitions = 0;
            const int maxRepetitions = 2;
            readbackPI = null;
            while (repetitions < maxRepetitions)
            {
                repetitions++;
                List<ProgrammingInterfaceBase> piList = CommonHw.InterfacesScan.scanEverything(testEnvironment ? InterfaceScanType.ScanAllinTestmode : InterfaceScanType.ScanAllButList);

                if (piList.Count == 0)
                {
                    Utils.ConsoleOut(">>> Zero PI found");
                    readbackPI = null;
                    ret = ApplicationConstants.ReturnCode.PI_NoneFound;
                    Thread.Sleep(300);
                    continue;
                }

                // Here ListGenerator accepts the single interface found without any file
                // compatibility check, and more than one gives PI_TooManyFound.
                if (selectedInterfaceType == Helper.InterfaceType.ListGenerator)
                {
                    if (piList.Count > 1)
                    {
                        readbackPI = null;
                        return ApplicationConstants.ReturnCode.PI_TooManyFound;
                    }
                    else
                    {
                        readbackPI = piList[0];
                        return ApplicationConstants.ReturnCode.Success;
                    }
                }
                else
                {
                    // The scan result must match the requested type and either the given name or
                    // the decimal reader number. The first such interface is taken.
                    IEnumerable<ProgrammingInterfaceBase> checkinterfacepi;
                    checkinterfacepi = (piList.Where(
                        x => CompareInterfaceTypes(x.Type, selectedInterfaceType) &&
                        (x.ID == piName || x.ID == readerID.ToString())));
                    ProgrammingInterfaceBase[] checkpi = checkinterfacepi as ProgrammingInterfaceBase[] ?? checkinterfacepi.ToArray();
                    if (checkpi.Count() == 0)
                    {
                        Utils.ConsoleOut(">>> Specified PI not found");
                        readbackPI = null;
                        ret = ApplicationConstants.ReturnCode.PI_NoneFound;
                        Thread.Sleep(300);
                        continue;
                    }

                    readbackPI = checkpi[0];
                    return ApplicationConstants.ReturnCode.Success;
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps the caller's requested type to the hardware type for the three directly scanned
        /// kinds. Every other pair, including NFC_Com and NFC_Ip, does not match.
        /// </summary>
        private static bool CompareInterfaceTypes(ProgrammingInterfaceType type, Helper.InterfaceType interfaceType)
        {
            if ((type == ProgrammingInterfaceType.DALI) && (interfaceType == Helper.InterfaceType.DALI))
            {
                return true;
            }
            else if ((type == ProgrammingInterfaceType.PHFEIG) && (interfaceType == Helper.InterfaceType.NFC))
            {
                return true;
            }
            else if ((type == ProgrammingInterfaceType.OSRTSER) && (interfaceType == Helper.InterfaceType.OSRSER))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a reading interface, builds a reading strategy, wires readback events and sets
        /// isWorking. Then it either starts a full background read or reads driver info or the
        /// luminaire GTIN while the call runs. Success for a full read means only that reading
        /// started.
        /// </summary>
        static ApplicationConstants.ReturnCode EcgReadbackData(Helper.InterfaceType piType, string piName, Helper.ReadbackType readbackType, bool reducedEvents, out DriverInfo driverInfo, out string luminaireGtin)
        {
            driverInfo = null;
            luminaireGtin = null;

            ProgrammingInterfaceBase readbackPI;
            ApplicationConstants.ReturnCode errorCode = CheckProgrammingInterfaceForReading(piType, piName, out readbackPI);
            if (errorCode != ApplicationConstants.ReturnCode.Success)
            {
                return errorCode;
            }

            if (readbackEngine.ReadingStrategyFactory(readbackPI))
            {
                RegisterForReadbackEvents(reducedEvents);
                isWorking = true;

                switch (readbackType)
                {
                    case Helper.ReadbackType.Complete:
                        readbackEngine.StartReading(255, false, true);
                        break;
                    case Helper.ReadbackType.DriverInfo:
                        EcgIdentificationData driverInfoData = readbackEngine.ReadDriverInfo();
                        if (driverInfoData != null)
                        {
                            // OSRTSER interfaces, and devices that report a non-zero model ID, get
                            // driver info built from the model ID alone. All others get GTIN,
                            // firmware major, hardware major and serial number.
                            if ((readbackPI.Type == ProgrammingInterfaceType.OSRTSER) || (driverInfoData.ModelID != 0))
                            {
                                driverInfo = new DriverInfo(driverInfoData.ModelID.ToString());
                            }
                            else
                            { 
                            driverInfo = new DriverInfo(driverInfoData.GTIN.ToString(), driverInfoData.FwMajor.ToString(), driverInfoData.HwMajor.ToString(), driverInfoData.SerialNumber);
                        }
                        }
                        else
                        {
                            return ApplicationConstants.ReturnCode.GeneralApplicationError;
                        }
                        break;
                    case Helper.ReadbackType.LuminaireGTIN:
                        luminaireGtin = readbackEngine.ReadLuminaireGtin();
                        if (String.IsNullOrEmpty(luminaireGtin))
                        {
                            return ApplicationConstants.ReturnCode.GeneralApplicationError;
                        }
                        break;
                }
            }
            else
            {
                return ApplicationConstants.ReturnCode.GeneralApplicationError;
            }
            return ApplicationConstants.ReturnCode.Success;
        }

        /// <summary>
        /// The defaults for each fresh load. Box programming starts off with a count of 1, and
        /// ProgramPrivate turns it on only for counts above zero; UseThread is later overridden per
        /// call.
        /// </summary>
        static void InitProgrammingTaskOptions(out ProgrammingTaskOption options)
        {
            options = new ProgrammingTaskOption();
            options.BoxProgrammingEnabled = false;
            options.BoxProgrammingAuto = false;
            options.BoxProgrammingEcgNumber = 1;
            options.VerifyProgramming = true;
            options.FamilyProgrammingDisabled = false;
            options.SelectedPI = new UnknownInterface();
            options.UseThread = true; //Default, but not fixed.
            options.UnlockEcg = false;
            options.ProgramAs = ProgrammingRoleEnum.apply;
            options.UnlockKey = null;
            options.SingleProgramming = true;
            options.AntennaPower = 0x00;
        }

        /// <summary>
        /// Progress, status, critical errors, device detection, success, finished and serial
        /// batches from the programming engine are routed to the public events, the write callback,
        /// the detection wait and the results upload. The expected-ECG and programming-start
        /// handlers are wired but do nothing.
        /// </summary>
        static void RegisterForProgrammingEvents()
        {
            // Deregister first because it could already be done before
            PEngine.OnEcgProgrammingStarted -= OnProgrammingStart;
            PEngine.OnProgressUpdated -= OnProgressChange;
            PEngine.OnCriticalError -= OnCriticalError;
            PEngine.OnProgrammingThreadFinished -= OnThreadCompleted;
            PEngine.OnExpectedEcgUpdated -= OnExpectedEcgs;
            PEngine.OnDetectedEcgUpdated -= OnDetectedEcgs;
            PEngine.OnCurrentStatusUpdated -= UpdateProgrammingStatus;
            PEngine.OnProgrammingSuccessful -= OnSuccess;
            PEngine.OnProgrammedSerialsUpdate -= UploadSerialsToCloud;

            PEngine.OnEcgProgrammingStarted += OnProgrammingStart;
            PEngine.OnProgressUpdated += OnProgressChange;
            PEngine.OnCriticalError += OnCriticalError;
            PEngine.OnProgrammingThreadFinished += OnThreadCompleted;
            PEngine.OnExpectedEcgUpdated += OnExpectedEcgs;
            PEngine.OnDetectedEcgUpdated += OnDetectedEcgs;
            PEngine.OnCurrentStatusUpdated += UpdateProgrammingStatus;
            PEngine.OnProgrammingSuccessful += OnSuccess;
            PEngine.OnProgrammedSerialsUpdate += UploadSerialsToCloud;
        }

        private static void PEngine_OnLog(object sender, LogEventArgs e)
        {
            Utils.ConsoleOut("*** " + e.Source + " -> " + e.Message);
        }


        /// <summary>
        /// In reduced mode only the thread-finished handler is attached. Because every handler is
        /// removed first, a blocking readback also drops the progress, error, status and success
        /// handlers left by an earlier full readback.
        /// </summary>
        static void RegisterForReadbackEvents(bool reduced)
        {
            // Deregister first because it could already be done before
            readbackEngine.OnReadingThreadFinished -= OnReadingThreadFinished;
            readbackEngine.OnReadProgressUpdate -= OnProgressChange;
            readbackEngine.OnReadingCriticalError -= OnCriticalError;
            readbackEngine.OnReadingStatusUpdate -= UpdateReadingStatus;
            readbackEngine.OnReadingSuccessful -= OnReadingSuccessful;

            readbackEngine.OnReadingThreadFinished += OnReadingThreadFinished;
            if (!reduced)
            {
                readbackEngine.OnReadProgressUpdate += OnProgressChange;
                readbackEngine.OnReadingCriticalError += OnCriticalError;
                readbackEngine.OnReadingStatusUpdate += UpdateReadingStatus;
                readbackEngine.OnReadingSuccessful += OnReadingSuccessful;
            }
        }

        /// <summary>
        /// If any ECG in the batch failed, every ECG in it gets the first failure's code, so [Ok,
        /// X, Ok] becomes [X, X, X]. The batch then goes into the session store and, when enabled,
        /// into the per-file store, which is encrypted and saved into the production file as
        /// LuminaireResults.xml. Each ECG is then uploaded one by one.
        /// </summary>
        private static void UploadSerialsToCloud(List<ProgrammedEcgData> ecgResultsList)
        {
            if (ecgResultsList.Any(o => o.PassFailCode != ProgrammingResultCode.Ok))
            {
                var pfCode = ecgResultsList.Where(o => o.PassFailCode != ProgrammingResultCode.Ok);
                ecgResultsList.ForEach(o => o.PassFailCode = pfCode.First().PassFailCode);
            }

            ProgrammedEcgsInCurrentDllSession.AddBallasts(ecgResultsList);
            if (updateResultsToProductionFile)
            {
                ProgrammedEcgDB.AddBallasts(ecgResultsList);
                var results = ProgrammedEcgDB.GetLuminaireResultsStructure(currentOptions?.SelectedPI?.TypeString ?? "");
                var content = selvolix_decoder.EncryptText(xml_serial_importer.EncodeLuminaireResultXml(results));
                selvolix_decoder.UpdateFileInSelvolix(results.FilePath, "LuminaireResults.xml", content);
            }

            foreach (ProgrammedEcgData ecgResult in ecgResultsList)
            {
                TunerCloud.UploadProgrammingResult(ecgResult);
            }
        }

        static void OnProgrammingStart()
        {
        }

        /// <summary>
        /// Shared by the programming and readback engines, so ProgressChanged reports whichever
        /// operation is running.
        /// </summary>
        static void OnProgressChange(int progress)
        {
            EventHandler<ValueEventArgs> handler = ProgressChanged;
            if (handler != null) handler(null, new ValueEventArgs(progress));
        }

        /// <summary>
        /// A direct numeric cast with no mapping table, so an engine error code reaches the caller
        /// as the return code with the same numeric value.
        /// </summary>
        static ApplicationConstants.ReturnCode ProgrammingError2DLLReturnCode(ProgrammingErrorsEnum code)
        {
            return (ApplicationConstants.ReturnCode)code;
        }

        /// <summary>
        /// Used by both engines and by the label and spooling setup calls, so a critical error
        /// raises the status event and also uses up any pending write callback.
        /// </summary>
        static void OnCriticalError(ProgrammingErrorsEnum code, string str)
        {
            ApplicationConstants.ReturnCode result = ProgrammingError2DLLReturnCode(code);
            RaiseProgrammingStatusChanged(result);
            RaiseWriteCallBack(result);
        }

        /// <summary>
        /// Labels are written for every ECG programmed in this session, not only the latest batch,
        /// after the old label CSV files in the spooling folder are cleared. copyCount counts up by
        /// one per label. Success is reported through the callback whatever happens with the
        /// labels.
        /// </summary>
        static void OnSuccess()
        {
            if (isLabelPrintingEnabled)
            {
                try
                {
                    var summaryData = SummaryDataContainer.DecodeReportData(selvolix_decoder.RetrieveSummaryData(luminaireProductionDM.FilePath));
                    LabelPrinter.CleanLabelCsvFiles(PrinterTypeEnum.LabelIstCSV, spoolingFolderPath);
                    int copyCount = 0;
                    foreach (var ecgResult in ProgrammedEcgsInCurrentDllSession.GetDatabase())
                        LabelPrinter.PrintLabelDataToCsvFile(summaryData, ecgResult, luminaireProductionDM, PrinterTypeEnum.LabelIstCSV, spoolingFolderPath, labelDefinitionFile, "", copyCount++);
                }
                catch { } // If there is a problem with label printing no more retry
            }
            RaiseWriteCallBack(ApplicationConstants.ReturnCode.Success);
        }
              
        /// <summary>
        /// Runs when the programming thread finishes, whether it succeeded or not, and only clears
        /// the busy flag.
        /// </summary>
        static void OnThreadCompleted()
        {
            Close();
        }

        static void Close()
        {
            isWorking = false;
        }

        static void OnExpectedEcgs(int num)
        {
        }

        /// <summary>
        /// A count of zero is ignored. In box mode only the exact box count signals, so with a box
        /// of 4 a report of 3 is ignored and 4 releases the wait. Otherwise any non-zero count
        /// signals.
        /// </summary>
        static void OnDetectedEcgs(int num)
        {
            if (num != 0)
            {
                if (currentOptions.BoxProgrammingEnabled)
                {
                    if (num != currentOptions.BoxProgrammingEcgNumber)
                    {
                        return;
                    }
                }
                CheckDetectionEvent.Set();
            }
        }

        /// <summary>
        /// The reading-done signal is set before isWorking is cleared, so a blocking caller can
        /// wake up while IsWorking still briefly reports true.
        /// </summary>
        static void OnReadingThreadFinished()
        {
            CheckReadingDone.Set();
            Close();
        }

        /// <summary>
        /// Packs the raw read values into the archive and raises ReadbackFileAvailable. A missing
        /// header gives the placeholders "---" for GTIN and "-" for firmware and hardware.
        /// </summary>
        static void OnReadingSuccessful()
        {
            ReadbackFormat readValues = readbackEngine.GetRawReadbackValues();
            if (readValues == null)
                return;
            string gtin = readValues.Interface.Header?.Gtin ?? "---";
            string fw = readValues.Interface.Header?.Fw ?? "-";
            string hw = readValues.Interface.Header?.Hw ?? "-";
            RaiseReadbackFileAvailable(EcgReadbackData2osrturFile(readValues), gtin, fw, hw);
        }

        /// <summary>
        /// Builds an in-memory zip with three entries: the readback XML in plain text, the same XML
        /// encrypted and stored as UTF-8 text, and a content-types part declaring the default "raw"
        /// tag. The archive is opened with leaveOpen true and disposed before ToArray, so its
        /// central directory is written while the memory stream can still be read.
        /// </summary>
        static byte[] EcgReadbackData2osrturFile(ReadbackFormat readbackData)
        {
            ContentTypeData contentTypeData = new ContentTypeData();
            contentTypeData.DefaultsTags = new List<DefaultXmlTagData>();
            contentTypeData.DefaultsTags.Add(new DefaultXmlTagData("raw", ""));

            byte[] zipped;
            string contentTypesXmlData = xml_serial_importer.EncodeContentTypes(contentTypeData);
            string xmlData = readbackData.GetXmlCode();
            string rawData = selvolix_decoder.EncryptText(xmlData);
            byte[] byteArrayOfXmlData = Encoding.UTF8.GetBytes(xmlData);
            byte[] byteArrayOfContentTypesXmlData = Encoding.UTF8.GetBytes(contentTypesXmlData);
            byte[] byteArrayOfRawData = Encoding.UTF8.GetBytes(rawData);
            using (MemoryStream outStream = new MemoryStream())
            {
                using (var archive = new ZipArchive(outStream, ZipArchiveMode.Create, true))
                {
                    var xmlDataExtension = archive.CreateEntry("driverdata.xml");
                    using (Stream entryStream = xmlDataExtension.Open())
                    {
                        using (MemoryStream mStream = new MemoryStream(byteArrayOfXmlData))
                        {
                            mStream.CopyTo(entryStream);
                        }
                    }

                    var rawDataExtension = archive.CreateEntry("driverdata.raw");
                    using (Stream entryStream = rawDataExtension.Open())
                    {
                        using (MemoryStream mStream = new MemoryStream(byteArrayOfRawData))
                        {
                            mStream.CopyTo(entryStream);
                        }
                    }

                    var contentTypesXmlEntry = archive.CreateEntry("[Content_Types].xml");
                    using (Stream entryStream = contentTypesXmlEntry.Open())
                    {
                        using (MemoryStream mStream = new MemoryStream(byteArrayOfContentTypesXmlData))
                        {
                            mStream.CopyTo(entryStream);
                        }
                    }
                }
                zipped = outStream.ToArray();
            }
            return zipped;
        }

        /// <summary>
        /// Turns the bytes into lower-case hex, so {0x0A, 0xFF} becomes "0aff". This applies only
        /// when the property format is bytes. The sub-device is marked for programming even when
        /// the array is empty, but an empty value is not stored.
        /// </summary>
        static void UpdateOemInformation(EcgDescriptionData ecg, string field, byte[] newValue)
        {
            SubDeviceData subDevice = ecg?.GetSubDevice("Bank1");
            var property = subDevice?.GetProperty("Bank1" + ":" + field);
            if ((property != null) && ((property.Format.GetFormatType() == FormatTypeEnum.bytes)))
            {
                string value = "";
                for (int i = 0; i < newValue.Length; i++)
                {
                    string sBuffer = newValue[i].ToString("x2");
                    value += sBuffer;
                }
                subDevice.Programming = true;
                if (!String.IsNullOrEmpty(value))
                {
                    UpdateOemInformationSetValue(ecg, field, value);
                }
            }
        }

        /// <summary>
        /// String formats take the text as given. Byte formats read it in hex pairs, replacing each
        /// unparsable pair with "FF" and dropping an odd last character, so "0AZZ1" becomes "0AFF".
        /// Any other format type leaves the value null and nothing is written.
        /// </summary>
        static void UpdateOemInformation(EcgDescriptionData ecg, string field, string newValue)
        {
            SubDeviceData subDevice = ecg?.GetSubDevice("Bank1");
            var property = subDevice?.GetProperty("Bank1" + ":" + field);
            if (property != null)
            {
                string value = null;
                if (property.Format.GetFormatType() == FormatTypeEnum.@string)
                {
                    value = newValue;
                }
                else if ((property.Format.GetFormatType() == FormatTypeEnum.bytes))
                {
                    value = "";
                    for (int i = 0; i < newValue.Length / 2; i++)
                    {
                        string sBuffer = newValue.Substring(i * 2, 2);
                        byte bBuffer;
                        if (byte.TryParse(sBuffer, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bBuffer))
                        {
                            value += sBuffer;
                        }
                        else
                        {
                            value += "FF";
                        }
                    }
                }
                if (!String.IsNullOrEmpty(value))
                {
                    UpdateOemInformationSetValue(ecg, field, value);
                }

            }
        }

        /// <summary>
        /// Looks the property up again and, if it exists, marks the Bank1 sub-device for
        /// programming and passes the final text to the ECG's Bank1 store.
        /// </summary>
        static void UpdateOemInformationSetValue(EcgDescriptionData ecg, string field, string newValue)
        {
            SubDeviceData subDevice = ecg?.GetSubDevice("Bank1");
            DaliPropertyData property = subDevice?.GetProperty("Bank1" + ":" + field);
            if (property != null)
            {
                subDevice.Programming = true;
                ecg.AddBank1Workaround(field, newValue);
            }
        }

        static void RaiseWriteParameterStatus(ParameterStatusEventArgs e)
        {
            EventHandler<ParameterStatusEventArgs> handler = WriteParameterStatus;
            if (handler != null) handler(null, e);
        }

        /// <summary>
        /// The return-code overload reports an empty value, while the success path in
        /// WriteParameter uses the other overload to send back the value it stored.
        /// </summary>
        static void RaiseWriteParameterStatus(ApplicationConstants.ReturnCode returnCode)
        {
            EventHandler<ParameterStatusEventArgs> handler = WriteParameterStatus;
            if (handler != null) handler(null, new ParameterStatusEventArgs(returnCode, String.Empty));
        }

        /// <summary>
        /// Clearing the delegate after the call makes this one-shot, so a later critical error or
        /// success in the same run does not call the caller again.
        /// </summary>
        static void RaiseWriteCallBack(ApplicationConstants.ReturnCode returnCode)
        {
            if (writeCompleteCallback != null)
            {
                writeCompleteCallback(returnCode);
                writeCompleteCallback = null;
            }
        }

        static void RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode returnCode)
        {
            EventHandler<ProgrammingStatusEventArgs> handler = ProgrammingStatusChanged;
            if (handler != null) handler(null, new ProgrammingStatusEventArgs(returnCode));
        }

        static void RaiseDeviceInfoReceived(List<ECGInfo> ecgs)
        {
            EventHandler<DeviceInfoReceivedEventArgs> handler = DeviceInfoReceived;
            if (handler != null) handler(null, new DeviceInfoReceivedEventArgs(ecgs));
        }

        static void RaiseReadbackFileAvailable(byte[] osrturFileByteArray, string gtin, string fw, string hw)
        {
            EventHandler<ReadbackFileAvailableEventArgs> handler = ReadbackFileAvailable;
            if (handler != null) handler(null, new ReadbackFileAvailableEventArgs(osrturFileByteArray, gtin, fw, hw));
        }

        static string luminaireName;
        static string luminaireOrderCode;
        static string luminaireSupplierProjectIdentifier;
        static string luminaireDescription;
        static string luminaireCustomerProject;
        /// <summary>
        /// Keeps readback status strings by message type and ignores every other message.
        /// ReadSingleData5 fills the description and ReadSingleData4 the customer project.
        /// </summary>
        static void UpdateReadingStatus(ProgrammingMessagesEnum msg, String str)
        {
            switch (msg)
            {
                case ProgrammingMessagesEnum.ReadSingleData:
                    luminaireName = str;
                    break;
                case ProgrammingMessagesEnum.ReadSingleData2:
                    luminaireOrderCode = str;
                    break;
                case ProgrammingMessagesEnum.ReadSingleData3:
                    luminaireSupplierProjectIdentifier = str;
                    break;
                case ProgrammingMessagesEnum.ReadSingleData5:
                    luminaireDescription = str;
                    break;
                case ProgrammingMessagesEnum.ReadSingleData4:
                    luminaireCustomerProject = str;
                    break;
            }
        }

        /// <summary>
        /// Writes the converted report into the production file as report.rpt, and a null text
        /// leaves the file unchanged.
        /// </summary>
        static void OnSummaryConversionCompleter(string filePath, string text)
        {
            // This callback is sent only in case of success
            if (text != null)
            {
                selvolix_decoder.UpdateFileInSelvolix(filePath, "report.rpt", text);
            }
        }

        /// <summary>
        /// Turns engine status messages into ProgrammingStatusChanged codes one by one, and
        /// messages not listed here raise nothing.
        /// </summary>
        static void UpdateProgrammingStatus(ProgrammingMessagesEnum msg, string str)
        {
            switch (msg)
            {
                case ProgrammingMessagesEnum.WaitingForECG:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.WaitingForECG);
                    break;
                case ProgrammingMessagesEnum.WaitingForExpectedECG:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.WaitingForExpectedECG);
                    break;
                case ProgrammingMessagesEnum.WaitingForAnyNewECG:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.WaitingForAnyNewECG);
                    break;
                case ProgrammingMessagesEnum.TestingProgramming:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.TestingProgramming);
                    break;
                case ProgrammingMessagesEnum.Programming:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.Programming);
                    break;
                case ProgrammingMessagesEnum.FamilyProgramming:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.FamilyProgramming);
                    break;
                case ProgrammingMessagesEnum.ProgrammingProcess:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.ProgrammingProcess);
                    break;
                case ProgrammingMessagesEnum.CheckingProgramming:
                    RaiseProgrammingStatusChanged(ApplicationConstants.ReturnCode.CheckingProgramming);
                    break;
            }
        }

        /// <summary>
        /// The regex needs one or more hex digits from start to end, so an empty string, spaces or
        /// any other character fail. A new Regex is built on each call.
        /// </summary>
        private static bool IsHexString(string setValue)
        {
            var regex = new Regex("^[a-fA-F0-9]+$");
            if ((regex.IsMatch(setValue) != true) || (setValue.Contains(" ")))
            {
                return false;
            }
            return true;
        }
    }
}
