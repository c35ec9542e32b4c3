using System.Windows;
using RentaVik.ProgrammingCommon;

namespace RentaVik.CommonWpf.Views
{
    /// <summary>
    /// Dialog that scans for Bluetooth readers; AddBtDeviceVM sets SelectedInterface and closes it.
    /// </summary>
    public partial class AddBtDevice : Window
    {
        public ProgrammingInterfaceBase SelectedInterface { get; set; }

        public AddBtDevice()
        {
            InitializeComponent();
        }
    }
}
