using System;
using System.Collections.Generic;
using System.IO;
using RentaVik.Common;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingCommon
{
    /// <summary>
    /// The programming interfaces the user added by hand (serial, TCP and Bluetooth readers and
    /// programmers), kept as 036's SavedInterfaceData in SavedInterfaces.xml beside the cloud
    /// configuration. Written from DalteLio's (035) settings pane, which calls it.
    /// </summary>
    public static class ProgrammingInterfaceCommonUtils
    {
        private static string SavedInterfacesFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tuner4TRONIC", "RentaVik4", "SavedInterfaces.xml");

        /// <summary>
        /// The saved list; an empty one when the file is missing or unreadable.
        /// </summary>
        public static SavedInterfaceData GetSavedInterfacesData()
        {
            try
            {
                if (File.Exists(SavedInterfacesFile))
                    return SavedInterfaceData.Decode(File.ReadAllText(SavedInterfacesFile)) ?? new SavedInterfaceData();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return new SavedInterfaceData();
        }

        public static void StoreSavedInterfacesData(SavedInterfaceData data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedInterfacesFile));
            File.WriteAllText(SavedInterfacesFile, data.GetXmlCode());
        }

        /// <summary>
        /// The saved interfaces as programming interfaces (marked IsSaved, SaveId = UniqueID), when
        /// the scan asks for them: SELRETEC readers on COM, IP or BT, PRG-MUL2 programmers (INV)
        /// in DALI mode and OT programmers (OSR) on their port.
        /// </summary>
        public static List<ProgrammingInterfaceBase> LoadSavedInterface(InterfaceScanType scanType)
        {
            var result = new List<ProgrammingInterfaceBase>();
            if (!scanType.HasFlag(InterfaceScanType.ScanTypeScanInterfaceSaved))
                return result;

            foreach (var saved in GetSavedInterfacesData().Interfaces)
            {
                ProgrammingInterfaceBase pi = null;
                uint.TryParse(saved.Type, out uint readerType);
                if (Utils.StrCmp(saved.InterfaceType, "SELRETEC"))
                {
                    if (Utils.StrCmp(saved.PortType, "COM") && uint.TryParse(saved.Port?.ToUpperInvariant().Replace("COM", ""), out uint port))
                        pi = new NfcSelretecInterface(ReaderPortType.COM, port, saved.Name, readerType, saved.Extra);
                    else if (Utils.StrCmp(saved.PortType, "IP"))
                        pi = new NfcSelretecInterface(ReaderPortType.TCP, saved.Port, saved.Name, readerType, saved.Extra, saved.SerialNumber);
                    else if (Utils.StrCmp(saved.PortType, "BT"))
                        pi = new NfcSelretecInterface(ReaderPortType.BT, saved.Port, saved.Name, readerType, saved.Extra, saved.SerialNumber);
                }
                else if (Utils.StrCmp(saved.InterfaceType, "INV"))
                {
                    pi = new CalvarixProgrammerDali(saved.Port, saved.Extra, saved.SerialNumber);
                }
                else if (Utils.StrCmp(saved.InterfaceType, "OSR"))
                {
                    pi = new OtProgrammerInterface(saved.Port, saved.Extra);
                }

                if (pi != null)
                {
                    pi.IsSaved = true;
                    pi.SaveId = saved.UniqueID;
                    result.Add(pi);
                }
            }
            return result;
        }
    }
}
