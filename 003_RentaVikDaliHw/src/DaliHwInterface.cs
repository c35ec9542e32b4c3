/*
 * Abstract base for a DALI bus interface that queues DALI actions, runs them through transport
 * methods that subclasses supply, and reads the answers back by position. Named variables are read
 * or written through two microcode text resources, parsed into caches at construction: every line
 * naming the variable is expanded by MicroOperationsEngine into DTR loads, commands or queries
 * added to ActionsBuffer. Callers normally clear the buffer, enqueue actions, call
 * ExecuteSequence, and then read AnswersList or only the answers flagged KeepAnswer, which are
 * paired with ActionsBuffer index by index. Other routines work one SendCommand at a time:
 * scanning short addresses 0 to 63, assigning short addresses by random-address binary search,
 * reading memory banks, listing device types, and waiting for gear to appear or disappear. The
 * polling loops check a shared cancellation token and throw UserHaltRequest when it is set.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using RentaVik.Common;
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Subclasses provide the bus transport (Open, SendCommand, ExecuteSequence and the rest), and
    /// every routine here is built on those calls plus the two shared lists.
    /// </summary>
    public abstract class DaliHwInterface
    {
        /// <summary>
        /// DALI device type 8 (colour control).
        /// </summary>
        public const byte DT8_CODE = 8;

        /// <summary>
        /// Copied into Comment2 of every action passed to Enqueue, so one SetComment call labels
        /// all actions queued after it until the next call. It starts empty.
        /// </summary>
        protected string LastComment = "";

        /// <summary>
        /// Maps special-command bytes to integer codes, most of them in the 0x100 to 0x113 range.
        /// The two entries 0xAD and 0xC9 map to 0.
        /// </summary>
        protected readonly Dictionary<int, int> DaliSpecialCommandsCommentsDictionary = new Dictionary<int, int>
        {
            { 0xA1, 0x100}, // Terminate special command mode
            { 0xA3, 0x101}, // Data Transfer register (DTR0) := 0, Initialise
            { 0xA5, 0x102}, // Data Transfer register (DTR0) := 0, Randomise
            { 0xA7, 0x103}, // Read low address byte LSB to DTRO
            { 0xA9, 0x104}, // Read middle address byte (MidB) to DTRO
            { 0xAB, 0x105}, // Read high address byte (HighB) to DTRO
            { 0xB1, 0x108}, // SearchAddress(2Bytes) byte L := DTR0
            { 0xB3, 0x109}, // SearchAddress(2Bytes) byte M := DTR0
            { 0xB5, 0x10A}, // SearchAddress(2Bytes) byte H := DTR0
            { 0xB7, 0x10B}, // ProgramShortAddress (0AAAAAA1)
            { 0xB9, 0x10C}, // VerifyShortAddress (0AAAAAA1)
            { 0xBB, 0x10D}, // QueryShortAddress (QAAAAAA1)
            { 0xC1, 0x110}, // Physical Selection
            { 0xC3, 0x111}, // ENABLE_DEVICE_TYPE := DTR0
            { 0xC5, 0x112}, // DATA_STORE_INDEX := DTR0
            { 0xC7, 0x113}, // Write MemBank DTR0 
            { 0xAD, 0x0  },  // Compare
            { 0xC9, 0x0  }
        };

        /// <summary>
        /// Checked between bus exchanges inside BinarySearch, WaitForEcgRemoval and
        /// WaitForEcgConnected, each of which throws UserHaltRequest once cancellation is
        /// requested.
        /// </summary>
        protected System.Threading.CancellationToken haltRequest;

        /// <summary>
        /// Actions queued for the next ExecuteSequence. Its indices must line up with AnswersList
        /// for GetKeptAnswerList to pair each answer with the action that produced it.
        /// </summary>
        protected List<DaliAction> ActionsBuffer;
        /// <summary>
        /// Answers are read by position: ScanAddressedEcgs takes AnswersList[k] as the answer for
        /// short address k, which holds because it queues exactly one query per address, in address
        /// order.
        /// </summary>
        protected List<DaliAnswerData> AnswersList;


        protected DaliHwInterface(CancellationToken haltRequestToken, bool GenerateCommandOutput = false)
        {
            haltRequest = haltRequestToken;
            ActionsBuffer = new List<DaliAction>();
            AnswersList = new List<DaliAnswerData>();
            // Both microcode caches are parsed here, so a malformed resource line makes the
            // constructor throw rather than a later Enqueue call.
            BuildMicrocodeCache();
        }


        public abstract void Open(string name = null, string serialNumber = null);
        public abstract void Close();
        public abstract void SwitchPowerOn(int currentLevel = 0);
        public abstract void SwitchPowerOff();
        public abstract void CheckAndPowerOn(int currentLevel = 0);
        /// <summary>
        /// The base class uses this for single exchanges whose answer decides the next step, as in
        /// BinarySearch and PerformAddressing. Batched work goes through ExecuteSequence instead.
        /// </summary>
        public abstract DaliAnswerData SendCommand(DaliAction dCommand);
        /// <summary>
        /// Used for the quiescent-mode start and the final 0xA1. Every call to it in this class
        /// ignores the returned answer.
        /// </summary>
        public abstract DaliAnswerData SendCommandDouble(DaliAction dCommand);

        /// <summary>
        /// Runs ActionsBuffer. The callers here then index AnswersList by action position, so they
        /// rely on one answer per queued action, in queue order.
        /// </summary>
        public abstract void ExecuteSequence(Action<int, int> ProcessProgressFunction = null);
        public abstract string GetGeneratedCommandList(string outputType);

        /// <summary>
        /// Only the queued actions are cleared; ClearBuffer itself leaves AnswersList untouched.
        /// </summary>
        public virtual void ClearBuffer() => ActionsBuffer.Clear();

        public virtual void Enqueue(DaliAction newAction)
        {
            // Overwrites any Comment2 the action already carried with the current LastComment.
            newAction.Comment2 = LastComment;
            ActionsBuffer.Add(newAction);
        }

        public virtual void Enqueue(List<DaliAction> newActions)
        {
            // Every action in the list gets the same current LastComment and is then appended in
            // list order.
            newActions.ForEach(x => x.Comment2 = LastComment);
            ActionsBuffer.AddRange(newActions);
        }

        /// <summary>
        /// Expands every write-microcode line for this variable name into queued actions. Nothing
        /// reaches the bus until ExecuteSequence.
        /// </summary>
        public virtual void EnqueueSetDaliVariable(byte address, DaliVariable var)
        {
            //by design DaliWrite-Microcode
            DecodeAndEnqueueWriteMicrocode(address, var);
        }

        /// <summary>
        /// Same as the write path, but it uses the read microcode, so one variable can have
        /// different write and read sequences.
        /// </summary>
        public virtual void EnqueueGetDaliVariable(byte address, DaliVariable var)
        {
            //by design DaliRead-Microcode
            DecodeAndEnqueueReadMicrocode(address, var);
        }

        /// <summary>
        /// Variables are expanded one after another, so each variable's whole microcode sequence
        /// sits in the queue before the next variable's.
        /// </summary>
        public virtual void EnqueueGetDaliVariables(byte address, List<DaliVariable> dVarList)
        {
            foreach (DaliVariable var in dVarList)
            {
                EnqueueGetDaliVariable(address, var);
            }
        }

        public virtual void EnqueueSetDaliVariables(byte address, List<DaliVariable> dVarList)
        {
            foreach (DaliVariable var in dVarList)
            {
                EnqueueSetDaliVariable(address, var);
            }
        }

        /// <summary>
        /// Both resources are parsed the same way. Text is split on CR and LF with empty lines
        /// dropped, a line whose first non-blank character is '#' is skipped, and the rest is split
        /// on ';' into trimmed fields.
        /// </summary>
        private void BuildMicrocodeCache()
        {
            #region Write

            // For example, a line "X;CMD;0x10" gives three fields, a name, an op and one
            // parameter, while "X;DTR" gives two fields and no parameter.
            var lines = global::DaliHw.Properties.Resources.DaliWriteMicrocode.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            DaliWriteMicrocodeCache = new List<DaliMicrocodeLine>();

            for (var i = 0; i < lines.Length; i++)
            {
                //The '#' at the beginning of a line is skipped
                if (lines[i].Trim().First() == '#') continue;

                var fields = lines[i].Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                // The field count picks the constructor: 2 fields give no parameters, 3 give one
                // and 4 give two. Lines with 0 or 1 field and lines with more than 4 fields add
                // nothing.
                switch (fields.Length)
                {
                    case 0:
                    case 1:
                        continue;
                    case 2:
                        DaliWriteMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim()));
                        break;
                    case 3:
                        // A field containing "0x" anywhere has every "0x" removed and is parsed as
                        // hex, so "0x1F" gives 31. Otherwise it is parsed as a decimal integer,
                        // and a non-numeric field throws FormatException.
                        var para1 = fields[2].Contains("0x")
                            ? uint.Parse(fields[2].Replace("0x", "").Trim(), NumberStyles.HexNumber)
                            : uint.Parse(fields[2].Trim(), NumberStyles.Integer);
                        DaliWriteMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim(), para1));
                        break;
                    case 4:
                        // The same hex-or-decimal rule is applied to each of the two parameter
                        // fields separately.
                        var param1 = fields[2].Contains("0x") ? uint.Parse(fields[2].Replace("0x", "").Trim(), NumberStyles.HexNumber) : uint.Parse(fields[2].Trim(), NumberStyles.Integer);
                        var param2 = fields[3].Contains("0x") ? uint.Parse(fields[3].Replace("0x", "").Trim(), NumberStyles.HexNumber) : uint.Parse(fields[3].Trim(), NumberStyles.Integer);
                        DaliWriteMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim(), param1, param2));
                        break;
                }
            }

            #endregion

            #region Read

            // The read resource follows exactly the same rules and fills DaliReadMicrocodeCache
            // instead.
            var lines2 = global::DaliHw.Properties.Resources.DaliReadMicrocode.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            DaliReadMicrocodeCache = new List<DaliMicrocodeLine>();

            for (var i = 0; i < lines2.Length; i++)
            {
                //The '#' at the beginning of a line is skipped
                if (lines2[i].Trim().First() == '#') continue;

                var fields = lines2[i].Trim().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                switch (fields.Length)
                {
                    case 0:
                    case 1:
                        continue;
                    case 2:
                        DaliReadMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim()));
                        break;
                    case 3:
                        var para1 = fields[2].Contains("0x")
                            ? uint.Parse(fields[2].Replace("0x", "").Trim(), NumberStyles.HexNumber)
                            : uint.Parse(fields[2].Trim(), NumberStyles.Integer);
                        DaliReadMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim(), para1));
                        break;
                    case 4:
                        var param1 = fields[2].Contains("0x") ? uint.Parse(fields[2].Replace("0x", "").Trim(), NumberStyles.HexNumber) : uint.Parse(fields[2].Trim(), NumberStyles.Integer);
                        var param2 = fields[3].Contains("0x") ? uint.Parse(fields[3].Replace("0x", "").Trim(), NumberStyles.HexNumber) : uint.Parse(fields[3].Trim(), NumberStyles.Integer);
                        DaliReadMicrocodeCache.Add(new DaliMicrocodeLine(fields[0].Trim(), fields[1].Trim(), param1, param2));
                        break;
                }
            }

            #endregion
        }

        private void DecodeAndEnqueueWriteMicrocode(byte address, DaliVariable dVar)
        {
            // Every cache line whose name matches under Utils.StrCmp is run, in resource order, so
            // one variable's microcode can span several lines. A name with no matching lines
            // queues nothing and raises no error.
            for (int i = 0; i < DaliWriteMicrocodeCache.Count; i++)
            {
                var uOp = DaliWriteMicrocodeCache[i];
                if (Utils.StrCmp(dVar.Name, uOp.Name))
                {
                    MicroOperationsEngine(address, uOp, dVar);
                }
            }
        }

        private void DecodeAndEnqueueReadMicrocode(byte address, DaliVariable dVar)
        {
            // Walks the read cache with the same matching rule as the write path.
            for (int i = 0; i < DaliReadMicrocodeCache.Count; i++)
            {
                var uOp = DaliReadMicrocodeCache[i];
                if (Utils.StrCmp(dVar.Name, uOp.Name))
                {
                    MicroOperationsEngine(address, uOp, dVar);
                }
            }
        }

        /// <summary>
        /// Turns one microcode line into queued actions for the given short address. DTR-family ops
        /// take their byte from the variable value, a fixed parameter or ListData; command and
        /// query ops take their code from Parameter[0].
        /// </summary>
        private void MicroOperationsEngine(byte address, DaliMicrocodeLine uOp, DaliVariable dVar)
        {
            // Op codes are compared upper-cased, so the resource may use any case. An unlisted op
            // reaches the default and throws, but actions already queued for earlier lines of the
            // same variable stay in the buffer.
            switch (uOp.OpCode.ToUpper())
            {
                // The plain DTR ops cast the whole value to byte and keep only its low 8 bits.
                case "DTR": Enqueue(new DaliActionSetDTR((byte)dVar.Value)); break;
                case "DTR1": Enqueue(new DaliActionSetDTR1((byte)dVar.Value)); break;
                case "DTR2": Enqueue(new DaliActionSetDTR2((byte)dVar.Value)); break;
                case "DTRI": Enqueue(new DaliActionSetDTR((byte)uOp.Parameter[0])); break;
                case "DTR1I": Enqueue(new DaliActionSetDTR1((byte)uOp.Parameter[0])); break;
                case "DTR2I": Enqueue(new DaliActionSetDTR2((byte)uOp.Parameter[0])); break;
                // H, M and L pick bytes 1, 2 and 0 of the value. For 0x123456, M gives 0x12, H
                // gives 0x34 and L gives 0x56.
                case "DTRH": Enqueue(new DaliActionSetDTR((byte)((dVar.Value >> 8) & 0xFF))); break;
                case "DTR1H": Enqueue(new DaliActionSetDTR1((byte)((dVar.Value >> 8) & 0xFF))); break;
                case "DTR2H": Enqueue(new DaliActionSetDTR2((byte)((dVar.Value >> 8) & 0xFF))); break;
                case "DTRM": Enqueue(new DaliActionSetDTR((byte)((dVar.Value >> 16) & 0xFF))); break;
                case "DTR1M": Enqueue(new DaliActionSetDTR1((byte)((dVar.Value >> 16) & 0xFF))); break;
                case "DTR2M": Enqueue(new DaliActionSetDTR2((byte)((dVar.Value >> 16) & 0xFF))); break;
                case "DTRL": Enqueue(new DaliActionSetDTR((byte)(dVar.Value & 0xFF))); break;
                case "DTR1L": Enqueue(new DaliActionSetDTR1((byte)(dVar.Value & 0xFF))); break;
                case "DTR2L": Enqueue(new DaliActionSetDTR2((byte)(dVar.Value & 0xFF))); break;
                case "DTRA":
                    {
                        //shift left once value and apply a 1 adding it to again as LSB bit.
                        //shifting of 1 implies multiplying by 2, adding the 1 implies making such a number beeing odd.
                        var _DTR = (byte)((dVar.Value << 1) | 1);

                        // A value of 5 gives 0x0B. Values above 127 lose their top bit in the byte
                        // cast, so only 0 to 127 pass through unchanged.
                        Enqueue(new DaliActionSetDTR(_DTR));
                        break;
                    }
                // Parameter[0] picks an element of ListData, and an index past the end of the list
                // throws.
                case "LISTDTR": Enqueue(new DaliActionSetDTR(dVar.ListData[(int)uOp.Parameter[0]])); break;
                case "LISTDTR1": Enqueue(new DaliActionSetDTR1(dVar.ListData[(int)uOp.Parameter[0]])); break;
                case "LISTDTR2": Enqueue(new DaliActionSetDTR2(dVar.ListData[(int)uOp.Parameter[0]])); break;

                // CMD sends the 16-bit Parameter[0] as a whole frame and ignores address.
                case "CMD":
                    Enqueue(new DaliActionStandardCommand((ushort)uOp.Parameter[0]));
                    break;
                // The doubled variants queue the identical action twice, back to back.
                case "CMDD":
                    Enqueue(new DaliActionStandardCommand((ushort)uOp.Parameter[0]));
                    Enqueue(new DaliActionStandardCommand((ushort)uOp.Parameter[0]));
                    break;
                // GenerateCmdAddressByte builds the first byte from the short address, and only
                // the low byte of Parameter[0] is used as the command.
                case "ACMD":
                    Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0]));
                    break;
                case "ACMDD":
                    Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0]));
                    Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0]));
                    break;
                // OCMD passes the full parameter to DaliActionSyrovioCommand with false; OQRY
                // below uses the same action with true.
                case "OCMD":
                    Enqueue(new DaliActionSyrovioCommand(uOp.Parameter[0], false));
                    break;
                case "OCMDD":
                    Enqueue(new DaliActionSyrovioCommand(uOp.Parameter[0], false));
                    Enqueue(new DaliActionSyrovioCommand(uOp.Parameter[0], false));
                    break;
                case "GRPL":
                    {
                        // Only the low 8 bits of the value are used, and bit k decides group k,
                        // for k from 0 to 7.
                        byte mask = (byte)dVar.Value;
                        for (int i = 0, k = 0; i < 8; i++, mask >>= 1, k++)
                        {
                            // Every group gets a pair of commands, either add or remove, so one
                            // GRPL line always queues 16 actions. A value of 0x05 adds groups 0
                            // and 2 and removes groups 1 and 3 to 7.
                            if ((mask & 1) == 1)
                            {
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_ADD_TO_GROUP + k)));
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_ADD_TO_GROUP + k)));
                            }
                            else
                            {
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_REMOVE_FROM_GROUP + k)));
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_REMOVE_FROM_GROUP + k)));
                            }
                        }

                        break;
                    }
                case "GRPH":
                    {
                        // Works like GRPL with 8 added to each command, so bit k controls group 8
                        // + k. A value of 0x01 adds group 8 and removes groups 9 to 15.
                        byte mask = (byte)dVar.Value;
                        for (int i = 0, k = 0; i < 8; i++, mask >>= 1, k++)
                        {
                            if ((mask & 1) == 1)
                            {
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_ADD_TO_GROUP + 8 + k)));
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_ADD_TO_GROUP + 8 + k)));
                            }
                            else
                            {
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_REMOVE_FROM_GROUP + 8 + k)));
                                Enqueue(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), (byte)(Dali2Constants.DALI_REMOVE_FROM_GROUP + 8 + k)));
                            }
                        }

                        break;
                    }


                case "BQRY"://qurey w/o daliaddress
                    Enqueue(new DaliActionStandardCommand((ushort)uOp.Parameter[0], true));
                    break;
                // QRY passes the whole variable value as the fourth argument. QRYH passes value >>
                // 8 without masking, and QRYL passes the low byte.
                case "QRY":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0], true, dVar.Value));
                    break;
                case "QRYH":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0], true, dVar.Value >> 8));
                    break;
                case "QRYL":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0], true, dVar.Value & 0xFF));
                    break;
                // The QDTR ops ignore Parameter and send the fixed DTR-content queries from
                // Dali2Constants.
                case "QDTR":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), Dali2Constants.DALI_QUERY_CONTENT_DTR, true, dVar.Value));
                    break;
                case "QDTR1":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), Dali2Constants.DALI_QUERY_CONTENT_DTR1, true, dVar.Value));
                    break;
                case "QDTR2":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), Dali2Constants.DALI_QUERY_CONTENT_DTR2, true, dVar.Value));
                    break;
                // Parameter[0] is the query command, and Parameter[1] is the ListData index whose
                // byte is passed on.
                case "QRYIDX":
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0], true, dVar.ListData[(int)uOp.Parameter[1]]));
                    break;
                // Parameter[1] counts bytes to shift right: a value of 0x123456 with Parameter[1]
                // = 2 passes 0x12.
                case "QRYSHR":
                    // NB - works on up to 5 octet data, not 6
                    Enqueue(new DaliActionStandardQueryCommand(DaliAction.GenerateCmdAddressByte(address), (byte)uOp.Parameter[0], true, (byte)((dVar.Value >> (8 * (int)uOp.Parameter[1])) & 0xFF)));
                    break;
                case "OQRY"://qurey w/o daliaddress
                    Enqueue(new DaliActionSyrovioCommand(uOp.Parameter[0], true));
                    break;

                // Reached by any op code that matched nothing above after upper-casing.
                default:
                    throw new Exception("Microcode decoder: Unknown Micro Op: " + uOp.OpCode);
            }
        }


        /// <summary>
        /// Bisects the byte range 0 to 0xFF. Each step sends setCommand with the midpoint, then
        /// sends 0xA9; on a timeout the lower bound moves past the midpoint, and on any other
        /// answer the upper bound moves down to it. If replies start at 0x40, the steps are 127
        /// replies (e=127), 63 times out (s=64), 95 replies (e=95), and so on down to 64.
        /// </summary>
        private int BinarySearch(byte setCommand)
        {
            int s = 0, e = 0xFF;

            DaliAnswerData ans = new DaliAnswerData(0, 0);
            // The loop ends only when the bounds meet and the latest answer is Valid, so on exit
            // the last value sent with setCommand equals the returned s. An Invalid answer when s
            // == e repeats the same value.
            while ((s < e) || (ans.Type != DaliAnswerType.Valid))
            {
                if (haltRequest.IsCancellationRequested)
                {
                    throw new UserHaltRequest();
                }

                // This is an integer midpoint, and while s < e it is always below e, so e strictly
                // shrinks on every reply.
                var newalt = (s + e) / 2;

                SendCommand(new DaliActionStandardCommand(setCommand, (byte)newalt, true));

                ans = SendCommand(new DaliActionStandardCommand(0xA9, 0, true));

                if (ans.Type == DaliAnswerType.Timeout)
                {
                    s = newalt + 1;
                }
                else
                {
                    e = newalt;
                }
            }

            return s;
        }


        public virtual List<DaliAnswerData> GetAnswerList()
        {
            // Returns the field itself rather than a copy.
            return AnswersList;
        }

        public virtual List<DaliAnswerData> GetKeptAnswerList()
        {
            // Answer i is kept only when action i set KeepAnswer, so the result stays in queue
            // order and can be shorter than AnswersList.
            var keptAnswers = new List<DaliAnswerData>();
            // The loop is bounded by AnswersList.Count and indexes ActionsBuffer with the same i,
            // so the buffer must still hold the run that produced these answers. Calling
            // ClearBuffer before this call breaks the pairing.
            for (int i = 0; i < AnswersList.Count; i++)
            {
                if (ActionsBuffer[i].KeepAnswer)
                {
                    keptAnswers.Add(AnswersList[i]);
                }
            }
            return keptAnswers;
        }


        //  -------- From here MemoryBank stuff ---------------

        public void EnqueueMemoryBankSetup(byte MB, byte MBaddress)
        {
            // DTR1 carries the bank number and DTR carries the starting location. Both are only
            // queued here, not sent.
            Enqueue(new DaliActionSetDTR1(MB));
            Enqueue(new DaliActionSetDTR(MBaddress));
        }

        public void EnqueueUnlockMemoryBank(byte daliAddress, byte MB)
        {
            EnqueueMemoryBankSetup(MB, 0x02); //Setup memory Bank MB and lock byte
            // Enable-write is queued twice before the lock-byte write; all three lock and unlock
            // helpers use this doubled form.
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionWriteMemoryLocationLockByteUnlock());
        }

        public void EnqueueUnlockCurrentMemoryBank(byte daliAddress)
        {
            // Only DTR is reset to 2, so the bank is whichever one DTR1 last held, for example
            // from an earlier EnqueueMemoryBankSetup.
            Enqueue(new DaliActionSetDTR(0x02));
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionWriteMemoryLocationLockByteUnlock());
        }

        public void EnqueueLockCurrentMemoryBank(byte daliAddress)
        {
            // Mirrors EnqueueUnlockCurrentMemoryBank, except that it ends with the lock write.
            Enqueue(new DaliActionSetDTR(0x02)); //Setup lock byte
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionEnableWriteMemory(daliAddress));
            Enqueue(new DaliActionWriteMemoryLocationLockByteLock());
        }

        public void EnqueueReadMemoryBankOffset(byte daliAddress, byte MB, byte offset, byte endAddress)
        {
            EnqueueMemoryBankSetup(MB, offset);
            // Queues one read per location from offset to endAddress inclusive; offset 3 and
            // endAddress 10 queue 8 reads. The int counter avoids byte wrap-around when endAddress
            // is 255.
            for (int i = offset; i <= endAddress; ++i)
            {
                Enqueue(new DaliActionReadMemory(daliAddress));
            }
        }

        // Legacy ...
        public List<DaliAnswerData> ReadAddressedMB0(byte address)
        {
            // Reads bank 0 locations 0 to 26, which is 27 reads, and returns only the kept
            // answers. The buffer is cleared first so earlier actions do not run again.
            ClearBuffer();
            EnqueueReadMemoryBankOffset(address, 0, 0, 26);
            ExecuteSequence();
            return GetKeptAnswerList();
        }

        public byte[] ReadMemoryBankOffset(byte daliAddress, byte MB, byte offset, byte lastAddress)
        {
            ClearBuffer();
            EnqueueReadMemoryBankOffset(daliAddress, MB, offset, lastAddress);
            ExecuteSequence();
            // The array covers 0 to lastAddress, so kept answer i lands at offset + i and
            // locations below offset stay 0. With offset 3 and lastAddress 10 the array has 11
            // bytes, and indices 0 to 2 are 0.
            byte[] rawdata = new byte[lastAddress + 1];
            var readData = GetKeptAnswerList();
            // Each answer byte is copied whatever its Type, so a failed read still fills its slot
            // with whatever Answer holds.
            for (int i = 0; i < readData.Count; ++i)
            {
                rawdata[i + offset] = readData[i].Answer;
            }
            return rawdata;
        }

        public byte[] ReadCompleteMemoryBank(byte daliAddress, byte MB)
        {
            ClearBuffer();
            EnqueueMemoryBankSetup(MB, 0);
            Enqueue(new DaliActionReadMemory(daliAddress));
            ExecuteSequence();
            var readData = GetKeptAnswerList();
            // Location 0 is read alone first, and its answer serves as the last location to read.
            // No reply, a non-Valid reply or a 0 returns null.
            if ((readData.Count == 0) || (readData[0].Type != DaliAnswerType.Valid) || (readData[0].Answer == 0))
            {
                return null;
            }

            var mbLen = readData[0].Answer;
            // A length byte of 26 leads to a second run that reads locations 0 to 26 into a
            // 27-byte array.
            return ReadMemoryBankOffset(daliAddress, MB, 0, mbLen);
        }

        public static byte[] ExtractDataFromAnswerList(List<DaliAnswerData> DaliAnswers)
        {
            // Keeps the list order and every entry, whatever its Type.
            return DaliAnswers.Select(o => o.Answer).ToArray();
        }

        // List all the ECG addresses (which were already already referenced)
        // Don't actually follow the protocol according to the Quiscent Mode ...
        public virtual List<byte> ScanAddressedEcgs()
        {
            // Probes short addresses 0 to 63 with one queued actual-level query each and returns,
            // in ascending order, those that gave a Valid answer.
            var ECGs = new List<byte>();
            ClearBuffer();
            // Sent at once rather than queued, so it reaches the bus before any of the queries.
            // The ClearBuffer just above keeps earlier queued actions out of this run.
            SendCommandDouble(new DaliActionStartQuiescentMode(0b_11111111));
            for (byte k = 0; k < 64; k++)
            {
                Enqueue(new DaliActionQueryActualLevel(k, true));                     // Query Actual Level 
            }

            ExecuteSequence();

            // AnswersList[k] is the answer for address k because the queries were queued in
            // address order with nothing before them.
            for (int k = 0; k < 64; k++)
            {
                if (AnswersList[k].Type == DaliAnswerType.Valid)
                {
                    ECGs.Add((byte)k);
                }
            }
            return ECGs;
        }

        /// <summary>
        /// Function to perform the addressing of gears. Doesn't reset any short address!
        /// Returns: the list of short addresses of the device in the system after addressing
        /// </summary>
        public virtual List<byte> PerformAddressing(bool keepExistingAddress)
        {
            // Finds one gear per loop pass by random-address search and gives it a short address.
            // The return value lists every short address known at the end, including scanned ones
            // when keepExistingAddress is true.
            bool[] CurrentAddresses = new bool[64];

            byte cnt = 0;

            SendCommandDouble(new DaliActionStartQuiescentMode(0b_11111111));               //stop existing dev.
            SendCommand(new DaliActionStandardCommand(0xA1));             //terminate

            List<byte> AddressedList;
            if (keepExistingAddress)
            {
                // With keepExistingAddress set, the scanned addresses are reserved so that newly
                // assigned numbers skip them.
                AddressedList = ScanAddressedEcgs();

                foreach (byte e in AddressedList)
                {
                    CurrentAddresses[e] = true;
                }
            }
            else
            {
                AddressedList = new List<byte>();
            }

            ClearBuffer();

            Enqueue(new DaliActionStandardCommand(0xA5));                   //initialize new
            Enqueue(new DaliActionStandardCommand(0xA5));

            Enqueue(new DaliActionStandardCommand(0xA7));                   //rest old or new
            Enqueue(new DaliActionStandardCommand(0xA7));

            ExecuteSequence();

            // Each pass sets all three search bytes to 0xFF and sends 0xA9; a timeout means no
            // gear is left to find and ends the loop.
            while (true)
            {
                ClearBuffer();
                //hier due queries the binary search of the geov with the lowest Random address 
                Enqueue(new DaliActionStandardCommand(0xB1, 0xFF));             //compare L := MAX
                Enqueue(new DaliActionStandardCommand(0xB3, 0xFF));             //compare M := MAX                 
                Enqueue(new DaliActionStandardCommand(0xB5, 0xFF));             //compare H := MAX
                ExecuteSequence();

                DaliAnswerData ans = SendCommand(new DaliActionStandardCommand(0xA9));

                //kein ECG vorhanden –> Ab durch die Mitte 
                if (ans.Type == DaliAnswerType.Timeout)
                {
                    break;
                }

                // cnt counts the gear found, and the check at the end of the loop throws on the
                // 65th.
                cnt++;

                //otherwise find the low value 
                BinarySearch(0xB1);

                // The three searches run in call order 0xB1, 0xB3, 0xB5, and each leaves its byte
                // at the value it found. Their return values are not needed because the last value
                // each one sent equals that value.
                BinarySearch(0xB3);

                BinarySearch(0xB5);

                //read addresses

                ans = SendCommand(new DaliActionStandardCommand(0xBB));         //compare

                // Any non-Valid reply to 0xBB at this point throws.
                if (ans.Type != DaliAnswerType.Valid)
                {
                    throw new MagicAddressingError("DALI Magic: addressing unexpected error!");
                }

                // A reply of 0xFF, or any reply when existing addresses are not kept, takes the
                // lowest number not yet in AddressedList. Without keeping, addresses therefore
                // come out as 0, 1, 2 and so on, in the order gear is found.
                if (ans.Answer == 0xFF || keepExistingAddress == false)
                {
                    //new address
                    byte curAddr = 0;
                    while (AddressedList.Any(o => o == curAddr) && (curAddr < 64))
                    {
                        curAddr++;
                    }

                    // Address 5 is sent as (5 << 1) | 1 = 0x0B.
                    SendCommand(new DaliActionStandardCommand(0xB7, (byte)((curAddr << 1) | 1)));    //program address

                    CurrentAddresses[curAddr] = true;

                    AddressedList.Add(curAddr);
                }
                else
                {
                    // The reply holds the address shifted left by one bit, so 0x0B gives 5.
                    byte existingAddress = (byte)(ans.Answer >> 1);

                    CurrentAddresses[existingAddress] = true;

                    // An address already in the list, for example one found by the scan, is not
                    // added a second time.
                    if (!AddressedList.Any(o => o == existingAddress))
                    {
                        AddressedList.Add(existingAddress);
                    }
                }
                SendCommand(new DaliActionStandardCommand(0xAB));                       //withdraw

                // this is added to make the potential infinite loop finite
                if (cnt > 64)
                {
                    throw new MagicAddressingError("DALI Magic: addressing unexpected error!");
                }
            }

            // Sent doubled once the loop has ended.
            SendCommandDouble(new DaliActionStandardCommand(0xA1));
            return AddressedList;
        }

        public Dictionary<byte, MemoryBank0> ScanAddressedEcgsAndReadMB0()
        {
            var result = new Dictionary<byte, MemoryBank0>();

            // Each address gets its own ReadAddressedMB0 run, which clears and reuses the buffer,
            // so the scan answers are overwritten by the first read.
            List<byte> addressList = ScanAddressedEcgs();
            foreach (byte address in addressList)
            {
                List<DaliAnswerData> ans = ReadAddressedMB0(address);
                // Dictionary.Add throws on a duplicate key, but ScanAddressedEcgs adds each k only
                // once.
                result.Add(address, new MemoryBank0(MemoryBankRawSource.WrittenToDevice, ExtractDataFromAnswerList(ans)));
            }

            return result;
        }

        /// <summary>
        /// Sends the device-type enable directly, then the colour-status query. It returns only the
        /// upper nibble, so 0x35 gives 0x30, and returns 0 when the reply is not Valid.
        /// </summary>
        public int GetColourStatus(byte address)
        {
            int returnValue = 0;

            // Select Device Type 8
            ClearBuffer();
            SendCommand(new DaliActionEnableDeviceType(8));

            DaliAnswerData query = SendCommand(new DaliActionQueryColourStatus(address));
            if (query.Type == DaliAnswerType.Valid)
            {
                returnValue = (query.Answer & 0xF0);
            }

            return returnValue;
        }

        /// <summary>
        /// Positions bank 0 at location 0x19 through a queued run, then issues a single direct
        /// read. It returns that byte, or -1 when the reply is not Valid, so callers can tell a
        /// failure from a 0.
        /// </summary>
        public int GetDaliDeviceInstances()
        {
            ClearBuffer();
            EnqueueMemoryBankSetup(0x00, 0x19);
            ExecuteSequence();
            var answer = SendCommand(new DaliActionReadMemory(0xFF));
            if (answer.Type == DaliAnswerType.Valid)
            {
                return answer.Answer;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Asks for the device type, then keeps asking for the next one. Answers below 0xFE are
        /// collected, 0xFE ends the list, 0xFF is skipped and the next query is sent, and any
        /// non-Valid reply stops the loop. Replies of 6, 8, 0xFE give [6, 8].
        /// </summary>
        public List<byte> GetDeviceTypesList(byte address)
        {
            List<byte> deviceTypes = new List<byte>();
            DaliAnswerData query;

            ClearBuffer();

            query = SendCommand(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), Dali2Constants.DALI_QUERY_DEVICE_TYPE, true));

            // A failed first query returns an empty list, the same result as gear that reports no
            // types below 0xFE.
            if (query.Type != DaliAnswerType.Valid) return deviceTypes;

            while ((query.Answer != 0xFE) && (query.Type == DaliAnswerType.Valid))
            {
                if (query.Answer < 0xFE)
                {
                    deviceTypes.Add(query.Answer);
                }

                query = SendCommand(new DaliActionStandardCommand(DaliAction.GenerateCmdAddressByte(address), Dali2Constants.DALI_QUERY_NEXT_DEVICE_TYPE, true));
            }

            return deviceTypes;
        }

        public static Dictionary<byte, MemoryBank0> ConnectAndScanDali(string MagicName, string MagicSerialNumber, CancellationToken token)
        {
            // Creates its own hardware object from the token, then opens it, powers it, scans it
            // and decodes bank 0 of each address into the dictionary.
            var magicHw = new MagicHardwareInterface(token);

            var result = new Dictionary<byte, MemoryBank0>();

            // A UserHaltRequest anywhere inside yields an empty dictionary instead of a partial
            // one; other exceptions propagate to the caller.
            try
            {
                magicHw.Open(MagicName, MagicSerialNumber);
                magicHw.CheckAndPowerOn();

                List<byte> AddressedList = magicHw.ScanAddressedEcgs();
                foreach (byte address in AddressedList)
                {
                    List<DaliAnswerData> ans = magicHw.ReadAddressedMB0(address);
                    var mb = new MemoryBank0();
                    mb.DecodeDali2rawData(ExtractDataFromAnswerList(ans));
                    result.Add(address, mb);
                }

                magicHw.Close();

                return result;
            }
            catch (UserHaltRequest)
            {
                // in this situation, just indicate to the user that there is no answer, by giving him am empty result.
                return new Dictionary<byte, MemoryBank0>();
            }
        }

        public void WaitForEcgRemoval(int delayBetweenQueries_ms, int safeQueries)
        {
            // ECG should not be present, when timeout is received for the "safeQueries"
            // stillQueries is increments by 1 when a timeOut is received and reset to 0
            // when any answer is detected (because the ECG is stil connected ...)
            var stillQueries = 0;
            // Returns only after safeQueries timeouts in a row; with safeQueries 3 and a 100 ms
            // delay, that is at least 300 ms without a reply. Because the loop runs at least once,
            // a safeQueries of 0 or less returns after a single query.
            do
            {
                // QueryStatus is a standard but supportet in combination with QuiseScentMode ...

                DaliAnswerData query = SendCommand(new DaliActionQueryActualLevel(0xFF));
                // The halt check comes after the sleep, so a halt request waits out the current
                // delay.
                Thread.Sleep(delayBetweenQueries_ms);

                if (haltRequest.IsCancellationRequested)
                {
                    throw new UserHaltRequest();
                }

                if (query.Type == DaliAnswerType.Timeout)
                {
                    stillQueries++;
                }
                else
                {
                    stillQueries = 0;
                }
            } while (stillQueries < safeQueries);
        }

        /// <summary>
        /// Classifies a bank-0 read, such as the list from ReadAddressedMB0, by which entries got
        /// Valid answers. Entry 19 is always read, and the second branch reads up to entry 25.
        /// </summary>
        public static EcgDetectionStatus AnalizyMemoryBank0(List<DaliAnswerData> readData)
        {
            // Without a valid length byte at entry 0, the result is BunchOfEcgs before any other
            // entry is looked at.
            if (readData[0].Type != DaliAnswerType.Valid)
            {
                return EcgDetectionStatus.BunchOfEcgs;
            }
            // The length is the entry-0 answer plus one.
            var length = readData[0].Answer + 1;

            if (readData[19].Type == DaliAnswerType.Timeout) //here should be the serial number ... if it's not present we can limit the SCAN 
            {
                // In both branches entries 3 to 8 and entry 9 must all be Valid, otherwise the
                // result is BunchOfEcgs. Entries 1, 2 and 10 are never checked.
                if (readData.Skip(3).Take(6).Any(o => o.Type != DaliAnswerType.Valid))
                {
                    return EcgDetectionStatus.BunchOfEcgs;
                }

                if (readData[9].Type != DaliAnswerType.Valid)
                {
                    return EcgDetectionStatus.BunchOfEcgs;
                }

                // Max length = 19, not 16 so we cna include timeout ...
                var cnt = (length >= 19) ? 8 : (length - 11);

                // cnt is 8 from length 19 upward, otherwise length minus 11. An entry-0 answer of
                // 14 gives length 15 and checks entries 11 to 14; a length of 11 or less makes cnt
                // 0 or negative, and Take then yields nothing, so no entry is checked.
                if (readData.Skip(11).Take(cnt).Any(o => o.Type != DaliAnswerType.Valid))
                {
                    return EcgDetectionStatus.MulipleSingle;
                }

                return EcgDetectionStatus.Single;
            }
            else
            {
                if (readData.Skip(3).Take(6).Any(o => o.Type != DaliAnswerType.Valid))
                {
                    return EcgDetectionStatus.BunchOfEcgs;
                }

                if (readData[9].Type != DaliAnswerType.Valid)
                {
                    return EcgDetectionStatus.BunchOfEcgs;
                }

                // In this branch entry 19 did not time out, but any other non-Valid type still
                // gives BunchOfEcgs.
                if (readData[19].Type != DaliAnswerType.Valid)
                {
                    return EcgDetectionStatus.BunchOfEcgs;
                }

                // Unlike the timeout branch, all 8 entries from 11 to 18 are checked whatever the
                // length byte says.
                if (readData.Skip(11).Take(8).Any(o => o.Type != DaliAnswerType.Valid))
                {
                    return EcgDetectionStatus.MulipleSingle;
                }

                if ((readData[25].Type == DaliAnswerType.Valid) && (readData[25].Answer > 1))//NumberOfModules>1;
                {
                    return EcgDetectionStatus.SingleMultiChannel;
                }

                return EcgDetectionStatus.Single;
            }
        }

        public DaliAnswerData WaitForEcgConnected(byte address, int delayBetweenQueries_ms = 100, int safeQueries = 4, int MaxTimeout_ms = 0)
        {
            DaliAnswerData query;
            // stillQueries counts replies in a row; a timeout, StartCancel or any other type
            // resets it, and the method returns the last reply once safeQueries have come in a
            // row.
            var stillQueries = 0;
            var loop = 0;

            // Precalculate maximum timeOut request ...
            var maxTimeCancellation = new CancellationTokenSource();
            // A MaxTimeout_ms of 0 or less leaves the source uncancelled, so only a halt or
            // connected gear ends the wait.
            if (MaxTimeout_ms > 0)
            {
                maxTimeCancellation.CancelAfter(MaxTimeout_ms);
            }

            do
            {
                // Power is checked, and switched on if needed, on every pass before querying.
                CheckAndPowerOn();
                // Quiescent mode is resent on passes 0, 4, 8 and so on.
                if ((loop % 4) == 0)
                {
                    // Reinforce the Quiscent Mode every 2 seconds
                    SendCommandDouble(new DaliActionStartQuiescentMode(0b_11111111));
                }
                loop++;

                // QueryStatus is a standard but supportet in combination with QuiseScentMode ...
                query = SendCommand(new DaliActionQueryActualLevel(address));

                Thread.Sleep(delayBetweenQueries_ms);

                if (haltRequest.IsCancellationRequested)
                {
                    throw new UserHaltRequest();
                }

                // Tested after the halt check, so a halt wins when both are due, and the timeout
                // is only noticed after the current sleep.
                if (maxTimeCancellation.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }

                switch (query.Type)
                {
                    // Invalid is counted like Valid, so a garbled reply also counts toward
                    // safeQueries.
                    case DaliAnswerType.Invalid:
                    case DaliAnswerType.Valid:
                        stillQueries++;
                        break;

                    case DaliAnswerType.StartCancel:
                    case DaliAnswerType.Timeout:
                    default:
                        stillQueries = 0;
                        break;
                }
            } while (stillQueries < safeQueries);

            return query;
        }

        /// <summary>
        /// Affects only actions enqueued afterwards; actions already in the buffer keep the comment
        /// they were given.
        /// </summary>
        public virtual void SetComment(string text)
        {
            LastComment = text;
        }

        /// <summary>
        /// Filled once in the constructor and only read afterwards by the two decode methods.
        /// </summary>
        private List<DaliMicrocodeLine> DaliWriteMicrocodeCache;
        private List<DaliMicrocodeLine> DaliReadMicrocodeCache;


        // This List must be compleated during implmentation of new Commands !
        public static readonly DaliVariableDefinition[] AvailableDaliVariables =
            {
                new DaliVariableDefinition("CombinedExtendedFadeTime", 0x00, 0x0001),           // ECG standard
                new DaliVariableDefinition("MinLevel", 0x00, 0x0001),                           // ECG standard            
                new DaliVariableDefinition("MaxLevel", 0x00, 0x0001),                           // ECG standard
                new DaliVariableDefinition("FadeRateAndTimeClean", 0x00, 0x0001),               // ECG standard
                new DaliVariableDefinition("OperatingMode", 0x00, 0x0001),                      // ECG standard
                new DaliVariableDefinition("DimmingCurve", 0x06, 0x0001),                       // Part 207
                new DaliVariableDefinition("FastFadeTime", 0x06, 0x0001),                       // Part 207
                new DaliVariableDefinition("CtPhysCoolest", 0x08, DaliDeviceSubType.TumableWhite, 2), // Part 209
                new DaliVariableDefinition("CtCoolest", 0x08, DaliDeviceSubType.TumableWhite, 2),       // Part 209
                new DaliVariableDefinition("CtWarmest", 0x08, DaliDeviceSubType.TumableWhite, 2),       // Part 209
                new DaliVariableDefinition("CtPhysWarmest", 0x08, DaliDeviceSubType.TumableWhite, 2),   // Part 209
                new DaliVariableDefinition("SysFailureColour", 0x08, DaliDeviceSubType.TumableWhite, 2),// Part 209
                new DaliVariableDefinition("PowerOnColour", 0x08, DaliDeviceSubType.TumableWhite, 2),   // Part 209
                new DaliVariableDefinition("PowerOnLevel", 0x00, 0x0001),                       // ECG standard
                new DaliVariableDefinition("Scene0", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene1", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene2", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene3", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene4", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene5", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene6", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene7", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene8", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene9", 0x00, 0x0001),                             // ECG standard
                new DaliVariableDefinition("Scene10", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("Scene11", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("Scene12", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("Scene13", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("Scene14", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("Scene15", 0x00, 0x0001),                            // ECG standard
                new DaliVariableDefinition("SystemFailureLevel", 0x00, 0x0001),                 // ECG standard
                new DaliVariableDefinition("LowGroup", 0x00, 0x0001),                           // ECG standard
                new DaliVariableDefinition("HighGroup", 0x00, 0x0001),                          // ECG standard
                new DaliVariableDefinition("RGBWAFEnabledChannels", 0x08, DaliDeviceSubType.RGBW, 1), //Part 210
                new DaliVariableDefinition("RGBWAFControlPowerOn", 0x08, DaliDeviceSubType.RGBW, 1), //Part 210
                new DaliVariableDefinition("RGBWAFPowerOn", 0x08, DaliDeviceSubType.RGBW, 4),  // Part 210
                new DaliVariableDefinition("RGBWAFControlSysFailure", 0x08, DaliDeviceSubType.RGBW, 1), //Part 210
                new DaliVariableDefinition("RGBWAFSysFailure", 0x08, DaliDeviceSubType.RGBW, 4) // Part 210
            };
    }
}
