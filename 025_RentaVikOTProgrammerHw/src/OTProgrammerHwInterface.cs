/*
 * Drives a serial-attached programmer box through a line-based text protocol. Each command clears
 * the input buffer, writes a line ending in CR LF, sleeps for a per-command delay taken from
 * OTCommands, and then reads the reply. PingCombox, called directly or through Connect, opens the
 * port and sets IsDeviceReady. Most commands check that flag and return false or null without
 * touching the port when it is false. Byte and word access goes through GETB, SETB, GETW and SETW.
 * The driver-detection methods poll GETW 2 for a numeric model ID, and haltRequest lets the user
 * abort them with UserHaltRequest; most other failures are caught and reported through OnLog.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;

namespace RentaVik.OTProgrammerHw
{

    /// <summary>
    /// The class is itself the SerialPort, so it owns the handle and every open, close and dispose
    /// below acts on that one port.
    /// </summary>
    public class OTProgrammerHwInterface : SerialPort, ILogger
    {
        enum OTProgrammerOperationStatus
        {
            Good = 0,
            Timeout,
            Error
        }

        enum SupplyStatus
        {
            Unknown = 0,
            On,
            Off
        }

        public event EventHandler<LogEventArgs> OnLog;
        /// <summary>
        /// Messages are dropped when no handler is attached to OnLog.
        /// </summary>
        protected void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            if (OnLog != null)
                OnLog(this, new LogEventArgs(src, severity, destination, message));
        }

        /// <summary>
        /// Only GetVersion sets this, so it reads 0 until a version query succeeds.
        /// </summary>
        private float firmwareVersion;
        /// <summary>
        /// Checked only in CheckOTDriver and the two wait loops, which throw UserHaltRequest when
        /// cancellation is requested.
        /// </summary>
        private readonly CancellationToken haltRequest;

        /// <summary>
        /// Only the port name and token are stored; the port is not opened here, and the serial
        /// settings stay at SerialPort defaults until InitSerialPortSettings is called.
        /// </summary>
        public OTProgrammerHwInterface(string comPort, CancellationToken haltRequestToken)
        {
			this.PortName = comPort;
            haltRequest = haltRequestToken;
        }
        /// <summary>
        /// Set true by a ping that got any reply and by a successful OUT 1; set false by ping
        /// errors and by a successful OUT 0.
        /// </summary>
        public bool Accessible { get; set; }
        public bool DeviceFound { get; set; }
        public string DeviceID
        {
            get
            { return this.PortName; }
        }
        public string Name
        {
            get
            { return this.PortName; }
        }
		public float FwVersion {
			get {
				return firmwareVersion;
			}
		}
        /// <summary>
        /// True only after a ping got the exact "Combox" reply on a port that is still open.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // info: IsOpen method belongs to SerialPort class and invokes win32 API CloseHandle to internally refresh port status
                return this.IsOpen && IsDeviceReady ;
            }
        }
        public bool IsDeviceReady { get; set; }
        public bool IsPowerOn
        {
            get
            {
                return Accessible;    // current platform doesn't have power switch, so keep IsPowerOn always true
            }
        }

        public bool IsVerboseOn { get; set; }

        /// <summary>
        /// Serves as the log source text in every Log call.
        /// </summary>
        public string ToString()
        {
            return string.Format("OT: Com Port: {0}, Name: {1}, FW Version: {2}", DeviceID, Name, FwVersion);
        }

        // modification of simple Dispose: 
        // based on https://msdn.microsoft.com/en-us/library/ms244737%28VS.80%29.aspx
        // and https://msdn.microsoft.com/en-us/library/b1yfkh5e%28v=vs.90%29.aspx
        public new void Dispose()
        {
            // Dispose(true) ends in base.Dispose, which releases the port; PingCombox relies on
            // this to disconnect.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false nothing is released.
        /// </summary>
        protected new virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose();
            }
        }

        /// <summary>
        /// The 100 ms timeouts make ReadLine and ReadByte throw TimeoutException soon after the box
        /// stops sending, and NewLine is both what WriteLine appends and what ReadLine waits for.
        /// </summary>
        public void InitSerialPortSettings()
        {
            //<Setup at listed in datasheet>
            this.BaudRate = 9600;
            this.ReadTimeout = 100;   // pritom, vonku toto sposobovalo vynimku <break
            this.WriteTimeout = 100;
            this.NewLine = "\r\n";
            //</Setup at listed in datasheet>
        }

        public bool PortStillExists()
        {
            try
            {
                String[] portNames = GetPortNames();
                // On Linux "COMn" opens the file ./COMn, which GetPortNames does not list.
                return portNames.Contains(PortName) || System.IO.File.Exists(PortName);
            }
            catch (Exception e)
            {
				// A failure to list ports is treated the same as the port having vanished.
				Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }
        }

        // returns TRUE, when combox was there and communication worked OK
        public bool PingCombox(bool disconnectAfterVerifying)
        {
            // Checked before Open so a vanished port returns false instead of throwing.
            if (!PortStillExists()) return false;
            try
            {
                // An already open port is reused rather than reopened.
                if (!IsOpen) Open();
                // Stale bytes are dropped so ReadLine returns the reply to this "?" and not
                // earlier output.
                DiscardInBuffer();
                WriteLine("?");     // ?\r\n 
                Thread.Sleep(OTCommands.Ping.Delay);
                string response = ReadLine();
                // Only an exact "Combox" line counts; any other reply leaves the device not ready.
                IsDeviceReady = (response == "Combox");
                if (IsDeviceReady)
                {
                    // The reply to verbose0 is not read; the next command's DiscardInBuffer clears
                    // it, and clearing the flag makes GetVersion expect a single raw byte.
                    WriteLine("verbose0");
                    Thread.Sleep(OTCommands.Verbose.Delay);
                    IsVerboseOn = false;
                }
                // The port answered without throwing, so it counts as accessible even when the
                // reply was not "Combox".
                Accessible = true;
                return IsDeviceReady;
            }
            catch (System.UnauthorizedAccessException e)
            {
				Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                Accessible = false;
                return false;
            }
            catch (Exception e)
            {
                if (!(e is System.TimeoutException)) // timeout pri vyssie uvedenom ping je normalny stav
                    Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());

                Accessible = false;
                return false;
            }
            finally  
            {
                // This runs after the return value has been computed, so the caller gets the ping
                // result even though the port is then disposed.
                if (disconnectAfterVerifying)
                {
                    IsDeviceReady = false;
                    Dispose();              // = disconnect => PortStatus will turn to NA
                }
                
            }
        }

        /// <summary>
        /// The box is pinged only when the port is closed or not yet confirmed, so repeated calls
        /// on a ready connection send nothing.
        /// </summary>
        public new bool Connect()
        {
            try
            {
                if (!this.IsOpen || !this.IsDeviceReady)
                    this.PingCombox(false);

                return this.IsDeviceReady;
            }
            catch (Exception e)
            {
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Clearing IsDeviceReady makes every gated command refuse until the next successful ping.
        /// </summary>
        public new void Close()
        {
            if (IsOpen)
                base.Close();

            IsDeviceReady = false;
        }

        /// <summary>
        /// The first reply byte must be 'o'; any other byte returns false and leaves Accessible
        /// unchanged, while a read timeout is logged and also returns false.
        /// </summary>
        public bool SwitchPowerOn()
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("OUT 1");     // OUT 1
                Thread.Sleep(OTCommands.Output.Delay);
                if ((byte)ReadByte() == (byte)'o')
                {
                    Accessible = true;
                    return true;
                }
            }
            catch (Exception e)
            {
				Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }

            return false;
        }
        /// <summary>
        /// Same exchange as SwitchPowerOn; success clears Accessible, so IsPowerOn then reads
        /// false.
        /// </summary>
        public bool SwitchPowerOff()
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("OUT 0");     // OUT 0
                Thread.Sleep(OTCommands.Output.Delay);
                if ((byte)ReadByte() == (byte)'o')
                {
                    Accessible = false;
                    return true;
                }
            }
            catch (Exception e)
            {
				Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }

            return false;
        }

        public string ReadOTDriverID()
        {
            // Returns the raw GETW text from GetWord: null on failure, possibly empty.
            return GetWord(0x02);
        }

        /// <summary>
        /// Makes up to four attempts. Each reply that does not parse triggers OUT 1 and a 250 ms
        /// wait, but a failed OUT 1 ends the loop at once; ushort.TryParse accepts the trailing CR
        /// LF as whitespace and resets modelID to 0 on failure.
        /// </summary>
        public bool CheckOTDriver(out ushort modelID)
        {
            modelID = 0;

            // 20141202 added - when the PWR is not on (the device is sleeping) we got wrong message (__ ?)
            int iRetries = 0; 
            do
            {
                if (haltRequest.IsCancellationRequested)
                    throw new UserHaltRequest();
                
                string strOTDriverID = ReadOTDriverID();
                if (strOTDriverID != null && ushort.TryParse(strOTDriverID, out modelID))
                    return true;

                if (!SwitchPowerOn())
                    break;

                Thread.Sleep(250); // time for switch services

                iRetries++;
            }
            while (iRetries < 4);
            
            return false;
        }

        //20150319 added
        public ushort WaitForOTDriverDetected(int delayBetweenQueries_ms = 100, int safeQueries = 3, int MaxWaitTime_ms = 0)
        {
            // Counts consecutive numeric replies; an empty reply resets it to 0. With the defaults
            // (100 ms delay, 3 queries), three numeric replies in a row are needed, taking at
            // least about 300 ms plus command delays.
            int iSafeRun = 0;
            ushort modelID = 0;
            string result;

            // Used only as a timer. With MaxWaitTime_ms at 0 it never fires, so only a halt, a
            // thrown error or detection ends the loop.
            CancellationTokenSource cts = new CancellationTokenSource();
            if (MaxWaitTime_ms > 0)
                cts.CancelAfter(MaxWaitTime_ms);

            do
            {
                // OUT 1 is sent on every pass and its result is ignored.
                SwitchPowerOn();
                result = ReadOTDriverID();
                // Null comes from GetWord when the device is not ready or the exchange threw.
                if (result == null)
                    throw new System.Exception("communication error");

                if (result == "")
                    iSafeRun = 0;
                else
                {
                    if (ushort.TryParse(result, out modelID))
                        ++iSafeRun;
                    else throw new System.Exception("OT driver wrong connection ! (PRG+, PRG- permutated)");
                }
                Thread.Sleep(delayBetweenQueries_ms);
                

                // user Halt handling
                if (haltRequest.IsCancellationRequested)
                    throw new UserHaltRequest();
                
                // The deadline is checked only after the sleep, so one more query can run past
                // MaxWaitTime_ms.
                if (cts.IsCancellationRequested)
                    throw new TimeoutException();

            } while (iSafeRun < safeQueries);
            return modelID;      // ID of the inserted OTD
        }

		//20150319 added
        public void WaitForOTDriverRemoval(int delayBetweenQueries_ms, int safeQueries)
        {
            // Counts consecutive empty replies; any numeric reply resets the count. There is no
            // timeout and no power switching here.
            int iSafeRun = 0;
            ushort modelID = 0;
            string result;
            do
            {
                result = ReadOTDriverID();
                if (result == null)
                    throw new System.Exception("communication error");

                if (result == "")
                    ++iSafeRun;
                else
                {
                    if (ushort.TryParse(result, out modelID))
                        iSafeRun = 0;
                    else throw new System.Exception("OT driver wrong connection ! (PRG+, PRG- permutated)");
                }
                Thread.Sleep(delayBetweenQueries_ms);

                // user Halt handling
                if (haltRequest.IsCancellationRequested)
                    throw new UserHaltRequest();

            } while (iSafeRun < safeQueries );
            return;
        }

        /// <summary>
        /// SerialPort.ReadByte() without arguments reads one raw reply byte, while
        /// ReadByte(address, out) is the GETB overload below. When the ack is not 'o', the method
        /// waits 50 ms and reads the byte back to check whether the write took effect anyway.
        /// </summary>
        public bool WriteByte(byte address, byte value)
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("SETB " + address.ToString() + " " + value.ToString());         // SETB 5 20
                Thread.Sleep(OTCommands.SetByte.Delay);       // 50 ok didn't work, especially for address 11
                if ((byte)ReadByte() == (byte)'o')
                {
                    return true;
                }
                else
                {
                    Thread.Sleep(50);
                    byte test;
                    if (ReadByte(address, out test) && test == value)
                        return true;
                }
            }
            catch (Exception e)
            {
                // Logged as Error rather than Critical, and false is returned.
                Log(this.ToString(), LogMessageSeverity.Error, LogDestination.All, "OT Programmer communication error. Exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// The GETB reply is taken as a single binary byte, not as decimal text.
        /// </summary>
        public bool ReadByte(byte address, out byte value)
        {
            value = 0;
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("GETB " + address.ToString());         // GETB 5
                Thread.Sleep(OTCommands.GetByte.Delay);
                value = (byte)ReadByte();
                return true;
            }
            catch (Exception e)
            {
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }
        }

        /// <summary>
        /// The value is sent as decimal text and the device acks with two 'o' bytes. Without that
        /// ack, the word is read back low byte first: for 0x1234, address must hold 0x34 and
        /// address + 1 must hold 0x12.
        /// </summary>
        public bool WriteWord(byte address, ushort value)
        {
            if (!IsDeviceReady) return false;
            try
            {
                DiscardInBuffer();
                WriteLine("SETW " + address.ToString() + " " + value.ToString());         // SETW 5 20
                Thread.Sleep(OTCommands.SetWord.Delay);
            }
            catch  { return false;  }

            byte[] ack = new byte[2];
            try
            {
                ack[0] = (byte)ReadByte();
                ack[1] = (byte)ReadByte();
                if (System.Text.Encoding.ASCII.GetString(ack) == "oo")
                {
                    return true;
                }
                else
                {
                    Thread.Sleep(50);
                    byte test1, test2;
                    // address + 1 wraps in the byte cast, so address 255 pairs with address 0.
                    if (ReadByte(address, out test1) && ReadByte((byte)(address + 1), out test2))
                        return ((test2 << 8) + test1) == value;
                }


            }
            catch (Exception e)
            {
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Built from two GETB reads, low byte at address and high byte at address + 1: 0x20 and
        /// 0x01 give 0x0120, which is 288.
        /// </summary>
        public bool ReadWord(byte address, out ushort value)
       {
            value = 0;
            if (!IsDeviceReady) return false;

            try
            {
                byte valueLow;
                if (!ReadByte(address, out valueLow))
                    return false;
                byte valueHigh;
                if (!ReadByte((byte)(address + 1), out valueHigh))
                    return false;

                value = (ushort)((valueHigh << 8) + valueLow);
                return true;
            }
            catch 
            {
                return false;
            }
            
       }

       /// <summary>
       /// Unlike ReadWord, this returns the device's text reply as is: whatever ReadExisting holds
       /// after the delay, which can be empty when nothing arrived.
       /// </summary>
       public string GetWord(byte address)
       {
            string retVal = null;
            
            if (!IsDeviceReady) return null;

            try
            {
                DiscardInBuffer();
                WriteLine("GETW " + address.ToString());         // GETW 0
                Thread.Sleep(OTCommands.GetWordAsString.Delay);
                retVal = ReadExisting();
            }
            catch (Exception e)
            {
                Log(this.ToString(), LogMessageSeverity.Critical, LogDestination.All, e.ToString());
                return null;
            }
            return retVal;
       }  

        

        /// <summary>
        /// Only the exact line "Verbose ON." counts, and exceptions are swallowed and give false.
        /// </summary>
        public bool VerboseOn()
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("verbose1");     // verbose
                Thread.Sleep(OTCommands.Verbose.Delay);
                String response = ReadLine();
                if (response == "Verbose ON.")
                {
                    IsVerboseOn = true;
                    return true;
                }
            }
            catch 
            {

            }

            return false;
        }

        /// <summary>
        /// Mirror of VerboseOn, expecting "Verbose OFF.".
        /// </summary>
        public bool VerboseOff()
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("verbose0");     // verbose
                Thread.Sleep(OTCommands.Verbose.Delay);
                String response = ReadLine();
                if (response == "Verbose OFF.")
                {
                    IsVerboseOn = false;
                    return true;
                }
            }
            catch 
            {

            }

            return false;
        }

        /// <summary>
        /// No reply is read. The local flag is flipped on the assumption that the device toggled
        /// too.
        /// </summary>
        public bool VerboseToggle()
        {
            if (!IsDeviceReady) return false;

            try
            {
                DiscardInBuffer();
                WriteLine("verbose");     // verbose
                Thread.Sleep(OTCommands.Verbose.Delay);
                IsVerboseOn = !IsVerboseOn;
                return true;
            }
            catch {}

            return false;
        }

        /// <summary>
        /// The reply format follows IsVerboseOn. Without verbose, one raw byte is the version, so
        /// byte 12 yields "12". With verbose, the text after the first colon and one space is
        /// parsed in invariant culture, so "ComBox firmware version: 1.5" yields 1.5.
        /// </summary>
        public String GetVersion()
        {
            if (!IsDeviceReady) return null;

            try
            {
				DiscardInBuffer ();
                WriteLine("VERSION");     // VERSION
                Thread.Sleep(OTCommands.Version.Delay);
                if (!IsVerboseOn)
                {
                    firmwareVersion = (byte)ReadByte();
                    return firmwareVersion.ToString();
                }
                else // verbose is on
                {
                    string response = ReadExisting();
                    if (response.Contains("ComBox firmware version:"))
                    {
                        var versionPos = response.IndexOf(":");
                        var strFwVersion = response.Substring(versionPos + 2);
                        firmwareVersion = float.Parse(strFwVersion, System.Globalization.CultureInfo.InvariantCulture);
                        return strFwVersion;
                    }
                }
            }
            catch {}

            // Also reached when a verbose reply lacks the expected prefix or parsing throws.
            return null;
        }

    }

}
