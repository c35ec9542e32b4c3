/*
 * Runs the same framed serial exchange as the first programmer class. GeneratePacket builds each
 * request, WriteData clears input and sends it, and WaitForData and VerifyChecksum check each
 * reply frame. Open, or the constructor that borrows another programmer's port, must supply
 * ComPort first. Read and Write chunk transfers by MaxBlockSize. Read keeps going past a failed
 * block and zero-fills it. The connection poll selects bank 0 and then tries both read commands.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace OneToTenHW
{
    /// <summary>
    /// Same framing and flow as OneToTenCalvarixHw, but uses commands 0x55/0x56 for reads and 0x57
    /// for writes, supports bank selection, and keeps the 0x35/0x36 read for gear that answers only
    /// to it.
    /// </summary>
    public class OneToTenCalvarixHwDx2 : IOneToTenHwProgrammer
    {
        /// <summary>
        /// Stays null until Open runs or another programmer's port is passed in.
        /// </summary>
        private SerialPort ComPort;
        private int MaxBlockSize;
        /// <summary>
        /// Frame layout: 0x3a, payload, low byte of the payload sum, 0x0d, 0x0a. For example,
        /// payload 21 00 01 03 becomes 3a 21 00 01 03 25 0d 0a.
        /// </summary>
        private byte[] GeneratePacket(byte[] packet)
        {
            var wrapped = new byte[packet.Length + 4];
            wrapped[0] = 0x3a;
            Array.Copy(packet, 0, wrapped, 1, packet.Length);
            var checksum = packet.Sum((x) => x) & 0xff;
            wrapped[wrapped.Length - 3] = (byte)checksum;
            wrapped[wrapped.Length - 2] = 0x0d;
            wrapped[wrapped.Length - 1] = 0x0a;
            return wrapped;
        }

        private byte[] GeneratePacket(byte command, byte offset, byte length, byte[] data)
        {
            var packet = new byte[data.Length + 3];
            packet[0] = command;
            packet[1] = offset;
            packet[2] = length;
            Array.Copy(data, 0, packet, 3, data.Length);
            return GeneratePacket(packet);
        }
        /// <summary>
        /// Checks the low byte of the sum of indices 1 to Length-4 against index Length-3.
        /// </summary>
        private bool VerifyChecksum(byte[] data)
        {
            var checksum = 0;
            for (int i = 1; i < data.Length - 3; i++)
            {
                checksum += data[i];
            }
            checksum &= 0xff;
            return checksum == data[data.Length - 3];
        }
        public OneToTenCalvarixHwDx2()
        {
            MaxBlockSize = 8;
        }

        /// <summary>
        /// Shares the port of the given programmer, which is presumably already open, so Open is
        /// not called.
        /// </summary>
        public OneToTenCalvarixHwDx2(IOneToTenHwProgrammer oneToTen)
        {
            MaxBlockSize = 8;
            ComPort = oneToTen.GetPort();
        }

        private void WriteData(byte[] data)
        {
            // Clearing input first keeps leftovers from the previous exchange out of this reply.
            ComPort.DiscardInBuffer();
            ComPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Returns null if length bytes are not buffered within timeout milliseconds. Extra
        /// buffered bytes stay in the buffer until the next WriteData discards them.
        /// </summary>
        private byte[] WaitForData(int length, int timeout)
        {
            CancellationTokenSource cts = new CancellationTokenSource(timeout);
            while (ComPort.BytesToRead < length)
            {
                if (cts.IsCancellationRequested)
                {
                    return null;
                }
                Thread.Sleep(1);
            }
            byte[] data = new byte[length];
            ComPort.Read(data, 0, length);
            return data;
        }

        public void Open(string connectString)
        {
            // The link runs at 9600 baud, 8 data bits, no parity, one stop bit. A failed
            // mode-change reply closes the port before the exception is thrown.
            ComPort = new SerialPort(connectString, 9600, Parity.None, 8, StopBits.One);
            ComPort.Open();
            if (!ComPort.IsOpen)
            {
                throw new Exception("Cannot open COM port!");
            }
            var data = new byte[] { 0x21, 0x00, 0x01, 0x03 };
            WriteData(GeneratePacket(data));
            var rxData = WaitForData(8, 100);
            if (rxData == null || !VerifyChecksum(rxData) || rxData[4] != 0x55)
            {
                ComPort.Close();
                throw new Exception("Cannot change Programmer mode!");
            }
        }

        public void Close()
        {
            if (ComPort != null && ComPort.IsOpen)
            {
                ComPort.Close();
            }
        }

        public void Reset()
        {
            WriteData(GeneratePacket(0x39, 0x00, 0x01, new byte[] { 0x00 }));
        }

        public bool LedControl(int ledStatus)
        {
            return true;
        }

        public bool ReadGeneral(int address, int length, out byte[] data)
        {
            data = null;
            // Expects an 8-byte frame, then a frame of length+7 bytes whose second byte is 0x56,
            // followed by the address and length. Data starts at index 4, so a 3-byte read waits
            // for 10 bytes.
            WriteData(GeneratePacket(0x55, (byte)address, 0x01, new byte[] { (byte)length }));
            var rxData = WaitForData(8, 100);
            if (rxData == null || !VerifyChecksum(rxData))
            {
                return false;
            }
            rxData = WaitForData(length + 7, 100);
            // Since the received byte is compared with the int address, only addresses 0 to 255
            // can pass.
            if (rxData == null || !VerifyChecksum(rxData) || rxData[1] != 0x56 || rxData[2] != address || rxData[3] != length)
            {
                return false;
            }
            data = new byte[length];
            Array.Copy(rxData, 4, data, 0, length);
            return true;
        }

        /// <summary>
        /// Identical exchange to ReadGeneral except for request 0x35 and reply marker 0x36.
        /// </summary>
        public bool ReadGeneralLegacy(int address, int length, out byte[] data)
        {
            data = null;
            WriteData(GeneratePacket(0x35, (byte)address, 0x01, new byte[] { (byte)length }));
            var rxData = WaitForData(8, 100);
            if (rxData == null || !VerifyChecksum(rxData))
            {
                return false;
            }
            rxData = WaitForData(length + 7, 100);
            if (rxData == null || !VerifyChecksum(rxData) || rxData[1] != 0x36 || rxData[2] != address || rxData[3] != length)
            {
                return false;
            }
            data = new byte[length];
            Array.Copy(rxData, 4, data, 0, length);
            return true;
        }

        public bool ReadByteLegacy(int address, out byte value)
        {
            var result = ReadGeneralLegacy(address, 1, out byte[] data);
            value = (byte)(result ? data[0] : 0);
            return result;
        }
        /// <summary>
        /// If the read fails, value is 0, so only the returned flag shows success.
        /// </summary>
        public bool ReadByte(int address, out byte value)
        {
            var result = ReadGeneral(address, 1, out byte[] data);
            value = (byte)(result ? data[0] : 0);
            return result;
        }

        public bool Read(int address, int length, out byte[] data)
        {
            int total = 0;
            bool status = true;
            data = new byte[length];
            while (total < length)
            {
                // Example: with a block size of 8, a 20-byte read uses blocks of 8, 8 and 4.
                var size = (length - total) > MaxBlockSize ? MaxBlockSize : (length - total);
                status &= ReadGeneral(address + total, size, out byte[] rxData);
                if (!status)
                {
                    // A failed block is replaced by zeros and the loop continues. The result is
                    // still false if any block failed.
                    rxData = new byte[size];
                }
                Array.Copy(rxData, 0, data, total, size);
                total += size;
            }
            return status;
        }

        public bool WriteGeneral(int address, byte[] data)
        {
            // The device answers with a frame of 7 plus data length bytes, then an 8-byte frame
            // that must carry 0x55 at index 4.
            WriteData(GeneratePacket(0x57, (byte)address, (byte)data.Length, data));
            var rxData = WaitForData(7 + data.Length, 100);
            if (rxData == null || !VerifyChecksum(rxData))
            {
                return false;
            }
            rxData = WaitForData(8, 100);
            if (rxData == null || !VerifyChecksum(rxData) || rxData[4] != 0x55)
            {
                return false;
            }
            return true;
        }

        public bool WriteByte(int address, byte byteData)
        {
            return WriteGeneral(address, new byte[] { byteData });
        }

        public bool Write(int address, byte[] data)
        {
            int total = 0;
            bool status = true;
            while (total < data.Length)
            {
                var size = (data.Length - total) > MaxBlockSize ? MaxBlockSize : (data.Length - total);
                // Every block is attempted even after a failure. The result is false if any block
                // failed.
                status &= WriteGeneral(address + total, data.Skip(total).Take(size).ToArray());
                total += size;
            }
            return status;
        }

        public void SetMaxBlockSize(int maxBlockSize)
        {
            MaxBlockSize = maxBlockSize;
        }

        public bool SelectBank(int bank)
        {
            // Only the low 8 bits of bank are sent. The first reply is an 8-byte frame checked
            // only by checksum, and the second must also carry 0x55 at index 4.
            WriteData(GeneratePacket(0x51, 0x00, 0x01, new byte[] { (byte)(bank & 0xff) }));
            var data = WaitForData(8, 100);
            if (data == null || !VerifyChecksum(data))
            {
                return false;
            }
            data = WaitForData(8, 100);
            if (data == null || !VerifyChecksum(data) || data[4] != 0x55)
            {
                return false;
            }
            return true;
        }

        public bool WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus status, CancellationToken haltRequest, int maxWait = 0)
        {
            CancellationTokenSource maxWaitTimer = null;
            if (maxWait > 0)
            {
                maxWaitTimer = new CancellationTokenSource(maxWait);
            }
            var stableCount = 0;

            // Three polls in a row must agree with the requested status, and a disagreement resets
            // the count. With maxWait at 0 or below, only haltRequest can end the wait.
            bool requestedStatus = status == OneToTenEcgConnectionStatus.Connected;
            while (stableCount < 3)
            {
                // The result of selecting bank 0 is ignored.
                SelectBank(0);
                bool newstatus = false;
                // A poll counts as connected when either read command succeeds at address 0. The
                // byte values are discarded.
                if (ReadByte(0x0, out byte _)) { newstatus = true; }
                if (ReadByteLegacy(0x0, out byte _)) { newstatus = true; }

                if (newstatus == requestedStatus)
                {
                    stableCount++;
                }
                else
                {
                    stableCount = 0;
                }
                if (maxWaitTimer != null && maxWaitTimer.IsCancellationRequested)
                {
                    return false;
                }
                if (haltRequest.IsCancellationRequested)
                    return false;
            }
            return true;
        }
        public SerialPort GetPort()
        {
            return ComPort;
        }
    }
}
