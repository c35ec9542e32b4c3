/*
 * Translates a short property name of the form "subDevice:property" into its long name by looking
 * up each half in one of two case-insensitive tables, passing any half with no entry through
 * unchanged. Names without exactly one colon are returned as they are.
 */
using System;
using System.Collections.Generic;

namespace evvito.Services.ProductionFileService
{
    public class NameTranslator
    {
        public static string ConvertName(string shortName)
        {
            string[] parts = shortName.Split(':');
            // Names with no colon or more than one, such as "EN" or "a:b:c", are not translated.
            if (parts.Length != 2)
            {
                return shortName;
            }

            // Most sub-device entries already end with a colon, but "da" maps to an empty string,
            // so "da:ma" becomes just "MaxLevel".
            string longName = ConvertString(SubDeviceDictionary, parts[0]);
            // A colon is added only after an unknown sub-device name passed through, so "xx:yy"
            // stays "xx:yy"; "md0:po" gives "MD-0:" plus "PowerOnLevel".
            if (longName.Length > 0 && !longName.EndsWith(':'))
            {
                longName += ":";
            }
            longName += ConvertString(PropertyDictionary, parts[1]);

            // DriverSW-19165
            if (longName == "MD-0:StopLevel")
            {
                // The MD-0 stop level is renamed to the form without the instance suffix.
                longName = "MD:StopLevel";
            }

            return longName;
        }

        /// <summary>
        /// Returns the name unchanged when the table has no entry for it.
        /// </summary>
        private static string ConvertString(Dictionary<string, string> dictionary, string name)
        {
            if (dictionary.TryGetValue(name, out string longName))
            {
                return longName;
            }

            return name;
        }

        /// <summary>
        /// Must stay above both tables, because static field initializers run in textual order;
        /// declared later, it would still be null when the dictionaries are built, and their
        /// lookups would become case-sensitive.
        /// </summary>
        static StringComparer _comparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Keys match ignoring case, so "MD0" and "md0" both map to "MD-0:".
        /// </summary>
        private static Dictionary<string, string> SubDeviceDictionary = new Dictionary<string, string>(_comparer)
        {
            { "as0", "Astro-0:" },
            { "as1", "Astro-1:" },
            { "as2", "Astro-2:" },
            { "in1", "Bank1:" },
            { "in7", "Bank207:" },
            { "cl0", "ConstLum-0:" },
            { "dd0", "D2D-0:" },
            { "dw0", "D2W-0:" },
            { "dx0", "DexalPSU-0:" },
            { "dg0", "DG-0:" },
            { "em0", "Emergency-0:" },
            { "eo0", "EOL-0:" },
            { "gf0", "GFM-0:" },
            { "gf1", "GFM-1:" },
            { "op0", "Info-0:" },
            { "md0", "MD-0:" },
            { "ms0", "MSK-0:" },
            { "ot0", "OTConfig-0:" },
            { "ot1", "OTConfig-1:" },
            { "ot2", "OTConfig-2:" },
            { "ot3", "OTConfig-3:" },
            { "pd0", "PD-0:" },
            { "pw0", "PwmConfig-0:" },
            { "sd0", "SD-0:" },
            { "sd1", "SD-1:" },
            { "td0", "TDiCorridor-0:" },
            { "td1", "TDiCorridor-1:" },
            { "td2", "TDiCorridor-2:" },
            { "td3", "TDiCorridor-3:" },
            { "td4", "TDiCorridor-4:" },
            { "td5", "TDiCorridor-5:" },
            { "tf0", "TF-0:" },
            { "tp0", "ThermProt-0:" },
            { "tp1", "ThermProt-1:" },
            { "tp2", "ThermProt-2:" },
            { "tw0", "TWA-0:" },
            { "zt0", "ZeroToTen-0:" },
            { "da", "" }
        };

        private static Dictionary<string, string> PropertyDictionary = new Dictionary<string, string>(_comparer)
        {
            { "EN", "Command-ClmEnable" },
            { "Lock", "ConfigLock-DaliParamLock" },
            { "L0", "AdjustmentLevel0" },
            { "L1", "AdjustmentLevel1" },
            { "L2", "AdjustmentLevel2" },
            { "L3", "AdjustmentLevel3" },
            { "L4", "AdjustmentLevel4" },
            { "L5", "AdjustmentLevel5" },
            { "L6", "AdjustmentLevel6" },
            { "L7", "AdjustmentLevel7" },
            { "L8", "AdjustmentLevel8" },
            { "T0", "Time0" },
            { "T1", "Time1" },
            { "T2", "Time2" },
            { "T3", "Time3" },
            { "T4", "Time4" },
            { "T5", "Time5" },
            { "T6", "Time6" },
            { "T7", "Time7" },
            { "T8", "Time8" },
            { "po", "PowerOnLevel" },
            { "sf", "SystemFailureLevel" },
            { "ma", "MaxLevel" },
            { "mi", "MinLevel" },
            { "dc", "DimmingCurve" }
        };
    }
}
