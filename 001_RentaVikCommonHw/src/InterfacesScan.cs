/*
 * Finds programming hardware and wraps each device in a ProgrammingInterfaceBase subclass. USB and
 * Bluetooth LE readers come from the reader library's discovery managers, HID devices from a
 * vendor/product id, and serial programmers from a text or binary handshake. scanEverything merges
 * the USB scan, the HID scan and, when flagged, the serial scan into one list in that order. Every
 * probe swallows failures, so a device that errors is left out or reported as not detected.
 * Bluetooth discovery spans several calls: StartSelretecBtScan, then GetSelretecBtCount or
 * GetSelretecBtDevices, then StoptSelretecBtScan.
 */
using NORTAVIO;
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using System.IO.Ports;
using System.Threading;

namespace RentaVik.CommonHw
{

	public static class InterfacesScan
	{
		public static int debugInt;

		/// <summary>
		/// ScanSelretecReaders compares against this reader type before it marks a revised CPR30
		/// reader.
		/// </summary>
		private const uint Cpr30ReaderType = 86;

		public static List<ProgrammingInterfaceBase> ScanOtProgrammers()
		{
			List<ProgrammingInterfaceBase> programmersList = new List<ProgrammingInterfaceBase>();

			string[] ports = SerialPort.GetPortNames();

			foreach (var port in ports)
			{
				// Ports that cannot be opened or that time out in ReadByte throw, and the empty
				// catch skips them.
				try
				{
					var serialPort = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
					serialPort.Open();
					// The port is kept only if the whole trimmed reply, read after a fixed 200 ms
					// wait, is exactly "Combox".
					serialPort.Write("?\r");
					Thread.Sleep(200);
					if (serialPort.ReadExisting().Trim().Equals("Combox"))//programmer found
					{
						serialPort.Write("Version\r");
						Thread.Sleep(200);
						// The first reply byte is used as the version number, so a byte 0x31
						// becomes the string "49".
						int version = serialPort.ReadByte();
						programmersList.Add(new OtProgrammerInterface(port, version.ToString()));
					}
					serialPort.Close();
				}
				catch
				{                       
				}
			}
			
			return programmersList;
		}

		public static List<ProgrammingInterfaceBase> ScanSelretecReaders()
		{
			List<ProgrammingInterfaceBase> readersList = new List<ProgrammingInterfaceBase>();

			try
			{
				// start USB discover
				if (UsbManager.startDiscover() > 0)
				{
					// One reader module is reused for every entry: it is connected to each
					// discovered connector, queried, then disconnected before the next pop.
					ReaderModule reader = new ReaderModule(RequestMode.MANUAL);
					while (true)
					{
						try
						{
							UsbScanInfo scanInfo = UsbManager.popDiscover();
							// An invalid entry ends the loop, while a failure on one reader is
							// caught inside the loop so the scan moves on to the next entry.
							if (!scanInfo.isValid())
								break;

							Connector usbConnector = scanInfo.connector();
							reader.connect(usbConnector);

							uint readerType = (uint) reader.info().readerType();
							string readerTypeStr = reader.info().readerTypeToString();
                            string version = reader.info().rfcFw().versionToString();
							UInt32 sn = reader.info().deviceId();
                            Byte readerVersion = reader.info().rfcFw().readerRevision();

                            // A CPR30 with a nonzero hardware revision gets bit 16 set in its
                            // type, e.g. 86 | 0x10000 = 65622, and gets "+" added to its name
                            // unless the name already has one.
                            if (readerType == Cpr30ReaderType && readerVersion > 0)
                            {
                                readerType |= 0x00010000;
                                if (!readerTypeStr.Contains("+"))
                                {
                                    readerTypeStr = readerTypeStr.Replace("CPR30", "CPR30+");
                                }
                            }

                            readersList.Add(new NfcSelretecInterface(ReaderPortType.Usb, sn, readerTypeStr, readerType, version));
							reader.disconnect();
                        }
						catch
						{
							// ignored
						}
					}
				}
			}
            catch (Exception)
			{
			}
			finally
			{
				// This runs even when discovery found nothing or threw, so USB discovery is
				// stopped on every path.
				UsbManager.stopDiscover();
			}

			return readersList;
		}

