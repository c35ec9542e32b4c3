using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using OnlineServices;
using RentaVik.CommonHw;
using RentaVik.CommonWpf.Views;
using RentaVik.ProgrammingCommon;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// View model of the settings pane (missing from the first commit, written from MainWindowVM's
    /// calls): the programming interface found by the scan, the cloud switch (the cloud module's
    /// CloudEnabled) and the start-up update and log maintenance switches. The chosen interface is
    /// kept in the user settings and selected again at start when the scan finds it.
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
            if (Properties.Settings.Default.OptionsPiType != (int)ProgrammingInterfaceType.NONE)
                ScanProgrammingInterfaces();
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
        /// Scans for programming interfaces (OT programmers included) and selects the saved one
        /// when it is found again, else the first.
        /// </summary>
        private void ScanProgrammingInterfaces()
        {
            ProgrammingInterfaces = InterfacesScan.scanEverything(InterfaceScanType.ScanAllButList);
            OnPropertyChanged("ProgrammingInterfaces");
            Shared.SelectedProgrammingInterface = ProgrammingInterfaces.FirstOrDefault(x => (int)x.Type == Properties.Settings.Default.OptionsPiType && x.ID == Properties.Settings.Default.OptionsPiID)
                ?? ProgrammingInterfaces.FirstOrDefault();
        }

        /// <summary>
        /// Shows the pane in a dialog on a fresh scan, then saves the chosen interface and hands the
        /// report options on.
        /// </summary>
        public void ShowSettingsPane()
        {
            ScanProgrammingInterfaces();

            var window = new Window
            {
                Title = Languages.Resources.LangStrings.tMWSettings,
                Content = new SettingsPane { DataContext = this },
                Owner = Application.Current.MainWindow,
                SizeToContent = SizeToContent.WidthAndHeight,
            };
            window.ShowDialog();

            var selected = Shared.SelectedProgrammingInterface;
            Properties.Settings.Default.OptionsPiType = (int)(selected?.Type ?? ProgrammingInterfaceType.NONE);
            Properties.Settings.Default.OptionsPiID = selected?.ID ?? "";
            Properties.Settings.Default.Save();
            ApplyReportOptions();
        }

        /// <summary>
        /// The report view makes the simple tool's report and, with logging on, writes it into the
        /// Reports folder beside the tool's data, sweeping files older than 30 days.
        /// </summary>
        public void ApplyReportOptions()
        {
            ReportViewVM.instance.UpdateOptions(CheckLoggingEnable, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tuner4TRONIC", "RentaVik4", "Reports"), "ZENBEVIO-S", 30, ReportViewTypeEnum.SimpleToolReport);
        }

        public ProgrammingInterfaceBase GetSelectedProgrammingInterface()
        {
            return Shared.SelectedProgrammingInterface;
        }
    }
}
