/*
 * Builds DALI actions as four-byte records: each object keeps a type tag, a high byte, a low byte
 * and a third byte in one array, plus a KeepAnswer flag and a readable Comment. Every subclass
 * constructor calls the base Setup with fixed or computed bytes, then sets Comment to a fixed text
 * or, in the two general command classes, to a name looked up in the two static tables.
 * GenerateCmdAddressByte turns a short address into the first byte that many subclasses use. Until
 * Setup runs, all four bytes are zero.
 */
using System;
using System.Collections.Generic;

namespace RentaVik.DaliHw
{
    public class DaliAction
    {
        public bool KeepAnswer;
        public string Comment;
        public string Comment2;//do not use, compatibitity

        /// <summary>
        /// Slot 0 holds the type, slot 1 the high byte, slot 2 the low byte and slot 3 the third
        /// byte; the properties below read and write these slots directly.
        /// </summary>
        protected byte[] InternalRawData = new byte[4];

        public DaliAction()
        {
        }

        /// <summary>
        /// Type is assigned before the check because the check reads it back from slot 0. For
        /// SyrovioCommand, bit 0 of thirdByte moves to bit 7 and the byte cast drops the rest: 1
        /// becomes 0x80, and 3 (0x180 after the shift) also becomes 0x80. Other types store
        /// thirdByte unchanged.
        /// </summary>
        protected void Setup(eDaliActionType type, byte highByte, byte lowByte, byte thirdByte, bool keepAnswer)
        {
            KeepAnswer = keepAnswer;
            Type = type;
            HighByte = highByte;
            LowByte = lowByte;
            if (Type == eDaliActionType.SyrovioCommand)
                ThirdByte = (byte)(thirdByte << 7);
            else
                ThirdByte = thirdByte;
        }

        /// <summary>
        /// Addresses 0 to 63 are shifted left and get the low bit set, so 5 gives 0x0B and 63 gives
        /// 0x7F. Any value of 64 or above gives 0xFF, which in DALI is the broadcast command byte.
        /// </summary>
        public static byte GenerateCmdAddressByte(byte Address)
        {
            if (Address < 64) //Direct Addressing
                return (byte)((Address << 1) | 0x01);
            else
                return (byte)0xFF;
        }

        #region Public properties

        /// <summary>
        /// The cast stores only the low byte of the enum value, and the getter casts that byte
        /// back.
        /// </summary>
        public eDaliActionType Type
        {
            set { InternalRawData[0] = (byte)value; }
            get { return (eDaliActionType)InternalRawData[0]; }
        }
        public byte HighByte
        {
            set { InternalRawData[1] = value; }
            get { return InternalRawData[1]; }
        }
        public byte LowByte
        {
            set { InternalRawData[2] = value; }
            get { return InternalRawData[2]; }
        }
        public byte ThirdByte
        {
            set { InternalRawData[3] = value; }
            get { return InternalRawData[3]; }
        }
        /// <summary>
        /// Returns the internal array itself, not a copy, so a caller that writes into it changes
        /// this action's bytes.
        /// </summary>
        public byte[] rawData
        {
            get { return InternalRawData; }
        }

        /// <summary>
        /// Keyed by the low (opcode) byte. The command constructors use it to fill Comment when the
        /// high byte is not a key in DaliSpecialCommandNames.
        /// </summary>
        public static readonly Dictionary<int, string> DaliStandardCommandNames = new Dictionary<int, string>()
        {
            {0x20,"DALI Reset"},
            {0x22,"Save Persistent Variables"},
            {0x23,"Set Operating Mode"},
            {0x2A,"Set Max Level"},
            {0x2B,"Set Min Level"},
            {0x2C,"Set System Failure Level"},
            {0x2D,"Set Power On Level"},
            {0x2E,"Set Fade Time"},
            {0x2F,"Set Fade Rate"},
            {0x30,"Set Extended Fade Time"},

            {0x80,"Set short Address"},
            {0x81,"Enable Write"},

            {0x98,"Query DTR0"},
            {0x9A,"Query Physical Minimum"},
            {0x9C,"Query DTR1"},
            {0x9D,"Query DTR2"},
            {0x9E,"Query Operating Mode"},
            {0xA0,"Query Actual Level"},
            {0xA1,"Query Max Level"},
            {0xA2,"Query Min Level"},
            {0xA3,"Query Power On Level"},
            {0xA4,"Query System Failure"},
            {0xA5,"Query Fade Time/Rate"},
            {0xA8,"Query Extended Fade Time"},
            
            {0xE3,"Select Dimming Curve"},
            {0xE4,"Set Fast Fade Time"},
            {0xEE,"Query Dimming Curve"},
            {0xFD,"Query Fast Fade Time"},

            {0xFA,"Query Color"},
            {0xF8,"Query Color Type"},
        };

