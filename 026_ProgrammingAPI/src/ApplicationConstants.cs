/*
 * Defines the shared numeric codes of the programming API. ReturnCode holds the results, progress
 * steps and errors that ProgrammingStatusEventArgs and ParameterStatusEventArgs carry to the GUI.
 * ProgInterfaceType holds the interface modes, and ParameterType numbers the parameter kinds.
 * Several ReturnCode names share one number, so codes reported under different naming schemes
 * compare equal as integers.
 */
namespace ProgrammingAPI
{
    public class ApplicationConstants
    {
        /// <summary>
        /// Values are grouped by hundreds: 0 to 2 general, 101 to 105 parameter file, 200s
        /// programming interface, 300s connected ECG and device-data lookup, 400s parameter
        /// support, 1000s progress and readback states, and 2000 upward for codes with no
        /// equivalent among those. Because many names share a value, ToString or logging may print
        /// any one of the aliases, so compare by value rather than by name.
        /// </summary>
        public enum ReturnCode
        {
            /// <summary>
            /// Returns success, Will return success when the API called properly.
            /// </summary>
            Success = 0,
            /// <summary>
            /// Is returned when the APP returns an unknown error.
            /// </summary>
            GeneralApplicationError = 1,
            /// <summary>
            /// Is returned at various stages when the TrialPeriod has expired.
            /// </summary>
            TrialPeriodExpired = 2,

            /// <summary>
            /// Explicit numbers keep these codes fixed when members are added elsewhere in the
            /// enum; changing one changes the integer every caller receives.
            /// </summary>
            ParamFile_NotReadable = 101,
            ParamFile_Invalid = 102,
            ParamFile_OldVersion = 103,
            ParamFile_IsReadOnly = 104,
            ParamFile_UpgradeFailed = 105,

            PI_NoneFound = 200,
            PI_FWVersionUnsupported = 201,
            PI_WrongTypeFound = 202,
            PI_TooManyFound = 203,
            PI_Overloaded = 204,
            PI_CommunicationError = 205,
            PI_PowerOnProgrammingInterfaceIsFailed = 206,

            NoECGConnected = 300,
            MoreThanOneECGConnected = 301,
            TooManyECGsConnected = 302,
            WrongECGTypeOrVersionConnected = 303,
            ECGProtected = 304,
            InvalidPassword = 305,
            InvalidPasswordTimelocked = 306,
            InconsistentPasswords = 307,
            ECGCommunicationFailure = 308,
            DaliShotcutOccured = 309,
            LuminaireWrongConnection = 310,
            VerificationFailed = 311,
            ProgrammingAborted = 312,
            LuminaireConfigurationNotMatching = 313,
            NFCECGPowerIsON = 314,
            ConnectedLuminaireCountExceedsBatchSize = 315,
            ECGIsProgrammedAlready = 316,
            MapLuminaireConfigurationFailed = 317,
            ProgrammingFailedDueToMisMatchInRFPassword = 318,

            NoMatchingDDFilesFoundWithGTIN = 319,
            NoMatchingDDFilesFoundWithFWVersion = 320,
            NoMatchingDDFilesFoundWithHWVersion = 321,
            NoMatchingDDFilesFoundWithFWHWVersion = 322,
            ErrorInDeviceDataBase = 323,
            IllegalHexStringValue = 324,
            PasswordsNotMatchingEcgs = 325,
            DifferentEcgsInTheBox = 326,

            NotSupportedForMultiPF = 400,
            ParameterNotSupported = 401,
            ParameterClipped = 402,

            DeviceDetectionStarted = 1000,
            DALIAdressingStarted = 1001,
            PreprocessingStarted = 1002,
            ProgrammingStarted = 1003,
            PostProcessingStarted = 1004,
            VerificationStarted = 1005,
            ModeSettingStarted = 1006,
            ProgrammingFailed = 1007,
            ProgrammingBatchSizeReached = 1008,
            ReadFailed = 1009,
            /// <summary>
            /// 1010 is unassigned, so ReadFailed (1009) is followed directly by
            /// ReadingCanceledByUser (1011).
            /// </summary>
            ReadingCanceledByUser = 1011,
            ReadingWaitingForOneEcg = 1012,
            ReadingInProgress = 1013,
            ReadingDone = 1014,

