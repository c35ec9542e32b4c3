/*
 * Code-behind for a WPF user control whose constructor loads its XAML-defined content.
 */
namespace SimpleProgrammingTool.Views
{
    public partial class SettingsPane : System.Windows.Controls.UserControl
    {
        public SettingsPane()
        {
            InitializeComponent();
        }
    }
}
