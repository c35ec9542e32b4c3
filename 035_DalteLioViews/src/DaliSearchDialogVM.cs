/*
 * Backs the ECG search dialog. It opens the selected DALI Magic programming interface, scans for
 * addressed devices on a background task, and lists each found device with a compatibility flag.
 * It also makes the highlighted device blink. The scan fills FoundDaliEcgs through the UI
 * dispatcher, and the selection helpers read the IsSelected flags from that same collection. A 75
 * ms timer drives a state machine that alternates RecallMax and RecallMin commands on the address
 * in BlinkAddress. The scan and CleanUp both write a negative BlinkAddress and spin until
 * IsBlinkingIdle is true, so no blink command overlaps them. Only CleanUp stops the timer and
 * closes the hardware.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RentaVik.Common;
using RentaVik.CommonWpf;
using RentaVik.DaliHw;
using RentaVik.FamilyProgramming;
using RentaVik.Logger;
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;

namespace DalteLio.Views
{
    public class DaliSearchDialogVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Lock handed to WPF in the constructor, so bindings and code that change FoundDaliEcgs
        /// synchronise on the same object.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Identifiers of the ECGs the caller accepts. A null or empty list turns the compatibility
        /// check off and marks every found device compatible.
        /// </summary>
        public List<EcgIdentification> CompatibleBallstList;

        /// <summary>
        /// Points to the most recently constructed instance; the constructor sets it and nothing
        /// here clears it.
        /// </summary>
        public static DaliSearchDialogVM instance = null;

        private DaliMagicInterface MagicPI;
        private MagicHardwareInterface MagicHw;

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private ICommand _StartSearch;
        public ICommand StartSearch
        {
            get
            {
                if (_StartSearch == null)
                    _StartSearch = new EasyCommand((object o) => { StartEcgSearch(); });
                return _StartSearch;
            }
            set
            {
                _StartSearch = value;
            }
        }

        private bool _SearchOngoing;
        public bool SearchOngoing
        {
            get
            {
                return _SearchOngoing;
            }
            set
            {
                _SearchOngoing = value;
                OnPropertyChanged("SearchOngoing");
            }
        }

        private bool _AllowMultipleSelection;
        public bool AllowMultipleSelection
        {
            get
            {
                return _AllowMultipleSelection;
            }
            set
            {
                _AllowMultipleSelection = value;
                OnPropertyChanged("AllowMultipleSelection");
            }
        }
        private bool _CheckSelectAll;
        public bool CheckSelectAll
        {
            get
            {
                return _CheckSelectAll;
            }
            set
            {
                _CheckSelectAll = value;
                OnPropertyChanged("CheckSelectAll");
            }
        }

        public ObservableCollection<DaliAddressEntry> FoundDaliEcgs { get; private set; }

        private DaliAddressEntry _SelectedAddress;
        public DaliAddressEntry SelectedAddress
        {
            get
            {
                return _SelectedAddress;
            }
            set
            {
                _SelectedAddress = value;
                OnPropertyChanged("SelectedAddress");
            }
        }

        private bool _CheckUseBlinking;
        public bool CheckUseBlinking
        {
            get
            {
                return _CheckUseBlinking;
            }
            set
            {
                _CheckUseBlinking = value;
                OnPropertyChanged("CheckUseBlinking");
            }
        }

        private object BlinkAddressLock = new object();
        private int _BlinkAddress = -1;
        /// <summary>
        /// Requested blink target, shared between the UI thread and the timer thread under its own
        /// lock. Values of 0 and above name an address to blink, and any negative value keeps the
        /// state machine in Idle.
        /// </summary>
        private int BlinkAddress
        {
            get
            {
                lock (BlinkAddressLock)
                {
                    return _BlinkAddress;
                }
            }
            set
            {
                lock (BlinkAddressLock)
                {
                    _BlinkAddress = value;
                }
            }
        }

        private object BlinkIdleLocker = new object();
        /// <summary>
        /// Starts true and goes false when a blink cycle begins. It returns to true only on the
        /// first Idle tick that finds no blink request.
        /// </summary>
        private bool _IsBlinkingIdle = true;

        private bool IsBlinkingIdle 
        {
            get
            {
                lock (BlinkIdleLocker)
                {
                    return _IsBlinkingIdle;
                }
            }
            set
            {
                lock (BlinkIdleLocker)
                {
                    _IsBlinkingIdle = value;
                }
            }
        }

        public DaliSearchDialogVM()
        {
            FoundDaliEcgs = new ObservableCollection<DaliAddressEntry>();
            instance = this;
            BindingOperations.EnableCollectionSynchronization(FoundDaliEcgs, _lock);
            // The hard cast throws if the selected interface is not a DaliMagicInterface; the
            // command in DaliShortAddressVM that opens this search is enabled only for that type.
            MagicPI = (DaliMagicInterface)SettingsPaneVM.instance.GetSelectedProgrammingInterface();
            MagicHw = new MagicHardwareInterface(new CancellationToken(), false);
            // Open and power-on failures are swallowed, so the dialog still opens, and later
            // commands run against an interface that may not be open.
            try
            {
                MagicHw.Open(MagicPI.ID, MagicPI.SerialNumber);
                MagicHw.CheckAndPowerOn(0);
            }
            catch { }

            // Ticks at once and then every 75 ms, and every blink timing below counts these ticks.
            BackgroundTimerSM = new Timer(BackgroundStateMachine, null,
                TimeSpan.Zero, TimeSpan.FromMilliseconds(75));
        }

        public void CleanUp()
        {
            // Any negative value stops Idle from starting a new cycle. The spin waits until a
            // running cycle ends with RecallMin and the next Idle tick reports idle, so the timer
            // is not stopped mid-cycle.
            BlinkAddress = -100;
            do { } while (!IsBlinkingIdle);

            // Change(-1, -1) disables further callbacks before Dispose releases the timer.
            BackgroundTimerSM.Change(-1, -1);
            BackgroundTimerSM.Dispose();
            if (MagicHw != null)
            {
                try
                {
                    MagicHw.Close();
                }
                catch { };
            }
        }

        private void StartEcgSearch()
        {
            // Runs on the command's thread, so the list is emptied before the background scan
            // starts adding.
            SearchOngoing = true;
            FoundDaliEcgs.Clear();

            // The scan blocks on the hardware, so it runs off the UI thread. SearchOngoing stays
            // true until PerformEcgSearch ends, also when the scan fails.
            Task searchTask = new Task(() =>
            {
                PerformEcgSearch();
            });
            searchTask.Start();
        }

        private void PerformEcgSearch()
        {
            Dictionary<byte, MemoryBank0> EcgsFound = new Dictionary<byte, MemoryBank0>();
            // Stops blinking and waits for Idle, so the timer sends no Recall command while the
            // scan is using MagicHw. BlinkAddress stays -1 afterwards until UpdateSelection sets
            // it again.
            BlinkAddress = -1;
            do { } while (!IsBlinkingIdle);
            try
            {
                EcgsFound = MagicHw.ScanAddressedEcgsAndReadMB0();
            }
            catch (Exception ex)
            {
                // A failed scan is logged to file and leaves the list empty.
                LoggerEngine.Add("ConnectAndScanEcg", LogMessageSeverity.Error, LogDestination.File, "Error while scanning ECGs: " + ex.ToString());
                EcgsFound = null;
            }
            if (EcgsFound != null)
            {
                foreach (KeyValuePair<byte, MemoryBank0> Ecg in EcgsFound)
                {
                    bool isCompatible;
                    if ((CompatibleBallstList == null) || (CompatibleBallstList.Count == 0))
                    {
                        // if it is null or empty, it means no checking of compatibility
                        isCompatible = true;
                    }
                    else
                    {
                        
                        EcgIdentification EcgId = Ecg.Value.GetEcgID();
                        // A device is compatible when any accepted identifier matches it through
                        // ExtendedEcgComparison. GTIN, firmware major and hardware major are each
                        // passed as an accepted/found pair.
                        isCompatible = CompatibleBallstList.Any(o => (FamilyProgrammingDeviceList.ExtendedEcgComparison(o.GTIN, EcgId.GTIN,
                        o.FwMajor, EcgId.FwMajor, o.HwMajor, EcgId.HwMajor)));
                    }
                    // Invoke waits until the UI thread has added the entry, so entries appear one
                    // at a time in the dictionary's enumeration order.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        FoundDaliEcgs.Add(new DaliAddressEntry(Ecg.Key, Ecg.Value.GTIN.ToString(), Ecg.Value.Fw_high.ToString(), Ecg.Value.Hw_high.ToString(), isCompatible, Ecg.Value.LogicalUnitIndex));
                    });
                    
                }
            }
            SearchOngoing = false;
        }

        /// <summary>
        /// Joins the selected addresses with commas in list order. For example, entries 3, 9 and 12
        /// with 3 and 12 selected give "3,12". No selection gives an empty string, which
        /// DaliShortAddressVM takes as "keep the current text".
        /// </summary>
        public string GetSelectedEcgs()
        {
            string result = string.Empty;
            foreach (DaliAddressEntry entry in this.FoundDaliEcgs)
            {
                if (entry.IsSelected)
                {
                    if (result.Length > 0)
                    {
                        result += ",";
                    }
                    result += (entry.Address.ToString());
                }
            }
            return result;
        }

        public int GetSelectedEcgsCount()
        {
            int count = 0;
            foreach (DaliAddressEntry entry in FoundDaliEcgs)
            {
                if (entry.IsSelected)
                {
                    count++;
                }
            }
            return count;
        }

        public List<int> GetSelectedEcgsList()
        {
            List<int> SelectedAddresses = new List<int>();
            foreach (DaliAddressEntry entry in this.FoundDaliEcgs)
            {
                if (entry.IsSelected)
                {
                    SelectedAddresses.Add(entry.Address);
                }
            }
            return SelectedAddresses;
        }

        /// <summary>
        /// Toggles the clicked entry. In single-selection mode, selecting it clears every other
        /// entry. Deselecting it, or any click in multi-selection mode, clears the select-all
        /// check.
        /// </summary>
        public void ProcessSingleSelection(DaliAddressEntry selected)
        {
            selected.IsSelected = !selected.IsSelected;
            if (selected.IsSelected && !AllowMultipleSelection)
            {
                foreach (DaliAddressEntry entry in FoundDaliEcgs)
                {
                    if (entry != selected)
                    {
                        entry.IsSelected = false;
                    }
                }
            }
            else
            {
                CheckSelectAll = false;
            }
        }

        /// <summary>
        /// Flips the select-all flag and copies it onto compatible entries only; incompatible
        /// entries keep whatever selection they had.
        /// </summary>
        public void ProcessSelectAll()
        {
            CheckSelectAll = !CheckSelectAll;
            foreach (DaliAddressEntry entry in FoundDaliEcgs)
            {
                if (entry.IsCompatible)
                {
                    entry.IsSelected = CheckSelectAll;
                }
            }
        }

        /// <summary>
        /// Returns every listed address, selected or not.
        /// </summary>
        public List<int> GetFoundEcgsList()
        {
            List<int> FoundAddresses = new List<int>();
            foreach (DaliAddressEntry entry in this.FoundDaliEcgs)
            {
                FoundAddresses.Add(entry.Address);
            }
            return FoundAddresses;
        }

        /// <summary>
        /// Hands the highlighted row to the blink state machine. With no row, -1 ends the current
        /// cycle early with RecallMin and then keeps it idle.
        /// </summary>
        public void UpdateSelection()
        {
            if (SelectedAddress != null)
            {
                BlinkAddress = SelectedAddress.Address;
            }
            else
            {
                BlinkAddress = -1;
            }
        }

        #region BlinkingStateMachine
        /// <summary>
        /// The cycle runs Idle, GoToMax, WaitMax, GoToMin, WaitMin and back to Idle. The Go states
        /// send one command on a single tick, and the Wait states count ticks.
        /// </summary>
        private enum BlinkerStates
        {
            Idle,
            GoToMax,
            WaitMax,
            GoToMin,
            WaitMin
        };

        private Timer BackgroundTimerSM;

        private BlinkerStates BlinkerSmState = BlinkerStates.Idle;
        /// <summary>
        /// Address captured when a cycle starts; comparing it with BlinkAddress lets the Wait
        /// states notice a changed selection.
        /// </summary>
        private byte BlinkerAddressInUse;
        private int BlinkerTimeout;

        /// <summary>
        /// Runs on a thread-pool thread each tick. Trace: RecallMax is sent at tick 0; WaitMax
        /// decrements on ticks 1 to 15, leaves on 16, and RecallMin follows on 17. WaitMin
        /// decrements on ticks 1 to 14 and leaves on 15; Idle restarts on 16 and RecallMax follows
        /// on 17. So with 14, the extra Idle tick makes both halves 17 ticks, about 1.3 s.
        /// </summary>
        private void BackgroundStateMachine(object state)
        {
            switch (BlinkerSmState)
            {
                case BlinkerStates.Idle:
                    if ((BlinkAddress >=0) && CheckUseBlinking)
                    {
                        IsBlinkingIdle = false;
                        BlinkerAddressInUse = (byte)BlinkAddress;
                        BlinkerSmState = BlinkerStates.GoToMax;
                    }
                    else
                    {
                        IsBlinkingIdle = true;
                    }
                    return;
                case BlinkerStates.GoToMax:
                    MagicHw.SendCommand(new DaliActionRecallMax(BlinkerAddressInUse));
                    BlinkerTimeout = 15;
                    BlinkerSmState = BlinkerStates.WaitMax;
                    break;
                case BlinkerStates.WaitMax:
                    // Leaves early when the timeout runs out, the target changes or blinking is
                    // switched off. Every exit still passes GoToMin, so the old device ends at its
                    // minimum level.
                    if ((BlinkerTimeout > 0) && (BlinkerAddressInUse == BlinkAddress) && CheckUseBlinking)
                    {
                        BlinkerTimeout--;
                    }
                    else
                    {
                        BlinkerSmState = BlinkerStates.GoToMin;
                    }
                    return;
                case BlinkerStates.GoToMin:
                    MagicHw.SendCommand(new DaliActionRecallMin(BlinkerAddressInUse));
                    BlinkerSmState = BlinkerStates.WaitMin;
                    BlinkerTimeout = 14;
                    break;
                case BlinkerStates.WaitMin:
                    // Same exit rules as WaitMax; leaving returns to Idle, which sets
                    // IsBlinkingIdle only if no new blink is requested.
                    if ((BlinkerTimeout > 0) && (BlinkerAddressInUse == BlinkAddress) && CheckUseBlinking)
                    {
                        BlinkerTimeout--;
                    }
                    else
                    {
                        BlinkerSmState = BlinkerStates.Idle;
                    }
                    return;
                default:
                    return;
            }
        }

        #endregion

    }
}
