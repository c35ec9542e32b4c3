using System.Configuration;

namespace SimpleProgrammingTool.Properties
{
    /// <summary>
    /// The tool's user settings (not in the first commit; written for the settings pane): the
    /// programming interface chosen last, by type and ID. Kept per user by ApplicationSettingsBase.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string OptionsPiID { get => (string)this["OptionsPiID"]; set => this["OptionsPiID"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int OptionsPiType { get => (int)this["OptionsPiType"]; set => this["OptionsPiType"] = value; }
    }
}
