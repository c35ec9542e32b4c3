using System;
using System.Windows.Input;
using System.Windows;

using System.ComponentModel;
using Languages.Resources;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Bindable state for a reading progress window: status text, progress, a waiting flag, panel
    /// visibility and the title. The cancel command does not stop anything itself. It only raises
    /// StopRequest for whatever code has subscribed. The constructor publishes the object through
    /// the static Instance field and sets a localized default title. Every setter raises
    /// PropertyChanged, so the window updates when other code assigns these values through
    /// Instance.
    /// </summary>
    public class ReadEcgVM : INotifyPropertyChanged
    {
        #region Local Data

        /// <summary>
        /// Holds the most recently constructed view model and is null until one exists.
        /// </summary>
        public static ReadEcgVM Instance;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// The event carries no arguments. With no subscribers, pressing cancel does nothing.
        /// </summary>
        public event Action StopRequest;

        private ICommand _ReadingCancelCommand;
        public ICommand ReadingCancelCommand
        {
            // The command is built once on first read. It checks for subscribers each time it
            // runs, so handlers attached later are still called.
            get { if (_ReadingCancelCommand == null) { _ReadingCancelCommand = new EasyCommand((o) => { if (StopRequest != null) StopRequest(); }); } return _ReadingCancelCommand; }
            set { _ReadingCancelCommand = value; }
        }

        private string _ReadingDialogStatus;
        public string ReadingDialogStatus
        {
            get { return _ReadingDialogStatus; }
            set { _ReadingDialogStatus = value; OnPropertyChanged("ReadingDialogStatus"); }
        }

        private int _ReadingDialogProgress;
        public int ReadingDialogProgress
        {
            get { return _ReadingDialogProgress; }
            set { _ReadingDialogProgress = value; OnPropertyChanged("ReadingDialogProgress"); }
        }

        private bool _ReadingWindowIsWaiting;
        public bool ReadingWindowIsWaiting
        {
            get { return _ReadingWindowIsWaiting; }
            set { _ReadingWindowIsWaiting = value; OnPropertyChanged("ReadingWindowIsWaiting"); }
        }

        private bool _IsReadingPanelVisible;
        public bool IsReadingPanelVisible
        {
            get { return _IsReadingPanelVisible; }
            set { _IsReadingPanelVisible = value; OnPropertyChanged("IsReadingPanelVisible"); }
        }

        private string _TitleText;
        public string TitleText
        {
            get { return _TitleText; }
            set { _TitleText = value; OnPropertyChanged("TitleText"); }
        }

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ReadEcgVM()
        {
            // Instance is set before the default title, so the object is already published when
            // its first PropertyChanged is raised.
            Instance = this;

            // Defaults
            TitleText = LangStrings.tREWReadingECG;
        }
        #endregion
    }
}
