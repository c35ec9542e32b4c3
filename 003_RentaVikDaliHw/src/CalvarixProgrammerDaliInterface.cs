/*
 * Drives a DALI bus through a serial programmer by wrapping command bytes in checksummed frames
 * and matching the frames against fixed-length replies. A frame is built in layers: an address and
 * command pair gets a command, offset and length header, and GeneratePacket(byte[]) then adds a
 * 0x3A start byte, a one-byte sum checksum and CR LF. Open has to run first, because it creates
 * the port and switches the programmer mode, expecting an 8-byte reply whose fifth byte is 0x55.
 * SendCommand, SendCommandDouble and ExecuteSequence all go through SendCommandGeneral, which
 * reads a 9-byte acknowledgement and then an 8-byte answer.
 */
using System;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using RentaVik.Common;

namespace RentaVik.DaliHw
{
    public class CalvarixProgrammerDaliInterface : DaliHwInterface, ILogger
    {
        SerialPort comDevice;
        public event EventHandler<LogEventArgs> OnLog;

        /// <summary>
        /// The output is the payload plus four bytes: 0x3A, the payload, its checksum, then 13 and
        /// 10. For example, payload 37 00 02 A1 05 sums to 223, so the frame is 3A 37 00 02 A1 05
        /// DF 0D 0A.
        /// </summary>
        byte[] GeneratePacket(byte[] packet)
        {
            byte[] outPacket = new byte[packet.Length + 4];

            outPacket[0] = 0x3A;
            System.Array.Copy(packet, 0, outPacket, 1, packet.Length);

            // Only payload bytes are summed, not the 0x3A start byte, and masking keeps the low
            // byte, so a sum of 300 is stored as 44.
            int checksum = packet.Sum(x => x) & 0xFF;
            outPacket[outPacket.Length - 3] = (byte)(checksum);
            outPacket[outPacket.Length - 2] = 13;
            outPacket[outPacket.Length - 1] = 10;

            return outPacket;
        }

        byte[] GeneratePacket(byte command, byte offset, byte length, byte[] data)
        {
            byte[] outPacket = new byte[data.Length + 3];
            outPacket[0] = command;
            outPacket[1] = offset;
            outPacket[2] = length;
            System.Array.Copy(data, 0, outPacket, 3, data.Length);

            return GeneratePacket(outPacket);
        }

        /// <summary>
        /// Keeps the two lowest-order bytes of the int, high byte first. Reversing on little-endian
        /// hosts makes the array big-endian, so for 0x0000FE80 the bytes 00 00 FE 80 give FE 80
        /// after two are skipped.
        /// </summary>
        byte[] GeneratePacketDali(int daliEncoding)
        {
            byte[] tmp = BitConverter.GetBytes(daliEncoding);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(tmp);

            tmp = tmp.Skip(2).Take(2).ToArray();

            return GeneratePacket(0x37, 0x00, 0x02, tmp);
        }

        byte[] GeneratePacketDali(byte address, byte command)
        {
            return GeneratePacket(0x37, 0x00, 0x02, new byte[] { address, command });
        }

        /// <summary>
        /// Mirrors the framing rule. It sums indices 1 to Length-4, skipping the start byte, and
        /// compares the low byte with the byte at Length-3. For a 9-byte reply it sums indices 1 to
        /// 5 and checks index 6.
        /// </summary>
        bool VerifyChecksum(byte[] data)
        {
            int checksum = 0;
            for (int i = 1; i < data.Length - 3; i++)
                checksum += data[i];
            //Take the LSB
            checksum &= 0xFF;

            return (checksum == data[data.Length - 3]);
        }

        /// <summary>
        /// Discarding input right after the write drops leftover bytes, so the next WaitForData
        /// counts only bytes that arrive after this call.
        /// </summary>
        void WriteData(byte[] data)
        {
            comDevice.Write(data, 0, data.Length);
            comDevice.DiscardInBuffer();
        }

