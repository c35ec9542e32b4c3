/*
 * Two numeric code sets: ProgrammingErrorsEnum holds programming results and failures, and
 * ProgrammingMessagesEnum holds progress and status steps. Many members are extra names for a
 * value already used, so comparisons and casts work by number, not by name. Enum.ToString on a
 * shared value may return any of its names. Both enums give the same names to 1000 through 1008,
 * so a code in that range keeps its meaning when cast from one enum to the other.
 */
using RentaVik.ProgrammingCommon;

namespace RentaVik.ProgrammingCommon
{
    public enum ProgrammingErrorsEnum
    {
        /// <summary>
        /// Zero is default(ProgrammingErrorsEnum), so a field that was never set reads as no error.
        /// Success, OK and the other names assigned from this member have the same value.
        /// </summary>
        NoProgrammingError = 0,

        // Programming General
        InvalidOperationMode = 327,

        // General from before
        IncompatibleBallast = 303,   // Old NoSupportedECG  => ProgrammingErrorsEnum_303_Incompatible_Ballast
        /// <summary>
        /// This has the same value as VerificationFailed, so an equality test cannot tell the two
        /// apart.
        /// </summary>
        VerifyFail = 311, // Old VerifyFail             => ProgrammingErrorsEnum_311_VerifyFail
        UnlockPasswordDoesNotMatch = 305,   // Old UnlockPasswordDoesNotMatch  => ProgrammingErrorsEnum305_UnlockPasswordDoesNotMatch
        /// <summary>
        /// Three names share 305 here, along with InvalidPassword. A switch may hold only one case
        /// label for 305, because the compiler rejects two labels with the same value.
        /// </summary>
        UnlockPasswordErrorMustRestart = 305,   //ProgrammingErrorsEnum_305_UnlockPasswordDoesNotMatch

        UnlockPasswordNotMatchingEcgs = 325,
        NFC_DifferentEcgsInTheBox = 326,
        NFC_EcgIsOn = 314,

        /// <summary>
        /// 1007 matches ProgrammingFailed in ProgrammingMessagesEnum.
        /// </summary>
        ProgrammingFailed = 1007,
        BallastNotSupported = 303,

        // PIC Firmware errors (defined by us)
        ReaderError = 205,
        /// <summary>
        /// ReaderError, DALI_MagicError, OT_ProgrammerError and PI_CommunicationError all share
        /// 205. A log line built from the name may therefore show any of them for the same failure.
        /// </summary>
        DALI_MagicError = 205,
        OT_ProgrammerError = 205,

        /// <summary>
        /// This has the same value as NoProgrammingError, so the default value also reads as
        /// Success.
        /// </summary>
        Success = 0,
        // main generals
        GeneralApplicationError = 1,

        // licensing
        TrialPeriodExpired = 2,

        // params json file
        ParamFile_NotReadable = 101,
        ParamFile_Invalid = 102,
        ParamFile_OldVersion = 103,
        ParamFile_IsReadOnly = 104,
        ParamFile_UpgradeFailed = 105,

        // Programming intefarce
        PI_NoneFound = 200,
        PI_FWVersionUnsupported = 201,
        PI_WrongTypeFound = 202,
        PI_TooManyFound = 203,
        PI_Overloaded = 204,
        PI_CommunicationError = 205,
        PI_PowerOnProgrammingInterfaceIsFailed = 206,

        // ECG errors
        NoECGConnected = 300,
        MoreThanOneECGConnected = 301,
        TooManyECGsConnected = 302,
        WrongECGTypeOrVersionConnected = 303,
        ECGProtected = 304,
        InvalidPassword = 305,
        InvalidPasswordTimelocked = 306,
        InconsistentPasswords = 307,
        ECGCommunicationFailure = 308,
        DaliShotcutOccured = 309, // Means DALI data line should be pulled down :)
        LuminaireWrongConnection = 310,
        VerificationFailed = 311,
        ProgrammingAborted = 312,
        LuminaireConfigurationNotMatching = 313,