            // The programming steps 026 reports from the engines' messages.
            WaitingForECG = 1015,
            /// <summary>
            /// 1015 to 1020 continue the 1000 range, while ProgrammingProcess and
            /// TestingProgramming below reuse 1003 and 1005 instead of taking new numbers.
            /// </summary>
            WaitingForExpectedECG = 1016,
            WaitingForAnyNewECG = 1017,
            Programming = 1018,
            FamilyProgramming = 1019,
            CheckingProgramming = 1020,
            ProgrammingProcess = ProgrammingStarted,
            TestingProgramming = VerificationStarted,

            // The command-line tool's names: on the code whose meaning they carry, the others
            // values of their own from 2000.
            OperationCompletedSuccess = Success,
            /// <summary>
            /// Each alias takes the value of the member it names; for example, PROD_WRITING equals
            /// ProgrammingStarted, 1003. A switch therefore cannot have case labels for both names,
            /// since C# rejects duplicate case values.
            /// </summary>
            UNKNOWN_ERROR = GeneralApplicationError,
            FileNotFound = ParamFile_NotReadable,
            FileLoadingFails = ParamFile_Invalid,
            DALI_OP_NO_MAGIC_BALLAST_DETECTED = PI_NoneFound,
            PROD_FIRMWARE_VERSION_NOT_SUPPORTED = PI_FWVersionUnsupported,
            DALI_OP_COM_MULTIPLE_HW_PROGRAMMERS_FOUND = PI_TooManyFound,
            HW_PROG_ANSWERING = PI_Overloaded,
            HW_PROG_CONTACT_LOST = PI_CommunicationError,
            ProgrammableDeviceNotDiscovered = NoECGConnected,
            ProgrammableDeviceCountInconsitency = MoreThanOneECGConnected,
            TooManyDevicesConnected = TooManyECGsConnected,
            ConnectedProgrammableDeviceMismatch = WrongECGTypeOrVersionConnected,
            ECG_PROTECTED = ECGProtected,
            OT_PROGRAMMING_INCOMPATIBLE_LOCKPASSWORD = InvalidPassword,
            DALI_OP_COM_FAILED = ECGCommunicationFailure,
            ProgrammingValidationFailed = VerificationFailed,
            PROD_CANCELED = ProgrammingAborted,
            LuminaireMatchingFail = LuminaireConfigurationNotMatching,
            ECG_IN_POWER_ON_MODE = NFCECGPowerIsON,
            Family_Programming_Not_Possible = MapLuminaireConfigurationFailed,
            UnlockPasswordNotMatchingEcgs = PasswordsNotMatchingEcgs,
            NFCDifferentEcgsInTheBox = DifferentEcgsInTheBox,
            PROD_RUNNING = DeviceDetectionStarted,
            PROD_SHORT_ADDRESSING = DALIAdressingStarted,
            PROD_PREPROCESSING = PreprocessingStarted,
            PROD_WRITING = ProgrammingStarted,
            PROD_POSTPROCESSING = PostProcessingStarted,
            PROD_VERIFY_RUNNING = VerificationStarted,
            READBACK_CANCELED_BY_USER = ReadingCanceledByUser,
            Readback_WAITING_FOR_ECG = ReadingWaitingForOneEcg,
            Readback_WORKING = ReadingInProgress,
            Readback_DONE = ReadingDone,
            /// <summary>
            /// Members after this one have no explicit value and count up by one from 2000.
            /// ProductionFileGenerationFailed_PartFamilyDefinitionMismatch is 2001 and
            /// NFCEcgProgrammingInProgress at the end is 2042. Inserting or reordering a member
            /// here shifts every later number, so new codes belong after the last one.
            /// </summary>
            ProductionFileGenerationFailed_SpecializationMismatch = 2000,
            ProductionFileGenerationFailed_PartFamilyDefinitionMismatch,
            ProductionFileGenerationFailed_PayloadDefinitionMismatch,
            NFCWrongEcgConnected_WrongGtin,
            NFCWrongEcgConnected_FW,
            ECG_OPERATION_IS_ANSWERING,
            PROD_NO_BALASTS_FOUND,
            ECG_ANSWERING,
            DALI_OP_AT_LEAST_ONE_ECG_PROTECTED,
            DALI_OP_CANNOT_READ_LOCKED_BB,
            DALI_OP_EVERAPP_IN_PROGRESS_FROM_OTHER_CLIENT,
            DALI_OP_COM_NO_PORTS_AVAILABLE,
            DALI_OP_POWER_FAIL_DURING_OPERATION,
            PROD_PARAMS_RANGE_CHECK_FAILED,
            DALI_OP_GTIN_COULD_NOT_BE_VALIDATED,
            DALI_OP_FW_COULD_NOT_BE_VALIDATED,
            DALI_OP_HW_COULD_NOT_BE_VALIDATED,
            DALI_OP_PASSWORD_COULD_NOT_BE_VALIDATED,
            DALI_OP_FD_PROGRAMMING_FAILED,
            DALI_OP_ENERGISING_ELVs_FAILED,
            DALI_OP_FD_PROGRAMMING_FAILED_ECG_PROTECTED,
            USB_ERROR,
            USB_ERROR_DEVICE_COULD_NOT_BE_OPEN,
            USB_ERROR_WHILE_WRITING,
            USB_ERROR_WHILE_READING,
            FRAMING_ERROR,
            CONTROL_GEAR_FAILURE,
            OVERVOLTAGE_CONTROL_GEAR,
            OVERTEMPERATURE_CONTROL_GEAR,
            OVERTEMPERATURE_BALLAST,
            OPERATING_TIME_EXCEEDED,
            DALI_ERROR,
            PROD_FIRMWARE_CHECK_FAILED,
            PROD_INTERFACE_NOT_SUPPORTED_BY_DLL,
            Family_Programming_Custom_Setting,
            Family_Programming_Database_Fetch_Fail,
            Family_Programming_No_FamilyProgrammingJson_For_Order,
            Family_Programming_People_Counter_Verification_Fail,
            PI_Not_Supported,
            PROD_DONE,
            ECG_HIGH_TEMPERATURE,
            ECG_INTERNAL_ERROR_INDICATOR,
            NFCEcgProgrammingInProgress
        }

