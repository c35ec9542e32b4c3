/*
 * Main window view model for a device programming tool: it detects a connected control gear, looks
 * it up in a local database, and switches the window into programming mode when a matching entry
 * is found. Detection follows one of two paths. For SYROVIO interfaces, readback engine events
 * deliver the result. For every other interface, a worker thread reads memory banks in two passes.
 * The constructor wires engine, logger, window and cloud events. Once the window has loaded,
 * background tasks check for database and software updates. IsProgrammingModeEnable is the shared
 * state that blocks closing and database updates while a programming session is open.
 */
using RentaVik.Importers;
using RentaVik.LabelPrinting;
using RentaVik.Logger;
using OnlineServices;
using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;
using RentaVik.Common;
using RentaVik.XmlData;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Common = RentaVik.Common;
using CommonWpf = RentaVik.CommonWpf;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// Bindable view model that backs the main window; each setter raises PropertyChanged so the
    /// bound view refreshes.
    /// </summary>
    public class MainWindowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Set to the most recently constructed instance at the end of the constructor's event
        /// wiring, so code that reads it earlier sees a previous instance or null.
        /// </summary>
        public static MainWindowVM Instance;

        #region ICommands
        private ICommand _OpenSettingsCommand;
        /// <summary>
        /// Every command here follows the same pattern: the getter builds an EasyCommand on first
        /// access and caches it, and the setter replaces the cached command outright.
        /// </summary>
        public ICommand OpenSettingsCommand
        {
            get
            {
                if (_OpenSettingsCommand == null)
                {
                    _OpenSettingsCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        OpenSettings();
                    });
                }
                return _OpenSettingsCommand;
            }
            set
            {
                _OpenSettingsCommand = value;
            }
        }

        private ICommand _OpenSoftwareInformationCommand;
        public ICommand OpenSoftwareInformationCommand
        {
            get
            {
                if (_OpenSoftwareInformationCommand == null)
                {
                    _OpenSoftwareInformationCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        OpenAboutPane();
                    });
                }
                return _OpenSoftwareInformationCommand;
            }
            set
            {
                _OpenSoftwareInformationCommand = value;
            }
        }

        private ICommand _OpenUserManualCommand;
        public ICommand OpenUserManualCommand
        {
            get
            {
                if (_OpenUserManualCommand == null)
                {
                    _OpenUserManualCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        OpenUserManual();
                    });
                }
                return _OpenUserManualCommand;
            }
            set
            {
                _OpenUserManualCommand = value;
            }
        }

        private ICommand _DetectEcgCommand;
        public ICommand DetectEcgCommand
        {
            get
            {
                if (_DetectEcgCommand == null)
                {
                    _DetectEcgCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        StartEcgDetection();
                    });
                }
                return _DetectEcgCommand;
            }
            set
            {
                _DetectEcgCommand = value;
            }
        }

        private ICommand _ChangeLogCheck;
        /// <summary>
        /// Takes no parameter; the handler acts on the current value of IsLogMenuChecked, so that
        /// property must already hold the new check state when the command runs.
        /// </summary>
        public ICommand ChangeLogCheck
        {
            get
            {
                if (_ChangeLogCheck == null)
                {
                    _ChangeLogCheck = new CommonWpf.EasyCommand((o) =>
                    {
                        LoggerDisplayCheckChanged();
                    });
                }
                return _ChangeLogCheck;
            }
            set
            {
                _ChangeLogCheck = value;
            }
        }

        private ICommand _CheckForUpdatedDatabase;
        public ICommand CheckForUpdatedDatabase
        {
            get
            {
                if (_CheckForUpdatedDatabase == null)
                {
                    _CheckForUpdatedDatabase = new CommonWpf.EasyCommand((o) =>
                    {
                        OnlineDatabaseCheck();
                    });
                }
                return _CheckForUpdatedDatabase;
            }
            set
            {
                _CheckForUpdatedDatabase = value;
            }
        }

        private ICommand _CreatePwdFileCommand;
        public ICommand CreatePwdFileCommand
        {
            get
            {
                if (_CreatePwdFileCommand == null)
                {
                    _CreatePwdFileCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        CreatePwdFile();
                    });
                }
                return _CreatePwdFileCommand;
            }
            set
            {
                _CreatePwdFileCommand = value;
            }
        }

        private ICommand _OfflineUpdateCommand;
        public ICommand OfflineUpdateCommand
        {
            get
            {
                if (_OfflineUpdateCommand == null)
                {
                    _OfflineUpdateCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        PerformOffileUpdate();
                    });
                }
                return _OfflineUpdateCommand;
            }
            set
            {
                _OfflineUpdateCommand = value;
            }
        }

        private ICommand _SoftwareUpdateNow;
        /// <summary>
        /// Shows the downloaded release notes first; the update itself starts only if the user
        /// accepts that dialog.
        /// </summary>
        public ICommand SoftwareUpdateNow
        {
            get
            {
                if (_SoftwareUpdateNow == null)
                {
                    _SoftwareUpdateNow = new CommonWpf.EasyCommand((o) =>
                    {
                        SoftwareUpdaterPopupReleaseNotes();
                    });
                }
                return _SoftwareUpdateNow;
            }
            set
            {
                _SoftwareUpdateNow = value;
            }
        }

        private ICommand _SoftwareUpdateCheckCmd;
        /// <summary>
        /// Passes false, so the external update check runs on a thread-pool task instead of the
        /// calling thread.
        /// </summary>
        public ICommand SoftwareUpdateCheckCmd
        {
            get
            {
                if (_SoftwareUpdateCheckCmd == null)
                {
                    _SoftwareUpdateCheckCmd = new CommonWpf.EasyCommand((o) =>
                    {
                        SoftwareUpdaterUpdateCheck(false);
                    });
                }
                return _SoftwareUpdateCheckCmd;
            }
            set
            {
                _SoftwareUpdateCheckCmd = value;
            }
        }

        private ICommand _CloseProgrammingModeCommand;
        /// <summary>
        /// Stops programming before leaving the view, so IsProgrammingModeEnable turns false only
        /// after the session has ended.
        /// </summary>
        public ICommand CloseProgrammingModeCommand
        {
            get
            {
                if (_CloseProgrammingModeCommand == null)
                {
                    _CloseProgrammingModeCommand = new CommonWpf.EasyCommand((o) =>
                    {
                        CloseProgrammingMode();
                    });
                }
                return _CloseProgrammingModeCommand;
            }
            set
            {
                _CloseProgrammingModeCommand = value;
            }
        }
        #endregion

        #region Private members
        /// <summary>
        /// Shared singleton view models, captured once when this instance is created.
        /// </summary>
        private readonly GlobalDataVM GlobalData = GlobalDataVM.instance;
        private readonly SettingsPaneSharedVM SettingsVM = SettingsPaneSharedVM.instance;
        private readonly ConfigurationViewSharedVM ConfigurationVM = ConfigurationViewSharedVM.instance;

        /// <summary>
        /// Selects which main view SwitchView shows; the only effect shown is the value of
        /// IsProgrammingModeEnable.
        /// </summary>
        private enum MainViewEnum
        {
            ReadEcgView = 0,
            ProgrammingView
        };

        /// <summary>
        /// With 10 attempts and 500 ms between them, a failing database write is retried for about
        /// five seconds before it is given up.
        /// </summary>
        private const int FileWriteRetry = 10;
        private const int FileWriteRetryDelay_ms = 500;

        /// <summary>
        /// Created anew for each non-SYROVIO detection and cancelled by the stop request; it stays
        /// null until the first such detection.
        /// </summary>
        private CancellationTokenSource CancelDaliOperationRequest = null;
        #endregion

        #region Public members
        /// <summary>
        /// Returns the shared static instance, which the GlobalData field also holds.
        /// </summary>
        public GlobalDataVM GlobalVM { get { return GlobalDataVM.instance; } }
        #endregion

        #region Constructors
        public MainWindowVM()
        {
            // Starts in the read view, so the window can be closed until a device has been
            // detected.
            IsProgrammingModeEnable = false;
            readbackEngine = new GeneralReadbackEngine();

            // These handlers drive the SYROVIO detection path; the thread-finished handler also
            // hides the reading panel on that path.
            readbackEngine.OnReadingStatusUpdate += ReadbackEngine_OnReadingStatusUpdate;
            readbackEngine.OnReadingSuccessful += ReadbackEngine_OnReadingSuccessful;
            readbackEngine.OnReadingCriticalError += ReadbackEngine_OnReadingCriticalError;

            readbackEngine.OnReadingThreadFinished += ReadbackEngine_OnReadingThreadFinished;

            // The logger's close button clears the log menu check, which keeps the menu in step
            // with the log window.
            Logger = new LoggerEngine(true);
            Logger.ClosedPressedEvent += LoggerClosePressed;

            // Needs the application main window to exist already, because its Closing and Loaded
            // events are hooked here.
            Application.Current.MainWindow.Closing += MainWindow_Closing;
            Application.Current.MainWindow.Loaded += WindowFinishedLoadingTasks;

            Instance = this;

            // The database is initialised before the presence check; a missing database only shows
            // an error, and construction continues.
            EcgDatabaseImporter.InitDatabase();

            if (!EcgDatabaseImporter.IsDatabasePresent())
            {
                CommonWpf.CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.tDatabaseNotFound);
            }

            // Cloud connection events set IsCloudAvailable on the global view model; the
            // connection is started only after both handlers are attached.
            TunerCloud.InitInstance();
            TunerCloud.EventUserIsConnected += OnCloudConnected;
            TunerCloud.EventDriverCloudFailure += OnCloudDisconnected;
            TunerCloud.ChangeReportedName("ZENBEVIO-S");
            TunerCloud.StartDriverCloudConnection();

            // Routes log events from the readback engine and the decoder into the shared logger.
            readbackEngine.OnLog += Handler_OnLog;
            selvolix_decoder.OnLog += Handler_OnLog;

            // Replaces the window icon only when the optional icon file exists next to the
            // executable.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @".\Resources\WhiteLabelS.ico")))
            {
                MainWindow.instance.ChangeIcon((new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @".\Resources\WhiteLabelS.ico"))).ToBitmap());
            }

            SoftwareUpdateToolTipText = "";
            SoftwareUpdateMenuText = Languages.Resources.LangStrings.tMWCheckForUpdates;


            // Every label printing message is logged at error severity, whatever its content.
            LabelPrinter.Log = (msg) =>
            {
                LoggerEngine.Add("Label printing", LogMessageSeverity.LOG_ERROR, LogDestination.APP | LogDestination.LOG_FILE, msg);
            };
        }
        #endregion

        #region Internal member functions
        #endregion

        #region Private memeber functions
        /// <summary>
        /// Forwards a log event unchanged to the shared LoggerEngine, keeping the source, severity
        /// and destination the sender gave.
        /// </summary>
        private void Handler_OnLog(object sender, Common.LogEventArgs e)
        {
            LoggerEngine.Add(e.Source, e.Severity, e.Destination, e.Message);
        }

        private void OnCloudConnected()
        {
            GlobalVM.IsCloudAvailable = true;
        }

        private void OnCloudDisconnected()
        {
            GlobalVM.IsCloudAvailable = false;
        }

        /// <summary>
        /// Hides the reading panel only on the event-driven SYROVIO path; on the other path
        /// DaliReadOutThread hides it itself when it finishes.
        /// </summary>
        private void ReadbackEngine_OnReadingThreadFinished()
        {
            if (ManualReadbackResultHandler == false)
            {
                CommonWpf.Views.ReadEcgVM.Instance.IsReadingPanelVisible = false;
            }
        }

        /// <summary>
        /// The engine reports a resource key, which is translated into the current UI culture
        /// before it is shown.
        /// </summary>
        private void ReadbackEngine_OnReadingCriticalError(ProgrammingErrorsEnum arg1, string arg2)
        {
            CommonWpf.CommonWpfUtils.ErrorBox(RentaVik.Languages.LangUtils.GetString(arg2, System.Globalization.CultureInfo.CurrentUICulture));
        }

        private void OpenAboutPane()
        {
            CommonWpf.Views.AboutPaneVM.instance.ShowAboutPane();
        }

        /// <summary>
        /// Opens the PDF manual from the Doc folder with the shell's default viewer; a missing file
        /// or viewer is only logged as a warning.
        /// </summary>
        private void OpenUserManual()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "\\Doc\\Manual ZENBEVIO-S.pdf") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.APP | LogDestination.LOG_FILE, "Exception while opening the manual: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows or hides the log window to match the menu check state; the null-conditional calls
        /// tolerate a missing logger.
        /// </summary>
        private void LoggerDisplayCheckChanged()
        {
            if (IsLogMenuChecked == true)
            {
                Logger?.ShowLog();
            }
            else
            {
                Logger?.HideLog();
            }
        }

        /// <summary>
        /// Clearing the check and then reapplying it hides the log, so menu and window agree after
        /// the logger's own close button is used.
        /// </summary>
        private void LoggerClosePressed()
        {
            IsLogMenuChecked = false;
            LoggerDisplayCheckChanged();
        }

        /// <summary>
        /// Blocks closing while a programming session is open. Otherwise it launches the external
        /// updater if an update was requested, stops programming, closes the logger and shuts the
        /// application down.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (IsProgrammingModeEnable == true)
            {
                System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tMWCloseProgSession, Languages.Resources.LangStrings.tMWInformation);


                // Has effect only when the event comes from a real window close; ActionUpdateNow
                // passes its own event arguments, so on that path the call just returns after the
                // message.
                e.Cancel = true;
            }
            else
            {
                if (SoftwareUpdateOnClose)
                {
                    // Reached only after the user accepted an update through ActionUpdateNow,
                    // which set SoftwareUpdateOnClose.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("wyUpdate.exe", "/skipinfo"));
                }
                ProgrammingPaneVM.instance.StopProgramming();
                WindowClose();
                Application.Current.Shutdown();
            }


        }

        /// <summary>
        /// Closes the logger; called as part of the shutdown in MainWindow_Closing.
        /// </summary>
        public void WindowClose()
        {
            Logger.Close();
        }

        /// <summary>
        /// Runs once the main window has loaded. Beta builds can shut down here; the method then
        /// applies cloud settings, starts the optional update checks, applies report options and
        /// runs report folder maintenance.
        /// </summary>
        private void WindowFinishedLoadingTasks(object sender, RoutedEventArgs e)
        {
            //Check beta expired
            if (Common.Utils.IsBeta())
            {
                CommonWpf.Views.BetaWindowHelper.ShowBetaDialog(90);
                if (CommonWpf.Views.BetaWindowHelper.IsExpired)
                {
                    Application.Current.Shutdown();
                }
            }

            // Copies the cloud setting into the global view model before the update check below
            // reads it.
            GlobalVM.IsDriverCloudEnabled = SettingsPaneVM.instance.CheckCloudEnable;

            //Check for database updates, if So is selected
            if ((GlobalVM.IsDriverCloudEnabled == true) && (SettingsPaneVM.instance.CheckUpdatesAtStartup == true))
            {
                // Both checks run off the UI thread. The software check waits 1.5 s first and is
                // the one that clears IsUpdateCheckOngoing, which the database check sets.
                Task.Run(new Action(() => StartupDatabaseUpdateCheckTask()));
                Task.Run(new Action(() => { Task.Delay(1500).Wait(); StartupSoftwareUpdateCheckTask(); }));
            }

            SettingsPaneVM.instance.ApplyReportOptions();

            //Check log maintenance
            if (SettingsPaneVM.instance.CheckLoggingEnable == true)
            {
                // Runs report folder maintenance only when logging is enabled in the settings.
                CommonWpf.Views.ReportViewVM.instance.ReportFolderMaintenance();
            }

            //Enable Outptut Setting visibility
            CommonWpf.Views.ReportViewVM.instance.IsOutputCurrentColumnVisible = true;
        }

        private void ReadbackEngine_OnReadingSuccessful()
        {
            // Only the SYROVIO path sets this flag to false, so this handler never competes with
            // DaliReadOutThread for the same result.
            if (ManualReadbackResultHandler == false)
            {
                // Taken from the engine after a successful read; a null result ends the handler
                // without any message.
                var resultRB = readbackEngine.GetRawReadbackValues();

                if (resultRB != null)
                {
                    //retrieve correct XML that describes programming
                    ProgrammingPaneVM.instance.PrepareProgrammingOperationView();

                    // The OT read puts the driver's model ID in the header, so this is a SERIAL
                    // lookup. A null or empty result means the database has no entry for this device.
                    var ecgData = EcgDatabaseImporter.GetEcgData(EcgDatabaseRequestType.SERIAL, resultRB.Interface.Header.iGtin, resultRB.Interface.Header.iFw, resultRB.Interface.Header.iHw);


                    // Only a non-empty database entry is decoded; the view switches only if the
                    // programming pane accepts the entry together with the readback data.
                    if (String.IsNullOrEmpty(ecgData) == false)
                    {
                        var ecg = xml_serial_importer.decode_luminaire_configuration(ecgData);

                        if (ProgrammingPaneVM.instance.PrepareProgrammingViewFromDatabaseEntry(ecg, resultRB))
                        {
                            SwitchView(MainViewEnum.ProgrammingView);
                        }
                    }
                    else
                    {
                        CommonWpf.CommonWpfUtils.ErrorBox("This Ecg is not supported!");
                    }
                }
            }
        }

        /// <summary>
        /// Shows the engine's status key, translated into the current UI culture, as text in the
        /// reading dialog.
        /// </summary>
        private void ReadbackEngine_OnReadingStatusUpdate(ProgrammingMessagesEnum arg1, string arg2)
        {
            CommonWpf.Views.ReadEcgVM.Instance.ReadingDialogStatus = RentaVik.Languages.LangUtils.GetString(arg2, System.Globalization.CultureInfo.CurrentUICulture);
        }

        /// <summary>
        /// Maps the chosen view onto IsProgrammingModeEnable, which the bound UI and several guards
        /// in this class read.
        /// </summary>
        private void SwitchView(MainViewEnum view)
        {
            switch (view)
            {
                case MainViewEnum.ReadEcgView:
                    IsProgrammingModeEnable = false;
                    break;
                case MainViewEnum.ProgrammingView:
                    IsProgrammingModeEnable = true;
                    break;
            }
        }

        private void OpenSettings()
        {
            SettingsPaneVM.instance.ShowSettingsPane();
        }

        /// <summary>
        /// Opens the dialog modally, so the main window waits until it is closed.
        /// </summary>
        private void CreatePwdFile()
        {
            var view = new CreatePwdFileView();
            view.ShowDialog();
        }

        /// <summary>
        /// Starts detection on the interface chosen in the settings. It exits with an error box if
        /// no interface is selected or the engine cannot build a reading strategy for it.
        /// </summary>
        private void StartEcgDetection()
        {
            var progrIf = SettingsPaneVM.instance.GetSelectedProgrammingInterface();

            if (progrIf == null)
            {
                CommonWpf.CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dNoProgrammingInterface);
                return;
            }

            if (readbackEngine.ReadingStrategyFactory(progrIf) == false)
            {
                CommonWpf.CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dErrorInternal);
                return;
            }

            // Puts the reading dialog into its waiting state and shows it before reading starts,
            // so status updates have a visible target.
            CommonWpf.Views.ReadEcgVM.Instance.ReadingWindowIsWaiting = true;

            CommonWpf.Views.ReadEcgVM.Instance.TitleText = Languages.Resources.LangStrings.tDetectingEcg;
            CommonWpf.Views.ReadEcgVM.Instance.IsReadingPanelVisible = true;

            // Unsubscribing before subscribing keeps exactly one stop handler attached, no matter
            // how many detections have been started.
            CommonWpf.Views.ReadEcgVM.Instance.StopRequest -= Instance_StopRequest;
            CommonWpf.Views.ReadEcgVM.Instance.StopRequest += Instance_StopRequest;

            // On SYROVIO the engine's events deliver the result. Other interfaces need a second,
            // bank-specific read after the database lookup, so a dedicated thread takes over and
            // the flag keeps the success handler out of the way.
            if (progrIf.Type == ProgrammingInterfaceType.SYROVIO)
            {
                ManualReadbackResultHandler = false;
                readbackEngine.StartReading(0xFF, true, false);
            }
            else
            {
                // A fresh token source per detection means a stop from an earlier run does not
                // cancel this one.
                CancelDaliOperationRequest = new CancellationTokenSource();
                ManualReadbackResultHandler = true;
                Thread opThread = new Thread(DaliReadOutThread);
                opThread.Start();


            }
            
        }

        /// <summary>
        /// Used by the close-programming-mode command; it ends the session and sets
        /// IsProgrammingModeEnable to false, which allows the window to be closed again.
        /// </summary>
        internal void CloseProgrammingMode()
        {
            ProgrammingPaneVM.instance.StopProgramming();
            SwitchView(MainViewEnum.ReadEcgView);
        }

        private void Instance_StopRequest()
        {
            readbackEngine?.StopDetection();
            // The token source exists only after a non-SYROVIO detection has started, hence the
            // null-conditional call.
            CancelDaliOperationRequest?.Cancel();
        }

        /// <summary>
        /// The online database update dialog opens only outside programming mode, so the database
        /// cannot change during a session.
        /// </summary>
        private void OnlineDatabaseCheck()
        {
            if (IsProgrammingModeEnable == false)
            {
                (new CommonWpf.Views.CheckUpdatesDialog(new SdbUpdateWorker())).ShowDialog();
            }
        }

        /// <summary>
        /// Replaces the database file with a user-selected update file, but only outside
        /// programming mode and only when the file's version is newer than the installed one.
        /// </summary>
        private void PerformOffileUpdate()
        {
            if (IsProgrammingModeEnable == false)
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();

                openFileDialog.Filter = "Database update zip (*.zip)|*.zip|Database update file (*.dat)|*.dat|All Files (*.*)|*.*";
                openFileDialog.Multiselect = false;
                openFileDialog.Title = Languages.Resources.LangStrings.tSelectdatabaseUpdateFile;

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (File.Exists(openFileDialog.FileName))
                    {
                        try
                        {
                            //Check if the selected file is valid
                            var entry = EcgDatabaseImporter.GetZipDatabaseVersion(openFileDialog.FileName);

                            if (entry != null)
                            {
                                //Version check
                                var currDbVer = new Version(EcgDatabaseImporter.GetCurrentDatabaseVersion());
                                var newDbVer = new Version(EcgDatabaseImporter.GetZipDatabaseVersion(openFileDialog.FileName));

                                // Only a strictly newer version is copied; an equal or older
                                // version shows the already-updated message. For example,
                                // installed 2.3 and file 2.10 compare as newer, because Version
                                // compares each part as a number.
                                if (newDbVer > currDbVer)
                                {
                                    // Overwrites the current database file in place.
                                    File.Copy(openFileDialog.FileName, EcgDatabaseImporter.GetDatabaseLocation(), true);
                                }
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tDatabaseAlreadyUpdated, Languages.Resources.LangStrings.tMWInformation);
                                }
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_ERROR, LogDestination.APP | LogDestination.LOG_FILE, "Exception while opening the update file. Exception:" + ex.ToString());
                            System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                    }
                }
            }
        }

        #region Startup Task Helpers
        /// <summary>
        /// Asks the cloud for a newer database than the installed version and, on an OK result,
        /// writes the returned block over the database file.
        /// </summary>
        private void StartupDatabaseUpdateCheckTask()
        {
            IsUpdateCheckOngoing = true;

            // Returns early when there is no internet connection; the function then writes nothing
            // and shows no message.
            TunerCloud.CheckInternetAvailable();

            if (TunerCloud.IsInternetAvailable == false)
            {
                return;
            }

            var res = TunerCloud.CloudUpdateSimpleProgrammingToolDatabase(EcgDatabaseImporter.GetCurrentDatabaseVersion(), out byte[] databaseBlock);

            LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_INFO, LogDestination.APP | LogDestination.LOG_FILE, "Update check result: " + res.ToString());

            if (res == DatabaseUpdateResult.OK)
            {
                bool writeOk = false;
                int retry = FileWriteRetry;

                //Write binary bock to disk

                while ((writeOk == false) && (retry > 0))
                {
                    try
                    {
                        File.WriteAllBytes(EcgDatabaseImporter.GetDatabaseLocation(), databaseBlock);
                        writeOk = true;
                    }
                    catch (Exception e)
                    {
                        LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.APP | LogDestination.LOG_FILE, "Update check. Can't write new database file! " + e.Message);
                        Task.Delay(FileWriteRetryDelay_ms).Wait();
                        retry--;
                        writeOk = false;
                    }
                }

                if (writeOk == true)
                {
                    // Reads the version back from the database after the write, so the log shows
                    // the version actually on disk.
                    LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_INFO, LogDestination.APP | LogDestination.LOG_FILE, "Update check: database correctly updated to " + EcgDatabaseImporter.GetCurrentDatabaseVersion());
                    System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tDatabaseUpdated);
                }
            }
        }

        /// <summary>
        /// Startup software update check, run on a thread-pool task. It updates the status text and
        /// icon, runs the external check synchronously, then clears IsUpdateCheckOngoing.
        /// </summary>
        private void StartupSoftwareUpdateCheckTask()
        {

            // Setting the flag to true and back to false 50 ms later sends two change
            // notifications to whatever is bound to it.
            SoftwareUpdateAnimationStart = true;
            Task.Delay(50).Wait();
            SoftwareUpdateAnimationStart = false;

            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterChecking;
            SoftwareUpdateIconIndex = 1;

            ActionCheckUpdateTask();

            IsUpdateCheckOngoing = false;
        }

        /// <summary>
        /// Manual update check. It only pulses the animation flag when a check is already running,
        /// an update is already pending, or an update was already requested for closing. When
        /// skipTask is true, the check runs on the calling thread; when false, it runs on a
        /// thread-pool task.
        /// </summary>
        private void SoftwareUpdaterUpdateCheck(bool skipTask = false)
        {
            if (IsUpdateCheckingRunning || SoftwareUpdateOnClose || IsUpdateAvailable)
            {
                SoftwareUpdateAnimationStart = true;

                if (skipTask) 
                {
                    Task.Delay(50).Wait();
                }

                SoftwareUpdateAnimationStart = false;

                return;
            }

            // Set before any work starts and cleared only at the end of ActionCheckUpdateTask, so
            // a second command in between reaches only the early-return branch.
            IsUpdateCheckingRunning = true;

            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterChecking;
            SoftwareUpdateIconIndex = 1;
            SoftwareUpdateAnimationStart = true;

            if (skipTask)
            {
                Task.Delay(50).Wait();
            }

            SoftwareUpdateAnimationStart = false;

            if (skipTask)
            {
                ActionCheckUpdateTask();
            }
            else
            {
                Task.Run(() => ActionCheckUpdateTask());
            }
        }

        /// <summary>
        /// Marks the update to run on shutdown and then runs the close routine directly. If
        /// programming mode is active, nothing closes, but the flag stays set, so the next real
        /// close launches the updater.
        /// </summary>
        private void ActionUpdateNow()
        {
            SoftwareUpdateOnClose = true;
            MainWindow_Closing(this, new System.ComponentModel.CancelEventArgs(false));
        }

        /// <summary>
        /// Downloads the release notes as RTF and shows them in a dialog; accepting it starts
        /// ActionUpdateNow. A download failure sets the error status text, logs the exception and
        /// shows no dialog.
        /// </summary>
        private void SoftwareUpdaterPopupReleaseNotes()
        {
            byte[] fileBytes;

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // The release notes are downloaded completely before the dialog opens.
                    fileBytes = client.GetByteArrayAsync("https://releases.example/zenbevio/Release%20Notes.rtf").Result;
                }
            }
            catch (Exception ex)
            {
                SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
                LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_WARNING, LogDestination.APP | LogDestination.LOG_FILE, "Exception while downloading the release notes: " + ex.Message);
                return;
            }

            // The bytes are wrapped in a memory stream so the RTF loader can read them.
            Stream fileStream = new MemoryStream(fileBytes);
            FlowDocument flowDoc = new FlowDocument();

            // The range covers the whole empty document, so loading the RTF into it fills the
            // document with the release notes.
            TextRange range = new TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
            range.Load(fileStream, System.Windows.DataFormats.Rtf);

            var dlgUpdate = new CommonWpf.Views.RtfViewDialog(flowDoc, "Update Release notes", Languages.Resources.LangStrings.wUpdate, Languages.Resources.LangStrings.wLater, -1, -1);
            var dlgRes = dlgUpdate.ShowDialog();

            // Only an accepted dialog triggers the update; declining it leaves everything as it
            // was.
            if (dlgRes.Value == true)
            {
                ActionUpdateNow();
            }

        }


        /// <summary>
        /// Runs the external updater in check-only mode and maps its exit code to the status text,
        /// the icon index and IsUpdateAvailable. It always ends by pulsing the animation flag and
        /// clearing IsUpdateCheckingRunning.
        /// </summary>
        private void ActionCheckUpdateTask()
        {
            SoftwareUpdateAnimationStart = false;

            // The updater executable is resolved by name when the process starts; if it cannot be
            // started, the exception goes to the catch block below.
            ProcessStartInfo startInfo = new ProcessStartInfo("wyUpdate.exe", "/quickcheck /justcheck /noerr");

            try
            {

                var retCode = Process.Start(startInfo);

                // Waits up to 60000 ms, which is one minute. A timeout throws on purpose, so the
                // catch block applies the same error state as a failed start.
                if (retCode.WaitForExit(60000))
                {
                    // Exit code 0 sets no updates with icon 4, code 1 sets the error state with
                    // icon 3, and code 2 sets update available with icon 2 plus the longer tooltip
                    // text.
                    switch (retCode.ExitCode)
                    {
                        case 0:
                            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterNoUpdates;
                            SoftwareUpdateIconIndex = 4;
                            IsUpdateAvailable = false;
                            break;
                        case 1:
                            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
                            SoftwareUpdateIconIndex = 3;
                            IsUpdateAvailable = false;
                            break;
                        case 2:
                            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdatesAvailableShort;
                            SoftwareUpdateIconIndex = 2;
                            SoftwareUpdateToolTipText = Languages.Resources.LangStrings.tUpdaterUpdatesAvailableLong;
                            IsUpdateAvailable = true;
                            break;
                    }
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception e)
            {
                SoftwareUpdateIconIndex = 3;
                SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
                // Failures of the update check also go to the log server, unlike the other log
                // calls in this class.
                LoggerEngine.Add(ToString(), LogMessageSeverity.LOG_ERROR, LogDestination.APP | LogDestination.LOG_FILE | LogDestination.LOG_SERVER, "Exception happened when checking for updates: " + e.ToString());
                IsUpdateAvailable = false;
            }

            SoftwareUpdateAnimationStart = true;
            Task.Delay(20).Wait();
            SoftwareUpdateAnimationStart = false;

            // Cleared last, after the status has been set, so a new check cannot start while the
            // result is still being written.
            IsUpdateCheckingRunning = false;
        }
        #endregion

        private void DaliReadOutThread()
        {
            // Runs on a worker thread for every interface except SYROVIO. It reads only bank 0
            // first, because the GTIN, firmware and hardware in its header pick the database
            // entry, and that entry then decides which further banks to read.
            readbackEngine.StartReading(0xFF, new List<byte>() {0}, false, true);
            // A null result means bank 0 could not be read; the thread then shows an error and
            // skips the lookup.
            var memBank0 = readbackEngine.GetRawReadbackValues();


            if (memBank0 != null)
            {
                //retrieve correct XML that describes programming
                ProgrammingPaneVM.instance.PrepareProgrammingOperationView();

                string ecgData = null;

                // OSRSER interfaces are looked up by SERIAL and all others by PASSIVE, using the
                // same GTIN, firmware and hardware fields from the header.
                if (Common.Utils.StrCmp(memBank0.Interface.Type, "OSRSER"))
                {
                    ecgData = EcgDatabaseImporter.GetEcgData(EcgDatabaseRequestType.SERIAL, memBank0.Interface.Header.iGtin, memBank0.Interface.Header.iFw, memBank0.Interface.Header.iHw);
                }
                else
                {
                    ecgData = EcgDatabaseImporter.GetEcgData(EcgDatabaseRequestType.PASSIVE, memBank0.Interface.Header.iGtin, memBank0.Interface.Header.iFw, memBank0.Interface.Header.iHw);
                }

                if (String.IsNullOrEmpty(ecgData) == false)
                {
                    var ecg = xml_serial_importer.decode_luminaire_configuration(ecgData);

                    ReadbackFormat rbRes = null;

                    if (Common.Utils.StrCmp(memBank0.Interface.Type, "OSRSER"))
                    {
                        // For OSRSER, the bank 0 read is used as the complete readback, so no
                        // second read happens.
                        rbRes = memBank0;
                    }
                    else
                    {
                        //Prepare list of bank to read
                        var IdProperties = from x in ecg.GetFirstEcg().SubDevices.SubDevice where x.Properties.Any(e => string.IsNullOrWhiteSpace(e.SimpleID) == false) select x.Properties;
                        var MultiIdProperties = IdProperties.SelectMany(x => x).Where(x => string.IsNullOrWhiteSpace(x.SimpleID) == false);

                        // The set removes duplicates. For example, properties allocated to banks
                        // 3, 1 and 3 give {3, 1}, and with bank 0 added below, banks 0, 1 and 3
                        // are each read once.
                        HashSet<int> AllocatedBanks = new HashSet<int>();
                        // Each property picks the allocation for the active interface: DALI uses
                        // the DALI allocation, INV2 uses CALVARIXSIMPLE, and any other type picks
                        // none. All of them fall back to GENERIC, and a property with no
                        // allocation at all adds no bank.
                        foreach (var prop in MultiIdProperties)
                        {
                            AllocationData al = null;

                            //Read the alocation preferences on IZ
                            if (Common.Utils.StrCmp(memBank0.Interface.Type, "DALI"))
                            {
                                al = prop.GetAllocation(AllocationInterfaceEnum.DALI);
                            }
                            else if (Common.Utils.StrCmp(memBank0.Interface.Type, "INV2"))
                            {
                                al = prop.GetAllocation(AllocationInterfaceEnum.CALVARIXSIMPLE);
                            }

                            //If allocation is not identified by the selected interface use the generic one
                            if (al == null)
                            {
                                al = prop.GetAllocation(AllocationInterfaceEnum.GENERIC);
                            }

                            if (al != null)
                                AllocatedBanks.Add(al.MemAddress.Bank);
                        }

                        //Add bank 0
                        AllocatedBanks.Add(0);

                        readbackEngine.StartReading(0xFF, AllocatedBanks.Select(x => (byte)x).ToList(), false, true);

                        rbRes = readbackEngine.GetRawReadbackValues();
                    }

                    // If a stop was requested during either read, the result is dropped and the
                    // view stays on the read screen.
                    if ((CancelDaliOperationRequest == null) || (CancelDaliOperationRequest.IsCancellationRequested == false))
                    {
                        if (ProgrammingPaneVM.instance.PrepareProgrammingViewFromDatabaseEntry(ecg, rbRes))
                        {
                            SwitchView(MainViewEnum.ProgrammingView);
                        }
                    }

                }
                else
                {
                    // Reached when the database has no entry for the GTIN, firmware and hardware
                    // read from bank 0.
                    CommonWpf.CommonWpfUtils.ErrorBox("This Ecg is not supported!");
                }
            }
            else
            {
                CommonWpf.CommonWpfUtils.ErrorBox("Invalid MB0!");
            }


            // Runs on every path through the thread, including errors and cancellation, so the
            // reading panel always closes.
            CommonWpf.Views.ReadEcgVM.Instance.IsReadingPanelVisible = false;

        }



        #endregion

        #region Bindable Properties

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event on whichever thread runs the setter, including the worker and task
        /// threads used in this class.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private bool _IsProgrammingModeEnable;
        /// <summary>
        /// Blocks window closing and both database update paths while true; SwitchView is the only
        /// code shown here that sets it.
        /// </summary>
        public bool IsProgrammingModeEnable
        {
            get { return _IsProgrammingModeEnable; }
            set
            {
                _IsProgrammingModeEnable = value;
                OnPropertyChanged(nameof(IsProgrammingModeEnable));
            }
        }

        private bool _IsLogMenuChecked;
        /// <summary>
        /// The log menu check state; LoggerDisplayCheckChanged reads it, and LoggerClosePressed
        /// clears it.
        /// </summary>
        public bool IsLogMenuChecked
        {
            get { return _IsLogMenuChecked; }
            set
            {
                _IsLogMenuChecked = value;
                OnPropertyChanged(nameof(IsLogMenuChecked));
            }
        }

        private bool _IsCloudConnected;
        public bool IsCloudConnected
        {
            get { return _IsCloudConnected; }
            set
            {
                _IsCloudConnected = value;
                OnPropertyChanged(nameof(IsCloudConnected));
            }
        }

        private bool _IsUpdateCheckOngoing;
        /// <summary>
        /// Set by the startup database check and cleared by the startup software check; these two
        /// run on separate tasks.
        /// </summary>
        public bool IsUpdateCheckOngoing
        {
            get { return _IsUpdateCheckOngoing; }
            set
            {
                _IsUpdateCheckOngoing = value;
                OnPropertyChanged(nameof(IsUpdateCheckOngoing));
            }
        }

        private bool _IsUpdateAvailable;
        /// <summary>
        /// While true, manual update checks only pulse the animation flag and do not start a new
        /// check.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return _IsUpdateAvailable; }
            set
            {
                _IsUpdateAvailable = value;
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }

        private string _SoftwareUpdateText;
        public string SoftwareUpdateText
        {
            get { return _SoftwareUpdateText; }
            set
            {
                _SoftwareUpdateText = value;
                OnPropertyChanged(nameof(SoftwareUpdateText));
            }
        }

        private bool _SoftwareUpdateAnimationStart;
        public bool SoftwareUpdateAnimationStart
        {
            get { return _SoftwareUpdateAnimationStart; }
            set
            {
                _SoftwareUpdateAnimationStart = value;
                OnPropertyChanged(nameof(SoftwareUpdateAnimationStart));
            }
        }

        private int _SoftwareUpdateIconIndex;
        /// <summary>
        /// ActionCheckUpdateTask sets 2, 3 or 4 depending on the result, and 1 is set while a check
        /// is running.
        /// </summary>
        public int SoftwareUpdateIconIndex
        {
            get { return _SoftwareUpdateIconIndex; }
            set
            {
                _SoftwareUpdateIconIndex = value;
                OnPropertyChanged(nameof(SoftwareUpdateIconIndex));
            }
        }

        private string _SoftwareUpdateToolTipText;
        public string SoftwareUpdateToolTipText
        {
            get { return _SoftwareUpdateToolTipText; }
            set
            {
                _SoftwareUpdateToolTipText = value;
                OnPropertyChanged(nameof(SoftwareUpdateToolTipText));
            }
        }

        private string _SoftwareUpdateMenuText;
        public string SoftwareUpdateMenuText
        {
            get { return _SoftwareUpdateMenuText; }
            set
            {
                _SoftwareUpdateMenuText = value;
                OnPropertyChanged(nameof(SoftwareUpdateMenuText));
            }
        }
        #endregion

        #region Private properties
        /// <summary>
        /// Set only by ActionUpdateNow; while true, manual checks are skipped and closing launches
        /// the updater.
        /// </summary>
        private bool SoftwareUpdateOnClose;
        /// <summary>
        /// True while DaliReadOutThread owns the result, so the engine's success and
        /// thread-finished handlers do nothing; false on the SYROVIO path.
        /// </summary>
        private bool ManualReadbackResultHandler;
        #endregion

        #region Readback Engines
        /// <summary>
        /// One engine instance is shared by both detection paths and by the stop request.
        /// </summary>
        private GeneralReadbackEngine readbackEngine;
        #endregion

        #region Logger member(s)
        /// <summary>
        /// Logger class
        /// </summary>
        private LoggerEngine Logger;
        #endregion

        #region Private properties
        /// <summary>
        /// Guards only the manual check path and is cleared by ActionCheckUpdateTask; it is
        /// separate from the bindable IsUpdateCheckOngoing used at startup.
        /// </summary>
        private bool IsUpdateCheckingRunning = false;
        #endregion

    }
}