        /// <summary>
        /// Keyed by the high byte, because these commands are recognised by their first byte alone.
        /// 0xA1 and 0xA5 are keys here and in the standard table, so the constructors check this
        /// table first.
        /// </summary>
        public static readonly Dictionary<int, string> DaliSpecialCommandNames = new Dictionary<int, string>()
        {
            {0xA1,"Terminate"},
            {0xA5,"Initialize"},
            {0xA7,"Randomize"},
            {0xC1,"Enable Device Type"},
        };
        #endregion

    }


    public class DaliActionStandardCommand : DaliAction
    {
        /// <summary>
        /// Splits the code into two bytes: 0xA500 gives 0xA5 and 0x00, and the name comes from the
        /// special table ("Initialize"). 0x0BA0 has no special high byte, so the low byte 0xA0
        /// gives "Query Actual Level". The comment argument is used only when neither table
        /// matches.
        /// </summary>
        public DaliActionStandardCommand(UInt16 DaliCommandCode, bool keepAnswer = false, string comment = "")
        {
            Setup(eDaliActionType.StandardCommand, (byte)(DaliCommandCode >> 8), (byte)(DaliCommandCode & 0xFF), 0, keepAnswer);
            if (DaliSpecialCommandNames.ContainsKey(DaliCommandCode >> 8))
                Comment = DaliSpecialCommandNames[DaliCommandCode >> 8];
            else if (DaliStandardCommandNames.ContainsKey(DaliCommandCode & 0xFF))
                Comment = DaliStandardCommandNames[DaliCommandCode & 0xFF];
            else
                Comment = comment;
        }

        /// <summary>
        /// Same precedence as the ushort overload, applied to the bytes as given. With the default
        /// opcode 0 and an address that is not a special key, no table matches, so the comment
        /// argument is used.
        /// </summary>
        public DaliActionStandardCommand(byte addressByte, byte opcodeByte = 0, bool keepAnswer = false, string comment = "")
        {
            Setup(eDaliActionType.StandardCommand, addressByte, opcodeByte, 0, keepAnswer);
            if (DaliSpecialCommandNames.ContainsKey(addressByte))
                Comment = DaliSpecialCommandNames[addressByte];
            else if (DaliStandardCommandNames.ContainsKey(opcodeByte))
                Comment = DaliStandardCommandNames[opcodeByte];
            else
                Comment = comment;
        }
    }

    public class DaliActionStandardQueryCommand : DaliAction
    {
        /// <summary>
        /// Like the command constructor, but it appends " (d:N)" with the expected answer unless
        /// the special table matched. For example, 0xFFA0 with 254 gives "Query Actual Level
        /// (d:254)". The type is still StandardCommand.
        /// </summary>
        public DaliActionStandardQueryCommand(UInt16 DaliCommandCode, bool keepAnswer, uint expectedAnswer = 0, string comment = "")
        {
            Setup(eDaliActionType.StandardCommand, (byte)(DaliCommandCode >> 8), (byte)(DaliCommandCode & 0xFF), 0, keepAnswer);
            if (DaliSpecialCommandNames.ContainsKey(DaliCommandCode >> 8))
                Comment = DaliSpecialCommandNames[DaliCommandCode >> 8];
            else if (DaliStandardCommandNames.ContainsKey(DaliCommandCode & 0xFF))
                Comment = DaliStandardCommandNames[DaliCommandCode & 0xFF] + " (d:" + expectedAnswer.ToString() + ")";
            else
                Comment = comment + " (d:" + expectedAnswer.ToString() + ")";
        }

        /// <summary>
        /// Byte form of the query constructor, with the same lookup order and the same " (d:N)"
        /// suffix.
        /// </summary>
        public DaliActionStandardQueryCommand(byte addressByte, byte opcodeByte, bool keepAnswer, uint expectedAnswer, string comment = "")
        {
            Setup(eDaliActionType.StandardCommand, addressByte, opcodeByte, 0, keepAnswer);
            if (DaliSpecialCommandNames.ContainsKey(addressByte))
                Comment = DaliSpecialCommandNames[addressByte];
            else if (DaliStandardCommandNames.ContainsKey(opcodeByte))
                Comment = DaliStandardCommandNames[opcodeByte] + " (d:" + expectedAnswer.ToString() + ")";
            else
                Comment = comment + " (d:" + expectedAnswer.ToString() + ")";
        }

    }

