/*
 * Command-line tool that programs, reads back and queries ECGs through the static ProgrammingAPI
 * library, and returns a CommandErrorCodes value as the process exit code. Main first calls
 * ArgsParser. Some options (help, version, update checks, interface listing) finish the run inside
 * the parser; the others set cmd plus the interface, file and option fields. Main then loads the
 * production file for the commands that need one, attaches the library's event handlers and starts
 * the selected operation. The static retVal carries the outcome: the parser, synchronous API
 * results and the library's callbacks all write it, and Main prints and returns whatever it holds
 * last.
 */
using System;
using System.Threading;
using ProgrammingAPI;
using System.Linq;
using static ProgrammingAPI.Helper;
using System.Text.RegularExpressions;
using System.Reflection;
using RentaVik.ProgrammingCommon;
using System.Globalization;

namespace ZalveMex {
    /// <summary>
    /// Keeps every option and result in static fields, so ArgsParser, Main and the event handlers
    /// share them without passing arguments.
    /// </summary>
    public class Program {
        /// <summary>
        /// Signalled by WriteCompleted when the library reports the end of a Program call. Main
        /// resets it before starting an operation so that an earlier signal is cleared.
        /// </summary>
        static AutoResetEvent programmingCompleteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by OnWriteParameterStatus only after it has stored the result in retVal. Main blocks
        /// on it so the parameter write is known to have succeeded before programming starts. The
        /// AutoResetEvent clears itself when WaitOne returns, so each Set releases one wait.
        /// </summary>
        static AutoResetEvent writeParameterStatusEvent = new AutoResetEvent(false);
        /// <summary>
        /// Selected operation, defaulting to Program. Each command option overwrites it, so when
        /// several are given, for example -r then -ecginfo, the last one on the command line wins.
        /// </summary>
        static CommandFunctions cmd = CommandFunctions.Program;
        /// <summary>
        /// Value for -w. It holds either a boxed ulong parsed from hex or, for binning bytes, the
        /// raw argument string. Main casts it to dynamic so the WriteParameter overload is picked
        /// from the runtime type.
        /// </summary>
        static object setValue = 0;
        /// <summary>
        /// Target of the hex parse for -w before the result is boxed into setValue.
        /// </summary>
        static ulong ulongValue = 0;
        static bool isVerbose = false;
        /// <summary>
        /// Copied from the parser's local path only after all the checks after the loop pass, so it
        /// stays null whenever ArgsParser returns an error.
        /// </summary>
        static string productionFilePath = null;
        /// <summary>
        /// Path given with -o. While it is null, OnReadbackFileAvailable builds a file name itself
        /// and writes into the user's Documents folder.
        /// </summary>
        static string readbackOutputFile = null;
        /// <summary>
        /// Set together with interfaceName by -PI. Without that option, NONE and the initial name
        /// are passed unchanged to the API calls.
        /// </summary>
        static InterfaceType interfaceType = InterfaceType.NONE;
        static string interfaceName = "";
        static bool boxProgrammingEnabled = false;
        /// <summary>
        /// ECG count from -BP. It stays 0 when box programming is off and is passed as is to
        /// Program.
        /// </summary>
        static int boxProgrammingEcgNumber = 0;
        static bool isLabelPrintingEnabled = false;
        static string spoolingFolder = "";
        static string labelDefinitionFile = "";
        /// <summary>
        /// Index from -antennapwr. It is passed unchanged to Program, and the help text describes 0
        /// as the reader's default power.
        /// </summary>
        static int antennaPowerSelectedIndex = 0;
        static string luminaireGtin = "";
        static bool disablePowerOnCheck = false;
        /// <summary>
        /// -1 means the PowerOn Delay is left unchanged. Main calls SetPowerOnDelay only for values
        /// of 0 or more, so "-pod 0" does send 0.
        /// </summary>
        static int holdOnTimeChange = -1;
        /// <summary>
        /// When true, Main prints the parse result and exits straight after ArgsParser, whatever
        /// that result is.
        /// </summary>
        static bool isOTProgrammerDebugMode = false;
        /// <summary>
        /// Set only for an empty argument list, where ArgsParser has already printed usage hints,
        /// so Main does not print the numeric code as well.
        /// </summary>
        static bool HideErrorCode = false;


        /// <summary>
        /// Progress text goes through this method and WriteIfVerbose, so it appears only with
        /// -verbose. Results and errors written with Console.WriteLine appear either way.
        /// </summary>
        static void WriteLineIfVerbose(string message) {
            if (isVerbose) {
                Console.WriteLine(message);
            }
        }
        static void WriteIfVerbose(string message) {
            if (isVerbose) {
                Console.Write(message);
            }
        }

        /// <summary>
        /// Prints usage text only. ArgsParser lowercases each token before matching, so "-PI" and
        /// "-BP" as written here match its lowercase cases.
        /// </summary>
        static void PrintHelp() {
            Console.WriteLine("Usage: ZalveMex.exe [options] [production_file]");
            Console.WriteLine("");
            Console.WriteLine("  \"production_file\"             path to production file (.osrtup)");
            Console.WriteLine("");
            Console.WriteLine("  options:");
            Console.WriteLine("    -h, -help                   print this help");
            Console.WriteLine("    -version                    print command line tool + DLL version");
            Console.WriteLine("    -verbose                    show more verbose and progress during programming/readback");
            Console.WriteLine("");
            Console.WriteLine("    -PI \"PI Type:PI Name\"     specify programming interface (if more than 1 PI is connected):");
            Console.WriteLine("                                PI Type = \"DALI\", \"NFC\", \"NFCCOM\", \"NFCIP\"");
            Console.WriteLine("                                          \"NFCBT\", or \"OSRSER\"");
            Console.WriteLine("                                PI Name = NFC -> Reader ID of NFC reader in Hex format");
            Console.WriteLine("                                          NFCCOM -> COM port of NFC reader in decimal format");
            Console.WriteLine("                                          NFCIP -> IP Address in format XXX.XXX.XXX.XXX:YYYYY");
            Console.WriteLine("                                          NFCBT -> Bluetooth Address in format XX:XX:XX:XX:XX:XX");
            Console.WriteLine("                                          DALI -> Name of Dali Magic");
            Console.WriteLine("                                          OSRSER -> COM Port number");
            Console.WriteLine("                                          INV1TO10 -> COM Port number (PRG-MUL2)");
            Console.WriteLine("                                          INVDALI -> COM Port number (PRG-MUL2)");
            Console.WriteLine("");
            Console.WriteLine("                                !! option -PI is mandatory for OT Programmers even if only 1 OT programmer is connected !!");
            Console.WriteLine("                                e.g. \"ZENBEVIO-CMD.exe ZENBEVIO -PI OSRSER:COM7 prod.osrtup\"");
            Console.WriteLine("");
            Console.WriteLine("    -BP num_of_ECGs_in_box      enable box programming (NFC only)");
            Console.WriteLine("");
            Console.WriteLine("    -r                          read back ECG and save readback file (.osrtur) to MyDocuments folder");
            Console.WriteLine("    -o \"filename\"               specify alternative name/path for readback file (optional)");
            Console.WriteLine("                                (default filename: \"DeviceReadback_gtin_fw_hw.osrtur\")");
            Console.WriteLine("                                (default file path: Documents folder of current user)");
            Console.WriteLine("");
            Console.WriteLine("    -lp                         enable label printing");
            Console.WriteLine("    -spf \"spoolingFolder\"       specify spooling folder path for label printing");
            Console.WriteLine("    -ldf \"labelDefFile\"         specify label definition file for label printing");
            Console.WriteLine("");
            Console.WriteLine("    -nocloud                    disable cloud services");
            Console.WriteLine("    -noupdateresults            disable updating programming results in production file");
            Console.WriteLine("");
            Console.WriteLine("    -antennapwr pwr_value       set antenna power of NFC reader (LR1002 reader only)");
            Console.WriteLine("                                pwr_value = 1, 2, 3, 4 or 5 (W)");
            Console.WriteLine("                                pwr_value = 0 -> sets default antenna power (3 W)");
            Console.WriteLine("");
            Console.WriteLine("    -ecginfo                    read and display GTIN, FW, HW major versions and serial number of a connected ECG (DALI and NFC ECGs)");
            Console.WriteLine("                                read and display ModelID of a connected OT driver (OT Programmer interface)");
            Console.WriteLine("");
            Console.WriteLine("    -lumgtin                    read and display luminaire GTIN of a connected ECG (DALI and NFC ECGs only)");
            Console.WriteLine("");
            Console.WriteLine("    -check                      check if updates are available");
            Console.WriteLine("");
            Console.WriteLine("    -checkfp                    check if family programming database update is available");
            Console.WriteLine("");
            Console.WriteLine("    -interfaces                 list all the connected USB interfaces");
            Console.WriteLine("");
            Console.WriteLine("    -btinterfaces               scan for all available Bluetooth interfaces");
            Console.WriteLine("");
            Console.WriteLine("    -nopowercheck               disable the check of the Power On status before NFC programming");
            Console.WriteLine("");
            Console.WriteLine("    -barcode                    triggers the read of one barcode (only available for ECCO Smart HF 2D)");
            Console.WriteLine("");
            Console.WriteLine("    -fp:off                     force disable family programming");
            Console.WriteLine("");
            Console.WriteLine("    -pod time_in_seconds        sets the PowerOn Delay to the specified value before programming");
            Console.WriteLine("");
        }