		public static List<ProgrammingInterfaceBase> ScanDaliMagic()
		{
			List<ProgrammingInterfaceBase> magicList = new List<ProgrammingInterfaceBase>();
			// This is the same vendor/product id pair that RenameDaliMagic searches.
			var hidList = DeviceList.Local.GetHidDevices(0x0681, 0x0049).ToList();

			foreach (HidDevice hidDevice in hidList)
			{
				HidStream stream;
				// Each report is 65 bytes with byte 0 left at zero as the HID report id, and byte
				// 2 selects the request, as in the rename command.
				byte[] AppRead = new byte[65];
				AppRead[2] = 50;     // MagicReadAppInfo

				byte[] Start = new byte[65];
				Start[1] = 6;        // MagicCtrl_GOTO
				Start[2] = 1;        // start application

				var SN = "";
				try
				{
					if (hidDevice.TryOpen(out stream))
					{
						stream.Flush();
						stream.ReadTimeout = 300;

						// read application installed
						stream.Write(AppRead);
						byte[] InfoAppInstalled = stream.Read();
						// The version is little-endian in bytes 4 and 5: bytes 3 and 1 give 3 +
						// 1*256 = 259, and with byte 6 equal to 2 the string becomes "2.259".
						int infoVersion = (InfoAppInstalled[4] + InfoAppInstalled[5] * 256);
						SN = InfoAppInstalled[6] + "." + infoVersion;

						// start application
						stream.Write(Start);
						// The reply to the start command replaces the first reply, and the name is
						// taken from this second reply.
						InfoAppInstalled = stream.Read();

						stream.Flush();
						stream.Close();
						// The name runs from byte 6 up to the first zero byte or 50 bytes at most.
						// The HID serial number identifies the device for a later RenameDaliMagic
						// call.
						magicList.Add(new DaliMagicInterface(hidDevice.GetSerialNumber(), Encoding.ASCII.GetString(InfoAppInstalled.Skip(6).TakeWhile((element, index) => element != 0x00 && index < 50).ToArray()), SN, ""));
					}
				}
				catch { } // ignore pbc magic in production App
			}
			return magicList;
		}

		public static List<ProgrammingInterfaceBase> scanEverything(InterfaceScanType scanType)
		{
			List<ProgrammingInterfaceBase> readersList = new List<ProgrammingInterfaceBase>();

			// USB readers and HID devices are always scanned, and serial ports only when the Ot
			// flag is set.
			readersList.AddRange(ScanSelretecReaders());

			readersList.AddRange(ScanDaliMagic());

			if (scanType.HasFlag(InterfaceScanType.Ot))
			{
				readersList.AddRange(ScanOtProgrammers());
			}
			return readersList;
		}

		#region TCP/RS232 detect

		public static bool DetectComSelretecReader(uint port, out string SN, out uint readerType, out string version)
		{
			// Builds a COM connector at 38400 baud with 8E1 framing. The port is passed as a plain
			// number string, unlike the "COM"-prefixed names in the serial-port probes.
			string parity = "8E1"; // 8 Data bits, Even Parity, 1 Stop bit
										 // create connector of type COM
			Connector connector = Connector.createComConnector(port.ToString(), parity, 38400, 255);
			// set timeout value to 1000ms
			connector.setReceiveTimeout(1000);
			// create reader module
			ReaderModule reader = new ReaderModule(RequestMode.MANUAL);
			try
			{
				reader.connect(connector);
				// A connect error leaves every out value empty or zero and returns false.
				if (reader.lastError() != (int)ReaderErrors.OK)
				{
					SN = "";
					readerType = 0;
					version = "";
					if (reader.isConnected())
					{
						// disconnect from reader module
						reader.disconnect();
					}
					return false;
				}

				// The device id is formatted as eight uppercase hex digits, e.g. 0x1A2B gives
				// "00001A2B".
				SN = reader.info().deviceId().ToString("X8");
				readerType = (uint) reader.info().readerType();
				version = reader.info().rfcFw().versionToString();

				// disconnect from reader module
				reader.disconnect();

				return true;
			}
			catch
			{
				SN = "";
				readerType = 0;
				version = "";
				if (reader.isConnected())
				{
					// disconnect from reader module
					reader.disconnect();
				}                    
				return false;
			}
			finally
			{
				// Dispose runs on every path, after any disconnect in the try or the catch.
				reader.Dispose();
			}
        }