        NotSupportedForMultiPF = 400,
        ParameterNotSupported = 401,
        ParameterClipped = 402,
        /// <summary>
        /// The 1000 to 1006 stage codes repeat ProgrammingMessagesEnum member for member, so a cast
        /// between the two enums keeps the stage name.
        /// </summary>
        DeviceDetectionStarted=1000,
        DALIAdressingStarted=1001,
        PreprocessingStarted=1002,
        ProgrammingStarted=1003,
        PostProcessingStarted=1004,
        VerificationStarted=1005,
        ModeSettingStarted=1006,

        // Indicating stop code to UI
        ProgrammingBatchSizeReached=1008,
        /// <summary>
        /// ReadFailed takes 1009, but ProgrammingMessagesEnum gives 1009 to ProgrammingSuccessful.
        /// A cast of 1009 from one enum to the other therefore changes its meaning.
        /// </summary>
        ReadFailed=1009,
	
		/// <summary>
		/// This has the same value as NFC_EcgIsOn, 314.
		/// </summary>
		NFCECGPowerIsON = 314,
		ConnectedLuminaireCountExceedsBatchSize = 315,
		ECGIsProgrammedAlready = 316,
        MapLuminaireConfigurationFailed=317,
		ProgrammingFailedDueToMisMatchInRFPassword=318,
		NoMatchingDDFilesFoundWithGTIN = 319,
		NoMatchingDDFilesFoundWithFWVersion = 320,
		NoMatchingDDFilesFoundWithHWVersion = 321,
		NoMatchingDDFilesFoundWithFWHWVersion = 322,
        ErrorInDeviceDataBase = 323,
        IllegalHexStringValue = 324,

        // Callers' names, each on the code whose meaning it carries.
        None = NoProgrammingError,
        OK = NoProgrammingError,
        Ok = NoProgrammingError,
        OperationSuccessful = NoProgrammingError,
        PGM_SUCCESSFUL = NoProgrammingError,
        /// <summary>
        /// Returned when programming has been started on its own thread or the result will come
        /// through the status events: not an error.
        /// </summary>
        OK_ProgrammingOnGoing = NoProgrammingError,
        /// <summary>
        /// Because this is 0, a started programming thread and a finished successful run have the
        /// same value. The final outcome can only come from a later status.
        /// </summary>
        OK_ProgrammingThreadStarted = NoProgrammingError,
        OperationInProgress = NoProgrammingError,
        WriteStatusBeingDisplayed = NoProgrammingError,

        /// <summary>
        /// Unknown maps to 1, the general error, not to 0. An unrecognised result therefore still
        /// counts as a failure.
        /// </summary>
        Unknown = GeneralApplicationError,
        GeneralError = GeneralApplicationError,
        InternalError = GeneralApplicationError,
        NullProgrammingEngine = GeneralApplicationError,
        MissingParameter = GeneralApplicationError,
        /// <summary>
        /// Each PGM name's digits equal its value. For example, PGM1 is 1, PGM205 is 205 and
        /// PGM1009 is 1009.
        /// </summary>
        PGM1 = GeneralApplicationError,

        DALI_UDSSetInvalidAdressingSettings = ParamFile_Invalid,

        PGM202 = PI_WrongTypeFound,
        BoxProgrammingNotSupportedByPI = PI_WrongTypeFound,
        PGM205 = PI_CommunicationError,
        DALI_DALIMagicCommError = PI_CommunicationError,
        MagicFailure = PI_CommunicationError,
        MasterSidePeripheralsCommunicationError = PI_CommunicationError,
        ReaderCommunicationError = PI_CommunicationError,
        OTProgrammerCommunicationError = PI_CommunicationError,
        OTProgrammerConnectionFailed = PI_CommunicationError,
        OTProgrammerReadError = PI_CommunicationError,
        ERR_InspectorPortConnection = PI_CommunicationError,
        MessageToProgrammingInterface = PI_CommunicationError,
        AssignShortAddressFail = PI_CommunicationError,

