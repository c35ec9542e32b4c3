using NORTAVIO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;


namespace RentaVik.NfcHw
{
	public class NfcHwInterfaceBase : ILogger
	{
		// The NORTAVIO interface instance of the reader
		protected internal ReaderModule NfcReaderInstance;

		// The port type of the active connection
		protected internal ReaderPortType PortType;

		public NfcHwInterfaceBase()
		{
		}

		public NfcHwInterfaceBase(NfcHwInterfaceBase interfaceBase)
		{
			// The reader instance is shared between both objects, not copied.
			NfcReaderInstance = (ReaderModule)interfaceBase.GetNfcReaderInstance();
			UseSlowRead = interfaceBase.UseSlowRead;
			UseSlowWrite = interfaceBase.UseSlowWrite;
			ExtraPasswordUnlockRequired = interfaceBase.ExtraPasswordUnlockRequired;
			ReaderTypeCode = interfaceBase.ReaderTypeCode;
			PortType = interfaceBase.PortType;
		}

		// Log Event
		public event EventHandler<LogEventArgs> OnLog;
		protected internal bool UseSlowRead;
		protected internal bool UseSlowWrite;
		protected internal uint ReaderTypeCode;

		public void OverrideSlowRead(bool newValue)
		{
			UseSlowRead = newValue;
		}

		public void OverrideSlowWrite(bool newValue)
		{
			UseSlowWrite = newValue;
		}

		protected void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
		{
			OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
		}

		/// <summary>
		/// True if the NFC tag is accessed trough an intermediary device (like the ST devkit) that requires
		/// an extra unlock command prior to set the password (key)
		/// </summary>
		public bool ExtraPasswordUnlockRequired { get; protected internal set; }

		/*-----------------------------------------------------------
         * Internal data handling methods
         -----------------------------------------------------------*/
		/// <summary>
		/// Returns a byte array with the contents of a "string" (from the backscatter data, for instance)
		/// </summary>
		/// <param name="data">String with the hex data (mandatory)</param>
		/// <param name="headerBytes">Number of bytes to skip from the start (they can be actual header bytes, status bytes or anything else)</param>
		/// <param name="byteCount">Number of bytes to decode, from the byte after the headerSizeBytes</param>
		/// <returns>The array with the decoded data</returns>
		private byte[] ResponseDataStringDecode(string data, int headerBytes, int byteCount)
		{
			// Pads with zero bytes so a response a few bytes short still yields byteCount bytes
			// instead of throwing. A shortfall of more than four bytes returns null.
			data += "00000000";
			try
			{
				return Utils.HexStringToByteArray(data.Substring(headerBytes * 2, byteCount * 2), false);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Similar to ResponseDataStringDecode, but it expects a backscatter data in the classic reader slow
		/// data read format, with a backscatter(string) format of HEADER|2xDATA_BYTES|0(1 byte)|DATA_2_BYTES|0... (string).
		/// </summary>
		/// <param name="data">String with the hex data (mandatory)</param>
		/// <param name="headerBytes">Number of bytes to skip from the start (they can be actual header bytes, status bytes or anything else)</param>
		/// <param name="blockSize">Size of each block to decode.</param>
		/// <param name="msbFirst">Ignored</param>
		/// <returns>The array with the decoded data</returns>
		private byte[] DecodeReadResponseData(string data, int headerBytes, int blockSize, bool msbFirst)
		{
			// Each item is the block's hex plus one extra leading byte, so (blockSize+1)*2
			// characters. For blockSize 4 an item is 10 characters, and the first 2 of them are
			// skipped.
			int itemSize = (blockSize + 1) * 2;
			// A trailing partial item is dropped by integer division. Data shorter than the header
			// gives zero or fewer blocks and an empty array.
			int totalBlocks = ((data.Length - (headerBytes * 2)) / itemSize);
			byte[] outData = new byte[0];
			for (int i = 0; i < totalBlocks; i++)
			{
				byte[] raw_data = Utils.HexStringToByteArray(data.Substring((headerBytes * 2) + (i * itemSize) + 2, blockSize * 2), msbFirst);
				outData = outData.Concat(raw_data).ToArray();
			}
			return outData;
		}

		/// <summary>
		/// Similar to ResponseDataStringDecode, but it expects a backscatter data in the multiple block read format,
		/// without any delimiters nor separators.
		/// </summary>
		/// <param name="data">String with the hex data (mandatory)</param>
		/// <param name="headerBytes">Number of bytes to skip from the start (they can be actual header bytes, status bytes or anything else)</param>
		/// <param name="byteCount">Number of bytes to decode, from the byte after the headerSizeBytes. Will return null if the data length is smaller than this (including the header bytes)</param>
		/// <param name="lsbFirst">true if the decode should expect a LSB first stream</param>
		/// <returns>The array with the decoded data</returns>
		private byte[] DecodeRawReadBytes(string data, int headerBytes, int byteCount, bool lsbFirst)
		{
			// Check basic lengths
			if (data.Length < headerBytes)
			{
				return null;
			}
			// Here headerBytes is applied as a count of characters, not bytes, unlike the other
			// decoders, which double it.
			byte[] outData = Utils.HexStringToByteArray(data.Substring(headerBytes), lsbFirst);
			if (outData.Length < byteCount)
			{
				return null;
			}
			return outData.Take(byteCount).ToArray();
		}

		/*-----------------------------------------------------------
         * NFC HW interface
         -----------------------------------------------------------*/
		public void OverrideNfcInstance(object NewReaderInstance)
		{
			NfcReaderInstance = (ReaderModule)NewReaderInstance;
		}

		public object GetNfcReaderInstance()
		{
			return NfcReaderInstance;
		}

		/// <summary>
		/// Converts a hex encoded UUID string to the proper format (without the 0x prefix) and optionally
		/// in LSB first (reverse) mode
		/// </summary>
		/// <param name="uid"></param>
		/// <param name="is_reverse"></param>
		/// <returns></returns>
		protected internal byte[] Prepare_UUID(string uid, bool is_reverse)
		{

			try
			{
				return Utils.HexStringToByteArray(uid, is_reverse);
			}
			catch (Exception)
			{
				return null;
			}

		}

		public bool ConnectReader(ReaderConnection connection)
		{
			// Does nothing if a reader is already held, even if the connection settings differ.
			if (NfcReaderInstance == null)
			{
				ReaderModule newReader = new ReaderModule( (NORTAVIO.RequestMode) NORTAVIO.Hm.UsageMode.Inventory );
				Connector desiredConn;
				switch (connection.Type)
				{
					case ReaderPortType.USB:
					case ReaderPortType.AUTO:
						UsbScanInfo scan = null;
						try
						{
							NORTAVIO.UsbManager.startDiscover(null);
							do
							{
								scan = NORTAVIO.UsbManager.popDiscover();
								if (scan.isValid())
								{
									Connector possibleConn = scan.connector();
									ReaderModule possibleReader = new ReaderModule( (NORTAVIO.RequestMode) NORTAVIO.Hm.UsageMode.Inventory );
									possibleReader.connect(possibleConn);
									uint testDeviceId = possibleReader.info().deviceId();
									possibleReader.disconnect();
									// In AUTO mode the first valid reader found is taken.
									// Otherwise the device ID must match. When discovery runs out,
									// scan is invalid and the code below throws.
									if (testDeviceId == connection.DeviceId || connection.Type == ReaderPortType.AUTO)
									{
										break;
									}
								}

							}
							while (scan.isValid());
						}
						catch (Exception ex)
						{
							throw ex;
						}
						finally
						{
							NORTAVIO.UsbManager.stopDiscover();
						}
						// popDiscover is taken to return a non-null object, since isValid is
						// called on it inside the loop.
						if (scan == null || !scan.isValid())
						{
							throw new Exception("Reader not found!");
						}
						desiredConn = scan.connector();
						break;
					case ReaderPortType.COM:
						desiredConn = Connector.createComConnector(connection.Port.ToString(), "8E1", 38400, 255);
						desiredConn.setConnectType(1); // 0 = direct connect, 1 = probe for reader
						break;
					case ReaderPortType.TCP:
						// The address must be in "host:port" form. Without a port this throws.
						string[] splitted = connection.IpAddress.Split(':');
						desiredConn = Connector.createTcpConnector(splitted[0], int.Parse(splitted[1]));
						break;
					case ReaderPortType.BT:
						desiredConn = Connector.createBluetoothLeConnector(connection.BtAddress);
						break;
					default:
						return false;
				}

				newReader.connect(desiredConn);
				if (!newReader.isConnected())
				{
					throw new Exception("Reader not connected!");
				}

				NfcReaderInstance = newReader;
				PortType = connection.Type;
			}
			return true;
		}

		public void SwitchRf(bool isFieldOn)
		{
			if (isFieldOn)
			{
				NfcReaderInstance.rf().on(0, true);

			}
			else
			{
				NfcReaderInstance.rf().off();
			}
		}

		public bool IsConnected()
		{
			return NfcReaderInstance != null && NfcReaderInstance.isConnected();
		}

		private uint GetReaderType()
		{
			uint type = NfcReaderInstance.info().readerType();
			// This bit marks later hardware revisions of this model so it gets its own type code.
			if ((type == (uint)ReaderType.UID_3_GENERAL_DESKTOP) && (NfcReaderInstance.info().rfcFw().readerRevision() > 0))
			{
				// 0x10000 is set so this value differs from the base reader type code.
				type |= 0x10000;
			}
			return type;
		}

		public void ConfigureReader()
		{
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}
			// Both slow modes are cleared first, and each model below turns them on where it needs
			// to.
			UseSlowRead = false;
			UseSlowWrite = false;
			ReaderTypeCode = GetReaderType();
			switch (ReaderTypeCode)
			{
				case (uint)ReaderType.UID_3_CPC_TWN0_YY:
					NfcReaderInstance.config().resetCompleteConfiguration(false);
					NfcReaderInstance.config().readCompleteConfiguration(false);
					NfcReaderInstance.config().setConfigPara("OperatingMode.Mode", (byte)0, false);
					NfcReaderInstance.config().setConfigPara("Transponder.HF.ISO_15693.Anticollision.NoOfTimeslots", (byte)1, false);
					NfcReaderInstance.config().applyConfiguration(false);
					break;
				case (uint)ReaderType.UID_3_USB_TWN4_CBH3:
					{
						DataBuffer true_operation_needed_dummy_buffer = new DataBuffer();
						NfcReaderInstance.config().resetCompleteConfiguration(false);
						NfcReaderInstance.config().readCompleteConfiguration(false);
						byte current_mode;
						if (NfcReaderInstance.config().getConfigPara("OperatingMode.Mode", out current_mode, true) == 0)
						{
							if (current_mode != 0)
							{
								// We have been lied by ReaderModule.getInfo() output
								// Probably because of what's written in the factory on the config
								// some devices where sold without the Unique ID written (without Saved Data setting active)
								// Restore this config
								NfcReaderInstance.config().setConfigPara("OperatingMode.Mode", (byte)0, true);
								NfcReaderInstance.config().applyConfiguration(true);
								NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x63 }), true_operation_needed_dummy_buffer);
								// true_operation_needed_dummy_buffer content not relevant
								NfcReaderInstance.config().resetCompleteConfiguration(false);
							}
						}
						NfcReaderInstance.config().readCompleteConfiguration(false);
						NfcReaderInstance.config().setConfigPara("Transponder.HF.ISO_15693.Anticollision.NoOfTimeslots", (byte)1, false);
						// Unless saved data is enabled, software configuration does not last after power off
						// Anyway, keep it since for non-ST24 based NFC tags the NoOfTimeslots config still works
						NfcReaderInstance.config().applyConfiguration(false);
						break;
					}

