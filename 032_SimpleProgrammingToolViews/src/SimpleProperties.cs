/*
 * Two constant holders: integer codes for property mappings, and string identifiers for individual
 * properties.
 */
namespace SimpleProgrammingTool.Views
{
    public static class SimplePropertiesMappings
    {
        public const int Default = 0;
        public const int FitNFC2 = 5;
        public const int FitNFC3 = 24;
        public const int FitFudan = 33;
    }
    /// <summary>
    /// The strings do not follow the constant names (OperatingCurrent holds "cur.0"), so editing a
    /// value changes the identifier itself, not just a label.
    /// </summary>
    public static class SimplePropertiesIDs
    {
        public const string LedsetEnabled = "EnLedset";
        public const string OperatingCurrent = "cur.0";
        public const string MasterPassword = "key.mp";
        public const string CurrentPassword = "CurrentPwd";
        public const string TuningFactor = "tf.set";
        public const string PwmPulseWidth = "PWM";
    }
}
