/*
 * Decides whether two driver GTINs denote the same device, using a mapping table loaded on first
 * use from devices.xml under the common application data folder. Each map pairs an InvGtin with an
 * OsGtin, and every lookup takes the first pair holding the given GTIN on either side. Once
 * loaded, the table stays in a static field for all later calls.
 */
namespace RentaVik.FamilyProgramming
{
    using System;
    using System.Linq;
    using RentaVik.XmlData;

    /// <summary>
    /// This class wraps device.xml(data) and expose functions related to GTIN
    /// matching and translation
    /// </summary>
    public static class FamilyProgrammingDeviceList
    {
        static DeviceXmlRoot DeviceList;
        /// <summary>
        /// On a load failure DeviceList stays null and false is returned, so the next call tries to
        /// load again.
        /// </summary>
        static bool PreloadDeviceList()
        {
            if (DeviceList == null)
            {
                try
                {
                    DeviceList = DeviceXmlRoot.Deserialize(
                    System.IO.File.ReadAllText(
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Tuner4tronic4\\data\\devices.xml")));
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Equal GTINs match without loading the table. For a pair with Inv 10 and Os 20, (10, 20)
        /// and (20, 10) are true and (10, 30) is false. A GTIN that is not in the table matches
        /// only itself.
        /// </summary>
        public static bool IsTheSameEcg(ulong gtinEcg1, ulong gtinEcg2)
        {
            if (gtinEcg1 == gtinEcg2)
                return true;

            if (!PreloadDeviceList())
                return false;

            var result = DeviceList.InvSyrovioMapping.Maps.FirstOrDefault(x => x.InvGtin == gtinEcg1 || x.OsGtin == gtinEcg1);
            if (result == null)
                return false;

            if (result.InvGtin == gtinEcg1)
                return gtinEcg2 == result.OsGtin;
            else
                return gtinEcg2 == result.InvGtin;
        }

        /// <summary>
        /// Hardware and then firmware must be equal before the GTIN table is consulted; callers
        /// that omit hardware compare 0 with 0.
        /// </summary>
        public static bool ExtendedEcgComparison(ulong gtin1, ulong gtin2, int fw1, int fw2, int hw1 = 0, int hw2 = 0)
        {
            if (hw1 != hw2)
                return false;
            if (fw1 != fw2)
                return false;

            return IsTheSameEcg(gtin1, gtin2);
        }

        /// <summary>
        /// Returns 0 both when the table cannot load and when the GTIN has no pair.
        /// </summary>
        public static ulong GetOtherGtin(ulong gtin)
        {
            if (!PreloadDeviceList())
                return 0;

            var result = DeviceList.InvSyrovioMapping.Maps.FirstOrDefault(x => x.InvGtin == gtin || x.OsGtin == gtin);
            if (result == null)
                return 0;

            if (result.InvGtin == gtin)
                return result.OsGtin;
            else
                return result.InvGtin;
        }

        /// <summary>
        /// Returns the InvGtin side of the pair; an unpaired GTIN comes back unchanged, while a
        /// failed table load gives 0.
        /// </summary>
        public static ulong GetCalvarixGtinOrDefault(ulong gtin)
        {
            if (!PreloadDeviceList())
                return 0;

            var result = DeviceList.InvSyrovioMapping.Maps.FirstOrDefault(x => x.InvGtin == gtin || x.OsGtin == gtin);
            if (result == null)
                return gtin;

            return result.InvGtin;
        }
    }
}
