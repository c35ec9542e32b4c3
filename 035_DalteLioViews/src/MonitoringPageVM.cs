/*
 * Reads monitoring data from a device at a chosen address through a GeneralReadbackEngine and
 * decodes it against an XML database of pages and entries. It shows the result both as grouped
 * values and as a flat table. Commands start a single read or a timed auto run, stop a run, reset
 * or edit one value, reset all resettable banks, and export to CSV. The engine calls
 * UpdateMonitoringData with raw bank blocks. That method builds a new container and table, swaps
 * both into the bound properties and, during an auto run, appends a CSV row to a log file.
 * GlobalVM.IsMonitoringRunning is shared state, set while a run or a reset/edit task is busy and
 * checked before leaving the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using RentaVik.Common;
using RentaVik.CommonWpf;
using RentaVik.CommonWpf.Views;
using RentaVik.DaliHw;
using RentaVik.Logger;
using RentaVik.ReadbackEngines;
using RentaVik.XmlData;
using RentaVik.ProgrammingCommon;
using RentaVik.Languages;

namespace DalteLio.Views
{
    /// <summary>
    /// The constructor publishes the last built instance through the static field. Every bound
    /// property setter raises PropertyChanged, so replacing a collection or a flag refreshes the
    /// view.
    /// </summary>
    public class MonitoringPageVM : INotifyPropertyChanged
    {
        public static MonitoringPageVM instance;

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Commands

        /// <summary>
        /// Each command is created on first read and cached in its backing field. The setter lets a
        /// caller swap the command, and a later get returns the swapped one, or builds the default
        /// again if null was stored.
        /// </summary>
        public ICommand ClosePressed
        {
            get
            {
                if (_ClosePressed == null)
                    _ClosePressed = new EasyCommand(o => ClosePressedAction());
                return _ClosePressed;
            }
            set
            {
                _ClosePressed = value;
            }
        }
        private ICommand _ClosePressed;

        public ICommand MonitoringViewSelectView
        {
            get
            {
                if (_MonitoringViewSelectView == null)
                    _MonitoringViewSelectView = new EasyCommandObjectParameter(SwitchViewRequested, o => true);
                return _MonitoringViewSelectView;
            }
            set
            {
                _MonitoringViewSelectView = value;
            }
        }
        private ICommand _MonitoringViewSelectView;

        public ICommand MonitoringStartSingleRun
        {
            get
            {
                if (_MonitoringStartSingleRun == null)
                    _MonitoringStartSingleRun = new EasyCommand(o => StartSingleMonitoringRead());
                return _MonitoringStartSingleRun;
            }
            set
            {
                _MonitoringStartSingleRun = value;
            }
        }
        private ICommand _MonitoringStartSingleRun;

        public ICommand MonitoringStartAutoRun
        {
            get
            {
                if (_MonitoringStartAutoRun == null)
                    _MonitoringStartAutoRun = new EasyCommand(o => StartContinousMonitoringRead());
                return _MonitoringStartAutoRun;
            }
            set
            {
                _MonitoringStartAutoRun = value;
            }
        }
        private ICommand _MonitoringStartAutoRun;

        public ICommand MonitoringStopRun
        {
            get
            {
                if (_MonitoringStopRun == null)
                    _MonitoringStopRun = new EasyCommand(o => StopMonitoring());
                return _MonitoringStopRun;
            }
            set
            {
                _MonitoringStopRun = value;
            }
        }
        private ICommand _MonitoringStopRun;

        public ICommand ResetPressedCommand
        {
            get
            {
                if (_ResetPressedCommand == null)
                    _ResetPressedCommand = new EasyCommand(o => EditMonitoringData(o, false));
                return _ResetPressedCommand;
            }
            set
            {
                _ResetPressedCommand = value;
            }
        }
        private ICommand _ResetPressedCommand;

        public ICommand EditPressedCommand
        {
            get
            {
                if (_EditPressedCommand == null)
                    _EditPressedCommand = new EasyCommand(o => EditMonitoringData(o, true));
                return _EditPressedCommand;
            }
            set
            {
                _EditPressedCommand = value;
            }
        }
        private ICommand _EditPressedCommand;

        public ICommand MonitoringViewExport
        {
            get
            {
                if (_MonitoringViewExport == null)
                    _MonitoringViewExport = new EasyCommand(o => ExportToCsv());
                return _MonitoringViewExport;
            }
            set
            {
                _MonitoringViewExport = value;
            }
        }
        private ICommand _MonitoringViewExport;

        public ICommand ResetAllCounters
        {
            get
            {
                if (_ResetAllCounters == null)
                    _ResetAllCounters = new EasyCommand(o => ResetAllMonitoringBanks());
                return _ResetAllCounters;
            }
            set
            {
                _ResetAllCounters = value;
            }
        }
        private ICommand _ResetAllCounters;

        #endregion

        #region Properties

        // Page view collections and items:
        private object _lockTable = new object();
        /// <summary>
        /// The constructor hands both lock objects to BindingOperations: _lockTable for the table
        /// list and _lockData for MonitoringData.Data. This lets WPF bindings follow changes made
        /// off the UI thread.
        /// </summary>
        private object _lockData = new object();
        public ObservableCollection<MonitoringTableLine> MonitoringTableDataList
        {
            get { return _MonitoringTableDataList; }
            private set { _MonitoringTableDataList = value; OnPropertyChanged("MonitoringTableDataList"); }
        }
        private ObservableCollection<MonitoringTableLine> _MonitoringTableDataList;

        /// <summary>
        /// Each update replaces this with a freshly built container; export, log writing and
        /// reset-all read whichever container is current.
        /// </summary>
        public MonitoringDataContainer MonitoringData
        {
            get { return _MonitoringData; }
            private set { _MonitoringData = value; OnPropertyChanged("MonitoringData"); }
        }
        private MonitoringDataContainer _MonitoringData;

        /// <summary>
        /// Index 0 is the broadcast entry and index n+1 is address n; StartMonitoringRead relies on
        /// that offset.
        /// </summary>
        public ObservableCollection<string> MonitoringAddressList { get; private set; }

        public bool IsAutoUpdateRunning
        {
            get { return _IsAutoUpdateRunning; }
            set { _IsAutoUpdateRunning = value; OnPropertyChanged("IsAutoUpdateRunning"); }
        }
        private bool _IsAutoUpdateRunning;

        public bool IsTableVisible
        {
            get { return _IsTableVisible; }
            set { _IsTableVisible = value; OnPropertyChanged("IsTableVisible"); }
        }
        private bool _IsTableVisible;

        public bool IsPanelVisible
        {
            get { return _IsPanelVisible; }
            set { _IsPanelVisible = value; OnPropertyChanged("IsPanelVisible"); }
        }
        private bool _IsPanelVisible;

        public int SelectedAddressIdx
        {
            get { return _SelectedAddressIdx; }
            set { _SelectedAddressIdx = value; OnPropertyChanged("SelectedAddressIdx"); }
        }
        private int _SelectedAddressIdx;

        /// <summary>
        /// Engine status messages drive this busy flag, and it is cleared when the run finishes.
        /// </summary>
        public bool HardwareReadingInProgress
        {
            get { return _HardwareReadingInProgress; }
            set { _HardwareReadingInProgress = value; OnPropertyChanged("HardwareReadingInProgress"); }
        }
        private bool _HardwareReadingInProgress;

        public GlobalDataVM GlobalVM { get { return GlobalDataVM.instance; } }
        #endregion

        #region Variables

        /// <summary>
        /// Created once in the constructor and reused for every run, reset and edit. Its reading
        /// strategy is rebuilt from the selected interface before each use.
        /// </summary>
        private GeneralReadbackEngine? MonitoringEngine;
        /// <summary>
        /// Set in the constructor from the XML database. Pages choose a layout per bank, and
        /// entries give each value's offset, length, scale and conversion.
        /// </summary>
        private MonitoringDataDB? MonitoringDataBase;
        /// <summary>
        /// Kept only in memory, so the accuracy warning is asked again whenever a new view model is
        /// built.
        /// </summary>
        private bool HasMonitoringMessageBeenShown;
        /// <summary>
        /// Result of GetBlockValidity; ExtractEntryValue shows the two invalid cases as N/I and
        /// N/A.
        /// </summary>
        private enum MonitoringDataValidityEnum
        {
            Valid,
            NotImplemented,
            NotAvailable
        }

        /// <summary>
        /// Auto-log state. Because it is a struct held in a field, statements like
        /// AutoLogConfiguration.Folder = ... change the stored copy directly, which would not
        /// compile if it were a property.
        /// </summary>
        private struct LogWriteConfig
        {
            public bool WriteLogToDisk;
            public string? Folder;
            public string? FullFilePath;
            public bool HasHeaderBeenWritten;
        }
        private LogWriteConfig AutoLogConfiguration;

        #endregion


        #region "Helpers"

        // For a given array, checks if the value is either: invalid (not implementd) or for invalid (not available) or their combination.
        private MonitoringDataValidityEnum GetBlockValidity(byte[] data, MonitoringDataEntry entryInfo)
        {
            // When an entry has a scale, the byte at Offset is the exponent, so the value bytes
            // start one position later.
            int mOffset = entryInfo.HasScale ? 1 : 0;
            // The not-implemented marker has every byte 0xFF except a signed value's most
            // significant byte, which is 0x7F. For example, signed length 2 gives 7F FF and
            // unsigned length 3 gives FF FF FF.
            byte[] refByteArray = new byte[entryInfo.Length];
            for (int i = 0;i < entryInfo.Length;i++) {  refByteArray[i] = 0xFF; }
            if (entryInfo.Signed) { refByteArray[0] = 0x7F; }

            bool differentFlag = false;
            // Stops at the first mismatch; only an exact match of every byte counts as not
            // implemented.
            for (int i = 0; i < entryInfo.Length; i++) { if (refByteArray[i] != data[i + entryInfo.Offset + mOffset]) { differentFlag = true; break; } }
            if (!differentFlag) { return MonitoringDataValidityEnum.NotImplemented; }

            // Na usually detects itself as Not Available by 0xf[e]fff... for adding by 0x1 on the least significant byte
            refByteArray[entryInfo.Length - 1] &= 0xFE;
            // After the mask, the marker's last byte loses its lowest bit: 7F FF becomes 7F FE,
            // and FF FF FF becomes FF FF FE. Data matching neither marker is treated as valid.
            differentFlag = false;
            for (int i = 0; i < entryInfo.Length; i++) { if (refByteArray[i] != data[i + entryInfo.Offset + mOffset]) { differentFlag = true; break; } }
            if (!differentFlag) { return MonitoringDataValidityEnum.NotAvailable; }

            return MonitoringDataValidityEnum.Valid;
        }

        // Extracts the desired entry value from the data marime.
        private string ExtractEntryValue(byte[] data, MonitoringDataEntry entryInfo)
        {
            // Validity is checked first so marker patterns are never converted into numbers. The
            // default branch returns an empty string.
            switch (GetBlockValidity(data, entryInfo))
            {
                case MonitoringDataValidityEnum.NotImplemented:
                    return "N/I";
                case MonitoringDataValidityEnum.NotAvailable:
                    return "N/A";
                case MonitoringDataValidityEnum.Valid:
                    {
                        if (entryInfo.IsFlag)
                        {
                            // Flags are read as numbers and shown as True for any value above 0.5.
                            // Multiplier, offset and converter are not applied to flags.
                            return GetValueFromData(data, entryInfo.Offset, entryInfo.Length, entryInfo.Signed, entryInfo.HasScale) > 0.5 ? "True" : "False";
                        }
                        else
                        {
                            double tmDouble = GetValueFromData(data, entryInfo.Offset, entryInfo.Length, entryInfo.Signed, entryInfo.HasScale);
                            // Linear conversion after the scale: a raw 250 with multiplier 0.1 and
                            // offset -40 gives -15.
                            tmDouble *= entryInfo.DataMultiplier;
                            tmDouble += entryInfo.DataOffset;

                            string tmvReturnValue;
                            // Values below 10, negatives included, keep up to three decimals and
                            // the rest two: 3.14159 gives 3.142 and 12.3456 gives 12.35. The
                            // current culture's decimal separator is used.
                            if (tmDouble < 10)
                            {
                                tmvReturnValue = tmDouble.ToString("0.###");
                            }
                            else
                            {
                                tmvReturnValue = tmDouble.ToString("0.##");
                            }


                            // A known converter replaces the formatted text; any other converter
                            // name leaves the text unchanged.
                            if (!string.IsNullOrEmpty(entryInfo.DataConverter))
                            {
                                if (Utils.StrCmpT(entryInfo.DataConverter, "SecondsToHM"))
                                {
                                    // SecondsToHM shows whole hours and two-digit minutes: 5430 s
                                    // is 1.508 h, giving 1:30. TotalHours is used, so 90000 s
                                    // gives 25:00 rather than wrapping at a day.
                                    TimeSpan lTmpTimeSpan = TimeSpan.FromSeconds(tmDouble);
                                    tmvReturnValue = Convert.ToInt32(Math.Floor(lTmpTimeSpan.TotalHours)).ToString() + ":" + lTmpTimeSpan.Minutes.ToString("D2");
                                }
                                else if (Utils.StrCmpT(entryInfo.DataConverter, "HoursToKh"))
                                {
                                    // HoursToKh floors to thousands: 12500 gives 12 and 999 gives
                                    // 0.
                                    tmvReturnValue = Convert.ToInt32(Math.Floor(tmDouble / 1000)).ToString();
                                }
                            }

                            return tmvReturnValue;
                        }
                    }
                default:
                    return "";
            }
        }

        // Converts from string to need for reset/edit.
        private long ConvertInputValue(string data, string converter)
        {
            // With khToSeconds, a comma or a dot is accepted as the decimal separator and the
            // value is multiplied by 3,600,000. So 1,5 becomes 5,400,000.
            if (Utils.StrCmp(converter, "khToSeconds"))
            {
                if (double.TryParse(data.Replace(",", "."), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double lTmpDouble))
                {
                    return (long)(lTmpDouble * 1000 * 3600);
                }
                else
                {
                    throw new Exception("Invalid number");
                }
            }
            else
            {
                // Without that converter, the text is tried first as a whole number, then as a
                // double in the current culture cut toward zero. For example, 42.9 gives 42 where
                // the culture uses a dot.
                if (long.TryParse(data, out long lTmpLong))
                {
                    return lTmpLong;
                }

                if (double.TryParse(data, out double lTmpDouble))
                {
                    return (long)lTmpDouble;
                }
                // Both failure paths throw. EditMonitoringData catches this, logs it and shows an
                // error, so no value is written.
                throw new Exception("Invalid number");
            }
        }

        // Reads a numeric value out of the data block, applying the scale if present.
        private double GetValueFromData(byte[] data, int start, int length, bool isSigned, bool hasScale)
        { 
            // Value bytes are stored most significant first. They are right-aligned in an 8-byte
            // buffer and reversed so BitConverter on a little-endian machine reads one integer.
            // For example, 01 2C becomes 00 00 00 00 00 00 01 2C, reversed to 2C 01 00..., which
            // reads as 300.
            int mOffset = hasScale ? 1 : 0;
            double dValue = 0;
            byte[] tmp = new byte[8];
            Array.Copy(data, start + mOffset, tmp, 8 - length, length);       
            Array.Reverse(tmp);
            long num = 0;
            // Signed 2- and 4-byte values read only the low bytes of the reversed buffer, so the
            // sign comes from the first data byte; FF 38 reads as -200.
            if (isSigned)
            {
                switch (length)
                {
                    case 1:
                        // A single signed byte is cast straight to sbyte, so 0xF6 gives -10.
                        num = (sbyte)data[start + mOffset];
                        break;
                    case 2:
                        num = BitConverter.ToInt16(tmp);
                        break;
                    case 4:
                        num = BitConverter.ToInt32(tmp);
                        break;
                }
            }
            else
            {
                // Unsigned values read the whole buffer, where the unused high bytes are zero; a
                // 3-byte 01 00 00 reads as 65536.
                num = (long)BitConverter.ToUInt64(tmp);
            }
            dValue = num;
            // The scale byte sits at start, before the value, and is a signed power of ten: 0xFE
            // (-2) turns 300 into 3, and 0x01 turns it into 3000.
            if (hasScale)
            {
                sbyte scale = (sbyte)data[start];
                dValue *= Math.Pow(10, scale);
            }
            return dValue;
        }

        // Populates the display table.
        private void PopulateTable(ObservableCollection<MonitoringTableLine> table, ObservableCollection<MonitoringGroupClass> dataInput)
        {
            // Flattens groups into rows in order. A group may start with a '-- instance --'
            // separator row that has null reset info and no reset or edit. Then each entry gets
            // one row, and only the first carries the group title, so three entries give title,
            // blank, blank.
            foreach (var tmGroup in dataInput)
            {
                bool tmFirtEntry = false;
                if (tmGroup.ShowInstance) { table.Add(new MonitoringTableLine("-- " + tmGroup.InstanceName + " --","","","",false,false,null)); };
                foreach (var tmEntry in tmGroup.Entries)
                {
                    string tmTitle = "";
                    if (!tmFirtEntry) { tmFirtEntry = true;tmTitle = tmGroup.Title; }
                    table.Add(new MonitoringTableLine(tmTitle, tmEntry.Name, tmEntry.Value, tmEntry.Unit, tmEntry.IsResettable, tmEntry.IsEditable, tmEntry.ResetInfo));
                }
            }
        }
        #endregion

        public MonitoringPageVM()
        {
            // The page opens in table view.
            SwitchView(MonitoringPageViewsEnum.TableView);
            MonitoringEngine = new GeneralReadbackEngine();
            MonitoringEngine.OnLog += MonitoringEngine_OnLog;

            // Load database
            string tmpDatabase = "";
            try
            {
                // The database file sits in the Resources folder beside the executable. If it
                // cannot be read, the text stays empty and a warning is logged.
                tmpDatabase = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "Resources\\MonitoringData.xml");
            }
            catch (Exception ex)
            {
                LoggerEngine.Add(ToString(), LogMessageSeverity.WARNING, LogDestination.NORMAL, "Cannot read the Monitorind Database. Monitoring unavailable. Ex: " + ex.ToString());
                MonitoringDataBase = new MonitoringDataDB();
                MonitoringDataBase.Pages = new List<MonitoringDataPage>();
                MonitoringDataBase.Entries = new List<MonitoringDataEntry>();
            }


            MonitoringDataBase = MonitoringDataDB.DecodeDatabase(tmpDatabase);

            instance = this;
            MonitoringAddressList = new ObservableCollection<string>();
            MonitoringAddressList.Add("Broadcast");
            // Adds addresses 0 to 63 after Broadcast, 65 entries in all, and index 0 (broadcast)
            // starts selected.
            for (int i = 0; i < 64; i++)
            {
                MonitoringAddressList.Add(i.ToString());
            }
            SelectedAddressIdx = 0;
            MonitoringData = new MonitoringDataContainer();
            MonitoringTableDataList = new ObservableCollection<MonitoringTableLine>();

            // Registers the lock objects so WPF can read these collections while another thread
            // changes them.
            BindingOperations.EnableCollectionSynchronization(MonitoringData.Data, _lockData);
            BindingOperations.EnableCollectionSynchronization(MonitoringTableDataList, _lockTable);
        }

        // General log handling
        private void MonitoringEngine_OnLog(object? sender, LogEventArgs e)
        {
            // Passes engine log events on, unchanged, to the application logger.
            LoggerEngine.Add(e.Source, e.Severity, e.Destination, e.Message);
        }

        // Click on the Back arrow
        private void ClosePressedAction()
        {
            // Leaving the page is silently refused while a read, reset or edit is marked as
            // running.
            if (!GlobalVM.IsMonitoringRunning)
                MainWindowVM.Instance.SwitchToFileOpenTab();
        }

        // Switching views
        private void SwitchViewRequested(object view)
        {
            // Only a boxed MonitoringPageViewsEnum is acted on; any other parameter type is
            // ignored.
            if (view.GetType() == typeof(MonitoringPageViewsEnum)) { SwitchView((MonitoringPageViewsEnum)view); }
        }

        private void SwitchView(MonitoringPageViewsEnum mode)
        {
            // Any value other than PanelView or TableView leaves both flags as they are.
            switch (mode)
            {
                case MonitoringPageViewsEnum.PanelView:
                    IsTableVisible = false;
                    IsPanelVisible = true;
                    break;
                case MonitoringPageViewsEnum.TableView:
                    IsPanelVisible = false;
                    IsTableVisible = true;
                    break;
            }
        }

        private void ClearMonitoringStuff()
        {
        }

        // Updates the monitoring info
        private void UpdateMonitoringData(List<EcgMonitoringReadbackBlock>? newData)
        {
            // The engine calls this with one block per instance. Everything is built into new
            // objects first and swapped into the bound properties at the end, so bindings see one
            // complete change.
            MonitoringDataContainer tmpData = new MonitoringDataContainer();
            // Init mechanism
            var tmpDecoderData = newData?.FirstOrDefault(o => o.Instance == 0)?.MonitoringRawData?.FirstOrDefault(x => x.BankID == 0);
            int tmpDecoderCount;
            // The instance 0, bank 0 block is decoded into MonitoringData.EcgInfo, which supplies
            // the serial number and the logical unit count. A count of 3 walks blocks 0 to 2, and
            // a count of 0 is treated as 1. Without that block, the count falls back to the number
            // of blocks received.
            if (tmpDecoderData != null)
            { MonitoringData.EcgInfo.DecodeDali2rawData(tmpDecoderData.Data); tmpDecoderCount = MonitoringData.EcgInfo.LogicalUnitCount > 0 ? MonitoringData.EcgInfo.LogicalUnitCount : 1; }
            else { tmpDecoderCount = newData.Count; }

            
            // Instance loop
            for (int instanceCount = 0; instanceCount < tmpDecoderCount; instanceCount++)
            {
                var currentInstance = newData[instanceCount];
                string tmpTitleName; int tmpInstanceCount = currentInstance.Instance;

                bool tmpFirstElement = true;
                // With one instance the title shows only the serial number; with several, instance
                // 2 reads 'Instance #2 - S/N: ...'.
                if (tmpDecoderCount == 1)
                { tmpTitleName = "ECG S/N: " + MonitoringData.EcgInfo.SerialNumber.ToString(); }
                else
                {
                    tmpTitleName = "Instance #" + tmpInstanceCount.ToString() + " - S/N: " + MonitoringData.EcgInfo.SerialNumber.ToString();
                }

                // Parsing and adding to display group
                foreach (var rawData in currentInstance.MonitoringRawData)
                {
                    if (rawData.Data == null || rawData.Data.Length < 3) { continue; }

                    // Try to find the database entry matching the bank and version
                    MonitoringDataPage? currentPage = MonitoringDataBase.Pages.FirstOrDefault(o => o.BankID == rawData.BankID && (o.Version < 0 || o.Version == rawData.Data[3]));
                    // A page with Version below zero matches any version; otherwise its version
                    // must equal byte 3 of the block. The first match in database order is used,
                    // and a bank with no match is left out of the display.
                    if (currentPage == null) { continue; }      // Bank unrecognized

                    // An entry belongs to the page when its PageID equals the page ID under
                    // Utils.StrCmp.
                    var currentPageData = MonitoringDataBase.Entries.Where(o => Utils.StrCmp(o.PageID, currentPage.ID));
                    List<MonitoringEntryClass> entryData = new List<MonitoringEntryClass>();

                    // Extraction of each desired value in the bank
                    for (int entryPointer = 0; entryPointer < rawData.Data.Length; entryPointer++)
                    {
                        // Each byte position is searched for an entry that starts there. So
                        // entries come out ordered by offset, an entry whose Offset lies past the
                        // block's end is left out, and where two entries share an offset only the
                        // first is used.
                        var cEntry = currentPageData.FirstOrDefault(o => o.Offset == entryPointer);
                        if (cEntry != null)
                        {
                            // Each entry's reset info holds the device address, bank address,
                            // entry ID and edit unit and converter. The reset and edit commands
                            // later use it to find where to write.
                            entryData.Add(new MonitoringEntryClass(tmpInstanceCount, cEntry.Name, ExtractEntryValue(rawData.Data, cEntry), cEntry.Unit, cEntry.CanReset, cEntry.CanEdit, new MonitoringResetInfo(currentInstance.Address, rawData.BankAddress, cEntry.EntryID, cEntry.EditUnitName, cEntry.EditConverter)));
                        }
                    }
                    // The group's reset info is keyed by page ID, which ResetAllMonitoringBanks
                    // checks against the resettable banks. A group is added even when no entry
                    // matched, and only the first group of each instance gets true as its last
                    // argument.
                    tmpData.Data.Add(new MonitoringGroupClass(currentPage.Name, new MonitoringResetInfo(currentInstance.Address, rawData.BankAddress, currentPage.ID), entryData, tmpTitleName, tmpFirstElement));
                    tmpFirstElement = false;
                }
            }
            ObservableCollection<MonitoringTableLine> tmpTableData = new ObservableCollection<MonitoringTableLine>();
            PopulateTable(tmpTableData, tmpData.Data);

            // Both bound properties are replaced, each raising PropertyChanged, and the log row is
            // then written from the new data.
            MonitoringData = tmpData;
            MonitoringTableDataList = tmpTableData;

            WriteUpdatesToLog();
        }

        // Uncheck the Running flags so the UI can be refreshed
        private void CloseMonitoringExecution()
        {
            // The engine's thread-finished event calls this; clearing IsMonitoringRunning here is
            // what lets the user leave the page again.
            IsAutoUpdateRunning = false;
            GlobalVM.IsMonitoringRunning = false;
            HardwareReadingInProgress = false;
        }

        // Displays the warning message
        private bool HasAcceptedMonitoringWarning()
        {
            // Declining returns false, and the warning is shown again at the next start; once
            // accepted, it is not shown again for this instance.
            if (!HasMonitoringMessageBeenShown)
            {
                if (!MessageBoxDontShowAgain.ShowBox(Languages.Resources.LangStrings.dAccuracyOfDataFromECG, System.Drawing.SystemIcons.Warning.ToBitmap()))
                {
                    return false;
                }
                else
                {
                    HasMonitoringMessageBeenShown = true;
                }
            }
            return true;
        }
        // Starts the monitoring engine with the configured settings.
        private void StartMonitoringRead(int timeout)
        {
            // The reading strategy is rebuilt from the interface chosen in the settings pane on
            // every start. If that fails, nothing starts and an internal error is shown.
            if (MonitoringEngine!.ReadingStrategyFactory(SettingsPaneVM.instance.GetSelectedProgrammingInterface()))
            {
                GlobalVM.IsMonitoringRunning = true;
                // Each handler is removed before it is added, so repeated starts leave each one
                // subscribed once.
                MonitoringEngine.ClearEventsSubscribers();
                MonitoringEngine.OnMonitoringDataUpdate -= UpdateMonitoringData;
                MonitoringEngine.OnMonitoringThreadFinished -= CloseMonitoringExecution;
                MonitoringEngine.OnReadingStatusUpdate -= OnMonitoringStatusUpdate;
                MonitoringEngine.OnReadingCriticalError -= OnMonitoringCriticalError;
                MonitoringEngine.OnMonitorReadingStart-= ClearMonitoringStuff;
                MonitoringEngine.OnMonitoringDataUpdate += UpdateMonitoringData;
                MonitoringEngine.OnMonitoringThreadFinished += CloseMonitoringExecution;
                MonitoringEngine.OnReadingStatusUpdate += OnMonitoringStatusUpdate;
                MonitoringEngine.OnReadingCriticalError += OnMonitoringCriticalError;
                MonitoringEngine.OnMonitorReadingStart += ClearMonitoringStuff;

                // Index 0 (Broadcast) sends 0xFF; index n sends address n-1, so index 5 reads
                // address 4.
                byte tmpAdd = 0xFF;
                if (SelectedAddressIdx > 0) { tmpAdd = (byte)(SelectedAddressIdx - 1); };
                // The timeout is -1 for a single read, or the auto-run interval times 60.
                MonitoringEngine?.StartMonitoring(tmpAdd, timeout);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.dErrorInternal);
            }
        }

        // Hardware critical error occurred
        private void OnMonitoringCriticalError(ProgrammingErrorsEnum arg1, string arg2)
        {
            // The engine's message text is used as a string key and looked up in the current UI
            // culture.
            System.Windows.Forms.MessageBox.Show(LangUtils.GetString(arg2, System.Globalization.CultureInfo.CurrentUICulture), Languages.Resources.LangStrings.dTitleError, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        // Watches the reading status updates from the engine to hide/show the spinner
        private void OnMonitoringStatusUpdate(ProgrammingMessagesEnum arg1, string arg2)
        {
            // Only the two reading messages change the busy flag; every other message is ignored.
            switch(arg1) {
                case ProgrammingMessagesEnum.PerformingReading:
                    HardwareReadingInProgress = true;
                    break;
                case ProgrammingMessagesEnum.ReadingFinished: 
                    HardwareReadingInProgress = false;
                    break;
            }
        }

        // Checks prerequisites before starting up the engine for once
        private void StartSingleMonitoringRead()
        {
            // The database check and then the accuracy warning must both pass. A single read turns
            // off log writing, so the file of an earlier auto run is not appended to.
            if(MonitoringDataBase == null) { System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.dMonitoringDatabaseMissing,Languages.Resources.LangStrings.wError); return; }
            if(!HasAcceptedMonitoringWarning()) { return; }
            AutoLogConfiguration.WriteLogToDisk = false;
            StartMonitoringRead(-1);
        }

        // Checks prerequisites before starting up the engine for automatic log mode
        private void StartContinousMonitoringRead()
        {
            if(MonitoringDataBase == null) { System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.dMonitoringDatabaseMissing,Languages.Resources.LangStrings.wError); return; }
            if (!HasAcceptedMonitoringWarning()) { return; }
            var addWindow = new MonitoringStartAutoRead();
            // Cancelling the auto-read dialog changes nothing. Otherwise FullFilePath is cleared
            // so the run's first update builds a new file name, and the header flag is reset so
            // that file gets its own header.
            if(addWindow.ShowDialog()!.Value)
            {
                IsAutoUpdateRunning = true;
                AutoLogConfiguration.WriteLogToDisk = true;
                AutoLogConfiguration.HasHeaderBeenWritten = false;
                AutoLogConfiguration.Folder = addWindow.SelectedFolder;
                AutoLogConfiguration.FullFilePath = null;
                // The dialog's interval times 60 becomes the engine timeout; 5 gives 300.
                StartMonitoringRead(addWindow.LogInterval*60);
            }
        }

        // Official kill switch
        private void StopMonitoring()
        {
            // Only asks the engine to stop. The running flags are cleared later, in
            // CloseMonitoringExecution, when the engine reports its thread finished.
            MonitoringEngine?.StopMonitoring();
        }

        // Resets or edits a single monitoring entry
        private void EditMonitoringData(object source,bool IsEdit)
        {
            // The confirmation is skipped once don't-show-again was ticked, and that choice is
            // saved in the application settings. Cancelling returns before anything is written.
            if (!Properties.Settings.Default.DontShowResetAgain)
            {
                MessageBoxDontShowAgain tmpWnd = new MessageBoxDontShowAgain(Languages.Resources.LangStrings.dMonitoringResetEditParameter, System.Drawing.SystemIcons.Warning.ToBitmap(), true);
                if (tmpWnd.ShowDialog().Value)
                {
                    if (tmpWnd.IsDontshowAgainChecked)
                    {
                        Properties.Settings.Default.DontShowResetAgain = true;
                        Properties.Settings.Default.Save();
                    }
                }
                else { return; }
            }
            
            if (IsEdit)
            {
                if (source != null)
                {
                    // Only a MonitoringResetInfo parameter is handled; a null or other parameter
                    // does nothing.
                    if (source.GetType() == typeof(MonitoringResetInfo))
                    {
                        // The dialog shows the entry's edit unit, and the text entered is
                        // converted with the entry's edit converter before any write.
                        DoubleInputDialog wndTmp = new DoubleInputDialog(Languages.Resources.LangStrings.tNewValue,Languages.Resources.LangStrings.tEnterDesiredValue, ((MonitoringResetInfo)source!).EditUnit!);
                        if (wndTmp.ShowDialog()!.Value)
                        {
                            MonitoringResetInfo sourceInfo = (MonitoringResetInfo)source;
                            long tmpValue = 0;
                            try
                            {
                                tmpValue = ConvertInputValue(wndTmp!.TextValue!, sourceInfo.EditConverter!);
                            }
                            catch(Exception ex)
                            {
                                LoggerEngine.Add(ToString(), LogMessageSeverity.CRITICAL, LogDestination.REPORT, "Conversion exception: " + ex.Message);
                                System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tValueError); return;
                            }
                            
                            // Adding to a thread in order to not block the GUI thread which has been dispatched for some reason (?!?)
                            Task tmpT = new Task(() =>
                            {
                                // The write runs on a thread-pool task. IsMonitoringRunning stays
                                // true throughout so the page cannot be left mid-write, and the
                                // engine's strategy is rebuilt before writing.
                                GlobalVM.IsMonitoringRunning = true;
                                if (PrepareResetProcess())
                                {
                                    EditSingleData(sourceInfo, tmpValue);
                                }
                                else { System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tMSCReaderErr); }
                                GlobalVM.IsMonitoringRunning = false;
                            });
                            tmpT.Start();

                        }
                    }
                }
            }
            else
            {
                // Adding to a thread in order to not block the GUI thread which has been dispatched for some reason (?!?)
                Task tmpT = new Task(() =>
                {
                    // Reset uses the same task pattern, but checks the parameter inside the task,
                    // so the running flag is set even when nothing is then written.
                    GlobalVM.IsMonitoringRunning = true;
                    if (source != null)
                    {
                        if (source.GetType() == typeof(MonitoringResetInfo))
                        {
                            if (PrepareResetProcess())
                            {
                                MonitoringResetInfo tmpPReset = (MonitoringResetInfo)source;
                                ResetSingleData(tmpPReset);
                            }
                            else { System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.tMSCReaderErr); }
                        }
                    }
                    GlobalVM.IsMonitoringRunning = false;
                });
                tmpT.Start();
            }
        }

        // Reset all banks
        private void ResetAllMonitoringBanks()
        {
            // Reset-all has its own don't-show-again setting, separate from the one for single
            // resets and edits.
            if (!Properties.Settings.Default.DontShowResetAllAgain)
            {
                MessageBoxDontShowAgain tmpWnd = new MessageBoxDontShowAgain(Languages.Resources.LangStrings.dResetFailureCounters, System.Drawing.SystemIcons.Warning.ToBitmap(), true);
                if (tmpWnd.ShowDialog().Value)
                {
                    if (tmpWnd.IsDontshowAgainChecked)
                    {
                        Properties.Settings.Default.DontShowResetAllAgain = true;
                        Properties.Settings.Default.Save();
                    }
                }
                else { return; }
            }
            // Adding to a thread in order to not block the GUI thread which has been dispatched for some reason (?!?)
            Task tmpT = new Task(() =>
            {
                GlobalVM.IsMonitoringRunning = true;
                if (PrepareResetProcess())
                {
                    // The cancel token is prepared once, before the loop of bank resets.
                    MonitoringEngine?.PrepareCancelToken();
                    // Walks the groups from the last update, so only banks shown on screen are
                    // reset, and only those whose page ID is listed among the database's
                    // resettable banks. With no data read yet, nothing is reset.
                    foreach(var instance in MonitoringData.Data)
                    {
                        if (MonitoringDataBase.ResettableBanks.Any(x => Utils.StrCmp(x.ID, instance.BankResetInfo!.ID)))
                        {
                            MonitoringEngine?.ResetMonitoringDataBank((byte)instance.BankResetInfo!.Address, (byte)instance.BankResetInfo.Bank);

                        }

                    }
                }
                GlobalVM.IsMonitoringRunning = false;
            });
            tmpT.Start();
        }

        // Prepares the engine prior to a reset/edit
        private bool PrepareResetProcess()
        {
            // Returns whether rebuilding the engine's reading strategy for the selected interface
            // succeeded.
            if (MonitoringEngine!.ReadingStrategyFactory(SettingsPaneVM.instance.GetSelectedProgrammingInterface()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Resets a single entry
        private void ResetSingleData(MonitoringResetInfo resetInfo)
        {
            // The entry is looked up again by ID. The write offset skips the scale byte, so Offset
            // 4 with a scale writes at 5, and Length bytes are set to zero. An unknown ID writes
            // nothing.
            var conversionBlock = MonitoringDataBase!.Entries.FirstOrDefault(x => Utils.StrCmp(x.EntryID, resetInfo.ID));
            if (conversionBlock != null)
            {
                byte tmpOffset = (byte)(conversionBlock.Offset + (conversionBlock.HasScale ? 1 : 0));
                MonitoringEngine?.EditMonitoringData((byte)resetInfo.Address, (byte)resetInfo.Bank,tmpOffset,conversionBlock.Length,0);
            }
        }

        // Edits a single entry
        private void EditSingleData(MonitoringResetInfo resetInfo, long newValue)
        {
            var conversionBlock = MonitoringDataBase!.Entries.FirstOrDefault(x => Utils.StrCmp(x.EntryID, resetInfo.ID));
            if (conversionBlock != null)
            {
                // Same addressing as ResetSingleData, but writes the converted value instead of
                // zero.
                byte tmpOffset = (byte)(conversionBlock.Offset + (conversionBlock.HasScale ? 1 : 0));
                MonitoringEngine?.EditMonitoringData((byte)resetInfo.Address, (byte)resetInfo.Bank, tmpOffset, conversionBlock.Length, newValue);
            }
        }

        // Exports/saves the current display data to a file.
        private void ExportToCsv()
        {
            // Export needs at least one group from an earlier read.
            if (MonitoringData?.Data == null || MonitoringData.Data.Count == 0) { System.Windows.Forms.MessageBox.Show(Languages.Resources.LangStrings.dNoDataToExport); return; }
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            string baseFileName = string.Format("untitled.csv");
            saveFileDialog.FileName = baseFileName;
            saveFileDialog.Filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The file holds one header line and one data row for the current data. Fields are
                // separated by semicolons, each line ends with a trailing semicolon, and a write
                // failure is only logged.
                string content = GenerateCsvHeader(MonitoringData);
                content += Environment.NewLine;
                content += GenerateCsvString(MonitoringData);
                content += Environment.NewLine;
                try
                {
                    File.WriteAllText(saveFileDialog.FileName, content);
                }
                catch (Exception ex)
                {
                    LoggerEngine.Add(ToString(), LogMessageSeverity.ERROR, LogDestination.REPORT, "Unable to write output file! Ex: " + ex.ToString());
                }
            }
        }

        // Generates the content of the report.
        private string GenerateCsvString(MonitoringDataContainer data)
        {
            // The row starts with the local time as year_month_day-hour_minute_second. Each
            // entry's displayed text follows in group order, matching the header's column order.
            string cString = DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss") + ";";
            foreach (var group in data.Data)
            {
                foreach (var entry in group.Entries)
                {
                    cString += entry.Value;
                    cString += ";";
                }
            }
            return cString;
        }

        // Generates the header of the report
        private string GenerateCsvHeader(MonitoringDataContainer data)
        {
            string cString = "Date/Time;";
            // Instance numbers are added to column names only when some entry has an instance
            // above 0. A column then reads like 'Voltage #1 (V)', otherwise 'Voltage (V)', and an
            // entry with no unit gets no brackets.
            bool hasRepeats = data.Data.Any(x => x.Entries.Any(o => o.Instance > 0));
            foreach (var group in data.Data)
            {
                foreach (var entry in group.Entries)
                {
                    string unit = "";
                    if (!string.IsNullOrEmpty(entry.Unit))
                    {
                        unit = string.Format(" ({0})", entry.Unit);
                    }
                    if (hasRepeats)
                    {
                        cString += string.Format("{0} #{2}{1}", entry.Name, unit, entry.Instance);
                    }
                    else
                    {
                        cString += string.Format("{0}{1}", entry.Name, unit);
                    }
                    cString += ";";
                }
            }
            return cString;
        }

        // Generates a filename for an automatic log
        private string GenerateFileName(MonitoringDataContainer data)
        {
            // The name joins the serial number from EcgInfo with the local time, so each auto run
            // gets its own file.
            return "ZENBEVIO_Log_" + data.EcgInfo.SerialNumber.ToString() + "_" + DateTime.Now.ToString("yyyy_MM_dd-HH_mm_ss") + ".csv";
        }

        // Writes the new data to a log file
        private void WriteUpdatesToLog()
        {
            if (AutoLogConfiguration.WriteLogToDisk)
            {
                // The path is fixed on the first update of an auto run and reused afterwards, so
                // every update appends to the same file.
                if (AutoLogConfiguration.FullFilePath == null) { AutoLogConfiguration.FullFilePath = AutoLogConfiguration.Folder + "\\" + GenerateFileName(MonitoringData); }
                string content = "";
                // The header is written once per run from the first update's columns; later rows
                // assume the same column layout.
                if (!AutoLogConfiguration.HasHeaderBeenWritten) { content += GenerateCsvHeader(MonitoringData) + Environment.NewLine; AutoLogConfiguration.HasHeaderBeenWritten = true; }
                content += GenerateCsvString(MonitoringData) + Environment.NewLine;
                try
                {
                    // A failed append is logged and that row is lost; the next update tries again,
                    // and its row starts with no header if the header was the part that failed.
                    File.AppendAllText(AutoLogConfiguration.FullFilePath,content);
                }
                catch (Exception ex)
                {
                    LoggerEngine.Add(ToString(), LogMessageSeverity.CRITICAL, LogDestination.REPORT, "Unable to write to the logging file. Exception: " + ex.Message);
                }
            }
        }
    }
}