        /// <summary>
        /// Result of the run, shared by ArgsParser, Main and every event handler. Whichever writes
        /// it last decides what Main prints and returns as the exit code.
        /// </summary>
        static CommandErrorCodes retVal;
        /// <summary>
        /// Set by -w, and read again by OnWriteParameterStatus to name the parameter in its
        /// message.
        /// </summary>
        static ApplicationConstants.ParameterType parameterType;
        /// <summary>
        /// Filled through the out argument of ReadDriverInfo in the -ecginfo branch of Main.
        /// </summary>
        static DriverInfo driverInfo;
        /// <summary>
        /// Collapses the library's many ReturnCode values into the smaller CommandErrorCodes set
        /// used as exit codes. Several codes share one result; for example, HW_PROG_CONTACT_LOST
        /// and PROD_NO_BALASTS_FOUND both give HWProgrammerNotFound_CommunicationError. The
        /// explicit GeneralApplicationError group returns the same value as default, so any code
        /// not listed also ends up as GeneralApplicationError.
        /// </summary>
        static CommandErrorCodes DLLReturnCode2CmdReturnCode (ApplicationConstants.ReturnCode dllReturnCode) {
            switch (dllReturnCode) {
                case ApplicationConstants.ReturnCode.OperationCompletedSuccess:
                    return CommandErrorCodes.OperationCompletedSuccess;

                case ApplicationConstants.ReturnCode.FileNotFound:
                    return CommandErrorCodes.ParamFileNotExists_Readable;

                case ApplicationConstants.ReturnCode.FileLoadingFails:
                case ApplicationConstants.ReturnCode.ProductionFileGenerationFailed_SpecializationMismatch:
                case ApplicationConstants.ReturnCode.ProductionFileGenerationFailed_PartFamilyDefinitionMismatch:
                case ApplicationConstants.ReturnCode.ProductionFileGenerationFailed_PayloadDefinitionMismatch:
                    return CommandErrorCodes.ParamFileInvalid;

                case ApplicationConstants.ReturnCode.ProgrammableDeviceNotDiscovered:
                    return CommandErrorCodes.NoDeviceConnected;

                case ApplicationConstants.ReturnCode.TooManyDevicesConnected:
                case ApplicationConstants.ReturnCode.ProgrammableDeviceCountInconsitency:
                    return CommandErrorCodes.TooManyDeviceConnected;

                case ApplicationConstants.ReturnCode.ConnectedProgrammableDeviceMismatch:
                case ApplicationConstants.ReturnCode.NFCWrongEcgConnected_WrongGtin:
                case ApplicationConstants.ReturnCode.NFCWrongEcgConnected_FW:
                    return CommandErrorCodes.WrongDeviceConnected;

                case ApplicationConstants.ReturnCode.DALI_OP_COM_MULTIPLE_HW_PROGRAMMERS_FOUND:
                case ApplicationConstants.ReturnCode.ECG_OPERATION_IS_ANSWERING:
                case ApplicationConstants.ReturnCode.DALI_OP_NO_MAGIC_BALLAST_DETECTED:
                case ApplicationConstants.ReturnCode.HW_PROG_CONTACT_LOST:
                case ApplicationConstants.ReturnCode.PROD_NO_BALASTS_FOUND:
                    return CommandErrorCodes.HWProgrammerNotFound_CommunicationError;

                // Both answering codes are reported as the overloaded-programmer result, not as a
                // communication error.
                case ApplicationConstants.ReturnCode.HW_PROG_ANSWERING:
                case ApplicationConstants.ReturnCode.ECG_ANSWERING:
                    return CommandErrorCodes.DALI_OP_HWProgrammerOverloaded;

                case ApplicationConstants.ReturnCode.PROD_FIRMWARE_VERSION_NOT_SUPPORTED:
                    return CommandErrorCodes.HWProgrammerFWVersionUnsupported;

                // Lock and password codes, including the incompatible OT lock password, are all
                // reported as DeviceProtected.
                case ApplicationConstants.ReturnCode.DALI_OP_AT_LEAST_ONE_ECG_PROTECTED:
                case ApplicationConstants.ReturnCode.DALI_OP_CANNOT_READ_LOCKED_BB:
                case ApplicationConstants.ReturnCode.DALI_OP_EVERAPP_IN_PROGRESS_FROM_OTHER_CLIENT:
                case ApplicationConstants.ReturnCode.OT_PROGRAMMING_INCOMPATIBLE_LOCKPASSWORD:
                case ApplicationConstants.ReturnCode.ECG_PROTECTED:
                    return CommandErrorCodes.DeviceProtected;

                case ApplicationConstants.ReturnCode.UnlockPasswordNotMatchingEcgs:
                    return CommandErrorCodes.UnlockPasswordNotMatchingEcgs;

                case ApplicationConstants.ReturnCode.NFCDifferentEcgsInTheBox:
                    return CommandErrorCodes.NFCDifferentEcgsInTheBox;

                case ApplicationConstants.ReturnCode.ProgrammingValidationFailed:
                    return CommandErrorCodes.ProgrammingValidationFailed;

                // This group returns exactly what the default branch returns, so removing a code
                // from it would not change that code's result.
                case ApplicationConstants.ReturnCode.DALI_OP_COM_NO_PORTS_AVAILABLE:
                case ApplicationConstants.ReturnCode.DALI_OP_COM_FAILED:
                case ApplicationConstants.ReturnCode.DALI_OP_POWER_FAIL_DURING_OPERATION:
                case ApplicationConstants.ReturnCode.PROD_PARAMS_RANGE_CHECK_FAILED:
                case ApplicationConstants.ReturnCode.DALI_OP_GTIN_COULD_NOT_BE_VALIDATED:
                case ApplicationConstants.ReturnCode.DALI_OP_FW_COULD_NOT_BE_VALIDATED:
                case ApplicationConstants.ReturnCode.DALI_OP_HW_COULD_NOT_BE_VALIDATED:
                case ApplicationConstants.ReturnCode.DALI_OP_PASSWORD_COULD_NOT_BE_VALIDATED:
                case ApplicationConstants.ReturnCode.DALI_OP_FD_PROGRAMMING_FAILED:
                case ApplicationConstants.ReturnCode.DALI_OP_ENERGISING_ELVs_FAILED:
                case ApplicationConstants.ReturnCode.DALI_OP_FD_PROGRAMMING_FAILED_ECG_PROTECTED:
                case ApplicationConstants.ReturnCode.USB_ERROR:
                case ApplicationConstants.ReturnCode.USB_ERROR_DEVICE_COULD_NOT_BE_OPEN:
                case ApplicationConstants.ReturnCode.USB_ERROR_WHILE_WRITING:
                case ApplicationConstants.ReturnCode.USB_ERROR_WHILE_READING:
                case ApplicationConstants.ReturnCode.ECG_IN_POWER_ON_MODE:
                case ApplicationConstants.ReturnCode.FRAMING_ERROR:
                case ApplicationConstants.ReturnCode.CONTROL_GEAR_FAILURE:
                case ApplicationConstants.ReturnCode.OVERVOLTAGE_CONTROL_GEAR:
                case ApplicationConstants.ReturnCode.OVERTEMPERATURE_CONTROL_GEAR:
                case ApplicationConstants.ReturnCode.OVERTEMPERATURE_BALLAST:
                case ApplicationConstants.ReturnCode.OPERATING_TIME_EXCEEDED:
                case ApplicationConstants.ReturnCode.DALI_ERROR:
                case ApplicationConstants.ReturnCode.UNKNOWN_ERROR:
                case ApplicationConstants.ReturnCode.PROD_FIRMWARE_CHECK_FAILED:
                case ApplicationConstants.ReturnCode.PROD_INTERFACE_NOT_SUPPORTED_BY_DLL:
                case ApplicationConstants.ReturnCode.Family_Programming_Not_Possible:
                case ApplicationConstants.ReturnCode.Family_Programming_Custom_Setting:
                case ApplicationConstants.ReturnCode.Family_Programming_Database_Fetch_Fail:
                case ApplicationConstants.ReturnCode.Family_Programming_No_FamilyProgrammingJson_For_Order:
                case ApplicationConstants.ReturnCode.Family_Programming_People_Counter_Verification_Fail:
                case ApplicationConstants.ReturnCode.PI_Not_Supported:
                case ApplicationConstants.ReturnCode.LuminaireMatchingFail:
                    return CommandErrorCodes.GeneralApplicationError;

                default:
                    return CommandErrorCodes.GeneralApplicationError;
            }
        }

