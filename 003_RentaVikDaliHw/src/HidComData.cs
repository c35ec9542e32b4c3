using System;
using System.Linq;


namespace RentaVik.DaliHw
{
    /// <summary>
    ///     Class that defines a HID Transmission Data block in the MagicHID Protocol Communication.
    /// </summary>
    /// <remarks>
    ///     This specific blocks defines the Data Block.
    ///     The bytes are named according to the MagicHID protocol. <c>DataBuffer[0]</c> is the first byte.
    /// </remarks>
    public class HidTransmissionDataBlock
    {
        /// <summary>
        /// Index 0 is the first byte after the report ID slot, so this[0] maps to DataBuffer[1] and
        /// this[5] maps to DataBuffer[6]. Keys from -1 to 63 stay inside the 65-byte array.
        /// </summary>
        public byte this[int key]
        {
            get
            {
                return this.DataBuffer[key + 1];
            }

            set
            {
                this.DataBuffer[key + 1] = value;
            }
        }

        /// <summary>
        /// Set a range of bytes in the hid communication DataBuffer 
        /// </summary>
        /// <remarks>The destination offset is relative to de DataBuffer, not to the HID USB Packet used for Hid communication.
        /// The method will automatically add 1 byte (to leave room to the header byte)</remarks>
        /// <param name="Data">byte array containing the data to be transferred.</param>
        /// <param name="DestOffset">Destination offset in the DataBuffer.</param>
        public void SetRange(byte[] Data, int DestOffset)
        {

            // The bound counts the 64 payload bytes. With the +1 shift, the last index written is
            // at most 64, the end of the buffer.
            if (Data.Length + DestOffset > 64) throw new Exception("Out of range!");

            Array.Copy(Data, 0, this.DataBuffer, DestOffset + 1, Data.Length);
        }

        /// <summary>
        /// Get a range of bytes from the hid communication DataBuffer 
        /// </summary>
        /// <remarks>The destination offset is relative to de DataBuffer, not to the HID USB Packet used for Hid communication.
        /// The method will automatically add 1 byte (to leave room to the header byte)</remarks>
        /// <param name="Start">Start offset from which the data will be read.</param>
        /// <param name="Length">Amount of bytes to read.</param>
        /// <returns></returns>
        public byte[] GetRange(int Start, int Length)
        {
            
            // Uses the same 64-byte payload bound. For example, Start 60 with Length 4 reads
            // DataBuffer[61..64].
            if (Start + Length > 64 || Start < 0 || Length <= 0) throw new Exception("Out of range!");

            var buf = new byte[Length];

            Array.Copy(this.DataBuffer, Start + 1, buf, 0, Length);

            return buf;
        }

        /// <summary>
        /// Obtain the data buffer content withot any modification 
        /// </summary>
        public byte[] RawPacket
        {
            get
            {
                // Returns the live buffer, report ID byte included, not a copy. Writes through it
                // change this block.
                return this.DataBuffer;
            }
        }

        /// <summary>
        ///     The 1st ComType field of the header of the Packet.
        /// </summary>
        /// <remarks>This is actually a Wrapper over DataBuffer[0]</remarks>
        public byte ComType
        {
            get
            {
                return this[0];
            }

            set
            {
                this[0] = value;
            }
        }

        /// <summary>
        ///     The second use of of byte 1 of the header of the Packet, or byte  0 of the payload.
        /// </summary>
        /// <remarks>Witha that confusing description we mean that: For some HW the field "CommandType" is at byte 1, while for other its position1 of the "DataBuffer".</remarks>
        public byte EventType
        {
            get
            {
                return this[1];
            }

            set
            {
                this[1] = value;
            }
        }

        /// <summary>
        ///     The second use of of byte 1 of the header of the Packet, or byte  0 of the payload.
        /// </summary>
        /// <remarks>
        /// Witha that confusing description we mean that: For Dali Sequence Commands, the field "EventType" and "CommandType"
        /// point to the same position. For some HW the field "CommandType" is at byte 1 of the packet (e.g. Magic Name Request), 
        /// while for other its position 1 of the "DataBuffer", or byte 0 of the Data field of the packet (e.g. DALI Master Commands).
        /// </remarks>
        public byte CommandType
        {
            // Shares this[1] with EventType, so setting either one overwrites the other.
            get { return this[1]; }
            set { this[1] = value; }
        }


