using System.Globalization;
using System.Windows.Controls;

namespace SimpleProgrammingTool.Views
{
    /// <summary>
    /// Validates the output current typed in the configuration view against the limits of the
    /// driver that was read (set by ConfigurationViewVM.LoadconfigurationFromEcgData).
    /// </summary>
    public class OutputCurrentRule : ValidationRule
    {
        public static int Min;
        public static int Max;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (!int.TryParse(value as string, NumberStyles.Integer, cultureInfo, out int current))
                return new ValidationResult(false, Languages.Resources.LangStrings.tInvalidCurrent);
            if (current < Min || current > Max)
                return new ValidationResult(false, Languages.Resources.LangStrings.tInvalidCurrent);
            return ValidationResult.ValidResult;
        }
    }
}
