using System;
using System.Linq;
using System.Text;

namespace RentaVik.DaliHw
{
    /// <summary>
    ///     Class that defines a HID Transmission Data block in the MagicHID Protocol Communication.
    /// </summary>
    /// <remarks>
    ///     This specific blocks defines the Data Block.
    ///     The bytes are named according to the MagicHID protocol. <c>DataBuffer[0]</c> is the first byte.
    /// </remarks>
    class HidReceptionDataBlock
    {
        /// <summary>
        /// Acces the content of the receiving buffer as it is received 
        /// </summary>
        /// <remarks>Even more RAW than MagicRaw, this class allows to access to the raw data on the packet, even with more raw than just the unstracted data field.</remarks>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte this[int key]
        {
            // The offset is 2, not 1 as on transmission. this[0] maps to DataBuffer[2], which
            // skips the report ID and the byte read as PackageIndex.
            get
            {
                return this.DataBuffer[key + 2];
            }

            set
            {
                this.DataBuffer[key + 2] = value;
            }
        }

        /// <summary>
        /// Get a range of bytes from the hiat communication Buffers
        /// </summary>
        /// <remarks>The Start Offset argument refers to the offset of the data block not including the 1st byte, where the packet type information is rappresented.</remarks>
        /// <param name="Start">Start position (offset)</param>
        /// <param name="Length">Amount of byte to return.</param>
        /// <returns></returns>
        public byte[] GetRange(int Start, int Length)
        {
            // The bound 63 keeps the last index read at 64 or below. For example, Start 60 with
            // Length 3 reads DataBuffer[62..64].
            if (Start + Length > 63 || Start < 0 || Length <= 0) throw new Exception("Out of range!");

            var buf = new byte[Length];

            Array.Copy(this.DataBuffer, Start + 2, buf, 0, Length);

            return buf;
        }

        public void SetRawData(byte[] rawData)
        {
            if (rawData.Length > 65) throw new Exception("Out of range!");

            // Copies into the existing buffer. A shorter input leaves the tail bytes of earlier
            // packets in place.
            Array.Copy(rawData, 0, this.DataBuffer, 0, rawData.Length);
        }

        /// <summary>
        /// The unaltered raw data of the reception buffer
        /// </summary>
        public byte[] RawPacket
        {
            get
            {
                return this.DataBuffer;
            }
        }


        public byte ComType
        {
            get
            {
                return this[0];
            }            
        }

        public byte EventType
        {
            get
            {
                return this[1];
            }            
        }

        public byte PackageIndex
        {
            get
            {
                // Reads DataBuffer[1] directly, bypassing the +2 shift of the indexer.
                return this.DataBuffer[1];
            }
        }

        public byte SequenceNumber
        {
            get
            {
                // Only DaliSequence (0x05) packets with EventType Finish (0x84) carry the number.
                // Every other packet reports 0, which looks the same as a real sequence 0.
                if(EventType == 0x84 && ComType == 0x05)
                {
                    return this[3];
                }
                return 0x00;
            }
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
    ///     Class of the name Query Response packets.
    /// </summary>
    /// <remarks>
    ///     This class extends the <code>HidDataBlock</code> clas with
    ///     facility methos to acces the content of the special HID response packet
    /// called name answer.
    /// </remarks>
    class HidQueryNameAnswer : HidReceptionDataBlock
    {

        public HidQueryNameAnswer(byte[] dataBuffer)
        {
            if (dataBuffer.Length <= 65)
            {
                // Keeps the caller's array without copying it. Arrays shorter than 65 are
                // accepted, so later reads past their end throw.
                DataBuffer = dataBuffer;
            }
            else
            {
                throw new Exception("Wrong Hid packet size!!");
            }
        }

        public string Name {
            get { 
				var ascii = new ASCIIEncoding();
				// The text starts at raw index 6 and stops at the first zero byte or after 50
				// characters. ASCIIEncoding turns bytes above 0x7F into '?'.
				var data = DataBuffer.Skip(6).TakeWhile((element, index) => element != 0 && index < 50).ToArray();
				var s = ascii.GetString(data);
				return s;
			}
        }
    }

    /// <summary>
    /// Block containing the DALI Bus answers to Queries.
    /// </summary>
    /// <remarks>
    /// The blocks offers tools to access the DALI Answers 
    /// </remarks>
    class HidDaliAnswerBlock : HidReceptionDataBlock
    {

        public HidDaliAnswerBlock(byte[] rawData)
        {
            // Stores the given array as it is, with no length check.
            DataBuffer = rawData;
        }

        public HidDaliAnswerBlock(HidReceptionDataBlock rxData)
        {
            // Shares the buffer with rxData, so a later SetRawData on rxData changes this answer
            // too.
            DataBuffer = rxData.RawPacket;
        }   


        /// <summary>
        /// The DALI Frame Count var
        /// </summary>
        /// <remarks>Each DALI frame or command within the Command Buffer is represented as a Bit Field bit within the Frame Count Field</remarks>
        public byte CommandCount
        {
            get
            {
                return this[3];
            }
        }

        /// <summary>
        /// Return the DaliAnswerData at the corresponding index. 
        /// </summary>
        /// <param name="n">The index byte in n*2 format. To access commands one through four, use 1, 2, 3, to access the fifth or beyond, use 4,5,6...</param>
        /// <returns></returns>
        public DaliAnswerData AnswerAt(byte n)
        {
            // Answer n is the byte pair this[7+2n] and this[8+2n]. For example, n=0 reads
            // DataBuffer[9..10] and n=1 reads DataBuffer[11..12].
            return new DaliAnswerData(this[7 + (n << 1)], this[8 + (n << 1)]);
        }
    }
}