        /// <summary>
        ///     Protected Buffer or a single HID USB Data Packet. The buffer raw content starts coincides with the first byte of the
        ///     Packet, where ComType (or section) and CommandType (or EventType) or the packet are located. <br />
        ///     We add 1 byte at the begining of the buffer to respect the Report ID wlement of the HID USB packets, thet takes a byte
        ///     before the start of the data packet. <br />
        /// </summary>
        /// <remarks>
        ///     Number of bytes= Number of USB HID Out packet bytes +1 <br />
        ///     Confirmed Max: 65 bytes. 64 HID data payload + 1 Report ID byte
        /// </remarks>
        protected byte[] DataBuffer = new byte[65];
    }




    /// <summary>
    ///     HID Block for the Dali Data Frames and Sequence Command
    /// </summary>
    /// <remarks>
    ///     This HID Block contains a custom build DATA Packet set to send DALI Sequences and Frames to the Magic.
    ///     Status and sequence of the frames and commands can be managed with it.
    /// </remarks>
    class HidTransmissionDaliBlock : HidTransmissionDataBlock
    {
        /// <summary>
        ///     Intialize a new HidTransmissionDaliBlock.
        /// </summary>
        /// <param name="sequence">Specifies the sequence number of the packet.</param>
        public void InitBlock(byte sequence)
        {
            // Only the header is written. Slot bytes from DataBuffer[8] onward keep their old
            // content but are no longer counted, because the count below resets to zero.
            this.ComType = (byte)eHidComType.DaliSequence;
            this.EventType = (byte)eHidDaliSequenceCommands.StartDataBlock;
            this[2] = 0x00;
            this[3] = sequence; // Sequence Number
            // Header byte 4 holds the Finish code, the same value that reception matches in
            // SequenceNumber.
            this[4] = (byte)eHidDaliSequenceCommands.Finish; 
            this[5] = 0x00;       // Command count
            this[6] = 0x00;     // NC
        }

        public HidTransmissionDaliBlock(byte sequence)
        {
            this.InitBlock(sequence);
        }

        public HidTransmissionDaliBlock()
        {
            // A block created without arguments starts at sequence 1.
            this.InitBlock(1);
        }


        public void AppendCommand(byte[] CommandData)
        {
            // At most 13 commands fit: slot n spans DataBuffer[8+4n..11+4n], so slot 12 ends at
            // index 59. Calls made once the block is full are dropped without an error.
            if (CommandCount < 13)
            {
                // Only arrays of exactly 4 bytes are appended; any other length is ignored
                // silently.
                if (CommandData.Length == 4)
                {
                    Array.Copy(CommandData, 0, this.DataBuffer, 8 + (CommandCount << 2), 4);
                    CommandCount++;
                }
            }
        }

        public void AppendCommand(DaliAction action)
        {
            if (CommandCount < 13)
            {
                    // Copies the first 4 bytes of rawData into the next free slot.
                    Array.Copy(action.rawData, 0, this.DataBuffer, 8 + (CommandCount << 2), 4);
                    CommandCount++;
            }
        }
        

        /// <summary>
        ///     Removes the last command of the Frame that buffers.
        /// </summary>
        public void RemoveLast()
        {
            // Only the count drops, and it never goes below zero. The slot bytes stay in place
            // until the next append overwrites them.
            if (CommandCount > 0){ CommandCount--; }
        }

        /// <summary>
        ///     Specifies the amount of commands or frames in the block /frame queue.
        /// </summary>
        public byte CommandCount
        {
            get { return this[5]; }
            // The count changes only through InitBlock, AppendCommand and RemoveLast.
            private set { this[5] = value; }
        }

        /// <summary>
        ///     Sequence Number of the Block.
        /// </summary>
        public byte SequenceNumber
        {
            get { return this[3]; }
            set { this[3] = value; }
        }

    }


    /// <summary>
    ///     Query Supply Event Command.
    /// </summary>
    /// <remarks>
    ///     Requests the state of the Bus power on the Magic to the Master HW.
    /// </remarks>
    class HidDaliMagicQuerySupply : HidTransmissionDataBlock
    {
        public HidDaliMagicQuerySupply()
        {
            // ComType 0x00 is eHidComType.DaliEvent, and 0x50 is eHidDaliEvents.QuerySupply.
            this.ComType = 0x00; // Type: Event
            this.EventType = 0x50; // Type: Query Supply
        }
    }

