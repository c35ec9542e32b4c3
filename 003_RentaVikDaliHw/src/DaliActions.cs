/*
 * Wraps single DALI commands as DaliAction subclasses. Each constructor passes Setup an action
 * type, up to three frame bytes and a keep flag, then sets a readable Comment.
 */
using System;

namespace RentaVik.DaliHw
{
    public class DaliActionProgramShortAddress : DaliAction
    {
        public DaliActionProgramShortAddress(byte value)
        {
            // The special command fills the first byte and the converted value the second, the
            // reverse of the query below.
            this.Setup(eDaliActionType.StandardCommand, cDaliSpecialCommands.ProgramShortAddress, GenerateCmdAddressByte(value), 0, false);
            this.Comment = "Search Random Address Low";
        }
    }

    public class DaliActionQueryColourStatus : DaliAction
    {
        public DaliActionQueryColourStatus(byte address)
        {
            this.Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), cDaliSpecialOpcodes.QueryColourStatus, 0, false);
            this.Comment = "Query Colour Status";
        }

        /// <summary>
        /// Identical to the other overload except that it forwards keep to Setup instead of false.
        /// </summary>
        public DaliActionQueryColourStatus(byte address, bool keep)
        {
            this.Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), cDaliSpecialOpcodes.QueryColourStatus, 0, keep);
            this.Comment = "Query Colour Status";
        }
    }

    public class DaliActionEnableDeviceType : DaliAction
    {
        public DaliActionEnableDeviceType(byte value)
        {
            // The value enters the second byte as is, not through GenerateCmdAddressByte.
            this.Setup(eDaliActionType.StandardCommand, cDaliSpecialCommands.EnableDeviceType, value, 0, false);
            this.Comment = "Enable Device Type";
        }
    }

    public class DaliActionStartQuiescentMode : DaliAction
    {
        public DaliActionStartQuiescentMode(byte address)
        {
            // This is a 24-bit frame made of the address byte, a fixed 0xFE, then the opcode as
            // the third byte.
            this.Setup(eDaliActionType.ThreeByteCommand, GenerateCmdAddressByte(address), 0xFE, cDaliSpecialOpcodes.EnableQuiescentMode, false);
            this.Comment = "Enable Quiescent Mode";
        }
    }
}
