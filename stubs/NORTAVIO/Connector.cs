// Stand-in for the NFC reader SDK's managed API (NORTAVIO): connectors and the USB and Bluetooth LE
// discovery. Discovery finds the simulated reader of SimulatedReader.cs when its settings put it on
// USB ("usb") or list Bluetooth addresses ("bluetooth"); COM and TCP connectors reach it when their
// port or "host:port" is listed ("com", "tcp"). No port or socket is opened.
using System.Collections.Generic;

namespace NORTAVIO
{
    public class Connector
    {
        internal enum ConnectorKind
        {
            None,
            Usb,
            Com,
            Tcp,
            BluetoothLe,
        }

        internal ConnectorKind Kind { get; private set; }
        internal string Address { get; private set; }
        private int connectType;
        private int receiveTimeout;

        private Connector(ConnectorKind kind, string address)
        {
            Kind = kind;
            Address = address;
        }

        internal static Connector createUsbConnector(uint deviceId)
        {
            return new Connector(ConnectorKind.Usb, deviceId.ToString("X8"));
        }

        public static Connector createComConnector(string port, string frame, int baudrate, int busAddress)
        {
            return new Connector(ConnectorKind.Com, port);
        }

        public static Connector createTcpConnector(string host, int port)
        {
            return new Connector(ConnectorKind.Tcp, host + ":" + port);
        }

        public static Connector createBluetoothLeConnector(string macAddress)
        {
            return new Connector(ConnectorKind.BluetoothLe, macAddress);
        }

        public bool isValid()
        {
            return Kind != ConnectorKind.None && !string.IsNullOrEmpty(Address);
        }

        /// <summary>
        /// 0 = direct connect, 1 = probe for the reader.
        /// </summary>
        public void setConnectType(int type)
        {
            connectType = type;
        }

        public void setReceiveTimeout(int milliseconds)
        {
            receiveTimeout = milliseconds;
        }
    }

    public class UsbScanInfo
    {
        private readonly Connector usbConnector;

        internal UsbScanInfo(Connector connector)
        {
            usbConnector = connector;
        }

        public bool isValid()
        {
            return usbConnector != null;
        }

        public Connector connector()
        {
            return usbConnector;
        }
    }

    public class BluetoothLeScanInfo
    {
        private readonly string address;

        internal BluetoothLeScanInfo(string address)
        {
            this.address = address;
        }

        public bool isValid()
        {
            return address != null;
        }

        public string macAddress()
        {
            return address;
        }

        public Connector connector()
        {
            return Connector.createBluetoothLeConnector(address);
        }
    }

    /// <summary>
    /// USB discovery: startDiscover gives the number of readers found, popDiscover hands them out
    /// one by one and then an invalid entry.
    /// </summary>
    public static class UsbManager
    {
        private static readonly Queue<UsbScanInfo> found = new Queue<UsbScanInfo>();

        public static int startDiscover(object listener = null)
        {
            lock (found)
            {
                found.Clear();
                SimulatedReader reader = SimulatedReader.Current();
                if (reader != null && reader.Usb)
                {
                    found.Enqueue(new UsbScanInfo(Connector.createUsbConnector(reader.DeviceId)));
                }
                return found.Count;
            }
        }

        public static UsbScanInfo popDiscover()
        {
            lock (found)
            {
                return found.Count > 0 ? found.Dequeue() : new UsbScanInfo(null);
            }
        }

        public static int stopDiscover()
        {
            lock (found)
            {
                found.Clear();
                return (int)ReaderErrors.OK;
            }
        }
    }

    /// <summary>
    /// Bluetooth LE discovery: the addresses the simulated reader is listed under.
    /// </summary>
    public static class BluetoothLeManager
    {
        private static readonly Queue<BluetoothLeScanInfo> found = new Queue<BluetoothLeScanInfo>();

        public static int startDiscover()
        {
            lock (found)
            {
                found.Clear();
                SimulatedReader reader = SimulatedReader.Current();
                if (reader != null)
                {
                    foreach (string address in reader.BluetoothAddresses)
                    {
                        found.Enqueue(new BluetoothLeScanInfo(address));
                    }
                }
                return (int)ReaderErrors.OK;
            }
        }

        public static int readerCount()
        {
            lock (found)
            {
                return found.Count;
            }
        }

        public static BluetoothLeScanInfo popDiscover()
        {
            lock (found)
            {
                return found.Count > 0 ? found.Dequeue() : new BluetoothLeScanInfo(null);
            }
        }

        public static int stopDiscover()
        {
            lock (found)
            {
                found.Clear();
                return (int)ReaderErrors.OK;
            }
        }
    }
}