				case (uint)ReaderType.UID_3_USB_MTB4_KIT_3_B:
				case (uint)ReaderType.UID_3_USB_MTB3_KIT_2_5_B:
					NfcReaderInstance.config().resetCompleteConfiguration(false);
					NfcReaderInstance.config().readCompleteConfiguration(false);
					DataBuffer databuf = new DataBuffer();
					DataBuffer resdatabuf = new DataBuffer();
					databuf.setData(new byte[] { 0x80, 0x01 }); // poll, device info (F000)
					NfcReaderInstance.transceive(databuf, resdatabuf);
					byte[] resdata = resdatabuf.data();
					// Transponder mode is set only when the device-info reply is short or its byte
					// 15 is nonzero.
					if (resdata.Length < 16 || resdata[15] != 0)
					{
						databuf.setData(new byte[] { 0x81, 0x81, 0x00, 0x00, 0x08, 0x01, 0x00, 0x00, 0x00, 0x1E, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); // poll, transponder mode
						NfcReaderInstance.transceive(databuf, resdatabuf);
					}
					databuf.setData(new byte[] { 0x81, 0x05, 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x01, 0x00, 0x00 }); // poll, data rate (high)
					NfcReaderInstance.transceive(databuf, resdatabuf);
					databuf.setData(new byte[] { 0x81, 0x02, 0x00, 0x00, 0x00, 0xA9, 0x00, 0x00, 0x00, 0xA6, 0x00, 0x0A, 0x01, 0x01, 0x00, 0x00 }); // poll, modulation (spec. values to get 7.5 ms modulation pulse)
					NfcReaderInstance.transceive(databuf, resdatabuf);
					NfcReaderInstance.config().applyConfiguration(false);
					UseSlowRead = false;
					UseSlowWrite = false;
					break;
				case (uint)ReaderType.UID_3_CM_SLR:
					NfcReaderInstance.config().resetCompleteConfiguration(false);
					NfcReaderInstance.config().readCompleteConfiguration(false);
					NfcReaderInstance.config().setConfigPara("OperatingMode.Mode", (byte)0, false);
					NfcReaderInstance.config().setConfigPara("Transponder.HF.ISO_15693.Anticollision.NoOfTimeslots", (byte)255, false);
					NfcReaderInstance.config().applyConfiguration(false);
					break;
				case (uint)ReaderType.UID_XR21:
					NfcReaderInstance.config().resetCompleteConfiguration(false);
					NfcReaderInstance.config().readCompleteConfiguration(false);
					NfcReaderInstance.config().setConfigPara("OperatingMode.Mode", (byte)0, false);
					NfcReaderInstance.config().setConfigPara("Transponder.HF.ISO_15693.Anticollision.NoOfTimeslots", (byte)1, false);
					NfcReaderInstance.config().applyConfiguration(false);
					break;
				case (uint)ReaderType.UID_3_GENERAL_DESKTOP:
				case (uint)ReaderType.UID_3_GENERAL_DESKTOP_53: // same as 86, but with CPU Architecture 53 and isPostV3 true
					NfcReaderInstance.config().resetCompleteConfiguration(false);
					NfcReaderInstance.config().readCompleteConfiguration(false);
					NfcReaderInstance.config().setConfigPara("OperatingMode.Mode", (byte)0, false);
					NfcReaderInstance.config().setConfigPara("Transponder.PersistenceReset.Antenna.No1.PersistenceResetTime", (byte)0, false);
					NfcReaderInstance.config().setConfigPara("Transponder.HF.ISO_15693.Anticollision.NoOfTimeslots", (byte)1, false);
					// Enable multiple responses on the READ RF command
					if ((NfcReaderInstance.info().rfcFw().majVer() >= 2) || ((NfcReaderInstance.info().rfcFw().majVer() == 1) && (NfcReaderInstance.info().rfcFw().minVer() >= 7)))
					{
						DataBuffer bufget = new DataBuffer();
						if (NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x80, 0x04 }), bufget) == 0)
						{
							// Bit 1 of byte 6 turns on multiple responses. The reply is sent back
							// as a set command by changing its first two bytes.
							byte[] readConfig = Utils.HexStringToByteArray(bufget.toHexString(), false);
							byte action = readConfig[6];
							action |= 0x02;
							readConfig[6] = action;
							readConfig[0] = 0x81;
							readConfig[1] = 0x04;
							NfcReaderInstance.transceive(new DataBuffer(readConfig), bufget);
						}
					}
					NfcReaderInstance.config().applyConfiguration(false);
					break;
				case (uint)ReaderType.UID_ENDUE_REVIII_01B:
				case (uint)ReaderType.UID_ENDUE_REVIV:
					// Firmware older than 1.1.130 falls back to single-block reads and writes.
					if (new System.Version(NfcReaderInstance.info().rfcFw().versionToString()) < new System.Version(1, 1, 130))
					{
						UseSlowRead = true;
						UseSlowWrite = true;
					}
					// PortType is set by ConnectReader, so this branch needs ConnectReader to have
					// run first.
					if (PortType == ReaderPortType.COM)
					{
						ExtraPasswordUnlockRequired = true;
					}
					DataBuffer databuf_E1 = new DataBuffer();
					DataBuffer resdatabuf_E1 = new DataBuffer();
					databuf_E1.setData(new byte[] { 0x8A, 2, 1, 1, 0, 32, 1 }); // poll, modulation (spec. values to get 7.5 ms modulation pulse)
					if (NfcReaderInstance.transceive(databuf_E1, resdatabuf_E1) == 0)
					{
						byte[] resdata_E1 = resdatabuf_E1.data();
						if (resdata_E1.Length > 18 && resdata_E1[18] != 0)
						{
							// Reader has the wrong operational mode
							List<byte> data_list = new List<byte>();
							resdata_E1[18] = 0;
							data_list.Add(0x8B);
							data_list.Add(0x02);
							data_list.Add(0x01);
							data_list.Add(0x01);
							data_list.Add(0x01);
							data_list.Add(0x3E);
							data_list.Add(0x00);
							data_list.Add(0x20);
							// The reply, minus its 6-byte header and with the mode byte cleared,
							// is written back as the new configuration.
							data_list.AddRange(resdata_E1.Skip(6));
							databuf_E1.setData(data_list.ToArray());
							NfcReaderInstance.transceive(databuf_E1, resdatabuf_E1);
							resdata_E1 = resdatabuf_E1.data();
							// Config will not last after full power down (it is not saved in the flash memory)
							NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x63 }), resdatabuf_E1);
							resdata_E1 = resdatabuf_E1.data();
						}
					}
					break;
				case (uint)ReaderType.UID_ENDUE_REVIII_CAN_01A:
					if (PortType == ReaderPortType.COM)
					{
						ExtraPasswordUnlockRequired = true;
					}
					DataBuffer databuf_EC = new DataBuffer();
					DataBuffer resdatabuf_EC = new DataBuffer();
					databuf_EC.setData(new byte[] { 0x8A, 2, 1, 1, 0, 32, 1 }); // poll, modulation (spec. values to get 7.5 ms modulation pulse)
					if (NfcReaderInstance.transceive(databuf_EC, resdatabuf_EC) == 0)
					{
						byte[] resdata_EC = resdatabuf_EC.data();
						if (resdata_EC.Length > 18 && resdata_EC[18] != 0)
						{
							// Reader has the wrong operational mode
							List<byte> data_list = new List<byte>();
							resdata_EC[18] = 0;
							data_list.Add(0x8B);
							data_list.Add(0x02);
							data_list.Add(0x01);
							data_list.Add(0x01);
							data_list.Add(0x01);
							data_list.Add(0x3E);
							data_list.Add(0x00);
							data_list.Add(0x20);
							data_list.AddRange(resdata_EC.Skip(6));
							databuf_EC.setData(data_list.ToArray());
							NfcReaderInstance.transceive(databuf_EC, resdatabuf_EC);
							resdata_EC = resdatabuf_EC.data();
							// Config will not last after full power down (it is not saved in the flash memory)
							NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x63 }), resdatabuf_EC);
							resdata_EC = resdatabuf_EC.data();
						}
					}
					break;
				default:
					UseSlowRead = true;
					UseSlowWrite = true;
					break;
			}
		}

		public void SetAntennaPower(byte newPower)
		{
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}

			byte actual_power;
			DataBuffer SendBuf, RespBuf;
			byte[] data;
			switch (GetReaderType())
			{
				case (uint)ReaderType.UID_3_USB_TWN4_CBH3:
					// Only values 1..5 are applied. The set is skipped when the current power
					// already matches.
					if ((newPower != 0) && (newPower <= 5))
					{
						DataBuffer true_operation_needed_dummy_buffer = new DataBuffer();
						NfcReaderInstance.config().resetCompleteConfiguration(false);
						if ((NfcReaderInstance.config().getConfigPara("AirInterface.Antenna.HF.No1.OutputPower", out actual_power, true) == 0) && (actual_power != newPower))
						{
							NfcReaderInstance.config().setConfigPara("AirInterface.Antenna.HF.No1.OutputPower", newPower, true);
							NfcReaderInstance.config().applyConfiguration(true);
							NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x63 }), true_operation_needed_dummy_buffer);
							// true_operation_needed_dummy_buffer content not relevant
						}
					}
					break;
				case (uint)ReaderType.UID_3_GENERAL_DESKTOP_53:
					if (newPower == 0)
					{
						break;
					}
					// The 1-5 scale is mapped to 0-4. A value of 0 is ignored.
					newPower--; // Endue is 0-4 and old modules table is 1-5
					SendBuf = new DataBuffer();
					RespBuf = new DataBuffer();
					SendBuf.setData(new byte[] { 0x80, 0x83 }); // configure, get RF output power configuration
					NfcReaderInstance.transceive(SendBuf, RespBuf);
					data = RespBuf.data();
					if ((data.Length > 10) && (data[10] != newPower))
					{
						data[0] = 0x81;
						data[1] = 0x83;
						// HF Mode
						data[10] = newPower;
						SendBuf.setData(data);
						NfcReaderInstance.transceive(SendBuf, RespBuf);
						NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x63 }), RespBuf);
						// RespBuf content not relevant
					}
					break;
				default:
					break;
			}

		}

		/// <summary>
		/// Enables/disables modulation (off = 100% modulation).
		///
		/// This function is currently only needed for Infineon Technologies Tags.
		/// </summary>
		/// <param name="enableModulation">True to enable modulation. False to turn off modulation. Default is True</param>
		public void EnableModulationFix(bool enableModulation)
		{
			// 100% Modulation fix
			if (GetReaderType() == (uint)ReaderType.UID_3_USB_TWN4_CBH3)
			{
				// 0 turns on modulation and 2 turns off 100% modulation, in byte 2 of the detailed
				// setting.
				byte newOption = (byte)(enableModulation ? 0 : 2);
				var DetailedInfoBuf = new DataBuffer();
				if (NfcReaderInstance.transceive(new DataBuffer(new byte[] { 0x80, 0x14 }), DetailedInfoBuf) == 0)
				{
					byte[] data = Utils.HexStringToByteArray(DetailedInfoBuf.toHexString(), false);
					if (data[2] != newOption)
					{
						Log(this.ToString(), LogMessageSeverity.WARN, LogDestination.FILE, $"RF 100% modulation: {data[2]} -> {newOption}");
						data[2] = newOption;
						data[0] = 0x81;
						data[1] = 0x14;
						NfcReaderInstance.transceive(new DataBuffer(data), DetailedInfoBuf);
					}
				}
			}
		}

		public int ResetRF()
		{
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}
			return NfcReaderInstance.rf().reset();
		}

		/// <summary>
		/// Perform an Inventory with the current RF field setting
		/// </summary>
		/// <returns>The list with the tags stabilized inventory</returns>
		public List<TagInfoData> PerformInventory()
		{
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}
			List<TagInfoData> TagList = new List<TagInfoData>();
			NfcReaderInstance.hm().inventory(true);
			ulong total_tags_detected = NfcReaderInstance.hm().itemCount();
			if (total_tags_detected > 0)
			{
				for (ulong tag_index = 0; tag_index < total_tags_detected; tag_index++)
				{
					using (NORTAVIO.TagHandler.ThBase th = NfcReaderInstance.hm().createTagHandler(NfcReaderInstance.hm().tagItem(tag_index)))
					{
						TagInfoData found_tag = new TagInfoData(NfcReaderInstance.hm().tagItem(tag_index).iddToHexString(), th.tagHandlerType(), th.transponderName());
						TagList.Add(found_tag);
					}
				}

				// Check if any of the detected tag is a FuDan_Any type (x83V0 is wildcard for both type of tags).
				// We need to read a specific memory location to check which IC is the actual one.
				if (TagList.Any(x => x.Type == NfcTagType.FuDan_Any))
				{
					for (int i = 0; i < TagList.Count; i++)
					{
						if (TagList[i].Type == NfcTagType.FuDan_Any)
						{
							// A read failure throws rather than returning null, so one tag that
							// cannot be read aborts the whole inventory.
							byte[] data = ReadRegisterFuDan(TagList[i], 0xE5);
							if (data != null)
							{
								// Bit 1 of register 0xE5 tells the two FuDan ICs apart.
								if ((data[0] & 0x02) == 0)
								{
									TagList[i].OverrideTagType(NfcTagType.FuDan_T083V);
								}
								else
								{
									TagList[i].OverrideTagType(NfcTagType.FuDan_P04V);
								}
							}
						}
					}
				}
			}
			// The RF is reset after each inventory so the next pass starts again from a clean
			// field.
			ResetRF();
			return TagList;
		}

		public void Disconnect()
		{
			if (NfcReaderInstance != null)
			{
				try
				{
					// Restores the default modulation before disconnecting. Errors are ignored so
					// the reader is still disposed.
					EnableModulationFix(false);
				}
				catch { }
				try
				{
					NfcReaderInstance.disconnect();
				}
				catch { }
				finally
				{
					NfcReaderInstance.Dispose();
				}
				NfcReaderInstance = null;
			}
		}

		/// <summary>
		/// Blocking call that waits until the desired amount of NFC tags are detected.
		///
		/// This method has a state machine to attempt to wait for the detection through an external "force" signal;
		/// and also checks for cancellation requests and signals. This is intended to be on a separate thread from
		/// the GUI, if not the area of the GUI that notifies the cancel event will never be reached.
		/// </summary>
		/// <param name="expectedEcgCount">The expected number of tags</param>
		/// <param name="haltRequest">Thread event that requests the function is terminated. Mandatory, but you can
		/// simply request CancellationToken.None if unused.</param>
		/// <param name="forceDetection">Signal token to, if tripped, it will set the desired number of tags as the
		/// desired number</param>
		/// <param name="MaxWaitTime_ms">Time. This function will raise an exception if after this time the number
		/// of detected tags is neither 0, nor the desired number</param>
		/// <param name="updateDetectionCount">FORCE_LATE_ACTION object type signal. It will be called</param>
		/// <returns>The list of tag details for each detected tags</returns>
		/// <exception cref="UserHaltRequest"></exception>
		/// <exception cref="TimeoutException"></exception>
		public List<TagInfoData> WaitForDetectedEcgs(int expectedEcgCount, CancellationToken haltRequest, SignalToken forceDetection,
			Action<int> updateDetectionCount, int MaxWaitTime_ms = 0)
		{
			int stableState = 0;
			int totalGoodTags = 0;
			List<TagInfoData> detectedTags = null;
			CancellationTokenSource cts = new CancellationTokenSource();
			bool Enabled_33p_modulation = false;
			if (MaxWaitTime_ms > 0)
			{
				cts.CancelAfter(MaxWaitTime_ms);
			}
			if (forceDetection != null)
			{
				// Clear possible left over force detection ON
				forceDetection.Value = false;
			}
			// Loops until the force signal is set, or until the expected count has been seen on
			// enough consecutive passes. Timeout and halt are checked only at the top of each
			// pass.
			while ((forceDetection != null && forceDetection.Value == false) || forceDetection == null)
			{
				if (haltRequest.IsCancellationRequested)
				{
					throw new UserHaltRequest();
				}
				if (cts.IsCancellationRequested)
				{
					throw new TimeoutException();
				}
				detectedTags = PerformInventory();
				totalGoodTags = detectedTags.Count();
				updateDetectionCount?.Invoke(totalGoodTags);
				// Any pass with a different count resets the stable streak to zero.
				if (totalGoodTags == expectedEcgCount)
				{
					stableState++;
				}
				else
				{
					stableState = 0;
				}
				// Check if an Infineon tag is found and enable RF 100% modulation for proper force detection
				if (!Enabled_33p_modulation)
				{
					if (detectedTags.Any(x => x.Type == NfcTagType.Infineon_NLM001))
					{
						Log(this.ToString(), LogMessageSeverity.INFO, LogDestination.FILE, "Infineon Tag detected. Enabling 100% modulation...");
						EnableModulationFix(true);
						Enabled_33p_modulation = true;
					}
				}
				ResetRF();
				// An empty field clears any force request, so a stale force cannot go ahead with
				// zero tags.
				if (totalGoodTags == 0 && forceDetection != null)
				{
					// Clear possible left over force detection ON
					forceDetection.Value = false;
				}
				// The exit needs the exact count of stable passes. This count depends on how many
				// tags are expected.
				if (stableState == GetInventoryStabilizeTries(expectedEcgCount))
				{
					break;
				}
			}

			// Handle correctly the forced detection
			if (forceDetection != null && forceDetection.Value)
			{
				Log(this.ToString(), LogMessageSeverity.INFO, LogDestination.FILE, "Forced ECGs programming. ECGs count = " + totalGoodTags);
			}

			// On a forced exit this is the last inventory, which may hold fewer tags than
			// expected.
			return detectedTags;
		}

		/*
         * Smart data reading
         */
		/// <summary>
		/// Reads blocks of a tag in the safest way possible, selecting between ReadBlock or ReadMultipleBlock
		/// as needed
		/// </summary>
		/// <param name="tag">Tag to read</param>
		/// <param name="startBlock">Address of the first block to read</param>
		/// <param name="nBlocks">Total length of the read, in blocks</param>
		/// <param name="blockSize">Block size</param>
		/// <param name="maxRetries">Amount of retries (can be 0)</param>
		/// <param name="retryDelay">Delay between retries</param>
		/// <param name="maxBatchSize">used on ReadMultipleBlocks mode</param>
		/// <returns>null if read failed (even after retries), array with the data otherwise</returns>
		protected byte[] ReadDataGeneral(TagInfoData tag, int startBlock, int nBlocks, int blockSize, int maxRetries, int retryDelay, int maxBatchSize)
		{
			if (UseSlowRead)
			{
				return ReadBlocksGeneral(tag, startBlock, nBlocks, blockSize, maxRetries, retryDelay);
			}
			else
			{
				return ReadMultipleBlockGeneral(tag, startBlock, nBlocks, blockSize, maxRetries, retryDelay, maxBatchSize);
			}
		}

		/// <summary>
		/// Reads blocks of a tag in slow mode, regardless of the details of the tag
		/// </summary>
		/// <param name="tag">Tag to read</param>
		/// <param name="startBlock">Address of the first block to read</param>
		/// <param name="nBlocks">Total length of the read, in blocks</param>
		/// <param name="blockSize">Block size</param>
		/// <param name="maxRetries">Amount of retries (can be 0)</param>
		/// <param name="retryDelay">Delay between retries</param>
		/// <returns>null if read failed (even after retries), array with the data otherwise</returns>
		/// <exception cref="Exception"></exception>
		protected byte[] ReadBlocksGeneral(TagInfoData tag, int startBlock, int nBlocks, int blockSize, int maxRetries, int retryDelay)
		{
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}
			// For FuDan tags, blocks above 199 are read one register at a time through the custom
			// command, because the normal read is not used there. This path throws after the
			// retries instead of returning null.
			if (((tag.Type == NfcTagType.FuDan_T083V) || (tag.Type == NfcTagType.FuDan_P04V)) && (startBlock > 199))
			{
				int tries = 0;
				byte[] ret_data2;
				while (true)
				{
					try
					{
						ret_data2 = ReadMultipleMemoryFuDan(tag, startBlock, nBlocks);
						break;
					}

					catch (Exception ex)
					{
						tries++;
						if (tries > maxRetries)
						{
							// Rethrowing with "throw ex" resets the stack trace to this line.
							throw ex;
						}

						Thread.Sleep(retryDelay);
					}
				}
				return ret_data2;
			}
			string respData;
			int state;
			List<byte> pkt = new List<byte>();
			byte[] ret_data = new byte[0];
			// UIDs go out LSB first in these frames.
			byte[] reversed_uid = Prepare_UUID(tag.UUID, true);
			for (int i = 0; i < nBlocks; i++)
			{
				pkt.Clear();
				pkt.Add(0x01);
				pkt.Add(0x00);
				pkt.Add(0x38);
				pkt.Add(0x00);
				pkt.Add(0x00);
				if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
				{
					pkt.Add(0x2A);
				}
				else
				{
					pkt.Add(0x22);
				}
				if (tag.Type == NfcTagType.ST_ST25DVC)
				{
					pkt.Add(0x30);
				}
				else
				{
					pkt.Add(0x20);
				}
				pkt.AddRange(reversed_uid);
				// The block address is sent low byte first. The high byte is added only for
				// extended addressing or ST25DVC.
				pkt.Add((byte)((startBlock + i) & 0xFF));
				if ((tag.needsExtendedAddress == NfcExtendedAddressType.M24) || (tag.Type == NfcTagType.ST_ST25DVC))
				{
					pkt.Add((byte)((startBlock + i) >> 8));
				}
				int retries = 0;
				do
				{
					if (retries > 0)
					{
						Log(this.ToString(), LogMessageSeverity.WARN, LogDestination.CONSOLE, "Read failed, retry");
						Thread.Sleep(retryDelay);
					}
					state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
					retries++;
					if (retries > maxRetries)
					{
						return null;
					}
				}
				while (state != 0 || respData.Length != 10 + (blockSize * 2));
				Array.Resize(ref ret_data, ret_data.Count() + blockSize);
				// The decode skips a 3-byte header. The length check above makes sure the block
				// bytes are there.
				ResponseDataStringDecode(respData, 3, blockSize).CopyTo(ret_data, (i * blockSize));
			}
			return ret_data;
		}

		/// <summary>
		/// Reads blocks of a tag in fast mode, if possible
		/// </summary>
		/// <param name="tag">Tag to read</param>
		/// <param name="startBlock">Address of the first block to read</param>
		/// <param name="nBlocks">Total length of the read, in blocks</param>
		/// <param name="blockSize">Block size</param>
		/// <param name="maxRetries">Amount of retries (can be 0)</param>
		/// <param name="retryDelay">Delay between retries</param>
		/// <param name="maxBatchSize">used on ReadMultipleBlocks mode</param>
		/// <returns>null if read failed (even after retries), array with the data otherwise</returns>
		/// <exception cref="Exception"></exception>
		private byte[] ReadMultipleBlockGeneral(TagInfoData tag, int startBlock, int nBlocks, int blockSize, int maxRetries, int retryDelay, int maxBatchSize)
		{
			// the reader only supports 32 block read for new readers and 28 for 7.5 mod and the mifare book readers
			int FillInt(int number)
			{
				// Rounds up to the last block of the current 32-block page. Example: 40 gives
				// ((40>>5)+1)*32-1 = 63, and 31 gives 31.
				return (((number >> 5) + 1) * 32) - 1;
			}
			if (NfcReaderInstance == null)
			{
				throw new Exception("NfcReaderInstance is null!");
			}
			if ((tag.Type == NfcTagType.FuDan_T083V || tag.Type == NfcTagType.FuDan_P04V) && startBlock > 199)
			{
				int tries = 0;
				while (true)
				{
					try
					{
						return ReadMultipleMemoryFuDan(tag, startBlock, nBlocks);
					}

					catch (Exception ex)
					{
						tries++;
						if (tries > maxRetries)
						{
							throw ex;
						}

						Thread.Sleep(retryDelay);
					}
				}
			}
			List<byte> pkt = new List<byte>();
			int currentBlock = 0;
			byte[] ret_data = new byte[0];
			while (currentBlock < nBlocks)
			{
				int thisBatchLength;
				if ((nBlocks - currentBlock) > maxBatchSize)
				{
					thisBatchLength = maxBatchSize;
				}
				else
				{
					thisBatchLength = nBlocks - currentBlock;
				}
				// On these reader models a batch must not cross a 32-block boundary. The batch is
				// cut so it ends at the page's last block, and the next loop pass starts on the
				// following page.
				if (ReaderTypeCode == 72u || ReaderTypeCode == (uint)ReaderType.UID_3_USB_MTB4_KIT_3_B || ReaderTypeCode == 71u || ReaderTypeCode == (uint)ReaderType.UID_3_USB_MTB3_KIT_2_5_B || ReaderTypeCode == (uint)ReaderType.UID_3_CM_SLR || ReaderTypeCode == 62u)
				{
					int startblockWork = startBlock + currentBlock;
					int TotalBlocks = startblockWork + thisBatchLength - 1;
					int FilledUpBlocks = FillInt(startblockWork);
					if (TotalBlocks > FilledUpBlocks)
					{
						// Example: a start of 60 with 10 blocks would end at 69, past 63, so this
						// batch is cut to 4 blocks (60..63).
						thisBatchLength = 1 + FilledUpBlocks - startblockWork;
					}
				}

				int blockAddr = startBlock + currentBlock;
				string respData;
				pkt.Clear();
				// This long-form request is only used when the ST25DVC address does not fit in one
				// byte. Lower addresses use the short form below.
				bool st25V_needs_special_addr = (tag.Type == NfcTagType.ST_ST25DVC) && (blockAddr > 0xFF);
				if (st25V_needs_special_addr)
				{
					// ST25DVC special addressing
					byte[] reversed_uid = Prepare_UUID(tag.UUID, true);
					// The length field is sent high byte then low byte. Example: 3 blocks gives 24
					// + 96 = 120.
					int data_length = 24 + (thisBatchLength * 32);
					pkt.Add(0x01);
					pkt.Add((byte)(data_length >> 8));
					pkt.Add((byte)(data_length & 0xFF));
					pkt.Add(0x00);
					pkt.Add(0x00);
					pkt.Add(0x22);
					pkt.Add(0x33);
					pkt.AddRange(reversed_uid);
					pkt.Add((byte)(blockAddr & 0xFF));
					pkt.Add((byte)(blockAddr >> 8));
					// The block count is sent as count minus one, low byte first.
					pkt.Add((byte)((thisBatchLength - 1) & 0xFF));
					pkt.Add((byte)((thisBatchLength - 1) >> 8));
				}
				else
				{
					byte[] non_reversed_uid = Prepare_UUID(tag.UUID, false);
					pkt.Add(0x23);
					if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
					{
						pkt.Add(0x21);
					}
					else
					{
						pkt.Add(0x01);
					}

					// Only the first 8 UID bytes are sent. A shorter UID throws here, and a null
					// UID (from a bad hex string) throws too.
					pkt.Add(non_reversed_uid[0]);
					pkt.Add(non_reversed_uid[1]);
					pkt.Add(non_reversed_uid[2]);
					pkt.Add(non_reversed_uid[3]);
					pkt.Add(non_reversed_uid[4]);
					pkt.Add(non_reversed_uid[5]);
					pkt.Add(non_reversed_uid[6]);
					pkt.Add(non_reversed_uid[7]);
					if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
					{
						pkt.Add(0x03);
					}
					if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
					{
						pkt.Add((byte)(blockAddr >> 8));
					}
					pkt.Add((byte)(blockAddr & 0xFF));
					pkt.Add((byte)(thisBatchLength));
				}
				int retries = 0;
				int state = -1;
				respData = string.Empty;
				// Retries only on a nonzero status. The response length is not checked before
				// decoding.
				while (state != 0)
				{
					if (st25V_needs_special_addr)
					{
						state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
					}
					else
					{
						state = NfcReaderInstance.transceive("B0" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
					}

					if (state != 0)
					{
						retries++;
						if (retries > maxRetries)
						{
							return null;
						}

						Log(this.ToString(), LogMessageSeverity.WARN, LogDestination.CONSOLE, "Read failed, retry");
						Thread.Sleep(retryDelay);
					}
				}
				if (st25V_needs_special_addr)
				{
					// Decodes thisBatchLength*4 bytes, so this path assumes 4-byte blocks whatever
					// blockSize is passed.
					byte[] block_data = DecodeRawReadBytes(respData, 6, thisBatchLength * 4, false);
					if (block_data != null)
					{
						ret_data = ret_data.Concat(block_data).ToArray();
					}
					else
					{
						return null;
					}
				}
				else
				{
					// The standard response is in the per-block format with a one-byte prefix on
					// each block, after a 4-byte header.
					ret_data = ret_data.Concat(DecodeReadResponseData(respData, 4, blockSize, true)).ToArray();
				}
				currentBlock += thisBatchLength;
			}
			return ret_data;
		}

		/// <summary>
		/// Attempts to guess the correct inventory setting based on the amount of tags we are trying to read
		/// </summary>
		/// <param name="expectedEcgs">Expected amount of tags</param>
		/// <returns>Amount of inventories that need to be consecutively ok</returns>
		public static int GetInventoryStabilizeTries(int expectedEcgs)
		{
			// More tags make each inventory slower, so fewer consecutive matching passes are
			// needed. Example: 3 tags need 10 passes, and 25 need 2.
			if (expectedEcgs < 5)
			{
				return 10;
			}
			if (expectedEcgs < 10)
			{
				return 7;
			}
			if (expectedEcgs < 15)
			{
				return 5;
			}
			if (expectedEcgs < 20)
			{
				return 3;
			}
			return 2;
		}

		/*
         * Smart data writing
         */
		/// <summary>
		/// Private method to handle the tag selection from WriteBlocks
		/// </summary>
		/// <param name="tag"></param>
		/// <param name="startBlock"></param>
		/// <param name="data"></param>
		/// <param name="blockSize"></param>
		/// <param name="maxBlocksBatch"></param>
		/// <param name="postDelay"></param>
		/// <returns></returns>
		protected int WriteAddressedDataGeneral(TagInfoData tag, int startBlock, byte[] data, int blockSize, int maxBlocksBatch, int postDelay)
		{
			// FuDan tags always use single-block writes because they have no multiple-block write.
			// ST25DVC is capped at 4 blocks per batch.
			if (UseSlowWrite || tag.Type == NfcTagType.FuDan_P04V || tag.Type == NfcTagType.FuDan_T083V)
			{
				// Never use multiple block for FuDan since it's not actually available
				return WriteAddressedGeneral(tag, startBlock, data, blockSize, postDelay);
			}
			else if (tag.Type == NfcTagType.ST_ST25DVC)
			{
				return WriteAddressedMultipleBlocksGeneralSt25DVC(tag, startBlock, data, blockSize, 4);
			}
			else
			{
				return WriteAddressedMultipleBlocksGeneral(tag, startBlock, data, blockSize, maxBlocksBatch);
			}
		}

		/// <summary>
		/// Writes a tag taking advantage of the multiple blocks operating mode
		/// </summary>
		/// <param name="tag">The tag details structure</param>
		/// <param name="start_block">Start block to write on this tag</param>
		/// <param name="data">byte array of data to write, length doesn't matter, this function will pad the result if needed</param>
		/// <param name="blockSize">Usually equal to MemoryStruct.</param>
		/// <param name="maxBlocksBatch">The maximum number of blocks accepted in one go</param>
		/// <returns>0 if OK</returns>
		/// <exception cref="NfcExceptionInternalError"></exception>
		private int WriteAddressedMultipleBlocksGeneral(TagInfoData tag, int start_block, byte[] data, int blockSize, int maxBlocksBatch)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			if ((data.Length % blockSize) > 0)
			{
				// Pads with zero bytes up to a whole number of blocks. Example: 10 bytes with
				// blockSize 4 becomes 12.
				Array.Resize(ref data, data.Length + (blockSize - (data.Length % blockSize)));
			}

			if ((tag.Type == NfcTagType.FuDan_T083V || tag.Type == NfcTagType.FuDan_P04V) && start_block > 199)
			{
				return WriteMultipleMemoryFuDan(tag, start_block, data);
			}

			string respData = string.Empty;
			int state = 0;
			// Despite its name, this UID is in normal byte order, as the multiple-block command
			// expects.
			byte[] reversed_uid = Prepare_UUID(tag.UUID, false);
			List<byte> pkt = new List<byte>();
			byte[] block_data;
			for (int i = 0; i < data.Length;)
			{
				block_data = data;
				int currentBlock = (i / blockSize) + start_block;
				int thisBatchLength;
				if ((data.Length - i) > (maxBlocksBatch * blockSize))
				{
					thisBatchLength = maxBlocksBatch * blockSize;
				}
				else
				{
					thisBatchLength = data.Length - i;
				}
				pkt.Clear();
				pkt.Add(0x24);
				if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
				{
					pkt.Add(0x21);
				}
				else
				{
					pkt.Add(0x01);
				}

				pkt.Add(reversed_uid[0]);
				pkt.Add(reversed_uid[1]);
				pkt.Add(reversed_uid[2]);
				pkt.Add(reversed_uid[3]);
				pkt.Add(reversed_uid[4]);
				pkt.Add(reversed_uid[5]);
				pkt.Add(reversed_uid[6]);
				pkt.Add(reversed_uid[7]);
				if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
				{
					pkt.Add(0x03);
				}
				if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
				{
					pkt.Add((byte)(currentBlock >> 8));
				}
				pkt.Add((byte)(currentBlock & 0xFF));
				// The block count and block size each take one byte, so a batch is limited to 255
				// blocks.
				pkt.Add((byte)(thisBatchLength / blockSize));
				pkt.Add((byte)(blockSize));
				for (int j = 0; j < thisBatchLength;)
				{
					for (int w = 0; w < blockSize; w++)
					{
						// Different encoding for Endue or NT13HF (slow data reading and writing mode)
						if (UseSlowWrite)
						{
							pkt.Add(block_data[i + w]);
						}
						else
						{
							// In fast mode each 4-byte block is reversed byte by byte, so this
							// indexing assumes blockSize 4.
							pkt.Add(block_data[i + (3 - w)]);
						}
					}
					j += blockSize;
					i += blockSize;
				}
				state = NfcReaderInstance.transceive("B0" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
				if (state != 0)
				{
					int addInfo;
					// Correct the error code using the remaining protocol non-standard error messages
					if (respData.Length >= 6 && int.TryParse(respData.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out addInfo))
					{
						// The error code after the command and status bytes is folded into bits 8
						// and up, so callers get (error code << 8) | state. Example: a locked block
						// answers "B09512" and gives 0x1295.
						return state | (addInfo << 8);
					}
					return state;
				}
			}
			return state;
		}

		/// <summary>
		/// Writes multiple blocks in ST25DVC style (multiple ISO15693 writes in a single transaction)
		/// </summary>
		/// <param name="tag"></param>
		/// <param name="start_block"></param>
		/// <param name="data"></param>
		/// <param name="blockSize"></param>
		/// <param name="maxBlocksBatch"></param>
		/// <returns></returns>
		/// <exception cref="NfcExceptionInternalError"></exception>
		private int WriteAddressedMultipleBlocksGeneralSt25DVC(TagInfoData tag, int start_block, byte[] data, int blockSize, int maxBlocksBatch)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			if ((data.Length % blockSize) > 0)
			{
				Array.Resize(ref data, data.Length + (blockSize - (data.Length % blockSize)));
			}
			string respData = string.Empty;
			int state = 0;
			byte[] reversed_uid = Prepare_UUID(tag.UUID, true);
			List<byte> pkt = new List<byte>();
			byte[] block_data;
			for (int i = 0; i < data.Length;)
			{
				block_data = data;
				int currentBlock = (i / blockSize) + start_block;
				int thisBatchLength;
				if ((data.Length - i) > (maxBlocksBatch * blockSize))
				{
					thisBatchLength = maxBlocksBatch * blockSize;
				}
				else
				{
					thisBatchLength = data.Length - i;
				}
				pkt.Clear();
				pkt.Add(0x02);
				pkt.Add(0x00);
				pkt.Add(0x18);
				pkt.Add(0x00);
				pkt.Add(0x00);
				pkt.Add(0x22);
				// The header length byte is fixed at 0x18 whatever the payload size.
				pkt.Add(0x34);
				pkt.AddRange(reversed_uid);
				pkt.Add((byte)(currentBlock & 0xFF));
				pkt.Add((byte)(currentBlock >> 8));
				int nb_blocks = thisBatchLength / blockSize;
				// The block count is sent as count minus one, over two bytes, low byte first.
				pkt.Add((byte)((nb_blocks - 1) & 0xFF));
				pkt.Add((byte)((nb_blocks - 1) >> 8));
				pkt.AddRange(block_data.Skip(i).Take(blockSize * nb_blocks));
				i += blockSize * nb_blocks;

				state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
				if (state != 0)
				{
					int addInfo;
					// Correct the error code using the remaining protocol non-standard error messages
					// The transponder's error code follows the command, status and its flags byte.
					if (respData.Length >= 8 && int.TryParse(respData.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out addInfo))
					{
						return state | (addInfo << 8);
					}
					return state;
				}
			}
			return state;
		}

		/// <summary>
		/// Performs a broadcast (unaddressed) write, absolutely not safe and very tricky to use
		/// </summary>
		/// <param name="tag">Details of the target tag / ECG</param>
		/// <param name="start_block">Block to start writing</param>
		/// <param name="data">Data to write, one block after another</param>
		/// <param name="blockSize">Block size</param>
		/// <param name="postDelay">Delay needed for ECUs to perform the write</param>
		/// <returns>0 on success</returns>
		/// <exception cref="NfcExceptionInternalError"></exception>
		protected int WriteBroadcastGeneral(TagInfoData tag, int start_block, byte[] data, int blockSize, int postDelay)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			if (data != null && data.Length == 0)
			{
				throw new NfcExceptionInternalError("Data length is null!");
			}
			string respData, pkt;
			int state = 0;
			// A null data array throws here, because the guard above only rejects empty arrays.
			if ((data.Length % blockSize) > 0)
			{
				Array.Resize(ref data, data.Length + (blockSize - (data.Length % blockSize)));
			}
			int blockoffset = 0;
			for (int i = 0; i < data.Length; i += blockSize)
			{
				if (((tag.Type == NfcTagType.FuDan_P04V) || (tag.Type == NfcTagType.FuDan_T083V)) && (start_block > 199))
				{
					// The FuDan broadcast uses the custom write with one address byte, so
					// addresses above 255 wrap.
					pkt = "bf020018021f02B1" + ((byte)29).ToString("X2") + ((start_block + blockoffset) & 0xFF).ToString("X2") + BitConverter.ToString(data, i, blockSize).Replace("-", "");
				}
				else if (tag.Type == NfcTagType.ST_ST25DVC)
				{
					List<byte> fullpkt = new List<byte>();
					fullpkt.Add(0x02);
					fullpkt.Add(0x00);
					fullpkt.Add(0x18);
					fullpkt.Add(0x02);
					fullpkt.Add(0x1f);
					fullpkt.Add(0x02);
					fullpkt.Add(0x31);
					fullpkt.Add((byte)((start_block + blockoffset) & 0xFF));
					fullpkt.Add((byte)((start_block + blockoffset) >> 8));
					fullpkt.AddRange(data.Skip(i).Take(blockSize));
					pkt = "bf" + BitConverter.ToString(fullpkt.ToArray()).Replace("-", "");
				}
				else if (tag.needsExtendedAddress == NfcExtendedAddressType.M24)
				{
					pkt = "bf020018021f4a21" + ((start_block + blockoffset) & 0xFF).ToString("X2") + (((start_block + blockoffset) >> 8) & 0xFF).ToString("X2") + BitConverter.ToString(data, i, blockSize).Replace("-", "");
				}
				else
				{
					pkt = "bf020018021f0221" + ((start_block + blockoffset) & 0xFF).ToString("X2") + BitConverter.ToString(data, i, blockSize).Replace("-", "");
				}
				// Only the status of the last block is returned. Failures on earlier blocks are
				// overwritten.
				state = NfcReaderInstance.transceive(pkt, out respData);
				blockoffset++;
				// Without addressing there is no answer to wait for, so postDelay gives the
				// devices time to finish each write.
				Thread.Sleep(postDelay);
			}
			return state;
		}

		/// <summary>
		/// Writes a tag in normal (super) mode, taking into account the block size. Works on Stm and FuDan tag types.
		/// </summary>
		/// <param name="tag">The tag details structure</param>
		/// <param name="start_block">Start block to write on this tag</param>
		/// <param name="data">byte array of data to write, length doesn't matter, this function will pad the result if needed</param>
		/// <param name="blockSize">Usually equal to MemoryStruct.blockWriteSize.</param>
		/// <param name="postDelay">Delay to add after performing each block write. Some mod boards need this.</param>
		/// <returns>0 if OK</returns>
		/// <exception cref="NfcExceptionInternalError"></exception>
		private int WriteAddressedGeneral(TagInfoData tag, int start_block, byte[] data, int blockSize, int postDelay)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			// The check is against 4 but the pad uses blockSize. These agree only when blockSize
			// is 4.
			if ((data.Length % 4) > 0)
			{
				Array.Resize(ref data, data.Length + (blockSize - (data.Length % blockSize)));
			}
			if (((tag.Type == NfcTagType.FuDan_T083V) || (tag.Type == NfcTagType.FuDan_P04V)) && (start_block > 199))
			{
				return WriteMultipleMemoryFuDan(tag, start_block, data);
			}
			else
			{
				string respData;
				int state = 0;
				List<byte> pkt = new List<byte>();
				int blockoffset = 0;
				byte[] reversed_uid = Prepare_UUID(tag.UUID, true);
				for (int i = 0; i < data.Length; i += blockSize)
				{
					pkt.Clear();
					pkt.Add(0x02);
					pkt.Add(0x00);
					pkt.Add(0x18);
					pkt.Add(0x00);
					pkt.Add(0x00);
					pkt.Add((byte)(tag.needsExtendedAddress == NfcExtendedAddressType.M24 ? 0x2A : 0x22));
					if (tag.Type == NfcTagType.ST_ST25DVC)
					{
						pkt.Add(0x31);
					}
					else
					{
						pkt.Add(0x21);
					}
					pkt.AddRange(reversed_uid);
					pkt.Add((byte)((start_block + blockoffset) & 0xFF));
					if (tag.needsExtendedAddress == NfcExtendedAddressType.M24 || tag.Type == NfcTagType.ST_ST25DVC)
					{
						pkt.Add((byte)((start_block + blockoffset) >> 8));
					}
					pkt.AddRange(data.Skip(i).Take(blockSize));
					state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
					blockoffset++;
					// The first failing block ends the write and its status is returned.
					Thread.Sleep(postDelay);
					if (state != 0)
					{
						return state;
					}
				}
				return state;
			}
		}

		/// <summary>
		/// Reads the current tag settings block that describes offset and access controls
		/// </summary>
		/// <param name="tag">The tag to acect and its UID data</param>
		/// <param name="offset">Location of the data (0x08-0x0f are available to the user, with
		/// 0x08: Area 1 lenght
		/// 0x09: Area 2 lenght
		/// 0x0A: Area 3 lenght
		/// 0x0B: Area 4 lenght
		/// 0x0C-0x0F: Area passwords, for each option and bit, etc.)
		/// </param>
		/// <returns>The read byte, or the returned code + 1,000,000 on failure</returns>
		/// <exception cref="NfcExceptionInternalError"></exception>
		public int ReadConfigurationST(TagInfoData tag, int offset)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			List<byte> pkt = new List<byte>();
			string respData;
			int state = 0;
			pkt.Add(0x01);
			pkt.Add(0x00);
			pkt.Add(0x20);
			pkt.Add(0x00);
			pkt.Add(0x00);
			pkt.Add(0x22);
			pkt.Add(0xA0);
			pkt.Add(0x02);
			pkt.AddRange(Prepare_UUID(tag.UUID, true));
			pkt.Add((byte)offset);
			state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
			System.Threading.Thread.Sleep(10);
			if (state == 0)
			{
				//resData contains data in the standard ISO15693 0/1/2/3 status + payload
				byte[] ret_data = Utils.HexStringToByteArray(respData, false);
				// The byte at index 3 is taken as the register value. A nonzero status is returned
				// shifted by 1,000,000, so a failure is never negative.
				return ret_data[3];
			}
			else
			{
				return state + 1000000;
			}
		}

		/// <summary>
		/// Updates the NfcTag variable access areas for all tags from the chips registers (its VERY slow)
		/// </summary>
		public void UpdateTagVariablePasswordAreas(TagInfoData tag)
		{
			UpdateTagVariablePasswordAreas(new List<TagInfoData>() { tag });
		}

		public void UpdateTagVariablePasswordAreas(List<TagInfoData> tags)
		{
			// Only the first tag is read, and its settings are copied to every tag in the list. An
			// empty list throws.
			if (tags[0].Type == NfcTagType.ST_ST25DVC)
			{
				byte[] refconfig = new byte[11];
				// Configuration bytes 4..10 are read into the matching indexes. Indexes 0..3 stay
				// zero and are not used.
				for (int i = 4; i < refconfig.Length; i++)
				{
					int eep_data = ReadConfigurationST(tags[0], i);
					// ReadConfigurationST returns a value above 0xFF when the read fails.
					if (eep_data < 0 || eep_data > 0xFF)
					{
						throw new NfcExceptionReadingFailure("Cannot read the tag configuration data.");
					}

					refconfig[i] = (byte)eep_data;
				}

				foreach (TagInfoData tag in tags)
				{
					tag.StartArea1 = 0;
					// Each area end is given in 8-block units. Example: a register value of 3
					// makes the next area start at 3*8+8 = 32.
					tag.StartArea2 = (refconfig[5] * 8) + 7 + 1;
					tag.StartArea3 = (refconfig[7] * 8) + 7 + 1;
					tag.StartArea4 = (refconfig[9] * 8) + 7 + 1;
					// Bits 2-3 hold the access mode, and 0 means no password (-1). Otherwise bits
					// 0-1 select the password number.
					tag.PwdArea1 = (((refconfig[4] >> 2) & 3) == 0) ? -1 : refconfig[4] & 3;
					tag.PwdArea2 = (((refconfig[6] >> 2) & 3) == 0) ? -1 : refconfig[6] & 3;
					tag.PwdArea3 = (((refconfig[8] >> 2) & 3) == 0) ? -1 : refconfig[8] & 3;
					tag.PwdArea4 = (((refconfig[10] >> 2) & 3) == 0) ? -1 : refconfig[10] & 3;
					tag.CustomAreaAccess1 = ((refconfig[4] >> 2) & 3);
					tag.CustomAreaAccess2 = ((refconfig[6] >> 2) & 3);
					tag.CustomAreaAccess3 = ((refconfig[8] >> 2) & 3);
					tag.CustomAreaAccess4 = ((refconfig[10] >> 2) & 3);
				}
			}
			else if (tags[0].Type == NfcTagType.FuDan_T083V || tags[0].Type == NfcTagType.FuDan_P04V)
			{
				byte[] register = ReadMemoryFuDan(tags.First(), 0xD4);
				if (register == null)
				{
					throw new Exception("Cannor read tag AUTH0 data!");
				}

				byte auth0_data = register[0]; // Auth0
				foreach (TagInfoData tag in tags)
				{
					if (auth0_data != 0xFF)
					{
						// Area access limited to first 200 characters (protection area)
						if (auth0_data > 0xC8)
						{
							// The protected area is capped at 0xC8 (200), the first block handled
							// by the custom FuDan commands.
							auth0_data = 0xC8;
						}

						tag.StartArea1 = 0;
						tag.StartArea2 = auth0_data;
						tag.StartArea3 = 0xFFFF; // Not used
						tag.StartArea4 = 0xFFFF; // Not used
						tag.PwdArea1 = -1; // No password
						tag.PwdArea2 = 0; // Default temporary zone password
						tag.PwdArea3 = -1; // No password
						tag.PwdArea4 = -1; // No password
					}
					else
					{
						// No input validation: no read/write on every ISO15693 command
						tag.StartArea1 = 0;
						tag.StartArea2 = 0xFFFF; // Not used
						tag.StartArea3 = 0xFFFF; // Not used
						tag.StartArea4 = 0xFFFF; // Not used
						tag.PwdArea1 = -1; // No password
						tag.PwdArea2 = -1; // No password
						tag.PwdArea3 = -1; // No password
						tag.PwdArea4 = -1; // No password
					}
				}
			}
		}

		/* Additional tag functionality working with a SINGLE tag/ecg */

		/*
         * Generic FuDan NFC Functions
         */
		public byte[] ReadMemoryFuDan(TagInfoData tag, int location)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			List<byte> pkt = new List<byte>();
			string respData;
			int state = 0;
			pkt.Add(0x01);
			pkt.Add(0x00);
			pkt.Add(0x38);
			pkt.Add(0x00);
			pkt.Add(0x00);
			pkt.Add(0x22);
			pkt.Add(0xB0);
			pkt.Add(0x1D);
			pkt.AddRange(Prepare_UUID(tag.UUID, true));
			pkt.Add((byte)location);
			state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
			// Each single read waits 100 ms, so reading N registers takes at least N*100 ms.
			System.Threading.Thread.Sleep(100);
			if (state == 0 && respData.Length > 14)
			{
				// The response must be over 7 bytes. Four data bytes are taken after the 3-byte
				// header.
				return Utils.HexStringToByteArray(respData, false).Skip(3).Take(4).ToArray();
			}
			else
			{
				throw new Exception("Cannot read register. Address = " + location + ", NFC state = " + state);
			}
		}

		public byte[] ReadMultipleMemoryFuDan(TagInfoData tag, int startblock, int length)
		{
			List<byte> outData = new List<byte>();

			for (int i = 0; i < length; i++)
			{
				byte[] d = ReadMemoryFuDan(tag, startblock + i);
				outData.AddRange(d);
			}
			return outData.ToArray();
		}

		public int WriteMemoryFuDan(TagInfoData tag, int location, byte[] data)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			List<byte> pkt = new List<byte>();
			pkt.Add(0x02);
			pkt.Add(0x00);
			pkt.Add(0x18);
			pkt.Add(0x00);
			pkt.Add(0x00);
			pkt.Add(0x22);
			pkt.Add(0xB1);
			pkt.Add(0x1D);
			pkt.AddRange(Prepare_UUID(tag.UUID, true));
			pkt.Add((byte)location);
			pkt.AddRange(data);
			string respData;
			int result = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
			System.Threading.Thread.Sleep(100);
			return result;
		}

		public int WriteMultipleMemoryFuDan(TagInfoData tag, int startblock, byte[] data)
		{
			int i;
			int tocopy;
			int status = 0;
			// Each 4-byte chunk goes to the next register, and a short last chunk is written
			// short. The first failing status is returned.
			for (i = 0, tocopy = 0; i < data.Length; i += 4, tocopy++)
			{
				int result = WriteMemoryFuDan(tag, startblock + tocopy, data.Skip(i).Take(4).ToArray());
				if (status == 0)
				{
					status = result;
				}
			}
			return status;
		}

		/// <summary>
		/// Reads registers of a FuDan NFC interface
		/// </summary>
		/// <param name="tag">The tag/ECG NFC details</param>
		/// <param name="location">Where to read</param>
		/// <returns>byte array with the requested location in HEX as a string</returns>
		public byte[] ReadRegisterFuDan(TagInfoData tag, int location)
		{
			if (NfcReaderInstance == null)
			{
				throw new NfcExceptionInternalError("NfcReaderInstance is null!");
			}
			List<byte> pkt = new List<byte>();
			string respData;
			int state = 0;
			pkt.Add(0x01);
			pkt.Add(0x00);
			pkt.Add(0x38);
			pkt.Add(0x00);
			pkt.Add(0x00);
			pkt.Add(0x22);
			pkt.Add(0xAE);
			pkt.Add(0x1D);
			pkt.AddRange(Prepare_UUID(tag.UUID, true));
			pkt.Add((byte)location);
			state = NfcReaderInstance.transceive("BF" + BitConverter.ToString(pkt.ToArray()).Replace("-", ""), out respData);
			System.Threading.Thread.Sleep(100);
			if (state == 0 && respData.Length > 14)
			{
				return Utils.HexStringToByteArray(respData, false).Skip(3).Take(4).ToArray();
			}
			else
			{
				throw new Exception("Cannot read register. Address = " + location + ", NFC state = " + state);
			}
		}

		/// <summary>
		/// Reads registers of a FuDan NFC interface
		/// </summary>
		/// <param name="tag">The tag/ECG NFC details</param>
		/// <param name="startblock">Start block</param>
		/// <param name="length">Register count</param>
		/// <returns>byte array with the requested location in HEX as a string</returns>
		public byte[] ReadRegistersFuDan(TagInfoData tag, int startblock, int length)
		{
			List<byte> outData = new List<byte>();
			for (int i = 0; i < length; i++)
			{
				byte[] d = ReadRegisterFuDan(tag, startblock + i);
				outData.AddRange(d);
			}

			return outData.ToArray();
		}

		public string ReadBarcode()
		{
			byte target_scantime = 100; // scantime = 1000 ms
			NfcReaderInstance.config().readCompleteConfiguration();
			byte actual_scantime;
			NfcReaderInstance.config().getConfigPara("Barcode.ScanTime", out actual_scantime);
			// Changing the scan time is saved to the reader and needs a soft reset, so it is
			// written only when the value differs.
			if (actual_scantime != target_scantime)
			{
				NfcReaderInstance.config().setConfigPara("Barcode.ScanTime", target_scantime);
				NfcReaderInstance.config().writeCompleteConfiguration();
				NfcReaderInstance.softReset();
			}
			NfcReaderInstance.hm().setUsageMode(NORTAVIO.Hm.UsageMode.Barcode);
			try
			{
				NORTAVIO.InventoryParam inventoryParam = new NORTAVIO.InventoryParam();
				inventoryParam.addTransponderType(0xC2);
				int result = NfcReaderInstance.hm().inventory(true, inventoryParam);
				// A result of 1 means nothing was read, and an empty string is returned. Any other
				// nonzero code gives null.
				if (result == 1)
				{
					return "";
				}
				else if (result != 0)
				{
					return null;
				}
				if (NfcReaderInstance.hm().queueItemCount() > 0)
				{
					NORTAVIO.TagItem readItem = NfcReaderInstance.hm().popItem();
					if (readItem != null)
					{
						return Encoding.ASCII.GetString(readItem.idd());
					}
					else
					{
						return "";
					}
				}
				else
				{
					return "";
				}
			}
			finally
			{
				NfcReaderInstance.hm().setUsageMode(NORTAVIO.Hm.UsageMode.Inventory);
			}
		}

		/*
         * Legacy interface compatibility
         */
		public virtual byte[] ReadBlocks(TagInfoData tag, int startBlock, int length)
		{
			// These calls use 4-byte blocks and 4 retries.
			return ReadBlocksGeneral(tag, startBlock, length, 4, 4, 100);
		}

		public virtual byte[] ReadBlocks(TagInfoData tag, int startBlock, int length, int postDelay)
		{
			return ReadBlocksGeneral(tag, startBlock, length, 4, 4, postDelay);
		}

		public virtual int WriteBlocks(TagInfoData tag, int startBlock, byte[] data)
		{
			return WriteAddressedGeneral(tag, startBlock, data, 4, 100);
		}

		public virtual int WriteBlocks(TagInfoData tag, int startBlock, byte[] data, int postDelay)
		{
			return WriteAddressedGeneral(tag, startBlock, data, 4, postDelay);
		}
	}
}