        /// <summary>
        /// Prints luminaire data that the library holds after LoadProductionFile, which Main calls
        /// before reaching this for -p. The header line is printed before every configuration
        /// entry, so a luminaire with two entries shows it twice.
        /// </summary>
        static void ReadProperties() {
            Console.WriteLine("DLL version: {0}", ProgrammingAPI.ProgrammingAPI.Version);
            Console.WriteLine("Luminaire name: {0}", ProgrammingAPI.ProgrammingAPI.Luminaire_Name);
            Console.WriteLine("Luminaire order code: {0}", ProgrammingAPI.ProgrammingAPI.Luminaire_OrderCode);
            Console.WriteLine("Luminaire image: {0}", ProgrammingAPI.ProgrammingAPI.Luminaire_Image);
            Console.WriteLine("Luminaire description: {0}", ProgrammingAPI.ProgrammingAPI.Luminaire_Description);
            Console.WriteLine("Luminaire customer project: {0}", ProgrammingAPI.ProgrammingAPI.Luminaire_CustomerProject);
            foreach (var cfg in ProgrammingAPI.ProgrammingAPI.Luminaire_Configuration) {
                Console.WriteLine("Luminaire configuration data:");
                Console.WriteLine("GTIN: {0}", cfg.GTIN);
                Console.WriteLine("ModelID: {0}", cfg.ModelID);
                Console.WriteLine("Basic code: {0}", cfg.BasicCode);
                Console.WriteLine("NAED code: {0}", cfg.NAEDCode);
                Console.WriteLine("Multiplicity: {0}", cfg.Multiplicity);
            }
        }

        /// <summary>
        /// Prints each entry returned by GetInterfaceList through its ToString. It serves
        /// -interfaces, which runs without loading a production file.
        /// </summary>
        static void WriteConnectedInterfaces() {
            Console.WriteLine("Connected programming interfaces:");
            var interfaceList = ProgrammingAPI.ProgrammingAPI.GetInterfaceList();
            foreach (var i in interfaceList) {
                Console.WriteLine(i);
            }
        }

        /// <summary>
        /// Shows a live device count while the library scans. The loop prints the count every 100
        /// ms, then moves the cursor back up one line so the next print overwrites it. Any key ends
        /// the loop, not only Enter. After printing the list, the scan is stopped, and ReadKey then
        /// consumes the key that ended the loop.
        /// </summary>
        static void ScanBluetoothInterfaces() {
            Console.WriteLine("Scanning for Bluetooth programming interfaces in range. Press enter to stop...");
            ProgrammingAPI.ProgrammingAPI.StartBluetoothScan();
            while (!Console.KeyAvailable) {
                Console.WriteLine("Devices found: " + ProgrammingAPI.ProgrammingAPI.GetBluetoothDeviceCount().ToString());
                // Moves the cursor back up by one line, so the count stays on a single console
                // line instead of scrolling.
                Console.SetCursorPosition(0, Console.CursorTop - 1);
                Thread.Sleep(100);
            }
            Console.WriteLine("Devices found: " + ProgrammingAPI.ProgrammingAPI.GetBluetoothDeviceCount().ToString());
            var list = ProgrammingAPI.ProgrammingAPI.GetBluetoothDeviceList();
            foreach (var dev in list) {
                // The cast uses as. Any list entry that is not an NfcSelretecInterface gives null and
                // throws on the following line.
                NfcSelretecInterface btDevice = dev as NfcSelretecInterface;
                Console.WriteLine($"{btDevice.Name}, ID: {btDevice.SavedSerialNumber}, Address: {btDevice.ConnectionDetails.BtAddress}");
            }
            ProgrammingAPI.ProgrammingAPI.StopBluetoothScan();
            Console.ReadKey();
        }

