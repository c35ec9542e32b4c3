using System;
using RentaVik.DaliHw;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Kind of operation a Dali Action performs.
    /// </summary>
    public enum eDaliActionType
    {
        /// <summary>
        /// No operation.
        /// </summary>
        NoAction = 0x00,
        /// <summary>
        /// Special operation.
        /// </summary>
        SpecialOperation = 0x01,
        /// <summary>
        /// Standard 16 bit Dali command.
        /// </summary>
        StandardCommand = 0x30,
        /// <summary>
        /// Manufacturer specific command.
        /// </summary>
        SyrovioCommand = 0x11,
        /// <summary>
        /// 24 bit Dali command.
        /// </summary>
        ThreeByteCommand = 0x38
    }

    /// <summary>
    /// Dali Special Commands used to operate other operations than Bus communication or Memory management.
    /// 
    /// The address of the Command indicates the operation to perform. <br />
    /// Data in the Data section of a special command indicate its parameters.
    /// </summary>
    public static class cDaliSpecialCommands
    {
        /// <summary>
        /// Set the DTR Register (sent as a 16bit command when 1st 8 bits are 0xA3).
        /// </summary>
        public const byte SetDTR = 0xA3;
 
        /// <summary>
        /// Set the DTR1 Register
        /// </summary>
        public const byte SetDTR1 = 0xC3;

        /// <summary>
        /// Set the DTR2 Register
        /// </summary>
        public const byte SetDTR2 = 0xC5;

        /// <summary>
        /// Tell the ballast to write the currently blocked content into a Memory Location.
        /// </summary>
        /// <remarks>
        /// In this special 16 bit command, set the 1st 8 bit (Address Byte) to the Memory Bank Address<br />
        /// And set the 2nd, set the 2nd 8 bit (Command byte) to the Memory bank Location. Those commands must be send together.
        /// </remarks>
        public const byte WriteMemoryLocation = 0xC7;

        /// <summary>
        /// Initialize a new DALI Frame Exchange.
        /// </summary>
        /// <remarks>
        /// The initialization command allows to change addresses devices if used in conjunction with SetSearchAddress[H|M|L] Commands
        /// </remarks>
        public const byte Initialize = 0xA5;

        /// <summary>
        /// Terminate a new DALI Frame Exchange.
        /// </summary>
        public const byte Terminate = 0xA1;

        /// <summary>
        /// Randomize the Long Addresses of device that have not programmed for an address. 
        /// </summary>
        /// <remarks>
        /// The address and value parts of this command are not meaningful
        /// </remarks>
        public const byte Randomize = 0xA7;


        /// <summary>
        /// Change or set the Short Address of the non-programmed device
        /// </summary>
        /// <remarks>
        /// To Remove an existing device: first send the Withdraw Command, then the ProgramShortAdress with the current data <br />
        /// To Remove/Change an Existing Device: First Dim it to the desired Level (with DtrAs) and store it as SearchLevel (Recall Max) <br />
        /// Note: This command is not bulletproof against short and long address conflicts. Avoid using that command and use it wisely (Specially if you're using Device Type 8)
        /// </remarks>
        public const byte ProgramShortAddress = 0xB7;

        /// <summary>
        /// Set the High Byte of the Random Long Address.
        /// </summary>
        public const byte SetSearchAddressHigh = 0xB1;

        /// <summary>
        /// Set the Mid Byte of the Random Long Address.
        /// </summary>
        public const byte SetSearchAddressMid = 0xB3;

        /// <summary>
        /// Set the Low Byte of the Random Long Address.
        /// </summary>
        public const byte SetSearchAddressLow = 0xB5;

        /// <summary>
        /// Compare 24bit Random Address set with any devce in the line.
        /// </summary>
        /// <remarks>
        /// Devices are not physically removed from the Bus but stop responding when very loew light levels.
        /// The search procedure causes the random generator to start at 24bit offset 
        /// </remarks>
        public const byte Compare = 0xA9;

        /// <summary>
        ///  Set light level of output to 0% (SearchLevel partly not supported).
        /// </summary>
        public const byte Withdraw = 0xAB;

        /// <summary>
        ///  Obtain the short address fo the deviuce
        /// </summary>
        public const byte QueryShortAddress = 0xBB;

        /// <summary>
        ///  Return the value of the DTR register.
        /// </summary>
        public const byte QueryDtr  = 0x98;

        /// <summary>
        ///  Return the value of the DTR1 register.
        /// </summary>
        public const byte QueryDtr1 = 0x9C;

        /// <summary>
        ///  Return the value of the DTR2 register.
        /// </summary>
        public const byte QueryDtr2 = 0x9D;

        /// <summary>
        /// Set the High Byte of the Random Long Address.
        /// </summary>
        public const byte SearchRandomAddressHigh = 0xB1;

        /// <summary>
        /// Set the Mid Byte of the Random Long Address.
        /// </summary>
        public const byte SearchRandomAddressMid = 0xB3;

        /// <summary>
        /// Set the Low Byte of the Random Long Address.
        /// </summary>
        public const byte SearchRandomAddressLow = 0xB5;

        /// <summary>
        /// Enable the operation of a new device type.
        /// </summary>
        public const byte EnableDeviceType = 193;
    }


    /// <summary>
    /// Standard Dali opcodes used to perform different operations.
    /// <remarks>
    /// Opcodes actually go in the ADDRESS field of the Dali Command, without distinction between short, broadcast or group
    /// addresses.
    /// </remarks>
    /// </summary>
    public static class cDaliSpecialOpcodes
    {
        /// <summary>
        /// Recall the MAX Level according to device settings for all receivers, including configured groups and broadcast
        /// </summary>
        public const byte RecallMaxLevel = 0x05;

        /// <summary>
        /// Recall the MIN Level according to device settings for all receivers, including configured groups and broadcast
        /// </summary>
        public const byte RecallMinLevel = 0x06;

        /// <summary>
        /// Allows to read a memory location from a ballast.
        /// </summary>
        /// <remarks>
        /// In this special 16 bit command, set the 1st 8 bit (Address Byte) to the Memory Bank Address and set the 2nd,
        /// set the 2nd 8 bit (Command byte) to the Memory bank Location. Those commands must be send together. <br />
        /// The content of the Memory Bank Leation at the specified address will be stored and can be read by digital word query commads.
        /// </remarks>
        public const byte ReadMemoryLocation = 0xC5;

        /// <summary>
        /// Enable the write operation to a Memory Bank Location.
        /// </summary>
        /// <remarks>
        /// To effectively write the data contained in the DTR Registers to the memory bank, the Command cDaliSpecialCommands.WriteMemoryLocation<br />
        /// Must also be send in the same Frame.
        /// </remarks>
        public const byte EnableWriteMemory = 0x81;

        /// <summary>
        /// Modified a device to use the content of the DTR register as its own Short Address.
        /// </summary>
        public const byte StoreDtrAsShortAddress = 0x80;

        /// <summary>
        /// Save the current level as the physically configured start or system fail level by setting a one in the save watchdog register and store level in DTR0 to memory.
        /// </summary>
        public const byte SavePersistentVariables = 0x22;

        /// <summary>
        /// Reset device memory banks.
        /// </summary>
        public const byte ResetMemoryBank = 0x24;

        /// <summary>
        ///  Return the Current Level of the Device.
        /// </summary>
        public const byte QueryCurrentLevel = 0xA0;

        /// <summary>
        ///  Query the Control Gear
        /// </summary>
        public const byte QueryControlGear = 0x91;

        /// <summary>
        ///  Query the device type of the ballasta addressed.
        /// </summary>
        public const byte QueryDeviceType = 0x99;

        /// <summary>
        ///  Query the next device type after the one that is activated with .
        /// </summary>
        public const byte QueryNextDeviceType = 0xA7;

        /// <summary>
        /// Enable the Quiescent mode to guarantee the quiesence of a single device.
        /// </summary>
        public const byte EnableQuiescentMode = 0x1D;

        /// <summary>
        /// Diable the Quiescent mode.
        /// </summary>
        public const byte DisableQuiescentMode = 0x1E;

        /// <summary>
        ///  Return the High Byte of the DALI Random Address
        /// </summary>
        public const byte QueryRandomAddressHigh = 0xC2;

        /// <summary>
        ///  Return the Mid Byte of the DALI Random Address
        /// </summary>
        public const byte QueryRandomAddressMid = 0xC3;

        /// <summary>
        ///  Return the Low Byte of the DALI Random Address
        /// </summary>
        public const byte QueryRandomAddressLow = 0xC4;

        /// <summary>
        /// Query the colur status of the device (should be device type 8)
        /// </summary>
        public const byte QueryColourStatus = 0b11111000;
    }

}
