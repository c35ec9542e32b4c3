using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RentaVik.CommonWpf;
using RentaVik.CommonWpf.Views;
using RentaVik.FamilyProgramming;
using RentaVik.Importers;
using RentaVik.LabelPrinting;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace DalteLio.Views
{
    /// <summary>
    /// View model of the programming view (missing from the first commit, written from the calls of
    /// MainWindowVM, SettingsPaneVM and DaliShortAddressVM): it holds the opened production file,
    /// programs it through the programming engine with the options chosen in the settings, keeps
    /// the programmed drivers of the session in a ResultsDB, writes them back into the production
    /// file and the report, and prints their labels when the settings enable it.
    /// </summary>
    public class ProgrammingPaneVM : INotifyPropertyChanged
    {
        public static ProgrammingPaneVM instance;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private readonly GeneralProgrammingEngine engine = new GeneralProgrammingEngine();

        public ResultsDB Results { get; } = new ResultsDB();

        public ProgrammingPaneVM()
        {
            instance = this;
            engine.OnEcgProgrammingStarted += () => IsProgrammingProcessRunning = true;
            engine.OnProgrammingThreadFinished += () => IsProgrammingProcessRunning = false;
            engine.OnCurrentStatusUpdated += (msg, text) => StatusText = RentaVik.Languages.LangUtils.GetString(text, System.Globalization.CultureInfo.CurrentUICulture);
            engine.OnCriticalError += (err, text) => StatusText = RentaVik.Languages.LangUtils.GetString(text, System.Globalization.CultureInfo.CurrentUICulture);
            engine.OnProgrammedSerialsUpdate += ecgs => Application.Current.Dispatcher.Invoke(() =>
            {
                Results.AddBallasts(ecgs);
                LastProgrammed = Results.GetDatabase().TakeLast(ecgs.Count).ToList();
                // Written back into the production file as 026 ProgrammingAPI does.
                var results = Results.GetLuminaireResultsStructure(CurrentOptions?.SelectedPI?.TypeString ?? "");
                selvolix_decoder.UpdateFileInSelvolix(results.FilePath, "LuminaireResults.xml", selvolix_decoder.EncryptText(xml_serial_importer.EncodeLuminaireResultXml(results)));
                ReportViewVM.instance.FillReport(Results.GetDatabase());
                ReportViewVM.instance.UpdateReportFile();
            });
            engine.OnProgrammingSuccessful += () => Application.Current.Dispatcher.Invoke(PrintLabels);
            Results.OnCountersChanged += () => OnPropertyChanged("Counters");
            engine.OnFamilyProgrammingShowErrors += messages => Application.Current.Dispatcher.Invoke(() =>
            {
                var view = new FamilyProgrammingMessagesView { Owner = Application.Current.MainWindow };
                view.VM.LoadMessages(messages);
                view.ShowDialog();
            });
        }

        public LuminaireDescriptionData LuminaireConfiguration { get; private set; }

        /// <summary>The local family services, when installed; kept for the session.</summary>
        public OnPremServiceHelper OnPremServices { get; private set; }

        public string Counters => $"{Results.GetSuccesses()} / {Results.GetFailures()}";

        /// <summary>The options of the running programming, and the drivers it programmed last.</summary>
        private ProgrammingTaskOption CurrentOptions;
        private List<ProgrammedEcgResult> LastProgrammed = new List<ProgrammedEcgResult>();

        private string _StatusText = "";
        public string StatusText
        {
            get { return _StatusText; }
            set { _StatusText = value; OnPropertyChanged("StatusText"); }
        }

        private bool _IsProgrammingProcessRunning;
        public bool IsProgrammingProcessRunning
        {
            get { return _IsProgrammingProcessRunning; }
            set { _IsProgrammingProcessRunning = value; GlobalDataVM.instance.IsProgrammingRunning = value; OnPropertyChanged("IsProgrammingProcessRunning"); }
        }

        private bool _IsProgramOpProgrammingViewVisible;
        public bool IsProgramOpProgrammingViewVisible
        {
            get { return _IsProgramOpProgrammingViewVisible; }
            set { _IsProgramOpProgrammingViewVisible = value; OnPropertyChanged("IsProgramOpProgrammingViewVisible"); }
        }

        private ICommand _ProgramCommand;
        public ICommand ProgramCommand => _ProgramCommand ??= new EasyCommand((o) => StartProgramming());

        private ICommand _CloseProgrammingOperationCommand;
        public ICommand CloseProgrammingOperationCommand => _CloseProgrammingOperationCommand ??= new EasyCommand((o) => CloseProgrammingOperation());

        /// <summary>
        /// Takes the production file for programming; false when it holds no driver.
        /// </summary>
        public bool PrepareNewLuminaireConfiguration(LuminaireDescriptionData lum, OnPremServiceHelper onPrem)
        {
            if (lum?.GetEcgDescriptions() == null || lum.GetEcgDescriptions().Count == 0)
                return false;
            LuminaireConfiguration = lum;
            OnPremServices = onPrem;
            return true;
        }

        /// <summary>The results saved in the production file count for this session.</summary>
        public void LoadSavedProgrammedEcgResults(LuminaireResultsData saved)
        {
            Results.ClearResults();
            if (saved != null)
                Results.LoadResultsFromXml(saved);
            ReportViewVM.instance.FillReport(Results.GetDatabase());
            OnPropertyChanged("Counters");
        }

        public void StartNewProgrammingSession()
        {
            Results.AllowMultipleSN = SettingsPaneVM.instance.AllowMultipleSN;
            StatusText = "";
            DaliShortAddressVM.instance.ResetControl();
            IsProgramOpProgrammingViewVisible = true;
        }

        /// <summary>Settings changed while a file is open: the session takes them over.</summary>
        public void ProcessNewSettings()
        {
            Results.AllowMultipleSN = SettingsPaneVM.instance.AllowMultipleSN;
        }

        /// <summary>Stops the engine also while it still waits for a gear (not yet running).</summary>
        public void PrepareProgramExit()
        {
            engine.StopProgramming();
        }

        public void CloseProgrammingOperation()
        {
            PrepareProgramExit();
            IsProgramOpProgrammingViewVisible = false;
            LuminaireConfiguration = null;
            MainWindowVM.Instance.SwitchToFileOpenTab();
        }

        private void StartProgramming()
        {
            if (LuminaireConfiguration == null || IsProgrammingProcessRunning)
                return;
            ProgrammingTaskOption options = SettingsPaneVM.instance.GetSelectedOptions();
            if (options.SelectedPI == null)
            {
                CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dNoProgrammingInterface);
                return;
            }
            // With the key from the file the options hold no key: the file's rework key unlocks, as in 026.
            if (options.UnlockKey == null && LuminaireConfiguration.MetaData.Rework.selected)
                options.UnlockKey = LuminaireConfiguration.GetLuminaireReworkKeyHex();
            if (GlobalDataVM.instance.IsExtendedDaliAvailable && DaliShortAddressVM.instance.IsSelectiveProgrammingEnable)
            {
                options.AddressesToProgram = DaliShortAddressVM.instance.GetAddressesToProgram();
                if (options.AddressesToProgram == null)
                {
                    CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dAddressSelectionStringError);
                    return;
                }
            }
            if (!options.FamilyProgrammingDisabled)
            {
                var family = new FamilyProgrammingCloud(SettingsPaneVM.instance.FamilyProgrammingCacheLife);
                // With the local family services running, family programming goes to them.
                if (OnPremServices != null && OnPremServices.IsServiceRunning())
                    family.ChangeBaseUrl(OnPremServices.GetUrl());
                options.FamilyProgrammingEngine = family;
            }
            if (!engine.ProgrammingStrategyFactory(LuminaireConfiguration, options))
            {
                CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dErrorInternal);
                return;
            }
            CurrentOptions = options;
            engine.StartProgramming(LuminaireConfiguration, options);
        }

        /// <summary>
        /// Labels for the drivers programmed last, as 026 ProgrammingAPI prints them: the spooling
        /// folder's old label files are cleared, then one label per driver. Errors are logged.
        /// </summary>
        private void PrintLabels()
        {
            SettingsPaneVM settings = SettingsPaneVM.instance;
            if (!settings.CheckLabelGenerationEnabled)
                return;
            try
            {
                var summaryData = SummaryDataContainer.DecodeReportData(selvolix_decoder.RetrieveSummaryData(LuminaireConfiguration.FilePath));
                LabelPrinter.CleanLabelCsvFiles(settings.GetPrinterType(), settings.LabelGenerationSpoolingPath);
                int copyCount = 0;
                foreach (var ecgResult in LastProgrammed)
                    LabelPrinter.PrintLabelDataToCsvFile(summaryData, ecgResult, LuminaireConfiguration, settings.GetPrinterType(), settings.LabelGenerationSpoolingPath, settings.GetLabelDefinitionFile(), settings.GetSelectedPrinter()?.Name ?? "", copyCount++);
            }
            catch (System.Exception e)
            {
                LabelPrinter.Log?.Invoke("Label printing failed: " + e.Message);
            }
        }
    }
}