        /// <summary>
        /// Walks the arguments once, left to right, matching each token after ToLower, so option
        /// names are case-insensitive while their values are used as typed. Options that take a
        /// value consume it by advancing i. Informational options (-check, -checkfp, -interfaces,
        /// -btinterfaces, -version, -help, -build) do their work and return at once, so later
        /// arguments are never looked at. By that point, side effects of earlier options such as
        /// -nocloud have already reached the library.
        /// </summary>
        public static CommandErrorCodes ArgsParser(string[] arguments) {
            // Kept local until every check has passed; see the copy at the end of the method.
            string productionFilePathC = null;
            // readerIdC and tempIndex only receive number parses that validate the -PI text.
            // interfaceName keeps the original string, and that string is what reaches the API.
            int readerIdC = 0;
            int tempIndex = 7;
            int startIndexOfCo = 0;
            // With no arguments at all, a hint is printed, and HideErrorCode stops Main from
            // printing the code as well.
            if (arguments.Length < 1) {
                Console.WriteLine("Insufficient number of parameters");
                Console.WriteLine("Use -h,-help for help");
                HideErrorCode = true;
                return CommandErrorCodes.GeneralApplicationError;
            }
            for (int i = 0; i < arguments.Length; i++) {
                switch (arguments[i].ToLower()) {
                    // This token is accepted and ignored, so the leading word in the help example
                    // is not taken as the production file.
                    case "zenbevio":
                        break;
                    case "-check":
                        // Maps the update-check outcome straight to an exit code. Any enum value
                        // other than the three handled cases is reported as an error.
                        switch (ProgrammingAPI.ProgrammingAPI.CheckForUpdates()) {
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.CHECK_TIMEOUT:
                                Console.WriteLine("Update check timeout!");
                                return CommandErrorCodes.UpdateCheckError;
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.NEW_UPDATE_AVAILABLE:
                                return CommandErrorCodes.UpdateAvailable;
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.NO_UPDATE_AVAILABLE:
                                return CommandErrorCodes.NoUpdatesAvailable;
                            default:
                                Console.WriteLine("Update check error!");
                                return CommandErrorCodes.UpdateCheckError;
                        }
                    case "-checkfp":
                        switch (ProgrammingAPI.ProgrammingAPI.CheckForFamilyProgrammingUpdates()) {
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.CHECK_TIMEOUT:
                                Console.WriteLine("Update check timeout!");
                                return CommandErrorCodes.UpdateCheckError;
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.NEW_UPDATE_AVAILABLE:
                                return CommandErrorCodes.UpdateAvailable;
                            case ProgrammingAPI.ProgrammingAPI.UpdateCheckEnum.NO_UPDATE_AVAILABLE:
                                return CommandErrorCodes.NoUpdatesAvailable;
                            default:
                                Console.WriteLine("Update check error!");
                                return CommandErrorCodes.UpdateCheckError;
                        }
                    case "-interfaces":
                        WriteConnectedInterfaces();
                        return CommandErrorCodes.OperationCompletedSuccess;
                    case "-btinterfaces":
                        ScanBluetoothInterfaces();
                        return CommandErrorCodes.OperationCompletedSuccess;
                    case "-barcode":
                        cmd = CommandFunctions.ReadBarcode;
                        break;
                    case "-nopowercheck":
                        disablePowerOnCheck = true;
                        break;
                    case "-pi":
                        // -PI as the last argument has no value to read, so parsing fails without
                        // a message.
                        if (i == arguments.Length - 1) {
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        else if (arguments[i + 1].Contains("INVDALI:", StringComparison.InvariantCultureIgnoreCase)) {
                            // The name is everything after the first colon. For "INVDALI:COM5"
                            // that is "COM5"; removing "COM" leaves "5", which must parse as an
                            // int. The Replace is case-sensitive, so "com5" fails the check.
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            interfaceName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            if (!int.TryParse(interfaceName.Replace("COM", ""), out tempIndex)) {
                                Console.WriteLine("Please enter COM Port number of the PRG-MUL2");
                                return CommandErrorCodes.GeneralApplicationError;
                            }
                            interfaceType = InterfaceType.PRG_MUL2_Dali;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("DALI:", StringComparison.InvariantCultureIgnoreCase)) {
                            // Any name after the colon is accepted for DALI, without a format
                            // check.
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            var daliName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            interfaceType = InterfaceType.DALI;
                            interfaceName = daliName;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("NFC:", StringComparison.InvariantCultureIgnoreCase)) {
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            interfaceName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            // Example: for "NFC:0x1A2B" the name is "0x1A2B". Without its "0x"
                            // prefix, "1A2B" parses as hex 6699 into readerIdC. That number is not
                            // used afterwards; the text "0x1A2B" is what goes to the API.
                            if (!int.TryParse(interfaceName.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, null, out readerIdC)) {
                                Console.WriteLine("Please enter NFC reader ID in Hex format");
                                return CommandErrorCodes.GeneralApplicationError;
                            }

                            interfaceType = InterfaceType.NFC;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("OSRSER:", StringComparison.InvariantCultureIgnoreCase)) {
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            interfaceName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            // Same check as for the PRG-MUL2 names: "OSRSER:COM7" gives
                            // interfaceName "COM7", and the remaining "7" must parse as an int.
                            if (!int.TryParse(interfaceName.Replace("COM", ""), out tempIndex)) {
                                Console.WriteLine("Please enter COM Port number of OT Programmer");
                                return CommandErrorCodes.GeneralApplicationError;
                            }

                            interfaceType = InterfaceType.OT_PROGRAMMER;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("INV1TO10:", StringComparison.InvariantCultureIgnoreCase)) {
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            interfaceName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            if (!int.TryParse(interfaceName.Replace("COM", ""), out tempIndex)) {
                                Console.WriteLine("Please enter COM Port number of the PRG-MUL2");
                                return CommandErrorCodes.GeneralApplicationError;
                            }
                            interfaceType = InterfaceType.PRG_MUL2_1to10;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("NFCCOM:", StringComparison.InvariantCultureIgnoreCase)) {
                            startIndexOfCo = arguments[i + 1].IndexOf(":");
                            interfaceName = arguments[i + 1].Substring(startIndexOfCo + 1);

                            // Here the text after the colon is parsed as it stands, so "NFCCOM:5"
                            // passes and "NFCCOM:COM5" is rejected.
                            if (!int.TryParse(interfaceName, out readerIdC)) {
                                Console.WriteLine("Please enter NFC reader COM port in decimal format");
                                return CommandErrorCodes.GeneralApplicationError;
                            }

                            interfaceType = InterfaceType.NFC_COM;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("NFCIP:", StringComparison.InvariantCultureIgnoreCase)) {
                            // Instead of cutting at the first colon, the prefix is removed
                            // case-insensitively and the rest is trimmed, so the address keeps the
                            // colon before its port.
                            interfaceName = arguments[i + 1].Replace("NFCIP:", "", StringComparison.InvariantCultureIgnoreCase).Trim();

                            interfaceType = InterfaceType.NFC_IP;
                            i++;
                        }
                        else if (arguments[i + 1].Contains("NFCBT:", StringComparison.InvariantCultureIgnoreCase)) {
                            // A Bluetooth address in the XX:XX:XX:XX:XX:XX form keeps all of its
                            // colons, because only the prefix text is removed.
                            interfaceName = arguments[i + 1].Replace("NFCBT:", "", StringComparison.InvariantCultureIgnoreCase).Trim();

                            interfaceType = InterfaceType.NFC_IP;
                            i++;
                        }
                        else {
                            // A value with none of the known prefixes fails without a message.
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        break;
                    case "-bp":
                        // The count must parse as an int. The checks after the loop also reject
                        // -BP unless -PI selected an NFC interface.
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Please enter number of ECGs for box programming");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        if (!int.TryParse(arguments[i + 1], out boxProgrammingEcgNumber)) {
                            Console.WriteLine("Please enter number of ECGs for box programming");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        boxProgrammingEnabled = true;
                        i++;
                        break;
                    case "-pod":
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Please enter the seconds to set the PowerOn Delay to");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        // On failure TryParse leaves 0 in the field, but the method returns before
                        // that value could be used. A negative number parses and then acts like an
                        // absent option, because Main applies only values of 0 or more.
                        if (!int.TryParse(arguments[i + 1], out holdOnTimeChange)) {
                            Console.WriteLine("Please enter the seconds to set the PowerOn Delay to");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        i++;
                        break;
                    case "-verbose":
                        isVerbose = true;
                        break;
                    case "-version":
                        // Prints the executable's assembly version followed by the library's
                        // version, then ends the run with success.
                        Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (DLL=" + ProgrammingAPI.ProgrammingAPI.Version + ")");
                        return CommandErrorCodes.OperationCompletedSuccess;
                    case "-help":
                    case "-h":
                        PrintHelp();
                        return CommandErrorCodes.OperationCompletedSuccess;
                    case "-lp":
                        isLabelPrintingEnabled = true;
                        break;
                    case "-spf":
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Spooling folder path missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        // A following token that starts with '-' is taken as the next option
                        // rather than a folder, so "-spf -lp" is rejected as a missing path.
                        if (arguments[i + 1][0] == '-') {
                            Console.WriteLine("Spooling folder path missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        spoolingFolder = arguments[i + 1];
                        i++;
                        break;
                    case "-ldf":
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Label definition file missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        if (arguments[i + 1][0] == '-') {
                            Console.WriteLine("Label definition file missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        labelDefinitionFile = arguments[i + 1];
                        i++;
                        break;
                    case "-r":
                        cmd = CommandFunctions.ReadbackEcg;
                        break;
                    case "-o":
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Readback file name (.osrtur) missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        // The name only has to contain ".osrtur" somewhere, and the match is
                        // case-sensitive: "out.osrtur" passes and "out.OSRTUR" does not.
                        if (!arguments[i + 1].Contains(".osrtur")) {
                            Console.WriteLine("Invalid output file name");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        readbackOutputFile = arguments[i + 1];
                        i++;
                        break;
                    case "-nocloud":
                        // This is applied to the library at once, during parsing, so it already
                        // holds even if a later argument makes parsing fail.
                        ProgrammingAPI.ProgrammingAPI.SetCloudEnable(false);
                        break;
                    case "-noupdateresults":
                        ProgrammingAPI.ProgrammingAPI.SetUpdateResultsEnable(false);
                        break;
                    case "-antennapwr":
                        if (i == arguments.Length - 1) {
                            Console.WriteLine("Antenna power value missing !");
                            Console.WriteLine("Use -h,-help for help");
                            return CommandErrorCodes.NoValidParameterPassed;
                        }
                        // A non-number is rejected, and so is any value above 5, for example 6.
                        if (!int.TryParse(arguments[i + 1], out antennaPowerSelectedIndex)) {
                            Console.WriteLine("Antenna power must be a value between 1 W and 5 W. 0 sets default value (3 W)");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        if (antennaPowerSelectedIndex > 5) {
                            Console.WriteLine("Antenna power must be a value between 1 W and 5 W. 0 sets default value (3 W)");
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        i++;
                        break;
                    case "-ecginfo":
                        cmd = CommandFunctions.ReadEcgGtinFwHwSn;
                        break;
                    case "-lumgtin":
                        cmd = CommandFunctions.ReadLuminaireGtin;
                        break;
                    case "-p":
                        cmd = CommandFunctions.ReadProperties;
                        break;
                    case "-i":
                        cmd = CommandFunctions.QueryDeviceInfo;
                        break;
                    case "-w":
                        // -w needs two values after it. With "-w 3" the length is 2 and i is 0, so
                        // 0 >= 0 fails. "-w 3 FF prod.osrtup" has length 4 and passes.
                        if (i >= arguments.Length - 2) {
                            return CommandErrorCodes.GeneralApplicationError;
                        }

                        // The parameter type is chosen by an exact string comparison; anything but
                        // "3", "4", "5" or "6" fails.
                        switch (arguments[i + 1]) {
                            case "3":
                                parameterType = ApplicationConstants.ParameterType.Group;
                                break;
                            case "4":
                                parameterType = ApplicationConstants.ParameterType.ConfigurationCodeEx;
                                break;
                            case "5":
                                parameterType = ApplicationConstants.ParameterType.ScephiloUnlockPwd;
                                break;
                            case "6":
                                parameterType = ApplicationConstants.ParameterType.BinningBytes;
                                break;

                            default:
                                return CommandErrorCodes.GeneralApplicationError;
                        }
                        // Binning bytes are kept as the raw string. Every other type must be hex,
                        // so "FF" becomes 255, boxed as a ulong.
                        if (parameterType == ApplicationConstants.ParameterType.BinningBytes) {
                            setValue = arguments[i + 2];
                        }
                        else {
                            if (!ulong.TryParse(arguments[i + 2], System.Globalization.NumberStyles.HexNumber, null, out ulongValue)) {
                                Console.WriteLine("Please enter the value to be written in Hex format");
                                return CommandErrorCodes.GeneralApplicationError;
                            }
                            setValue = ulongValue;
                        }
                        cmd = CommandFunctions.WriteParameter;
                        // Skips both consumed values, the type digit and the value.
                        i += 2;
                        break;
                    case "-fp:cloud":
                        // The library is called with false here and with true for -fp:off. Main
                        // already calls it with false before parsing, so -fp:off is what changes
                        // the setting, and whichever of these options comes last wins.
                        ProgrammingAPI.ProgrammingAPI.ConfigureFamilyProgramming(false);
                        break;
                    case "-fp:off":
                        ProgrammingAPI.ProgrammingAPI.ConfigureFamilyProgramming(true);
                        break;
                    case "-build":
                        Console.WriteLine("Build: " + BuildInformation.BuildInfo.GitVersion + " - " + BuildInformation.BuildInfo.BuildTimestamp);
                        return CommandErrorCodes.OperationCompletedSuccess;
                    default:
                        // Any other token starting with '-' is an unknown option. The first bare
                        // token becomes the production file; a second one, as in "a.osrtup
                        // b.osrtup", fails.
                        if (arguments[i][0] == '-') {
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        if (productionFilePathC == null) {
                            productionFilePathC = arguments[i];
                        }
                        else {
                            return CommandErrorCodes.GeneralApplicationError;
                        }
                        break;
                }
            }

            // Check for bad input
            if (productionFilePathC == null &&
                cmd != CommandFunctions.ReadbackEcg &&
                cmd != CommandFunctions.ReadEcgGtinFwHwSn &&
                cmd != CommandFunctions.ReadLuminaireGtin &&
                cmd != CommandFunctions.ReadBarcode) {
                // Only the four read commands may run without a production file. The message
                // appears only with -verbose, but the return code is NoValidParameterPassed either
                // way.
                WriteLineIfVerbose("Production file missing !");
                return CommandErrorCodes.NoValidParameterPassed;
            }
            // Label printing needs a spooling folder. A label definition file is optional, and
            // without one it stays empty.
            if (isLabelPrintingEnabled && string.IsNullOrEmpty(spoolingFolder)) {
                Console.WriteLine("Spooling folder path missing !");
                Console.WriteLine("Use -h,-help for help");
                return CommandErrorCodes.NoValidParameterPassed;
            }
            // Because this check runs after the loop, -PI may come before or after -BP. With no
            // -PI at all the type is still NONE, and this check fails.
            if (boxProgrammingEnabled && !(interfaceType == InterfaceType.NFC)) {
                Console.WriteLine("Box programming only with NFC interface !");
                return CommandErrorCodes.GeneralApplicationError;
            }

            // The path becomes visible to Main only here, after every check has passed.
            productionFilePath = productionFilePathC;
            return CommandErrorCodes.OperationCompletedSuccess;
        }

        /// <summary>
        /// Completion callback passed to Program. It stores the mapped result in retVal,
        /// overwriting anything a status handler set earlier, and then signals
        /// programmingCompleteEvent. In verbose mode the error line shows both the enum name and
        /// its integer value.
        /// </summary>
        static void WriteCompleted(ApplicationConstants.ReturnCode programmingStatus) {
            if (programmingStatus == ApplicationConstants.ReturnCode.OperationCompletedSuccess) {
                WriteLineIfVerbose("");
                WriteLineIfVerbose("Programming procedure completed!");
            }
            else {
                if (isVerbose) {
                    Console.WriteLine("### ERROR --- message: {0} --- code: {1}", programmingStatus, (int)programmingStatus);
                }
            }
            retVal = DLLReturnCode2CmdReturnCode(programmingStatus);
            programmingCompleteEvent.Set();
        }

        void OnProgrammingStart() {
            WriteLineIfVerbose("");
            WriteIfVerbose("Ballast found! Programming: ");
        }

        /// <summary>
        /// Values of 0 and below are not printed, so the first line appears at the first positive
        /// percentage.
        /// </summary>
        static void OnProgressChange(object sender, ValueEventArgs progress) {
            if (progress.Value > 0) {
                WriteLineIfVerbose(progress.Value + "%");
            }
        }

        /// <summary>
        /// Pure progress states are only logged. Error states, and every unlisted code through
        /// default, are mapped into retVal. The success case and PROD_DONE leave retVal alone, so a
        /// later success status does not clear an error recorded earlier. WriteCompleted, however,
        /// overwrites retVal when it runs.
        /// </summary>
        static void OnProgrammingStatusChange(object sender, ProgrammingStatusEventArgs e) {
            switch (e.ReturnCode) {
                case ApplicationConstants.ReturnCode.OperationCompletedSuccess:
                    break;
                case ApplicationConstants.ReturnCode.PROD_RUNNING:
                    WriteLineIfVerbose("Programming Status: Device Detection ...");
                    break;
                case ApplicationConstants.ReturnCode.PROD_SHORT_ADDRESSING:
                    WriteLineIfVerbose("Programming Status: DALI Adressing Started ...");
                    break;
                case ApplicationConstants.ReturnCode.PROD_PREPROCESSING:
                    WriteLineIfVerbose("Programming Status: Pre Processing ...");
                    break;
                case ApplicationConstants.ReturnCode.PROD_WRITING:
                    WriteLineIfVerbose("Programming Status: Programming ...");
                    break;
                case ApplicationConstants.ReturnCode.PROD_POSTPROCESSING:
                    WriteLineIfVerbose("Programming Status: Post Processing ...");
                    break;
                case ApplicationConstants.ReturnCode.PROD_DONE:
                    break;
                case ApplicationConstants.ReturnCode.PROD_CANCELED:
                    WriteLineIfVerbose("Programming Status: Aborted !");
                    // A cancel is set directly to GeneralApplicationError rather than going
                    // through the mapping.
                    retVal = CommandErrorCodes.GeneralApplicationError;
                    break;
                case ApplicationConstants.ReturnCode.PROD_VERIFY_RUNNING:
                    WriteLineIfVerbose("Programming Status: Verifying...");
                    break;
                case ApplicationConstants.ReturnCode.READBACK_CANCELED_BY_USER:
                    WriteLineIfVerbose("Reading Status: Reading canceled by user");
                    break;
                case ApplicationConstants.ReturnCode.Readback_WAITING_FOR_ECG:
                    WriteLineIfVerbose("Reading Status: Waiting for 1 ECG ...");
                    break;
                case ApplicationConstants.ReturnCode.Readback_WORKING:
                    WriteLineIfVerbose("Reading Status: In progress ...");
                    break;
                case ApplicationConstants.ReturnCode.Readback_DONE:
                    WriteLineIfVerbose("Reading Status: Done");
                    break;

                // ECG values outside of range
                case ApplicationConstants.ReturnCode.ECG_PROTECTED:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
                case ApplicationConstants.ReturnCode.ECG_HIGH_TEMPERATURE:
                    // Neither this code nor ECG_INTERNAL_ERROR_INDICATOR is listed in the mapping,
                    // so both become GeneralApplicationError through its default branch.
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
                case ApplicationConstants.ReturnCode.ECG_INTERNAL_ERROR_INDICATOR:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;

                // NFC specific return codes
                case ApplicationConstants.ReturnCode.LuminaireMatchingFail:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
                case ApplicationConstants.ReturnCode.NFCEcgProgrammingInProgress:
                    /* no action, legacy return code
                     * 
                     * This status is returned after a NFC box programming operation host side. It is not returned on the NFC
                     * reader anymore, so this return code in the host should be discarded. */
                    break;
                case ApplicationConstants.ReturnCode.NFCWrongEcgConnected_WrongGtin:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
                case ApplicationConstants.ReturnCode.NFCWrongEcgConnected_FW:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
                default:
                    retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
                    break;
            }
            // Restores the default console colours after every status event.
            Console.ResetColor();
        }

        /// <summary>
        /// Handles device lists raised after QueryDeviceInfo. A null list sets NoDeviceConnected.
        /// An empty but non-null list prints nothing and still counts as success. The printed ECG
        /// numbers start at 0.
        /// </summary>
        static void OnDeviceInfoReceipt(object sender, DeviceInfoReceivedEventArgs deviceInfoList) {
            if (deviceInfoList.Value != null) {
                for (int i = 0; i < deviceInfoList.Value.Count; i++) {
                    Console.WriteLine(" ECG {0}: GTIN = {1}, serial number = {2}", i, deviceInfoList.Value[i].GTIN, deviceInfoList.Value[i].SerialNumber);
                }
                retVal = CommandErrorCodes.OperationCompletedSuccess;
            }
            else {
                Console.WriteLine("No ECGs detected !");
                retVal = CommandErrorCodes.NoDeviceConnected;
            }
        }

        static void OnWriteParameterStatus(object sender, ParameterStatusEventArgs e) {
            // retVal is set before the event is signalled, so Main, which waits on
            // writeParameterStatusEvent, reads the final value. The success message depends only
            // on e.Value being non-null, not on the return code.
            retVal = DLLReturnCode2CmdReturnCode(e.ReturnCode);
            if (e.Value != null) {
                Console.WriteLine("Parameter {0} successfully updated with value {1}", parameterType, e.Value);
            }
            writeParameterStatusEvent.Set();
        }

        /// <summary>
        /// When the event carries no bytes, nothing is written and retVal is left unchanged.
        /// Without -o, the file name is built from the device data; for example, Gtin 123, Fw 4 and
        /// Hw 2 give "DeviceReadback_123_4_2.osrtur" in the Documents folder. With -o, the given
        /// path is used as it stands, so a relative path resolves against the current directory.
        /// </summary>
        static void OnReadbackFileAvailable(object sender, ReadbackFileAvailableEventArgs e) {
            if (e.FileAsByteArray != null) {
                if (readbackOutputFile == null) {
                    readbackOutputFile = string.Format("DeviceReadback_{0}_{1}_{2}.osrtur", e.Gtin, e.Fw, e.Hw);
                    System.IO.File.WriteAllBytes(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), readbackOutputFile), e.FileAsByteArray);
                }
                else {
                    System.IO.File.WriteAllBytes(readbackOutputFile, e.FileAsByteArray);
                }
                WriteLineIfVerbose("Readback file " + readbackOutputFile + " saved");
                WriteLineIfVerbose("ECG read back successful");
                retVal = CommandErrorCodes.OperationCompletedSuccess;
            }
        }

        /// <summary>
        /// The order of steps matters. Family programming is set before parsing so that -fp:off can
        /// override it. The production file is loaded before the handlers are attached. Every
        /// branch that reaches the end passes through the polling loop and then prints and returns
        /// retVal.
        /// </summary>
        static int Main(string[] args) {
            ProgrammingAPI.ProgrammingAPI.ConfigureFamilyProgramming(false);

            retVal = ArgsParser(args);
            if (isOTProgrammerDebugMode) {
                // Prints and returns the parse result, even when it is success, without running
                // any command.
                Console.WriteLine(retVal);
                return Convert.ToInt32(retVal);
            }

            if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                // A parse error is printed by its enum name, unless ArgsParser already printed its
                // own hint, and returned as its integer value.
                if (!HideErrorCode) Console.WriteLine(retVal);
                return Convert.ToInt32(retVal);
            }
            ApplicationConstants.ReturnCode loadProductionFileStatus;

            // Program, -p, -i and -w work from a production file loaded with the chosen interface.
            // The four read commands skip loading and pass the interface to their own API call
            // instead.
            switch (cmd) {
                case CommandFunctions.Program:
                case CommandFunctions.ReadProperties:
                case CommandFunctions.QueryDeviceInfo:
                case CommandFunctions.WriteParameter:
                    // ArgsParser already requires a path for these commands. If none is set, the
                    // current retVal is returned without loading.
                    if (productionFilePath == null) {
                        return Convert.ToInt32(retVal);
                    }
                    loadProductionFileStatus = ProgrammingAPI.ProgrammingAPI.LoadProductionFile(productionFilePath, interfaceType, interfaceName);
                    // A failed load is mapped, printed and returned; for example, FileNotFound
                    // becomes ParamFileNotExists_Readable.
                    if (loadProductionFileStatus != ApplicationConstants.ReturnCode.OperationCompletedSuccess) {
                        retVal = DLLReturnCode2CmdReturnCode(loadProductionFileStatus);
                        Console.WriteLine(retVal);
                        return Convert.ToInt32(retVal);
                    }
                    break;
                case CommandFunctions.ReadbackEcg:
                case CommandFunctions.ReadEcgGtinFwHwSn:
                case CommandFunctions.ReadLuminaireGtin:
                case CommandFunctions.ReadBarcode:
                    break;
            }
            Thread.Sleep(100);

            // Removing each handler before adding it keeps it from being attached twice, so each
            // event reaches its handler once.
            ProgrammingAPI.ProgrammingAPI.ProgressChanged -= OnProgressChange;
            ProgrammingAPI.ProgrammingAPI.ProgrammingStatusChanged -= OnProgrammingStatusChange;
            ProgrammingAPI.ProgrammingAPI.DeviceInfoReceived -= OnDeviceInfoReceipt;
            ProgrammingAPI.ProgrammingAPI.WriteParameterStatus -= OnWriteParameterStatus;
            ProgrammingAPI.ProgrammingAPI.ReadbackFileAvailable -= OnReadbackFileAvailable;

            ProgrammingAPI.ProgrammingAPI.ProgressChanged += OnProgressChange;
            ProgrammingAPI.ProgrammingAPI.ProgrammingStatusChanged += OnProgrammingStatusChange;
            ProgrammingAPI.ProgrammingAPI.DeviceInfoReceived += OnDeviceInfoReceipt;
            ProgrammingAPI.ProgrammingAPI.WriteParameterStatus += OnWriteParameterStatus;
            ProgrammingAPI.ProgrammingAPI.ReadbackFileAvailable += OnReadbackFileAvailable;

            programmingCompleteEvent.Reset();

            switch (cmd) {
                case CommandFunctions.Program:
                    // retVal is checked right after these calls. Since parsing, only a handler
                    // invoked during the call can have changed it; otherwise it still holds the
                    // parse result, success.
                    ProgrammingAPI.ProgrammingAPI.EnableLabelPrinting(isLabelPrintingEnabled);
                    if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                        WriteLineIfVerbose("Could not enable label printing. Report missing. Ensure cloud services are enabled");
                        Console.WriteLine(retVal);
                        return Convert.ToInt32(retVal);
                    }
                    if (isLabelPrintingEnabled) {
                        ProgrammingAPI.ProgrammingAPI.SetSpoolingFolderPath(spoolingFolder);
                        if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                            WriteLineIfVerbose("Spooling folder does not exist or user has no RW access for it");
                            Console.WriteLine(retVal);
                            return Convert.ToInt32(retVal);
                        }
                        // labelDefinitionFile is empty when -ldf was not given, because only the
                        // spooling folder is required.
                        ProgrammingAPI.ProgrammingAPI.SetLabelDefinitionFile(labelDefinitionFile);
                    }
                    if (holdOnTimeChange >= 0) {
                        // Runs only when -pod gave a value of 0 or more. The delay is sent before
                        // programming starts.
                        WriteLineIfVerbose("Setting PowerOn Delay to " + holdOnTimeChange.ToString() + " s ...");
                        ProgrammingAPI.ProgrammingAPI.SetPowerOnDelay(holdOnTimeChange);
                    }
                    WriteLineIfVerbose("Programming started! Waiting for ECG...");
                    // Results come back through WriteCompleted and the status handlers, while the
                    // polling loop below keeps Main running as long as IsWorking is true. The ECG
                    // count is 0 unless -BP was given.
                    ProgrammingAPI.ProgrammingAPI.Program(WriteCompleted, boxProgrammingEcgNumber, antennaPowerSelectedIndex, disablePowerOnCheck);
                    break;
                case CommandFunctions.ReadbackEcg:
                    WriteLineIfVerbose("Reading back ECG started!");
                    loadProductionFileStatus = ProgrammingAPI.ProgrammingAPI.EcgReadback(interfaceType, interfaceName);
                    // The returned status is mapped at once. The readback file itself is written
                    // by OnReadbackFileAvailable when the library raises that event.
                    retVal = DLLReturnCode2CmdReturnCode(loadProductionFileStatus);
                    break;
                case CommandFunctions.ReadEcgGtinFwHwSn:
                    if (interfaceType == InterfaceType.OT_PROGRAMMER) {
                        WriteLineIfVerbose("Reading ModelID of connected ECG...");
                    }
                    else {
                        WriteLineIfVerbose("Reading GTIN, FW and HW major of connected ECG...");
                    }
                    loadProductionFileStatus = ProgrammingAPI.ProgrammingAPI.ReadDriverInfo(out driverInfo, interfaceType, interfaceName);
                    // On failure, only the mapped code is printed at the end. For an OT programmer
                    // the Gtin field is printed as the ModelID. An empty or missing result prints
                    // nothing and leaves the code at success.
                    retVal = DLLReturnCode2CmdReturnCode(loadProductionFileStatus);
                    if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                        break;
                    }
                    if (driverInfo == null || string.IsNullOrEmpty(driverInfo.Gtin)) {
                        break;
                    }
                    if (interfaceType == InterfaceType.OT_PROGRAMMER) {
                        WriteLineIfVerbose("Reading ECG ModelID successful:");
                        Console.WriteLine("ModelID: " + driverInfo.Gtin);
                    }
                    else {
                        WriteLineIfVerbose("Reading ECG GTIN, FW, HW major versions and S/N successful:");
                        Console.WriteLine(driverInfo.ToString());
                    }
                    break;
                case CommandFunctions.ReadLuminaireGtin:
                    WriteLineIfVerbose("Reading luminaire GTIN...");
                    // The GTIN goes into the static luminaireGtin through the out argument. An
                    // empty result prints nothing but still ends with success.
                    loadProductionFileStatus = ProgrammingAPI.ProgrammingAPI.ReadLuminaireGtin(out luminaireGtin, interfaceType, interfaceName);
                    retVal = DLLReturnCode2CmdReturnCode(loadProductionFileStatus);
                    if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                        break;
                    }
                    if (string.IsNullOrEmpty(luminaireGtin)) {
                        break;
                    }
                    WriteLineIfVerbose("Reading Luminaire GTIN successful:");
                    Console.WriteLine("Luminaire GTIN: " + luminaireGtin);
                    break;
                case CommandFunctions.ReadProperties:
                    // -p and -i return retVal as it stands right after their call, skipping the
                    // polling loop and the final print of the code.
                    ReadProperties();
                    return Convert.ToInt32(retVal);
                case CommandFunctions.QueryDeviceInfo:
                    ProgrammingAPI.ProgrammingAPI.QueryDeviceInfo();
                    return Convert.ToInt32(retVal);
                case CommandFunctions.WriteParameter:
                    // The cast to dynamic makes the WriteParameter overload be chosen at run time
                    // from the boxed value, either ulong or string.
                    ProgrammingAPI.ProgrammingAPI.WriteParameter(parameterType, (dynamic)setValue);
                    // Waits for the WriteParameterStatus handler to set retVal before it is
                    // checked.
                    writeParameterStatusEvent.WaitOne();
                    if (retVal != CommandErrorCodes.OperationCompletedSuccess) {
                        Console.WriteLine(retVal);
                        return Convert.ToInt32(retVal);
                    }
                    // After a successful write, a normal programming run follows with a box count
                    // of 0 and antenna index 0.
                    ProgrammingAPI.ProgrammingAPI.Program(WriteCompleted, 0, 0, disablePowerOnCheck);
                    break;
                case CommandFunctions.ReadBarcode:
                    string barcode;
                    // The result comes back directly. A failure keeps its mapped code. A null
                    // barcode with a success status becomes GeneralApplicationError, while an
                    // empty one prints "No barcode found!" and keeps success.
                    ApplicationConstants.ReturnCode res = ProgrammingAPI.ProgrammingAPI.ReadBarcodesBlocking(out barcode, interfaceType, interfaceName);
                    retVal = DLLReturnCode2CmdReturnCode(res);
                    if (res != ApplicationConstants.ReturnCode.OperationCompletedSuccess) {
                        break;
                    }
                    if (barcode == null) {
                        retVal = CommandErrorCodes.GeneralApplicationError;
                        break;
                    }
                    if (string.IsNullOrEmpty(barcode)) {
                        Console.WriteLine("No barcode found!");
                        break;
                    }
                    Console.WriteLine("Barcode: " + barcode);
                    break;
            }

            // Waits while the library reports work, checking for a key press every 50 ms. A key
            // press aborts the operation. Because the key is never read, KeyAvailable stays true
            // and Abort is called on every pass until IsWorking turns false. With redirected input
            // the check throws and is ignored, so the keyboard cannot abort the run.
            while (ProgrammingAPI.ProgrammingAPI.IsWorking()) {
                Thread.Sleep(50);
                bool isConsoleKeyAvailable = false;
                try {
                    isConsoleKeyAvailable = Console.KeyAvailable;
                }
                catch {
                    // System.InvalidOperationException MSG: Cannot see if a key is available when console input has been redirected from a file.
                }
                if (isConsoleKeyAvailable) {
                    ProgrammingAPI.ProgrammingAPI.Abort();
                    Thread.Sleep(50);
                }
            }
            // The code is printed by its enum name and returned as its integer value, which
            // becomes the exit code.
            Console.WriteLine(retVal);
            return Convert.ToInt32(retVal);
        }
    }
}
