/*
 * Turns lists of programmed ECG results into report rows that a view can bind to, and builds
 * report documents from those rows and the loaded luminaire data for export, printing or a log
 * file. FillReport fills ReportItemsList, and GenerateDocStructure reads that list together with
 * ReportType and LuminaireDescription. UpdateOptions should run before LoadLuminaireData, because
 * RestartReportFile builds the log path from LogSaveFolder. UpdateReportFile writes the log file
 * on a background task, and ReportFolderMaintenance deletes old report files from the same folder
 * on another task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using RentaVik.Common;
using RentaVik.DocumentGenerator;
using RentaVik.ResultsManager;
using RentaVik.XmlData;
using Languages.Resources;

namespace RentaVik.CommonWpf.Views
{
    public class ReportViewVM : INotifyPropertyChanged
    {
        #region Constructors
        /// <summary>
        /// Each new instance overwrites this field, so it always refers to the most recently
        /// constructed view model.
        /// </summary>
        public static ReportViewVM instance;
        public ReportViewVM()
        {
            // The setter is private and the list is only ever cleared, never replaced, so bindings
            // to this collection stay attached.
            ReportItemsList = new ObservableCollection<ReportViewItem>();
            instance = this;
        }
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion

        #region Commands and visibility flags

        public ICommand ReportExportCommand
        {
            get
            {
                if (_ReportExportCommand == null)
                {
                    // The command is created on the first get and then reused. The export name
                    // embeds the current time in yyyy_MM_dd_HH_mm_ss form, so repeated exports get
                    // distinct names.
                    _ReportExportCommand = new EasyCommand(o =>
                    {
                        ReportHelper.Export(GenerateDocStructure(), LangStrings.wSelectSaveFile, "programmingReport_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".html");
                    });
                }
                return _ReportExportCommand;
            }
            set => _ReportExportCommand = value;
        }
        public ICommand ReportPrintCommand
        {
            get
            {
                if (_ReportPrintCommand == null)
                {
                    _ReportPrintCommand = new EasyCommand(o =>
                    {
                        ReportHelper.Print(GenerateDocStructure());
                    });
                }
                return _ReportPrintCommand;
            }
            set => _ReportPrintCommand = value;
        }

        public bool IsOutputCurrentColumnVisible
        {
            get
            {
                return _IsOutputCurrentColumnVisible;
            }set
            {
                // Raising the change notification lets the view show or hide the output current
                // column as soon as the value changes.
                _IsOutputCurrentColumnVisible = value;
                OnPropertyChanged("IsOutputCurrentColumnVisible");
            }
        }

        #endregion

        #region Data Members
        public ObservableCollection<ReportViewItem> ReportItemsList { get; private set; }
        private string reportFileName;
        private string reportDirectory;

        private ReportViewTypeEnum ReportType;
        private ReportViewConfigDetails ReportSimpleConfig;

        private ICommand _ReportExportCommand = null;
        private ICommand _ReportPrintCommand = null;
        private bool _IsOutputCurrentColumnVisible = false;

        LuminaireDescriptionData LuminaireDescription = null;

        private bool IsLogEnable = false;
        private string LogSaveFolder = null;
        private string LogTitle = null;
        private int LogFileDuration = 0;

        #endregion
        #region Methods
        /// <summary>
        /// Only stores the settings. The log file name and folder are not rebuilt until
        /// RestartReportFile runs.
        /// </summary>
        public void UpdateOptions(bool logEnable, string logFolder, string logTitle, int logFileDuration, ReportViewTypeEnum type)
        {
            IsLogEnable = logEnable;
            LogSaveFolder = logFolder;
            LogTitle = logTitle;
            LogFileDuration = logFileDuration;
            ReportType = type;
        }
        public void RestartReportFile()
        {
            // Log files go into one subfolder per day under LogSaveFolder.
            reportDirectory = LogSaveFolder + "\\" + DateTime.Now.ToString("yyyy_MM_dd");
            // With no luminaire loaded, the null-conditional leaves only "Report_". The "Report"
            // prefix is what SweepReportFolder matches when it deletes old files.
            reportFileName = "Report_" + LuminaireDescription?.SaneLuminaireName;
            reportFileName += "_" + Environment.MachineName + "_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");
        }

        /// <summary>
        /// Unlike LoadLuminaireData, this does not restart the file name, so later UpdateReportFile
        /// calls keep writing to the current file.
        /// </summary>
        public void UpdateLuminaireData(LuminaireDescriptionData luminaireDescription)
        {
            LuminaireDescription = luminaireDescription;
        }

        public void ClearReport()
        {
            ReportItemsList.Clear();
        }

        public void LoadLuminaireData(LuminaireDescriptionData luminaireDescription)
        {
            LuminaireDescription = luminaireDescription;
            RestartReportFile();
        }

        public void LoadSimpleConfiguration(ReportViewConfigDetails configDetails)
        {
            ReportSimpleConfig = configDetails;
        }

        /// <summary>
        /// Rebuilds the list from scratch. Results that share a non-empty GroupID get one number
        /// and a BOX or LUM label, and the others get their own ECG or iECG number. For example,
        /// with groups {"A","A","",""}: group "A" makes index 1, so both rows are LUM1 (or BOX1).
        /// Group "" makes index 2, so its first row is ECG2; the index then becomes 3 and the next
        /// row is ECG3. Numbering follows the HashSet's enumeration order.
        /// </summary>
        public void FillReport(List<ProgrammedEcgResult> resultData)
        {
            HashSet<string> bunches = new HashSet<string>();
            Int32 index = 0;
            ReportItemsList.Clear();

            // The set removes duplicates, so each group is processed once.
            bunches.UnionWith(from o in resultData select o.GroupID);
            foreach (string bunchGuid in bunches)
            {
                index++;
                List<ProgrammedEcgResult> bunch = (from o in resultData
                                                   where Utils.StrCmp(o.GroupID, bunchGuid)
                                                   select o).ToList();

                foreach (ProgrammedEcgResult device in bunch)
                {
                    // This is null when no luminaire is loaded or FindEcg finds no match. Later
                    // steps fall back to the fields of the result itself.
                    EcgDescriptionData ecgDescription = LuminaireDescription?.ECGDescriptions.FindEcg(device.GTIN, device.FwMajor, device.HwMajor);
                    String ecgType;
                    // A non-empty group with just one member falls through to the single-device
                    // labels.
                    if (bunchGuid.Length > 0 && bunch.Count > 1)
                    {
                        // The whole group is labelled by the interface type of its first member.
                        if (Utils.StrCmpT(bunch.First().IntefaceType, "NFC"))
                            ecgType = "BOX" + index;
                        else ecgType = "LUM" + index;
                    }
                    else
                    {
                        bool isinterface = false;
                        // Without a description, the result's IsSmart flag decides. Otherwise the
                        // device counts as an interface device if any programming interface entry
                        // contains "DALI".
                        if (ecgDescription == null) isinterface = device.IsSmart;
                        else isinterface = ecgDescription.GetProgrammingInterfaceList().Any(o => Utils.StrContains(o, "DALI"));
                        if (isinterface) ecgType = "iECG" + index;
                        else ecgType = "ECG" + index;
                    }
                    // Ungrouped devices share the empty-string group, so the index advances per
                    // device to give each one its own number.
                    if (bunchGuid.Length == 0) index++;
                    string deviceName;
                    string basicCode;
                    if (ecgDescription == null)
                    {
                        // Null name or code fields become empty strings.
                        deviceName = device.EcgName ?? ""; basicCode = device.EcgBC ?? "";
                    }
                    else
                    {
                        deviceName = ecgDescription.GetDeviceName(); basicCode = ecgDescription.GetBasicCode();
                    }
                    // A row passes only when PassFailCode is 0.
                    ReportItemsList.Add(new ReportViewItem(ecgType, deviceName, basicCode, device.SN, device.TimeStamp, device.OrderCode, device.SimpleCurrent, (device.PassFailCode == 0)));
                }
            }

        }
        private DocGenerator GenerateDocStructure()
        {
            return GenerateDocStructure("ZENBEVIO Production Programming Report");
        }
        private DocGenerator GenerateDocStructure(string Title)
        {
            DocGenerator doc = new DocGenerator();

            doc.Add(new DocBegin());

            doc.Add(new DocTitle(Title, 1));
            doc.Add(new DocTitle("General", 2));

            // Only the two known report types get a General table; any other type gets just the
            // heading.
            switch (ReportType)
            {
                case ReportViewTypeEnum.DefaultReport:
                    {
                        doc.Add(new DocTableStart());
                        // Dereferences LuminaireDescription and its MetaData directly, so a
                        // luminaire must be loaded before a DefaultReport is generated.
                        doc.Add(new DocTableRow(new string[] { "Production File", LuminaireDescription.FilePath }));
                        doc.Add(new DocTableRow(new string[] { "Luminaire Name", LuminaireDescription.MetaData.LuminaireName }));
                        doc.Add(new DocTableRow(new string[] { "Order Code", LuminaireDescription.MetaData.OrderNumber }));
                        doc.Add(new DocTableRow(new string[] { "Customer / Project", LuminaireDescription.MetaData.Customer }));
                        doc.Add(new DocTableRow(new string[] { "Description", LuminaireDescription.MetaData.Description }));
                        doc.Add(new DocTableRow(new string[] { "Date", DateTime.Now.ToString("d") }));
                        doc.Add(new DocTableRow(new string[] { "Time", DateTime.Now.ToString("T") }));
                        doc.Add(new DocTableRow(new string[] { "Operator Name", Environment.UserName }));
                        doc.Add(new DocTableRow(new string[] { "Computer Name", Environment.MachineName }));

                        doc.Add(new DocTableEnd());
                        break;
                    }
                    case ReportViewTypeEnum.SimpleToolReport:
                    {
                        doc.Add(new DocTableStart());
                        // Describes the tool's single device type by the luminaire's first ECG.
                        doc.Add(new DocTableRow(new string[] { "ECG Type", LuminaireDescription.GetFirstEcg().GetDeviceName() }));
                        doc.Add(new DocTableRow(new string[] { "GTIN", LuminaireDescription.GetFirstEcg().GetGTIN().ToString() }));
                        doc.Add(new DocTableRow(new string[] { "Firmware Version", LuminaireDescription.GetFirstEcg().GetFwMajor().ToString() }));
                        doc.Add(new DocTableRow(new string[] { "Hardware Version", LuminaireDescription.GetFirstEcg().GetHwMajor().ToString() }));
                        doc.Add(new DocTableRow(new string[] { "Date", DateTime.Now.ToString("d") }));
                        doc.Add(new DocTableRow(new string[] { "Time", DateTime.Now.ToString("T") }));
                        doc.Add(new DocTableRow(new string[] { "Operator Name", Environment.UserName }));
                        doc.Add(new DocTableRow(new string[] { "Computer Name", Environment.MachineName }));
                        
                        doc.Add(new DocTableEnd());
                        break;
                    }
                default:
                    break;
            }

            doc.Add(new DocTitle("Results", 2));
            doc.Add(new DocTableStart());
            
            if (ReportType == ReportViewTypeEnum.SimpleToolReport)
            {
                // Rows are grouped under one bold header row per distinct order code. The header
                // spans 8 columns, and each device row has seven cells with matching widths.
                foreach (string oc in ReportItemsList.Select(o => o.OrderCode).Distinct())
                {
                    doc.Add(new DocTableRowOpen());
                    doc.Add(new DocTableData("Order Code: " + oc, "font-weight:bold", 0, "colspan=\"8\""));
                    doc.Add(new DocTableRowClose());
                    foreach (ReportViewItem deviceList in ReportItemsList.Where(o => Utils.StrCmp(o.OrderCode, oc)))
                        doc.Add(new DocTableRowCustomWidth(new string[] {deviceList.TimeStamp, deviceList.ID, deviceList.DeviceName, deviceList.BasicCode, deviceList.OutputCurrent , deviceList.SerialNumber , deviceList.Result  },
                              cellWith:new System.Collections.Generic.List< int> { 20, 10, 40, 10, 15, 25, 20 }));
                }
            }
            else
            {
                // Only DefaultReport adds rows here; other types produce an empty results table.
                foreach (ReportViewItem deviceList in ReportItemsList)
                {
                    switch (ReportType)
                    {
                        case ReportViewTypeEnum.DefaultReport:
                            doc.Add(new DocTableRowCustomWidth(new string[] {deviceList.TimeStamp, deviceList.ID, deviceList.DeviceName, deviceList.BasicCode, deviceList.SerialNumber, deviceList.Result  },
                                 cellWith: new System.Collections.Generic.List<int> {20, 10, 40, 10, 25, 20 }));
                            break;
                        default:
                            break;
                    }
                }
            }
            doc.Add(new DocTableEnd());
            doc.Add(new DocEnd());

            return doc;
        }
        public void UpdateReportFile()
        {
            DocGenerator doc;
            // Nothing is written when logging is disabled.
            if (IsLogEnable)
            {
                // The document is built on the calling thread, so it reflects the list at the time
                // of the call.
                doc = GenerateDocStructure(LogTitle);
                // The lambda reads reportDirectory and reportFileName when the task runs, not when
                // it is created, so a RestartReportFile in between changes the target file.
                Task task = new Task(() => { WriteFileAsync(doc, this.reportDirectory, this.reportFileName); });
                task.Start();
            }
        }

        private void WriteFileAsync(DocGenerator doc, string path, string fileName)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so the daily
                // subfolder is created on the first write only.
                Directory.CreateDirectory(path);
                string output_html = doc.GenerateHtml();
                // The file is overwritten on each call, so it always holds the full current
                // report.
                File.WriteAllText(path + "\\" + fileName + ".html", output_html);
            }
            catch (Exception)
            {

            }
        }

        public void ReportFolderMaintenance()
        {
            // Runs on a background task using the folder and retention days as they are when the
            // task executes.
            Task task = new Task(() => { SweepReportFolder(LogSaveFolder, LogFileDuration); });
            task.Start();
        }

        private static void SweepReportFolder(string folder, int days)
        {
            DirectoryInfo directory = new DirectoryInfo(folder);
            // Searches all subfolders, including the daily ones. A missing folder means nothing is
            // deleted. A file is removed when its age in days is greater than the limit: with days
            // = 30, a file created 31 days ago is deleted and one from 29 days ago is kept.
            if (directory.Exists) foreach (FileInfo file in directory.GetFiles("Report*.*", SearchOption.AllDirectories))
                    if ((DateTime.Now-file.CreationTime).TotalDays > days) file.Delete();
        }
        #endregion
    }
}
