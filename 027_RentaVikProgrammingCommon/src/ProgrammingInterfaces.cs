namespace RentaVik.ProgrammingCommon
{
    /// <summary>
    /// A programming interface found by a scan or loaded from the saved list. ID is what the
    /// hardware classes open it by: the port for serial programmers, the adapter name for a DALI
    /// Magic, the reader's device id (decimal) or address for NFC readers.
    /// </summary>
    public abstract class ProgrammingInterfaceBase
    {
        protected ProgrammingInterfaceBase(ProgrammingInterfaceType type, string name, string id, string version)
        {
            Type = type;
            Name = name;
            ID = id;
            Version = version;
        }

        public ProgrammingInterfaceType Type { get; }

        public string Name { get; protected set; }

        public string ID { get; protected set; }

        /// <summary>
        /// The ID as shown to the user.
        /// </summary>
        public virtual string FormattedID => ID;

        public string Version { get; protected set; }

        /// <summary>
        /// The interface name stored with programming results, as the engines name it there.
        /// </summary>
        public string TypeString
        {
            get
            {
                switch (Type)
                {
                    case ProgrammingInterfaceType.DALI: return "DALI";
                    case ProgrammingInterfaceType.NFC: return "NFC";
                    case ProgrammingInterfaceType.OTP: return "OSRSER";
                    case ProgrammingInterfaceType.OneToTen: return "INV";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// True for interfaces that come from the saved list; SaveId is then their UniqueID there.
        /// </summary>
        public bool IsSaved { get; set; }

        public string SaveId { get; set; }

        /// <summary>
        /// True when the interface can program a box of several drivers at once (NFC readers).
        /// </summary>
        public virtual bool BoxProgrammingEnabled => false;

        public override string ToString()
        {
            return $"{Name} {FormattedID} {Version}".Trim();
        }
    }

    public abstract class ProgrammingInterfaceDaliBase : ProgrammingInterfaceBase
    {
        protected ProgrammingInterfaceDaliBase(string name, string id, string version, string serialNumber)
            : base(ProgrammingInterfaceType.DALI, name, id, version)
        {
            SerialNumber = serialNumber;
        }

        public string SerialNumber { get; protected set; }

        /// <summary>
        /// True when no hardware is behind the interface; the engines then only record the
        /// commands.
        /// </summary>
        public virtual bool IsSimulation => false;

        /// <summary>
        /// True when single drivers on the bus can be read by their short address.
        /// </summary>
        public virtual bool IsSelectiveReadingPossible => !IsSimulation;
    }

    /// <summary>
    /// A DALI Magic USB adapter: opened by its name, or by its USB serial number.
    /// </summary>
    public class DaliMagicInterface : ProgrammingInterfaceDaliBase
    {
        public DaliMagicInterface(string usbSerialNumber, string name, string version, string extra)
            : base(name, name, version, usbSerialNumber)
        {
            Extra = extra;
        }

        public string Extra { get; }
    }

    /// <summary>
    /// No hardware: the DALI engine records the commands it would send, and writes them as
    /// OutputData in the format OutputType names.
    /// </summary>
    public class DaliSimulationInterface : ProgrammingInterfaceDaliBase
    {
        public DaliSimulationInterface()
            : base("DALI Simulation", "Simulation", "", "")
        {
        }

        public override bool IsSimulation => true;

        public string OutputType { get; set; } = "CSV";

        public string OutputData { get; set; }
    }

    /// <summary>
    /// The PRG-MUL2 programmer in DALI mode, on a serial port.
    /// </summary>
    public class CalvarixProgrammerDali : ProgrammingInterfaceDaliBase
    {
        public CalvarixProgrammerDali(string comPort, string version, string serialNumber)
            : base("PRG-MUL2 DALI", comPort, version, serialNumber)
        {
        }

        public string ComPort => ID;
    }

    /// <summary>
    /// The PRG-MUL2 programmer in 1-10V mode, on a serial port.
    /// </summary>
    public class CalvarixProgrammer110V : ProgrammingInterfaceBase
    {
        public CalvarixProgrammer110V(string comPort, string version, string serialNumber)
            : base(ProgrammingInterfaceType.OneToTen, "PRG-MUL2 1-10V", comPort, version)
        {
            SerialNumber = serialNumber;
        }

        public string ComPort => ID;

        public string SerialNumber { get; }
    }

    /// <summary>
    /// An OT ComBox on a serial port.
    /// </summary>
    public class OtProgrammerInterface : ProgrammingInterfaceBase
    {
        public OtProgrammerInterface(string comPort, string version)
            : base(ProgrammingInterfaceType.OTP, "OT Programmer", comPort, version)
        {
        }
    }

    /// <summary>
    /// Stands for "no interface"; its type is None.
    /// </summary>
    public class UnknownInterface : ProgrammingInterfaceBase
    {
        public UnknownInterface()
            : base(ProgrammingInterfaceType.None, "Unknown", "", "")
        {
        }
    }

    /// <summary>
    /// How NfcHw reaches a reader: by device id over USB (AUTO takes the first one), by port number
    /// over COM, by "host:port" over TCP, by MAC address over Bluetooth LE.
    /// </summary>
    public class ReaderConnection
    {
        public ReaderPortType Type;
        public uint DeviceId;
        public uint Port;
        public string IpAddress;
        public string BtAddress;
    }

    /// <summary>
    /// An NFC reader. ReaderType is the reader's type code (see ReaderType).
    /// </summary>
    public class NfcSelretecInterface : ProgrammingInterfaceBase
    {
        /// <summary>
        /// A reader known by a number: its device id over USB, its port number over COM.
        /// </summary>
        public NfcSelretecInterface(ReaderPortType portType, uint id, string name, uint readerType, string version)
            : base(ProgrammingInterfaceType.NFC, name, id.ToString(), version)
        {
            ReaderType = readerType;
            ConnectionDetails = new ReaderConnection { Type = portType };
            if (portType == ReaderPortType.COM)
            {
                ConnectionDetails.Port = id;
            }
            else
            {
                ConnectionDetails.DeviceId = id;
                SavedSerialNumber = id.ToString();
            }
        }

        /// <summary>
        /// A reader known by an address: "host:port" over TCP, the MAC address over Bluetooth LE,
        /// the adapter name over Wi-Fi. serialNumber is the reader's device id, where known.
        /// </summary>
        public NfcSelretecInterface(ReaderPortType portType, string address, string name, uint readerType, string version, string serialNumber = null)
            : base(ProgrammingInterfaceType.NFC, name, address, version)
        {
            ReaderType = readerType;
            SavedSerialNumber = serialNumber;
            ConnectionDetails = new ReaderConnection { Type = portType };
            if (portType == ReaderPortType.BT)
            {
                ConnectionDetails.BtAddress = address;
            }
            else
            {
                ConnectionDetails.IpAddress = address;
            }
        }

        public uint ReaderType { get; }

        public override bool BoxProgrammingEnabled => true;

        public ReaderConnection ConnectionDetails { get; }

        /// <summary>
        /// The reader's device id as text, kept with a saved interface.
        /// </summary>
        public string SavedSerialNumber { get; }

        /// <summary>
        /// Readers on USB and COM show their number in hex, as the reader labels it; the others
        /// show their address.
        /// </summary>
        public override string FormattedID
        {
            get
            {
                switch (ConnectionDetails.Type)
                {
                    case ReaderPortType.COM: return "COM" + ConnectionDetails.Port;
                    case ReaderPortType.USB:
                    case ReaderPortType.AUTO: return "0x" + ConnectionDetails.DeviceId.ToString("X8");
                    default: return ID;
                }
            }
        }
    }
}