    /// <summary>
    /// The first byte is fixed at 0xA3 and the value goes in the low byte. 0xA3 is not a key in
    /// either name table, so Comment is set directly.
    /// </summary>
    public class DaliActionSetDTR : DaliAction
    {
        public DaliActionSetDTR(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xA3, value, 0, false);
            Comment = "Set DTR 0";
        }
    }

    public class DaliActionSetDTR1 : DaliAction
    {
        public DaliActionSetDTR1(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xC3, value, 0, false);
            Comment = "Set DTR 1";
        }
    }

    public class DaliActionSetDTR2 : DaliAction
    {
        public DaliActionSetDTR2(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xC5, value, 0, false);
            Comment = "Set DTR 2";
        }
    }

    /// <summary>
    /// The address passes through GenerateCmdAddressByte, so 64 or above becomes 0xFF. KeepAnswer
    /// is true here, unlike most other fixed actions.
    /// </summary>
    public class DaliActionReadMemory : DaliAction
    {
        public DaliActionReadMemory(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xC5, 0, true);
            Comment = "Read Memory";
        }
    }

    public class DaliActionEnableWriteMemory : DaliAction
    {
        public DaliActionEnableWriteMemory(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x81, 0, false);
            Comment = "Enable Write";
        }
    }

    /// <summary>
    /// The first byte is fixed at 0xC7 and the data goes in the low byte. KeepAnswer is true, and
    /// the data is shown in decimal in Comment, so 200 gives "Write Memory (d:200)".
    /// </summary>
    public class DaliActionWriteMemoryLocation : DaliAction
    {
        public DaliActionWriteMemoryLocation(byte data)
        {
            Setup(eDaliActionType.StandardCommand, 0xC7, data, 0, true);
            Comment = "Write Memory (d:" + data.ToString() + ")";
        }
    }

    /// <summary>
    /// Uses the same 0xC7 first byte as DaliActionWriteMemoryLocation, with a fixed data byte and
    /// KeepAnswer set.
    /// </summary>
    public class DaliActionWriteMemoryLocationLockByteUnlock : DaliAction
    {
        public DaliActionWriteMemoryLocationLockByteUnlock()
        {
            Setup(eDaliActionType.StandardCommand, 0xC7, 0x55, 0, true);
            Comment = "Unlock Bank";
        }
    }

    /// <summary>
    /// Same form as the unlock action; only the fixed data byte differs.
    /// </summary>
    public class DaliActionWriteMemoryLocationLockByteLock : DaliAction
    {
        public DaliActionWriteMemoryLocationLockByteLock()
        {
            Setup(eDaliActionType.StandardCommand, 0xC7, 0xFF, 0, true);
            Comment = "Lock Bank";
        }
    }

    /// <summary>
    /// The two overloads differ only in KeepAnswer: this one always passes false.
    /// </summary>
    public class DaliActionQueryActualLevel : DaliAction
    {
        public DaliActionQueryActualLevel(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xA0, 0, false);
            Comment = "Query Actual Level";
        }
        public DaliActionQueryActualLevel(byte address, bool keep)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xA0, 0, keep);
            Comment = "Query Actual Level";
        }
    }

    /// <summary>
    /// The two overloads differ only in KeepAnswer, and both use opcode 0x91 on the generated
    /// address byte.
    /// </summary>
    public class DaliActionQueryControlGear : DaliAction
    {
        public DaliActionQueryControlGear(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x91, 0, false);
            Comment = "Query Control Gear";
        }
        public DaliActionQueryControlGear(byte address, bool keep)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x91, 0, keep);
            Comment = "Query Control Gear";
        }
    }

    /// <summary>
    /// Opcode 0x24 on the generated address byte, so an address of 64 or above targets 0xFF.
    /// </summary>
    public class DaliActionResetBank : DaliAction
    {
        public DaliActionResetBank(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x24, 0, false);
            Comment = "Reset Bank";
        }
    }

    /// <summary>
    /// Takes the code apart by bits. Bits 8 to 15 become the high byte, bits 0 to 7 the low byte
    /// and bit 16 the third byte, and Setup then moves that bit to bit 7. So 0x1ABCD gives 0xAB,
    /// 0xCD and 0x80, and any bits above 16 are ignored. "X3" pads to at least three hex digits, so
    /// 0x5 shows as "0x005".
    /// </summary>
    public class DaliActionSyrovioCommand : DaliAction
    {
        public DaliActionSyrovioCommand(uint DaliCommandCode)
        {
            Setup(eDaliActionType.SyrovioCommand, (byte)((DaliCommandCode >> 8) & 0xFF), (byte)(DaliCommandCode  & 0xFF), (byte)((DaliCommandCode >> 16) & 0x01), false);
            Comment = "Syrovio Command (d:0x" + DaliCommandCode.ToString("X3") + ")";
        }
        /// <summary>
        /// Same byte layout and Comment as the first overload; only KeepAnswer comes from the
        /// caller.
        /// </summary>
        public DaliActionSyrovioCommand(uint DaliCommandCode, bool keepAnswer)
        {
            Setup(eDaliActionType.SyrovioCommand, (byte)((DaliCommandCode >> 8) & 0xFF), (byte)(DaliCommandCode & 0xFF), (byte)((DaliCommandCode >> 16) & 0x01), keepAnswer);
            Comment = "Syrovio Command (d:0x" + DaliCommandCode.ToString("X3") + ")";
        }
    }

    /// <summary>
    /// Clearing the low bit of the generated byte gives the direct arc power form, so address 5
    /// gives 0x0A and 64 or above gives 0xFE. The level is cast to a byte, so 256 becomes 0 and -1
    /// becomes 0xFF. Comment is not set here, so it keeps its default null.
    /// </summary>
    public class DaliActionSetLevel : DaliAction
    {
        public DaliActionSetLevel(byte address, int level)
        {
            Setup(eDaliActionType.StandardCommand, (byte)(GenerateCmdAddressByte(address) & 0xFE), (byte)level, 0, false); //Direct arc power 
        }
    }

    /// <summary>
    /// Opcode 0x05 on the generated address byte, with no answer kept.
    /// </summary>
    public class DaliActionRecallMax : DaliAction
    {
        public DaliActionRecallMax(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x05, 0, false);
            Comment = "Recall Max Level";
        }
    }

    /// <summary>
    /// Same as DaliActionRecallMax but with opcode 0x06.
    /// </summary>
    public class DaliActionRecallMin : DaliAction
    {
        public DaliActionRecallMin(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0x06, 0, false);
            Comment = "Recall Min Level";
        }
    }

    /// <summary>
    /// The three random address queries differ only in opcode: 0xC2, 0xC3 and 0xC4. None of them
    /// keeps the answer.
    /// </summary>
    public class DaliActionQueryRandomAddressHigh : DaliAction
    {
        public DaliActionQueryRandomAddressHigh(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xC2, 0, false);
            Comment = "Query Random Address High";
        }
    }

    public class DaliActionQueryRandomAddressMid : DaliAction
    {
        public DaliActionQueryRandomAddressMid(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xC3, 0, false);
            Comment = "Query Random Address Mid";
        }
    }

    public class DaliActionQueryRandomAddressLow : DaliAction
    {
        public DaliActionQueryRandomAddressLow(byte address)
        {
            Setup(eDaliActionType.StandardCommand, GenerateCmdAddressByte(address), 0xC4, 0, false);
            Comment = "Query Random Address Low";
        }
    }


    /// <summary>
    /// The three search actions fix the first byte at 0xB1, 0xB3 or 0xB5, and each carries one
    /// caller-supplied byte as its low byte.
    /// </summary>
    public class DaliActionSearchRandomAddressHigh : DaliAction
    {
        public DaliActionSearchRandomAddressHigh(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xB1, value, 0, false);
            Comment = "Search Random Address High";
        }
    }

    public class DaliActionSearchRandomAddressMid : DaliAction
    {
        public DaliActionSearchRandomAddressMid(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xB3, value, 0, false);
            Comment = "Search Random Address Mid";
        }
    }

    public class DaliActionSearchRandomAddressLow : DaliAction
    {
        public DaliActionSearchRandomAddressLow(byte value)
        {
            Setup(eDaliActionType.StandardCommand, 0xB5, value, 0, false);
            Comment = "Search Random Address Low";
        }
    }

    /// <summary>
    /// Initialize, Terminate and Randomize use first bytes that are keys in
    /// DaliSpecialCommandNames. Here Comment is written directly instead of looked up, and the low
    /// byte is 0.
    /// </summary>
    public class DaliActionInitialize : DaliAction
    {
        public DaliActionInitialize()
        {
            Setup(eDaliActionType.StandardCommand, 0xA5, 0, 0, false);
            Comment = "Initialize";
        }
    }

    public class DaliActionTerminate : DaliAction
    {
        public DaliActionTerminate()
        {
            Setup(eDaliActionType.StandardCommand, 0xA1, 0, 0, false);
            Comment = "Terminate";
        }
    }

    public class DaliActionRandomize : DaliAction
    {
        public DaliActionRandomize()
        {
            Setup(eDaliActionType.StandardCommand, 0xA7, 0, 0, false);
            Comment = "Randomize";
        }
    }
}
