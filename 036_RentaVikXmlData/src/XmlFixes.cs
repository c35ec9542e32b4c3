/*
 * Adjusts a loaded ECG description in place where its XML data needs correcting, and converts lock
 * keys between formats. FixSubdevicesKnownBugs looks at each subdevice's program name. Depending
 * on the name, it changes access types, skip flags, the programming flag or byte order, or copies
 * the power-on level into a dim level. FixAllocationsInterface fills in empty allocation
 * interfaces when the description lists exactly one programming interface.
 */
using RentaVik.Common;
using System;
using System.Linq;

namespace RentaVik.XmlData
{
    public static class ActiveRefConstants
    {
        public const string SystemDateTime = "System.Date.Time";
        public const string SystemYear = "System.Date.YY";
        public const string SystemWeek = "System.Date.WW";
    }

    public class XmlFixes
    {
        //---------------------------------------------------------------
        public static void FixSubdevicesKnownBugs(EcgDescriptionData ecgDescription)
        {
            // A null SubDevices section or a null SubDevice list leaves the description unchanged.
            if (ecgDescription.SubDevices != null && ecgDescription.SubDevices.SubDevice != null)
            {
                foreach (var subdevice in ecgDescription.SubDevices.SubDevice)
                {
                    // The branches are exclusive: only the first name that matches is acted on for
                    // each subdevice.
                    if (Utils.StrCmpT(subdevice.PgmName, "PwmConfig-0"))
                    {
                        foreach (var item in subdevice.Properties)
                        {
                            item.AccessType = "RW";
                        }
                    }
                    else if (Utils.StrContains(subdevice.PgmName, "Pwd1-") || Utils.StrContains(subdevice.PgmName, "Pwd2-"))
                    {
                        // The match is on a substring, so any property whose name contains
                        // ":EncryptedPassword" qualifies, and only the first one found is changed.
                        // Being marked to skip means ExtractGeneralProgrammableData leaves it out
                        // even when access type is ignored.
                        var tempProp = subdevice.FindProperty(":EncryptedPassword");
                        if (tempProp != null)
                        {
                            tempProp.AccessType = "R";
                            tempProp.InternalSkipProgramming = true;
                        }
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData-0"))
                    {
                        // Every ValData variant is taken out of programming, so
                        // ExtractGeneralProgrammableData returns an empty list for it.
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData202-0"))
                    {
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData203-0"))
                    {
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData204-0"))
                    {
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData205-0"))
                    {
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "ValData206-0"))
                    {
                        subdevice.Programming = false;
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "3DIM"))
                    {
                        // Ecg has bug with InverseBit...always 0.. HAS to be constrained not to be bug in firmware!!! DO NOT change!!!
                        var inverseBitProp = subdevice.FindProperty("3DIM:SDInverseBit");
                        var dimProp = subdevice.FindProperty("3DIM:DimLevel_1");    // FFFFFF - DimLevel_1 set to highest dim level
                        // PowerOnLevel is looked up by substring in the description-level
                        // DALIProperties, not in the subdevice.
                        var poLevel = ecgDescription.DALIProperties.FindProperty("PowerOnLevel");

                        // Instance 0's DimLevel_1 is overwritten with instance 0's PowerOnLevel
                        // set value only when the inverse bit reads 1. If any of the three
                        // properties is missing, nothing changes.
                        if (inverseBitProp != null && inverseBitProp.GetSetValueInt(0) == 1)
                        {
                            if (dimProp != null && poLevel != null)
                            {
                                dimProp.SetSetValue(poLevel.GetSetValue(0), 0);
                            }
                        }
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "Astro-0"))
                    {
                        var opMode = subdevice.FindProperty("Astro-0:ControlStatus-OpMode");
                        var dimProp = subdevice.FindProperty("Astro-0:DimLevel_1");
                        var poLevel = ecgDescription.DALIProperties.FindProperty("PowerOnLevel");

                        // Op mode 3 causes the same copy of PowerOnLevel into DimLevel_1 as the
                        // 3DIM branch; any other mode leaves the dim level as loaded.
                        if (opMode != null && opMode.GetSetValueInt(0) == 3) // Manual Dimming...Active Ref
                        {
                            if (dimProp != null && poLevel != null)
                            {
                                dimProp.SetSetValue(poLevel.GetSetValue(0), 0);
                            }
                        }
                    }
                    else if (Utils.StrCmpT(subdevice.PgmName, "NFC3"))  // Detection of the memory order is not so easy.
                    {
                        // Every allocation of every NFC3 property is forced to non-network byte
                        // order, whatever the XML said.
                        foreach (var item in subdevice.Properties)
                        {
                            foreach (var alloc in item.Allocations)
                            {
                                alloc.NetworkByteOrder = false;
                            }
                        }
                    }
                }
            }
        }

        //-------------------------------------------------------------
        public static uint ConvertKey(uint key, LockKeyType source, LockKeyType destination)
        {
            // When source and destination types are the same, the key is returned unchanged.
            if (source == destination)
            {
                return key;
            }
            else if (source == LockKeyType.MSK && destination == LockKeyType.OEM)
            {
                // MSK to OEM has no conversion and yields 0; so does any pair that involves
                // Unknown.
                return 0;
            }
            else if (source == LockKeyType.OEM && destination == LockKeyType.MSK)
            {
                // Takes the four lowest decimal digits and puts each into its own byte, with the
                // lowest digit in the lowest byte. For example, 1234 becomes bytes 1,2,3,4 from
                // high to low, which is 0x01020304. Higher digits are dropped, so 51234 gives the
                // same result.
                uint d = key;
                uint b1 = d % 10;
                d = d / 10;
                uint b2 = b1 + (d % 10) * (256);
                d = d / 10;
                uint b3 = b2 + (d % 10) * (256 * 256);
                d = d / 10;
                uint b4 = b3 + (d % 10) * (256 * 256 * 256);
                return b4;
            }
            return 0;
        }

        //-------------------------------------------------------------
        private static string ConvertProgrammingInterface(string pInterface)
        {
            // Order matters: text that contains DALI wins over NFC, which wins over OSR-SER. Any
            // other text writes to the console and throws, which aborts FixAllocationsInterface
            // partway through.
            if (Utils.StrContains(pInterface, "DALI"))
            {
                return "DALI";
            }
            if (Utils.StrContains(pInterface, "NFC"))
            {
                return "NFC";
            }
            if (Utils.StrContains(pInterface, "OSR-SER"))
            {
                return "OSR-SER";
            }
            Console.WriteLine("Error in XmlFixes!");
            throw new Exception("Unknown interface!!");
        }

        public static void FixAllocationsInterface(EcgDescriptionData ecgDescription)
        {
            // Nothing happens unless exactly one programming interface is listed; with zero or
            // several, empty allocation interfaces stay empty.
            if (ecgDescription.GetProgrammingInterfaceList().Count == 1)
            {
                string pInterface = ecgDescription.GetProgrammingInterfaceList().First();
                // A missing SubDevices section leaves everything as it is.
                if (ecgDescription?.SubDevices?.SubDevice != null)
                {
                    foreach (var subdevice in ecgDescription.SubDevices.SubDevice)
                    {
                        if (subdevice.Properties != null)
                        {
                            foreach (var property in subdevice.Properties)
                            {
                                if (property.Allocations != null)
                                {
                                    foreach (var alloc in property.Allocations)
                                    {
                                        // Only null or empty Interface_Xml values are filled;
                                        // explicit values are kept. The normalized name is written
                                        // rather than the raw list entry, and an unrecognized
                                        // entry throws at the first empty allocation.
                                        if (alloc.Interface_Xml == null || alloc.Interface_Xml.Length == 0)
                                        {
                                            alloc.Interface_Xml = XmlFixes.ConvertProgrammingInterface(pInterface);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
