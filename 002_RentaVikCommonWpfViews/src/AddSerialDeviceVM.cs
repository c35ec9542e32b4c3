/*
 * View model for a dialog that probes serial ports and returns the chosen one. DetectCommand runs
 * DetectDevices on a task, which clears the list and tries three detectors on each COM port,
 * adding one entry per port on the UI dispatcher. StopDetectionCmd cancels between ports.
 * AddCommand validates the selection, copies a non-blank InterfaceName into it and closes through
 * AddSerialDevice.instance, which must already exist. CancelCommand closes with an empty
 * SerialDeviceInfo.
 */
using System;
using System.Windows.Input;
using RentaVik.CommonHw;
using System.Collections.ObjectModel;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using System.IO.Ports;
using System.Threading.Tasks;

namespace RentaVik.CommonWpf.Views
{
    class AddSerialDeviceVM : INotifyPropertyChanged
    {
        public static AddSerialDeviceVM instance;

        private ICommand _AddCommand;
        private ICommand _DetectCommand;
        private ICommand _CancelCommand;

        private ICommand _StopDetectionCmd;

        private bool _NameHasError;
        private bool _SelectionHasError;
        private string _InterfaceName;
        private object _SelectedDevice;
        private bool _IsWorking;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Created on first read and then reused; the other three commands follow the same pattern.
        /// </summary>
        public ICommand AddCommand
        {
            get
            {
                if (_AddCommand == null)
                {
                    _AddCommand = new EasyCommand(o => { AddInterface(); });
                }
                return _AddCommand;
            }
            set { _AddCommand = value; }
        }
        public ICommand DetectCommand 
        {
            get
            {
                if (_DetectCommand == null)
                {
                    _DetectCommand = new EasyCommand(o => { StartDeviceDetection(); });
                }
                return _DetectCommand;
            }
            set { _DetectCommand = value; }
        }
        public ICommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    _CancelCommand = new EasyCommand(o => { CancelOperation(); });
                }
                return _CancelCommand;
            }
            set { _CancelCommand = value; }
        }
        public ICommand StopDetectionCmd
        {
            get
            {
                if (_StopDetectionCmd == null)
                {
                    _StopDetectionCmd = new EasyCommand(o => { StopDetection(); });
                }
                return _StopDetectionCmd;
            }
            set { _StopDetectionCmd = value; }
        }
        public bool NameHasError
        {
            get { return _NameHasError; }
            set { _NameHasError = value; OnPropertyChanged("NameHasError"); }
        }
        public bool SelectionHasError
        {
            get { return _SelectionHasError; }
            set { _SelectionHasError = value; OnPropertyChanged("SelectionHasError"); }
        }
        public string InterfaceName
        {
            get { return _InterfaceName; }
            set { _InterfaceName = value; OnPropertyChanged("InterfaceName"); }
        }
        public ObservableCollection<SerialDeviceInfo> SerialDevices { get; private set; }

        public object SelectedDevice 
        { 
            get => _SelectedDevice;
            set
            { 
                _SelectedDevice = value;
                OnPropertyChanged("SelectedDevice"); 
            }
        }

        /// <summary>
        /// Must be true for a positive OT programmer detection to produce an entry; nothing in this
        /// class sets it.
        /// </summary>
        public bool IsOsrPossible { get; set; }

        public bool IsWorking
        {
            get => _IsWorking;
            set
            {
                _IsWorking = value;
                OnPropertyChanged("IsWorking");
            }
        }

        public AddSerialDeviceVM()
        {
            instance = this;
            SerialDevices = new ObservableCollection<SerialDeviceInfo>();
        }

        /// <summary>
        /// Fails and sets SelectionHasError when nothing is selected or the selected entry has type
        /// None, which marks a port where no detector matched. A valid selection clears the flag.
        /// </summary>
        private bool IsDataOk()
        {
            bool IsOK = true;
            if (SelectedDevice == null || ((SerialDeviceInfo)SelectedDevice).Type == SerialInterfaceType.None)
            {
                SelectionHasError = true;
                IsOK = false;
            }
            else
            {
                SelectionHasError = false;
            }
            return IsOK;
        }

        private void AddInterface()
        {
            if (IsDataOk())
            {
                // A blank name keeps the name the detector gave the entry.
                if (!String.IsNullOrWhiteSpace(InterfaceName))
                {
                    ((SerialDeviceInfo)SelectedDevice).Name = InterfaceName;
                }
                AddSerialDevice.instance.CloseDialog(true, (SerialDeviceInfo)SelectedDevice);
            }
        }
        private void CancelOperation() { AddSerialDevice.instance.CloseDialog(false, new SerialDeviceInfo()); }


        private void StartDeviceDetection()
        {
            // Each run gets a new token source, and StopDetection cancels whichever source was
            // created last.
            CancelDetection = new CancellationTokenSource();
            Task task = new Task(() => DetectDevices());
            task.Start();
        }

        CancellationTokenSource CancelDetection;
        

        private void DetectDevices()
        {
            // IsWorking is set before and after the run, and the change is raised from the task's
            // thread.
            IsWorking = true;

            string[] ports = SerialPort.GetPortNames();

            Application.Current.Dispatcher.Invoke(() => {
                SerialDevices.Clear();
            });

            foreach (var port in ports)
            {
                // Cancellation is checked only before each port, so a probe that has already
                // started runs to the end.
                if (CancelDetection.IsCancellationRequested)
                    break;

                try
                {
                    uint comport;
                    uint SerSelretecRT;

                    // Strips "COM" and parses the rest, so COM7 gives 7. A name that does not
                    // parse throws, and the empty catch skips that port without adding an entry.
                    comport = UInt32.Parse(port.Replace("COM", ""));

                    // This function detects SYROVIO USB-Stick programmer (Serial inteface).
                    if (InterfacesScan.DetectOtProgrammer(comport, out int version) && IsOsrPossible)
                    {
                        // Detectors run in order and the first match wins through continue. The OT
                        // programmer probe runs even when IsOsrPossible is false, but then its
                        // result is ignored and the port goes on to the next detector.
                        Application.Current.Dispatcher.Invoke(() => {
                            SerialDevices.Add(new SerialDeviceInfo(SerialInterfaceType.OSR, port, "OT Programmer", version.ToString(), 0, "---"));
                        });
                        continue;
                    }
                    if (InterfacesScan.DetectComSelretecReader(comport, out string SN, out SerSelretecRT, out string version2))
                    {                        
                        Application.Current.Dispatcher.Invoke(() => {
                            // The display name comes from the reader type the detector reports;
                            // the type and the serial number are also stored in the entry.
                            SerialDevices.Add(new SerialDeviceInfo(SerialInterfaceType.SELRETEC, port, InterfaceUtil.GetReaderNameFromType(SerSelretecRT), version2, SerSelretecRT, SN));
                        });
                        continue;
                    }
                    if (InterfacesScan.DetectCalvarixProgrammer(comport, out int verinv))
                    {
                        Application.Current.Dispatcher.Invoke(() => {
                            SerialDevices.Add(new SerialDeviceInfo(SerialInterfaceType.Calvarix, port, "Calvarix PRG-MUL2", verinv.ToString(), 0, "---"));
                        });
                        continue;
                    }                  

                    // A port that no detector recognises is still listed, with type None, and
                    // IsDataOk rejects it.
                    Application.Current.Dispatcher.Invoke(() => {
                        SerialDevices.Add(new SerialDeviceInfo(SerialInterfaceType.None, port, "", "", 0, ""));
                    });
                }
                catch { }
            }

            IsWorking = false;
        }

        private void StopDetection()
        {
            // Only requests cancellation; the detection loop stops at the next port.
            CancelDetection?.Cancel();
        }
    }
}
