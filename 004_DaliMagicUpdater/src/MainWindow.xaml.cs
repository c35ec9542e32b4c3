/*
 * The updater's main window; the constructor only loads its XAML layout.
 */
using System.Windows;

namespace DaliMagicUpdater
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
