/*
 * Declares the app's user-scoped settings as typed properties over ApplicationSettingsBase's
 * string-keyed indexer. Each getter casts the indexer's object back to its declared type, and a
 * setting with nothing stored yet starts from its DefaultSettingValue text converted to that type.
 * Every view model shares the one instance reached through Default, and changes stay in memory
 * until Save is called on it.
 */
using System.Configuration;

namespace DalteLio.Properties
{
    /// <summary>
    /// The app's user settings (the designer file is not in the first commit; written from the
    /// settings its view models read and write). Kept per user by ApplicationSettingsBase.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that reads and writes through Default are
        /// serialized across threads, and every caller of Default sees the same values.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Each indexer key must match its property name exactly, since the key is how the setting
        /// is found. A mismatched key makes the indexer throw instead of returning a value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AdminIsLocked { get => (bool)this["AdminIsLocked"]; set => this["AdminIsLocked"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AdminPassword { get => (string)this["AdminPassword"]; set => this["AdminPassword"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AllowMultipleSnProgramming { get => (bool)this["AllowMultipleSnProgramming"]; set => this["AllowMultipleSnProgramming"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool CheckUpdatesStartup { get => (bool)this["CheckUpdatesStartup"]; set => this["CheckUpdatesStartup"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowResetAgain { get => (bool)this["DontShowResetAgain"]; set => this["DontShowResetAgain"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowResetAllAgain { get => (bool)this["DontShowResetAllAgain"]; set => this["DontShowResetAllAgain"] = value; }

        /// <summary>
        /// The default text "30" becomes the int 30 on first read; a default that cannot be
        /// converted to int would fail at that point.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("30")]
        public int FamilyProgrammingCacheLife { get => (int)this["FamilyProgrammingCacheLife"]; set => this["FamilyProgrammingCacheLife"] = value; }

        // "xxx": no folder set; SettingsPaneVM then puts the Reports folder in its place.
        [UserScopedSetting, DefaultSettingValue("xxx")]
        public string LogFileLocation { get => (string)this["LogFileLocation"]; set => this["LogFileLocation"] = value; }

        [UserScopedSetting, DefaultSettingValue("30")]
        public int LogFileRetention { get => (int)this["LogFileRetention"]; set => this["LogFileRetention"] = value; }

        [UserScopedSetting, DefaultSettingValue("DalteLio")]
        public string LogFileTitle { get => (string)this["LogFileTitle"]; set => this["LogFileTitle"] = value; }

        /// <summary>
        /// A bool default must be text that parses as a bool, such as "True" or "False".
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool LoggingEnabled { get => (bool)this["LoggingEnabled"]; set => this["LoggingEnabled"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int OptionsAntennaPower { get => (int)this["OptionsAntennaPower"]; set => this["OptionsAntennaPower"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int OptionsAntennaPowerCpr { get => (int)this["OptionsAntennaPowerCpr"]; set => this["OptionsAntennaPowerCpr"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OptionsDisablePowerOnCheck { get => (bool)this["OptionsDisablePowerOnCheck"]; set => this["OptionsDisablePowerOnCheck"] = value; }

        /// <summary>
        /// With an empty default, this getter returns an empty string rather than null until a
        /// value is set.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string OptionsLabelDefinition { get => (string)this["OptionsLabelDefinition"]; set => this["OptionsLabelDefinition"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OptionsLabelPrintingEnable { get => (bool)this["OptionsLabelPrintingEnable"]; set => this["OptionsLabelPrintingEnable"] = value; }

        /// <summary>
        /// "--" is the code that LanguageEntry gives the system's language, so a user who has never
        /// picked one follows the system culture.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("--")]
        public string OptionsLanguage { get => (string)this["OptionsLanguage"]; set => this["OptionsLanguage"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string OptionsPiID { get => (string)this["OptionsPiID"]; set => this["OptionsPiID"] = value; }

        /// <summary>
        /// This is stored as a plain int, so whatever reads it has to map the number back to an
        /// interface type itself.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int OptionsPiType { get => (int)this["OptionsPiType"]; set => this["OptionsPiType"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool OptionsProgrammingSound { get => (bool)this["OptionsProgrammingSound"]; set => this["OptionsProgrammingSound"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string OptionsSpoolingFolder { get => (string)this["OptionsSpoolingFolder"]; set => this["OptionsSpoolingFolder"] = value; }

        // An empty recent-files list: "[]" in the Base64 JSON form that MainWindowVM reads.
        [UserScopedSetting, DefaultSettingValue("W10=")]
        public string RecentFilesListStore { get => (string)this["RecentFilesListStore"]; set => this["RecentFilesListStore"] = value; }

        /// <summary>
        /// UseZebra, ZebraLabelDefinition and ZebraPrinterName are separate settings and are not
        /// checked against each other here. Turning UseZebra on leaves the other two empty until
        /// they are set.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseZebra { get => (bool)this["UseZebra"]; set => this["UseZebra"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ZebraLabelDefinition { get => (string)this["ZebraLabelDefinition"]; set => this["ZebraLabelDefinition"] = value; }

        /// <summary>
        /// This is the last setting. A new one needs the same attribute pair and a matching indexer
        /// key, or it will not be stored per user.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ZebraPrinterName { get => (string)this["ZebraPrinterName"]; set => this["ZebraPrinterName"] = value; }
    }
}
