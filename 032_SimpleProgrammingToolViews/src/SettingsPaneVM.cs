using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using OnlineServices;
using RentaVik.CommonHw;
using RentaVik.ProgrammingCommon;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// View model of the settings pane (missing from the first commit, written from MainWindowVM's
    /// calls): the programming interface found by the scan, the cloud switch (the cloud module's
    /// CloudEnabled) and the start-up update and log maintenance switches.
    /// </summary>
    public class SettingsPaneVM : INotifyPropertyChanged
    {
        public static SettingsPaneVM instance;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public SettingsPaneVM()
        {
            instance = this;
        }

        public SettingsPaneSharedVM Shared => SettingsPaneSharedVM.instance;

        public List<ProgrammingInterfaceBase> ProgrammingInterfaces { get; private set; } = new List<ProgrammingInterfaceBase>();

        public bool CheckCloudEnable
        {
            get { TunerCloud.InitInstance(); return TunerCloud.IsCloudEnabled; }
            set { TunerCloud.SetCloudEnable(value); OnPropertyChanged("CheckCloudEnable"); }
        }

        private bool _CheckUpdatesAtStartup = true;
        public bool CheckUpdatesAtStartup
        {
            get { return _CheckUpdatesAtStartup; }
            set { _CheckUpdatesAtStartup = value; OnPropertyChanged("CheckUpdatesAtStartup"); }
        }

        private bool _CheckLoggingEnable = true;
        public bool CheckLoggingEnable
        {
            get { return _CheckLoggingEnable; }
            set { _CheckLoggingEnable = value; OnPropertyChanged("CheckLoggingEnable"); }
        }

        /// <summary>
        /// Scans for programming interfaces (OT programmers included), keeps the selection when it
        /// is found again, else takes the first, and shows the pane in a dialog.
        /// </summary>
        public void ShowSettingsPane()
        {
            ProgrammingInterfaces = InterfacesScan.scanEverything(InterfaceScanType.ScanAllButList);
            OnPropertyChanged("ProgrammingInterfaces");
            var selected = Shared.SelectedProgrammingInterface;
            Shared.SelectedProgrammingInterface = ProgrammingInterfaces.FirstOrDefault(x => selected != null && x.ID == selected.ID && x.Type == selected.Type)
                ?? ProgrammingInterfaces.FirstOrDefault();

            var window = new Window
            {
                Title = Languages.Resources.LangStrings.tMWSettings,
                Content = new SettingsPane { DataContext = this },
                Owner = Application.Current.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
            };
            window.ShowDialog();
        }

        public ProgrammingInterfaceBase GetSelectedProgrammingInterface()
        {
            return Shared.SelectedProgrammingInterface;
        }
    }
}