        public static bool DetectOtProgrammer(uint port, out int version)
        {
            bool success = false;

            SerialPort serialPort = new SerialPort("COM" + port.ToString(), 9600, Parity.None, 8, StopBits.One);
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 1000;

            version = -1;
            try
            {
                serialPort.Open();
                // A bare carriage return with its reply discarded clears any pending input before
                // the "?" probe.
                serialPort.Write("\r");
                Thread.Sleep(240);
                serialPort.ReadExisting();
                serialPort.Write("?\r");
                Thread.Sleep(240);
                if (!serialPort.ReadExisting().Trim().Equals("Combox"))
                {
                    // Throwing jumps to the catch, which leaves version at -1 and success false;
                    // the port is still closed below.
                    throw new Exception();
                }
                serialPort.Write("VERBOSE 0\r");
                serialPort.Write("VERSION\r");
                Thread.Sleep(240);
                var versionReply = serialPort.ReadExisting();
                if (versionReply.Length >= 1)
                {
                    // The version is the character code of the first reply character, e.g. a reply
                    // starting with "3" gives 51.
                    version = versionReply[0];
                    success = true;
                }

            }
            catch { }

            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }

            return success;
        }

        public static bool DetectCalvarixProgrammer(uint port, out int version)
        {
            bool success = false;

            SerialPort serialPort = new SerialPort("COM" + port.ToString(), 9600, Parity.None, 8, StopBits.One);
            serialPort.ReadTimeout = 1000;
            serialPort.WriteTimeout = 1000;

            version = -1;
            try
            {
                // Bytes 1 to 4 of the frame sum to checksum byte 5: 0xF0 + 0x00 + 0x01 + 0xF0 =
                // 0x1E1, whose low byte is 0xE1.
                byte[] readVerCmd = new byte[] { 0x3A, 0xF0, 0x00, 0x01, 0xF0, 0xE1, 0x0D, 0x0A };
                byte[] readVerRes = new byte[] { 0x3A, 0xF0, 0x00, 0x01, 0x00, 0x00, 0x0D, 0x0A };
                serialPort.Open();
                serialPort.Write(readVerCmd, 0, readVerCmd.Length);
                Thread.Sleep(240);
                // Everything that arrived within 240 ms is read at once, and any length other than
                // 8 leaves success false.
                byte[] replyBuffer = new byte[serialPort.BytesToRead];
                serialPort.Read(replyBuffer, 0, replyBuffer.Length);
                if (replyBuffer.Length == 8)
                {
                    success = true;
                    uint chksum = 0;
                    for (int i = 0; i < replyBuffer.Length; ++i)
                    {
                        if (i >= 1 && i <= 4)
                        {
                            chksum += replyBuffer[i];
                        }
                        // Bytes 4 (version) and 5 (checksum) are exempt, and every other byte must
                        // match the template.
                        if ((i != 4 && i != 5) && replyBuffer[i] != readVerRes[i])
                        {
                            success = false;
                        }
                    }
                    // Checksum check: for version 0x02, 0xF0 + 0x00 + 0x01 + 0x02 = 0xF3, which
                    // must equal byte 5.
                    if ((chksum & 0x000000FF) != replyBuffer[5])
                    {
                        success = false;
                    }
                    // The version is set from byte 4 for any 8-byte reply, even when the template
                    // or checksum check failed.
                    version = replyBuffer[4];
                }
            }
            catch { }

            if (serialPort != null)
            {
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                }
            }

