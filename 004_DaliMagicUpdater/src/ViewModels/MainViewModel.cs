/*
 * Drives a one-window firmware updater in three steps. First, a scan for a Magic adapter runs on a
 * pool thread and races a 5-second timeout. Next, the single unit found has its firmware version
 * compared with the entry assembly's version. Last, if the unit is older, the embedded firmware is
 * loaded and the adapter update starts, reporting progress to UpdateWrite. A scan has to succeed
 * before an update can find an online _daliUnit. State is shared through _daliUnit,
 * _currenShowTxt, _maxDataSize and _currentCultureInfo. Button and spinner states go through bound
 * properties set with EnableButtons.
 */
using DaliCommunication;
using DaliMagicUpdater.Backend;
using DaliMagicUpdater.Commands;
using DaliMagicUpdater.Properties;
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace DaliMagicUpdater.ViewModels
{
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// The scan, open-result and update-callback paths set this together with OutPutText.
        /// SelectLanguage switches on it to rebuild the same message in the new language.
        /// </summary>
        private ShowTxt _currenShowTxt;
        /// <summary>
        /// Starts as the UI culture at construction and is replaced by SelectLanguage.
        /// ScanForDevice copies it onto its pool thread.
        /// </summary>
        private System.Globalization.CultureInfo _currentCultureInfo;
        /// <summary>
        /// Created anew by each StartScanForDeviceAsync. It is cancelled by StopScanForDeviceAsync
        /// or by the scan timeout.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// Cleared at the start of each scan and set only in DlgDaliUnitOpenResult once the unit's
        /// major version is valid. StartUpdateAsync requires it to be non-null and online.
        /// </summary>
        private DaliUnit_Base _daliUnit = null;
        private Visibility _loadingVisibility;
        private Visibility _isStopScanVisible;
        private string _outPutText = null;
        private string _waitingTxt = null;
        /// <summary>
        /// Holds the total reported by the adapter's SendCount step. It is the divisor for the
        /// SendStep percentage.
        /// </summary>
        private int _maxDataSize = 0;
        private bool _isReadyForScanning = false;
        private bool _isReadyToUpload = false;
        private bool _isClosingEnabled = false;
        private bool _isInProgress = false;
        private SolidColorBrush _outPutTextColor;

        private enum ShowTxt
        {
            Init,
            NoDali,
            MultiplieDali,
            ErorNoDali,
            UpdateDone,
            ErrorUpdateNotPossible,
            ReadyForDeviceUpdate,
            NoUpdatePossibleForDevice,
            SearchingCanceld,
            ErorrPlugOutPlugIn,
        }

        public ICommand StartScanCommand { get; set; }

        public ICommand StopScanCommand { get; set; }

        public ICommand StartUpdateCommand { get; set; }

        public ICommand CloseAppCommand { get; set; }

        public ICommand SelectLanguageCommand { get; set; }

        public Version AppVersion { get; set; }

        /// <summary>
        /// The captions read Resources on every get, so RaiseAllPropertyChanged after a culture
        /// switch makes the bindings fetch the translated labels.
        /// </summary>
        public string StartSearchTxt
        {
            get { return Resources.BtStartScanTxt; }
        }

        public string StopSearchTxt
        {
            get { return Resources.BtStopScanTxt; }
        }

        public string StartUpdateTxt
        {
            get { return Resources.BtUpdateTxt; }
        }

        public string CloseAppTxt
        {
            get { return Resources.BtCloseAppTxt; }
        }

        public string WaitingTxt
        {
            get { return _waitingTxt; }

            set
            {
                _waitingTxt = value;
                RaisePropertyChanged("WaitingTxt");
            }
        }

        public string OutPutText
        {
            get { return _outPutText; }

            set
            {
                _outPutText = value;
                RaisePropertyChanged("OutPutText");
            }
        }

        public SolidColorBrush OutPutTextColor
        {
            get { return _outPutTextColor; }

            set
            {
                _outPutTextColor = value;
                RaisePropertyChanged("OutPutTextColor");
            }
        }

        public bool IsInProgress
        {
            get { return _isInProgress; }

            set
            {
                _isInProgress = value;
                RaisePropertyChanged("IsInProgress");
            }
        }

        public bool IsReadyForScanning
        {
            get { return _isReadyForScanning; }

            set
            {
                _isReadyForScanning = value;
                RaisePropertyChanged("IsReadyForScanning");
            }
        }

        public Visibility IsStopScanVisible
        {
            get { return _isStopScanVisible; }

            set
            {
                _isStopScanVisible = value;
                RaisePropertyChanged("IsStopScanVisible");
            }
        }

        public bool IsReadyToUpload
        {
            get { return _isReadyToUpload; }

            set
            {
                _isReadyToUpload = value;
                RaisePropertyChanged("IsReadyToUpload");
            }
        }

        public bool IsClosingEnabled
        {
            get { return _isClosingEnabled; }

            set
            {
                _isClosingEnabled = value;
                RaisePropertyChanged("IsClosingEnabled");
            }
        }

        public Visibility LoadingVisibility
        {
            get { return _loadingVisibility; }

            set
            {
                _loadingVisibility = value;
                RaisePropertyChanged("LoadingVisibility");
            }
        }

        /// <summary>
        /// Starts idle: Scan and Close are enabled, Update is disabled, and the spinner and Stop
        /// button are hidden.
        /// </summary>
        public MainViewModel()
        {
            _currentCultureInfo = System.Threading.Thread.CurrentThread.CurrentUICulture;
            // Also the firmware version this tool installs. DlgDaliUnitOpenResult compares it with
            // the device, and StartUpdateAsync uses it to pick the embedded resource.
            AppVersion = Assembly.GetEntryAssembly().GetName().Version;

            StartScanCommand = new RelayCommand(StartScanForDeviceAsync);
            StopScanCommand = new RelayCommand(StopScanForDeviceAsync);
            StartUpdateCommand = new RelayCommand(StartUpdateAsync);
            CloseAppCommand = new RelayCommand(CloseApp);
            // The command parameter must be a culture name string accepted by CultureInfo.
            SelectLanguageCommand = new RelayCommand<object>(SelectLanguage);

            IsReadyForScanning = true;
            IsClosingEnabled = true;
            IsStopScanVisible = Visibility.Hidden;
            LoadingVisibility = Visibility.Hidden;

            _currenShowTxt = ShowTxt.Init;
            OutPutText = Resources.PressScanToStart;
            // Set on the field directly, which raises no change notification.
            _outPutTextColor = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Terminates both communication layers before shutting down the application. If any step
        /// throws, the message is shown and the window stays open.
        /// </summary>
        public void CloseApp()
        {
            try
            {
                Common.DaliSystemFunction.Terminate();
                Common.ProtocolCenter.Terminate();
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                OutPutText = ex.Message;
            }
        }

        private void SelectLanguage(object args)
        {
            try
            {
                // A non-string argument fails the cast, and an unknown culture name makes
                // CultureInfo throw. In both cases the catch shows the message and the culture is
                // left unchanged.
                string language = (string)args;

                _currentCultureInfo = new System.Globalization.CultureInfo(language);
                // Changes only the UI thread's culture. Pool-thread work picks it up through
                // _currentCultureInfo.
                System.Threading.Thread.CurrentThread.CurrentUICulture = _currentCultureInfo;

                // Refreshes every binding so the button captions show the new culture.
                RaiseAllPropertyChanged();

                // Rebuilds the current status text from the remembered state. Texts that include
                // device data re-read _daliUnit here.
                switch (_currenShowTxt)
                {
                    case ShowTxt.Init:
                        OutPutText = Resources.PressScanToStart;
                        break;
                    case ShowTxt.NoDali:
                        OutPutText = GetTxtNoDali();
                        break;
                    case ShowTxt.MultiplieDali:
                        OutPutText = GetTxtMultiplieDaliDevice();
                        break;
                    case ShowTxt.ErorNoDali:
                        OutPutText = GetTxtErorNoDali();
                        break;
                    case ShowTxt.UpdateDone:
                        OutPutText = GetTxtUpdateDone();
                        break;
                    case ShowTxt.ErrorUpdateNotPossible:
                        OutPutText = GetTxtErrorUpdateNotPossible();
                        break;
                    case ShowTxt.ReadyForDeviceUpdate:
                        OutPutText = GetTxtReadyForDeviceUpdate();
                        break;
                    case ShowTxt.NoUpdatePossibleForDevice:
                        OutPutText = GetTxtNoUpdatePossibleForDevice();
                        break;

                    case ShowTxt.SearchingCanceld:
                        OutPutText = Resources.SearchingCanceld;
                        break;
                    case ShowTxt.ErorrPlugOutPlugIn:
                        OutPutText = Resources.ErorrPlugOutPlugIn;
                        break;
                }
            }
            catch (Exception ex)
            {
                OutPutText = ex.Message;
            }
        }

        /// <summary>
        /// Cancels the token and at once shows "search cancelled", leaving Scan and Close enabled.
        /// Any exception is swallowed.
        /// </summary>
        private void StopScanForDeviceAsync()
        {
            try
            {
                _cancellationTokenSource.Cancel();
                _currenShowTxt = ShowTxt.SearchingCanceld;

                LoadingVisibility = Visibility.Hidden;
                IsStopScanVisible = Visibility.Hidden;
                OutPutText = Resources.SearchingCanceld;
                EnableButtons(false, true, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs ScanForDevice on a pool thread and races it against a delay. ScanForDevice updates
        /// the UI itself, so the task's bool result is not read.
        /// </summary>
        private async void StartScanForDeviceAsync()
        {
            try
            {
                OutPutText = "";
                IsInProgress = true;
                OutPutTextColor = new SolidColorBrush(Colors.Black);
                _cancellationTokenSource = new System.Threading.CancellationTokenSource();
               
                // Timeout in milliseconds. If ReadDevices has not returned within 5000 ms, the
                // delay wins and the plug-out/plug-in error is shown in red.
                int timeoutTime = 5000;
                // The token also goes to Task.Run, so a token already cancelled before the task
                // starts keeps the scan from running.
                Task<bool> task = Task.Run(() => { return ScanForDevice(_cancellationTokenSource.Token); }, _cancellationTokenSource.Token);


                if (await Task.WhenAny(task, Task.Delay(timeoutTime)) != task)
                {
                    _cancellationTokenSource.Cancel();

                    _currenShowTxt = ShowTxt.ErorrPlugOutPlugIn;
                    OutPutTextColor = new SolidColorBrush(Colors.Red);
                    OutPutText = Resources.ErorrPlugOutPlugIn;

                    LoadingVisibility = Visibility.Hidden;
                    IsStopScanVisible = Visibility.Hidden;

                    EnableButtons(false, true, true);
                }

                // Cleared once the race settles either way, although a device-open callback may
                // still arrive later.
                IsInProgress = false;
            }
            catch (Exception ex)
            {
                OutPutText = ex.Message;
            }
        }

        /// <summary>
        /// Runs on a pool thread. It reads devices from the Magic adapter and branches on the
        /// count: zero gives NoDali, more than one gives MultiplieDali, and exactly one is handed
        /// on to DlgDaliUnitOpenResult. It returns false only on cancellation or an exception.
        /// </summary>
        private bool ScanForDevice(CancellationToken token)
        {
            try
            {
                _daliUnit = null;
                // Lets resource strings read on this pool thread come out in the language chosen
                // through SelectLanguage.
                System.Threading.Thread.CurrentThread.CurrentUICulture = _currentCultureInfo;

                IsStopScanVisible = Visibility.Visible;
                EnableAllButtons(false);
                WaitingTxt = Resources.Searching + "...";

                LoadingVisibility = Visibility.Visible;

                // Emptied first so the count below reflects only this scan.
                DaliUnitCenter.daliUnitContainer.ClearContainer();
                DaliUnitCenter.ReadDevices(Adapter.AdapterDevice.Magic, false, false, true);

                // The only cancellation check, placed after ReadDevices has returned.
                if (token.IsCancellationRequested)
                {
                    return false;
                }

                if (DaliUnitCenter.daliUnitContainer.Count == 0)
                {
                    _currenShowTxt = ShowTxt.NoDali;
                    OutPutText = GetTxtNoDali();

                    LoadingVisibility = Visibility.Hidden;
                    IsStopScanVisible = Visibility.Hidden;
                    EnableButtons(false, true, true);
                    return true;
                }

                if (DaliUnitCenter.daliUnitContainer.Count > 1)
                {
                    _currenShowTxt = ShowTxt.MultiplieDali;
                    OutPutText = GetTxtMultiplieDaliDevice();

                    LoadingVisibility = Visibility.Hidden;
                    IsStopScanVisible = Visibility.Hidden;
                    EnableButtons(false, true, true);
                    return true;
                }

                // An offline unit is opened with DlgDaliUnitOpenResult as its callback. An online
                // unit is passed straight to that handler with result true, so both cases end in
                // the same place.
                if (DaliUnitCenter.daliUnitContainer.GetElement(0) is DaliUnit_Base daliUnit)
                {
                    if (!daliUnit.IsOnline())
                    {
                        daliUnit.Open(DlgDaliUnitOpenResult);
                    }
                    else
                    {
                        DlgDaliUnitOpenResult(daliUnit, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                OutPutText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Each text builder joins resource lines with Environment.NewLine. The builders run when a
        /// state is first reached and again from SelectLanguage.
        /// </summary>
        private string GetTxtCommonEror()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.CommonError);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.PressCloseApp);
            return sb.ToString();
        }

        private string GetTxtNoDali()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.NoDaliMagicFound);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.StartSearchAgain);
            return sb.ToString();
        }

        private string GetTxtMultiplieDaliDevice()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.MultiplieDeviceConnected);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.StartSearchAgain);
            return sb.ToString();
        }

        private string GetTxtErorNoDali()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.ErrorNoDaliMagic);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.StartSearchAgain);
            return sb.ToString();
        }

        private string GetTxtUpdateDone()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.UpdateDoneInfo);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.PressCloseApp);
            return sb.ToString();
        }

        private string GetTxtErrorUpdateNotPossible()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.ErrorUpdateNotPossible);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.StartSearchAgain);
            return sb.ToString();
        }

        /// <summary>
        /// Falls back to the no-device error text when _daliUnit is null. Otherwise it fills in
        /// serial number and current version, and passes AppVersion Major and Minor to
        /// FwToUpdateVersion: version 2.3 supplies 2 and 3.
        /// </summary>
        private string GetTxtReadyForDeviceUpdate()
        {
            if (_daliUnit == null)
            {
                return GetTxtErorNoDali();
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.DaliMagicFound);
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(Resources.SerialNumber, _daliUnit.daliUnitProperties.serialNumber.Text));
            sb.Append(Environment.NewLine);
            sb.Append(Resources.PresentFwVersion + _daliUnit.daliUnitProperties.Version);
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(Resources.FwToUpdateVersion, AppVersion.Major, AppVersion.Minor));
            sb.Append(Environment.NewLine);
            sb.Append(Resources.PressUpdateToContinue);
            return sb.ToString();
        }

        /// <summary>
        /// Has the same null fallback. It is used when the device is already at or above the app's
        /// version.
        /// </summary>
        private string GetTxtNoUpdatePossibleForDevice()
        {
            if (_daliUnit == null)
            {
                return GetTxtErorNoDali();
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(Resources.DaliMagicFound);
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(Resources.SerialNumber, _daliUnit.daliUnitProperties.serialNumber.Text));
            sb.Append(Environment.NewLine);
            sb.Append(string.Format(Resources.CurrentFw, _daliUnit.daliUnitProperties.Version));
            sb.Append(Environment.NewLine);
            sb.Append(Resources.UpdateNotPossible);
            sb.Append(Environment.NewLine);
            sb.Append(Resources.PressCloseApp);
            return sb.ToString();
        }

        /// <summary>
        /// Buttons stay disabled while the adapter reports progress through UpdateWrite. They are
        /// re-enabled by the tail below, by the catch, or by the Finished or Error step.
        /// </summary>
        private async void StartUpdateAsync()
        {
            // These are set on the UI thread before the work moves to the pool.
            IsInProgress = true;
            OutPutTextColor = new SolidColorBrush(Colors.Black);

            await Task.Run(() =>
            {
                LoadingVisibility = Visibility.Visible;
                OutPutText = "";
                EnableAllButtons(false);

                // The update runs only when the last scan left a unit and that unit is still
                // online. Otherwise the else branch reports ErrorUpdateNotPossible and enables
                // only Scan and Close.
                if (_daliUnit != null && _daliUnit.IsOnline())
                {
                    OutPutText = Resources.UpdateInProgressInfo;

                    // The device's product and hardware IDs are cast to the Firmware enums and
                    // passed to FirmwareUpdateFileRead together with the file bytes.
                    DaliCommunication.Adapter.Firmware.Product productId = (DaliCommunication.Adapter.Firmware.Product)_daliUnit.daliUnitProperties.productId.Wert;
                    DaliCommunication.Adapter.Firmware.Hardware hardwareId = (DaliCommunication.Adapter.Firmware.Hardware)_daliUnit.daliUnitProperties.hardwareId.Wert;

                    try
                    {
                        // The resource name follows the app version: AppVersion 2.3 gives
                        // "Magic_v2_3". A null result means no such resource exists and is handled
                        // in the else branch.
                        var resourceFile = Backend.UpdateFile.ResourceFirmware.ResourceManager.GetObject(string.Format("Magic_v{0}_{1}", AppVersion.Major, AppVersion.Minor));

                        if (resourceFile != null)
                        {
                            // If the resource is not a byte array, the cast throws and the catch
                            // below handles it.
                            byte[] resoureFile = (byte[])resourceFile;

                            if (_daliUnit.adapter.FirmwareUpdateFileRead(string.Empty, resoureFile, productId, hardwareId))
                            {
                                // The update starts with UpdateWrite as its progress callback.
                                // Returning here skips the tail, so the buttons stay disabled.
                                _daliUnit.adapter.FirmwareUpdateStart(UpdateWrite, string.Empty, false);
                                IsStopScanVisible = Visibility.Hidden;
                                return;
                            }
                        }
                        else
                        {
                            // The message is set, and then the tail runs and re-enables the
                            // buttons.
                            OutPutText = GetTxtCommonEror();
                        }
                    }
                    catch
                    {
                        OutPutText = GetTxtCommonEror();
                        WaitingTxt = "";
                        LoadingVisibility = Visibility.Hidden;
                        IsStopScanVisible = Visibility.Hidden;
                        EnableButtons(false, true, true);
                        IsInProgress = false;
                        return;
                    }
                }
                else
                {
                    _currenShowTxt = ShowTxt.ErrorUpdateNotPossible;
                    OutPutText = GetTxtErrorUpdateNotPossible();

                    LoadingVisibility = Visibility.Hidden;
                    IsStopScanVisible = Visibility.Hidden;
                    EnableButtons(false, true, true);

                    return;
                }

                // Reached when the resource is missing or FirmwareUpdateFileRead returned false.
                // It re-enables all three buttons, Update included.
                WaitingTxt = "";
                LoadingVisibility = Visibility.Hidden;
                EnableAllButtons(true);
                IsInProgress = false;
            });
        }

        /// <summary>
        /// Copies the stream in 16 KB chunks until Read returns 0. An empty stream yields an empty
        /// array. The input stream is not disposed.
        /// </summary>
        public static byte[] StreamToByteArray(System.IO.Stream inputStream)
        {
            byte[] buffer = new byte[16 * 1024];
            using (System.IO.MemoryStream outPutStream = new System.IO.MemoryStream())
            {
                int bytesRead;
                while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outPutStream.Write(buffer, 0, bytesRead);
                }

                return outPutStream.ToArray();
            }
        }

        /// <summary>
        /// Progress callback from the adapter, with a data-transfer phase and an install phase,
        /// each opened by a count step. Only Finished and Error end the update and restore the
        /// buttons.
        /// </summary>
        private void UpdateWrite(Adapter.Adapter_Base.UpdateStep updateStep, int data, string errorTxt)
        {
            switch (updateStep)
            {
                case Adapter.Adapter_Base.UpdateStep.SendCount:
                    _maxDataSize = data;
                    OutPutText = Resources.DataTransferingPleasWait;
                    break;
                case Adapter.Adapter_Base.UpdateStep.SendStep:
                    {
                        // Example: with _maxDataSize 400 and data 100, 100*100/400 gives 25%.
                        // Integer division truncates, so data 399 shows 99%.
                        WaitingTxt = Resources.UpdateingTxt + " " + ((data * 100) / _maxDataSize) + "%";
                    }
                    break;
                // In the install phase, data here and in ResetStep is shown directly as a
                // percentage. _maxDataSize is overwritten but not read in this phase.
                case Adapter.Adapter_Base.UpdateStep.ResetCount:
                    {
                        OutPutText = Resources.UpdateInstalling;
                        _maxDataSize = data;

                        WaitingTxt = Resources.InstallingTxt + " " + (data) + " % ";
                    }
                    break;
                case Adapter.Adapter_Base.UpdateStep.ResetStep:
                    {
                        WaitingTxt = Resources.InstallingTxt + " " + (data) + "%";
                    }
                    break;
                // Finished and Error both re-enable Scan and Close only, leaving Update disabled.
                case Adapter.Adapter_Base.UpdateStep.Finished:
                    {
                        _currenShowTxt = ShowTxt.UpdateDone;
                        OutPutText = GetTxtUpdateDone();
                        WaitingTxt = "";

                        IsInProgress = false;
                        LoadingVisibility = Visibility.Hidden;
                        IsStopScanVisible = Visibility.Hidden;
                        EnableButtons(false, true, true);
                    }
                    break;
                case Adapter.Adapter_Base.UpdateStep.Error:
                    {
                        WaitingTxt = "";
                        LoadingVisibility = Visibility.Hidden;
                        IsStopScanVisible = Visibility.Hidden;
                        OutPutText = Resources.Error + " " + errorTxt;

                        IsInProgress = false;
                        EnableButtons(false, true, true);
                    }
                    break;
            }
        }
        private void EnableAllButtons(bool enable)
        {
            EnableButtons(enable, enable, enable);
        }
        /// <summary>
        /// Sets the three bound enable flags in the order Update, Scan, Close.
        /// </summary>
        private void EnableButtons(bool upload, bool scanning, bool closing)
        {
            IsReadyToUpload = upload;
            IsReadyForScanning = scanning;
            IsClosingEnabled = closing;
        }

        /// <summary>
        /// Receives the result of Open, or is called directly with true for a unit already online.
        /// It decides between update-ready, up-to-date and error states.
        /// </summary>
        private void DlgDaliUnitOpenResult(DaliUnit_Base daliUnit, bool result)
        {
            if (result == true)
            {
                if (daliUnit.IsOnline())
                {
                    if (!daliUnit.daliUnitProperties.versionMajor.Valid)
                    {
                        // If the unit is online but its major version is not yet valid, the thread
                        // pauses once for 2 seconds before the re-check below. There is no further
                        // retry.
                        System.Threading.Thread.Sleep(2000);
                    }
                }

                // This is the only place _daliUnit is assigned.
                if (daliUnit.daliUnitProperties.versionMajor.Valid)
                {
                    _daliUnit = daliUnit;

                    // Update when the device is older. Device 1.9 with app 2.0 gives 1<2, so
                    // update. Device 2.1 with app 2.3 gives equal majors and 1<3, so update.
                    // Device 2.3 or 3.0 with app 2.3 gives the up-to-date branch.
                    if (daliUnit.daliUnitProperties.versionMajor.Wert < AppVersion.Major || ((daliUnit.daliUnitProperties.versionMajor.Wert == AppVersion.Major) && (daliUnit.daliUnitProperties.versionMinor.Wert < AppVersion.Minor)))
                    {
                        _currenShowTxt = ShowTxt.ReadyForDeviceUpdate;
                        OutPutText = GetTxtReadyForDeviceUpdate();
                        LoadingVisibility = Visibility.Hidden;
                        IsStopScanVisible = Visibility.Hidden;
                        EnableAllButtons(true);
                    }
                    else
                    {
                        _currenShowTxt = ShowTxt.NoUpdatePossibleForDevice;
                        OutPutText = GetTxtNoUpdatePossibleForDevice();
                        LoadingVisibility = Visibility.Hidden;
                        IsStopScanVisible = Visibility.Hidden;
                        EnableButtons(false, true, true);
                    }
                }
                else
                {
                    // The version is still not valid, so the unit is treated as not found.
                    EnableButtons(false, true, true);
                    LoadingVisibility = Visibility.Hidden;
                    IsStopScanVisible = Visibility.Hidden;
                    _currenShowTxt = ShowTxt.ErorNoDali;
                    OutPutText = GetTxtErorNoDali();
                }
            }
            else
            {
                // Open reported failure, which is shown the same way as a unit with no valid
                // version.
                EnableButtons(false, true, true);
                LoadingVisibility = Visibility.Hidden;
                IsStopScanVisible = Visibility.Hidden;
                _currenShowTxt = ShowTxt.ErorNoDali;
                OutPutText = GetTxtErorNoDali();
            }
        }
    }
}