        // ProgInterfaceType values represent the supported interface mode in the specific setting
        public enum ProgInterfaceType
        {
            /// <summary>
            /// Unknown is 0, which is also what an uninitialised ProgInterfaceType field holds.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// The enum is not marked [Flags], yet its values are built from bits: 0x01, 0x02,
            /// 0x04, 0x40 and 0x80 are single bits, and the NFC variants below each add one further
            /// bit to NFC's 0x04.
            /// </summary>
            DALI = 0x01,
            OSRSER = 0x02,
            NFC = 0x04,
            /// <summary>
            /// 0x0C is 0x04 | 0x08, 0x14 is 0x04 | 0x10 and 0x24 is 0x04 | 0x20, so masking any of
            /// these three with NFC (0x04) gives NFC.
            /// </summary>
            NFC_CPR = 0x0C,
            NFC_PRH = 0x14,
            NFC_MR = 0x24,
            DALI2 = 0x80,
            NFC2 = 0x40,
            /// <summary>
            /// 0x3F sets all six low bits, so a bitwise test of it against DALI, OSRSER, NFC,
            /// NFC_CPR, NFC_PRH or NFC_MR succeeds.
            /// </summary>
            NFC3 = 0x3F,
            /// <summary>
            /// 0x42 is NFC2 (0x40) with OSRSER's bit 0x02 set, not a separate bit of its own.
            /// </summary>
            NFC_LR1002 = 0x42
        }

        public enum ParameterType
        {
            GTIN = 0,
            IdentificationNumber = 1,
            ContentFormatVersion = 2,
            VendorSpecificContent = 3,
            // The command-line tool's -w numbers 3 to 6, which this API does not write.
            Group,
            /// <summary>
            /// The members from Group on have no explicit value and continue from
            /// VendorSpecificContent = 3: Group is 4, ConfigurationCodeEx 5, ScephiloUnlockPwd 6
            /// and BinningBytes 7.
            /// </summary>
            ConfigurationCodeEx,
            ScephiloUnlockPwd,
            BinningBytes
        }
    }
}