        /// <summary>
        /// Spins on BytesToRead until length bytes are buffered, or returns null once the
        /// millisecond timeout passes. It reads exactly length bytes and leaves any extra bytes
        /// buffered.
        /// </summary>
        byte[] WaitForData(int length, int timeout)
        {
            CancellationTokenSource timedOut = new CancellationTokenSource(timeout);

            //Wait all data
            while (comDevice.BytesToRead < length)
            {
                if (timedOut.IsCancellationRequested)
                    //Timeout
                    return null;
            }

            byte[] data = new byte[length];
            comDevice.Read(data, 0, length);

            return data;
        }

        byte[] WaitForData(int length, CancellationToken token)
        {
            //Wait all data
            while (comDevice.BytesToRead < length)
            {
                if (token.IsCancellationRequested)
                    return null;

                Thread.Sleep(1);
            }

            byte[] data = new byte[length];
            comDevice.Read(data, 0, length);

            return data;
        }

        /// <summary>
        /// Returns type 201 for non-standard actions without any serial traffic. If the 9-byte
        /// acknowledgement is missing, it throws MagicDaliTimeout; if the acknowledgement has a bad
        /// checksum, it throws MagicDaliMagicFailure. A single send then reads an 8-byte answer. No
        /// answer gives type 3 with answer 0, and a bad answer checksum throws MagicDaliTimeout. A
        /// double send repeats the frame and returns only the second send's answer.
        /// </summary>
        private DaliAnswerData SendCommandGeneral(DaliAction dCommand, bool isDouble)
        {
            if (dCommand.Type != eDaliActionType.StandardCommand)
                return new DaliAnswerData(201, 0);

            byte[] packet = GeneratePacketDali(dCommand.HighByte, dCommand.LowByte);

            WriteData(packet);

            //Now wait for the answer
            CancellationTokenSource answerTimeout = new CancellationTokenSource(isDouble ? 70 : 90);

            // The acknowledgement and the answer share this one token, so both must arrive within
            // 90 ms of the write for a single send, or 70 ms for the first part of a double send.
            byte[] answerData = WaitForData(9, answerTimeout.Token);
            if ((answerData == null) || (!VerifyChecksum(answerData)))
            {
                if (answerData == null)
                    throw new MagicDaliTimeout("Programmer Response Timeout");
                else
                {
                    OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Programmer Checksum Failed. Packet: " + BitConverter.ToString(answerData)));
                    throw new MagicDaliMagicFailure("Programmer Checksum Failed: " + BitConverter.ToString(answerData));    //Checksum fail
                }
            }

            // Busy-waits out the rest of the 70 ms window, so the second frame goes out at least
            // 70 ms after the first. The first send's answer is not read, and WriteData's discard
            // drops it if it is already buffered.
            if (isDouble)
            {
                while (!answerTimeout.IsCancellationRequested);  //Wait until Answerless command sent then send again the DALI command
            }
            else
            {
                answerData = WaitForData(8, answerTimeout.Token);
                if (answerData == null)
                    return new DaliAnswerData(3, 0);
                else if (!VerifyChecksum(answerData))
                {
                    OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Programmer Checksum Failed. Packet: " + BitConverter.ToString(answerData)));
                    throw new MagicDaliTimeout("Programmer Response Checksum Failed: " + BitConverter.ToString(answerData));
                }

                // Under the checksum rule, an 8-byte reply carries four payload bytes at indices 1
                // to 4. The last of them, index 4, becomes the answer.
                return new DaliAnswerData(2, answerData[4]);
            }

            //Second transmission
            packet = GeneratePacketDali(dCommand.HighByte, dCommand.LowByte);
            WriteData(packet);

            //Now wait for the answer
            answerTimeout = new CancellationTokenSource(90);

            answerData = WaitForData(9, answerTimeout.Token);
            if ((answerData == null) || (!VerifyChecksum(answerData)))
            {
                if (answerData == null)
                    throw new MagicDaliTimeout("Programmer Response Timeout");
                else
                {
                    OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Programmer Checksum Failed. Packet: " + BitConverter.ToString(answerData)));
                    throw new MagicDaliMagicFailure("Programmer Checksum Failed");
                }
            }

            answerData = WaitForData(8, answerTimeout.Token);
            if (answerData == null)
                return new DaliAnswerData(3, 0);
            else if (!VerifyChecksum(answerData))
            {
                OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Programmer Checksum Failed. Packet: " + BitConverter.ToString(answerData)));
                throw new MagicDaliTimeout("Programmer Response Checksum Failed");
            }

            return new DaliAnswerData(2, answerData[4]);
        }

