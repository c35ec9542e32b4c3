/*
 * AddSerialDevice is a dialog that records itself in a static field and, when built, sets
 * IsOsrPossible on the static instance of AddSerialDeviceVM. CloseDialog hands the chosen
 * SerialDeviceInfo back to the caller and ends the dialog by setting DialogResult.
 * SerialDeviceInfo carries one device's interface type, port, name, version, id and serial number,
 * and formats them for display.
 */
using System;
using System.IO.Ports;
using System.Windows;


namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Interaction logic for AddSerialDevice.xaml
    /// </summary>
    public partial class AddSerialDevice : Window
    {
        /// <summary>
        /// Each constructor overwrites this, so it refers to the most recently created dialog.
        /// </summary>
        public static AddSerialDevice instance;

        public SerialDeviceInfo InterfaceInfo;

        public AddSerialDevice()
        {
            InitializeComponent();
            instance = this;
            // The parameterless constructor always allows OSR.
            AddSerialDeviceVM.instance.IsOsrPossible = true;
        }

        public AddSerialDevice(bool isOsrPossible)
        {
            InitializeComponent();
            AddSerialDeviceVM.instance.IsOsrPossible = isOsrPossible;
            instance = this;
        }

        public void CloseDialog(bool status, SerialDeviceInfo info)
        {
            // InterfaceInfo is stored before DialogResult, so the caller finds it filled in once
            // the modal ShowDialog call returns.
            this.InterfaceInfo = info;
            DialogResult = status;
        }
    }

    public class SerialDeviceInfo
    {
        public SerialInterfaceType Type;
        public string Port;
        public string Name;
        public string Version;
        public uint DeviceId;
        public string SerialNumber;

        public SerialDeviceInfo()
        {
        }

        public SerialDeviceInfo(SerialInterfaceType type, string port, string name, string version, uint deviceId, string SN)
        {
            this.Type = type;
            this.Port = port;
            this.Name = name;
            this.Version = version;
            this.DeviceId = deviceId;
            this.SerialNumber = SN;
        }

        public override string ToString()
        {
            // With type NONE only the port is shown, so port COM3 gives "COM3: ---".
            if (Type == SerialInterfaceType.NONE)
                return $"{this.Port}: ---";
            return $"{this.Port}: {this.Name}, v{this.Version}, SN: {this.SerialNumber}";
        }
    }
}
