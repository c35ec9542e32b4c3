/*
 * View model behind the settings pane. It keeps bindable state for four tabs (programming,
 * protection, general and label), loads that state from the application settings, writes it back
 * when a tab's save command runs, and turns it into a ProgrammingTaskOption for programming runs.
 * The constructor scans programming interfaces, printers and languages before loading, because the
 * load step searches those lists to restore saved selections. When a luminaire description is
 * passed to SetOptionsFromLuminaire, it is kept in LoadedLuminaireDescription. While it is held,
 * saving the programming or protection tab also writes options into that luminaire's file, unless
 * the luminaire's settings are locked. Closing the pane applies the cloud switch, pushes logging
 * options to ReportViewVM, updates the interface-type flags on GlobalDataVM and lets
 * ProgrammingPaneVM process the new settings.
 */
namespace DalteLio.Views
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using RentaVik.CommonWpf;
    using RentaVik.CommonWpf.Views;
    using LabelPrinting;
    using Languages.Resources;
    using RentaVik.ProgrammingCommon;
    using RentaVik.FamilyProgramming;
    using RentaVik.XmlData;
    using RentaVik.CommonHw;
    using RentaVik.Importers;
    using ProgrammingCommonWpf;
    using OnlineServices;
    using RentaVik.Common;

    /// <summary>
    /// Every setter of the bool, int, string and PrinterEntry properties raises PropertyChanged
    /// with its own name. None of them compares against the old value, so assigning an unchanged
    /// value still notifies bindings and still runs any side effects in the setter.
    /// </summary>
    public class SettingsPaneVM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigned as the last step of the constructor, so other view models reach the most
        /// recently built instance through it. It stays null until a constructor finishes, and it
        /// is set even when the loading steps inside the constructor throw.
        /// </summary>
        public static SettingsPaneVM instance;

        /// <summary>
        /// The null-conditional invoke makes a notification with no subscribers a no-op.
        /// </summary>
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Every command property follows the same pattern: the getter builds the command on first
        /// read, caches it in the backing field and returns the cached instance afterwards. The
        /// setter replaces the cached instance. The EasyCommand wrappers ignore their parameter and
        /// only call a private method of this class.
        /// </summary>
        private ICommand _SettingsTabPressedCommand;

        public ICommand SettingsTabPressedCommand
        {
            get
            {
                if (_SettingsTabPressedCommand == null)
                {
                    // The raw command parameter is handed to SwitchSettingsTab, which checks its
                    // type itself. The second lambda always allows execution, so the tab buttons
                    // are never disabled by this command.
                    _SettingsTabPressedCommand = new EasyCommandObjectParameter(SwitchSettingsTab, o => { return true; });
                }
                return _SettingsTabPressedCommand;
            }
            set
            {
                _SettingsTabPressedCommand = value;
            }
        }

        private ICommand _CloseSettingsCommand;

        public ICommand CloseSettingsCommand
        {
            get
            {
                if (_CloseSettingsCommand == null)
                {
                    // Closing may leave the pane open; see CloseSettingsPane for the key-page
                    // check.
                    _CloseSettingsCommand = new EasyCommand(o => { CloseSettingsPane(); });
                }
                return _CloseSettingsCommand;
            }
            set
            {
                _CloseSettingsCommand = value;
            }
        }

        private ICommand _RefreshInterfacesCommand;

        public ICommand RefreshInterfacesCommand
        {
            get
            {
                if (_RefreshInterfacesCommand == null)
                {
                    // Rescans hardware and reloads saved interfaces, which also resets the
                    // selection to the first entry when any exist.
                    _RefreshInterfacesCommand = new EasyCommand(o => { RefreshProgrammingInterfaces(); });
                }
                return _RefreshInterfacesCommand;
            }
            set
            {
                _RefreshInterfacesCommand = value;
            }
        }

        private ICommand _RenameInterfaceCommand;
        public ICommand RenameInterfaceCommand
        {
            get
            {
                if (_RenameInterfaceCommand == null)
                {
                    _RenameInterfaceCommand = new EasyCommand(o => { RenameSelectedPi(); });
                }
                return _RenameInterfaceCommand;
            }
            set
            {
                _RenameInterfaceCommand = value;
            }
        }

        private ICommand _OpenLabelSpoolDirCommand;
        public ICommand OpenLabelSpoolDirCommand
        {
            get
            {
                if (_OpenLabelSpoolDirCommand == null)
                {
                    _OpenLabelSpoolDirCommand = new EasyCommand(o => { OpenLabelSpoolDirectory(); });
                }
                return _OpenLabelSpoolDirCommand;
            }
            set
            {
                _OpenLabelSpoolDirCommand = value;
            }
        }

        private ICommand _OpenLabelDefinitionFileCommand;
        public ICommand OpenLabelDefinitionFileCommand
        {
            get
            {
                if (_OpenLabelDefinitionFileCommand == null)
                {
                    _OpenLabelDefinitionFileCommand = new EasyCommand(o => { OpenLabelDefinitionFile(); });
                }
                return _OpenLabelDefinitionFileCommand;
            }
            set
            {
                _OpenLabelDefinitionFileCommand = value;
            }
        }

        private ICommand _OpenZebraLabelDefinitionFileCommand;
        public ICommand OpenZebraLabelDefinitionFileCommand
        {
            get
            {
                if (_OpenZebraLabelDefinitionFileCommand == null)
                {
                    _OpenZebraLabelDefinitionFileCommand = new EasyCommand(o => { OpenZebraLabelDefinitionFile(); });
                }
                return _OpenZebraLabelDefinitionFileCommand;
            }
            set
            {
                _OpenZebraLabelDefinitionFileCommand = value;
            }
        }

        private ICommand _SaveOptionsCommand;
        public ICommand SaveOptionsCommand
        {
            get
            {
                if (_SaveOptionsCommand == null)
                {
                    // The parameter names the tab to save, so each tab's save button binds this
                    // same command with a different SettingsPaneViewsEnum value and only that
                    // tab's values are written.
                    _SaveOptionsCommand = new EasyCommandParameter<SettingsPaneViewsEnum>(SaveDefaultsOptions, o => { return true; });
                }
                return _SaveOptionsCommand;
            }
            set
            {
                _SaveOptionsCommand = value;
            }
        }

        private ICommand _LoadOptionsCommand;
        public ICommand LoadOptionsCommand
        {
            get
            {
                if (_LoadOptionsCommand == null)
                {
                    // Reloads only the named tab from stored settings, overwriting any unsaved
                    // edits on that tab.
                    _LoadOptionsCommand = new EasyCommandParameter<SettingsPaneViewsEnum>(p => { LoadDefaultsOptions(p); }, o => { return true; });
                }
                return _LoadOptionsCommand;
            }
            set
            {
                _LoadOptionsCommand = value;
            }
        }
        private ICommand _ResetOptionsCommand;
        public ICommand ResetOptionsCommand
        {
            get
            {
                if (_ResetOptionsCommand == null)
                {
                    // ResetAllOptions asks the user for confirmation before anything is reset.
                    _ResetOptionsCommand = new EasyCommand(o => { ResetAllOptions(); });
                }
                return _ResetOptionsCommand;
            }
            set
            {
                _ResetOptionsCommand = value;
            }
        }

        private ICommand _SelectLogFolderCommand;
        public ICommand SelectLogFolderCommand
        {
            get
            {
                if ( _SelectLogFolderCommand == null )
                {
                    _SelectLogFolderCommand = new EasyCommand(o => { OpenLogsDestinationFolder(); });
                }
                return _SelectLogFolderCommand;
            }
            set
            {
                _SelectLogFolderCommand = value;
            }
        }

        private ICommand _FamilyProgrammingCacheClear;
        public ICommand FamilyProgrammingCacheClear
        {
            get
            {
                if (_FamilyProgrammingCacheClear == null)
                {
                    // Clears the family programming cache and then shows a message to the user.
                    _FamilyProgrammingCacheClear = new EasyCommand(o => { FamilyProgrammingClear(); });
                }
                return _FamilyProgrammingCacheClear;
            }
            set
            {
                _FamilyProgrammingCacheClear = value;
            }
        }

        private ICommand _AddInterfaceButton;
        public ICommand AddInterfaceButton
        {
            get
            {
                if (_AddInterfaceButton == null)
                {
                    // The add and delete commands have matching enable flags in
                    // EnableAddDeleteButtons, which follow the selected interface.
                    _AddInterfaceButton = new EasyCommand(o => { AddNewInterface(); });
                }
                return _AddInterfaceButton;
            }
            set
            {
                _AddInterfaceButton = value;
            }
        }

        private ICommand _AddTcpInterface;
        public ICommand AddTcpInterface
        {
            get
            {
                if (_AddTcpInterface == null)
                {
                    _AddTcpInterface = new EasyCommand(o => { AddNewTcpInterface(); });
                }
                return _AddTcpInterface;
            }
            set
            {
                _AddTcpInterface = value;
            }
        }

        private ICommand _DeleteInterfaceButton;
        public ICommand DeleteInterfaceButton
        {
            get
            {
                if (_DeleteInterfaceButton == null)
                {
                    _DeleteInterfaceButton = new EasyCommand(o => { DeleteInterface(); });
                }
                return _DeleteInterfaceButton;
            }
            set
            {
                _DeleteInterfaceButton = value;
            }
        }

        private ICommand _CmdCheckDisablePowerOn;
        public ICommand CmdCheckDisablePowerOn
        {
            get
            {
                if (_CmdCheckDisablePowerOn == null)
                {
                    // Bound to the power-on-check checkbox; the method reads the checkbox value
                    // that the binding has already set.
                    _CmdCheckDisablePowerOn = new EasyCommand(o => { CommandCheckDisableNfcPowerOn(); });
                }
                return _CmdCheckDisablePowerOn;
            }
            set
            {
                _CmdCheckDisablePowerOn = value;
            }
        }

        private ICommand _AddBtInterface;
        public ICommand AddBtInterface
        {
            get
            {
                if (_AddBtInterface == null)
                {
                    _AddBtInterface = new EasyCommand(o => { AddBtInterfaceAction(); });
                }
                return _AddBtInterface;
            }
            set
            {
                _AddBtInterface = value;
            }
        }

        private ICommand _RefreshPrintersListCmd;
        public ICommand RefreshPrintersListCmd
        {
            get
            {
                if (_RefreshPrintersListCmd == null)
                {
                    _RefreshPrintersListCmd = new EasyCommand(o => { RefreshPrinterList(); });
                }
                return _RefreshPrintersListCmd;
            }
            set
            {
                _RefreshPrintersListCmd = value;
            }
        }

        /// <summary>
        /// Set to true only by ShowSettingsPane and set to false only at the end of a
        /// CloseSettingsPane call that passes the key-page check.
        /// </summary>
        private bool _IsSettingsPaneVisible;

        public bool IsSettingsPaneVisible
        {
            get
            {
                return _IsSettingsPaneVisible;
            }
            set
            {
                _IsSettingsPaneVisible = value;
                OnPropertyChanged("IsSettingsPaneVisible");
            }
        }
        /// <summary>
        /// Mirrors LockSettings of the last luminaire passed to SetOptionsFromLuminaire; the tab
        /// loads never change it.
        /// </summary>
        private bool _AreSettingsLocked;
        public bool AreSettingsLocked
        {
            get
            {
                return _AreSettingsLocked;
            }
            set
            {
                _AreSettingsLocked = value;
                OnPropertyChanged("AreSettingsLocked");
            }
        }

        #region TabProgramming
        /// <summary>
        /// Created on the first refresh and reused afterwards (cleared and refilled), so a view
        /// bound to it keeps the same collection instance. Scanned interfaces come first, then
        /// saved ones.
        /// </summary>
        public ObservableCollection<ProgrammingInterfaceBase> ProgrammingInterfacesList { get; private set; }

        /// <summary>
        /// Must be -1 or a valid index into ProgrammingInterfacesList.
        /// CheckSelectedProgrammedInterface indexes the list with no upper-bound check.
        /// </summary>
        private int _ProgrammingInterfaceSelectedIndex;
        public int ProgrammingInterfaceSelectedIndex
        {
            get
            {
                return _ProgrammingInterfaceSelectedIndex;
            }
            set
            {
                _ProgrammingInterfaceSelectedIndex = value;
                // Runs before the notification so that button enable flags, NFC option visibility
                // and antenna combo visibility are already updated when bindings react to the new
                // index.
                CheckSelectedProgrammedInterface();
                OnPropertyChanged("ProgrammingInterfaceSelectedIndex");
            }
        }

        /// <summary>
        /// Passed as VerifyProgramming in GetSelectedOptions and written as VerifyParameters into
        /// luminaire options.
        /// </summary>
        private bool _CheckVerifyAfterProgramming;
        public bool CheckVerifyAfterProgramming
        {
            get
            {
                return _CheckVerifyAfterProgramming;
            }
            set
            {
                _CheckVerifyAfterProgramming = value;
                OnPropertyChanged("CheckVerifyAfterProgramming");
            }
        }

        /// <summary>
        /// Inverted when exchanged with luminaire data: a checked box becomes FamilyProgramming
        /// false in the luminaire options, and FamilyProgramming true in metadata clears the box.
        /// </summary>
        private bool _CheckDisableFamilyProgramming;
        public bool CheckDisableFamilyProgramming
        {
            get
            {
                return _CheckDisableFamilyProgramming;
            }
            set
            {
                _CheckDisableFamilyProgramming = value;
                OnPropertyChanged("CheckDisableFamilyProgramming");
            }
        }

        /// <summary>
        /// True only while a DaliMagicInterface entry is selected.
        /// </summary>
        private bool _EnableRenameButton;
        public bool EnableRenameButton
        {
            get
            {
                return _EnableRenameButton;
            }
            set
            {
                _EnableRenameButton = value;
                OnPropertyChanged("EnableRenameButton");
            }
        }

        /// <summary>
        /// True only while the selected interface reports IsSaved, because only saved interfaces
        /// can be removed from the stored list.
        /// </summary>
        private bool _EnableAddDeleteButtons;
        public bool EnableAddDeleteButtons
        {
            get
            {
                return _EnableAddDeleteButtons;
            }
            set
            {
                _EnableAddDeleteButtons = value;
                OnPropertyChanged("EnableAddDeleteButtons");
            }
        }


        /// <summary>
        /// Enables the multiplicity combo; set only by UpdateProgrammingOptionsFromLuminaire from
        /// the luminaire's ECG descriptions.
        /// </summary>
        private bool _IsLuminaireMultipicityEnabled;
        public bool IsLuminaireMultipicityEnabled
        {
            get
            {
                return _IsLuminaireMultipicityEnabled;
            }
            set
            {
                _IsLuminaireMultipicityEnabled = value;
                OnPropertyChanged("IsLuminaireMultipicityEnabled");
            }
        }

        /// <summary>
        /// Value 0 means single programming: GetSelectedOptions and the luminaire saves turn it
        /// into IsEnableSingleProgramming true. Any other value turns it into false.
        /// </summary>
        private int _LuminaireMultiplicityCombo;
        public int LuminaireMultiplicityCombo
        {
            get
            {
                return _LuminaireMultiplicityCombo;
            }
            set
            {
                _LuminaireMultiplicityCombo = value;
                OnPropertyChanged("LuminaireMultiplicityCombo");
            }
        }

        /// <summary>
        /// Turning this on is confirmed by CommandCheckDisableNfcPowerOn, which clears it again
        /// when the user declines.
        /// </summary>
        private bool _CheckDisableNfcPowerOnCheck;
        public bool CheckDisableNfcPowerOnCheck
        {
            get
            {
                return _CheckDisableNfcPowerOnCheck;
            }
            set
            {
                _CheckDisableNfcPowerOnCheck = value;
                OnPropertyChanged("CheckDisableNfcPowerOnCheck");
            }
        }

        /// <summary>
        /// Antenna power combo index for MobileCheck readers. GetSelectedOptions uses the index
        /// itself as the power byte, with a negative index mapped to 0.
        /// </summary>
        public int _AntennaPowerSelectedIndex;
        public int AntennaPowerSelectedIndex
        {
            get
            {
                return _AntennaPowerSelectedIndex;
            }
            set
            {
                _AntennaPowerSelectedIndex = value;
                OnPropertyChanged("AntennaPowerSelectedIndex");
            }
        }

        /// <summary>
        /// Antenna power combo index for MobileCheckPro readers, used the same way as
        /// AntennaPowerSelectedIndex.
        /// </summary>
        private int _AntennaPowerCprSelectedIndex;
        public int AntennaPowerCprSelectedIndex
        {
            get
            {
                return _AntennaPowerCprSelectedIndex;
            }
            set
            {
                _AntennaPowerCprSelectedIndex = value;
                OnPropertyChanged("AntennaPowerCprSelectedIndex");
            }
        }

        /// <summary>
        /// Each of the two per-reader visibility setters recomputes IsAntennaPowerVisible as the OR
        /// of both flags. For example, LR true followed by CPR false leaves the combined flag true.
        /// </summary>
        private bool _IsCprAntennaPowerVisible;
        public bool IsCprAntennaPowerVisible
        {
            get
            {
                return _IsCprAntennaPowerVisible;
            }
            set
            {
                _IsCprAntennaPowerVisible = value;
                OnPropertyChanged("IsCprAntennaPowerVisible");
                IsAntennaPowerVisible = _IsLrAntennaPowerVisible || _IsCprAntennaPowerVisible;
            }
        }

        private bool _IsLrAntennaPowerVisible;
        public bool IsLrAntennaPowerVisible
        {
            get
            {
                return _IsLrAntennaPowerVisible;
            }
            set
            {
                _IsLrAntennaPowerVisible = value;
                OnPropertyChanged("IsLrAntennaPowerVisible");
                IsAntennaPowerVisible = _IsLrAntennaPowerVisible || _IsCprAntennaPowerVisible;
            }
        }

        /// <summary>
        /// Derived from the two per-reader flags above. Any value assigned here directly is
        /// replaced the next time either of those flags is set.
        /// </summary>
        private bool _IsAntennaPowerVisible;
        public bool IsAntennaPowerVisible
        {
            get
            {
                return _IsAntennaPowerVisible;
            }
            set
            {
                _IsAntennaPowerVisible = value;
                OnPropertyChanged("IsAntennaPowerVisible");
            }
        }

        /// <summary>
        /// True only while the selected interface has type NFC; it is cleared when nothing is
        /// selected.
        /// </summary>
        private bool _ShowNfcOptions;
        public bool ShowNfcOptions
        {
            get
            {
                return _ShowNfcOptions;
            }
            set
            {
                _ShowNfcOptions = value;
                OnPropertyChanged("ShowNfcOptions");
            }
        }

        /// <summary>
        /// Restored from and saved to AllowMultipleSnProgramming together with the programming tab.
        /// </summary>
        private bool _AllowMultipleSN;
        public bool AllowMultipleSN
        {
            get
            {
                return _AllowMultipleSN;
            }
            set
            {
                _AllowMultipleSN = value;
                OnPropertyChanged("AllowMultipleSN");
            }
        }
        #endregion

        #region TabProtection

        /// <summary>
        /// The three role checkboxes are kept as a group; every update in this class sets exactly
        /// one of them to true. Loading the protection tab always resets the group to master.
        /// </summary>
        private bool _CheckProgramAsMaster;
        public bool CheckProgramAsMaster
        {
            get
            {
                return _CheckProgramAsMaster;
            }
            set
            {
                _CheckProgramAsMaster = value;
                OnPropertyChanged("CheckProgramAsMaster");
            }
        }

        private bool _CheckProgramAsService;
        public bool CheckProgramAsService
        {
            get
            {
                return _CheckProgramAsService;
            }
            set
            {
                _CheckProgramAsService = value;
                OnPropertyChanged("CheckProgramAsService");
            }
        }

        private bool _CheckProgramAsUser;
        public bool CheckProgramAsUser
        {
            get
            {
                return _CheckProgramAsUser;
            }
            set
            {
                _CheckProgramAsUser = value;
                OnPropertyChanged("CheckProgramAsUser");
            }
        }

        /// <summary>
        /// This flag and CheckDriversAreNotProtected are always set as an opposite pair. This one
        /// becomes UnlockEcg in GetSelectedOptions and controls whether a rework code is marked
        /// selected on protection save.
        /// </summary>
        private bool _CheckDriversAreProtected;
        public bool CheckDriversAreProtected
        {
            get
            {
                return _CheckDriversAreProtected;
            }
            set
            {
                _CheckDriversAreProtected = value;
                OnPropertyChanged("CheckDriversAreProtected");
            }
        }

        private bool _CheckDriversAreNotProtected;
        public bool CheckDriversAreNotProtected
        {
            get
            {
                return _CheckDriversAreNotProtected;
            }
            set
            {
                _CheckDriversAreNotProtected = value;
                OnPropertyChanged("CheckDriversAreNotProtected");
            }
        }

        /// <summary>
        /// When set, GetSelectedUnlockKey returns null instead of a key string. Loading a luminaire
        /// whose rework is selected sets it so that the key text box is not filled.
        /// </summary>
        private bool _CheckUseKeyFromFile;
        public bool CheckUseKeyFromFile
        {
            get
            {
                return _CheckUseKeyFromFile;
            }
            set
            {
                _CheckUseKeyFromFile = value;
                OnPropertyChanged("CheckUseKeyFromFile");
            }
        }

        /// <summary>
        /// Chooses the four-byte master key as the rework code written into the luminaire on
        /// protection save; it is checked before CheckUseOemKey.
        /// </summary>
        private bool _CheckUseMasterKey;
        public bool CheckUseMasterKey
        {
            get
            {
                return _CheckUseMasterKey;
            }
            set
            {
                _CheckUseMasterKey = value;
                OnPropertyChanged("CheckUseMasterKey");
            }
        }

        private bool _CheckUseOemKey;
        public bool CheckUseOemKey
        {
            get
            {
                return _CheckUseOemKey;
            }
            set
            {
                _CheckUseOemKey = value;
                OnPropertyChanged("CheckUseOemKey");
            }
        }

        /// <summary>
        /// Chooses between the four-byte master key and OemKeySetting in GetSelectedUnlockKey. It
        /// starts as true and is changed by the OEM type of a loaded luminaire.
        /// </summary>
        private bool _HasBallastMsk;
        public bool HasBallastMsk
        {
            get
            {
                return _HasBallastMsk;
            }
            set
            {
                _HasBallastMsk = value;
                OnPropertyChanged("HasBallastMsk");
            }
        }

        /// <summary>
        /// Formatted as eight uppercase hex digits for the unlock key sent to programming, but
        /// written as plain decimal into the luminaire's rework code.
        /// </summary>
        private int _OemKeySetting;
        public int OemKeySetting
        {
            get
            {
                return _OemKeySetting;
            }
            set
            {
                _OemKeySetting = value;
                OnPropertyChanged("OemKeySetting");
            }
        }

        /// <summary>
        /// The four bytes are joined in order 0 to 3 by GetMasterKey, with two hex digits each.
        /// Each value should stay within 0 to 255 for the key to be exactly eight characters.
        /// </summary>
        private int _MskKeyByte0;
        public int MskKeyByte0
        {
            get
            {
                return _MskKeyByte0;
            }
            set
            {
                _MskKeyByte0 = value;
                OnPropertyChanged("MskKeyByte0");
            }
        }

        private int _MskKeyByte1;
        public int MskKeyByte1
        {
            get
            {
                return _MskKeyByte1;
            }
            set
            {
                _MskKeyByte1 = value;
                OnPropertyChanged("MskKeyByte1");
            }
        }

        private int _MskKeyByte2;
        public int MskKeyByte2
        {
            get
            {
                return _MskKeyByte2;
            }
            set
            {
                _MskKeyByte2 = value;
                OnPropertyChanged("MskKeyByte2");
            }
        }

        private int _MskKeyByte3;
        public int MskKeyByte3
        {
            get
            {
                return _MskKeyByte3;
            }
            set
            {
                _MskKeyByte3 = value;
                OnPropertyChanged("MskKeyByte3");
            }
        }

        #endregion

        #region TabGeneral
        private bool _CheckProgrammingSoundEnable;
        public bool CheckProgrammingSoundEnable
        {
            get
            {
                return _CheckProgrammingSoundEnable;
            }
            set
            {
                _CheckProgrammingSoundEnable = value;
                OnPropertyChanged("CheckProgrammingSoundEnable");
            }
        }

        private bool _CheckLoggingEnable;
        public bool CheckLoggingEnable
        {
            get
            {
                return _CheckLoggingEnable;
            }
            set
            {
                _CheckLoggingEnable = value;
                OnPropertyChanged("CheckLoggingEnable");
            }
        }

        /// <summary>
        /// Starts with two fixed entries (system language, then English), followed by one entry per
        /// culture found by GetSupportedCultures.
        /// </summary>
        public ObservableCollection<LanguageEntry> AvailableLanguagesList { get; private set; }

        /// <summary>
        /// Index into AvailableLanguagesList. The general-tab save stores the entry's Code, not the
        /// index, so the selection survives changes to list order.
        /// </summary>
        private int _SelectedLanguageIndex;
        public int SelectedLanguageIndex
        {
            get
            {
                return _SelectedLanguageIndex;
            }
            set
            {
                _SelectedLanguageIndex = value;
                OnPropertyChanged("SelectedLanguageIndex");
            }
        }

        private int _FamilyProgrammingCacheLife;
        public int FamilyProgrammingCacheLife
        {
            get
            {
                return _FamilyProgrammingCacheLife;
            }
            set
            {
                _FamilyProgrammingCacheLife = value;
                OnPropertyChanged("FamilyProgrammingCacheLife");
            }
        }

        /// <summary>
        /// Passed with the other logging values to ReportViewVM.UpdateOptions when the pane closes.
        /// </summary>
        private int _LogFilesLife;
        public int LogFilesLife
        {
            get
            {
                return _LogFilesLife;
            }
            set
            {
                _LogFilesLife = value;
                OnPropertyChanged("LogFilesLife");
            }
        }

        /// <summary>
        /// Also stored immediately by OpenLogsDestinationFolder, without waiting for the
        /// general-tab save.
        /// </summary>
        private string _LogFilesLocation;
        public string LogFilesLocation
        {
            get
            {
                return _LogFilesLocation;
            }
            set
            {
                _LogFilesLocation = value;
                OnPropertyChanged("LogFilesLocation");
            }
        }
        private string _LogFileTitle;
        public string LogFileTitle
        {
            get
            {
                return _LogFileTitle;
            }
            set
            {
                _LogFileTitle = value;
                OnPropertyChanged("LogFileTitle");
            }
        }

        //Online use driver cloud
        private bool CheckUseDriverCloudHasChanged;
        /// <summary>
        /// The setter marks the change flag on every assignment, even when the value is the same.
        /// CloseSettingsPane applies the cloud switch only when that flag is set, and
        /// ShowSettingsPane clears it after loading the stored value.
        /// </summary>
        private bool _CheckUseDriverCloud;
        public bool CheckUseDriverCloud
        {
            get
            {
                return _CheckUseDriverCloud;
            }
            set
            {
                _CheckUseDriverCloud = value;
                CheckUseDriverCloudHasChanged = true;
                OnPropertyChanged("CheckUseDriverCloud");
            }
        }
        private bool _CheckUpdatesAtStartup;
        public bool CheckUpdatesAtStartup
        {
            get
            {
                return _CheckUpdatesAtStartup;
            }
            set
            {
                _CheckUpdatesAtStartup = value;
                OnPropertyChanged("CheckUpdatesAtStartup");
            }
        }
        #endregion

        #region TabLabel
        private bool _CheckLabelGenerationEnabled;

        public bool CheckLabelGenerationEnabled
        {
            get
            {
                return _CheckLabelGenerationEnabled;
            }
            set
            {
                _CheckLabelGenerationEnabled = value;
                OnPropertyChanged("CheckLabelGenerationEnabled");
            }
        }

        /// <summary>
        /// Validated on save only when UseZebra is false: it must be non-empty, must exist and must
        /// pass Utils.HasAccess.
        /// </summary>
        private string _LabelGenerationSpoolingPath;
        public string LabelGenerationSpoolingPath
        {
            get
            {
                return _LabelGenerationSpoolingPath;
            }
            set
            {
                _LabelGenerationSpoolingPath = value;
                OnPropertyChanged("LabelGenerationSpoolingPath");
            }
        }

        private string _LabelGenerationDefinitionFile;
        public string LabelGenerationDefinitionFile
        {
            get
            {
                return _LabelGenerationDefinitionFile;
            }
            set
            {
                _LabelGenerationDefinitionFile = value;
                OnPropertyChanged("LabelGenerationDefinitionFile");
            }
        }

        /// <summary>
        /// Returned by GetLabelDefinitionFile while UseZebra is true; LabelGenerationDefinitionFile
        /// is returned otherwise.
        /// </summary>
        private string _LabelGenerationZebraDefinitionFile;
        public string LabelGenerationZebraDefinitionFile
        {
            get
            {
                return _LabelGenerationZebraDefinitionFile;
            }
            set
            {
                _LabelGenerationZebraDefinitionFile = value;
                OnPropertyChanged("LabelGenerationZebraDefinitionFile");
            }
        }

        /// <summary>
        /// Rebuilt in place by RefreshPrinterList from Zebra.GetAllPrinters; the label-tab load
        /// searches it by printer name.
        /// </summary>
        public ObservableCollection<PrinterEntry> AvailablePrintersList { get; private set; }

        /// <summary>
        /// The label-tab load sets UseZebra and UseCsvLabel as opposites. Only UseZebra is saved,
        /// and only UseZebra is read by GetPrinterType and GetLabelDefinitionFile.
        /// </summary>
        private bool _UseZebra;
        public bool UseZebra
        {
            get
            {
                return _UseZebra;
            }
            set
            {
                _UseZebra = value;
                OnPropertyChanged("UseZebra");
            }
        }

        private bool _UseCsvLabel;
        public bool UseCsvLabel
        {
            get
            {
                return _UseCsvLabel;
            }
            set
            {
                _UseCsvLabel = value;
                OnPropertyChanged("UseCsvLabel");
            }
        }

        /// <summary>
        /// The load step sets this index by printer name, while the save step and
        /// GetSelectedPrinter read SelectedPrinter. This class does not link the two; the view's
        /// bindings are what connect them.
        /// </summary>
        private int _SelectedPrinterIndex;
        public int SelectedPrinterIndex
        {
            get
            {
                return _SelectedPrinterIndex;
            }
            set
            {
                _SelectedPrinterIndex = value;
                OnPropertyChanged("SelectedPrinterIndex");
            }
        }
        private PrinterEntry _SelectedPrinter;
        public PrinterEntry SelectedPrinter
        {
            get
            {
                return _SelectedPrinter;
            }
            set
            {
                _SelectedPrinter = value;
                OnPropertyChanged("SelectedPrinter");
            }
        }
        #endregion

        #region TabViewsLogicVariables
        /// <summary>
        /// Each save sets the matching flag to true and then straight back to false, raising two
        /// notifications in a row so a bound view sees the transition.
        /// </summary>
        private bool _OptionProgrammingSavedVisible;
        public bool OptionProgrammingSavedVisible
        {
            get
            {
                return _OptionProgrammingSavedVisible;
            }
            set
            {
                _OptionProgrammingSavedVisible = value;
                OnPropertyChanged("OptionProgrammingSavedVisible");
            }
        }

        private bool _OptionProtectionSavedVisible;
        public bool OptionProtectionSavedVisible
        {
            get
            {
                return _OptionProtectionSavedVisible;
            }
            set
            {
                _OptionProtectionSavedVisible = value;
                OnPropertyChanged("OptionProtectionSavedVisible");
            }
        }

        private bool _OptionGeneralSavedVisible;
        public bool OptionGeneralSavedVisible
        {
            get
            {
                return _OptionGeneralSavedVisible;
            }
            set
            {
                _OptionGeneralSavedVisible = value;
                OnPropertyChanged("OptionGeneralSavedVisible");
            }
        }

        private bool _OptionLabelSavedVisible;
        public bool OptionLabelSavedVisible
        {
            get
            {
                return _OptionLabelSavedVisible;
            }
            set
            {
                _OptionLabelSavedVisible = value;
                OnPropertyChanged("OptionLabelSavedVisible");
            }
        }

        /// <summary>
        /// SwitchView keeps exactly one of these four flags true for the four known tab values.
        /// </summary>
        private bool _IsProgrammingSettingsViewVisible;
        public bool IsProgrammingSettingsViewVisible
        {
            get
            {
                return _IsProgrammingSettingsViewVisible;
            }
            set
            {
                _IsProgrammingSettingsViewVisible = value;
                OnPropertyChanged("IsProgrammingSettingsViewVisible");
            }
        }

        private bool _IsProtectionSettingsViewVisible;
        public bool IsProtectionSettingsViewVisible
        {
            get
            {
                return _IsProtectionSettingsViewVisible;
            }
            set
            {
                _IsProtectionSettingsViewVisible = value;
                OnPropertyChanged("IsProtectionSettingsViewVisible");
            }
        }

        private bool _IsGeneralSettingsViewVisible;
        public bool IsGeneralSettingsViewVisible
        {
            get
            {
                return _IsGeneralSettingsViewVisible;
            }
            set
            {
                _IsGeneralSettingsViewVisible = value;
                OnPropertyChanged("IsGeneralSettingsViewVisible");
            }
        }

        private bool _IsLabelSettingsViewVisible;
        public bool IsLabelSettingsViewVisible
        {
            get
            {
                return _IsLabelSettingsViewVisible;
            }
            set
            {
                _IsLabelSettingsViewVisible = value;
                OnPropertyChanged("IsLabelSettingsViewVisible");
            }
        }
        #endregion

        /// <summary>
        /// Label for the unlock key field; set to the master-key text by the constructor and
        /// changed by SetProgrammingRole.
        /// </summary>
        private string _UnlockKeyName;
        public string UnlockKeyName
        {
            get
            {
                return _UnlockKeyName;
            }
            set
            {
                _UnlockKeyName = value;
                OnPropertyChanged("UnlockKeyName");
            }
        }

        /// <summary>
        /// Cleared for the User role and for the default or eGoUserMaster case in
        /// SetProgrammingRole; set for the other roles.
        /// </summary>
        private bool _IsKeySelectionPossible;
        public bool IsKeySelectionPossible
        {
            get
            {
                return _IsKeySelectionPossible;
            }
            set
            {
                _IsKeySelectionPossible = value;
                OnPropertyChanged("IsKeySelectionPossible");
            }
        }

        /// <summary>
        /// Null when no luminaire file is loaded. It is set by SetOptionsFromLuminaire and cleared
        /// by CloseCurrentFileSettings. While it is set and not locked, tab loads pull options from
        /// it and the programming and protection saves write options back into its file.
        /// </summary>
        LuminaireDescriptionData LoadedLuminaireDescription;


        /// <summary>
        /// Evaluated on every read, so bindings always see the current shared instance.
        /// </summary>
        public SettingsPaneSharedVM SharedSettingsVM => SettingsPaneSharedVM.instance;


        /// <summary>
        /// The order matters: the interface, printer and language lists are built before
        /// LoadDefaultsOptions, because each load searches those lists to restore a saved selection
        /// by type and ID, by name or by language code.
        /// </summary>
        public SettingsPaneVM()
        {
            try
            {
                // Sets starting values first; the tab loads that follow override any of them that
                // have stored values.
                InitializeVariables();
                DetectAvailableLanguages();
                RefreshProgrammingInterfaces();
                RefreshPrinterList();
                LoadDefaultsOptions(SettingsPaneViewsEnum.ProgrammingView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.ProtectionView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.GeneralView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.LabelView);
                // Runs after the programming-tab load because that load may move the selection to
                // the saved interface, and GlobalDataVM must reflect the final selection.
                UpdateProgrammingInterfaceStatus();

                UnlockKeyName = LangStrings.tMasterKey;

                CloudConfiguration config = TunerCloud.Configuration;
                // Going through the property also sets CheckUseDriverCloudHasChanged;
                // ShowSettingsPane clears that flag before the user can change anything.
                CheckUseDriverCloud = config.CloudEnabled;
            }
            catch
            {
                //Handle previous version of setting
            }
            // These three steps sit outside the try block, so the programming tab is shown, no
            // luminaire is held and instance is published even when a loading step throws.
            SwitchView(SettingsPaneViewsEnum.ProgrammingView);
            LoadedLuminaireDescription = null;
            instance = this;
        }

        /// <summary>
        /// Starting state before stored settings are applied. The protection-tab load sets the
        /// master role again, and HasBallastMsk stays true until a luminaire with OEM type 0 or 1
        /// is loaded.
        /// </summary>
        private void InitializeVariables()
        {
            CheckProgramAsMaster = true;
            CheckDriversAreNotProtected = true;
            SelectedLanguageIndex = 0;
            AntennaPowerSelectedIndex = 0;
            HasBallastMsk = true;
        }

        /// <summary>
        /// Pushes the general-tab logging values (enable flag, folder, title and retention) to
        /// ReportViewVM.instance, which must already exist. It is called from CloseSettingsPane.
        /// </summary>
        public void InitializeSettings()
        {
            ReportViewVM.instance.UpdateOptions(CheckLoggingEnable, LogFilesLocation, LogFileTitle, LogFilesLife, ReportViewTypeEnum.EasyReport);
         }

        /// <summary>
        /// Shows one tab by making exactly one visibility flag true. A value outside the four known
        /// tabs leaves all flags as they were.
        /// </summary>
        private void SwitchView(SettingsPaneViewsEnum mode)
        {
            switch (mode)
            {
                case SettingsPaneViewsEnum.ProgrammingView:
                    IsProgrammingSettingsViewVisible = true;
                    IsProtectionSettingsViewVisible = false;
                    IsGeneralSettingsViewVisible = false;
                    IsLabelSettingsViewVisible = false;
                    break;
                case SettingsPaneViewsEnum.ProtectionView:
                    IsProgrammingSettingsViewVisible = false;
                    IsProtectionSettingsViewVisible = true;
                    IsGeneralSettingsViewVisible = false;
                    IsLabelSettingsViewVisible = false;
                    break;
                case SettingsPaneViewsEnum.GeneralView:
                    IsProgrammingSettingsViewVisible = false;
                    IsProtectionSettingsViewVisible = false;
                    IsGeneralSettingsViewVisible = true;
                    IsLabelSettingsViewVisible = false;
                    break;
                case SettingsPaneViewsEnum.LabelView:
                    IsProgrammingSettingsViewVisible = false;
                    IsProtectionSettingsViewVisible = false;
                    IsGeneralSettingsViewVisible = false;
                    IsLabelSettingsViewVisible = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Acts only when the boxed parameter is exactly a SettingsPaneViewsEnum; any other
        /// parameter type is ignored.
        /// </summary>
        private void SwitchSettingsTab(object tab)
        {
            if (tab.GetType() == typeof(SettingsPaneViewsEnum))
                SwitchView((SettingsPaneViewsEnum)tab);
        }

        /// <summary>
        /// Maps the type of the selected interface to GlobalDataVM's flags, so at most one of the
        /// DALI, NFC and OTP flags is true. For DALI, the extended-DALI flag comes from
        /// IsSelectiveReadingPossible, which requires every DALI-typed entry to be a
        /// ProgrammingInterfaceDaliBase. With no selection, or any other type, all four flags are
        /// cleared.
        /// </summary>
        private void UpdateProgrammingInterfaceStatus()
        {
            ProgrammingInterfaceType? type = GetSelectedProgrammingInterface()?.Type;
            // Each known case returns, so the clearing block below only runs for a null type or an
            // unlisted type.
            if (type != null) switch (type)
                {
                    case ProgrammingInterfaceType.DALI:
                        GlobalDataVM.instance.IsProgrammingInterfaceDali = true;
                        GlobalDataVM.instance.IsProgrammingInterfaceNfc = false;
                        GlobalDataVM.instance.IsProgrammingInterfaceOtp = false;
                        GlobalDataVM.instance.IsExtendedDaliAvailable = ((ProgrammingInterfaceDaliBase)GetSelectedProgrammingInterface()).IsSelectiveReadingPossible;
                        return;
                    case ProgrammingInterfaceType.NFC:
                        GlobalDataVM.instance.IsProgrammingInterfaceDali = false;
                        GlobalDataVM.instance.IsProgrammingInterfaceNfc = true;
                        GlobalDataVM.instance.IsProgrammingInterfaceOtp = false;
                        GlobalDataVM.instance.IsExtendedDaliAvailable = false;
                        return;
                    case ProgrammingInterfaceType.OTP:
                        GlobalDataVM.instance.IsProgrammingInterfaceDali = false;
                        GlobalDataVM.instance.IsProgrammingInterfaceNfc = false;
                        GlobalDataVM.instance.IsProgrammingInterfaceOtp = true;
                        GlobalDataVM.instance.IsExtendedDaliAvailable = false;
                        return;
                    default:
                        break;
                }
            GlobalDataVM.instance.IsProgrammingInterfaceDali = false;
            GlobalDataVM.instance.IsProgrammingInterfaceNfc = false;
            GlobalDataVM.instance.IsProgrammingInterfaceOtp = false;
            GlobalDataVM.instance.IsExtendedDaliAvailable = false;
        }

        /// <summary>
        /// Reads the current cloud configuration, changes only CloudEnabled and writes it back, so
        /// other configuration fields are kept. It only stores the value; enabling or disabling the
        /// connection happens in CloseSettingsPane.
        /// </summary>
        private void SaveUseDriverCloudSetting()
        {
            CloudConfiguration config = TunerCloud.Configuration;
            config.CloudEnabled = CheckUseDriverCloud;
            TunerCloud.WriteConfiguration(config);
        }

        /// <summary>
        /// Closes the pane and applies the settings, but only when the key page reports no errors.
        /// </summary>
        private void CloseSettingsPane()
        {
            // On key-page errors, the protection tab is shown and the pane stays open with nothing
            // applied, so the user must correct the key first.
            if (SettingsPane.instance.hasKeyPageErrors())
            {
                SwitchView(SettingsPaneViewsEnum.ProtectionView);
            }
            else
            {
                // The cloud switch is applied only when the checkbox was assigned since the pane
                // was opened.
                if (CheckUseDriverCloudHasChanged)
                {
                    //Process the new online value
                    if (CheckUseDriverCloud)
                    {
                        TunerCloud.SetCloudEnable(true);
                        TunerCloud.StartDriverCloudConnection();
                        // The current luminaire configuration is uploaded only when the
                        // programming view is showing and a configuration is loaded.
                        if (MainWindowVM.Instance.IsProgrammingViewVisible && ProgrammingPaneVM.instance.LuminaireConfiguration != null)
                        {
                            TunerCloud.UploadProgrammingData(ProgrammingPaneVM.instance.LuminaireConfiguration);
                        }
                    }
                    else
                        TunerCloud.SetCloudEnable(false);

                    // Cleared so that closing again without touching the checkbox does not apply
                    // the switch a second time.
                    CheckUseDriverCloudHasChanged = false;
                }

                // Logging options go to the report view first, then the interface flags are
                // updated, then ProgrammingPaneVM processes the new settings, and finally the pane
                // is hidden.
                InitializeSettings();
                UpdateProgrammingInterfaceStatus();
                ProgrammingPaneVM.instance.ProcessNewSettings();
                IsSettingsPaneVisible = false;
            }
        }

        /// <summary>
        /// Always opens on the programming tab. It reloads the cloud flag from the stored
        /// configuration, which discards a toggle made while the pane was last open.
        /// </summary>
        public void ShowSettingsPane()
        {
            // retrieve saved drivercloud configuration
            CloudConfiguration config = TunerCloud.Configuration;
            SwitchView(SettingsPaneViewsEnum.ProgrammingView);
            IsSettingsPaneVisible = true;
            CheckUseDriverCloud = config.CloudEnabled;
            // Must come after the CheckUseDriverCloud assignment, because that setter marks the
            // flag as changed.
            CheckUseDriverCloudHasChanged = false;
        }

        private void RefreshProgrammingInterfaces()
        {
            // Live interfaces from the scan come first; saved interfaces are appended after them.
            List<ProgrammingInterfaceBase> newInterfaces = InterfacesScan.scanEverything(InterfaceScanType.ScanTypeScanRealInterfaces);

            // The collection is created once and then cleared and refilled, so existing bindings
            // keep working.
            if (ProgrammingInterfacesList == null)
                ProgrammingInterfacesList = new ObservableCollection<ProgrammingInterfaceBase>();
            else
                ProgrammingInterfacesList.Clear();

            newInterfaces.AddRange(ProgrammingInterfaceCommonUtils.LoadSavedInterface(InterfaceScanType.ScanTypeScanInterfaceSaved));
            ProgrammingCommonWpfPiUtil.UpdatePiImages(newInterfaces); // Apply images.
            newInterfaces.ForEach(x => ProgrammingInterfacesList.Add(x));

            // Setting index 0 runs CheckSelectedProgrammedInterface through the setter. When the
            // list is empty, the index keeps its previous value, and
            // GetSelectedProgrammingInterface's range check then returns null.
            if (ProgrammingInterfacesList.Count > 0)
            {
                ProgrammingInterfaceSelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the printer list in place; the selected printer index is not changed here.
        /// </summary>
        private void RefreshPrinterList()
        {
            if (AvailablePrintersList == null)
            {
                AvailablePrintersList = new ObservableCollection<PrinterEntry>();
            }
            AvailablePrintersList.Clear();
            Zebra.GetAllPrinters().ForEach(x => AvailablePrintersList.Add(x));
        }

        /// <summary>
        /// Updates the enable and visibility flags for the current selection. It requires the index
        /// to be -1 or within the list.
        /// </summary>
        private void CheckSelectedProgrammedInterface()
        {
            // A negative index means nothing is selected, so every per-interface option and button
            // is turned off.
            if (ProgrammingInterfaceSelectedIndex < 0)
            {
                IsCprAntennaPowerVisible = false;
                IsLrAntennaPowerVisible = false;
                ShowNfcOptions = false;
                EnableRenameButton = false;
                EnableAddDeleteButtons = false;
            }
            else
            { // Has at least one valid interface selected
                // Only saved interfaces can be deleted (DeleteInterface matches them by SaveId),
                // so add and delete are enabled together with IsSaved.
                EnableAddDeleteButtons = ProgrammingInterfacesList[ProgrammingInterfaceSelectedIndex].IsSaved;

                // Renaming is offered only for DaliMagicInterface entries, which RenameSelectedPi
                // relies on when it casts the selection.
                if (ProgrammingInterfacesList[ProgrammingInterfaceSelectedIndex] is DaliMagicInterface)
                    EnableRenameButton = true;
                else
                    EnableRenameButton = false;

                if (ProgrammingInterfacesList[ProgrammingInterfaceSelectedIndex].Type == ProgrammingInterfaceType.NFC)
                {
                    ShowNfcOptions = true;
                    // Every NFC-typed entry must be an NfcSelretecInterface for this cast to hold.
                    // MobileCheck shows the LR power combo and MobileCheckPro shows the CPR one.
                    // Other reader types show neither, so GetSelectedOptions sends power 0.
                    switch (((NfcSelretecInterface)ProgrammingInterfacesList[ProgrammingInterfaceSelectedIndex]).ReaderType)
                    {
                        case PiTypes.MobileCheck:
                            IsCprAntennaPowerVisible = false;
                            IsLrAntennaPowerVisible = true;
                            break;
                        case PiTypes.MobileCheckPro:
                            IsCprAntennaPowerVisible = true;
                            IsLrAntennaPowerVisible = false;
                            break;
                        default:
                            IsCprAntennaPowerVisible = false;
                            IsLrAntennaPowerVisible = false;
                            break;
                    }
                }
                else // Signal that this is not a NFC interface
                { // Close the Antenna Power combo box
                    // The antenna power visibility flags are left as they were for non-NFC
                    // interfaces; only the NFC options group is hidden.
                    ShowNfcOptions = false;
                }

            }
        }

        /// <summary>
        /// Returns every culture whose name matches a subfolder of the application base directory.
        /// For example, a "de" folder next to the executable makes German available. The invariant
        /// culture has an empty name, so its path is the base directory itself, which exists; this
        /// is why it is included.
        /// </summary>
        private IEnumerable<System.Globalization.CultureInfo> GetSupportedCultures()
        {
            var cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);
            // The base directory is passed through UriBuilder and unescaped to get a plain
            // file-system path before taking its directory.
            var exeLocation = Path.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(AppContext.BaseDirectory).Path));
            return cultures.Where(cultInfo => Directory.Exists(Path.Combine(exeLocation, cultInfo.Name)));
        }

        /// <summary>
        /// Rebuilds the language list in place and resets the selection to the first entry.
        /// </summary>
        private void DetectAvailableLanguages()
        {
            if (AvailableLanguagesList != null)
            {
                AvailableLanguagesList.Clear();
            }
            else
            {
                AvailableLanguagesList = new ObservableCollection<LanguageEntry>();
            }
            // The two fixed entries come first, so index 0 is always the system-language entry and
            // acts as the fallback when a stored code is not found.
            AvailableLanguagesList.Add(new LanguageEntry("Use system language", "--"));
            AvailableLanguagesList.Add(new LanguageEntry("English", "en"));
            foreach (System.Globalization.CultureInfo info in GetSupportedCultures())
            {
                // Drops the invariant culture, whose two-letter name is "iv" and which
                // GetSupportedCultures returns because its empty name maps to the base directory.
                if ( !info.TwoLetterISOLanguageName.Contains("iv"))
                    AvailableLanguagesList.Add(new LanguageEntry(info.NativeName, info.Name));
            }
            SelectedLanguageIndex = 0;
        }

        /// <summary>
        /// Returns eGoUserMaster no matter which role checkbox is set.
        /// </summary>
        public ProgrammingRoleEnum GetSelectedProgrammingRole()
        {
            return ProgrammingRoleEnum.eGoUserMaster;
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits. For example, bytes 1, 171, 16 and 255 give
        /// "01ab10ff". A value above 255 would add a third digit and change the key length.
        /// </summary>
        string GetMasterKey() => MskKeyByte0.ToString("x2") + MskKeyByte1.ToString("x2") + MskKeyByte2.ToString("x2") + MskKeyByte3.ToString("x2");

        /// <summary>
        /// Returns null when the key comes from the file. Otherwise it returns the master key when
        /// HasBallastMsk is set, or OemKeySetting as eight uppercase hex digits (48879 becomes
        /// "0000BEEF").
        /// </summary>
        string GetSelectedUnlockKey()
        {
            if (CheckUseKeyFromFile)
                return null;
            else
            {
                if (HasBallastMsk)
                    return GetMasterKey();
                else
                    return OemKeySetting.ToString("X8");
            }
        }

        /// <summary>
        /// Stores the chosen file only when the dialog returns OK. A path that does not exist is
        /// replaced by an empty string, which the label-tab save accepts because it only checks
        /// non-empty paths.
        /// </summary>
        private void OpenLabelDefinitionFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Label definition (*.lbl)|*.lbl|All Files (*.*)|*.*";
            dlg.Multiselect = false;

            // Launch OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                LabelGenerationDefinitionFile = dlg.FileName;
                if (!File.Exists(dlg.FileName))
                    LabelGenerationDefinitionFile = "";
            }
        }

        /// <summary>
        /// A .prn path is stored only when the chosen file exists.
        /// </summary>
        private void OpenZebraLabelDefinitionFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Prn Label definition (*.prn)|*.prn|All Files (*.*)|*.*";
            dlg.Multiselect = false;

            // Launch OpenFileDialog by calling ShowDialog method
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                if (File.Exists(dlg.FileName))
                    LabelGenerationZebraDefinitionFile = dlg.FileName;
                else
                    LabelGenerationDefinitionFile = "";
            }
        }

        /// <summary>
        /// Keeps the previous spool path when the user cancels or when Utils.HasAccess rejects the
        /// chosen folder. In the second case an error message is shown.
        /// </summary>
        private void OpenLabelSpoolDirectory()
        {
            using (var dialogFolderBrowser = new System.Windows.Forms.FolderBrowserDialog())
            {

                if (dialogFolderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (!RentaVik.Common.Utils.HasAccess(new DirectoryInfo(dialogFolderBrowser.SelectedPath)))
                    {
                        System.Windows.Forms.MessageBox.Show(LangStrings.dSpoolingFolderNoPermissionErr);
                        return;
                    }
                    LabelGenerationSpoolingPath = dialogFolderBrowser.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Unlike the other fields, the log folder is written to settings and saved as soon as it
        /// is chosen. The report file is then restarted so that new log output goes to the new
        /// folder.
        /// </summary>
        private void OpenLogsDestinationFolder()
        {
            using (var dialogFolderBrowser = new System.Windows.Forms.FolderBrowserDialog())
            {

                if (dialogFolderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    LogFilesLocation = dialogFolderBrowser.SelectedPath;
                    Properties.Settings.Default.LogFileLocation = LogFilesLocation;
                    Properties.Settings.Default.Save();
                    ReportViewVM.instance.RestartReportFile();
                }
            }
        }

        /// <summary>
        /// Returns null when the list is empty or the index is out of range. For example, index -1,
        /// or index 3 with three entries, gives null.
        /// </summary>
        public ProgrammingInterfaceBase GetSelectedProgrammingInterface()
        {
            return (ProgrammingInterfacesList.Count <= 0 || ProgrammingInterfaceSelectedIndex < 0 || ProgrammingInterfaceSelectedIndex >= ProgrammingInterfacesList.Count) ? null : ProgrammingInterfacesList[ProgrammingInterfaceSelectedIndex];
        }


        /// <summary>
        /// Get the programmation options selected by the user
        /// </summary>
        /// <returns></returns>
        public ProgrammingTaskOption GetSelectedOptions()
        {
            // SelectedPI may be null when no interface is selected. UseThread is always true.
            ProgrammingTaskOption po = new ProgrammingTaskOption
            {
                SelectedPI = GetSelectedProgrammingInterface(),
                FamilyProgrammingDisabled = CheckDisableFamilyProgramming,
                VerifyProgramming = CheckVerifyAfterProgramming,
                UseThread = true
            };
            //Antenna Power is supported by MobileCheck but stopping the reader top early could mess up the 2 step family programming when using a MobileCheckPro while scanning other luminaire afterwards
            if (IsCprAntennaPowerVisible)
                po.AntennaPower = (byte)(AntennaPowerCprSelectedIndex < 0 ? 0 : AntennaPowerCprSelectedIndex);
            else if (IsLrAntennaPowerVisible)
                po.AntennaPower = (byte)(AntennaPowerSelectedIndex < 0 ? 0 : AntennaPowerSelectedIndex);
            else
                po.AntennaPower = 0; // Keep current antenna power level
            // UnlockEcg follows the protected-drivers choice, and the key string comes from
            // GetSelectedUnlockKey, so it is null when the key is to be read from the file.
            po.UnlockEcg = CheckDriversAreProtected;
            po.UnlockKey = GetSelectedUnlockKey();
            // A combo value of 0 means single programming; any other value means multiple.
            po.IsEnableSingleProgramming = LuminaireMultiplicityCombo == 0;
            po.DisablePowerOnCheck = CheckDisableNfcPowerOnCheck;
            return po;
        }

        /// <summary>
        /// Each case writes only its own tab's values and then calls
        /// Properties.Settings.Default.Save. The label case can return early without storing
        /// anything.
        /// </summary>
        private void SaveDefaultsOptions(SettingsPaneViewsEnum tab)
        {

            switch (tab)
            {
                case SettingsPaneViewsEnum.ProgrammingView:
                    // With no selection, the NONE type and an empty ID are stored in place of a
                    // real interface.
                    if (GetSelectedProgrammingInterface() != null)
                    {
                        Properties.Settings.Default.OptionsPiType = (int)GetSelectedProgrammingInterface().Type;
                        Properties.Settings.Default.OptionsPiID = GetSelectedProgrammingInterface().ID;
                    }
                    else
                    {
                        Properties.Settings.Default.OptionsPiType = (int)ProgrammingInterfaceType.NONE;
                        Properties.Settings.Default.OptionsPiID = "";
                    }
                    Properties.Settings.Default.OptionsAntennaPower = AntennaPowerSelectedIndex;
                    Properties.Settings.Default.OptionsAntennaPowerCpr = AntennaPowerCprSelectedIndex;
                    Properties.Settings.Default.OptionsDisablePowerOnCheck = CheckDisableNfcPowerOnCheck;
                    Properties.Settings.Default.AllowMultipleSnProgramming = AllowMultipleSN;
                    Properties.Settings.Default.Save();
                    // The pair of assignments raises a true-then-false notification for the
                    // "saved" indicator.
                    OptionProgrammingSavedVisible = true;
                    OptionProgrammingSavedVisible = false;

                    //If the luminaire struct has been populated update the settings sections
                    if (LoadedLuminaireDescription != null && ! LoadedLuminaireDescription.MetaData.LockSettings)
                    {
                        // The rework data is copied from the loaded luminaire's metadata, so
                        // saving the programming tab keeps the protection settings already in the
                        // file. LockSettings is written as false.
                        ProgramOptions options = new ProgramOptions();
                        options.Rework = new ReworkData(LoadedLuminaireDescription.MetaData?.Rework);
                        options.FamilyProgramming = !CheckDisableFamilyProgramming;
                        options.VerifyParameters = CheckVerifyAfterProgramming;
                        options.LockSettings = false;
                        options.IsEnableSingleProgramming = LuminaireMultiplicityCombo == 0;

                        LoadedLuminaireDescription.MetaData.SetNewOptions(options);
                        SaveConfigToFile(options);
                    }
                    break;
                case SettingsPaneViewsEnum.GeneralView: // General Parameters
                    SaveUseDriverCloudSetting();
                    // SelectedLanguageIndex must be a valid index into the list. The stored value
                    // is the language code, for example "--" for the system-language entry.
                    Properties.Settings.Default.OptionsLanguage = AvailableLanguagesList[SelectedLanguageIndex].Code;
                    Properties.Settings.Default.LoggingEnabled = CheckLoggingEnable;
                    Properties.Settings.Default.OptionsProgrammingSound = CheckProgrammingSoundEnable;
                    Properties.Settings.Default.FamilyProgrammingCacheLife = FamilyProgrammingCacheLife;
                    Properties.Settings.Default.LogFileLocation = LogFilesLocation;
                    Properties.Settings.Default.LogFileRetention = LogFilesLife;
                    Properties.Settings.Default.LogFileTitle = LogFileTitle;
                    Properties.Settings.Default.CheckUpdatesStartup = CheckUpdatesAtStartup;
                    Properties.Settings.Default.Save();
                    OptionGeneralSavedVisible = true;
                    OptionGeneralSavedVisible = false;
                    break;
                case SettingsPaneViewsEnum.ProtectionView:

                    // No protection values are assigned to settings here; they are only written
                    // into the loaded luminaire's file below.
                    Properties.Settings.Default.Save();
                    
                    //If the luminaire struct has been populated update the settings sections
                    if (LoadedLuminaireDescription != null && !LoadedLuminaireDescription.MetaData.LockSettings)
                    {
                        ProgramOptions options = new ProgramOptions();
                        //The password is not saved within the luminaire struct
                        options.FamilyProgramming = !CheckDisableFamilyProgramming;
                        options.VerifyParameters = CheckVerifyAfterProgramming;
                        options.LockSettings = false;
                        options.IsEnableSingleProgramming = LuminaireMultiplicityCombo == 0;

                        options.Rework = new ReworkData();
                        // Rework code rules: with the master key, "0x" is put before the eight hex
                        // digits (bytes 1, 171, 16 and 255 give "0x01ab10ff"). With the OEM key,
                        // the code is the decimal value (48879 gives "48879"). Otherwise the
                        // existing code is kept, or an empty string is used when there is none.
                        if (CheckDriversAreProtected)
                        {//Options about Re_Work
                            options.Rework.selected = true;
                            if (CheckUseMasterKey)
                            {
                                options.Rework.code = "0x" + GetMasterKey();
                            }
                            else if (CheckUseOemKey)
                            {
                                options.Rework.code = OemKeySetting.ToString();

                            }
                            else
                            {
                                options.Rework.code = LoadedLuminaireDescription.MetaData?.Rework?.code ?? ""; //no key selected keep the old one
                            }
                        }
                        else
                        {
                            options.Rework.selected = false;
                            options.Rework.code = LoadedLuminaireDescription.MetaData?.Rework?.code ?? ""; //no key selected keep the old one
                        }
                        LoadedLuminaireDescription.MetaData.SetNewOptions(options);
                        SaveConfigToFile(options);
                    }
                    OptionProtectionSavedVisible = true;
                    OptionProtectionSavedVisible = false;
                    break;
                case SettingsPaneViewsEnum.LabelView:
                    // The folder and file checks apply only when UseZebra is false. Any failed
                    // check shows a message and returns before any label setting is stored, so
                    // nothing is saved in part.
                    if (!UseZebra)
                    {
                        if (string.IsNullOrEmpty(LabelGenerationSpoolingPath))
                        {
                            System.Windows.Forms.MessageBox.Show(LangStrings.dSpoolingFolderNotExistsErr);
                            return;
                        }
                        DirectoryInfo di = new DirectoryInfo(LabelGenerationSpoolingPath);
                        if (!di.Exists)
                        {
                            System.Windows.Forms.MessageBox.Show(LangStrings.dSpoolingFolderNotExistsErr);
                            return;
                        }
                        if (!RentaVik.Common.Utils.HasAccess(di))
                        {
                            System.Windows.Forms.MessageBox.Show(LangStrings.dSpoolingFolderNoPermissionErr);
                            return;
                        }
                        if (!string.IsNullOrEmpty(LabelGenerationDefinitionFile) && !File.Exists(LabelGenerationDefinitionFile))
                        {
                            System.Windows.Forms.MessageBox.Show(LangStrings.dLabelDefFileNotExistsErr);
                            return;
                        }
                    }
                    Properties.Settings.Default.OptionsLabelPrintingEnable = CheckLabelGenerationEnabled;
                    Properties.Settings.Default.OptionsSpoolingFolder = LabelGenerationSpoolingPath;
                    Properties.Settings.Default.OptionsLabelDefinition = LabelGenerationDefinitionFile;
                    Properties.Settings.Default.ZebraLabelDefinition = LabelGenerationZebraDefinitionFile;
                    Properties.Settings.Default.UseZebra = UseZebra; //Write directly as there is no key verif page like the protection one
                    // When no printer is selected, the previously stored printer name is kept.
                    if (SelectedPrinter != null)
                    {
                        Properties.Settings.Default.ZebraPrinterName = SelectedPrinter.Name;
                    }
                    Properties.Settings.Default.Save();
                    OptionLabelSavedVisible = true;
                    OptionLabelSavedVisible = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Copies stored settings into one tab's properties. The interface, language and printer
        /// lists must already be filled, because the saved selections are found by searching them.
        /// </summary>
        private void LoadDefaultsOptions(SettingsPaneViewsEnum tab)
        {

            switch (tab)
            {
                case SettingsPaneViewsEnum.ProgrammingView:
                    AntennaPowerSelectedIndex = Properties.Settings.Default.OptionsAntennaPower;
                    AntennaPowerCprSelectedIndex = Properties.Settings.Default.OptionsAntennaPowerCpr;
                    if (ProgrammingInterfacesList.Count > 0)
                    {
                        // Selects the first interface whose type and ID both match the stored
                        // values. When there is no match, the current selection is kept.
                        for (int i = 0; i < ProgrammingInterfacesList.Count; i++)
                        {
                            if ((int)ProgrammingInterfacesList[i].Type == Properties.Settings.Default.OptionsPiType && ProgrammingInterfacesList[i].ID.Equals(Properties.Settings.Default.OptionsPiID))
                            {
                                ProgrammingInterfaceSelectedIndex = i;
                                break;
                            }
                        }
                    }
                    // Options from a loaded, unlocked luminaire override the stored programming
                    // options.
                    if (LoadedLuminaireDescription != null && !LoadedLuminaireDescription.MetaData.LockSettings)
                        UpdateProgrammingOptionsFromLuminaire(LoadedLuminaireDescription);
                    CheckDisableNfcPowerOnCheck = Properties.Settings.Default.OptionsDisablePowerOnCheck;
                    AllowMultipleSN = Properties.Settings.Default.AllowMultipleSnProgramming;
                    break;
                case SettingsPaneViewsEnum.ProtectionView:
                    // The role is always reset to master on load, before any luminaire protection
                    // options are applied.
                    CheckProgramAsService = false;
                    CheckProgramAsUser = false;
                    CheckProgramAsMaster = true;
                    if (LoadedLuminaireDescription != null && !LoadedLuminaireDescription.MetaData.LockSettings)
                        UpdateProtectionOptionsFromLuminaire(LoadedLuminaireDescription);
                    break;
                case SettingsPaneViewsEnum.GeneralView:
                    // Falls back to index 0 (system language) when the stored code matches no
                    // entry.
                    SelectedLanguageIndex = 0;
                    for (int i = 0; i < AvailableLanguagesList.Count; i++)
                    {
                        if (RentaVik.Common.Utils.StrCmpT(Properties.Settings.Default.OptionsLanguage, AvailableLanguagesList[i].Code))
                        {
                            SelectedLanguageIndex = i;
                            break;
                        }
                    }
                    CheckLoggingEnable = Properties.Settings.Default.LoggingEnabled;
                    CheckProgrammingSoundEnable = Properties.Settings.Default.OptionsProgrammingSound;
                    FamilyProgrammingCacheLife = Properties.Settings.Default.FamilyProgrammingCacheLife;
                    LogFilesLocation = Properties.Settings.Default.LogFileLocation;
                    LogFilesLife = Properties.Settings.Default.LogFileRetention;
                    LogFileTitle = Properties.Settings.Default.LogFileTitle;
                    CheckUpdatesAtStartup = Properties.Settings.Default.CheckUpdatesStartup;
                    // When the stored folder is the literal "xxx", it is replaced by a Reports
                    // folder under the user's local application data, and that value is saved at
                    // once so later loads find a real path.
                    if (RentaVik.Common.Utils.StrCmpT(LogFilesLocation, "xxx"))
                    {
                        LogFilesLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\Tuner4TRONIC\\RentaVik4\\Reports";
                        Properties.Settings.Default.LogFileLocation = LogFilesLocation;
                        Properties.Settings.Default.Save();
                    }
                    break;
                case SettingsPaneViewsEnum.LabelView:
                    CheckLabelGenerationEnabled = Properties.Settings.Default.OptionsLabelPrintingEnable;
                    LabelGenerationSpoolingPath = Properties.Settings.Default.OptionsSpoolingFolder;
                    LabelGenerationDefinitionFile = Properties.Settings.Default.OptionsLabelDefinition;
                    UseZebra = Properties.Settings.Default.UseZebra;
                    // The CSV choice is always the opposite of the stored UseZebra value.
                    UseCsvLabel = !Properties.Settings.Default.UseZebra;
                    LabelGenerationZebraDefinitionFile = Properties.Settings.Default.ZebraLabelDefinition;
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.ZebraPrinterName))
                    {
                        // Selects the first printer whose name matches the stored one. When there
                        // is no match, the index is not changed.
                        for (int i = 0; i < AvailablePrintersList.Count; i++)
                        {
                            if (RentaVik.Common.Utils.StrCmpT(AvailablePrintersList[i].Name, Properties.Settings.Default.ZebraPrinterName))
                            {
                                SelectedPrinterIndex = i;
                                break;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// After the user confirms, all settings go back to their defaults and all four tabs are
        /// reloaded. The interface, language and printer lists are not rescanned, and a loaded
        /// unlocked luminaire's options are applied again by the loads.
        /// </summary>
        private void ResetAllOptions()
        {
            if (System.Windows.Forms.MessageBox.Show(LangStrings.dOptionsResetToDefault, LangStrings.dTitleQuestion, System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            {
                Properties.Settings.Default.Reset();
                LoadDefaultsOptions(SettingsPaneViewsEnum.ProgrammingView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.ProtectionView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.GeneralView);
                LoadDefaultsOptions(SettingsPaneViewsEnum.LabelView);
            }
        }

        /// <summary>
        /// Renames the selected DALI Magic interface to the name entered in the dialog and then
        /// rebuilds the interface list.
        /// </summary>
        private void RenameSelectedPi()
        {
            PiRenameDialog dlg = new PiRenameDialog();
            if (dlg.ShowDialog() == true)
            {
                // The rename button is enabled only for DALI Magic entries.
                InterfaceUtil.RenameDaliMagic((DaliMagicInterface)GetSelectedProgrammingInterface(), dlg.PiName);
                RefreshProgrammingInterfaces();
                // Select passed PI
                for (int i = 0; i < ProgrammingInterfacesList.Count; i++)
                {
                    // After the refresh, the DALI entry whose ID equals the new name is selected.
                    // When none matches, the selection stays at the first entry set by the
                    // refresh.
                    if (ProgrammingInterfacesList[i].Type == ProgrammingInterfaceType.DALI && ProgrammingInterfacesList[i].ID.Equals(dlg.PiName))
                    {
                        ProgrammingInterfaceSelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Should be called when the settings struct has been populated to update the Programming option tab
        /// </summary>
        public void UpdateProgrammingOptionsFromLuminaire(LuminaireDescriptionData data)
        {

            CheckDisableFamilyProgramming = ! data.MetaData.FamilyProgramming;
            CheckVerifyAfterProgramming = data.MetaData.VerifyParameters;
            // If any ECG allows more than one instance, the combo is locked but shows the
            // luminaire's single-programming choice. Otherwise, a luminaire with single
            // multiplicity gets an enabled combo, and any other luminaire gets a locked combo at 1
            // (multiple).
            if (data.ECGDescriptions.ECGDescription.Any(o => o.MetaData.MaxInstance > 1))
            {
                IsLuminaireMultipicityEnabled = false; // Do not allow programming multi distinct instances in one programming call
                LuminaireMultiplicityCombo = data.MetaData.IsEnableSingleProgramming ? 0 : 1;
            }
            else
            {
                if (data.MetaData.IsMultiplicitySingle)
                {
                    IsLuminaireMultipicityEnabled = true;
                    LuminaireMultiplicityCombo = data.MetaData.IsEnableSingleProgramming ? 0 : 1;
                }
                else
                {
                    IsLuminaireMultipicityEnabled = false;
                    LuminaireMultiplicityCombo = 1;
                }
            }
        }

        /// <summary>
        /// Called by SetOptionsFromLuminaire and at the tab selection change.
        /// </summary>
        /// <param name="data"></param>
        public void UpdateProtectionOptionsFromLuminaire(LuminaireDescriptionData data)
        {
            // Builds ProgramOptions from the luminaire metadata so its rework selection can be
            // read.
            ProgramOptions po = ExtractOptionsFromLuminaire(data);
            // OEM types 0 and 1 turn off the ballast master-key path, so the OEM key is used. Type
            // 2 turns it on. Any other type leaves HasBallastMsk as it was.
            switch (data.MetaData.OEM.Type)
            {
                case 0:
                case 1:
                    HasBallastMsk = false;
                    break;
                case 2:
                    HasBallastMsk = true;
                    break;
                default:
                    break;
            }
            // A luminaire with rework selected forces protected drivers, the key-from-file source
            // and the master role. Without rework, only the protection pair is switched and the
            // other choices are kept.
            if (po.Rework.selected)
            {
                CheckDriversAreNotProtected = false;
                CheckDriversAreProtected = true;
                CheckUseKeyFromFile = true; // Do not populate the text box
                CheckProgramAsUser = false;
                CheckProgramAsService = false;
                CheckProgramAsMaster = true;
            }
            else
            {
                CheckDriversAreProtected = false;
                CheckDriversAreNotProtected = true;
            }
        }

        /// <summary>
        /// Called by SetOptionsFromLuminaire and at the selection tab change.
        /// </summary>
        /// <param name="data"></param>
        private void UpdateProgrammingRoleOptionsFromLuminaire(LuminaireDescriptionData data)
        {
            // Sets exactly one role checkbox from the luminaire's role; an unlisted role falls
            // back to master.
            switch (data.ProgrammingRole)
            {
                case ProgrammingRoleEnum.Master:
                    CheckProgramAsMaster = true;
                    CheckProgramAsService = false;
                    CheckProgramAsUser = false;
                    break;
                case ProgrammingRoleEnum.Service:
                    CheckProgramAsMaster = false;
                    CheckProgramAsService = true;
                    CheckProgramAsUser = false;
                    break;
                case ProgrammingRoleEnum.User:
                    CheckProgramAsMaster = false;
                    CheckProgramAsService = false;
                    CheckProgramAsUser = true;
                    break;
                default:
                    CheckProgramAsMaster = true;
                    CheckProgramAsService = false;
                    CheckProgramAsUser = false;
                    break;
            }
        }

        /// <summary>
        /// Applies a luminaire's protection, programming and role options, then keeps the
        /// description so that later tab loads and saves can exchange options with its file.
        /// </summary>
        public void SetOptionsFromLuminaire(LuminaireDescriptionData data)
        {
            // The lock flag is taken from the luminaire even though the update calls below run
            // regardless of it; the later tab loads and saves are the steps that skip locked
            // luminaires.
            AreSettingsLocked = data.MetaData.LockSettings;
            UpdateProtectionOptionsFromLuminaire(data);
            UpdateProgrammingOptionsFromLuminaire(data);
            UpdateProgrammingRoleOptionsFromLuminaire(data);

            LoadedLuminaireDescription = data; // Save well populated structure
        }

        public ProgramOptions ExtractOptionsFromLuminaire(LuminaireDescriptionData data)
        {
            // The options are built from the luminaire's metadata alone.
            return new ProgramOptions(data.MetaData);
        }

        public void SaveConfigToFile(ProgramOptions options)
        {
            // Writes the options into the file the loaded luminaire came from. With no luminaire
            // loaded it does nothing.
            if (LoadedLuminaireDescription != null)
                selvolix_decoder.UpdateConfigurationOptions(LoadedLuminaireDescription.FilePath, options);
        }

        /// <summary>
        /// Called by SettingsPane when a new file is loaded or a programming is already done
        /// Means that only old saved parameters will be used
        /// </summary>
        public void CloseCurrentFileSettings()
        {
            // After this call, tab loads and saves use only the stored application settings and
            // write nothing to a luminaire file.
            LoadedLuminaireDescription = null;
        }

        private void FamilyProgrammingClear()
        {
            FamilyProgrammingCloud.ClearCache();
            System.Windows.Forms.MessageBox.Show(LangStrings.dFamilyCacheCleared);
        }

        /// <summary>
        /// Enables key selection for the Master, Service and Plugin roles and disables it for User,
        /// eGoUserMaster and any other value. The label reads "service key" only for Service and
        /// "master key" for every other role.
        /// </summary>
        public void SetProgrammingRole(ProgrammingRoleEnum role)
        {
            switch (role)
            {
                case ProgrammingRoleEnum.Master:
                    IsKeySelectionPossible = true;
                    UnlockKeyName = LangStrings.tMasterKey;
                    break;
                case ProgrammingRoleEnum.Service:
                    IsKeySelectionPossible = true;
                    UnlockKeyName = LangStrings.tServiceKey;
                    break;

                case ProgrammingRoleEnum.User:
                    IsKeySelectionPossible = false;
                    UnlockKeyName = LangStrings.tMasterKey;
                    break;
                case ProgrammingRoleEnum.Plugin:
                    IsKeySelectionPossible = true;
                    UnlockKeyName = LangStrings.tMasterKey;
                    break;
                case ProgrammingRoleEnum.eGoUserMaster:
                default: // OTP Writing tool
                    IsKeySelectionPossible = false;
                    UnlockKeyName = LangStrings.tMasterKey;
                    break;
            }
        }

        /// <summary>
        /// Adds a serial interface from the dialog to the saved-interface store and refreshes the
        /// list. Nothing is stored when the dialog is not confirmed.
        /// </summary>
        private void AddNewInterface()
        {
            AddSerialDevice dialog = new AddSerialDevice();
            bool? result = dialog.ShowDialog();
            if (result.Value == true)
            {
                SavedInterfaceData interfaces = ProgrammingInterfaceCommonUtils.GetSavedInterfacesData();
                SavedInterface newInterface = null;
                switch (dialog.InterfaceInfo.Type)
                {
                    case SerialInterfaceType.SelretecInterface:
                        // For SELRETEC readers the unique ID is serial plus port. For example serial
                        // "1234" on "COM3" gives "1234COM3".
                        newInterface = new SavedInterface("SELRETEC", dialog.InterfaceInfo.Name, "COM", dialog.InterfaceInfo.Port, dialog.InterfaceInfo.DeviceId.ToString(), dialog.InterfaceInfo.SerialNumber, dialog.InterfaceInfo.Version,
                                                         dialog.InterfaceInfo.SerialNumber + dialog.InterfaceInfo.Port);
                        break;
                    case SerialInterfaceType.OldDali:
                        // For both DALI serial types, the port followed by the name is used as
                        // both the serial-number argument and the unique ID. For example, port
                        // "COM4" and name "Box" give "COM4Box".
                        newInterface = new SavedInterface("OSR", dialog.InterfaceInfo.Name, "COM", dialog.InterfaceInfo.Port, dialog.InterfaceInfo.DeviceId.ToString(), dialog.InterfaceInfo.Port + dialog.InterfaceInfo.Name, dialog.InterfaceInfo.Version,
                                                         dialog.InterfaceInfo.Port + dialog.InterfaceInfo.Name);
                        break;
                    case SerialInterfaceType.NewDali:
                        newInterface = new SavedInterface("INV", dialog.InterfaceInfo.Name, "COM", dialog.InterfaceInfo.Port, dialog.InterfaceInfo.DeviceId.ToString(), dialog.InterfaceInfo.Port + dialog.InterfaceInfo.Name, dialog.InterfaceInfo.Version,
                                                         dialog.InterfaceInfo.Port + dialog.InterfaceInfo.Name);
                        break;
                }
                // A type not handled above leaves newInterface null, so nothing is stored.
                if (newInterface != null)
                {
                    // AddInterface returning false means the interface is already in the store, so
                    // the user is told it is already installed and the store is not rewritten.
                    if (interfaces.AddInterface(newInterface))
                    {
                        ProgrammingInterfaceCommonUtils.StoreSavedInterfacesData(interfaces);
                        RefreshProgrammingInterfaces();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(LangStrings.tInterfaceAlreadyInstalled);
                    }
                }
            }

        }
        /// <summary>
        /// Adds a network reader from the dialog. The reader name comes from its type, and the
        /// unique ID is the serial number followed by the IP address text.
        /// </summary>
        private void AddNewTcpInterface()
        {
            TcpAddDialog dialog = new TcpAddDialog();
            bool? result = dialog.ShowDialog();
            if (result.Value == true)
            {
                SavedInterfaceData interfaces = ProgrammingInterfaceCommonUtils.GetSavedInterfacesData();
                SavedInterface newInterface = null;
                newInterface = new SavedInterface("SELRETEC", InterfaceUtil.GetReaderNameFromType(dialog.ReaderType), "IP", dialog.ReaderIpAddress, dialog.ReaderType.ToString(), dialog.ReaderSerialNumber, dialog.ReaderVersion,
                                                 dialog.ReaderSerialNumber + dialog.ReaderIpAddress);
                // newInterface is always non-null here because it was just constructed.
                if (newInterface != null)
                {
                    if (interfaces.AddInterface(newInterface))
                    {
                        ProgrammingInterfaceCommonUtils.StoreSavedInterfacesData(interfaces);
                        RefreshProgrammingInterfaces();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(LangStrings.tInterfaceAlreadyInstalled);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a Bluetooth reader using the same store-then-refresh flow as the serial and TCP
        /// variants.
        /// </summary>
        private void AddBtInterfaceAction()
        {
            AddBtDevice dialog = new AddBtDevice();
            bool? result = dialog.ShowDialog();
            if (result.Value == true)
            {
                SavedInterfaceData interfaces = ProgrammingInterfaceCommonUtils.GetSavedInterfacesData();
                SavedInterface newInterface = null;
                // The dialog's selection must be an NfcSelretecInterface. Its unique ID is the saved
                // serial followed by the Bluetooth address.
                NfcSelretecInterface interf = (NfcSelretecInterface)dialog.SelectedInterface;
                newInterface = new SavedInterface("SELRETEC", InterfaceUtil.GetReaderNameFromType(interf.ReaderType), "BT", interf.ConnectionDetails.BtAddress, interf.ReaderType.ToString(), interf.SavedSerialNumber, interf.Version,
                                                 interf.SavedSerialNumber + interf.ConnectionDetails.BtAddress);
                if (newInterface != null)
                {
                    // A duplicate reader is reported to the user instead of being stored.
                    if (interfaces.AddInterface(newInterface))
                    {
                        ProgrammingInterfaceCommonUtils.StoreSavedInterfacesData(interfaces);
                        RefreshProgrammingInterfaces();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show(LangStrings.tInterfaceAlreadyInstalled);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected saved interface from the store and rebuilds the list, which moves
        /// the selection to the first entry when any remain. It reads the selection through
        /// SettingsPaneSharedVM and matches UniqueID against SaveId.
        /// </summary>
        private void DeleteInterface()
        {
            if (ProgrammingInterfaceSelectedIndex >= 0 && SettingsPaneSharedVM.instance.SelectedProgrammingInterface.IsSaved)
            {
                SavedInterfaceData interfaces = ProgrammingInterfaceCommonUtils.GetSavedInterfacesData();
                if (interfaces.Interfaces != null)
                {
                    SavedInterface toBeRemoved = interfaces.Interfaces.FirstOrDefault(x => RentaVik.Common.Utils.StrCmpT(x.UniqueID, SettingsPaneSharedVM.instance.SelectedProgrammingInterface.SaveId));
                    interfaces.Interfaces.Remove(toBeRemoved);
                    ProgrammingInterfaceCommonUtils.StoreSavedInterfacesData(interfaces);
                    RefreshProgrammingInterfaces();
                }
            }
        }

        // Cannot alert MainWindowVM that the checkbox has been pressed (but if NFC interface is connected, then unconnected, then connected, the setting can be reinitialised)
        private void CommandCheckDisableNfcPowerOn()
        {
            // Only turning the option on needs confirmation; turning it off is accepted as it is.
            // If the dialog returns anything other than true, the checkbox is cleared again.
            if (CheckDisableNfcPowerOnCheck)
            {
                MessageBoxDontShowAgain dialog = new MessageBoxDontShowAgain(LangStrings.tDisablePowerOnCheckQuestion,LangStrings.wQuestion, System.Drawing.SystemIcons.Question.ToBitmap(), false);
                if ( dialog.ShowDialog() != true)
                {
                    CheckDisableNfcPowerOnCheck = false;
                }
            }
        }

        public PrinterEntry GetSelectedPrinter()
        {
            // Returns whatever the view last bound as the selected printer, which may be null.
            return SelectedPrinter;
        }

        public PrinterTypeEnum GetPrinterType()
        {
            // Zebra output when UseZebra is set, otherwise CSV; UseCsvLabel is not consulted.
            return UseZebra ? PrinterTypeEnum.Zebra : PrinterTypeEnum.Csv;
        }

        public string GetLabelDefinitionFile()
        {
           // Returns the .prn definition for Zebra printing and the .lbl definition otherwise,
           // matching GetPrinterType.
           if (UseZebra)
            {
                return LabelGenerationZebraDefinitionFile;
            }
            else
            {
                return LabelGenerationDefinitionFile;
            }
        }
    }
}
