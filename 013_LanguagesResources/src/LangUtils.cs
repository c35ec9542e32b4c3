using System.Globalization;
using Languages.Resources;

namespace RentaVik.Languages
{
    /// <summary>
    /// Looks a message key (as the engines report it) up in LangStrings; a key that has no text
    /// is shown as it is. Written for the WPF apps 032 and 035, which call it.
    /// </summary>
    public static class LangUtils
    {
        public static string GetString(string key, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(key))
                return key;
            return LangStrings.ResourceManager.GetString(key, culture) ?? key;
        }
    }
}
