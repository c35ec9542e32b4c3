/*
 * Registers itself as the shared pane instance, subscribes to the programming engine's status,
 * error, success and serial events, and drives one programming run from the configuration view's
 * values. PrepareProgrammingViewFromDatabaseEntry must succeed first. It stores the luminaire
 * description that StartProgramming checks for null and then writes the configured values into.
 * Callbacks that show error boxes or touch the report are run through the application dispatcher,
 * and the run itself is started with UseThread set. Status changes raise PropertyChanged so the
 * bound pane refreshes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using RentaVik.CommonWpf;
using RentaVik.CommonWpf.Views;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.ReadbackEngines;
using RentaVik.ResultsManager;
using RentaVik.XmlData;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// View model of the programming pane (missing from the first commit, written from MainWindowVM's
    /// calls and the configuration view's public steps): it holds the database entry of the driver
    /// that was read, loads the configuration view from it, and programs the configured values
    /// through the programming engine on the interface chosen in the settings. The programmed
    /// drivers of the session are kept in a ResultsDB and shown in the report view.
    /// </summary>
    public class ProgrammingPaneVM : INotifyPropertyChanged
    {
        public static ProgrammingPaneVM instance;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// One engine serves every run of this pane, so its event handlers are attached once, in
        /// the constructor.
        /// </summary>
        private readonly GeneralProgrammingEngine engine = new GeneralProgrammingEngine();

        public ResultsDB Results { get; } = new ResultsDB();

        public ProgrammingPaneVM()
        {
            instance = this;
            // The engine's text is looked up through LangUtils for the current UI culture before
            // it becomes the status line.
            engine.OnCurrentStatusUpdated += (msg, text) => StatusText = RentaVik.Languages.LangUtils.GetString(text, System.Globalization.CultureInfo.CurrentUICulture);
            engine.OnCriticalError += (err, text) => Application.Current.Dispatcher.Invoke(() => CommonWpfUtils.ErrorBox(RentaVik.Languages.LangUtils.GetString(text, System.Globalization.CultureInfo.CurrentUICulture)));
            engine.OnProgrammingSuccessful += () => StatusText = Languages.Resources.LangStrings.tMSCProgSuccess;
            // Each batch is first added to the session's ResultsDB. The whole database then
            // refills the report view and rewrites the report file, so the report lists every
            // driver programmed so far and not only this batch.
            engine.OnProgrammedSerialsUpdate += ecgs => Application.Current.Dispatcher.Invoke(() =>
            {
                Results.AddBallasts(ecgs);
                ReportViewVM.instance.FillReport(Results.GetDatabase());
                ReportViewVM.instance.UpdateReportFile();
            });
        }

        /// <summary>
        /// Null until a database entry has been loaded, and set back to null by
        /// PrepareProgrammingOperationView. StartProgramming does nothing while it is null.
        /// </summary>
        public LuminaireDescriptionData LuminaireConfiguration { get; private set; }

        private string _StatusText = "";
        public string StatusText
        {
            get { return _StatusText; }
            set { _StatusText = value; OnPropertyChanged("StatusText"); }
        }

        private ICommand _ProgramCommand;
        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        public ICommand ProgramCommand => _ProgramCommand ??= new EasyCommand((o) => StartProgramming());

        /// <summary>
        /// After this, a new entry must be loaded before programming can run again.
        /// </summary>
        public void PrepareProgrammingOperationView()
        {
            LuminaireConfiguration = null;
            StatusText = "";
            ConfigurationViewVM.instance.ResetPasswordSetting();
        }

        /// <summary>
        /// Returns false and keeps nothing when lum is null or the configuration view rejects its
        /// first driver's data for this readback format. Only on success is the luminaire stored
        /// and passed to the report view.
        /// </summary>
        public bool PrepareProgrammingViewFromDatabaseEntry(LuminaireDescriptionData lum, ReadbackFormat readback)
        {
            if (lum == null || !ConfigurationViewVM.instance.LoadconfigurationFromEcgData(lum.GetFirstEcg(), readback))
                return false;
            LuminaireConfiguration = lum;
            ReportViewVM.instance.LoadLuminaireData(lum);
            return true;
        }

        /// <summary>
        /// The order is: validate, write the configured values into the luminaire, pick the
        /// interface, add the password options, build the strategy, start. Each failing step
        /// returns before the engine starts programming.
        /// </summary>
        private void StartProgramming()
        {
            var config = ConfigurationViewVM.instance;
            // The || chain short-circuits, so UpdateConfigurationToEcgData runs only when a
            // luminaire is loaded and neither box sizes nor configuration report errors. A false
            // result from it also returns without a message.
            if (LuminaireConfiguration == null || ProgrammingPane.instance.hasBoxSizeErrors() || config.HasErrors()
                || !config.UpdateConfigurationToEcgData(LuminaireConfiguration))
                return;

            // One driver is programmed per run, on a worker thread, through the interface chosen
            // in the settings pane.
            var options = new ProgrammingTaskOption { SelectedPI = SettingsPaneVM.instance.GetSelectedProgrammingInterface(), UseThread = true, SingleProgramming = true };
            if (options.SelectedPI == null)
            {
                CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dNoProgrammingInterface);
                return;
            }
            // Password options are added after the interface check and before the strategy is
            // built, so the factory receives them.
            config.UpdatePasswordTaskOptions(options);
            // The strategy is built for this luminaire and these options before StartProgramming
            // is called. A false result shows the internal-error box instead.
            if (!engine.ProgrammingStrategyFactory(LuminaireConfiguration, options))
            {
                CommonWpfUtils.ErrorBox(Languages.Resources.LangStrings.dErrorInternal);
                return;
            }
            engine.StartProgramming(LuminaireConfiguration, options);
        }

        public void StopProgramming()
        {
            engine.StopProgramming();
        }
    }
}
