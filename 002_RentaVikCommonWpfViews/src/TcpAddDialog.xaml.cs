/*
 * A WPF dialog that takes an IPv4 address and port for a TCP NFC reader, checks that a reader
 * answers there, and keeps what it reported. The octet and port boxes accept only digit keys, and
 * period or Tab moves focus forward. The Check button validates every box, runs
 * InterfacesScan.CheckTpcNfcReader on a worker task, and on success fills the reader properties
 * and enables Add. Add sets DialogResult to true and Close sets it to false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RentaVik.CommonHw;

namespace RentaVik.CommonWpf.Views;

/// <summary>
/// Interaction logic for TcpAddDialog.xaml
/// </summary>
public partial class TcpAddDialog : Window
{
    public string ReaderIpAddress { get; private set; }
    
    public string ReaderSerialNumber { get; private set; }
    
    public string ReaderVersion { get; private set; }
    
    public uint ReaderType { get; private set; }
    
    public TcpAddDialog()
    {
        InitializeComponent();
        
        // Default port shown when the dialog opens; the user may change it.
        txtPort.Text = "10001";
    }

    /// <summary>
    /// Period, keypad decimal or Tab is swallowed and moves focus to the next octet box. Any key
    /// that is neither a top-row nor a keypad digit is also swallowed, so only digits reach the
    /// box.
    /// </summary>
    private void txtIp0_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.OemPeriod || e.Key == Key.Decimal || e.Key == Key.Tab)
        {
            e.Handled = true;
            txtIp1.Focus();
        }

        if ((e.Key < Key.D0 || e.Key > Key.D9) &&
            (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            e.Handled = true;
    }

    private void txtIp1_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.OemPeriod || e.Key == Key.Decimal || e.Key == Key.Tab)
        {
            e.Handled = true;
            txtIp2.Focus();
        }

        if ((e.Key < Key.D0 || e.Key > Key.D9) &&
            (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            e.Handled = true;
    }

    private void txtIp2_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.OemPeriod || e.Key == Key.Decimal || e.Key == Key.Tab)
        {
            e.Handled = true;
            txtIp3.Focus();
        }

        if ((e.Key < Key.D0 || e.Key > Key.D9) &&
            (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            e.Handled = true;
    }
    
    /// <summary>
    /// In the last octet a period is not a digit, so it is swallowed; only Tab jumps, to the port
    /// box.
    /// </summary>
    private void txtIp3_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab)
        {
            e.Handled = true;
            txtPort.Focus();
        }

        if ((e.Key < Key.D0 || e.Key > Key.D9) &&
            (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            e.Handled = true;
    }

    private void txtPort_KeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key < Key.D0 || e.Key > Key.D9) &&
            (e.Key < Key.NumPad0 || e.Key > Key.NumPad9))
            e.Handled = true;
    }

    private async void btnCheck_Click(object sender, RoutedEventArgs e)
    {
        var readerSerialNumber = string.Empty;
        var readerVersion = string.Empty;
        var readerId = 0u;
        
        // Boxes are checked in order, and the first empty, non-numeric or out-of-range one is
        // cleared and ends the check. For example, "256" in the third box clears that box and
        // nothing is scanned.
        if (string.IsNullOrEmpty(txtIp0.Text) || !int.TryParse(txtIp0.Text, out var value) || value <  0 || value > 255)
        {
            txtIp0.Text = "";
            return;
        }
        
        if (string.IsNullOrEmpty(txtIp1.Text) || !int.TryParse(txtIp1.Text, out value) || value <  0 || value > 255)
        {
            txtIp1.Text = "";
            return;
        }
        
        if (string.IsNullOrEmpty(txtIp2.Text) || !int.TryParse(txtIp2.Text, out value) || value <  0 || value > 255)
        {
            txtIp2.Text = "";
            return;
        }
        
        if (string.IsNullOrEmpty(txtIp3.Text) || !int.TryParse(txtIp3.Text, out value) || value <  0 || value > 255)
        {
            txtIp3.Text = "";
            return;
        }

        if (string.IsNullOrEmpty(txtPort.Text) || !int.TryParse(txtPort.Text, out value) || value < 0 || value > 65535)
        {
            txtPort.Text = "";
            return;
        }

        // The inputs are locked and the progress bar spins during the scan; both outcomes restore
        // them below.
        btnCheck.IsEnabled = false;
        borderAddress.IsEnabled = false;
        prgBar.IsIndeterminate = true;
        
        var ip = $"{txtIp0?.Text.Trim()}.{txtIp1?.Text.Trim()}.{txtIp2?.Text.Trim()}.{txtIp3?.Text.Trim()}:{txtPort?.Text.Trim()}";
        // The scan blocks, so it runs on the thread pool to keep the UI responsive. Its out
        // arguments write into the captured locals, which are read after the await.
        var task = new Task<bool>(() => InterfacesScan.CheckTpcNfcReader(ip, out readerSerialNumber, out readerId, out readerVersion));
        
        task.Start();
        if (await task)
        {
            ReaderIpAddress = ip.Trim();
            ReaderSerialNumber = readerSerialNumber;
            ReaderVersion = readerVersion;
            ReaderType = readerId;
            txtStatus.Text = $"{(global::Languages.Resources.LangStrings.wFound)}{Environment.NewLine}S/N: {readerSerialNumber}";
            btnAdd.IsEnabled = true;
        }
        else
        {
            // A failed check disables Add, so values from an earlier success cannot be confirmed
            // for a different address.
            txtStatus.Text = $"{(global::Languages.Resources.LangStrings.tNotFound)}";
            btnAdd.IsEnabled = false;
        }

        btnCheck.IsEnabled = true;
        borderAddress.IsEnabled = true;
        prgBar.IsIndeterminate = false;
    }

    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window, and ShowDialog returns this value.
        DialogResult = true;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
