/*
 * Shows a modal dialog that runs an update worker through its view model and removes the title-bar
 * system menu once loaded, so the user cannot close it there. With no worker, the dialog closes
 * itself with a false result as soon as it loads. The button closes it with a true result.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RentaVik.CommonWpf.Views;

/// <summary>
/// Interaction logic for CheckUpdatesDialog.xaml
/// </summary>
public partial class CheckUpdatesDialog : Window
{
    //  https://stackoverflow.com/questions/2469962/wpf-disabling-the-close-window-button

    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x80000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public CheckUpdatesDialog(IUpdateWorker updateWorker)
    {
        InitializeComponent();
        Loaded += CheckUpdatesDialog_Loaded;

        if (updateWorker != null)
        {
            ((CheckUpdatesVM)DataContext).SetWorkerAndStart(updateWorker);
        }
        else
        {
            // Setting DialogResult on Loaded closes the modal dialog at once, returning false to
            // the ShowDialog caller.
            Loaded += (s, e) => DialogResult = false;
        }
    }

    private void CheckUpdatesDialog_Loaded(object sender, RoutedEventArgs e)
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        // Clearing the WS_SYSMENU bit hides the system menu and close button. The window handle
        // exists only after loading, hence this handler.
        SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
