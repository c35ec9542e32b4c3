/*
 * Holds three configuration values (output current, a programming-lock flag and order-code text)
 * that views can bind to, raising PropertyChanged on every set so bound views refresh.
 */
using System.ComponentModel;

namespace SimpleProgrammingTool.Views
{
    public class ConfigurationViewSharedVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Each constructor call overwrites this, so it points to the most recently created
        /// instance and stays null until one exists.
        /// </summary>
        public static ConfigurationViewSharedVM instance;
        private int _OutputCurrent;
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ConfigurationViewSharedVM()
        {
            instance = this;
            // Starts as an empty string rather than null; no handler can be attached yet, so this
            // event reaches nobody.
            OrderCodeEdit = "";
        }

        public int OutputCurrent
        {
            get => _OutputCurrent;
            set
            {
                // The event is raised even when the new value equals the old one.
                _OutputCurrent = value;
                OnPropertyChanged("OutputCurrent");
            }
        }

        private bool _IsProgrammingLockEnabled;
        public bool IsProgrammingLockEnabled
        {
            get => _IsProgrammingLockEnabled;
            set
            {
                _IsProgrammingLockEnabled = value;
                OnPropertyChanged("IsProgrammingLockEnabled");
            }
        }

        private string _OrderCodeEdit;

        public string OrderCodeEdit
        {
            get => _OrderCodeEdit;
            set
            {
                _OrderCodeEdit = value;
                OnPropertyChanged("OrderCodeEdit");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