        //
        //public functions
        //


        public CalvarixProgrammerDaliInterface(CancellationToken haltRequestToken, bool GenerateCommandOutput = false) : base(haltRequestToken, GenerateCommandOutput)
        {
        }

        /// <summary>
        /// name is the serial port name; if it is null or empty, Open throws before any port is
        /// created. The port opens at 9600 baud with 8 data bits, no parity and one stop bit, and
        /// the mode-change frame then gets 100 ms for its 8-byte reply.
        /// </summary>
        public override void Open(string name = null, string serialNumber = null)
        {
            if (string.IsNullOrEmpty(name))
                throw new Exception("Invalid connetion string");

            comDevice = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
            comDevice.Open();

            if (!comDevice.IsOpen)
            {
                OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Cannot open COM port!"));
                throw new Exception("Cannot open COM port!");
            }

            //Set in programmer mode
            byte[] data = new byte[] { 0x21, 0x00, 0x01, 0x04 };
            WriteData(GeneratePacket(data));

            //Check if there is answer
            byte[] recData = WaitForData(8, 100);
            // A missing reply, a bad checksum or a fifth byte other than 0x55 closes the port
            // before the exception, so a failed Open leaves no port open.
            if ((recData == null) || (!VerifyChecksum(recData)) || (recData[4] != 0x55))
            {
                OnLog?.Invoke(this, new LogEventArgs(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.Session, "Cannot change Programmer mode!"));
                comDevice.Close();
                throw new Exception("Cannot change Programmer mode!");
            }
        }

        /// <summary>
        /// This programmer sends every command to the bus and records none, so the list is empty.
        /// </summary>
        public override string GetGeneratedCommandList(string outputType)
        {
            return string.Empty;
        }

        public override void Close()
        {
            if ((comDevice != null) && comDevice.IsOpen)
                comDevice.Close();
        }

        public override void SwitchPowerOn(int currentLevel = 0)
        {
            //No power control
        }

        public override void SwitchPowerOff()
        {
            //No power control
        }

        public override void CheckAndPowerOn(int currentLevel = 0)
        {
            //No power control
        }

        public override DaliAnswerData SendCommand(DaliAction dCommand)
        {
            return SendCommandGeneral(dCommand, false);
        }

        public override DaliAnswerData SendCommandDouble(DaliAction dCommand)
        {
            return SendCommandGeneral(dCommand, true);
        }

	    /// <summary>
	    /// An empty queue reports progress (1, 1) and returns. Otherwise progress is reported after
	    /// each send with the zero-based index, so ten actions report 0 to 9 out of 10. An
	    /// exception from SendCommand stops the loop and leaves the earlier answers in AnswersList.
	    /// </summary>
	    public override void ExecuteSequence(Action<int,int> ProcessProgressFunction = null)
        {
            //Clear the list
            AnswersList.Clear();
            if (ActionsBuffer.Count == 0)
            {
                if (ProcessProgressFunction != null)
                    ProcessProgressFunction(1, 1);

                return;
            }
            
            for (int i = 0; i < ActionsBuffer.Count; i++)
            {
                AnswersList.Add(SendCommand(ActionsBuffer[i]));

                if (ProcessProgressFunction != null)
                    ProcessProgressFunction(i, ActionsBuffer.Count);
            }
        }

    }

}
