/*
 * Helpers for hardware interfaces: reading the reader library's assembly version, renaming a HID
 * device matched by its serial number, and mapping numeric reader types to display names. The
 * rename opens the device, sends one 65-byte report and reads one reply. It reports success only
 * if the open and both transfers complete.
 */
using HidSharp;
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;

namespace RentaVik.CommonHw
{
    public static class InterfaceUtil
    {
        public static string GetObidDllVersion()
        {
            return Assembly.GetAssembly(typeof(NORTAVIO.ReaderModule)).GetName().Version.ToString();
        }

        public static bool RenameDaliMagic(DaliMagicInterface magic, string newName)
        {
            // The limit of 50 keeps the name inside the 65-byte report, because the name is copied
            // from offset 5 (5 + 50 = 55).
            if (newName.Length > 50)
            {
                return false;
            }

            var foundDevices = DeviceList.Local.GetHidDevices(0x0681, 0x0049).ToList();

            // Picks the device whose HID serial number equals the interface's serial number, so
            // the rename reaches only that unit.
            HidDevice hidDevice = foundDevices.ToList().FirstOrDefault(x => x.GetSerialNumber().Equals(magic.SerialNumber));

            if (hidDevice == null)
            {
                return false;
            }

            HidStream stream;

            byte[] cmdRenameDaliMagic = new byte[65];
            cmdRenameDaliMagic[1] = 6;   // MagicCtrl_GOTO
            cmdRenameDaliMagic[2] = 2;   // rename
            cmdRenameDaliMagic[3] = 0;   // padding
            // ASCII encoding turns non-ASCII characters into '?', and the report bytes after the
            // name stay zero.
            byte[] arrayName = Encoding.ASCII.GetBytes(newName);
            Array.Copy(arrayName, 0, cmdRenameDaliMagic, 5, arrayName.Length);
            
            try
            {
                if (hidDevice.TryOpen(out stream))
                {
                    stream.Flush();
                    stream.ReadTimeout = 300;

                    // write command
                    stream.Write(cmdRenameDaliMagic);
                    // read reply
                    stream.Read();
                    stream.Flush();
                    stream.Close();
                    return true;
                }

            }
            catch { } // ignore pbc magic in production App

            return false;
        }

        public static string GetReaderNameFromType(uint type)
        {
			switch (type)
			{
				case 45:
					return "LR1002";
				case 86:
					return "CPR30";
				case 77:
					return "MR102";
				case 142:
				case 398:
					return "EccoSmart HF-BLE";
				case 654:
					return "EccoSmart HF-BLE-2D";
				default:
					// Any other value, such as 999, yields "Unknown, type: 999".
					return "Unknown, type: " + type;
			}
        }
	}
}
