using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RentaVik.CommonWpf;
using RentaVik.FamilyProgramming;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace DalteLio.Views
{
    /// <summary>
    /// View model of the programming view (missing from the first commit, written from the calls of
    /// MainWindowVM, SettingsPaneVM and DaliShortAddressVM): it holds the opened production file,
    /// programs it through the programming engine with the options chosen in the settings, and
    /// keeps the programmed drivers of the session in a ResultsDB.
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
            engine.OnProgrammedSerialsUpdate += ecgs => Application.Current.Dispatcher.Invoke(() => { Results.AddBallasts(ecgs); OnPropertyChanged("Results"); });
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
            set { _IsProgrammingProcessRunning = value; OnPropertyChanged("IsProgrammingProcessRunning"); }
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
            OnPropertyChanged("LuminaireConfiguration");
            return true;
        }

        /// <summary>The results saved in the production file count for this session.</summary>
        public void LoadSavedProgrammedEcgResults(LuminaireResultsData saved)
        {
            Results.ClearResults();
            if (saved != null)
                Results.LoadResultsFromXml(saved);
            OnPropertyChanged("Counters");
        }

        public void StartNewProgrammingSession()
        {
            Results.AllowMultipleSN = SettingsPaneVM.instance.AllowMultipleSN;
            StatusText = "";
            IsProgramOpProgrammingViewVisible = true;
        }

        /// <summary>Settings changed while a file is open: the session takes them over.</summary>
        public void ProcessNewSettings()
        {
            Results.AllowMultipleSN = SettingsPaneVM.instance.AllowMultipleSN;
        }

        public void PrepareProgramExit()
        {
            if (IsProgrammingProcessRunning)
                engine.StopProgramming();
        }

        public void CloseProgrammingOperation()
        {
            PrepareProgramExit();
            IsProgramOpProgrammingViewVisible = false;
            LuminaireConfiguration = null;
            OnPropertyChanged("LuminaireConfiguration");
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
            if (!options.FamilyProgrammingDisabled)
                options.FamilyProgrammingEngine = new FamilyProgrammingCloud(SettingsPaneVM.instance.FamilyProgrammingCacheLife);
            if (!engine.ProgrammingStrategyFactory(LuminaireConfiguration, options))
            {
                CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dErrorInternal);
                return;
            }
            engine.StartProgramming(LuminaireConfiguration, options);
        }
    }
}