        /// <summary>
        /// Timeouts while waiting for a driver are reported as 300, the same code as when no ECG is
        /// connected.
        /// </summary>
        CommunicationTimeout_NoECGConnected = NoECGConnected,
        NFC_TimeoutDetectEcgExpired = NoECGConnected,
        MultipleEcgsConnected = MoreThanOneECGConnected,
        DALI_UnexpectedEcgNumberFound = TooManyECGsConnected,
        DALI_OpenEcgIncorrectNumber = TooManyECGsConnected,
        ERR_EcgCountMismatch = TooManyECGsConnected,
        PGM303 = WrongECGTypeOrVersionConnected,
        ERR_EcgModelIdMismatch = WrongECGTypeOrVersionConnected,
        NotRecognized = WrongECGTypeOrVersionConnected,
        DaliDriverLocked = ECGProtected,
        EcgLocked = ECGProtected,
        EcgMskLocked = ECGProtected,
        /// <summary>
        /// ProgrammingCoreError takes the value 305, shared with InvalidPassword.
        /// </summary>
        ProgrammingCoreError = InvalidPassword,
        CommunicationError = ECGCommunicationFailure,
        PGM311 = VerificationFailed,
        DataVerivicactionFailed = VerificationFailed,
        ProgrammingVerificationError = VerificationFailed,
        ERR_CheckSumError = VerificationFailed,
        BadConfiguration = VerificationFailed,
        PGM312 = ProgrammingAborted,
        DALI_Configuration = LuminaireConfigurationNotMatching,
        EcgIsOn = NFC_EcgIsOn,
        EcgIsOnError = NFC_EcgIsOn,
        EcgOn = NFC_EcgIsOn,
        /// <summary>
        /// These four names all resolve to 317.
        /// </summary>
        DaliProgrammingError = MapLuminaireConfigurationFailed,
        FamilyProgrammingDescriptionError = MapLuminaireConfigurationFailed,
        FamilyProgrammingInvalidParameter = MapLuminaireConfigurationFailed,
        FamilyProgrammingInvalidParameterError = MapLuminaireConfigurationFailed,
        EcgMskNotMatching = UnlockPasswordNotMatchingEcgs,
        DifferentEquipmentDetected = NFC_DifferentEcgsInTheBox,
        ManyECGsInRange = NFC_DifferentEcgsInTheBox,
        InvalidParameterForDefaultRestore = ParameterNotSupported,

        PGM1003 = ProgrammingStarted,
        PGM1007 = ProgrammingFailed,
        DALI_SetAddress = ProgrammingFailed,
        ERR_PgmWriteError = ProgrammingFailed,
        PGM1009 = ReadFailed,
        NoMonitoringData = ReadFailed,
    }
    public enum ProgrammingMessagesEnum
    { 
        /// <summary>
        /// Members without a value count up from 0, which puts UnlockingEcgs at 10 and
        /// ReadingUploadingToCloud at 14.
        /// </summary>
        Initializing = 0,
        WaitingForEcgs,
        RemoveEcgs,
        FamilyConversion,
        ReadingEcgsInfo,
        NFC_ReadingEcgsTOC,
        VerifyData, // "Verifying data"
        VerifyConfiguration, // "Verifying configuration"
        WritingData, // Writing data
        WritingConfiguration, // Writing configuration
        UnlockingEcgs,

        MonitoringWaitingEcg,
        MonitoringReadingEcg,
        MonitoringReadingSuccess,
        ReadingUploadingToCloud,

        /// <summary>
        /// NoProgrammingError has the same value, 0, as Initializing.
        /// </summary>
        NoProgrammingError = 0,

        // Programming Commands
        DeviceDetectionStarted=1000,
        DALIAdressingStarted=1001,
        PreprocessingStarted=1002,
        ProgrammingStarted=1003,
        PostProcessingStarted=1004,
        VerificationStarted=1005,
        ModeSettingStarted=1006,

        /// <summary>
        /// ProgrammingBatchSizeReached and ProgrammingSuccessful follow with 1008 and 1009. Of
        /// these, only 1008 matches the name in ProgrammingErrorsEnum.
        /// </summary>
        ProgrammingFailed=1007,
        ProgrammingBatchSizeReached,
        ProgrammingSuccessful,

        //Read addon message
        ReadingCanceledByUser=1011,
        /// <summary>
        /// The reading steps continue from 1011 to 1012, 1013 and 1014, and 1010 is left unused.
        /// </summary>
        ReadingWaitingForOneEcg,
        ReadingInProgress,
        ReadingDone,

