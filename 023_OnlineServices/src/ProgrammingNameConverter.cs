/*
 * Translates ECG driver names into the short keys used in the programming-data JSON. Subdevice
 * names map to short codes (MSK-0 to ms0), and Sub:Prop property names become shortSub:shortProp.
 * DALI property names map to two-letter codes, to which callers add DaliPropertiesPrefix. All
 * three lookups ignore case and return unknown names unchanged, while
 * SpecialHandlingSubdeviceProperties lists the password pairs that get masked instead of sent.
 */
using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.XmlData;

namespace OnlineServices
{
    internal static class ProgrammingNameConverter
    {
        public const string DaliPropertiesPrefix = "da:";

        /// <summary>
        /// Declared above the dictionaries because static initializers run in textual order. If it
        /// sat below them, they would receive null and fall back to the default case-sensitive
        /// comparer.
        /// </summary>
        static StringComparer comparer = StringComparer.OrdinalIgnoreCase;
        public static Dictionary<string, string> SubDeviceDictionary = new Dictionary<string, string>(comparer)
        {
            { "Astro-0", "as0" },
            { "Astro-1", "as1" },
            { "Astro-2", "as2" },
            { "Bank1", "in1" },
            { "Bank207", "in7" },
            { "ConstLum-0", "cl0" },
            { "D2D-0", "dd0" },
            { "D2W-0", "dw0" },
            { "DexalPSU-0", "dx0" },
            { "DG-0", "dg0" },
            { "Emergency-0", "em0" },
            { "EOL-0", "eo0" },
            { "GFM-0", "gf0" },
            { "GFM-1", "gf1" },
            { "Info-0", "op0" },
            { "MD-0", "md0" },
            { "MSK-0", "ms0" },
            { "OTConfig-0", "ot0" },
            { "OTConfig-1", "ot1 " },
            { "OTConfig-2", "ot2" },
            { "OTConfig-3", "ot3" },
            { "PD-0", "pd0" },
            { "PwmConfig-0", "pw0" },
            { "SD-0", "sd0" },
            { "SD-1", "sd1" },
            { "TDiCorridor-0", "td0" },
            { "TDiCorridor-1", "td1" },
            { "TDiCorridor-2", "td2" },
            { "TDiCorridor-3", "td3" },
            { "TDiCorridor-4", "td4" },
            { "TDiCorridor-5", "td5" },
            { "TF-0", "tf0" },
            { "ThermProt-0", "tp0" },
            { "ThermProt-1", "tp1" },
            { "ThermProt-2", "tp2" },
            { "TWA-0", "tw0" },
            { "ZeroToTen-0", "zt0" },
        };
        
        /// <summary>
        /// Applies only to the part after the colon. For example, ConstLum-0:Command-ClmEnable
        /// under cl0 becomes cl0:EN.
        /// </summary>
        public static Dictionary<string, string> PropertyDictionary = new Dictionary<string, string>(comparer)
        {
            { "Command-ClmEnable", "EN" },
            { "ConfigLock-DaliParamLock", "Lock" },
            { "AdjustmentLevel0", "L0" },
            { "AdjustmentLevel1", "L1" },
            { "AdjustmentLevel2", "L2" },
            { "AdjustmentLevel3", "L3" },
            { "AdjustmentLevel4", "L4" },
            { "AdjustmentLevel5", "L5" },
            { "AdjustmentLevel6", "L6" },
            { "AdjustmentLevel7", "L7" },
            { "AdjustmentLevel8", "L8" },
            { "Time0", "T0" },
            { "Time1", "T1" },
            { "Time2", "T2" },
            { "Time3", "T3" },
            { "Time4", "T4" },
            { "Time5", "T5" },
            { "Time6", "T6" },
            { "Time7", "T7" },
            { "Time8", "T8" },
        };

        /// <summary>
        /// Results carry no prefix; GetDaliJSonData prepends "da:".
        /// </summary>
        public static Dictionary<string, string> DaliPropertyDictionary = new Dictionary<string, string>(comparer)
        {
            { "PowerOnLevel", "po" },
            { "SystemFailureLevel", "sf" },
            { "MaxLevel", "ma" },
            { "MinLevel", "mi" },
            { "DimmingCurve", "dc" }
        };

        // Subdevices that have to be treated individually because the internal number does not match
        // the ProgrammingDataAPI model
        // first part is from ECG driver, second is from data api model. Started with old driver names, but moved to new
        public static List<Tuple<string, string>> SpecialHandlingSubdeviceProperties = new List<Tuple<string, string>>
        {
            new Tuple<string, string>("MSK-0", "MSK-0:MasterPwd"),
            new Tuple<string, string>("MSK-0", "MSK-0:ServicePwd"),
            new Tuple<string, string>("Pwd1-1","Pwd1-1:Password"),
            new Tuple<string, string>("Pwd2-1", "Pwd2-1:Password")
        };

        /// <summary>
        /// An unlisted name is returned as given, so Pwd1-1 stays Pwd1-1 in the key.
        /// </summary>
        public static string ConvertSubdeviceName(string subName)
        {
            if (SubDeviceDictionary.ContainsKey(subName))
            {
                return SubDeviceDictionary[subName];
            }
            return subName;
        }

        /// <summary>
        /// Only a name with exactly one colon is rewritten, and its subdevice part is replaced by
        /// reducedSubName. For example, "MSK-0:ServicePwd" with ms0 gives "ms0:ServicePwd", while
        /// "A:B:C" or a name without a colon comes back unchanged.
        /// </summary>
        public static string ConvertPropertyName(string pName, string reducedSubName)
        {
            var splitNames = pName.Split(':');
            if (splitNames.Length == 2)
            {
                var modName = splitNames[1];
                if( PropertyDictionary.ContainsKey(splitNames[1]) )
                {
                    modName = PropertyDictionary[splitNames[1]];
                }
                return reducedSubName + ":" + modName;
            }


            return pName;
        }

        public static string ConvertDaliPropertyName(string pName)
        {
            if (DaliPropertyDictionary.ContainsKey(pName))
            {
                return DaliPropertyDictionary[pName];
            }

            return pName;
        }
    }
}
