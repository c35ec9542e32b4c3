/*
 * Programs one kind of driver at a time through a serial-connected OT programmer.
 * Start_Programming checks the configuration, creates a fresh cancellation source and runs
 * OTProgrammingThread, either on a new thread or inline. For each unit, that loop connects, waits
 * for a driver and checks its model ID against the first ECG description. It then reads the serial
 * number, writes every writable, allocated property grouped by start byte, optionally reads the
 * bytes back to compare, and reports each step through the events. haltRequest, LastResult and
 * DataInUseReference are shared between the public calls and the loop; Stop_Programming only
 * cancels the token the loop polls.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace RentaVik.ProgrammingEngines
{
  using Common;
  using DaliHw;
  using OTProgrammerHw;
  using MemoryBanks;
  using NfcHw;
  using ProgrammingCommon;
  using XmlData;
  using System.Threading;

  /// <summary>
  /// Holds state across calls: the current cancellation source, the last reported result and the
  /// data set of the running job.
  /// </summary>
  public class OTProgrammingEngine : IProgrammingEngineCore, IProgrammingEngineEvents, ILogger
  {
    /// <summary>
    /// Replaced by Start_Programming and ScanForECGs and cancelled by Stop_Programming; its token
    /// goes to the hardware interface, and the loop and read helper poll it.
    /// </summary>
    private CancellationTokenSource haltRequest = null;
    /// <summary>
    /// A failed write is retried until the retry count exceeds this value, so a byte gets at most
    /// 10 write attempts in total before FrameWriteCommands gives up.
    /// </summary>
    private const int OtWriteByteMaxRetries = 9;
    /// <summary>
    /// Returned by OTProgrammingThread; overwritten by every raised critical error and reset to OK
    /// by each successful unit.
    /// </summary>
    private ProgrammingErrorsEnum LastResult = ProgrammingErrorsEnum.OK;
    /// <summary>
    /// Set by Start_Programming so UpdateProductionFileData changes the same description object the
    /// programming loop reads.
    /// </summary>
    private LuminaireDescriptionData DataInUseReference = null;

    #region   Events -------------------------------------------------------------------------------------------------
    public event Action OnEcgProgrammingCycleStart;
    public event Action OnEcgProgrammingStarted;
    public event Action<int> OnDetectedEcgUpdated;
    public event Action<int> OnProgressUpdated;
    public event Action<ProgrammingMessagesEnum, string> OnCurrentStatusUpdated;
    public event Action<ProgrammingErrorsEnum, string> OnCriticalError;

    public event Action OnEcgProgrammingEnded;
    public event Action<List<ProgrammedEcgData>> OnProgrammedSerialsUpdate;

    public event Action OnProgrammingSuccessful;
    public event Action OnProgrammingThreadFinished;
    public event Action<XmlData.FamilyProgrammingMessagesContainer> OnFamilyProgrammingShowErrors;
    public event EventHandler<MissinPermissionsEventArgs> OnEcgPermissionWarning;
    public event EventHandler<LogEventArgs> OnLog;
    public event EventHandler<ProgrammingUserQueryEventArgs> UserConfirmation;
    #endregion   Events ----------------------------------------------------------------------------------------------

    #region   Error handling functions -------------------------------------------------------------------------------
    /// <summary>
    /// Records the code before notifying, so the thread's return value reflects it even with no
    /// subscribers; it does not stop anything, and callers break out themselves.
    /// </summary>
    private void RaiseCriticalError(ProgrammingErrorsEnum code, string textCode)
    {
      LastResult = code;
      OnCriticalError?.Invoke(code, textCode);
    }
    private void RaiseProgrammingSuccessful()
    {
      LastResult = ProgrammingErrorsEnum.OK;
      OnProgrammingSuccessful?.Invoke();
    }
    #endregion  Error handling functions ------------------------------------------------------------------------------

    /// <summary>
    /// Wraps the message in LogEventArgs with this engine as sender.
    /// </summary>
    protected void Log(string src, LogMessageSeverity severity, LogDestination destination, string message)
    {
      OnLog?.Invoke(this, new LogEventArgs(src, severity, destination, message));
    }

    /// <summary>
    /// Re-raises hardware interface log messages, so subscribers only need to listen to the engine.
    /// </summary>
    private void Handler_OnLog_OTProgHwInterface(object sender, LogEventArgs e)
    {
      Log(e.Source, e.Severity, e.Destination, e.Message);
    }

    #region   Programming Thread function ----------------------------------------------------------------------------
    /// <summary>
    /// Throws on null data or a non-OT interface. With UseThread it returns
    /// OK_ProgrammingThreadStarted at once and results arrive only through events; otherwise it
    /// blocks and returns the loop's final LastResult.
    /// </summary>
    public ProgrammingErrorsEnum Start_Programming(LuminaireDescriptionData programmingData, ProgrammingTaskOption options)
    {
      if (programmingData == null || options.SelectedPI.Type != ProgrammingInterfaceType.OTDriver)
      {
        throw new Exception("OT PE: wrong configuration");
      }

      // A new source per run, so a Stop issued against an earlier run does not cancel this one.
      haltRequest = new CancellationTokenSource();
      DataInUseReference = programmingData;

      if (options.UseThread)
      {
        // The thread is neither kept nor joined; its end is signalled by
        // OnProgrammingThreadFinished.
        var thread = new Thread(() =>
        {
          OTProgrammingThread(programmingData, options);
        });
        thread.Start();

        return ProgrammingErrorsEnum.OK_ProgrammingThreadStarted;
      }
      else
      {
        return OTProgrammingThread(programmingData, options);
      }
    }

    /// <summary>
    /// Cancellation is cooperative: it takes effect only where the loop, its helpers or the
    /// hardware interface check the token.
    /// </summary>
    public void Stop_Programming()
    {
      haltRequest?.Cancel();
    }

    /// <summary>
    /// Returns null for every interface; for the OT type it also replaces haltRequest.
    /// </summary>
    public List<EcgInformation> ScanForECGs(ProgrammingInterfaceBase pi)
    {
      if(pi.Type != ProgrammingInterfaceType.OTDriver)
      {
        return null;
      }

      // we assume that another "start programming request" or "stop programming" request cannot be called after another until
      // the scanning process has been done, so cancellation token will not be overwritten by the programming thread
      haltRequest = new CancellationTokenSource();

      // scanning is not relevant for programming engines operating on USB interface
      return null;
    }


    private void OtpLogStart()
    {
    }

    private void OtpLog(string text)
    {
    }


    private void OtpLogClose()
    {
    }
    #endregion Programming Thread function  -------------------------------------------------------------------------

    /// <summary>
    /// Only the "powerondelay" id (any letter case) is handled; it sets the EOL-0:HoldOnTime
    /// property. Other ids, or a call before any Start_Programming, change nothing.
    /// </summary>
    public void UpdateProductionFileData(string dataId, string value, int instance)
    {
      if(DataInUseReference != null && dataId.ToLower() == "powerondelay")
      {
        DaliPropertyData hotProp = DataInUseReference.SearchForProperty("EOL-0:HoldOnTime");
        if(hotProp != null)
        {
          hotProp.SetScaleSetValue(value, 0);
        }
      }
    }

    #region   Programming Thread function ----------------------------------------------------------------------------
    /// <summary>
    /// Each pass of the while loop handles one physical unit. Only the first ECG description is
    /// used, and every failure path raises an error and breaks to the shared cleanup at the end.
    /// </summary>
    private ProgrammingErrorsEnum OTProgrammingThread(LuminaireDescriptionData programmingData, ProgrammingTaskOption options)
    {
      EcgDescriptionData ecg = programmingData.ECGDescriptions.ECGDescription[0];
      OTProgrammerHwInterface otProgrammer;
      List<ProgrammedEcgData> ecgDatas;
      ushort ModelTypeReaded = 0;
      float progressPercentage = 0;
      uint EcgSerialReaded = 0;
      bool connected = false;

      // Initialize OT Programming HW
      otProgrammer = new OTProgrammerHwInterface(options.SelectedPI.ID, haltRequest.Token);
      otProgrammer.OnLog += Handler_OnLog_OTProgHwInterface;
      otProgrammer.InitSerialPortSettings();



      OTDebug.ConsoleOut("OT Programming Thread: starting...");

      // If connecting fails, connected stays false, the loop is skipped and only cleanup runs; a
      // halt during connect exits without raising an error.
      try
      {
        if (otProgrammer.Connect())
        {
          OTDebug.ConsoleOut("OT Programmer connected @ " + otProgrammer.PortName);
          connected = true;
        }
        else
        {
          OTDebug.ConsoleOut("OT Programmer connection failed");

          RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
        }
      }
      catch (UserHaltRequest)
      {
      }
      catch(Exception e)
      {
        Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer connection failed. Exception: " + e.Message);

        RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
      }

      // Start the programming thread
      while (connected)
      {
        // Resets the UI counters at the start of each unit's cycle.
        OnDetectedEcgUpdated?.Invoke(0);
        OnEcgProgrammingCycleStart?.Invoke();
        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_WaitingEcg, "tMSCWaitForEcgs");
        OnProgressUpdated?.Invoke(0);

        // wait until OT Driver is detected
        OTDebug.ConsoleOut("OT Programming Thread: wait for ecg...");
        try
        {
          // A return value of 0 means no driver was found; a non-zero value is the model ID the
          // driver reports.
          ModelTypeReaded = otProgrammer.WaitForOTDriverDetected(100, 3, options.MaxEcgWaitTime_ms);

          if (ModelTypeReaded != 0)
          {
            OTDebug.ConsoleOut("OT driver (model ID " + ModelTypeReaded + ") connected and powered");
          }
          else
          {
            OTDebug.ConsoleOut("No OT driver detected");
            RaiseCriticalError(ProgrammingErrorsEnum.ERR_EcgCountMismatch, "dOTProgrammerCommError");
            break;
          }
        }
        catch(System.TimeoutException)
        {
          // A timeout is reported as an ECG count mismatch, not as a port error.
          Log(ToString(), LogMessageSeverity.Warning, LogDestination.User, "Timeout expired: " + options.MaxEcgWaitTime_ms + " ms");
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_EcgCountMismatch, "tEcgIncorrectNumber");
          break;

        }
        catch (UserHaltRequest)
        {
          // A user halt ends the loop without raising an error, so LastResult keeps its previous
          // value.
          break;
        }
        catch (Exception e)
        {
          Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer communication error. Exception: " + e.Message);
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
          break;
        }

        OnDetectedEcgUpdated?.Invoke(1);
        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_ReadingEcgSn, "tMSCReadEcgInf");


        // A different model stops the run, because the configured properties would be written to
        // the wrong layout.
        if (ModelTypeReaded != ecg.MetaData.ModelIDint)
        {
          Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "Connected ECGs' configuration is not compatible!");
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_EcgModelIdMismatch, "tMSCBallastInComp");
          break;
        }

        OnEcgProgrammingStarted?.Invoke();

        ecgDatas = new List<ProgrammedEcgData>();

        // The bool result is discarded; when the serial subdevice or property is absent, the
        // serial stays 0 and programming still goes on.
        try
        {
          // read SN
          ReadEcgSerialNumber(ecg, out EcgSerialReaded, otProgrammer);
        }
        catch (UserHaltRequest)
        {
          break;
        }
        catch (Exception e)
        {
          Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer communication error. Exception: " + e.Message);
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
          break;
        }

        // START PROGRAMMING
        OTDebug.ConsoleOut("OT Programming Thread: starting programming...");

        /*
        * dataSubDevices as collection of datapropertieselements to be programmed
        * Where(x) x is subdevice so we can access all the subdevices in an ECG and using the Where method filter only the subdevices that have been flagget with
        * a programming attribute
        * Then we made a selectmany using the method Properties of the SubDevice object (x) let us access all the properties in a subdevice
        * finally and again trough another Where with p as the datapropertyelement p.HasWriteAccess method to filter the item that are mark as write
        * and p.Allocation verifies if there is memory allokation for the datapropertyelement
        * OrderBy - orders the list according to the byte address obtained
        */
        IEnumerable<SubDeviceData> dataSubDevices = ecg.SubDevices.SubDevice.Where(x => x.Programming);
        int actCounter = 0;

        // Filter property lists (only programmable and only those that have been allocated) order them by memAddress.byte and group them by that value
        // this allow us to run through the properties when the value (memAddress.byte) is equal (we call them propertyGroup)
        var propertyGroups = dataSubDevices.SelectMany(x => x.Properties).Where(p => p.HasWriteAccess() == true)
                                                                         .Where(p => p.Allocations != null && p.Allocations.Count > 0 && p.Allocations.First().MemAddress != null)
                                                                         .OrderBy(p => p.Allocations.First().MemAddress.Byte)
                                                                         .GroupBy(p => p.Allocations.First().MemAddress.Byte).ToArray();

        // The count is of byte-address groups, not properties. Each group is keyed by its first
        // allocation's start byte: several properties in one group are packed bit by bit into a
        // single byte, and a lone whole-byte property writes all its bytes.
        int totalPropertiesToSend = propertyGroups.Count();
        bool Result = false;
        bool writeFailed = false;

        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_WritingData, "tMSCWriteData");
        try
        {
          // Groups are written in ascending address order, and the halt is checked after each
          // group.
          foreach (var propertyGroup in propertyGroups)
          {
            var prop = propertyGroup.First();
            // The group's first property supplies the start address for the write.
            if (!FrameWriteCommands(otProgrammer, propertyGroup, prop))
            {
              RaiseCriticalError(ProgrammingErrorsEnum.ERR_PgmWriteError, "dOTProgrammerCommError");
              writeFailed = true;
              break;
            }

            if(haltRequest.IsCancellationRequested)
            {
              throw new UserHaltRequest();
            }

            actCounter++;
            // The division is done on integers before the value goes into the float. With 3
            // groups, progress reads 33, 66 and then 100; with zero groups the loop body never
            // runs, so there is no division by zero.
            progressPercentage = (actCounter * 100) / totalPropertiesToSend;

            OnProgressUpdated?.Invoke((int)progressPercentage);
          }
        }
        catch (UserHaltRequest)
        {
          break;
        }
        catch (Exception e)
        {
          Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer communication error. Exception: " + e.Message);
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_PgmWriteError, "dOTProgrammerCommError");
          writeFailed = true;
        }
        #region[VERIFY PROGRAMMING]
        // A failed write skips verification; with verification off, a completed write counts as
        // success.
        if (writeFailed)
        {
          Result = false;
        }
        else if (!options.VerifyProgramming)
        {
          Result = true;
        }
        else
        {
          OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_VerifyingData, "tMSCVerifyData");
          Result = true;
          try
          {
          foreach (var prop in propertyGroups)
          {
            DaliPropertyData propertyInUse = prop.First();
            // The buffer holds ByteCount bytes, or 1 byte for a bit-only allocation: ByteCount 0
            // with BitCount 3 gives 1, and ByteCount 2 gives 2.
            byte[] dataReceived = new byte[(byte)Math.Max(propertyInUse.Allocations.First().Size.ByteCount, propertyInUse.Allocations.First().Size.BitCount > 0 ? 1 : 0)];

            if (!ReadPropertyBytesFromEEPROM(propertyInUse, ref dataReceived, otProgrammer))
            {
              Result = false;
              RaiseCriticalError(ProgrammingErrorsEnum.ERR_CheckSumError, "dOTProgrammerCommError");
              break;
            }

            byte bytesToCheck = 0;
            byte[] dataToCheck = null;

            // The expected bytes are rebuilt the same way they were written, so a packed group
            // compares one byte and a lone whole-byte property compares its full length.
            if (prop.Count() > 1)
            {
              BitHandler(prop.ToList(), ref bytesToCheck, ref dataToCheck);
            }
            else if (prop.Count() == 1 && prop.First().Allocations.First().Size.BitCount == 0)
            {
              ByteHandler(ref bytesToCheck, ref dataToCheck, propertyInUse);
            }

            // When neither branch applied, for example a lone bit-field property, bytesToCheck
            // stays 0 and no comparison is made.
            for (int i = 0; i < bytesToCheck; i++)
            {
              if (dataReceived[i] != dataToCheck[i])
              {
                Result = false;
                RaiseCriticalError(ProgrammingErrorsEnum.ERR_CheckSumError, "tMSCVerifyErr");
                break;
              }
            }

            // Verification stops at the first group that does not match.
            if (!Result)
            {
              break;
            }
          }
          }
          catch (UserHaltRequest)
          {
            // This break sits outside the foreach, so it leaves the whole unit loop and no result
            // is recorded for the unit.
            break;
          }
        }
        #endregion[VERIFY PROGRAMMING]
        // Exactly one entry is added per cycle; any failure, including a write failure, is
        // recorded as ERR_CheckSumError.
        ecgDatas.Add(
          new ProgrammedEcgData(ecg, EcgSerialReaded.ToString(),
          Result ? (int)ProgrammingErrorsEnum.OK : (int)ProgrammingErrorsEnum.ERR_CheckSumError, "OSRSER",
          0, 0));

        // update ECG Serial number
        OTDebug.ConsoleOut("OT Programming Thread: Updating serial numbers...");
        OnProgrammedSerialsUpdate?.Invoke(ecgDatas);

        // finally check if there is any failed result
        if (ecgDatas.Any(x => x.PassFailCode != 0))
        {
          // With a single entry this matches Result being false; it overwrites LastResult, so a
          // write failure also ends with ERR_CheckSumError.
          OTDebug.ConsoleOut("OT Programming Thread: Result is failed!");
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_CheckSumError, "tMSCVerifyErr");
          break;
        }

        OnProgressUpdated?.Invoke(100);
        OnEcgProgrammingEnded?.Invoke();
        RaiseProgrammingSuccessful();
        OTDebug.ConsoleOut("OT Programming Thread: finished...");

        // Single mode stops after one good unit; otherwise the engine waits for this unit to be
        // removed before the next cycle.
        if (options.SingleProgramming)
        {
          OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_ProgrammingComplete, "tMSCProgSuccess");
          break;
        }

        OnCurrentStatusUpdated?.Invoke(ProgrammingMessagesEnum.INFO_RemovingEcgs, "tMSCRemoveEcgs");

        // power off OT Driver and wait for its removal before proceeding with next unit
        try
        {
          // switch off OT driver and wait for its removal
          otProgrammer.WaitForOTDriverRemoval(100, 3);
          // Power is switched off only after the removal wait returns.
          otProgrammer.SwitchPowerOff();
        }
        catch (UserHaltRequest)
        {
          break;
        }
        catch (Exception e)
        {
          Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer communication error: " + e.Message);
          RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
          break;
        }

        // wait a little bit to avoid race conditions
        var waitTokenSource = new CancellationTokenSource(500);
        // waitTokenSource cancels itself after 500 ms; until then this loop spins, checking the
        // halt token so a Stop still ends the run during the pause.
        bool halted = false;
        while (!waitTokenSource.IsCancellationRequested)
        {
          if (haltRequest.IsCancellationRequested)
          {
            halted = true;
            break;
          }
        }

        if (halted)
          break;
      }

      OTDebug.ConsoleOut("OT Programming Thread: closing thread...");

      // Every break in the loop reaches this cleanup, so the port is released on both success and
      // failure.
      otProgrammer?.Close();
      otProgrammer?.Dispose();

      // Raised in both threaded and inline mode, after the port is closed.
      OnProgrammingThreadFinished?.Invoke();
      // Returns the code of the last raised error, or OK when no error was raised or a unit
      // succeeded after it.
      return LastResult;
    }

    /// <summary>
    /// Builds the group's bytes, then writes them one at a time to consecutive addresses, with a 10
    /// ms pause before each write and between retries. For example, a 2-byte property at byte 8
    /// writes addresses 8 and 9. Returns false when retries run out or an exception is caught; in
    /// the exception case an error is raised here and the caller raises another.
    /// </summary>
    private bool FrameWriteCommands(OTProgrammerHwInterface otProgrammer, IGrouping<int, DaliPropertyData> propertyGroup, DaliPropertyData property)
    {
      byte bytesToSend = 0;
      byte[] valuesToSend = null;

      byte bank = (byte)property.Allocations.First().MemAddress.Bank;
      byte initialByteAddress = (byte)property.Allocations.First().MemAddress.Byte;

      if (propertyGroup.Count() > 1)
      {
        if (propertyGroup.Count(pg => pg.HasWriteAccess()) > 0)
        {
          BitHandler(propertyGroup.ToList(), ref bytesToSend, ref valuesToSend);
        }
      }
      else if (propertyGroup.Count() == 1 && property.Allocations.First().Size.BitCount == 0)
      {
        // A lone property with BitCount above 0 matches neither branch, so valuesToSend stays
        // null, nothing is written and true is returned.
        ByteHandler(ref bytesToSend, ref valuesToSend, property);
      }


      try
      {
        if (valuesToSend != null)
        {
          for (byte pos = 0; pos < bytesToSend; pos++)
          {
            Thread.Sleep(10);
            int iterations = 0;
            while (!otProgrammer.WriteByte(initialByteAddress, valuesToSend[pos]))
            {
              iterations++;

              if(iterations > OtWriteByteMaxRetries)
              {
                return false;
              }

              Thread.Sleep(10);
            }
            initialByteAddress++;

          }
        }
      }
      catch (Exception e)
      {
        Log(ToString(), LogMessageSeverity.Error, LogDestination.Local, "OT Programmer communication error. Exception: " + e.Message);
        RaiseCriticalError(ProgrammingErrorsEnum.ERR_InspectorPortConnection, "dOTProgrammerCommError");
        return false;
      }

      return true;
    }

    /// <summary>
    /// Starts from 0 and, for each property with bits, clears its mask bits and ORs in its masked
    /// data. With mask 0x03 and data 0x02, then mask 0x0C and data 0x04, the result is 0x02 and
    /// then 0x06. Bits outside every mask are written as 0, and the output is always one byte.
    /// </summary>
    private void BitHandler(IEnumerable<DaliPropertyData> propertyGroup, ref byte bytesize, ref byte[] values)
    {
      byte tempData = 0;
      byte bit = 0;
      //This foreach handles the cases in which one or more properties are mapped within the same byte and applying the correct shift operations.
      foreach (DaliPropertyData pg in propertyGroup)
      {
        if (pg.Allocations.First().Size.BitCount > 0)
        {
          var temp = pg.GetProgrammableData("", 0, false);
          bit = temp.bitData;
          byte mask = temp.bitMask;
          tempData &= (byte)(~mask);
          tempData |= (byte)(bit & mask);
        }
      }

      bytesize = 1;
      values = new byte[bytesize];
      values[0] = tempData;
    }

    /// <summary>
    /// The size is ByteCount, or 1 for a bit-only allocation; the caller reads that many entries
    /// from the returned byteData.
    /// </summary>
    private void ByteHandler(ref byte bytesize, ref byte[] values, DaliPropertyData property)
    {
      bytesize = (byte)Math.Max(property.Allocations.First().Size.ByteCount, property.Allocations.First().Size.BitCount > 0 ? 1 : 0);
      var temp = property.GetProgrammableData("", 0, false);
      values = temp.byteData;
    }

    /// <summary>
    /// Finds the MODELINFO-0 subdevice (name compared in upper case) and its serial property, then
    /// reads ByteCount bytes. When NetworkByteOrder is set it reverses them before BitConverter's
    /// host-order conversion. On a little-endian host, stored bytes 00 00 01 02 become 02 01 00 00,
    /// which is 258. BitConverter throws if fewer than 4 bytes are read.
    /// </summary>
    private bool ReadEcgSerialNumber(EcgDescriptionData ecgDescription, out uint serialNumber, OTProgrammerHwInterface otProgrammer)
    {
      // setting the default value (used for ecg-less programming)
      serialNumber = 0;

      // get by name is OK here, since SN is a special value which is always named the same
      SubDeviceData subDevice = ecgDescription.SubDevices.SubDevice.FirstOrDefault(x => x.PgmName.ToUpper() == "MODELINFO-0");
      if(subDevice == null)
      {
        return false;
      }
      DaliPropertyData property = subDevice.FindProperty("MODELINFO-0:SERIALNUMBER");
      if(property == null)
      {
        return false;
      }

      byte[] data = new byte[property.Allocations.First().Size.ByteCount];
      
      if(!ReadPropertyBytesFromEEPROM(property, ref data, otProgrammer))
      {
        return false;
      }


      if (property.Allocations.First().NetworkByteOrder)
      {
        Array.Reverse(data);
      }

      serialNumber = BitConverter.ToUInt32(data, 0);
      return true;
    }

    /// <summary>
    /// Reads one byte at a time from consecutive addresses starting at the allocation's start byte,
    /// checking the halt before each read. It throws UserHaltRequest on a halt and returns false at
    /// the first failed read, leaving later buffer entries as they were.
    /// </summary>
    private bool ReadPropertyBytesFromEEPROM(DaliPropertyData property, ref byte[] values, OTProgrammerHwInterface otProgrammer)
    {
      byte initialAddress = (byte)property.Allocations.First().MemAddress.Byte;
      byte bytesToRead = (byte)Math.Max(property.Allocations.First().Size.ByteCount, property.Allocations.First().Size.BitCount > 0 ? 1 : 0);
      for(byte i = 0; i < bytesToRead; i++)
      {
        if (haltRequest.IsCancellationRequested)
        {
          throw new UserHaltRequest();
        }

        byte readValue = 0;
        if(otProgrammer.ReadByte(initialAddress, out readValue))
        {
          values[i] = readValue;
        }
        else
        {
          return false;
        }

        initialAddress++;
      }

      return true;
    }
    #endregion Programming Thread function
  }
}
