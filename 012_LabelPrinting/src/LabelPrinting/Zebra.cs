using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using RentaVik.XmlData;
using System.Management;

namespace LabelPrinting
{
    /// <summary>
    /// Helper for sending raw data to printers.
    /// </summary>
    public static class Zebra
    {
        #region Dllimport

        // Structure and API declarions:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        /// <summary>
        /// Open Printer handle
        /// </summary>
        /// <param name="szPrinter"></param>
        /// <param name="hPrinter"></param>
        /// <param name="pd"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        /// <summary>
        /// Close printer
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Start Doc Printer
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <param name="level"></param>
        /// <param name="di"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        /// <summary>
        /// End Doc Printer
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>
        /// Start page
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool StartPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// End page
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Write file to printer
        /// </summary>
        /// <param name="hPrinter"></param>
        /// <param name="pBytes"></param>
        /// <param name="dwCount"></param>
        /// <param name="dwWritten"></param>
        /// <returns></returns>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);
        #endregion

        /// <summary>
        /// Helper function: Send stream to printer
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="pBytes"></param>
        /// <param name="dwCount"></param>
        /// <returns></returns>
        public static int SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
        {
            // Returns 0 when the whole send succeeded, otherwise the last Win32 error code taken
            // after the first failing call.
            Int32 dwError = 0;
            Int32 dwWritten = 0;
            IntPtr hPrinter = new IntPtr(0);
            DOCINFOA di = new DOCINFOA();
            bool bSuccess = false;
            // The document name is only what shows in the print queue. It has no effect on the
            // label.
            di.pDocName = "My C#.NET RAW Document";
            // RAW sends the bytes to the printer as they are, with no driver rendering, so the
            // caller's data must already be in the printer's own command language.
            di.pDataType = "RAW";

            // Every step is nested so that each successful Open or Start call is paired with its
            // End or Close, even when a later step fails.
            if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
            {
                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        // Only the WritePrinter result sets success. If OpenPrinter,
                        // StartDocPrinter or StartPagePrinter fails, bSuccess stays false and the
                        // error below comes from that call.
                        bSuccess = WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
                        // EndPagePrinter, EndDocPrinter and ClosePrinter results are ignored, so a
                        // failure while closing still counts as success if the write went through.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
                ClosePrinter(hPrinter);
            }

            // GetLastWin32Error works here because the imports set SetLastError. It must be read
            // before any other P/Invoke call overwrites it.
            if (bSuccess == false)
            {
                dwError = Marshal.GetLastWin32Error();
            }

            return dwError;
        }

        /// <summary>
        ///  sent file to printer
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="szFileName"></param>
        /// <returns></returns>
        public static int SendFileToPrinter(string szPrinterName, string szFileName)
        {
            // Open the file.
            FileStream fs = new FileStream(szFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Create a BinaryReader on the file.
            BinaryReader br = new BinaryReader(fs);
            // This array is allocated but never used. The data comes from ReadBytes below.
            Byte[] bytes = new Byte[fs.Length];

            // Convert.ToInt32 throws OverflowException for files of 2 GB or more, because
            // WritePrinter takes an Int32 count.
            var nLength = Convert.ToInt32(fs.Length);
            // Read contents of the file into the array.
            byte[] bData = br.ReadBytes(nLength);
            // Close the reader and the file.
            br.Close();
            // The printer API needs a pointer to unmanaged memory, so the managed bytes are copied
            // into a CoTaskMem block that this method owns and frees after the send.
            IntPtr pUnmanagedBytes = new IntPtr(0);
            // Allocate some unmanaged memory for those bytes.
            pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
            // Copy the managed byte array into the unmanaged array.
            Marshal.Copy(bData, 0, pUnmanagedBytes, nLength);
            // Send the unmanaged bytes to the printer.
            int nError = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, nLength);
            // Free the unmanaged memory that you allocated earlier.
            Marshal.FreeCoTaskMem(pUnmanagedBytes);
            
            // If anything throws between AllocCoTaskMem and FreeCoTaskMem, the unmanaged block is
            // not freed. The stream is also left open if ReadBytes throws.
            return nError;
        }

        /// <summary>
        /// // when only strings are sent
        /// </summary>
        /// <param name="szPrinterName"></param>
        /// <param name="szString"></param>
        /// <returns></returns>
        public static int SendStringToPrinter(string szPrinterName, string szString)
        {
            // The count is the number of characters, not bytes. It matches the byte count only
            // while every character becomes one ANSI byte.
            IntPtr pBytes;
            Int32 dwCount;
            // How many characters are in the string?
            dwCount = szString.Length;
            // Assume that the printer is expecting ANSI text, and then convert
            // the string to ANSI text.
            pBytes = Marshal.StringToCoTaskMemAnsi(szString);
            // Send the converted ANSI string to the printer.
            int nError = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
            // StringToCoTaskMemAnsi allocates with CoTaskMem, so it must be released with
            // FreeCoTaskMem.
            Marshal.FreeCoTaskMem(pBytes);

            // Returns the Win32 error from SendBytesToPrinter, with 0 meaning success.
            return nError;
        }

        /// <summary>
        /// Sends the data over a plain TCP connection instead of the Windows spooler. Returns false
        /// on any exception, such as a refused connection or an unreachable host, and true
        /// otherwise.
        /// </summary>
        public static bool SendStringToPrinterTcp(string data, IPAddress ip, int port)
        {
            try
            {
                TcpClient client = new TcpClient();
                client.Connect(ip, port);

                // StreamWriter uses UTF-8 by default, unlike the ANSI conversion in
                // SendStringToPrinter, so non-ASCII characters become multi-byte sequences.
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.Write(data);
                // Flush before Close so the buffered text reaches the socket before the connection
                // is torn down.
                writer.Flush();

                writer.Close();
                // If an exception occurs after Connect, the client and writer are not closed.
                client.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists the installed printers through the WMI Win32_Printer class. This runs only on
        /// Windows, where WMI is available.
        /// </summary>
        public static List<PrinterEntry> GetAllPrinters()
        {
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * from Win32_Printer");
            List<PrinterEntry> result = new List<PrinterEntry>();

            ManagementObjectCollection collection = query.Get();

            foreach (ManagementBaseObject managementObject in collection)
            {
                var nameValue = managementObject.GetPropertyValue("Name");
                var driverNameValue = managementObject.GetPropertyValue("DriverName");
                var statusValue = managementObject.GetPropertyValue("Status");
                var defaultValue = managementObject.GetPropertyValue("Default");
                var networkValue = managementObject.GetPropertyValue("Network");

                // WMI properties can come back null, so text fields default to an empty string and
                // flags default to false.
                string name = nameValue == null ? "" : (string)nameValue;
                string driverName = driverNameValue == null ? "" : (string)driverNameValue;
                string status = statusValue == null ? "" : (string)statusValue;
                bool isDefault = defaultValue != null && (bool)defaultValue;
                bool isNetwork = networkValue != null && (bool)networkValue;

                result.Add(new PrinterEntry(name, driverName, status, isDefault, isNetwork));
            }

            return result;
        }
    }
}
