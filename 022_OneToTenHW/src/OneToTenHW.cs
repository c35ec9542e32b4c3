/*
 * Defines the contract both serial programmer classes implement, plus the connection status they
 * wait for.
 */
using System.IO.Ports;
using System.Threading;

namespace OneToTenHW
{
    /// <summary>
    /// The aliases share values: AllConnected and ConnectedOneEcg equal Connected, and
    /// ConnectedNoEcgs equals Disconnected. Comparisons therefore cannot tell them apart.
    /// </summary>
    public enum OneToTenEcgConnectionStatus { Connected, Disconnected, AllConnected = Connected, ConnectedOneEcg = Connected, ConnectedNoEcgs = Disconnected };
    public interface IOneToTenHwProgrammer
    {
        void Open(string connectString);
        void Close();
        void Reset();
        bool SelectBank(int bank);
        bool ReadByte(int address, out byte value);
        bool WriteByte(int address, byte data);
        bool Read(int address, int length, out byte[] data);
        bool Write(int address, byte[] data);
        bool LedControl(int ledStatus);
        void SetMaxBlockSize(int maxBlockSize);
        /// <summary>
        /// Returns false on timeout or halt. A maxWait of 0 disables the timer.
        /// </summary>
        bool WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus status, CancellationToken haltRequest, int maxWait = 0);
        SerialPort GetPort();
    }
}
