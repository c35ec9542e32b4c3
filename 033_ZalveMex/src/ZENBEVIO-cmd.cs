/*
 * Two enums: numeric result codes for command outcomes, with 0 for success and -1 for a general
 * failure, and the set of command functions that can be requested.
 */
namespace ZalveMex {

    /// <summary>
    /// Values are explicit hex numbers whose decimal forms fall in bands, for example 200–202 for
    /// parameter-file problems and 500–503 for connected-device problems.
    /// </summary>
    public enum CommandErrorCodes {
        GeneralApplicationError = -1,
        OperationCompletedSuccess = 0,
        ProgrammingValidationFailed = 0x04,
        NoValidParameterPassed = 0x65,
        ParamFileNotExists_Readable = 0xC8,
        ParamFileInvalid = 0xC9,
        ParamFileIsEmpty = 0xCA,
        NoDeviceConnected = 0x1F4,
        TooManyDeviceConnected = 0x1F5,
        WrongDeviceConnected = 0x1F6,
        WrongDeviceVersionConnected = 0x1F7,
        HWProgrammerNotFound_CommunicationError = 0x2BC,
        HWProgrammerFWVersionUnsupported = 0x2BD,
        DALI_OP_HWProgrammerOverloaded = 0x2BE,
        DeviceProtected = 0x7D5,
        NFCDifferentEcgsInTheBox = 0xBB8,
        UnlockPasswordNotMatchingEcgs = 0xBB9,
        /// <summary>
        /// Update-check outcomes share this enum with the error codes.
        /// </summary>
        NoUpdatesAvailable = 0xFA0,
        UpdateAvailable = 0xFA1,
        UpdateCheckError = 0xFA2
    }

    /// <summary>
    /// Members get implicit values 0 to 7 in declaration order, so inserting or reordering entries
    /// renumbers every later member.
    /// </summary>
    public enum CommandFunctions {
          Program
        , QueryDeviceInfo
        , WriteParameter
        , ReadProperties
        , ReadbackEcg
        , ReadEcgGtinFwHwSn
        , ReadLuminaireGtin
        , ReadBarcode
    }
}
