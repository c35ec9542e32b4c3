/*
 * Backs a WPF configuration view. It reads a device's output current, tuning factor, LED-set flag
 * and password state from readback data into bindable properties. It lets the user step the
 * current and enter or import a lock password, then writes those choices into a luminaire
 * description for programming. LoadconfigurationFromEcgData must run first, because it sets the
 * current range, TuningFactorValue and which password panel is visible;
 * UpdateConfigurationToEcgData, HasErrors and UpdatePasswordTaskOptions then read that state.
 * Output current and the lock-enabled flag live in the shared ConfigurationViewSharedVM singleton,
 * while this class keeps the rest and publishes itself through the static instance field.
 */
using RentaVik.Importers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Common = RentaVik.Common;
using System.Windows;
using System.Windows.Input;
using RentaVik.Common;
using RentaVik.CommonWpf;
using RentaVik.XmlData;
using RentaVik.ProgrammingCommon;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Controls;
using RentaVik.Logger;
using Languages.Resources;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// Every property setter raises PropertyChanged with a literal name, so each string must match
    /// its property name exactly, including MiniumCurrent and IsConfiLockSelected.
    /// </summary>
    public class ConfigurationViewVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned at the end of the constructor, so it holds the most recently built instance;
        /// HasErrors calls HasPasswordError through it.
        /// </summary>
        public static ConfigurationViewVM instance;
        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #region Buttons
        ICommand _ConfigMenuButtonCommand;
        public ICommand ConfigMenuButtonCommand
        {
            get
            {
                if (_ConfigMenuButtonCommand == null)
                {
                    // The button passes a ConfigurationViewsEnum value as the command parameter.
                    // The predicate always returns true, so this button is never disabled.
                    _ConfigMenuButtonCommand = new EasyCommandObjectParameter(SwitchConfigurationActiveView, param => true);
                }
                return _ConfigMenuButtonCommand;
            }
            set
            {
                _ConfigMenuButtonCommand = value;
            }
        }
        ICommand _ButtonUpCommand;
        public ICommand ButtonUpCommand
        {
            get
            {
                if (_ButtonUpCommand == null)
                {
                    // Steps Shared.OutputCurrent up by one; ModifyCurrent drops the step if it
                    // would leave the MiniumCurrent to MaximumCurrent range.
                    _ButtonUpCommand = new EasyCommand((o) =>
                    {
                        ModifyCurrent(1);
                    });
                }
                return _ButtonUpCommand;
            }
            set
            {
                _ButtonUpCommand = value;
            }
        }
        ICommand _ButtonDowncommand;
        public ICommand ButtonDowncommand
        {
            get
            {
                if (_ButtonDowncommand == null)
                {
                    // Steps Shared.OutputCurrent down by one, under the same range check as the up
                    // button.
                    _ButtonDowncommand = new EasyCommand((o) =>
                    {
                        ModifyCurrent(-1);
                    });
                }
                return _ButtonDowncommand;
            }
            set
            {
                _ButtonDowncommand = value;
            }
        }
        ICommand _ImportPwdCommand;
        public ICommand ImportPwdCommand
        {
            get
            {
                if (_ImportPwdCommand == null)
                {
                    // Opens a file dialog and fills either the four lock bytes or OemKey from the
                    // chosen password file.
                    _ImportPwdCommand = new EasyCommand((o) =>
                    {
                        ImportPassword();
                    });
                }
                return _ImportPwdCommand;
            }
            set
            {
                _ImportPwdCommand = value;
            }
        }
        ICommand _ResetPwdCommand;
        public ICommand ResetPwdCommand
        {
            get
            {
                if (_ResetPwdCommand == null)
                {
                    // Clears the password inputs only; Shared.IsProgrammingLockEnabled is not
                    // touched.
                    _ResetPwdCommand = new EasyCommand((o) =>
                    {
                        ResetPassword();
                    });
                }
                return _ResetPwdCommand;
            }
            set
            {
                _ResetPwdCommand = value;
            }
        }
        #endregion

        #region Data
        /// <summary>
        /// IsConfigCurrentSelected, IsConfigCloSelected, IsConfiLockSelected and IsOemKeySelected
        /// are set together by SwitchActiveConfig, which leaves exactly one of them true.
        /// </summary>
        public bool IsConfigCurrentSelected
        {
            get { return _IsConfigCurrentSelected; }
            set { _IsConfigCurrentSelected = value; OnPropertyChanged("IsConfigCurrentSelected");  }
        }
        public bool IsConfigCloSelected
        {
            get { return _IsConfigCloSelected; }
            set { _IsConfigCloSelected = value; OnPropertyChanged("IsConfigCloSelected"); ;  }
        }
        public bool IsConfiLockSelected
        {
            get { return _IsConfiLockSelected; }
            set { _IsConfiLockSelected = value; OnPropertyChanged("IsConfiLockSelected"); ;  }
        }
        public bool IsOemKeySelected
        {
            get { return _IsOemKeySelected; }
            set { _IsOemKeySelected = value; OnPropertyChanged("IsOemKeySelected"); ;  }
        }
        /// <summary>
        /// LoadconfigurationFromEcgData always sets IsLedsetSelected and IsFixedCurrentSelected to
        /// opposite values; HasErrors refuses to continue while IsLedsetSelected is true.
        /// </summary>
        public bool IsLedsetSelected
        {
	        get { return _IsLedsetSelected;}
	        set { _IsLedsetSelected = value; OnPropertyChanged("IsLedsetSelected");}
        }
        public bool IsFixedCurrentSelected
        {
	        get { return _IsFixedCurrentSelected;}
	        set { _IsFixedCurrentSelected = value; OnPropertyChanged("IsFixedCurrentSelected");}
        }
        /// <summary>
        /// Inclusive bounds for the up and down buttons, parsed from the first scale entry of the
        /// cur.0 property when a device is loaded.
        /// </summary>
        public int MaximumCurrent
        {
            get { return _MaximumCurrent; }
            set { _MaximumCurrent = value; OnPropertyChanged("MaximumCurrent"); }
        }
        public int MiniumCurrent
        {
            get { return _MiniumCurrent; }
            set { _MiniumCurrent = value; OnPropertyChanged("MiniumCurrent"); }
        }
        /// <summary>
        /// Set true in the constructor; nothing else in this class changes it.
        /// </summary>
        public bool IsProgrammingCurrentEnabled
        {
            get { return _IsProgrammingCurrentEnabled; }
            set { _IsProgrammingCurrentEnabled = value; OnPropertyChanged("IsProgrammingCurrentEnabled"); ;  }
        }
        public bool IsProgrammingCloEnabled
        {
            get { return _IsProgrammingCloEnabled; }
            set { _IsProgrammingCloEnabled = value; OnPropertyChanged("IsProgrammingCloEnabled"); ;  }
        }
        public bool IsCloConfigurationVisible
        {
            get { return _IsCloConfigurationVisible; }
            set { _IsCloConfigurationVisible = value; OnPropertyChanged("IsCloConfigurationVisible"); ; }
        }
        /// <summary>
        /// The option to program the configuration lock
        /// If false, the button to lock program will be invisible
        /// </summary>
        public bool IsConfigLockVisible
        {
            // Shown by default from the constructor. On load it stays shown unless a key.mp
            // property maps to OEM or OtConfig, or there is no password property at all.
            get { return _IsConfigLockVisible; }
            set { _IsConfigLockVisible = value; OnPropertyChanged("IsConfigLockVisible"); }
        }

        /// <summary>
        /// Shown instead of the lock bytes only when the key.mp property maps to OEM or OtConfig.
        /// </summary>
        public bool IsOemKeyVisible
        {
            get { return _IsOemKeyVisible; }
            set { _IsOemKeyVisible = value; OnPropertyChanged("IsOemKeyVisible"); }
        }

        /// <summary>
        /// Set true when a password is imported from file; cleared by ResetPassword and at the end
        /// of each load.
        /// </summary>
        public bool IsPasswordHidden
        {
            get { return _IsPasswordHidden; }
            set { _IsPasswordHidden = value; OnPropertyChanged("IsPasswordHidden"); }
        }
        /// <summary>
        /// The four bytes of the configuration lock password, with MskPassword0 as the lowest byte;
        /// LockPassword packs them into one uint.
        /// </summary>
        public byte MskPassword0
        {
            get { return _MskPassword0; }
            set { _MskPassword0 = value; OnPropertyChanged("MskPassword0"); }
        }
        public byte MskPassword1
        {
            get { return _MskPassword1; }
            set { _MskPassword1 = value; OnPropertyChanged("MskPassword1"); }
        }
        public byte MskPassword2
        {
            get { return _MskPassword2; }
            set { _MskPassword2 = value; OnPropertyChanged("MskPassword2"); }
        }
        public byte MskPassword3
        {
            get { return _MskPassword3; }
            set { _MskPassword3 = value; OnPropertyChanged("MskPassword3"); }
        }
        /// <summary>
        /// Used as the password instead of the four bytes when the configuration lock panel is
        /// hidden and the OEM key panel is visible.
        /// </summary>
        public uint OemKey
        {
            get { return _OemKey; }
            set { _OemKey = value; OnPropertyChanged("OemKey"); }
        }
        public uint LockPassword
        {
            get
            {
                // The lock-byte panel takes precedence over the OEM key. If neither is visible the
                // password is 0, which HasErrors treats as not set.
                if (IsConfigLockVisible)
                {
                    // Starting from 0u keeps the sum in uint, so a top byte of 0x80 or more never
                    // passes through a negative int. Example: bytes 3 to 0 of 0x12, 0x34, 0x56,
                    // 0x78 give 0x12345678.
                    return ((((((0u + MskPassword3) << 8) + MskPassword2) << 8) + MskPassword1) << 8) + MskPassword0;
                }
                else if (IsOemKeyVisible)
                {
                    return OemKey;
                }
                else
                {
                    return 0;
                }
            }
        }
        #endregion
        #region Data source
        /// <summary>
        /// Expose the shared singletons to bindings on this view model; GlobalVM is not read by the
        /// code here.
        /// </summary>
        public GlobalDataVM GlobalVM
        {
            get { return GlobalDataVM.instance; }
        }
        public ConfigurationViewSharedVM Shared
        {
            get { return ConfigurationViewSharedVM.instance; }
        }
        #endregion

        /// <summary>
        /// Supplied from outside this class. HasErrors calls HasCurrentError unconditionally, and
        /// calls HasPasswordError only when the lock is enabled, so both must be assigned before it
        /// runs.
        /// </summary>
        public Func<bool> HasCurrentError;
        public Func<bool> HasPasswordError;
        /// <summary>
        /// Read from the device on load and passed unchanged to SetMappedOutputCurrentValue on
        /// write; a zero read from the device is stored as 100.
        /// </summary>
        private int TuningFactorValue;
        /// <summary>
        /// Starts with the configuration lock panel visible and with fixed-current mode and the
        /// output-current view selected.
        /// </summary>
        public ConfigurationViewVM()
        {
            IsConfigLockVisible = true;
            IsOemKeyVisible = false;
            IsFixedCurrentSelected = true;
            IsProgrammingCurrentEnabled = true;
            SwitchActiveConfig(ConfigurationViewsEnum.OutputCurrent);
            instance = this;
        }

        private void SwitchActiveConfig(ConfigurationViewsEnum e)
        {
            // A ConfigurationViewsEnum value without a case leaves all four flags as they were.
            switch (e)
            {
                case ConfigurationViewsEnum.OutputCurrent:
                    IsConfigCloSelected = false;
                    IsConfigCurrentSelected = true;
                    IsConfiLockSelected = false;
                    IsOemKeySelected = false;
                    break;
                case ConfigurationViewsEnum.ConstantLumen:
                    IsConfigCloSelected = true;
                    IsConfigCurrentSelected = false;
                    IsConfiLockSelected = false;
                    IsOemKeySelected = false;
                    break;
                case ConfigurationViewsEnum.ConfigurationLock:
                    IsConfigCloSelected = false;
                    IsConfigCurrentSelected = false;
                    IsConfiLockSelected = true;
                    IsOemKeySelected = false;
                    break;
                case ConfigurationViewsEnum.OemKey:
                    IsConfigCloSelected = false;
                    IsConfigCurrentSelected = false;
                    IsConfiLockSelected = false;
                    IsOemKeySelected = true;
                    break;
                default:
                    break;
            }
        }

        private void SwitchConfigurationActiveView(object obj) // ONLY FOR CALLING BY BUTTON
        {
            // Calling GetType on a null parameter throws, so the button must pass a value; a
            // parameter of any other type is ignored.
            if (obj.GetType() == typeof(ConfigurationViewsEnum))
            {
                SwitchActiveConfig((ConfigurationViewsEnum)obj);
            }
        }

        private void ModifyCurrent(int delta)
        {
            // The step happens only if the result stays in range. Example: with range 100 to 700
            // and a current of 700, up would give 701 and is dropped, while down gives 699. A
            // current already below the minimum cannot be raised one step at a time until it
            // reaches it.
            if ((Shared.OutputCurrent + delta >= MiniumCurrent) && (Shared.OutputCurrent + delta <= MaximumCurrent))
            {
                Shared.OutputCurrent += delta;
            }
        }

        /// <summary>
        /// Reads one unsigned value for an allocation from the readback. A BitCount above zero
        /// selects a bit field inside a single byte; otherwise ByteCount bytes are copied and
        /// widened to a uint. The byte source depends on the interface: the Toc entry indexed by
        /// bank for Protocolball, the first Mem entry's hex string for OsrSer and OsrSerGlobal, or
        /// the Data entry whose Bank matches for the rest.
        /// </summary>
        private uint GetCurrentFromData(AllocationData allocation, ReadbackFormat rawData, bool fixNfc3)
        {
            byte tmpData;
            byte bitMask;

	    if (allocation.Size.BitCount > 0) // bit skip is not supported on responses
	    {
		if (allocation.InterfaceType == AllocationInterfaceEnum.Protocolball)
                {
		    tmpData = rawData.Interface.Toc[allocation.MemAddress.Bank].DataBinary[allocation.MemAddress.Byte];
                }
                else if (allocation.InterfaceType == AllocationInterfaceEnum.OsrSer ||
                         allocation.InterfaceType == AllocationInterfaceEnum.OsrSerGlobal)
		{
                     // For the OsrSer interfaces the whole hex string is decoded and the byte at
                     // MemAddress.Byte is taken; the bank number is not used.
                     tmpData = Utils.HexStringToByteArray(rawData.Interface.Mem.First().Data, true)
                         .Skip(allocation.MemAddress.Byte).First();
	        }
		else
		{
		     tmpData = rawData.Interface.Data.FirstOrDefault(x => x.Bank == allocation.MemAddress.Bank).DataBinary[allocation.MemAddress.Byte];
		}
		// Example: BitCount 3 gives mask 0b111. With Bit 2 and a data byte of 0b10110100, shifting
		// right by 2 gives 0b00101101, and masking leaves 0b101, which is 5.
		bitMask = (byte)((1 << (allocation.Size.BitCount)) - 1);
		tmpData = (byte)((tmpData >> allocation.MemAddress.Bit) & bitMask);
		return tmpData;
	    }
	    else
	    {
		byte[] data;
                if (allocation.InterfaceType == AllocationInterfaceEnum.Protocolball)
                {
                    data = new byte[allocation.Size.ByteCount];
                    Array.Copy(rawData.Interface.Toc[allocation.MemAddress.Bank].DataBinary, allocation.MemAddress.Byte, data, 0, allocation.Size.ByteCount);
                }
                else if (allocation.InterfaceType == AllocationInterfaceEnum.OsrSer ||
                         allocation.InterfaceType == AllocationInterfaceEnum.OsrSerGlobal)
                {
                    data = Utils.HexStringToByteArray(rawData.Interface.Mem.First().Data, false)
                        .Skip(allocation.MemAddress.Byte).Take(allocation.Size.ByteCount).ToArray();
                }
                else
                {
                    var src = rawData.Interface.Data.FirstOrDefault(x => x.Bank == allocation.MemAddress.Bank);
                    data = new byte[allocation.Size.ByteCount];
                    Array.Copy(src.DataBinary, allocation.MemAddress.Byte, data, 0, allocation.Size.ByteCount);
                }
                // Network-order fields are reversed to low byte first unless fixNfc3 is set. On a
                // little-endian machine, bytes 0x01, 0x2C become 0x2C, 0x01 and read as 300.
                if (allocation.NetworkByteOrder && !fixNfc3)
                {
                    Array.Reverse(data);
                }
                // Resizing pads with zero bytes so ToUInt32 always has four bytes to read; a
                // ByteCount above 4 is cut to its first four bytes.
                Array.Resize(ref data, 4);
                return BitConverter.ToUInt32(data, 0);
            }
        }

        /// <summary>
        /// Maps the readback's interface type string, ignoring case, to an allocation interface,
        /// then reads the property through GetCurrentFromData. Any unrecognised string is treated
        /// as Protocolball, and OsrSerGlobal is never chosen here.
        /// </summary>
        private uint ExtractPropertyDataFromReadback(DaliPropertyData prop, EcgDescriptionData ecgData, ReadbackFormat rawData)
        {
            AllocationInterfaceEnum type;
            switch (rawData.Interface.Type.ToUpperInvariant())
            {
                case "DALI":
                    type = AllocationInterfaceEnum.Dali;
                    break;
                case "INV2":
                    type = AllocationInterfaceEnum.Inv2;
                    break;
                case "OSRSER":
                    type = AllocationInterfaceEnum.OsrSer;
                    break;
                default:
                    type = AllocationInterfaceEnum.Protocolball;
                    break;
            }

            // A property mapped as FitNFC3 is read from the NFC3 subdevice's NFC3:Current
            // allocation for this interface instead of its own allocations, with byte reversal
            // turned off. If any link in that chain is missing, the result is 0.
            if (Common.Utils.ParseIntOrZero(prop.SimpleMapping) == SimplePropertiesMappings.FitNFC3)
            {
                var nfc3cur = ecgData?.GetSubDevice("NFC3")?.GetProperty("NFC3:Current")?.Allocations?.FirstOrDefault(x => x.InterfaceType == type);
                if (nfc3cur == null)
                    return 0;
                return GetCurrentFromData(nfc3cur, rawData, true);
            }

	    // A single allocation is used whatever its interface. With several allocations, the one
	    // matching the interface is taken, and none matching gives 0. An empty list makes First
	    // throw, which the callers' catch blocks report as bad readback data.
	    var allocation = prop.Allocations.Count > 1 ?
		prop.Allocations.FirstOrDefault(x => x.InterfaceType == type) : prop.Allocations.First();
            if (allocation == null) return 0;

            return GetCurrentFromData(allocation, rawData, false);
        }

        private void MarkSubdeviceToSkipBySimpleID(EcgDescriptionData ecgDescription, string sID)
        {
            // Any subdevice that contains at least one property with the given SimpleID has all of
            // its properties marked to skip.
            foreach (SubDeviceData subdataItem in ecgDescription.SubDevices.SubDevice)
            {
                if (subdataItem.Properties.Any(x => x.SimpleID.StrCmp(sID)))
                {
                    subdataItem.MarkAllPropertiesToSkip();
                }
            }
        }

        /// <summary>
        /// Fills this view model from a device description and its readback. Each failing step
        /// shows an error box and returns false, leaving the values set so far. The current range
        /// must be parsed before the read current is checked against it, and the password entries
        /// decide which panel is shown before the lock state is read. On success the password
        /// inputs are cleared and the output-current view is selected.
        /// </summary>
        public bool LoadconfigurationFromEcgData(EcgDescriptionData ecg, ReadbackFormat ecgData)
        {
            var outputCurrentMapping = DataMapping.FindPropertyBySimpleID(ecg, "cur.0");
            if (outputCurrentMapping == null)
            {
                CommonWpfUtils.ErrorBox(LangStrings.tInvalidEcgDatabaseEntry);
                return false;
            }

            int currentMinimumTry, currentMaximumTry;
            // Only the first scale entry is used, and both its Min and Max must parse as integers
            // or loading stops.
            if (int.TryParse(outputCurrentMapping.Format.Scale[0].Min, out currentMinimumTry)
                && int.TryParse(outputCurrentMapping.Format.Scale[0].Max, out currentMaximumTry))
            {
                MiniumCurrent = currentMinimumTry;
                OutputCurrentRule.Min = currentMinimumTry; // For validation in special case
                MaximumCurrent = currentMaximumTry;
                OutputCurrentRule.Max = currentMaximumTry;
            }
            else
            {
                CommonWpfUtils.ErrorBox(LangStrings.tInvalidEcgDatabaseEntry);
                return false;
            }

            try
            {
                Shared.OutputCurrent = (int)ExtractPropertyDataFromReadback(outputCurrentMapping, ecg, ecgData);
                // A value read outside the range is replaced by the minimum after a warning.
                // Example: 900 with a range of 100 to 700 becomes 100.
                if (Shared.OutputCurrent > MaximumCurrent || Shared.OutputCurrent < MiniumCurrent)
                {
                    System.Windows.MessageBox.Show(LangStrings.tInvalidCurrent, LangStrings.wWarning);
                    Shared.OutputCurrent = MiniumCurrent;
                }

                TuningFactorValue = 0; // always set 0 instead of 100, because 0 case might be a standard device.
                var tfMapping = DataMapping.FindPropertyBySimpleID(ecg, "tf.set");
                if (tfMapping != null)
                {
                    TuningFactorValue = (int)ExtractPropertyDataFromReadback(tfMapping, ecg, ecgData);
                }
                else if (outputCurrentMapping.SimpleMapping != null && Common.Utils.ParseIntOrZero(outputCurrentMapping.SimpleMapping) == SimplePropertiesMappings.FitNFC2) // old UNIVERSAL_DALI fitting with PwmConfig-NR_LAMPS
                {
                    // This branch is reached only for a FitNFC2 current mapping when no tf.set
                    // property exists. It reads the tuning factor from the
                    // PwmConfig-0:TuningFactor property of the subdevice holding cur.0.
                    var subDevOutCurrent = DataMapping.FindSubdeviceBySimpleID(ecg, "cur.0");
                    if (subDevOutCurrent != null)
                    {
                        var tfLocal = subDevOutCurrent.FindProperty("PwmConfig-0:TuningFactor");
                        TuningFactorValue = (int)ExtractPropertyDataFromReadback(tfLocal, ecg, ecgData);
                    }
                }
                // A zero from either source, or no source at all, ends as 100.
                if (TuningFactorValue == 0)
                {
                    TuningFactorValue = 100;
                }
            }
            catch
            {
                // Any exception while reading the current or the tuning factor aborts the load.
                CommonWpfUtils.ErrorBox(LangStrings.tInvalidDataFromEcg);
                return false;
            }

            // Without an EnLedset property the device is treated as fixed-current only; otherwise
            // any nonzero readback selects LED-set mode.
            var ledSetActiveMapping = DataMapping.FindPropertyBySimpleID(ecg, "EnLedset");
            if (ledSetActiveMapping == null)
            {
                IsLedsetSelected = false;
                IsFixedCurrentSelected = true;
            }
            else
            {
                try
                {
                    if (ExtractPropertyDataFromReadback(ledSetActiveMapping, ecg, ecgData) != 0)
                    {
                        IsLedsetSelected = true;
                        IsFixedCurrentSelected = false;
                    }
                    else
                    {
                        IsLedsetSelected = false;
                        IsFixedCurrentSelected = true;
                    }
                }
                catch
                {
                    CommonWpfUtils.ErrorBox(LangStrings.tInvalidReadbackData);
                    return false;
                }
            }

            // CurrentPwd entries are preferred. On a DALI readback they are dropped when the first
            // entry has no DALI allocation, and key.mp entries are searched when none remain.
            List<DaliPropertyData> passwordEntries = DataMapping.FindAllPropertyBySimpleID(ecg, "CurrentPwd");

            if (ecgData.Interface.Type.StrCmpT("DALI") && passwordEntries.Count > 0)
            {
                // Ignore reserved password for DALI
                if (!passwordEntries.First().Allocations
                    .Any(x => x.InterfaceType == AllocationInterfaceEnum.Dali))
                {
                    passwordEntries.Clear();
                }
            }

            if (passwordEntries.Count == 0)
            {
                // check for the old key.mp
                passwordEntries = DataMapping.FindAllPropertyBySimpleID(ecg, "key.mp");
            }

            // With no password property at all both panels are hidden. LockPassword is then 0 and
            // UpdatePasswordTaskOptions turns unlocking off.
            if (passwordEntries.Count == 0)
            {
                IsConfigLockVisible = false;
                IsOemKeyVisible = false;
            }
            else
            {

                // Because the option of key.mp at driver point of view is useless in standard programming
                // The proper way is NOT to read anything from driver but only display in interface.
                // In specific case, the value can be read or programmed.
                var keyMpProperty = DataMapping.FindPropertyBySimpleID(ecg, "key.mp");
                // Only a key.mp property whose SimpleMapping parses to the OEM or OtConfig index
                // shows the OEM key panel. Every other case, including a device that has only
                // CurrentPwd, shows the four-byte lock.
                if (keyMpProperty != null && int.TryParse(keyMpProperty.SimpleMapping, out int keyMpPropertyIndex) && (keyMpPropertyIndex == SimplePasswordMappings.OEM || keyMpPropertyIndex == SimplePasswordMappings.OtConfig))
                {
                    IsOemKeyVisible = true;
                    IsConfigLockVisible = false;
                }
                else
                {
                    IsOemKeyVisible = false;
                    IsConfigLockVisible = true;
                }

                // The lock flag starts false and becomes true at the first entry whose readback is
                // nonzero. The loop stops there, so the message appears at most once.
                Shared.IsProgrammingLockEnabled = false;
                foreach (var item in passwordEntries)
                {
                    try
                    {
                        if (ExtractPropertyDataFromReadback(item, ecg, ecgData) != 0)
                        {
                            // inform the user that the device is locked
                            System.Windows.MessageBox.Show(LangStrings.tDriverIsLockedEnterPassword);
                            Shared.IsProgrammingLockEnabled = true;
                            break;
                        }
                    }
                    catch
                    {
                        CommonWpfUtils.ErrorBox(LangStrings.tInvalidReadbackData);
                        return false;
                    }
                }
            }

            // Password inputs are not read from the device; they are cleared, so a password typed
            // for an earlier device does not carry over.
            MskPassword0 = 0;
            MskPassword1 = 0;
            MskPassword2 = 0;
            MskPassword3 = 0;
            OemKey = 0;
            IsPasswordHidden = false;
            SwitchActiveConfig(ConfigurationViewsEnum.OutputCurrent);
            return true;
        }

        /// <summary>
        /// Writes the view's choices into the luminaire's first device description. Programming is
        /// switched off for operating modes and DALI properties. The cur.0 subdevice has all its
        /// properties marked to skip and is enabled before SetMappedOutputCurrentValue receives the
        /// current and tuning factor. The optional LED-set flag and the key.mp password properties
        /// follow.
        /// </summary>
        public bool UpdateConfigurationToEcgData(LuminaireDescriptionData lum)
        {
            var ecgData = lum.GetFirstEcg();
            if (ecgData.OperatingModes != null)
                ecgData.OperatingModes.Programming = false;
            if (ecgData.DALIProperties != null)
                ecgData.DALIProperties.Programming = false;
            ecgData.SimpleData.OrderCode = Shared.OrderCodeEdit;

            var outputCurrentMapping = DataMapping.FindPropertyBySimpleID(ecgData, "cur.0");
            if (outputCurrentMapping == null)
            {
                CommonWpfUtils.ErrorBox(LangStrings.tInvalidEcgData);
                return false;
            }

            var subDeviceOutCurrent = DataMapping.FindSubdeviceBySimpleID(ecgData, "cur.0");
            subDeviceOutCurrent.MarkAllPropertiesToSkip();
            subDeviceOutCurrent.Programming = true;
            
            if (!DataMapping.SetMappedOutputCurrentValue(outputCurrentMapping, ecgData, Shared.OutputCurrent, TuningFactorValue))
            {
                CommonWpfUtils.ErrorBox(LangStrings.tDataMappingFailed);
                LoggerEngine.Add(ToString(), LogMessageSeverity.Error, LogDestination.Product, $"Mapping Failed! ECG: {ecgData.GetDeviceName()},  ID: {Common.Utils.ParseIntOrZero(outputCurrentMapping.SimpleMapping)}, current: {Shared.OutputCurrent}");
                return false;
            }
            // Stored as text; a current of 350 becomes "350 mA".
            ecgData.SimpleData.ProgrammingCurrent = $"{Shared.OutputCurrent.ToString()} mA";


            var ledSetActiveMapping = DataMapping.FindPropertyBySimpleID(ecgData, "EnLedset");
            // Enables the EnLedset subdevice and clears the skip flag on that one property; its
            // value is not changed here.
            if (ledSetActiveMapping != null)
            {
                var subDeviceLedSet = DataMapping.FindSubdeviceBySimpleID(ecgData, "EnLedset");
                subDeviceLedSet.Programming = true;
                ledSetActiveMapping.InternalSkipProgramming = false;
            }

            // Writing uses only key.mp properties, never CurrentPwd, even when the lock state was
            // read from CurrentPwd.
            var subDevices = DataMapping.FindAllSubdeviceBySimpleID(ecgData, "key.mp");
            var passwordMappings = DataMapping.FindAllPropertyBySimpleID(ecgData, "key.mp");

            // With the lock enabled, each key.mp property gets LockPassword and is recorded as
            // rework data. With the lock disabled, protection programming is turned off on each
            // key.mp subdevice. A failure on any item returns false, and items handled before it
            // stay changed.
            if (Shared.IsProgrammingLockEnabled)
            {
                if (passwordMappings.Count > 0)
                {
                    foreach (var propertyItem in passwordMappings)
                    {

                        if (!DataMapping.SetMappedProtectionKey(propertyItem, ecgData, LockPassword))
                        {
                            CommonWpfUtils.ErrorBox(LangStrings.tDataMappingFailed);
                            LoggerEngine.Add(ToString(), LogMessageSeverity.Error, LogDestination.Product, $"Mapping Failed! Unknown password mapping! ECG: {ecgData.GetDeviceName()},  ID: {Common.Utils.ParseIntOrZero(outputCurrentMapping.SimpleMapping)}");
                            return false;
                        }
                        DataMapping.SetLumReworkData(propertyItem, lum, LockPassword);
                    }

                    // temp fix for the old proto driver oem key. We don't know if it is not a port issue. However, 
                    // since specification is unknown we won't try to fix it for now
                    if (Common.Utils.ParseIntOrZero(passwordMappings.First().SimpleMapping) == SimplePasswordMappings.OEM ) //special case for OEM proto
                    {
                        lum.MetaData.OEM.code = LockPassword.ToString(); // because 32bit OEM lock is not on device's permanent memory. It will be lost after PS. We will save LockPassword here on PC instead!!
                        // Marks the OEM metadata for programming with the full stored code rather
                        // than a partial lock.
                        lum.MetaData.OEM.LockPartial = false;
                        lum.MetaData.OEM.toBeProgrammed = true;
                    }
                }
            }
            else
            {
                if (subDevices.Count > 0)
                {
                    foreach (var subDeviceItem in subDevices)
                    {
                        var targetProperty = subDeviceItem.Properties.Where(x => x.SimpleID.StrCmp("key.mp")).FirstOrDefault();

                        if (!DataMapping.DisableProtectionProgramming(targetProperty, subDeviceItem, ecgData))
                        {
                            CommonWpfUtils.ErrorBox(LangStrings.tDataMappingFailed);
                            LoggerEngine.Add(ToString(), LogMessageSeverity.Error, LogDestination.Product, $"Mapping Failed! Unknown password mapping! ECG: {ecgData.GetDeviceName()},  ID: {Common.Utils.ParseIntOrZero(outputCurrentMapping.SimpleMapping)}");
                            return false;
                        }
                        // Rework data is recorded here too, using whatever LockPassword currently
                        // holds.
                        DataMapping.SetLumReworkData(targetProperty, lum, LockPassword);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Clears only the shared lock flag; the password inputs keep their values.
        /// </summary>
        public void ResetPasswordSetting()
        {
            Shared.IsProgrammingLockEnabled = false;
        }

        /// <summary>
        /// Checks run in order: invalid inputs first, then a zero password while the lock is
        /// enabled, then LED-set mode, which this tool refuses. The first failure shows its message
        /// and returns true. Because 0 counts as not set, a lock password of 0x00000000 can never
        /// be programmed.
        /// </summary>
        public bool HasErrors()
        {
            if (HasCurrentError() || (Shared.IsProgrammingLockEnabled && instance.HasPasswordError())) // check for invalid values first..
            {
                CommonWpfUtils.ErrorBox(LangStrings.tCheckconfiguration);
                return true;
            }
            if (Shared.IsProgrammingLockEnabled && this.LockPassword == 0)
            {
                CommonWpfUtils.ErrorBox(LangStrings.tPasswordNotSet);
                return true;
            }
            if (IsLedsetSelected)
            {
                CommonWpfUtils.ErrorBox(LangStrings.tFixedModeOnly);
                return true;
            }
            return false;
        }

        public void UpdatePasswordTaskOptions(ProgrammingTaskOption options)
        {
            // Unlocking is requested whenever either password panel is visible, whether or not the
            // lock is enabled. The key is LockPassword as eight uppercase hex digits; 0x0012ABCD
            // gives "0012ABCD".
            if (IsConfigLockVisible || IsOemKeyVisible)
            {
                options.UnlockEcg = true;
                options.UnlockKey = this.LockPassword.ToString("X8");
            }
            else
            {
                options.UnlockEcg = false;
                options.UnlockKey = null;
            }
        }

        /// <summary>
        /// Passes the chosen file and the name password.dat to selvolix_decoder, and treats a null
        /// result as an invalid file. Otherwise PasswordStorage decodes the result and its hex
        /// password is parsed. A Master password fills the four lock bytes and an Oem password
        /// fills OemKey, each only when its panel is visible. Every other outcome shows an error
        /// and leaves the inputs unchanged, and cancelling the dialog does nothing.
        /// </summary>
        private void ImportPassword()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Password File (*.osrpwd)|*.osrpwd|All Files (*.*)|*.*";
            dialog.Multiselect = false; // we don't need to import more than one at a time
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && System.IO.File.Exists(dialog.FileName))
            {
                string xmlData = selvolix_decoder.RetriedAndDecodedFileFromOsrtup(dialog.FileName, "password.dat", true);
                if (xmlData == null)
                {
                    CommonWpfUtils.ErrorBox(LangStrings.tInvalidPasswordFile);
                }
                else
                {
                    var tmpPwd = PasswordStorage.Decode(xmlData);
                    uint temporaryPasswordValue;

                    // Every "0x" is removed before parsing, so "0x12345678" and "12345678" give
                    // the same value; the number must fit in 32 bits.
                    if (tmpPwd == null || !uint.TryParse(tmpPwd.Password.Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out temporaryPasswordValue))
                    {
                        CommonWpfUtils.ErrorBox(LangStrings.tInvalidPasswordFile);
                    }
                    else if (tmpPwd.Type.StrCmp("Master"))
                    {
                        if (IsConfigLockVisible)
                        {
                            // GetBytes follows machine byte order, so the bytes are reversed on
                            // big-endian machines to keep pwdBytes[0] as the low byte, and
                            // LockPassword rebuilds the same value. Example: 0x12345678 gives
                            // MskPassword0 = 0x78 and MskPassword3 = 0x12.
                            byte[] pwdBytes = BitConverter.GetBytes(temporaryPasswordValue);
                            if (!BitConverter.IsLittleEndian)
                            {
                                Array.Reverse(pwdBytes);
                            }
                            IsPasswordHidden = true;
                            MskPassword0 = pwdBytes[0];
                            MskPassword1 = pwdBytes[1];
                            MskPassword2 = pwdBytes[2];
                            MskPassword3 = pwdBytes[3];
                        }
                        else
                        {
                            CommonWpfUtils.ErrorBox(LangStrings.tIncorrectPasswordMaster);
                        }
                    }
                    else if (tmpPwd.Type.StrCmp("Oem"))
                    {
                        if (IsOemKeyVisible)
                        {
                            IsPasswordHidden = true;
                            OemKey = temporaryPasswordValue;
                        }
                        else
                        {
                            CommonWpfUtils.ErrorBox(LangStrings.tIncorrectPasswordOEM);
                        }
                    }
                    else
                    {
                        CommonWpfUtils.ErrorBox(LangStrings.tInvalidPasswordFile);
                    }
                }
            }
        }
        /// <summary>
        /// Clears both password forms and unhides the entry; the lock flag in Shared is left as it
        /// is.
        /// </summary>
        private void ResetPassword()
        {
            MskPassword0 = 0;
            MskPassword1 = 0;
            MskPassword2 = 0;
            MskPassword3 = 0;
            OemKey = 0;
            IsPasswordHidden = false;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing fields for the properties above. All code here writes them through those
        /// properties, so each change raises PropertyChanged.
        /// </summary>
        bool _IsConfigCurrentSelected;
        bool _IsConfigCloSelected;
        bool _IsConfiLockSelected;
        bool _IsOemKeySelected;
        bool _IsLedsetSelected;
        bool _IsFixedCurrentSelected;
        int _MaximumCurrent;
        int _MiniumCurrent;
        bool _IsProgrammingCurrentEnabled;
        bool _IsProgrammingCloEnabled;
        bool _IsCloConfigurationVisible;
        bool _IsConfigLockVisible;
        bool _IsOemKeyVisible;
        bool _IsPasswordHidden;
        byte _MskPassword0;
        byte _MskPassword1;
        byte _MskPassword2;
        byte _MskPassword3;
        uint _OemKey;
    }
}
