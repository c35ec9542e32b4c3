/*
 * Holds application-wide boolean flags for bound views. These cover which programming interface
 * type is selected, whether extended DALI is available, and whether programming, monitoring, admin
 * mode and driver cloud are active. Each setter raises PropertyChanged so bindings refresh. The
 * constructor publishes the instance through a static field, so code without a reference to it can
 * reach the same flags.
 */
using System.ComponentModel;

namespace DalteLio.Views
{
    public class GlobalDataVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Points to the most recently constructed instance; nothing here clears it, so a second
        /// construction replaces the first for every reader of the field.
        /// </summary>
        public static GlobalDataVM instance = null;

        private bool _IsProgrammingInterfaceDali;
        public bool IsProgrammingInterfaceDali
        {
            get
            {
                return _IsProgrammingInterfaceDali;
            }
            // Every setter in this class raises PropertyChanged on each assignment, also when the
            // new value equals the old one, so bound views refresh even on repeated writes.
            set
            {
                _IsProgrammingInterfaceDali = value;
                OnPropertyChanged("IsProgrammingInterfaceDali");
            }
        }

        private bool _IsExtendedDaliAvailable;
        public bool IsExtendedDaliAvailable
        {
            get
            {
                return _IsExtendedDaliAvailable;
            }
            set
            {
                _IsExtendedDaliAvailable = value;
                OnPropertyChanged("IsExtendedDaliAvailable");
            }
        }

        private bool _IsProgrammingInterfaceNfc;
        public bool IsProgrammingInterfaceNfc
        {
            get
            {
                return _IsProgrammingInterfaceNfc;
            }
            set
            {
                _IsProgrammingInterfaceNfc = value;
                OnPropertyChanged("IsProgrammingInterfaceNfc");
            }
        }

        private bool _IsProgrammingInterfaceOtp;
        public bool IsProgrammingInterfaceOtp
        {
            get
            {
                return _IsProgrammingInterfaceOtp;
            }
            set
            {
                _IsProgrammingInterfaceOtp = value;
                OnPropertyChanged("IsProgrammingInterfaceOtp");
            }
        }

        private bool _IsProgrammingRunning;
        public bool IsProgrammingRunning
        {
            get
            {
                return _IsProgrammingRunning;
            }
            set
            {
                _IsProgrammingRunning = value;
                OnPropertyChanged("IsProgrammingRunning");
            }
        }

        private bool _IsMonitoringRunning;
        public bool IsMonitoringRunning
        {
            get
            {
                return _IsMonitoringRunning;
            }
            set
            {
                _IsMonitoringRunning = value;
                OnPropertyChanged("IsMonitoringRunning");
            }
        }

        private bool _IsAdminModeEnabled;
        public bool IsAdminModeEnabled
        {
            get
            {
                return _IsAdminModeEnabled;
            }
            set
            {
                _IsAdminModeEnabled = value;
                OnPropertyChanged("IsAdminModeEnabled");
            }
        }

        private bool _IsDriverCloudEnabled;
        public bool IsDriverCloudEnabled
        {
            get
            {
                return _IsDriverCloudEnabled;
            }
            set
            {
                _IsDriverCloudEnabled = value;
                OnPropertyChanged("IsDriverCloudEnabled");
            }
        }

        /// <summary>
        /// Publishing the instance here makes it reachable through the static field as soon as
        /// construction runs.
        /// </summary>
        public GlobalDataVM()
        {
            instance = this;
        }
    }
}
