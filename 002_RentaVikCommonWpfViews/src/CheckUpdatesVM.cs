/*
 * View model for an update-check window. SetWorkerAndStart attaches the worker's Message and
 * CheckDone events to the status text and running flag, then runs the worker's PeformCheck on a
 * background task. The task is given the token of a source created once in the constructor, and
 * CancelOperation cancels that source. Once cancelled, the token stays cancelled for the life of
 * this view model. The constructor also publishes the object through the static Instance field.
 */
using System.Windows.Input;
using System.Windows;

using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace RentaVik.CommonWpf.Views
{
    public class CheckUpdatesVM : INotifyPropertyChanged
    {
        public static CheckUpdatesVM Instance;

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        private CancellationTokenSource cToken;

        private ICommand _CancelOperation;
        public ICommand CancelOperation
        {
            // The command is created on first read, so every binding gets the same object. The
            // setter can replace it.
            get { if (_CancelOperation == null) { _CancelOperation = new EasyCommand((o) => { CancelCheck(); }); } return _CancelOperation; }
            set { _CancelOperation = value; }
        }

        private void CancelCheck()
        {
            if (cToken != null)
            {
                // Cancel only signals the token. The check stops only if PeformCheck watches the
                // token.
                cToken.Cancel();
            }
        }

        private string _CheckUpdatesStatus;
        public string CheckUpdatesStatus
        {
            get { return _CheckUpdatesStatus; }
            set { _CheckUpdatesStatus = value; OnPropertyChanged("CheckUpdatesStatus"); }
        }

        private bool _CheckUpdatesRunning;
        public bool CheckUpdatesRunning
        {
            get { return _CheckUpdatesRunning; }
            set { _CheckUpdatesRunning = value; OnPropertyChanged("CheckUpdatesRunning"); }
        }

        private int _CheckUpdatesProgress;
        public int CheckUpdatesProgress
        {
            get { return _CheckUpdatesProgress; }
            set { _CheckUpdatesProgress = value; OnPropertyChanged("CheckUpdatesProgress"); }
        }

        private string _TitleText;
        public string TitleText
        {
            get { return _TitleText; }
            set { _TitleText = value; OnPropertyChanged("TitleText"); }
        }

        public CheckUpdatesVM()
        {
            Instance = this;
            cToken = new CancellationTokenSource();
        }

        private IUpdateWorker WorkerInstance;


        public void SetWorkerAndStart(IUpdateWorker worker)
        {
            WorkerInstance = worker;
            // With a null worker, no events are attached and no check starts.
            if (WorkerInstance != null)
            {
                WorkerInstance.CheckDone += WorkerInstance_CheckDone;
                WorkerInstance.Message += WorkerInstance_Message;
                StartCheck();
            }
        }

        /// <summary>
        /// Each message from the worker replaces the status text shown in the window.
        /// </summary>
        private void WorkerInstance_Message(string obj)
        {
            CheckUpdatesStatus = obj;
        }

        private void WorkerInstance_CheckDone()
        {
            // On a normal run, CheckDone is the only thing that clears the running flag. The
            // exception path in StartCheck clears it too.
            CheckUpdatesRunning = false;
        }

        private void StartCheck()
        {
            // The flag is set before the task starts, so the window shows the check as running
            // before the worker reports anything.
            CheckUpdatesRunning = true;

            // Runs on the thread pool. An exception from PeformCheck is shown as the status and
            // ends the running state.
            var Task = new Task(() =>
            {
                try { WorkerInstance.PeformCheck(cToken.Token); }
                catch (Exception ex) { CheckUpdatesStatus = ex.Message; CheckUpdatesRunning = false; }
            });
            Task.Start();
        }
    }
}
