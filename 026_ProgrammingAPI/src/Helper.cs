/*
 * Declares a callback that receives a programming return code, and a static holder for two enums:
 * the interface kinds and the readback kinds.
 */
using Microsoft.Win32;

namespace ProgrammingAPI
{
    public delegate void WriteCompleteCallback(ApplicationConstants.ReturnCode programmingStatus);

    public static class Helper
    {

        public enum InterfaceType
        {
            None = 0,
            DALI,
            OSRSER,
            /// <summary>
            /// The explicit 4 leaves 3 unused, and NFC_Com is derived from it as 5.
            /// </summary>
            NFC = 4,
            NFC_Com = NFC + 1,
            NFC_Ip = NFC + 2,
            NFC_Bt = NFC + 2,
            PRG_MUL2_Dali,
            PRG_MUL2_1to10,
            ListGenerator = 100,

            // The command-line tool's names.
            NONE = None,
            /// <summary>
            /// The aliases reuse existing values, so OT_PROGRAMMER equals OSRSER, which is 2.
            /// </summary>
            OT_PROGRAMMER = OSRSER,
            NFC_COM = NFC_Com,
            NFC_IP = NFC_Ip
        }

        internal enum ReadbackType
        {
            Complete = 0,
            DriverInfo,
            LuminaireGTIN,
        }
    }
}
