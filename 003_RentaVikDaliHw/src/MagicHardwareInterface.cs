/*
 * Drives a DALI bus through a USB HID adapter. When the class is built to generate command output,
 * it records commands instead of sending them. Open picks a device by its reported name, by serial
 * number or as the first one found, then starts a background input receiver, registers a removal
 * check and verifies the version. Commands go out as transmission blocks, and WaitForHidPacket
 * polls the receiver, updating shared fields such as AnswersList, AvailableBuffers,
 * DaliSupplyAnswer and ExecutionOperationStatus until the awaited packet arrives. ExecuteSequence
 * pipelines queued actions in numbered blocks limited by a buffer count, and
 * GetGeneratedCommandList turns recorded commands into CSV rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;


namespace RentaVik.DaliHw
{
	public class MagicHardwareInterface : DaliHwInterface, ILogger
	{
        /// <summary>
        /// Represents a response to a query to see if the DALI supply is ON / OFF
        /// </summary>
        enum SupplyStatus {Unknown, On, Off };

        /// <summary>
        /// Represents a response to a send DALI command operation.
        /// </summary>
        enum DaliMagicOperationStatus { Good, Timeout, SupplyError, MagicFailure, StartCancel};

        HidStream hidMagicStream;
        /// <summary>
        /// Started on hidMagicStream in Open. Incoming reports are taken from its queue with
        /// TryRead, both by FlushHidReceivedPackets and by WaitForHidPacket.
        /// </summary>
        HidDeviceInputReceiver hidMagicReceiver;
        /// <summary>
        /// Credit count for the ExecuteSequence pipeline. It is set to DaliPipelineBuffers,
        /// decreased for each block written and increased for each 0x88 event that WaitForHidPacket
        /// handles.
        /// </summary>
        int AvailableBuffers;
        /// <summary>
        /// Filled by rPacket.GetRange(2, 3) when a 0x33 event arrives. Open reads its elements 0
        /// and 2 as the version.
        /// </summary>
        byte[] AnswerData;
        HidDevice SelectedDaliMagic;
        /// <summary>
        /// CheckAndPowerOn resets it to Unknown before each query or switch-on. A 0x1F event sets
        /// it to On and a 0x20 event sets it to Off.
        /// </summary>
        SupplyStatus DaliSupplyAnswer;
        /// <summary>
        /// Holds the last nonzero sequence number seen in any received packet. ExecuteSequence
        /// waits until it equals the number of the last block sent.
        /// </summary>
        byte LastReceivedSequenceNumber;
        /// <summary>
        /// Set by the removal handler; the next wait for a packet throws it on the caller's thread.
        /// </summary>
        MagicDisconnectedException DisconnectedError;

	    /// <summary>
	    /// Reset to Good before sends. During a wait, a 0x82 event sets StartCancel and a 0x5A or
	    /// 0x5B event sets SupplyError; callers read the value after the wait.
	    /// </summary>
	    DaliMagicOperationStatus ExecutionOperationStatus;

        public event EventHandler<LogEventArgs> OnLog;

        /// <summary>
        /// When true, SendCommandGeneral and ExecuteSequence only append to DaliCommandList and
        /// write nothing to the device. DaliCommandList is created only in that case.
        /// </summary>
        bool GenerateDaliCommandList = false;

        class DaliCommandEntry
        {
            public byte HighByte;
            public byte LowByte;
            public byte ThirdByte;
            public bool DoubleCommand;
            public bool IsSyrovio;
            public string Comment = "";
            public string Comment2 = "";

            public DaliCommandEntry(byte highByte, byte lowByte, bool doubleCommand, string comment, string comment2)
            {
                HighByte = highByte;
                LowByte = lowByte;
                DoubleCommand = doubleCommand;
                Comment = comment;
                Comment2 = comment2;
            }
        }

        List<DaliCommandEntry> DaliCommandList;

        public MagicHardwareInterface(CancellationToken haltRequestToken, bool GenerateCommandOutput = false) : base(haltRequestToken, GenerateCommandOutput)
        {
            AnswersList = new List<DaliAnswerData>();
            ActionsBuffer = new List<DaliAction>();

            GenerateDaliCommandList = GenerateCommandOutput;

            if (GenerateCommandOutput)
                DaliCommandList = new List<DaliCommandEntry>();
        }

        void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
        {
            OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
        }

        void HidWrite(byte[] data)
        {
            hidMagicStream.Write(data);
        }

        /// <summary>
        /// Handler to check if the selected DALI Magic is physically removed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CheckForRemovalHandler(object sender, EventArgs e)
        {
            // This runs from the device-list change event, so the exception is kept for the
            // caller's thread instead of being thrown on that event's thread.
            if (DeviceList.Local.GetAllDevices().FirstOrDefault(x => x.DevicePath.Equals(SelectedDaliMagic.DevicePath)) == null)
            {
                // Reached when no current device has the selected DevicePath. Other device-list
                // changes leave DisconnectedError as it is.
                Log(ToString(), LogMessageSeverity.LOG_ERROR, LogDestination.Session, "DALI Magic was unexpectedly disconnected!");
                DisconnectedError = new MagicDisconnectedException("DALI Magic disconnected!!");
            }
        }

        /// <summary>
        /// Drains every queued report without waiting, so the next wait sees only packets that
        /// arrive after the following write. Drained packets do not update the shared fields.
        /// </summary>
        void FlushHidReceivedPackets()
        {
            byte[] hidReceiveBuffer = new byte[65];

            while (hidMagicReceiver.TryRead(hidReceiveBuffer, 0, out Report report))
                Utils.ConsoleOut("Packet flushed...");
        }

        bool WaitForHidPacket(byte comType, byte packetCode, int timeout = 10000)
        {
            return WaitForHidPacket(comType, new byte[] { packetCode }, timeout);
        }

        /// <summary>
        /// Polls without sleeping until a packet with comType and one of packetCodes arrives, which
        /// returns true, or until timeout milliseconds pass, which returns false. Every packet read
        /// along the way is dispatched first, so replies of other kinds are consumed and recorded
        /// rather than left queued. For example, while waiting for 0x05/0x88, a 0x00/0x1F packet
        /// sets DaliSupplyAnswer to On and the wait continues.
        /// </summary>
        bool WaitForHidPacket(byte comType, byte[] packetCodes, int timeout = 10000)
        {
            var hidReceiver = hidMagicReceiver;
            HidReceptionDataBlock rPacket = new HidReceptionDataBlock();
            Report report;
            byte[] receiveBuffer = new byte[65];

            CancellationTokenSource timedOut = new CancellationTokenSource(timeout);

            while (true)
            {
                // A stored disconnection is thrown on each pass, before the timeout check. It
                // stays set until Open clears it, so every later wait throws too.
                if (DisconnectedError != null)
                {
                    throw DisconnectedError;
                }

                if (timedOut.IsCancellationRequested)
                {
                    Utils.ConsoleOut(String.Format("Timeout! Waiting for COM: {0}, packet: {1}", comType, BitConverter.ToString(packetCodes)));
                    return false;
                }


                if (hidReceiver.TryRead(receiveBuffer, 0, out report))
                {
                    rPacket.SetRawData(receiveBuffer);

                    if (rPacket.SequenceNumber != 0)
                        LastReceivedSequenceNumber = rPacket.SequenceNumber;

                    if (rPacket.ComType == 0x05)
                    {
                        switch (rPacket.EventType)
                        {
                            case 0x89:  //DMCTL_SEND_CANCEL

                                break;

                            case 0x88:  //DMCTL_RECEIVE_CHECK
                                // Each 0x88 event appends CommandCount answers to AnswersList in
                                // order and frees one device buffer.
                                HidDaliAnswerBlock ansBlock = new HidDaliAnswerBlock(rPacket);
                                string answerList = "";
                                for (int i = 0; i < ansBlock.CommandCount; i++)
                                {
                                    AnswersList.Add(ansBlock.AnswerAt((byte)i));
                                    answerList += ansBlock.AnswerAt((byte)i) + "; ";
                                }
                                Utils.ConsoleOut(">> Commands received: " + ansBlock.CommandCount + " => " + answerList);
                                AvailableBuffers++;
                                break;

                            case 0x82:  //DMCTL_POST_EXECUTE
                                ExecutionOperationStatus = DaliMagicOperationStatus.StartCancel;
                                break;

                            default:
                                break;
                        }
                    }
                    else if (rPacket.ComType == 0x00)
                    {
                        switch (rPacket.EventType)
                        {
                            case 0x1F:  //DS_DALI_SUPPLY_ON
                                DaliSupplyAnswer = SupplyStatus.On;
                                break;

                            case 0x20:  //DS_DALI_SUPPLY_OFF
                                DaliSupplyAnswer = SupplyStatus.Off;
                                break;

                            case 0x33:
                                AnswerData = rPacket.GetRange(2, 3);
                                break;

                            case 0x5A:
                            case 0x5B:
                                ExecutionOperationStatus = DaliMagicOperationStatus.SupplyError;
                                break;

                            default:
                                break;
                        }
                    }

                    // Matching happens after dispatch, so when this returns true the awaited
                    // packet has already updated the shared fields, such as the answers that
                    // SendCommandGeneral reads.
                    if (rPacket.ComType == comType && packetCodes.Any(x => x == rPacket.EventType))
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Opens a separate stream, writes the name query and reads one report with a 300 ms read
        /// timeout. A device that cannot be opened yields an empty name.
        /// </summary>
        string GetMagicName(HidDevice magic)
        {
            if (magic.TryOpen(out HidStream magicTest))
            {
                magicTest.Flush();
                magicTest.ReadTimeout = 300;

                HidQueryMagicName queryMagicName = new HidQueryMagicName();
                magicTest.Write(queryMagicName.RawPacket);
                HidQueryNameAnswer answer = new HidQueryNameAnswer(magicTest.Read());

                magicTest.Flush();
                magicTest.Close();

                return answer.Name;
            }
            else
                return "";
        }

        /// <summary>
        /// In recording mode, the command is appended with LastComment as its second comment, and
        /// type 0 with answer 2 is returned without device traffic. Otherwise one block carries the
        /// command once, or twice for a double send. The result is the last answer that the awaited
        /// 0x88 event appends to the cleared AnswersList within 500 ms.
        /// </summary>
        DaliAnswerData SendCommandGeneral(DaliAction dCommand, bool isDouble)
        {
            if (GenerateDaliCommandList)
            {
                DaliCommandList.Add(new DaliCommandEntry(dCommand.HighByte, dCommand.LowByte, isDouble, dCommand.Comment, LastComment));
                return new DaliAnswerData(0, 2);
            }

            //Clear buffer
            AnswersList.Clear();
            HidTransmissionDaliBlock tBlock = new HidTransmissionDaliBlock();

            ExecutionOperationStatus = DaliMagicOperationStatus.Good;
            //Send commands
            tBlock.AppendCommand(dCommand);
            
            if(isDouble)
                tBlock.AppendCommand(dCommand);

            ExecutionOperationStatus = DaliMagicOperationStatus.Good;
            // Flushing before the write keeps an earlier 0x88 event from being taken as the reply
            // to this block.
            FlushHidReceivedPackets();
            HidWrite(tBlock.RawPacket);

            if (WaitForHidPacket(0x05, 0x88, 500))
            {
                if (AnswersList.Count > 0)
                    return AnswersList.Last();
                else
                    throw new Exception("DALI Unexpected error!");
            }
            else
            {
                // On timeout, a StartCancel status set by a 0x82 event during the wait returns
                // type 0 with answer 200. Any other status throws MagicDaliTimeout.
                switch (ExecutionOperationStatus)
                {
                    case DaliMagicOperationStatus.Good:
                    case DaliMagicOperationStatus.Timeout:
                    case DaliMagicOperationStatus.SupplyError:
                    case DaliMagicOperationStatus.MagicFailure:
                        throw new MagicDaliTimeout("DALI Timeout!");
                        
                    case DaliMagicOperationStatus.StartCancel:
                        return new DaliAnswerData(0, 200);

                    default:
                        throw new Exception("DALI Unexpected error!");
                }
            }
        }


        //
        // Public functions
        //

        public override void Open(string name = null, string serialNumber = null)
        {
            //Find if there is an DALI Magic Connected
            int connectAttempt = 0;

            // Makes up to two discovery passes, 300 ms apart. A given name is matched against the
            // name each device reports, which opens every listed device in turn. serialNumber is
            // used only when no name is given, and with neither the first device is taken.
            while (connectAttempt < 2)
            {
                connectAttempt++;

                var hidList = DeviceList.Local.GetHidDevices(1665, 73).ToList();

                if (!string.IsNullOrWhiteSpace(name))
                {
                    foreach (var el in hidList)
                    {
                        if (Utils.StrCmpT(GetMagicName(el), name))
                        {
                            SelectedDaliMagic = el;
                            break;
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(serialNumber))
                {
                    foreach (var el in hidList)
                    {
                        if (Utils.StrCmp(el.GetSerialNumber(), serialNumber))
                        {
                            SelectedDaliMagic = el;
                            break;
                        }
                    }
                }
                else
                {
                    if (hidList.Count > 0)
                        SelectedDaliMagic = hidList.First();
                }

                if (SelectedDaliMagic != null)
                    break;
                else
                {
                    Utils.ConsoleOut(">> No Magic found - retrying...");
                    Thread.Sleep(300);
                }
            }

            if (SelectedDaliMagic == null)
            {
                Utils.ConsoleOut(">> No Magic found - Magic Hardware Interface");
                throw new MagicNotFoundException();
            }

            //Try to open
            Utils.ConsoleOut(">> Trying to open Magic...");

            hidMagicStream = SelectedDaliMagic.Open();
            // Cleared for the new session, so a removal recorded earlier does not fail the first
            // wait.
            DisconnectedError = null;

            //Setup receiver
            ReportDescriptor hidReportDescriptor = SelectedDaliMagic.GetReportDescriptor();
            hidMagicReceiver = new HidDeviceInputReceiver(hidReportDescriptor);
            hidMagicReceiver.Stopped += (x, y) => Utils.ConsoleOut("Receiver stopped!");
            hidMagicReceiver.Start(hidMagicStream);

            //Setup re-connection controller
            DeviceList.Local.Changed -= CheckForRemovalHandler;
            // Removing the handler just before adding it keeps one subscription when Open runs
            // more than once.
            DeviceList.Local.Changed += CheckForRemovalHandler;

            Utils.ConsoleOut(">> Magic opened successful");
            Log(ToString(), LogMessageSeverity.LOG_INFO, LogDestination.Session, "DALI Magic opened. SN: " + SelectedDaliMagic.GetSerialNumber());
            Utils.ConsoleOut("DALI Magic opened. SN: " + SelectedDaliMagic.GetSerialNumber());

            //Check Version
            HidQueryMagicVersion queryVersion = new HidQueryMagicVersion();
            HidWrite(queryVersion.RawPacket);

            if (!WaitForHidPacket(0x00, 0x33, 500))
                throw new MagicDaliTimeout("Timeout reading the version!");
            else
            {
                // The version is AnswerData[2] plus AnswerData[0] / 100, so bytes 5, any, 2 give
                // 2.05. A value below MagicMinimumVersion closes the device and throws
                // MagicWrongVersion.
                double version = AnswerData[2];
                version += (AnswerData[0] / 100.0);

                if (version < cDaliHwConstants.MagicMinimumVersion)
                {
                    Utils.ConsoleOut("DALI Magic: wrong version. Found: " + version + " Expected: >=" + cDaliHwConstants.MagicMinimumVersion);
                    Log(ToString(), LogMessageSeverity.LOG_ERROR, LogDestination.SessionAndView, "DALI Magic: wrong version. Found: " + version + " Expected: >=" + cDaliHwConstants.MagicMinimumVersion);
                    Close();
                    throw new MagicWrongVersion();
                }

                //Check status and make sure everything is OK
                HidSendAbort abortPacket = new HidSendAbort();
                // The abort packet must be answered by a 0x05/0x87 packet within 500 ms before
                // Open returns.
                HidWrite(abortPacket.RawPacket);
                if (!WaitForHidPacket(0x05, 0x87, 500))
                    throw new MagicDaliTimeout("Timeout resetting the magic!");
            }
        }

        public override void Close()
        {
            DeviceList.Local.Changed -= CheckForRemovalHandler;

            hidMagicStream?.Flush();
            hidMagicStream?.Close();
            hidMagicStream?.Dispose();

            hidMagicReceiver = null;
            

            Utils.ConsoleOut(">> Magic closed");
        }

        /// <summary>
        /// In recording mode, each queued action is appended as a single send with its own
        /// Comment2. The method then returns without touching AnswersList or calling the progress
        /// callback.
        /// </summary>
        public override void ExecuteSequence(Action<int, int> ProcessProgressFunction = null)
        {
            int txIndex = 0;
            byte tid = 0;

            if (GenerateDaliCommandList)
            {
                foreach (var el in ActionsBuffer)
                {
                    DaliCommandList.Add(new DaliCommandEntry(el.HighByte, el.LowByte, false, el.Comment, el.Comment2));
                }

                return;
            }

            AnswersList.Clear();
            txIndex = 0;
            // Starts with every device buffer free. Each written block uses one buffer, and each
            // 0x88 event returns one.
            AvailableBuffers = cDaliHwConstants.DaliPipelineBuffers;  //Number of receive buffers available in the Magic
            ExecutionOperationStatus = DaliMagicOperationStatus.Good;


            if (ActionsBuffer.Count == 0)
            {
                if (ProcessProgressFunction != null)
                    ProcessProgressFunction(1, 1);

                return;
            }

            FlushHidReceivedPackets();
            LastReceivedSequenceNumber = 0;

            do
            {
                if (ProcessProgressFunction != null)
                    ProcessProgressFunction(txIndex, ActionsBuffer.Count);

                // Block numbers run from 1 to 255 and skip 0, which WaitForHidPacket does not
                // track. After 255 the increment wraps to 0 and is bumped to 1.
                tid++;
                if (tid == 0) tid = 1;
                HidTransmissionDaliBlock packet = new HidTransmissionDaliBlock(tid);

                // Takes the smaller of the remaining count and DaliPipelineCommandNumber. With 10
                // actions and a limit of 4, the blocks carry 4, 4 and 2.
                int cmdsLeft = (ActionsBuffer.Count - txIndex) >= cDaliHwConstants.DaliPipelineCommandNumber ? cDaliHwConstants.DaliPipelineCommandNumber : (ActionsBuffer.Count - txIndex);

                for (int i = 0; i < cmdsLeft; i++)
                    packet.AppendCommand(ActionsBuffer[txIndex + i]);

                txIndex += cmdsLeft;
                
                HidWrite(packet.RawPacket);
                AvailableBuffers--;

                // With no buffer free, one 0x88 event is awaited for up to 900 ms, which frees one
                // buffer. Any status other than Good then throws.
                if (AvailableBuffers == 0)
                {
                    if (!WaitForHidPacket(0x05, 0x88, 900))
                        throw new MagicDaliTimeout("Timeout found at txIndex (1) = " + txIndex);

                    if (ExecutionOperationStatus != DaliMagicOperationStatus.Good)
                    {
                        switch (ExecutionOperationStatus)
                        {
                            case DaliMagicOperationStatus.Timeout:
                                throw new MagicDaliTimeout("Timeout found at txIndex (3) = " + txIndex);

                            case DaliMagicOperationStatus.SupplyError:
                                throw new MagicDaliMagicFailure();

                            default:
                                throw new MagicDaliMagicFailure();
                        }
                    }
                }

                // Checked once per block, after the block is written, so a halt leaves the earlier
                // blocks already sent.
                if (haltRequest.IsCancellationRequested)
                    throw new UserHaltRequest();
            }
            while (txIndex < ActionsBuffer.Count);

            // After the last block, pairs of 0x84 and 0x88 events are awaited, 900 ms each, until
            // the tracked sequence number equals the final block number. A timeout in either wait
            // throws.
            while (LastReceivedSequenceNumber != tid)
            {
                if (!WaitForHidPacket(0x05, 0x84, 900) || !WaitForHidPacket(0x05, 0x88, 900))
                    throw new MagicDaliTimeout("Timeout found at txIndex (2) = " + txIndex);
            }

            if (ProcessProgressFunction != null)
                ProcessProgressFunction(txIndex, ActionsBuffer.Count);

        }

        public override void SwitchPowerOn(int currentLevel = 0)
        {
            HidWrite(new HidDaliMagicSupplyOn().RawPacket);
        }

        public override void SwitchPowerOff()
        {
            HidWrite(new HidDaliMagicSupplyOff().RawPacket);
        }

        /// <summary>
        /// Queries the supply and waits up to 10 s for an on or off event. The wait's result is not
        /// checked, so no reply leaves the state Unknown, which is treated like off. Each retry
        /// flushes, sends supply-on and waits for 0x1F. With DaliMaxPowerOnRetry at 3, three
        /// switch-on writes are made before the fourth pass throws. A 160 ms pause follows once the
        /// supply reports on.
        /// </summary>
        public override void CheckAndPowerOn(int currentLevel = 0)
        {
            int powerOnRetries = 0;

            DaliSupplyAnswer = SupplyStatus.Unknown;
            FlushHidReceivedPackets();
            HidWrite(new HidDaliMagicQueryPower().RawPacket);
            WaitForHidPacket(0x00, new byte[] { 0x1F, 0x20 }, 10000);

            while (DaliSupplyAnswer != SupplyStatus.On)
            {
                powerOnRetries++;

                if (powerOnRetries > cDaliHwConstants.DaliMaxPowerOnRetry)
                    throw new MagicDaliMagicFailure("Dali Magic: Cannot power up!");

                DaliSupplyAnswer = SupplyStatus.Unknown;
                FlushHidReceivedPackets();
                HidWrite(new HidDaliMagicSupplyOn().RawPacket);
                WaitForHidPacket(0x00, new byte[] { 0x1F }, 10000);
            }

            Thread.Sleep(160);

        }

        public override DaliAnswerData SendCommand(DaliAction dCommand)
        {
            return SendCommandGeneral(dCommand, false);
        }

        public override DaliAnswerData SendCommandDouble(DaliAction dCommand)
        {
            return SendCommandGeneral(dCommand, true);
        }

        /// <summary>
        /// In recording mode, returns one answer with type byte 0xFF and answer 0 instead of the
        /// base list.
        /// </summary>
        public override List<DaliAnswerData> GetKeptAnswerList()
        {
            if (GenerateDaliCommandList)
                return new List<DaliAnswerData>() { new DaliAnswerData(0xFF, 0x00) };
            else
                return base.GetKeptAnswerList();
        }

        /// <summary>
        /// Writes an 18-column header and one row per recorded command. The second column holds the
        /// DaliSpecialCommandsCommentsDictionary text for a known high byte, else the low byte when
        /// the high byte is 0xFF, else the high byte. The third column is "x" for 0xFF, else the
        /// high byte, and a double send puts 1 under BDF_SENDTWICE. For example, high 0xFF, low 5,
        /// double, with comments c1 and c2 and 0xFF not a dictionary key, gives
        /// 951,5,x,5,2,,,,,1,,,,,,10,c1,c2.
        /// </summary>
        public override string GetGeneratedCommandList(string outputType)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("Bus Command,Command (in Numeric),High Byte (0xFF00),Low Byte (0x00FF),ADDR_ADDR,BDF_NOAUTODTR,BDF_NOCMDREPEAT,BDF_SETDTR,BDF_SETDEVICETYPE,BDF_SENDTWICE,BDF_ACTUALLEVELDTR,DEVICE TYPE (High Byte),DTR value (Low Byte),NOT DEFINED 14,NOT DEFINED 15,NOT DEFINED 16,Comment,SubDevice");
            sb.AppendLine();

            foreach (var el in DaliCommandList)
            {
                String line = "";

                line += "951,";

                if (DaliSpecialCommandsCommentsDictionary.ContainsKey(el.HighByte))
                    line += DaliSpecialCommandsCommentsDictionary[el.HighByte] + ",";
                else if (el.HighByte == 0xFF)
                    line += el.LowByte + ",";
                else
                    line += el.HighByte + ",";

                if (el.HighByte == 0xFF)
                    line += "x,";
                else
                    line += el.HighByte + ",";

                line += el.LowByte + ",";
                line += "2,";
                line += ",";
                line += ",";
                line += ",";
                line += ",";
                line += (el.DoubleCommand ? "1" : "") + ",";
                line += ",";
                line += ",";
                line += ",";
                line += ",";
                line += ",";
                line += "10,";
                line += el.Comment + ",";
                line += el.Comment2;

                sb.Append(line);
                sb.AppendLine();
            }

            return sb.ToString();
        }
    }

}
