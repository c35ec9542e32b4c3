/*
 * Acts as the main window's view model and ties the application's panes together. It keeps four
 * mutually exclusive view flags, changed through SwitchView, and accepts production files from a
 * file dialog, the recent list, drag and drop, the command line or a named pipe. OpenLuminaireFile
 * decodes each file and passes the configuration and results to the programming, report, settings
 * and summary view models. A readback engine raises events that drive the reading dialog; a
 * successful read is packed into an in-memory zip and then opened in a browser, sent to the local
 * service, saved, or turned into a production file. The window's Loaded handler applies a pending
 * database update, schedules update checks, processes command-line arguments and starts the cloud
 * connection. The Closing handler stops the pipe listener and refuses to close while an operation
 * is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using OnlineServices;
using RentaVik.Common;
using RentaVik.CommonWpf;
using RentaVik.CommonWpf.Views;
using RentaVik.Importers;
using RentaVik.LabelPrinting;
using RentaVik.Languages;
using RentaVik.Logger;
using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;
using RentaVik.XmlData;
using Process = System.Diagnostics.Process;
using XmlData = RentaVik.XmlData;
using Icon = System.Drawing.Icon;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace DalteLio.Views;

/// <summary>
/// Implements INotifyPropertyChanged: every public flag and text setter below raises a change
/// notification under its own property name, and the view's bindings depend on that.
/// </summary>
public class MainWindowVM : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound for RecentFilesList; AddToRecentFileList trims the list back to this count after
    /// each insert.
    /// </summary>
    private const int RecentFileListSize = 20;
    /// <summary>
    /// Assigned by the first constructed object. Later constructions leave it pointing at that
    /// first object and skip all event wiring.
    /// </summary>
    public static MainWindowVM Instance;

    /// <summary>
    /// Log window engine. It is created in the constructor, shown or hidden from the menu check
    /// state, and closed by WindowClose during shutdown.
    /// </summary>
    private LoggerEngine Logger;
    /// <summary>
    /// Single readback engine for the window. Its six events are subscribed once in the
    /// constructor, so repeated readbacks reuse the same handlers.
    /// </summary>
    private GeneralReadbackEngine readbackEngine;

    private readonly SettingsPaneSharedVM SharedSettingsVM = new();
    private readonly GlobalDataVM GlobalData = new();
    /// <summary>
    /// Backing fields for the command properties. Each is created on the first get and can be
    /// replaced through the property's setter.
    /// </summary>
    private ICommand _AdminModeCommand;
    private ICommand _ChangeLogCheck;

    private ICommand _CompareConfigurationsCommand;

    private bool _IsApplicationUpdateCheckRunning;
    private bool _IsBarcodeViewVisible;
    private bool _IsCloudConnected;
    private bool _IsLocalServiceRunning;

    private bool _IsLogMenuChecked;
    private bool _IsMonitoringViewVisible;
    private bool _IsOpenFileViewVisible;
    private bool _IsProgrammingViewVisible;
    private bool _IsUpdateAvailable;
    private bool _IsUpdateCheckOngoing;
    private ICommand _LocalUpdateOnPremCommand;
    private ICommand _MainWindowOpenFileCommand;
    private ICommand _MainWindowOpenMonitoringDataCommand;

    private ICommand _MainWindowReadBarcodeCommand;
    private ICommand _OnlineUpdateOnPremCommand;
    private ICommand _OpenSettingsCommand;
    private ICommand _OpenSoftwareInformationCommand;
    private ICommand _OpenUserManualCommand;
    private ICommand _ReadEcgCommand;
    private ICommand _RecentFilesListClearCommand;
    private ICommand _RecentFilesListDoubleClick;
    private ICommand _SetAdminPasswordCommand;
    private bool _SoftwareUpdateAnimationStart;
    private int _SoftwareUpdateIconIndex;
    private ICommand _SoftwareUpdateNow;
    private string _SoftwareUpdateText;
    private string _SoftwareUpdateMenuText;
    private string _SoftwareUpdateToolTipText;
    private ICommand _SoftwareUpdateCheckCmd;
    /// <summary>
    /// Set by ActionUpdateNow. When true, a successful close launches the updater process, and
    /// SoftwareUpdaterUpdateCheck skips any new check.
    /// </summary>
    private bool SoftwareUpdateOnClose;
    /// <summary>
    /// Cancels the named-pipe reader loop. MainWindow_Closing cancels it before any other closing
    /// step.
    /// </summary>
    private CancellationTokenSource pipeKill;
    /// <summary>
    /// Manages the local on-prem service. Its callback mirrors service state into
    /// IsLocalServiceRunning, and it is handed to ProgrammingPaneVM for every file opened.
    /// </summary>
    private OnPremServiceHelper onpremManager;

    /// <summary>
    /// Guards against overlapping update checks. SoftwareUpdaterUpdateCheck sets it and
    /// ActionCheckUpdateTask clears it as its last step.
    /// </summary>
    private bool IsUpdateCheckingRunning;

    public MainWindowVM()
    {
        // Only the first instance does setup. Running this block again would subscribe every
        // static and window handler a second time, so each event would be handled twice.
        if (Instance == null)
        {
            Instance = this;

            // The file-open view is the starting screen; the other three view flags keep their
            // default false.
            IsOpenFileViewVisible = true;
            // Loads the stored list before any open path can call AddToRecentFileList on it.
            LoadRecentFileList();

            // The cloud singleton is initialised before its events are subscribed, so connection
            // and failure notifications reach IsCloudConnected.
            TunerCloud.InitInstance();
            TunerCloud.EventDriverCloudIsReady += OnCloudConnected;
            TunerCloud.EventDriverCloudFailure += OnCloudDisconnected;
            ReportConversionService.Init();
            // Completed background report conversions come back through
            // OnSummaryConversionCompleter, which feeds the summary view and stores the report.
            ReportConversionService.ReportLoadingComplete += OnSummaryConversionCompleter;

            Logger = new LoggerEngine();
            // Closing the log window from its own button unchecks the menu entry through
            // CloseLogPressed, so the two stay in step.
            Logger.ClosedPressedEvent += CloseLogPressed;

            readbackEngine = new GeneralReadbackEngine();
            // Engine events map onto the reading panel: finish hides it, progress and status
            // update it, critical errors show a message, and success opens the save/upload choice.
            readbackEngine.OnReadingThreadFinished += HandlerReaderThreadFinished;
            readbackEngine.OnReadProgressUpdate += HandleReadingProgress;
            readbackEngine.OnReadingCriticalError += HandleReadingCriticalError;
            readbackEngine.OnReadingStatusUpdate += HandleReadingStatusUpdate;
            readbackEngine.OnReadingSuccessful += HandlerReadingSuccessful;
            readbackEngine.OnLog += Handler_OnLog;

            // Decoder log messages go to the same forwarding handler as the engine's.
            selvolix_decoder.OnLog += Handler_OnLog;

            // Closing is handled so the close can be cancelled while programming, monitoring or
            // reading is in progress.
            Application.Current.MainWindow.Closing += MainWindow_Closing;

            // Startup work waits for Loaded because it shows dialogs and splash screens positioned
            // relative to the main window.
            Application.Current.MainWindow.Loaded += WindowFinishedLoadingTasks;
            Application.Current.MainWindow.Drop += HandleDrop;

            // Restores the persisted admin lock state; ManageAdminMode writes the same setting.
            GlobalVM.IsAdminModeEnabled = Properties.Settings.Default.AdminIsLocked;

            // Starts the pipe listener on a background task. Exceptions thrown while starting it
            // are ignored, so the window still opens without pipe support.
            try
            {
                pipeKill = new CancellationTokenSource();
                Task.Factory.StartNew(PipeReaderTask);
            }
            catch
            {
                // ignored
            }

            // When a replacement icon file exists in the Resources folder under the base
            // directory, the window icon is swapped for it.
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".\\Resources\\WhiteLabel.ico")))
                MainWindow.instance.ChangeIcon(new Icon(Path
                    .Combine(AppDomain.CurrentDomain.BaseDirectory, ".\\Resources\\WhiteLabel.ico")).ToBitmap());

            // The helper reports service state changes through this callback, which updates the
            // bound IsLocalServiceRunning flag.
            onpremManager = new OnPremServiceHelper(x => { IsLocalServiceRunning = x; });

            SoftwareUpdateToolTipText = "";
            SoftwareUpdateMenuText = Languages.Resources.LangStrings.tMWCheckForUpdates;

            // Label printing messages are routed to the GUI log as warnings under a fixed source
            // name.
            LabelPrinter.Log = x => LoggerEngine.Add("Label printing", LogMessageSeverity.Warning,
                LogDestination.Gui, x);
        }
    }

    /// <summary>
    /// Forwards source, severity, destination and message unchanged to the static logger.
    /// </summary>
    private void Handler_OnLog(object sender, LogEventArgs e)
    {
        LoggerEngine.Add(e.Source, e.Severity, e.Destination, e.Message);
    }


    /// <summary>
    /// Pipe server loop restricted to the current user, with at most one server instance. A fresh
    /// stream is created on each pass because the previous one is disposed after each client. Each
    /// client sends one line, which is treated as a file path or cloud link and passed to
    /// OpenProductionFileFromCommandLine with fromPipe set. The loop runs off the UI thread, which
    /// is why that method marshals UI work through the dispatcher.
    /// </summary>
    private async Task PipeReaderTask()
    {
        while (!pipeKill.IsCancellationRequested)
        {
            await using (var processPipe = new NamedPipeServerStream("RentaVik_pipe_connection_234928347923847",
                             PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly))
            {
                try
                {
                    // Cancelling pipeKill makes this wait throw. The exception is logged at trace
                    // level, and the cancellation check below then leaves the loop.
                    await processPipe.WaitForConnectionAsync(pipeKill.Token);
                }
                catch (Exception e)
                {
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Trace, LogDestination.Gui, "Figa: " + e.ToString());
                }

                // Disposing the StreamReader also disposes the pipe stream by default, which ends
                // the client connection before the next pass.
                using (var pipeStream = new StreamReader(processPipe))
                {
                    // Leaves the loop after cancellation instead of reading from a pipe that never
                    // connected.
                    if (pipeKill.IsCancellationRequested)
                        break;
                    // Reads only the first line. Null means the client disconnected without
                    // sending anything, and nothing is opened.
                    var arguments = await pipeStream.ReadLineAsync(pipeKill.Token);
                    if (arguments != null)
                        OpenProductionFileFromCommandLine(arguments, true);
                }
            }
        }
    }

    /// <summary>
    /// Decides whether an incoming path may be opened in the current application state, then
    /// resolves it to a local file and opens it. Command-line calls (fromPipe false) open
    /// unconditionally. Pipe calls first close the settings and about panes, then leave the
    /// barcode, monitoring or programming view. A running auto-update or programming operation
    /// blocks the open with a message instead. Any exception is swallowed, so a bad argument never
    /// reaches the caller.
    /// </summary>
    internal void OpenProductionFileFromCommandLine(string arguments, bool fromPipe)
    {
        try
        {
            // Check application state to manage incoming open
            bool doOpen = false;
            // Pipe calls arrive on the listener's background thread, so every UI command in this
            // branch goes through Dispatcher.Invoke.
            if (fromPipe)
            {
                // Cloud links are logged with their key field masked by MaskCloudArguments.
                LoggerEngine.Add(ToString(), LogMessageSeverity.Trace, LogDestination.Gui, "Args: " + MaskCloudArguments(arguments));

                // SettingsPane
                if (SettingsPaneVM.instance.IsSettingsPaneVisible)
                    Application.Current.Dispatcher.Invoke(() => SettingsPaneVM.instance.CloseSettingsCommand.Execute(null));

                // AboutPane
                if (AboutPaneVM.instance.IsAboutPaneVisible)
                    Application.Current.Dispatcher.Invoke(() => AboutPaneVM.instance.CloseAboutCommand.Execute(null));

                // Detect operation to blok or not
                if (IsOpenFileViewVisible)
                    doOpen = true;
                else if (IsBarcodeViewVisible)
                {
                    // The barcode view has no running operation to protect, so it is simply
                    // switched back to the file-open view.
                    Application.Current.Dispatcher.Invoke(() => SwitchView(MainViewEnum.FileOpenView));
                    doOpen = true;
                }
                else if (IsMonitoringViewVisible)
                {
                    // An active auto-update in monitoring blocks the open: doOpen stays false, so
                    // the file is ignored after the message.
                    if (MonitoringPageVM.instance.IsAutoUpdateRunning)
                    {
                        MessageBox.Show(Languages.Resources.LangStrings.tStopAutoMonitoring);
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() => MonitoringPageVM.instance.ClosePressed.Execute(null));
                        doOpen = true;
                    }
                }
                else if (IsProgrammingViewVisible)
                {
                    // A visible programming-operation view blocks the open in the same way.
                    // Otherwise the operation view is closed before the file opens.
                    if (ProgrammingPaneVM.instance.IsProgramOpProgrammingViewVisible)
                    {
                        MessageBox.Show(Languages.Resources.LangStrings.tStopProgrammingOperation);
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() => ProgrammingPaneVM.instance.CloseProgrammingOperationCommand.Execute(null));
                        doOpen = true;
                    }
                }
            }
            else
                doOpen = true;

            // Open the file
            if (doOpen)
            {
                string pfPath;
                // Arguments with the cloud scheme are downloaded into the local cache by
                // GetFileFromCloud, which returns null on any failure. Any other argument is used
                // as a local path after trimming.
                if (arguments.Trim().StartsWith("tuner4tronic://"))
                    pfPath = GetFileFromCloud(arguments.Trim());
                else pfPath = arguments.Trim();

                // Brings the window forward before opening: restore it if minimized, then set
                // Topmost true and back to false to raise it above other windows without pinning
                // it, then activate it.
                if (fromPipe)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (MainWindow.instance.WindowState == WindowState.Minimized)
                            MainWindow.instance.WindowState = WindowState.Normal;
                    });
                    Application.Current.Dispatcher.Invoke(() => { MainWindow.instance.Topmost = true; });
                    Application.Current.Dispatcher.Invoke(() => { MainWindow.instance.Topmost = false; });
                    Application.Current.Dispatcher.Invoke(MainWindow.instance.Activate);
                    // The open itself runs on the UI thread because it updates many bound view
                    // models.
                    Application.Current.Dispatcher.Invoke(() => OpenLuminaireFile(pfPath));
                }
                else
                {
                    // Command-line calls come from the Loaded handler, which already runs on the
                    // UI thread, so no dispatcher is needed here.
                    OpenLuminaireFile(pfPath);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the fourth comma-separated field of a cloud link with asterisks before logging;
    /// GetFileFromCloud reads that field as the pass key. For example, a link ending in
    /// -getpf,12,h,k becomes -getpf,12,h,***. Null and non-cloud arguments are returned unchanged,
    /// and links with three or fewer fields pass through as they are.
    /// </summary>
    private static string MaskCloudArguments(string arguments)
    {
        if (arguments == null || !arguments.Trim().StartsWith("tuner4tronic://"))
            return arguments;
        var parms = arguments.Split(',');
        if (parms.Length > 3) parms[3] = "***";
        return string.Join(",", parms);
    }

    /// <summary>
    /// Shows a "function not available" message; CompareConfigurationsCommand is bound to it.
    /// </summary>
    private void FunctionPlaceHolder()
    {
        MessageBox.Show(Languages.Resources.LangStrings.dErrorFunctonNotAvailable);
    }

    public ICommand OpenSettingsCommand
    {
        get
        {
            if (_OpenSettingsCommand == null)
                _OpenSettingsCommand = new EasyCommand(o => { OpenSettingsPane(); });

            return _OpenSettingsCommand;
        }
        set => _OpenSettingsCommand = value;
    }

    /// <summary>
    /// Runs after the menu's check state changes and shows or hides the log window to match
    /// IsLogMenuChecked.
    /// </summary>
    public ICommand ChangeLogCheck
    {
        get
        {
            if (_ChangeLogCheck == null)
                _ChangeLogCheck = new EasyCommand(o => { ChangedLogDisplayCheck(); });

            return _ChangeLogCheck;
        }
        set => _ChangeLogCheck = value;
    }

    /// <summary>
    /// Clears fields left from a previous scan before switching to the barcode view.
    /// </summary>
    public ICommand MainWindowReadBarcodeCommand
    {
        get
        {
            if (_MainWindowReadBarcodeCommand == null)
                _MainWindowReadBarcodeCommand = new EasyCommand(o => { StartBarcodeMode(); });

            return _MainWindowReadBarcodeCommand;
        }
        set => _MainWindowReadBarcodeCommand = value;
    }

    public ICommand MainWindowOpenMonitoringDataCommand
    {
        get
        {
            if (_MainWindowOpenMonitoringDataCommand == null)
                _MainWindowOpenMonitoringDataCommand = new EasyCommand(o => { StartMonitoringDataMode(); });

            return _MainWindowOpenMonitoringDataCommand;
        }
        set => _MainWindowOpenMonitoringDataCommand = value;
    }

    public ICommand MainWindowOpenFileCommand
    {
        get
        {
            if (_MainWindowOpenFileCommand == null)
                _MainWindowOpenFileCommand = new EasyCommand(o => { OpenFileFromComputerAction(); });

            return _MainWindowOpenFileCommand;
        }
        set => _MainWindowOpenFileCommand = value;
    }

    /// <summary>
    /// Opens the entry at RecentFilesListSelectedIndex; see OpenFromRecentFileList for the
    /// missing-file case.
    /// </summary>
    public ICommand RecentFilesListDoubleClick
    {
        get
        {
            if (_RecentFilesListDoubleClick == null)
                _RecentFilesListDoubleClick = new EasyCommand(o => { OpenFromRecentFileList(); });

            return _RecentFilesListDoubleClick;
        }
        set => _RecentFilesListDoubleClick = value;
    }

    public ICommand RecentFilesListClearCommand
    {
        get
        {
            if (_RecentFilesListClearCommand == null)
                _RecentFilesListClearCommand = new EasyCommand(o => { ClearRecentFileList(); });

            return _RecentFilesListClearCommand;
        }
        set => _RecentFilesListClearCommand = value;
    }

    /// <summary>
    /// Starts a device readback through EcgReadback, using the interface selected in settings.
    /// </summary>
    public ICommand ReadEcgCommand
    {
        get
        {
            if (_ReadEcgCommand == null)
                _ReadEcgCommand = new EasyCommand(o => { EcgReadback(); });

            return _ReadEcgCommand;
        }
        set => _ReadEcgCommand = value;
    }

    /// <summary>
    /// Also set to false by CloseLogPressed when the log window is closed directly.
    /// </summary>
    public bool IsLogMenuChecked
    {
        get => _IsLogMenuChecked;
        set
        {
            _IsLogMenuChecked = value;
            OnPropertyChanged("IsLogMenuChecked");
        }
    }

    /// <summary>
    /// Most-recent-first list, persisted as base64-encoded JSON in user settings.
    /// LoadRecentFileList replaces the whole collection, so bindings receive the new instance
    /// through this property.
    /// </summary>
    public ObservableCollection<RecentFile> RecentFilesList { get; private set; }

    /// <summary>
    /// Written by the view's selection binding. Negative values are treated as "nothing selected"
    /// by OpenFromRecentFileList.
    /// </summary>
    public int RecentFilesListSelectedIndex { get; set; }

    /// <summary>
    /// Driven by the cloud-ready and cloud-failure events, and cleared by SwitchToFileOpenTab.
    /// </summary>
    public bool IsCloudConnected
    {
        get => _IsCloudConnected;
        set
        {
            _IsCloudConnected = value;
            OnPropertyChanged("IsCloudConnected");
        }
    }

    /// <summary>
    /// One of four view flags that SwitchView keeps mutually exclusive. Only the constructor sets
    /// this one directly, to show the starting screen.
    /// </summary>
    public bool IsOpenFileViewVisible
    {
        get => _IsOpenFileViewVisible;
        set
        {
            _IsOpenFileViewVisible = value;
            OnPropertyChanged("IsOpenFileViewVisible");
        }
    }

    public bool IsProgrammingViewVisible
    {
        get => _IsProgrammingViewVisible;
        set
        {
            _IsProgrammingViewVisible = value;
            OnPropertyChanged("IsProgrammingViewVisible");
        }
    }

    public bool IsBarcodeViewVisible
    {
        get => _IsBarcodeViewVisible;
        set
        {
            _IsBarcodeViewVisible = value;
            OnPropertyChanged("IsBarcodeViewVisible");
        }
    }

    public bool IsMonitoringViewVisible
    {
        get => _IsMonitoringViewVisible;
        set
        {
            _IsMonitoringViewVisible = value;
            OnPropertyChanged("IsMonitoringViewVisible");
        }
    }


    /// <summary>
    /// True while AutoUpdateCheck runs on its background task, including the download and write of
    /// a new database.
    /// </summary>
    public bool IsUpdateCheckOngoing
    {
        get => _IsUpdateCheckOngoing;
        set
        {
            _IsUpdateCheckOngoing = value;
            OnPropertyChanged("IsUpdateCheckOngoing");
        }
    }

    public ICommand OpenUserManualCommand
    {
        get
        {
            if (_OpenUserManualCommand == null)
                _OpenUserManualCommand = new EasyCommand(o => { OpenUserManual(); });

            return _OpenUserManualCommand;
        }
        set => _OpenUserManualCommand = value;
    }

    public ICommand OpenSoftwareInformationCommand
    {
        get
        {
            if (_OpenSoftwareInformationCommand == null)
                _OpenSoftwareInformationCommand = new EasyCommand(o => { OpenAboutPane(); });

            return _OpenSoftwareInformationCommand;
        }
        set => _OpenSoftwareInformationCommand = value;
    }

    public ICommand CompareConfigurationsCommand
    {
        get
        {
            if (_CompareConfigurationsCommand == null)
                _CompareConfigurationsCommand = new EasyCommand(o => { FunctionPlaceHolder(); });

            return _CompareConfigurationsCommand;
        }
        set => _CompareConfigurationsCommand = value;
    }

    public ICommand AdminModeCommand
    {
        get
        {
            if (_AdminModeCommand == null)
                _AdminModeCommand = new EasyCommand(o => { ManageAdminMode(); });
            return _AdminModeCommand;
        }
        set => _AdminModeCommand = value;
    }

    public ICommand SetAdminPasswordCommand
    {
        get
        {
            if (_SetAdminPasswordCommand == null)
                _SetAdminPasswordCommand = new EasyCommand(o => { SetAdminPassword(); });
            return _SetAdminPasswordCommand;
        }
        set => _SetAdminPasswordCommand = value;
    }

    public ICommand OnlineUpdateOnPremCommand
    {
        get
        {
            if (_OnlineUpdateOnPremCommand == null)
                _OnlineUpdateOnPremCommand = new EasyCommand(o => { UpdateOnPremDatabaseOnline(); });
            return _OnlineUpdateOnPremCommand;
        }
        set => _OnlineUpdateOnPremCommand = value;
    }

    public ICommand LocalUpdateOnPremCommand
    {
        get
        {
            if (_LocalUpdateOnPremCommand == null)
                _LocalUpdateOnPremCommand = new EasyCommand(o => { UpdateOnPremDatabaseLocal(); });
            return _LocalUpdateOnPremCommand;
        }
        set => _LocalUpdateOnPremCommand = value;
    }

    /// <summary>
    /// Written through the callback given to OnPremServiceHelper in the constructor.
    /// </summary>
    public bool IsLocalServiceRunning
    {
        get => _IsLocalServiceRunning;
        set
        {
            _IsLocalServiceRunning = value;
            OnPropertyChanged("IsLocalServiceRunning");
        }
    }

    /// <summary>
    /// Manual update check. The same method also runs once from startup with skipTask set.
    /// </summary>
    public ICommand SoftwareUpdateCheckCmd
    {
        get
        {
            if (_SoftwareUpdateCheckCmd == null)
                _SoftwareUpdateCheckCmd = new EasyCommand(o => { SoftwareUpdaterUpdateCheck(); });
            return _SoftwareUpdateCheckCmd;
        }
        set => _SoftwareUpdateCheckCmd = value;
    }

    /// <summary>
    /// Shows the release notes. Confirming the dialog triggers ActionUpdateNow.
    /// </summary>
    public ICommand SoftwareUpdateNow
    {
        get
        {
            if (_SoftwareUpdateNow == null)
                _SoftwareUpdateNow = new EasyCommand(o => { SoftwareUpdaterPopupReleaseNotes(); });
            return _SoftwareUpdateNow;
        }
        set => _SoftwareUpdateNow = value;
    }

    public bool IsApplicationUpdateCheckRunning
    {
        get => _IsApplicationUpdateCheckRunning;
        set
        {
            _IsApplicationUpdateCheckRunning = value;
            OnPropertyChanged("IsApplicationUpdateCheckRunning");
        }
    }

    /// <summary>
    /// Set only when the updater reports exit code 2. While true, SoftwareUpdaterUpdateCheck just
    /// pulses the animation instead of checking again.
    /// </summary>
    public bool IsUpdateAvailable
    {
        get => _IsUpdateAvailable;
        set
        {
            _IsUpdateAvailable = value;
            OnPropertyChanged("IsUpdateAvailable");
        }
    }

    public string SoftwareUpdateText
    {
        get => _SoftwareUpdateText;
        set
        {
            _SoftwareUpdateText = value;
            OnPropertyChanged("SoftwareUpdateText");
        }
    }

    /// <summary>
    /// Pulsed true and then false to start the icon animation in the view; the code never leaves it
    /// true.
    /// </summary>
    public bool SoftwareUpdateAnimationStart
    {
        get => _SoftwareUpdateAnimationStart;
        set
        {
            _SoftwareUpdateAnimationStart = value;
            OnPropertyChanged("SoftwareUpdateAnimationStart");
        }
    }

    /// <summary>
    /// Icon selector as set in the code: 1 while checking, 2 when updates are available, 3 on
    /// error, 4 when there are no updates.
    /// </summary>
    public int SoftwareUpdateIconIndex
    {
        get => _SoftwareUpdateIconIndex;
        set
        {
            _SoftwareUpdateIconIndex = value;
            OnPropertyChanged("SoftwareUpdateIconIndex");
        }
    }

    public string SoftwareUpdateToolTipText
    {
        get => _SoftwareUpdateToolTipText;
        set
        {
            _SoftwareUpdateToolTipText = value;
            OnPropertyChanged("SoftwareUpdateToolTipText");
        }
    }

    public string SoftwareUpdateMenuText
    {
        get => _SoftwareUpdateMenuText;
        set
        {
            _SoftwareUpdateMenuText = value;
            OnPropertyChanged("SoftwareUpdateMenuText");
        }
    }

    /// <summary>
    /// Reads the product name from the entry assembly's AssemblyProductAttribute. It falls back to
    /// a fixed title when there is no entry assembly or no such attribute.
    /// </summary>
    public string SoftwareTitle
    {
        get
        {
            var executingAssembly = Assembly.GetEntryAssembly();
            if (executingAssembly != null)
            {
                var custAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (custAttributes != null && custAttributes.Length > 0)
                    return ((AssemblyProductAttribute)custAttributes[0]).Product;
            }

            return "Tuner4TRONIC Production";
        }
    }

    /// <summary>
    /// Returns the shared static GlobalDataVM instance, which holds the admin, cloud and
    /// programming flags used below.
    /// </summary>
    public GlobalDataVM GlobalVM => GlobalDataVM.instance;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// PropertyChanged is null until something subscribes, hence the conditional invoke.
    /// </summary>
    private void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Called from MainWindow_Closing inside a try block, so a failure while closing the log does
    /// not stop shutdown.
    /// </summary>
    public void WindowClose()
    {
        Logger.Close();
    }

    /// <summary>
    /// Hides the about pane first so the two panes are never shown at once.
    /// </summary>
    private void OpenSettingsPane()
    {
        AboutPaneVM.instance.HideAboutPane();
        SettingsPaneVM.instance.ShowSettingsPane();
    }

    private void OpenAboutPane()
    {
        AboutPaneVM.instance.ShowAboutPane();
    }

    /// <summary>
    /// First-run consent prompt. The dialog appears only while the configuration's
    /// FileInitialCreated flag is false. The choice is stored as CloudEnabled, with a null or false
    /// dialog result meaning disabled. The flag is then set and written, so later starts skip the
    /// dialog.
    /// </summary>
    private void OpenOnlineServicesDialog()
    {
        var config = TunerCloud.Configuration;
        if (!config.FileInitialCreated)
        {
            var dialog = new OnlineServicesDialog
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
            if (dialog.DialogResult.GetValueOrDefault())
                config.CloudEnabled = true;
            else
                config.CloudEnabled = false;

            config.FileInitialCreated = true;
            TunerCloud.WriteConfiguration(config);
        }
    }

    /// <summary>
    /// Runs when the log window's own close button is pressed. It unchecks the menu and hides the
    /// log so the menu state matches the window.
    /// </summary>
    private void CloseLogPressed()
    {
        IsLogMenuChecked = false;
        ChangedLogDisplayCheck();
    }

    private void ChangedLogDisplayCheck()
    {
        if (IsLogMenuChecked)
            Logger.ShowLog();
        else
            Logger.HideLog();
    }

    /// <summary>
    /// Sets exactly one of the four view flags to true and the rest to false. An enum value outside
    /// the four cases leaves all flags as they were.
    /// </summary>
    private void SwitchView(MainViewEnum view)
    {
        switch (view)
        {
            case MainViewEnum.FileOpenView:
                IsOpenFileViewVisible = true;
                IsProgrammingViewVisible = false;
                IsBarcodeViewVisible = false;
                IsMonitoringViewVisible = false;
                break;
            case MainViewEnum.ProgrammingView:
                IsOpenFileViewVisible = false;
                IsProgrammingViewVisible = true;
                IsBarcodeViewVisible = false;
                IsMonitoringViewVisible = false;
                break;
            case MainViewEnum.BarcodeView:
                IsOpenFileViewVisible = false;
                IsProgrammingViewVisible = false;
                IsBarcodeViewVisible = true;
                IsMonitoringViewVisible = false;
                break;
            case MainViewEnum.MonitoringView:
                IsOpenFileViewVisible = false;
                IsProgrammingViewVisible = false;
                IsBarcodeViewVisible = false;
                IsMonitoringViewVisible = true;
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Public entry point used by other panes to return to the start screen. It also clears the
    /// cloud-connected indicator.
    /// </summary>
    public void SwitchToFileOpenTab()
    {
        IsCloudConnected = false;
        SwitchView(MainViewEnum.FileOpenView);
    }

    private void SwitchToProgrammingTab()
    {
        SwitchView(MainViewEnum.ProgrammingView);
    }

    private void SwitchToReadBarcodeMode()
    {
        SwitchView(MainViewEnum.BarcodeView);
    }

    private void StartBarcodeMode()
    {
        BarCodePaneVM.Instance.ClearFields();
        SwitchToReadBarcodeMode();
    }

    private void StartMonitoringDataMode()
    {
        SwitchView(MainViewEnum.MonitoringView);
    }

    /// <summary>
    /// Single-file dialog defaulting to the production file extension. The path is checked for
    /// existence after OK before opening, and the file is added to the recent list.
    /// </summary>
    private void OpenFileFromComputerAction()
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Production File (*.osrtup)|*.osrtup|All Files (*.*)|*.*",
            Multiselect = false
        };
        if (dialog.ShowDialog() == DialogResult.OK && File.Exists(dialog.FileName))
            OpenLuminaireFile(dialog.FileName, true);
    }

    /// <summary>
    /// Decodes the stored settings string as base64 and then as JSON. Entries with a null path or
    /// project are dropped. Any failure, such as bad base64 or bad JSON, replaces the list with an
    /// empty one and overwrites the stored value with it.
    /// </summary>
    private void LoadRecentFileList()
    {
        try
        {
            if (Properties.Settings.Default.RecentFilesListStore.Length > 0)
            {
                RecentFilesList =
                    JsonSerializer.Deserialize<ObservableCollection<RecentFile>>(
                        Convert.FromBase64String(Properties.Settings.Default.RecentFilesListStore));

                // Decrementing i after RemoveAt re-checks the entry that slid into the same slot.
                // With [a, null, b], index 1 is removed, i goes back to 0, and the next pass
                // checks b at index 1.
                for (var i = 0; i < RecentFilesList.Count; i++)
                    if (RecentFilesList[i].Path == null || RecentFilesList[i].Project == null)
                    {
                        RecentFilesList.RemoveAt(i);
                        i--;
                    }
            }
        }
        catch
        {
            RecentFilesList = new ObservableCollection<RecentFile>();
            SaveRecentFileList();
        }
    }

    /// <summary>
    /// Serializes compact UTF-8 JSON, stores it as base64 in user settings, and saves the settings
    /// immediately so the list survives a crash.
    /// </summary>
    private void SaveRecentFileList()
    {
        var jsonObject =
            JsonSerializer.SerializeToUtf8Bytes(RecentFilesList,
                new JsonSerializerOptions { WriteIndented = false });
        Properties.Settings.Default.RecentFilesListStore = Convert.ToBase64String(jsonObject);
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Moves an existing path to the front, keeping its stored project name, or inserts a new entry
    /// at the front. It then trims to RecentFileListSize and saves. Paths are compared with
    /// case-sensitive string equality. For example, with 20 entries a new file makes 21, and
    /// RemoveAt(20) drops the oldest.
    /// </summary>
    private void AddToRecentFileList(string ProjectName, string Path)
    {
        var existing = RecentFilesList.FirstOrDefault(o => o.Path.Equals(Path));

        if (existing == null)
            RecentFilesList.Insert(0, new RecentFile(ProjectName, Path));
        else
        {
            RecentFilesList.Remove(existing);
            RecentFilesList.Insert(0, existing);
        }

        while (RecentFilesList.Count > RecentFileListSize)
            RecentFilesList.RemoveAt(RecentFileListSize);

        SaveRecentFileList();
    }

    /// <summary>
    /// Clears and saves only after the user answers Yes.
    /// </summary>
    private void ClearRecentFileList()
    {
        if (MessageBox.Show(Languages.Resources.LangStrings.dClearRecentList, Languages.Resources.LangStrings.dTitleQuestion,
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            RecentFilesList.Clear();
            SaveRecentFileList();
        }
    }

    /// <summary>
    /// Opens the selected entry when it exists on disk. A missing file shows a message and its
    /// entry is removed from the in-memory list. Any exception from that removal is ignored.
    /// </summary>
    private void OpenFromRecentFileList()
    {
        if (RecentFilesList.Count > 0 && RecentFilesListSelectedIndex >= 0)
        {
            if (File.Exists(RecentFilesList[RecentFilesListSelectedIndex].Path))
                OpenLuminaireFile(RecentFilesList[RecentFilesListSelectedIndex].Path);
            else
            {
                MessageBox.Show(Languages.Resources.LangStrings.dFileNotFound);
                try
                {
                    RecentFilesList.RemoveAt(RecentFilesListSelectedIndex);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    ///     Opens the luminaire file and performs analysis of the sessions.
    /// </summary>
    /// <param name="filePath"></param>
    public void OpenLuminaireFile(string filePath, bool addToRecentList = true)
    {
        // The configuration part is required: if it cannot be read or decoded, an error is shown
        // and the method returns before any view model changes.
        XmlData.LuminaireDescriptionData luminaireData = null;
        try
        {
            var xmlStr = selvolix_decoder.Retrieve_luminaire_configuration(filePath);
            luminaireData = xml_serial_importer.decode_luminaire_configuration(xmlStr);
            luminaireData.FilePath = filePath;
        }
        catch
        {
            MessageBox.Show(Languages.Resources.LangStrings.dErrorInLuminareFile);
            return;
        }

        // The results part is optional. A decode failure is logged and replaced below by an empty
        // results object, so later steps get a non-null value carrying the file path.
        XmlData.LuminaireResultsData resultData = null;
        try
        {
            var xmlStr = selvolix_decoder.Retrieve_Luminaire_results(filePath);
            resultData = xml_serial_importer.DecodeLuminaireResultXml(xmlStr);
        }
        catch
        {
            LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                Languages.Resources.LangStrings.dErrorInResultFile);
            resultData = null;
        }

        if (resultData == null) resultData = new XmlData.LuminaireResultsData();

        resultData.FilePath = filePath;

        // A configuration with unsupported control gear is rejected before the version check and
        // before the recent list is touched.
        if (!luminaireData.AreEcgCompatible())
        {
            MessageBox.Show(Languages.Resources.LangStrings.dBallastIsNotSupported);
            return;
        }

        // Files that are too old or of an unsupported version show a message and are not opened.
        // OK and any other result continue to the open steps.
        switch (luminaireData.IsVersionValid())
        {
            case XmlData.XmlVersionResult.FilenameTooOld:
                MessageBox.Show(Languages.Resources.LangStrings.dProductionFileTooOld);
                break;
            case XmlData.XmlVersionResult.UnsupportedVersion:
                MessageBox.Show(Languages.Resources.LangStrings.dFileVersionNotSupported);
                break;
            case XmlData.XmlVersionResult.OK:
            default:
                // The entry is recorded before PrepareNewLuminaireConfiguration runs, so a file
                // rejected there still stays in the recent list.
                if (addToRecentList) AddToRecentFileList(luminaireData.MetaData.LuminaireName, filePath);

                // The order matters here: prepare the configuration, upload it, load the report
                // data, restore saved results, start the session, then apply the settings and
                // summary. All of this happens only when preparation succeeds.
                if (ProgrammingPaneVM.instance.PrepareNewLuminaireConfiguration(luminaireData, onpremManager))
                {
                    TunerCloud.UploadProgrammingData(luminaireData);

                    ReportViewVM.instance.LoadLuminaireData(luminaireData);
                    ProgrammingPaneVM.instance.LoadSavedProgrammedEcgResults(resultData);
                    ProgrammingPaneVM.instance.StartNewProgrammingSession();

                    SettingsPaneVM.instance.SetOptionsFromLuminaire(luminaireData);

                    SummaryViewVM.instance.UpdateLuminaireConfiguration(luminaireData);

                    // A summary embedded in the file is analysed directly. Without one, a
                    // conversion is started when the cloud is enabled, and its result arrives in
                    // OnSummaryConversionCompleter; otherwise the configuration is analysed
                    // locally.
                    var report = selvolix_decoder.RetrieveSummaryData(filePath);
                    if (report == null)
                    {
                        if (TunerCloud.IsCloudEnabled)
                            ReportConversionService.StartConvertReportTask(filePath);
                        else
                            SummaryViewVM.instance.AnalyzeLuminaireConfiguration(luminaireData);
                    }
                    else
                    {
                        SummaryViewVM.instance.AnalyzeLuminaireSummaryXml(report);
                    }

                    // After a successful open, the programming view is shown and the window
                    // activated.
                    SwitchToProgrammingTab();
                    Application.Current.MainWindow.Activate();
                }
                else
                {
                    MessageBox.Show(Languages.Resources.LangStrings.dErrorInLuminareFile);
                }

                break;
        }
    }

    /// <summary>
    /// Runs only when a programming interface is selected in settings. The address starts at 0xFF
    /// and is replaced only when the user picks a specific address. The address dialog appears only
    /// for Dali interfaces that report selective reading, and cancelling it aborts the readback.
    /// </summary>
    private void EcgReadback()
    {
        if (SettingsPaneVM.instance.GetSelectedProgrammingInterface() != null)
        {
            var address = (byte)0xFF;
            if ((SettingsPaneVM.instance.GetSelectedProgrammingInterface().Type == ProgrammingInterfaceType.Dali) &&
                ((ProgrammingInterfaceDaliBase)SettingsPaneVM.instance.GetSelectedProgrammingInterface()).IsSelectiveReadingPossible)
            {
                var dialog = new ReadbackTypeDialog();
                if (dialog.ShowDialog().Value)
                {
                    if (dialog.useAddress)
                        address = dialog.address;
                }
                else
                    return;
            }
            // The engine must build a reading strategy for the interface before reading starts; if
            // it cannot, an internal error is shown.
            if (readbackEngine.ReadingStrategyFactory(SettingsPaneVM.instance.GetSelectedProgrammingInterface()))
            {
                readbackEngine.StartReading(address);

                // Resets progress and shows the panel. The panel's visibility is also what blocks
                // closing and file drops while reading.
                ReadEcgVM.Instance.ReadingDialogProgress = 0;
                ReadEcgVM.Instance.IsReadingPanelVisible = true;

                // Removing the handler before adding it keeps exactly one subscription on the
                // shared ReadEcgVM, however many readbacks are started.
                ReadEcgVM.Instance.StopRequest -= HandlerStopReadbackRequest;
                ReadEcgVM.Instance.StopRequest += HandlerStopReadbackRequest;
            }
            else
                MessageBox.Show(Languages.Resources.LangStrings.dErrorInternal);
        }
    }

    private void HandlerStopReadbackRequest()
    {
        StopReading();
    }

    /// <summary>
    /// Passes the engine's progress value straight to the reading dialog.
    /// </summary>
    private void HandleReadingProgress(int progress)
    {
        ReadEcgVM.Instance.ReadingDialogProgress = progress;
    }

    /// <summary>
    /// Modal dialog showing the device identity. allowOpenLocal enables the local-service option
    /// and is true only when the on-prem helper has a runner.
    /// </summary>
    private SaveReadbackAction ShowReadbackDialog(string Gtin, string Fw, string Hw, bool allowOpenLocal)
    {
        var dialog = new SaveReadbackDialog
        {
            Owner = Application.Current.MainWindow,
            DeviceGtin = Gtin,
            DeviceFwMajor = Fw,
            DeviceHwMajor = Hw,
            LocalEnable = allowOpenLocal
        };
        dialog.ShowDialog();
        if (dialog == null) return SaveReadbackAction.Cancel;

        return dialog.UserAction;
    }

    private void ShowReport()
    {
        SwitchView(MainViewEnum.FileOpenView);
    }

    /// <summary>
    /// Raised by the readback engine; the choice dialog and the file dialog are marshalled through
    /// the dispatcher. Null raw data means the readback format is unsupported, so a message is
    /// shown. Otherwise the user's choice decides whether the data is uploaded, sent locally, saved
    /// or converted.
    /// </summary>
    private void HandlerReadingSuccessful()
    {
        var ecgReadData = readbackEngine.GetRawReadbackValues();

        if (ecgReadData == null)
        {
            MessageBox.Show(Languages.Resources.LangStrings.dUnsupportedReadback);
            return;
        }

        // Missing header fields fall back to dashes. These values feed both the dialog and the
        // default save file name.
        var DeviceGtin = ecgReadData.Interface.Header?.Gtin ?? "---";
        var DeviceFwMajor = ecgReadData.Interface.Header?.Fw ?? "-";
        var DeviceHwMajor = ecgReadData.Interface.Header?.Hw ?? "-";

        var action = Application.Current.Dispatcher.Invoke(() => ShowReadbackDialog(DeviceGtin, DeviceFwMajor,
            DeviceHwMajor, onpremManager.GetRunner() != null));

        switch (action)
        {
            // Builds a zip in memory holding the raw data and a content-types entry,
            // base64-encodes it into the upload page's query, and opens that address with the
            // shell's default browser.
            case SaveReadbackAction.Open:
            {
                HandleReadingStatusUpdate(ProgrammingMessagesEnum.UploadingReadData, "tUploadingData");

                var zipMemory = new MemoryStream();
                var contentType = new ContentTypeData();
                contentType.DefaultsTags = new List<DefaultXmlTagData>();
                contentType.DefaultsTags.Add(new DefaultXmlTagData("raw", ""));
                selvolix_decoder.UpdateZipInMemory(zipMemory, "driverdata.raw", ecgReadData.GetXmlCode());
                selvolix_decoder.UpdateZipInMemory(zipMemory, "[Content_Types].xml",
                    xml_serial_importer.EncodeContentTypes(contentType), false);
                zipMemory.Flush();

                // ToArray copies the whole stream regardless of its current position.
                var readbackMem = zipMemory.ToArray();

                try
                {
                    Process.Start(new ProcessStartInfo(string.Format(TunerCloud.TunerCloudBase + "/zenbevio/#/upload/?query={0}",
                        Convert.ToBase64String(readbackMem))) { UseShellExecute = true });
                }
                catch (Exception exc)
                {
                    MessageBox.Show(Languages.Resources.LangStrings.dReadbackStartBrowserFailed, Languages.Resources.LangStrings.dTitleError);
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                        "Exception while starting the browser: " + exc.ToString());
                }
            }
                break;

            // Same package as the Open case, but sent to the local service's upload page. The
            // service is started first if it is not running.
            case SaveReadbackAction.OpenLocal:
            {
                HandleReadingStatusUpdate(ProgrammingMessagesEnum.UploadingReadData, "tUploadingData");

                var zipMemory = new MemoryStream();
                var contentType = new ContentTypeData();
                contentType.DefaultsTags = new List<DefaultXmlTagData>();
                contentType.DefaultsTags.Add(new DefaultXmlTagData("raw", ""));
                selvolix_decoder.UpdateZipInMemory(zipMemory, "driverdata.raw", ecgReadData.GetXmlCode());
                selvolix_decoder.UpdateZipInMemory(zipMemory, "[Content_Types].xml",
                    xml_serial_importer.EncodeContentTypes(contentType), false);
                zipMemory.Flush();

                var readbackMem = zipMemory.ToArray();

                // Start service if needed
                if (onpremManager != null)
                {
                    if (onpremManager.IsServiceRunning() == false)
                    {
                        // Start service
                        TextSplashScreen splash = null;
                        // The splash is created on the UI thread, while the service start below
                        // runs on the current thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            splash = new TextSplashScreen(Languages.Resources.LangStrings.tStartingLocalService);
                            splash.Show();
                            splash.SetPosition(
                                (int)(Application.Current.MainWindow.Left +
                                      Application.Current.MainWindow.Width / 2.0),
                                (int)(40 + Application.Current.MainWindow.Top + Application.Current.MainWindow.Height /
                                    2.0));
                        });

                        LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.File,
                            "Starting OnPrem service...");
                        try
                        {
                            onpremManager.Start();
                        }
                        catch (Exception exc)
                        {
                            LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                                "Error while starting the service: " + exc.ToString());
                        }

                        // The splash is closed whether Start succeeded or threw.
                        Application.Current.Dispatcher.Invoke(() => { splash.Close(); });
                    }

                    // Checks the service again after the start attempt. If it is still down, the
                    // user is told and nothing is opened.
                    if (onpremManager.IsServiceRunning())
                    {
                        LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.File,
                            "OnPrem service operating correctly. Using the service.");
                    }
                    else
                    {
                        LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                            "Cannot start OnPrem service. Function unavailable!");
                        MessageBox.Show(Languages.Resources.LangStrings.tLocalServiceStartError);
                        return;
                    }
                }

                try
                {
                    // The upload address is built from the service URL with every occurrence of
                    // 5001 replaced by 5101, followed by the upload route and the base64 package.
                    Process.Start(new ProcessStartInfo(string.Format(onpremManager.GetUrl().Replace("5001", "5101") + "/#/upload/?query={0}",
                        Convert.ToBase64String(readbackMem))) { UseShellExecute = true });
                }
                catch (Exception exc)
                {
                    MessageBox.Show(Languages.Resources.LangStrings.dReadbackStartBrowserFailed, Languages.Resources.LangStrings.dTitleError);
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                        "Exception while starting the browser: " + exc.ToString());
                }
            }
                break;

            // Asks for a file on the UI thread. The default name is built from GTIN, firmware and
            // hardware, for example DeviceReadback_---_-_-.osrtur when the header is missing. The
            // file is created as a zip; the raw data entry is written encrypted and the content
            // types entry plain.
            case SaveReadbackAction.Save:
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var dialog = new SaveFileDialog();
                    string fileName = $"DeviceReadback_{DeviceGtin}_{DeviceFwMajor}_{DeviceHwMajor}.osrtur";
                    dialog.FileName = fileName;
                    dialog.Filter = "Readback File (*.osrtur)|*.osrtur|All Files (*.*)|*.*";
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        var contentType = new ContentTypeData();
                        contentType.DefaultsTags = new List<DefaultXmlTagData>();
                        contentType.DefaultsTags.Add(new DefaultXmlTagData("raw", ""));
                        selvolix_decoder.CreateZipFile(dialog.FileName);
                        selvolix_decoder.UpdateFileAndEncryptInSelvolix(dialog.FileName, "driverdata.raw",
                            ecgReadData.GetXmlCode());
                        selvolix_decoder.UpdateFileInSelvolix(dialog.FileName, "[Content_Types].xml",
                            xml_serial_importer.EncodeContentTypes(contentType));
                    }
                });
            }
            break;

            // Sends the packaged readback to the cloud to derive a production file. On success,
            // the bytes overwrite a fixed temp file that is opened without adding a recent-list
            // entry. A service-side failure is only logged, while an exception also shows a
            // message.
            case SaveReadbackAction.Paste:
            {
                HandleReadingStatusUpdate(ProgrammingMessagesEnum.UploadingReadData, "tUploadingData");

                var zipMemory = new MemoryStream();
                var contentType = new ContentTypeData();
                contentType.DefaultsTags = new List<DefaultXmlTagData>();
                contentType.DefaultsTags.Add(new DefaultXmlTagData("raw", ""));
                selvolix_decoder.UpdateZipInMemory(zipMemory, "driverdata.raw", ecgReadData.GetXmlCode());
                selvolix_decoder.UpdateZipInMemory(zipMemory, "[Content_Types].xml",
                    xml_serial_importer.EncodeContentTypes(contentType), false);
                zipMemory.Flush();

                var readbackMem = zipMemory.ToArray();

                try
                {
                    if (TunerCloud.GetCopyFromReadback(readbackMem, out var toDriverArray, out var error))
                    {
                        string tempFilePath =
                            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Tuner4TRONIC\\RentaVik4\\Temp\\CopyPaste.osrtup");
                        Directory.CreateDirectory(Path.GetDirectoryName(tempFilePath));
                        File.WriteAllBytes(tempFilePath, toDriverArray);
                        Application.Current.Dispatcher.Invoke(() => OpenLuminaireFile(tempFilePath, false));
                    }
                    else
                    {
                        LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                            "Copy from driver error: " + error);
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(Languages.Resources.LangStrings.dCopyPasteOperationFailed, Languages.Resources.LangStrings.dTitleError);
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                        "Copy from driver error: " + exc.ToString());
                }
            }
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Hiding the panel also clears one of the busy conditions checked by MainWindow_Closing and
    /// HandleDrop.
    /// </summary>
    private void HandlerReaderThreadFinished()
    {
        ReadEcgVM.Instance.IsReadingPanelVisible = false;
    }

    /// <summary>
    /// str is a resource key resolved in the current UI culture before display.
    /// </summary>
    private void HandleReadingCriticalError(ProgrammingErrorsEnum err, string str)
    {
        MessageBox.Show(LangUtils.GetString(str, CultureInfo.CurrentUICulture));
    }

    /// <summary>
    /// str is a resource key, as in the direct calls that pass "tUploadingData" while a package is
    /// being prepared.
    /// </summary>
    private void HandleReadingStatusUpdate(ProgrammingMessagesEnum msg, string str)
    {
        ReadEcgVM.Instance.ReadingDialogStatus = LangUtils.GetString(str, CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// Public and null-checked, since the engine is created only by the first instance's
    /// constructor.
    /// </summary>
    public void StopReading()
    {
        if (readbackEngine != null) readbackEngine.StopReading();
    }

    /// <summary>
    /// Stores the new password in user settings when the dialog is confirmed; cancelling leaves the
    /// old one.
    /// </summary>
    private void SetAdminPassword()
    {
        var dialog = new AdminModeDialog();
        dialog.Owner = Application.Current.MainWindow;
        if (dialog.ShowDialog().Value)
        {
            Properties.Settings.Default.AdminPassword = dialog.Password;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// GlobalVM.IsAdminModeEnabled true means locked, and the same value is persisted as
    /// AdminIsLocked. Unlocking requires a case-sensitive match with the stored password. When no
    /// password is stored, it unlocks without showing the dialog. Locking is refused while the
    /// settings pane is open.
    /// </summary>
    private void ManageAdminMode()
    {
        if (GlobalVM.IsAdminModeEnabled == true)
        {
            // Disable admin mode
            var dialog = new AdminUnlockDialog();
            dialog.Owner = Application.Current.MainWindow;

            if (Properties.Settings.Default.AdminPassword != null &&
                Properties.Settings.Default.AdminPassword.Length > 0)
            {
                if (dialog.ShowDialog().Value && dialog.Password.Equals(Properties.Settings.Default.AdminPassword))
                {
                    GlobalVM.IsAdminModeEnabled = false;
                    Properties.Settings.Default.AdminIsLocked = false;
                    Properties.Settings.Default.Save();
                }
            }
            else
            {
                GlobalVM.IsAdminModeEnabled = false;
                Properties.Settings.Default.AdminIsLocked = false;
                Properties.Settings.Default.Save();
            }
        }
        else
        {
            if (SettingsPaneVM.instance.IsSettingsPaneVisible)
            {
                MessageBox.Show(Languages.Resources.LangStrings.tMWCloseSetting);
                return;
            }
            
            // Enable admin mode
            GlobalVM.IsAdminModeEnabled = true;
            Properties.Settings.Default.AdminIsLocked = true;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Raised by the cloud singleton when the driver cloud becomes ready.
    /// </summary>
    private void OnCloudConnected()
    {
        IsCloudConnected = true;
    }

    private void OnCloudDisconnected()
    {
        IsCloudConnected = false;
    }

    /// <summary>
    /// Null text means the conversion produced no report, and nothing changes. Otherwise the
    /// summary is analysed on the UI thread and the report is stored in the source file under
    /// report.rpt.
    /// </summary>
    private void OnSummaryConversionCompleter(string filePath, string text)
    {
        if (text != null)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SummaryViewVM.instance.AnalyzeLuminaireSummaryXml(text);
            });
            selvolix_decoder.UpdateFileInSelvolix(filePath, "report.rpt", text);
        }
    }

    /// <summary>
    ///     Main window close, if on operation display message
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MainWindow_Closing(object sender, CancelEventArgs e)
    {
        // Cancelled before the busy check, so the pipe listener stops even when the close is
        // refused below.
        pipeKill.Cancel();

        // Any running programming, monitoring or reading operation cancels the close and shows a
        // message.
        if (ProgrammingPaneVM.instance.IsProgrammingProcessRunning ||
            MonitoringPageVM.instance.IsAutoUpdateRunning ||
            MonitoringPageVM.instance.HardwareReadingInProgress ||
            ReadEcgVM.Instance.IsReadingPanelVisible)
        {
            MessageBox.Show(Languages.Resources.LangStrings.tMWCloseProgSession, Languages.Resources.LangStrings.tMWInformation);
            e.Cancel = true;
        }
        else
        {
            // Exit order: programming cleanup, stopping the on-prem family service, closing the
            // log, starting the updater if one was requested, and finally Shutdown.
            ProgrammingPaneVM.instance.PrepareProgramExit();
            onpremManager.CloseFamilyService();
            try
            {
                WindowClose();
            }
            catch
            {
            }

            if (SoftwareUpdateOnClose)
            {
                // The updater is started with its skip-info switch before Shutdown, so it runs
                // after the application exits.
                var psi = new ProcessStartInfo("wyUpdate.exe", "/skipinfo");
                Process.Start(psi);
            }

            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Runs once on Loaded. It checks beta expiry, applies a pending database update, schedules the
    /// database and software update checks, opens a command-line file, asks for online consent on
    /// first run, connects to the cloud, and maintains the report folder.
    /// </summary>
    private void WindowFinishedLoadingTasks(object sender, RoutedEventArgs e)
    {
        // Beta expiration handling
        if (Utils.IsBeta())
        {
            BetaWindowHelper.ShowBetaDialog();
            if (BetaWindowHelper.IsExpired) Application.Current.Shutdown();
        }

        OnPremPerformStartupUpdate();

        // Auto updates
        GlobalVM.IsDriverCloudEnabled = SettingsPaneVM.instance.CheckUseDriverCloud;
        if (GlobalVM.IsDriverCloudEnabled && SettingsPaneVM.instance.CheckUpdatesAtStartup)
        {
            // The database check runs on its own task, and only when the driver cloud is enabled
            // and startup checks are on in settings.
            var taskUpdate = new Task(() => { AutoUpdateCheck(); });
            taskUpdate.Start();
        }

        // Checks for software updates after a 5000 ms delay on a pool thread. skipTask is true, so
        // the whole check runs synchronously on that thread.
        if (GlobalVM.IsDriverCloudEnabled)
            Task.Run(() =>
            {
                Task.Delay(5000).Wait();
                SoftwareUpdaterUpdateCheck(true);
            });

        // Command-line files are opened after a pending database update has been applied.
        CheckCommandLineArgs();

        OpenOnlineServicesDialog();

        TunerCloud.StartDriverCloudConnection();

        if (SettingsPaneVM.instance.CheckLoggingEnable)
        {
            ReportViewVM.instance.ReportFolderMaintenance();
        }
    }

    private string GetFileFromCloud(string path)
    {
        var fullPath = path;
        try
        {
            fullPath = fullPath.Replace("tuner4tronic://", "");
            var parms = fullPath.Split(',', StringSplitOptions.TrimEntries);
            // Rejects links whose first field is not the -getpf command; the exception is caught
            // and logged below.
            if (!Utils.StrCmp(parms[0], "-getpf")) throw new Exception("Invalid parameters");

            // A non-numeric serial makes int.Parse throw, which ends up in the same
            // log-and-return-null path.
            var sn = int.Parse(parms[1]);
            var url = parms[2].Replace("//", "://");
            string pass_key;
            if (parms.Length > 3)
                pass_key = parms[3];
            else pass_key = "";

            byte[] bytes;
            string error;
            bytes = TunerCloud.DownloadProdutctionFile(sn, url, pass_key, out error);

            if (bytes == null)
            {
                LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                    "Production file retrievale error: " + error);
            }
            else
            {
                // Save the file in a temporary storage batch-wise
                string cacheFolderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    OnlineFileCacheLocation.Path);

                if (Directory.Exists(cacheFolderPath) == false) Directory.CreateDirectory(cacheFolderPath);

                // Tries index 0 upward, moving on when a file cannot be written, for example
                // because another copy is open. After index 100 fails, i becomes 101 and the
                // method throws, so 101 names are tried.
                var i = 0;
                var path_to_file = Path.Combine(cacheFolderPath, string.Format(OnlineFileCacheLocation.DefaultFileIncrement, i));
                while (true)
                {
                    try
                    {
                        File.WriteAllBytes(path_to_file, bytes);
                        return path_to_file;
                    }
                    catch (Exception)
                    {
                    }

                    i++;
                    path_to_file = Path.Combine(cacheFolderPath, string.Format(OnlineFileCacheLocation.DefaultFileIncrement, i));
                    if (i > 100)
                        throw new Exception($"Cannot create a temporary file to save the downloaded data. i = {i}");
                }
            }
        }
        catch (Exception e)
        {
            LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File, "Exception: " + e.ToString());
        }

        return null;
    }

    /// <summary>
    /// Deletes numbered cache files from index 0 upward and stops at the first index with no file.
    /// Files that cannot be deleted are skipped.
    /// </summary>
    private void CleanupTempFolder()
    {
        string cacheFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            OnlineFileCacheLocation.Path);
        int i = 0;
        string fName = Path.Combine(cacheFolderPath, string.Format(OnlineFileCacheLocation.DefaultFileIncrement, i));
        while (File.Exists(fName))
        {
            try
            {
                File.Delete(fName);
            }
            catch
            {
            }

            i++;
            fName = Path.Combine(cacheFolderPath, string.Format(OnlineFileCacheLocation.DefaultFileIncrement, i));
        }
    }

    /// <summary>
    /// All arguments after the executable are logged with cloud keys masked, but only the first is
    /// opened.
    /// </summary>
    private void CheckCommandLineArgs()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length > 1)
        {
            LoggerEngine.Add(ToString(), LogMessageSeverity.Trace, LogDestination.Gui,
                "Args: " + string.Join(", ", args.Skip(1).Select(MaskCloudArguments)));
            var arguments = args[1].Trim();
            OpenProductionFileFromCommandLine(arguments, false);
        }
    }

    /// <summary>
    /// Opens the PDF manual from the Doc folder under the base directory with the shell's
    /// associated viewer. Failures are logged to the GUI log.
    /// </summary>
    private void OpenUserManual()
    {
        try
        {
            Process.Start(new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "Doc\\User_Manual_ZENBEVIO-P_4.pdf")
                { UseShellExecute = true });
        }
        catch (Exception e)
        {
            LoggerEngine.Add(ToString(), LogMessageSeverity.Error, LogDestination.Gui,
                "Exception while opening the manual: " + e.Message);
        }
    }

    /// <summary>
    /// Accepts exactly one dropped file. Drops are refused while any programming, monitoring or
    /// reading operation runs, and an open programming operation is closed before the new file
    /// loads.
    /// </summary>
    private void HandleDrop(object sender, DragEventArgs e)
    {
        // GetData returns null for drops that are not files, which the check below ignores.
        var data = (string[])e.Data.GetData(DataFormats.FileDrop);
        if (data == null || data.Length == 0) return;

        if (data.Length > 1)
        {
            MessageBox.Show(Languages.Resources.LangStrings.dMultipleFileDropped);
            return;
        }

        if (ProgrammingPaneVM.instance.IsProgrammingProcessRunning ||
            MonitoringPageVM.instance.IsAutoUpdateRunning ||
            MonitoringPageVM.instance.HardwareReadingInProgress ||
            ReadEcgVM.Instance.IsReadingPanelVisible)
        {
            MessageBox.Show(Languages.Resources.LangStrings.tMWCloseProgSession, Languages.Resources.LangStrings.tMWInformation);
            return;
        }

        if (IsProgrammingViewVisible)
            ProgrammingPaneVM.instance.CloseProgrammingOperation();

        OpenLuminaireFile(data[0]);
    }

    /// <summary>
    /// Skipped while programming runs. The dialog drives the online download through the worker
    /// passed to it.
    /// </summary>
    private void UpdateOnPremDatabaseOnline()
    {
        if (!GlobalVM.IsProgrammingRunning)
        {
            var updateTask = (new FamilyOnPremUpdateWorker());
            var dialog = new CheckUpdatesDialog(updateTask);
            dialog.ShowDialog();
        }
    }

    /// <summary>
    /// Skipped while programming runs. The selected archive is processed synchronously on the UI
    /// thread behind a splash screen. OtherFamily and Unknown show the same update-error message,
    /// and only WriteError logs the importer's detail text.
    /// </summary>
    private void UpdateOnPremDatabaseLocal()
    {
        if (!GlobalVM.IsProgrammingRunning)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Database update zip (*.zip)|*.zip|Database update file (*.dat)|*.dat|All Files (*.*)|*.*",
                Multiselect = false,
                Title = Languages.Resources.LangStrings.tSelectdatabaseUpdateFile
            };
            if (dialog.ShowDialog() == DialogResult.OK)
                if (File.Exists(dialog.FileName))
                {
                    var splash = new TextSplashScreen(Languages.Resources.LangStrings.tProcessingTheUpdate);
                    splash.Show();
                    splash.SetPosition((int)(Application.Current.MainWindow.Left + Application.Current.MainWindow.Width / 2.0),
                        (int)(40 + Application.Current.MainWindow.Top + Application.Current.MainWindow.Height / 2.0));
                    switch (OnPremDatabaseImporter.ProcessUpdateArchive(dialog.FileName, out var err))
                    {
                        case DbUpdateResult.NotUpdated:
                            MessageBox.Show(Languages.Resources.LangStrings.tDatabaseAlreadyUpdated, Languages.Resources.LangStrings.tMWInformation);
                            break;
                        case DbUpdateResult.Updated:
                            MessageBox.Show(Languages.Resources.LangStrings.tDatabaseUpdated, Languages.Resources.LangStrings.tMWInformation);
                            break;
                        case DbUpdateResult.OtherFamily:
                        case DbUpdateResult.Unknown:
                            MessageBox.Show(Languages.Resources.LangStrings.tUpdateError, Languages.Resources.LangStrings.tMWInformation);
                            break;
                        case DbUpdateResult.WriteError:
                            LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.Gui, err);
                            MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                            break;
                        case DbUpdateResult.FileDoesntExist:
                            MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                            break;
                    }

                    splash.Close();
                }
                else
                {
                    MessageBox.Show(Languages.Resources.LangStrings.tInvalidFile, Languages.Resources.LangStrings.dTitleError);
                }
        }
    }

    /// <summary>
    /// Runs on a background task. When the internet is reachable and no downloaded update is
    /// waiting, it asks the cloud for a newer database than the current one. An available update is
    /// written to the temp file for OnPremPerformStartupUpdate to apply at the next start.
    /// </summary>
    private void AutoUpdateCheck()
    {
        IsUpdateCheckOngoing = true;
        TunerCloud.CheckInternetAvailable();
        if (TunerCloud.IsInternetAvailable)
            if (!File.Exists(OnPremDatabaseImporter.GetOnPremTempFile))
            {
                var updateResult =
                    TunerCloud.CloudUpdateFamilyOnPremDatabase(OnPremDatabaseImporter.GetCurrentDatabaseVersion(), out var zip);
                LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                    "OnPrem Update check result: " + updateResult.ToString());
                if (updateResult == DatabaseUpdateResult.Available)
                    try
                    {
                        File.WriteAllBytes(OnPremDatabaseImporter.GetOnPremTempFile, zip);
                        LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                            "OnPrem Update check: database correctly downloaded to " +
                            OnPremDatabaseImporter.GetZipDatabaseVersion(OnPremDatabaseImporter.GetOnPremTempFile));
                        MessageBox.Show(Languages.Resources.LangStrings.tNewDatabaseDownloadedRestart);
                    }
                    catch (Exception e)
                    {
                        LoggerEngine.Add(ToString(), LogMessageSeverity.Error, LogDestination.Gui,
                            "OnPrem Update check. Can't write the database file! " + e.Message);
                    }
            }

        IsUpdateCheckOngoing = false;
    }

    /// <summary>
    /// Applies a downloaded database archive at startup behind a splash screen. The temp file is
    /// then deleted whatever the result, with delete errors ignored, so the same archive is not
    /// processed twice.
    /// </summary>
    private void OnPremPerformStartupUpdate()
    {
        if (File.Exists(OnPremDatabaseImporter.GetOnPremTempFile))
        {
            var splash = new TextSplashScreen(Languages.Resources.LangStrings.tProcessingTheUpdate);
            splash.Show();
            splash.SetPosition((int)(Application.Current.MainWindow.Left + Application.Current.MainWindow.Width / 2.0),
                (int)(40 + Application.Current.MainWindow.Top + Application.Current.MainWindow.Height / 2.0));
            LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                "OnPrem processing the update...");
            switch (OnPremDatabaseImporter.ProcessUpdateArchive(OnPremDatabaseImporter.GetOnPremTempFile, out var str))
            {
                case DbUpdateResult.Updated:
                    MessageBox.Show(Languages.Resources.LangStrings.tDatabaseUpdated, Languages.Resources.LangStrings.tMWInformation);
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                        "OnPrem process completed successfully!");
                    break;
                case DbUpdateResult.Unknown:
                case DbUpdateResult.OtherFamily:
                    MessageBox.Show(Languages.Resources.LangStrings.tUpdateError, Languages.Resources.LangStrings.tMWInformation);
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Information, LogDestination.Gui,
                        "OnPrem process invalid data, aborted!");
                    break;
                case DbUpdateResult.WriteError:
                    LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.Gui, str);
                    break;
                case DbUpdateResult.FileDoesntExist:
                    break;
            }

            try
            {
                File.Delete(OnPremDatabaseImporter.GetOnPremTempFile);
            }
            catch
            {
            }

            splash.Close();
        }
    }

    /// <summary>
    /// While a check is running, an update is scheduled on close, or an update is already known, it
    /// only pulses the animation and returns. Otherwise it marks a check as running, shows
    /// "checking" with icon 1, and runs the check. The check runs inline when skipTask is set,
    /// because the caller is already on a pool thread, or on a new task for the menu command.
    /// </summary>
    private void SoftwareUpdaterUpdateCheck(bool skipTask = false)
    {
        if (IsUpdateCheckingRunning || SoftwareUpdateOnClose || IsUpdateAvailable)
        {
            SoftwareUpdateAnimationStart = true;
            // The 50 ms pause between the two animation values is applied only on the background
            // path, so the UI thread is never blocked here.
            if (skipTask) Task.Delay(50).Wait();
            SoftwareUpdateAnimationStart = false;

            return; // If double clicked
        }

        IsUpdateCheckingRunning = true;

        SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterChecking;
        SoftwareUpdateIconIndex = 1;
        SoftwareUpdateAnimationStart = true;
        if (skipTask) Task.Delay(50).Wait();
        SoftwareUpdateAnimationStart = false;

        if (skipTask)
            ActionCheckUpdateTask();
        else
            Task.Run(() => { ActionCheckUpdateTask(); });
    }

    /// <summary>
    /// Flags the update and then runs the closing handler directly. If the handler refuses because
    /// an operation is busy, the flag stays set and the update runs at a later close.
    /// </summary>
    private void ActionUpdateNow()
    {
        SoftwareUpdateOnClose = true;
        MainWindow_Closing(this, new CancelEventArgs(false));
    }

    /// <summary>
    /// The release notes are downloaded synchronously on the calling thread and loaded as RTF.
    /// Confirming the dialog queues the update and closes the application. A failed download is
    /// shown as an update error and logged.
    /// </summary>
    private void SoftwareUpdaterPopupReleaseNotes()
    {
        byte[] data;
        try
        {
            using (var httpClient = new HttpClient())
            {
                data = httpClient.GetByteArrayAsync("https://updates.example/zenbevio/Release%20Notes.rtf").Result;
            }
        }
        catch (Exception e)
        {
            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
            LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                "Exception while downloading the release notes: " + e.ToString());
            return;
        }

        // Loads the RTF bytes into a FlowDocument through a TextRange spanning the whole, still
        // empty, document.
        var fileStream = new MemoryStream(data);

        var document = new FlowDocument();
        var range = new TextRange(document.ContentStart, document.ContentEnd);
        range.Load(fileStream, DataFormats.Rtf);

        var dialog = new RtfViewDialog(document, "Update Release notes", Languages.Resources.LangStrings.wUpdate, Languages.Resources.LangStrings.wLater);
        // A confirmed dialog starts the update-and-close path; "later" leaves everything
        // unchanged.
        if (dialog.ShowDialog().Value)
            ActionUpdateNow();
    }

    /// <summary>
    /// Runs the updater executable in check-only mode and waits up to 60000 ms. Exit code 0 means
    /// no updates (icon 4), 1 means an error (icon 3), and 2 means updates are available (icon 2).
    /// Other exit codes leave the texts unchanged.
    /// </summary>
    private void ActionCheckUpdateTask()
    {
        SoftwareUpdateAnimationStart = false;

        var psi = new ProcessStartInfo("wyUpdate.exe", "/quickcheck /justcheck /noerr");

        try
        {
            var proc = Process.Start(psi);
            if (proc.WaitForExit(60000))
                switch (proc.ExitCode)
                {
                    case 0:
                        // No Updates
                        SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterNoUpdates;
                        SoftwareUpdateIconIndex = 4;
                        IsUpdateAvailable = false;
                        break;
                    case 1:
                        // Error
                        SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
                        SoftwareUpdateIconIndex = 3;
                        IsUpdateAvailable = false;
                        break;
                    case 2:
                        // Updates
                        SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdatesAvailableShort;
                        SoftwareUpdateIconIndex = 2;
                        SoftwareUpdateToolTipText = Languages.Resources.LangStrings.tUpdaterUpdatesAvailableLong;
                        IsUpdateAvailable = true;
                        break;
                }
            else
                throw new Exception();
        }
        catch (Exception e)
        {
            // Can't find wyUpdate.exe .. therefore error
            SoftwareUpdateIconIndex = 3;
            SoftwareUpdateText = Languages.Resources.LangStrings.tUpdaterUpdateCheckError;
            LoggerEngine.Add(ToString(), LogMessageSeverity.Warning, LogDestination.File,
                "Exception happened when checking for updates: " + e.ToString());
            IsUpdateAvailable = false;
        }

        // Final animation pulse. The running flag is cleared last, so a new check can begin only
        // after all status fields are set.
        SoftwareUpdateAnimationStart = true;
        Task.Delay(20).Wait();
        SoftwareUpdateAnimationStart = false;

        IsUpdateCheckingRunning = false;
    }

    #region subtypes

    /// <summary>
    /// One value for each view flag that SwitchView sets.
    /// </summary>
    private enum MainViewEnum
    {
        FileOpenView,
        ProgrammingView,
        BarcodeView,
        MonitoringView
    }

    #endregion
}