            return success;
        }

        public static bool CheckTpcNfcReader(string ipAddress, out string SN, out uint readerType, out string version)
        {
            ReaderModule reader = null;
            try
            {
                reader = new ReaderModule(RequestMode.MANUAL);
                // The input must be "host:port". A missing colon or a non-numeric port throws, and
                // the catch returns false.
                string[] split = ipAddress.Split(':');
                string ip = split[0].Trim();
                int port = int.Parse(split[1].Trim());
                Connector connector = Connector.createTcpConnector(ip, port);
                reader.connect(connector);

                if (reader.lastError() == (int) ReaderErrors.OK)
                {
                    SN = reader.info().deviceId().ToString("X8");
                    readerType = reader.info().readerType();
                    version = reader.info().rfcFw().versionToString();
                }
                else
                {
                    SN = "";
                    readerType = 0;
                    version = "";
                }

                if (reader.isConnected())
                {
                    reader.disconnect();
                }

                // Success means a serial number was read. The X8 format always gives eight digits,
                // so this is true exactly when lastError was OK.
                return !string.IsNullOrWhiteSpace(SN);
            }
            catch (Exception)
            {
                SN = "";
                readerType = 0;
                version = "";

                // reader is null only if the constructor threw.
                if (reader != null && reader.isConnected())
                {
                    reader.disconnect();
                }
                return false;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Dispose();
                }
            }
        }

        public static void StartSelretecBtScan()
        {
            int ret = 0;

            // start BT low energy discover
            ret = BluetoothLeManager.startDiscover();
            // A non-OK start code is thrown as an exception carrying the code, so callers must
            // catch it.
            if (ret != (int)ReaderErrors.OK)
            {
                throw new Exception("Cannot start BT scan! Error: " + ret);
            } 
        }

        public static int GetSelretecBtCount()
        {
                return (int)BluetoothLeManager.readerCount();
        }

        /// <summary>
        /// Pops discovered BLE readers until an invalid entry; call after StartSelretecBtScan. Readers
        /// that fail to connect are skipped.
        /// </summary>
        public static List<ProgrammingInterfaceBase> GetSelretecBtDevices()
        {
            List<ProgrammingInterfaceBase> readersList = new List<ProgrammingInterfaceBase>();

            BluetoothLeScanInfo scanInfo;

            for (scanInfo = BluetoothLeManager.popDiscover();
                    scanInfo.isValid();
                    scanInfo = BluetoothLeManager.popDiscover())
            {
                Connector connector;

                connector = scanInfo.connector();
                // Entries with an invalid connector are skipped without trying to connect.
                if (connector.isValid())
                {
                    try
                    {
                        ReaderModule reader = new ReaderModule(RequestMode.MANUAL);
                        reader.connect(connector);

                        ReaderInfo infos = reader.info();
                        reader.disconnect();                        
                        // Reader info is kept in infos and read after the disconnect. The MAC
                        // address takes the place where the USB scan passes the device id, and the
                        // device id is passed as a decimal string rather than the X8 form.
                        readersList.Add(new NfcSelretecInterface(ReaderPortType.Bt, scanInfo.macAddress(), infos.readerTypeToString(), infos.readerType(), infos.rfcFw().versionToString(), infos.deviceId().ToString()));
                    }
                    catch { }
                }
            }
            return readersList;
        }

        public static void StoptSelretecBtScan()
        {
            // Ends the BLE discovery that StartSelretecBtScan began.
            BluetoothLeManager.stopDiscover();
        }

        #endregion
    }
}
