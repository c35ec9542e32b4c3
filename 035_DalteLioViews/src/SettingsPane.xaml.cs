/*
 * A settings control that keeps its most recently built instance in a static field and reports
 * whether its key entry boxes fail binding validation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DalteLio.Views
{
    /// <summary>
    /// Interaction logic for SettingsPane.xaml
    /// </summary>
    public partial class SettingsPane : UserControl
    {
        public static SettingsPane instance;

        public SettingsPane()
        {
            InitializeComponent();
            // Each new SettingsPane overwrites this field, so it points to the latest one built.
            instance = this;
        }

        public bool hasKeyPageErrors()
        {
            // Disabled boxes are skipped, so an error left in a disabled box does not count.
            if (MskKeyText0.IsEnabled && Validation.GetHasError(MskKeyText0))
            {
                return true;
            }
            if (MskKeyText1.IsEnabled && Validation.GetHasError(MskKeyText1))
            {
                return true;
            }
            if (MskKeyText2.IsEnabled && Validation.GetHasError(MskKeyText2))
            {
                return true;
            }
            if (MskKeyText3.IsEnabled && Validation.GetHasError(MskKeyText3))
            {
                return true;
            }

            if (OemKeyText.IsEnabled && Validation.GetHasError(OemKeyText))
            {
                return true;
            }

            return false;
        }
    }
}
