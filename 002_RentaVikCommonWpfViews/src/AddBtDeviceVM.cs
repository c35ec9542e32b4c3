/*
 * View model for a dialog that finds Bluetooth devices and returns the chosen one. StartScanCmd
 * clears the list and starts a thread that polls InterfacesScan every 100 ms, adding each newly
 * seen device on the UI dispatcher. StopScanCmd cancels the token, which ends the loop and stops
 * the scan. AddCmd and CancelCmd expect the dialog as their parameter and set its
 * SelectedInterface and DialogResult.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RentaVik.CommonHw;
using RentaVik.ProgrammingCommon;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using System.Linq;

namespace RentaVik.CommonWpf.Views
{
    class AddBtDeviceVM : INotifyPropertyChanged
    {
        public static AddBtDeviceVM instance;

        public event PropertyChangedEventHandler PropertyChanged;
        private void Notify(string Property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Property));
        }

        public ObservableCollection<SelretecBtDevice> DevicesList { get; private set; }
        public object SelectedDevice {  get; set; }

        private string _InterfaceName;
        public string InterfaceName { get { return _InterfaceName; } set { _InterfaceName = value; Notify("InterfaceName"); } }

        private bool _IsScanning;
        public bool IsScanning  {  get { return _IsScanning; } set { _IsScanning = value;  Notify("IsScanning");}     }

        private bool _NameHasError;
        public bool NameHasError { get { return _NameHasError; } set { _NameHasError = value; Notify("NameHasError"); } }

        private bool _SelectionHasError;
        public bool SelectionHasError { get { return _SelectionHasError; } set { _SelectionHasError = value; Notify("SelectionHasError"); } }

        public ICommand StartScanCmd { get; init; }
        public ICommand StopScanCmd { get; init; }
        public ICommand AddCmd { get; init; }
        public ICommand CancelCmd { get; init; }

        public AddBtDeviceVM()
        {
            StartScanCmd = new RelayCommand(StartScanAction);
            StopScanCmd = new RelayCommand(StopScanAction);
            AddCmd = new RelayCommand<object>((o) => { AddDeviceAction(o); });
            CancelCmd = new RelayCommand<object>((o) => { CancelAction(o); });

            DevicesList = new ObservableCollection<SelretecBtDevice>();

            instance = this;
        }

        private void StartScanAction()
        {
            // Each scan gets a new token source, and StopScanAction cancels whichever source was
            // created last.
            CancelDetection = new CancellationTokenSource();

            DevicesList.Clear();
            Thread thread = new Thread(() => ScanThread(CancelDetection.Token));
            thread.Start();
            IsScanning = true;
            SelectionHasError = false;
        }

        private CancellationTokenSource CancelDetection;

        private void ScanThread(CancellationToken cancel)
        {
            try
            {
                InterfacesScan.StartSelretecBtScan();
                while (!cancel.IsCancellationRequested)
                {
                    if (InterfacesScan.GetSelretecBtCount() > 0)
                    {
                        // Devices are matched by ID, so a device seen on every poll is added only
                        // once. The check and the add run inside Dispatcher.Invoke, so the
                        // collection only changes on the UI thread.
                        foreach (ProgrammingInterfaceBase dev in InterfacesScan.GetSelretecBtDevices())
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (!DevicesList.Any(x=> x.Id == dev.ID))
                                {
                                    DevicesList.Add(new SelretecBtDevice(dev));
                                }
                            });
                        }
                    }
                    // The loop polls every 100 ms until cancellation is requested.
                    Thread.Sleep(100);
                }
                InterfacesScan.StoptSelretecBtScan();
            }
            catch (Exception)
            {
                // An exception shows a message box and does not reach the scan stop call.
                // IsScanning is cleared in both cases.
                MessageBox.Show("Error while running the Bluetooth scan!");
            }

            IsScanning = false;
        }

        private void StopScanAction()
        {
            CancelDetection?.Cancel();
        }

        /// <summary>
        /// When nothing is selected, it sets SelectionHasError and leaves DialogResult untouched.
        /// Otherwise it passes the selected device's ProgrammingInterface to the dialog and sets
        /// DialogResult to true. The parameter must be the AddBtDevice dialog.
        /// </summary>
        private void AddDeviceAction(object o)
        {
            if (SelectedDevice == null)
            {
                SelectionHasError = true;
                return;
            }

            ((AddBtDevice)o).SelectedInterface = ((SelretecBtDevice)SelectedDevice).ProgrammingInterface;
            ((AddBtDevice)o).DialogResult = true;
        }
        /// <summary>
        /// Clears SelectedInterface so the caller receives no device, then sets DialogResult to
        /// false.
        /// </summary>
        private void CancelAction(object o) 
        { 
            ((AddBtDevice)o).SelectedInterface = null;
            ((AddBtDevice)o).DialogResult = false; 
        }
    }        
}
