/*
 * Talks to a programmer over a serial port using framed request and reply exchanges.
 * GeneratePacket wraps each request, WriteData clears stale input and sends it, and WaitForData
 * and VerifyChecksum collect and check the replies. ComPort must come from Open or from another
 * programmer through the second constructor before any exchange. Read and Write split transfers
 * into blocks handled by ReadGeneral and WriteGeneral.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace OneToTenHW
{
    public class OneToTenCalvarixHw : IOneToTenHwProgrammer
    {
        private SerialPort ComPort;
        /// <summary>
        /// Largest block one ReadGeneral or WriteGeneral call carries. Both constructors set it to
        /// 8, and Read and Write need a positive value to make progress.
        /// </summary>
        private int MaxBlockSize;
        /// <summary>
        /// A frame is 0x3a, the payload, the low byte of the payload sum, then 0x0d 0x0a. Example:
        /// payload 21 00 01 03 sums to 0x25, giving 3a 21 00 01 03 25 0d 0a.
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

        /// <summary>
        /// The offset byte carries the address truncated to 8 bits.
        /// </summary>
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
        /// Sums indices 1 to Length-4, which are the bytes between the start byte and the checksum,
        /// and compares the low byte with index Length-3.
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
        public OneToTenCalvarixHw()
        {
            MaxBlockSize = 8;
        }

        public OneToTenCalvarixHw(IOneToTenHwProgrammer oneToTen)
        {
            MaxBlockSize = 8;
            ComPort = oneToTen.GetPort();
        }

        private void WriteData(byte[] data)
        {
            // Stale or surplus bytes from an earlier exchange would otherwise be read as this
            // request's reply.
            ComPort.DiscardInBuffer();
            ComPort.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Polls every millisecond until length bytes are buffered, then reads exactly that many.
        /// Returns null after timeout milliseconds.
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
            ComPort = new SerialPort(connectString, 9600, Parity.None, 8, StopBits.One);
            ComPort.Open();
            if (!ComPort.IsOpen)
            {
                throw new Exception("Cannot open COM port!");
            }
            // The 8-byte reply must pass the checksum and hold 0x55 at index 4. Otherwise the port
            // is closed before throwing.
            var data = new byte[] { 0x21,0x00,0x01,0x03 };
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
            // The device answers with an 8-byte frame, then a frame of length+7 bytes: start,
            // 0x36, address, length, data, checksum, CR, LF. The data starts at index 4.
            WriteData(GeneratePacket(0x35, (byte)address, 0x01, new byte[] { (byte)length }));
            var rxData = WaitForData(8, 100);
            if (rxData == null || !VerifyChecksum(rxData))
            {
                return false;
            }
            rxData = WaitForData(length + 7, 100);
            // Because the byte is compared against the full int address, only addresses 0 to 255
            // can succeed.
            if (rxData == null || !VerifyChecksum(rxData) || rxData[1] != 0x36 || rxData[2] != address || rxData[3] != length)
            {
                return false;
            }
            data = new byte[length];
            Array.Copy(rxData, 4, data, 0, length);
            return true;
        }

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
                // Example: Read(0x10, 20) reads 8 bytes at 0x10, 8 at 0x18, then 4 at 0x20. The
                // first failed block ends the loop and leaves the remaining bytes of data as zero.
                var size = (length - total) > MaxBlockSize ? MaxBlockSize : (length - total);
                status &= ReadGeneral(address + total, size, out byte[] rxData);
                if (!status)
                {
                    break;
                }
                Array.Copy(rxData, 0, data, total, size);
                total += size;
            }
            return status;
        }

        public bool WriteGeneral(int address, byte[] data)
        {
            WriteData(GeneratePacket(0x37, (byte)address, (byte)data.Length, data));
            // A write is answered by a frame of 7 plus data length bytes, then an 8-byte frame
            // with 0x55 at index 4.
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
                // A failed block does not stop the loop. Later blocks are still written, and the
                // result is false if any block failed.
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
            return false;
        }

        public SerialPort GetPort()
        {
            return ComPort;
        }

        public bool WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus status, CancellationToken haltRequest, int maxWait = 0)
        {
            CancellationTokenSource maxWaitTimer = null;
            if (maxWait > 0)
            {
                maxWaitTimer = new CancellationTokenSource(maxWait);
            }
            var stableCount = 0;

            // Only whether reading address 0 succeeds counts; the byte value is ignored. Three
            // matches in a row are needed, and a mismatch resets the count. With maxWait at 0 or
            // below, only haltRequest can end the wait.
            bool statusReq = status == OneToTenEcgConnectionStatus.Connected;
            while (stableCount < 3)
            {
                if (ReadByte(0x0, out byte stat) == statusReq)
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
    }
}