        // Callers' names for the steps above.
        INIT = Initializing,
        /// <summary>
        /// A new member written here without a value would take the alias's value plus one. After
        /// FwInitialize that is 1, which would collide with WaitingForEcgs.
        /// </summary>
        FwInitialize = Initializing,
        WaitingForECG = WaitingForEcgs,
        I_WAIT = WaitingForEcgs,
        INFO_WaitingEcg = WaitingForEcgs,
        I_REMOVE = RemoveEcgs,
        INFO_RemovingEcgs = RemoveEcgs,
        FamilyProgramming = FamilyConversion,
        ReadingEcgInfo = ReadingEcgsInfo,
        INFO_ReadingEcgSn = ReadingEcgsInfo,
        VerifyingData = VerifyData,
        INFO_VerifyingData = VerifyData,
        P_VERIFY = VerifyData,
        Verification = VerifyData,
        CheckingProgramming = VerifyData,
        Programming = WritingData,
        INFO_WritingData = WritingData,
        NfcMonitorWaitForOneEcg = MonitoringWaitingEcg,
        NfcMonitorReadInProgress = MonitoringReadingEcg,
        NfcMonitorReadOnGoing = MonitoringReadingEcg,
        UploadingReadData = ReadingUploadingToCloud,
        PLSLOAD = DeviceDetectionStarted,
        OneDiscoveringEcg = DeviceDetectionStarted,
        ProgrammingProcess = ProgrammingStarted,
        ProgrammingPostExecutions = PostProcessingStarted,
        TestingProgramming = VerificationStarted,
        /// <summary>
        /// SUCCESS, Success and P_SUCCESS all equal ProgrammingSuccessful, 1009.
        /// </summary>
        SUCCESS = ProgrammingSuccessful,
        Success = ProgrammingSuccessful,
        P_SUCCESS = ProgrammingSuccessful,
        ProgramCompleted = ProgrammingSuccessful,
        INFO_ProgrammingComplete = ProgrammingSuccessful,
        ReadingStopped = ReadingCanceledByUser,
        NfcCanceled = ReadingCanceledByUser,
        NfcWaitForOneEcg = ReadingWaitingForOneEcg,
        OneSearchingForSingleEcg = ReadingWaitingForOneEcg,
        InputDevice_WaitingForEcg = ReadingWaitingForOneEcg,
        NfcReadInProgress = ReadingInProgress,
        DataReadingProgress = ReadingInProgress,
        InputDevice_ReadingECG = ReadingInProgress,
        PerformingReading = ReadingInProgress,
        ReadingSuccessful = ReadingDone,
        NfcCompleted = ReadingDone,
        OneReadOk = ReadingDone,
        InputDevice_Finnished = ReadingDone,
        ReadingFinished = ReadingDone,

        // Callers' names with no step above: values of their own from 2000, one per meaning,
        // spellings of one meaning sharing it.
        INFO = 2000,
        /// <summary>
        /// Info, I_INFO, P_INFO and GenericMsg are all 2000, so they cannot be told apart once
        /// converted.
        /// </summary>
        Info = INFO,
        I_INFO = INFO,
        P_INFO = INFO,
        GenericMsg = INFO,
        /// <summary>
        /// P_ONGOING starts a second meaning at 2001, and WORKING, BUSY, PROCESSING and
        /// ProgressInfo all share that value.
        /// </summary>
        P_ONGOING = 2001,
        WORKING = P_ONGOING,
        BUSY = P_ONGOING,
        PROCESSING = P_ONGOING,
        ProgressInfo = P_ONGOING,
        READY = 2002,
        ready = READY,
        WARNING = 2003,
        /// <summary>
        /// From here on, each name has a value of its own from 2003 up, written out explicitly.
        /// </summary>
        ERROR = 2004,
        Normal = 2005,
        Nothing = 2006,
        Two = 2007,
        Three = 2008,
        InitialCommDone = 2009,
        WaitingForExpectedECG = 2010,
        WaitingForAnyNewECG = 2011,
        errorDeviceMapping = 2012,
        errorReadyForVerification = 2013,
        errorWritingConfiguration = 2014,
        /// <summary>
        /// ReadSingleData to ReadSingleData5 take 2015 to 2019. A new meaning must take a value
        /// above 2019 to stay distinct.
        /// </summary>
        ReadSingleData = 2015,
        ReadSingleData2 = 2016,
        ReadSingleData3 = 2017,
        ReadSingleData4 = 2018,
        ReadSingleData5 = 2019,
    }
}
