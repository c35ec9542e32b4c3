/*
 * Bindable state for the batch size dialog. Each setter stores its value and raises
 * PropertyChanged with the property's name so bound controls refresh. The constructor publishes
 * the object through the static instance field, which the dialog's code-behind uses to read and
 * write the same values the bindings show.
 */
using System.Windows;

using System.ComponentModel;

namespace RentaVik.CommonWpf.Views
{
    public class BatchSizeDialogVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the most recently constructed view model and is null until one is built.
        /// </summary>
        public static BatchSizeDialogVM instance;

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            // The handler is copied to a local first, so it cannot become null between the check
            // and the call if the last subscriber detaches.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private int _BoxSize;
        public int BoxSize
        {
            get { return _BoxSize; }
            set { _BoxSize = value; OnPropertyChanged("BoxSize"); }
        }

        private int _BoxNumber;
        public int BoxNumber
        {
            get { return _BoxNumber; }
            set { _BoxNumber = value; OnPropertyChanged("BoxNumber"); }
        }

        private int _BatchSize;
        public int BatchSize
        {
            get { return _BatchSize; }
            set { _BatchSize = value; OnPropertyChanged("BatchSize"); }
        }

        private bool _CheckIsUnlimited;
        public bool CheckIsUnlimited
        {
            get { return _CheckIsUnlimited; }
            set { _CheckIsUnlimited = value; OnPropertyChanged("CheckIsUnlimited"); }
        }

        private bool _CheckBoxProgramming;
        public bool CheckBoxProgramming
        {
            get { return _CheckBoxProgramming; }
            set { _CheckBoxProgramming = value; OnPropertyChanged("CheckBoxProgramming"); }
        }

        public BatchSizeDialogVM()
        {
            instance = this;
        }
    }
}