    /// <summary>
    ///     Query Power Event Command.
    /// </summary>
    /// <remarks>
    ///     Requests the state of the Power Supply on the Magic to the Master HW.
    /// </remarks>
    class HidDaliMagicQueryPower : HidTransmissionDataBlock
    {
        public HidDaliMagicQueryPower()
        {
            this.ComType = 0x00; // Type: Event
            // 0x1E is eHidDaliEvents.QueryPower.
            this.EventType = 0x1E; // Type: Query Power
        }
    }

    /// <summary>
    ///     Turn on Supply Event Command.
    /// </summary>
    /// <remarks>
    ///     Requests the turning ON of the Bus power on the Magic to the Master HW.
    /// </remarks>
    class HidDaliMagicSupplyOn : HidTransmissionDataBlock
    {
        public HidDaliMagicSupplyOn()
        {
            this.ComType = 0x00; // Type: Event
            // 0x52 is eHidDaliEvents.SupplyOn.
            this.EventType = 0x52; // Type: Supply On
        }
    }

    /// <summary>
    ///     Turn off Supply Event Command.
    /// </summary>
    /// <remarks>
    ///     Requests the turning off of the Bus power on the Magic to the Master HW.
    /// </remarks>
    class HidDaliMagicSupplyOff : HidTransmissionDataBlock
    {
        public HidDaliMagicSupplyOff()
        {
            this.ComType = 0x00; // Type: Event
            // 0x51 is eHidDaliEvents.SupplyOff.
            this.EventType = 0x51; // Type: Supply Off
        }
    }

    /// <summary>
    ///     Stop Bus End detection Event Command.
    /// </summary>
    /// <remarks>
    ///     Desactivates the Bus End Detecation routine.
    /// </remarks>
    class HidDaliMagicSpyOff : HidTransmissionDataBlock
    {
        public HidDaliMagicSpyOff()
        {
            this.ComType = 0x00; // Type: Event
            // These are the same bytes that HidDisableSpy writes.
            this.EventType = 0x48; // Type: Spy Off
        }
    }




    /// <summary>
    ///     Query Magic Name Event Command.
    /// </summary>
    /// <remarks>
    ///     Requests the name of the Magic to the Master HW.
    /// </remarks>
    class HidQueryMagicName : HidTransmissionDataBlock
    {
        public HidQueryMagicName()
        {
            // 0x06 is eHidComType.Options, and 0x01 is eHidOptionsCommands.QueryParameter.
            this.ComType = 0x06; 
            this.EventType = 0x01; 
            this[2] = 0x00;
            this[3] = 0x00;       
        }
    }

    class HidQueryMagicVersion : HidTransmissionDataBlock
    {
        public HidQueryMagicVersion()
        {
            this.ComType = 0x00;
            // 0x32 is eHidDaliEvents.QueryVersion.
            this.EventType = 0x32;
            this[2] = 0x00;
            this[3] = 0x00;
        }
    }





    /// <summary>
    ///     Abort sequence Command
    /// </summary>
    /// <remarks>
    ///     Requests the Abortation of the current sequence.
    /// </remarks>
    class HidSendAbort : HidTransmissionDataBlock
    {
        public HidSendAbort()
        {
            // This is the DaliSequence group with eHidDaliSequenceCommands.Abort (0x04).
            this.ComType = 0x05;
            this.EventType = 0x04;
            this[2] = 0x00;
            this[3] = 0x00;
        }
    }



    



    /// <summary>
    ///     Enable Spy Command.
    /// </summary>
    /// <remarks>
    ///     Requests the detection of the Bus State to the Master HW.
    /// </remarks>
    class HidEnableSpy : HidTransmissionDataBlock
    {
        public HidEnableSpy()
        {
            this.ComType = 0x00; // DALI EVents Group
            this.EventType = 0x47; // Event: Start Spy
            this[2] = 0x00; // NOT USED / NOT IMPLEMENTED
            this[3] = 0x00; // NOT USED / NOT IMPLEMENTED
        }
    }

    /// <summary>
    ///     Disable Spy Command.
    /// </summary>
    /// <remarks>
    ///     Requests the detection of the Bus State to the Master HW.
    /// </remarks>
    class HidDisableSpy : HidTransmissionDataBlock
    {
        public HidDisableSpy()
        {
            this.ComType = 0x00; // DALI EVents Group
            this.EventType = 0x48; // Event: Stop Spy
            this[2] = 0x00; // NOT USED / NOT IMPLEMENTED
            this[3] = 0x00; // NOT USED / NOT IMPLEMENTED
        }
    }

}
