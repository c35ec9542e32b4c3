// Stand-in for the NFC reader SDK's managed API (NORTAVIO): the one simulated reader behind it and
// its virtual ISO15693 tags. The JSON file named by the environment variable NORTAVIO_READER says
// how the reader is reached, what it reports and which tags lie on it with what memory (see the
// README). Tags keep their memory for the life of the process. Frames are answered as
// [command][status][response data]: 0xBF ISO15693 transparent (the transponder response with its
// CRC), 0xB0 read/write multiple blocks, 0xB1 custom commands, 0x80/0x81 configuration blocks,
// 0x63 CPU reset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NORTAVIO
{
    internal sealed class SimulatedTag
    {
        public byte[] Uid;          // most significant byte first, as iddToHexString shows it
        public int BlockSize;
        public int BlockCount;
        public byte[] Memory;
        public byte[] Security;     // block security status, one byte a block
        public byte[] Config;       // ST configuration bytes (Read Configuration)
        public byte[] Registers;    // FuDan registers, 4 bytes each
        public byte[][] Passwords;
        public int HandlerType;
        public string Name;
        public readonly HashSet<int> Unlocked = new HashSet<int>();

        public byte[] Block(int block)
        {
            return Memory.Skip(block * BlockSize).Take(BlockSize).ToArray();
        }

        /// <summary>
        /// 0, or the ISO15693 error code: 0x10 block not available, 0x12 block locked (its security
        /// status has bit 0 set and the password in bits 3-4 has not been presented).
        /// </summary>
        public byte Check(int block, bool write)
        {
            if (block < 0 || block >= BlockCount)
            {
                return 0x10;
            }
            if (write && (Security[block] & 0x01) != 0 && !Unlocked.Contains((Security[block] >> 3) & 0x03))
            {
                return 0x12;
            }
            return 0;
        }

        public byte PresentPassword(int number, byte[] password)
        {
            byte[] expected = number < Passwords.Length ? Passwords[number] : new byte[0];
            Array.Resize(ref expected, password.Length);
            if (!expected.SequenceEqual(password))
            {
                return 0x0F;
            }
            Unlocked.Add(number);
            return 0;
        }
    }

    internal sealed class SimulatedReader
    {
        public const string SettingVariable = "NORTAVIO_READER";
        private static readonly Dictionary<string, SimulatedReader> Loaded = new Dictionary<string, SimulatedReader>();

        public uint ReaderType;
        public string ReaderTypeName;
        public uint DeviceId;
        public string Firmware;
        public byte Revision;
        public bool Usb;
        public string[] ComPorts;
        public string[] TcpAddresses;
        public string[] BluetoothAddresses;
        /// <summary>The code the reader's barcode scanner reads; null: none.</summary>
        public string Barcode;
        public List<SimulatedTag> Tags = new List<SimulatedTag>();
        public bool RfOn = true;
        public readonly Dictionary<byte, byte[]> ConfigBlocks = new Dictionary<byte, byte[]>();
        public readonly Dictionary<string, byte> ConfigParas = new Dictionary<string, byte>();

        /// <summary>
        /// The reader the setting names, read once a process for each file; null when the variable
        /// is unset or the file is missing.
        /// </summary>
        public static SimulatedReader Current()
        {
            string path = Environment.GetEnvironmentVariable(SettingVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }
            path = Path.GetFullPath(path);
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(path, out SimulatedReader reader))
                {
                    reader = Load(File.ReadAllText(path));
                    Loaded[path] = reader;
                }
                return reader;
            }
        }

        private static SimulatedReader Load(string json)
        {
            JsonElement root = JsonDocument.Parse(json).RootElement;
            SimulatedReader reader = new SimulatedReader
            {
                ReaderType = (uint)Number(root, "readerType", 86),
                DeviceId = (uint)Number(root, "deviceId", 1),
                Firmware = Text(root, "firmware", "2.0.0"),
                Revision = (byte)Number(root, "readerRevision", 0),
                Usb = !root.TryGetProperty("usb", out JsonElement usb) || usb.GetBoolean(),
                ComPorts = Texts(root, "com"),
                TcpAddresses = Texts(root, "tcp"),
                BluetoothAddresses = Texts(root, "bluetooth"),
                Barcode = Text(root, "barcode", null),
            };
            reader.ReaderTypeName = Text(root, "readerTypeName", "Reader type " + reader.ReaderType);
            if (root.TryGetProperty("tags", out JsonElement tags))
            {
                foreach (JsonElement t in tags.EnumerateArray())
                {
                    SimulatedTag tag = new SimulatedTag
                    {
                        Uid = Convert.FromHexString(Text(t, "uid", "")),
                        BlockSize = (int)Number(t, "blockSize", 4),
                        BlockCount = (int)Number(t, "blockCount", 256),
                        HandlerType = (int)Number(t, "handlerType", 0),
                        Name = Text(t, "name", "ISO 15693"),
                        Config = Bytes(t, "config", 256),
                        Registers = Bytes(t, "registers", 1024),
                        Passwords = Texts(t, "passwords").Select(Convert.FromHexString).ToArray(),
                    };
                    tag.Memory = Bytes(t, "data", tag.BlockSize * tag.BlockCount);
                    tag.Security = Bytes(t, "blockSecurity", tag.BlockCount);
                    reader.Tags.Add(tag);
                }
            }
            return reader;
        }

        private static long Number(JsonElement e, string name, long fallback)
        {
            return e.TryGetProperty(name, out JsonElement v) ? v.GetInt64() : fallback;
        }

        private static string Text(JsonElement e, string name, string fallback)
        {
            return e.TryGetProperty(name, out JsonElement v) ? v.GetString() : fallback;
        }

        private static string[] Texts(JsonElement e, string name)
        {
            return e.TryGetProperty(name, out JsonElement v) ? v.EnumerateArray().Select(x => x.GetString()).ToArray() : new string[0];
        }

        /// <summary>
        /// Hex content of the given length: shorter content is padded with zeros, longer is cut.
        /// </summary>
        private static byte[] Bytes(JsonElement e, string name, int length)
        {
            byte[] data = Convert.FromHexString(Text(e, name, "").Replace(" ", ""));
            Array.Resize(ref data, length);
            return data;
        }

        public bool Answers(Connector connector)
        {
            switch (connector.Kind)
            {
                case Connector.ConnectorKind.Usb:
                    return Usb;
                case Connector.ConnectorKind.Com:
                    return ComPorts.Any(p => ComName(p) == ComName(connector.Address));
                case Connector.ConnectorKind.Tcp:
                    return TcpAddresses.Contains(connector.Address);
                case Connector.ConnectorKind.BluetoothLe:
                    return BluetoothAddresses.Any(a => string.Equals(a, connector.Address, StringComparison.OrdinalIgnoreCase));
                default:
                    return false;
            }
        }

        private static string ComName(string port)
        {
            return port.ToUpperInvariant().Replace("COM", "");
        }

        /// <summary>
        /// Field off or reset: every tag forgets the passwords presented to it.
        /// </summary>
        public void SwitchRf(bool on)
        {
            RfOn = on;
            foreach (SimulatedTag tag in Tags)
            {
                tag.Unlocked.Clear();
            }
        }

        public byte[] Transceive(byte[] request)
        {
            List<byte> response = new List<byte> { request[0], 0 };
            byte status;
            lock (this)
            {
                switch (request[0])
                {
                    case 0xBF:
                        status = Transparent(request, response);
                        break;
                    case 0xB0:
                        status = HostCommand(request, response);
                        break;
                    case 0xB1:
                        status = CustomCommand(request, response);
                        break;
                    case 0x80:
                        if (request.Length != 2)
                        {
                            status = 0x81;
                            break;
                        }
                        response.AddRange(ConfigBlocks.TryGetValue(request[1], out byte[] block) ? block : new byte[14]);
                        status = 0;
                        break;
                    case 0x81:
                        if (request.Length != 16)
                        {
                            status = 0x81;
                            break;
                        }
                        ConfigBlocks[request[1]] = request.Skip(2).ToArray();
                        status = 0;
                        break;
                    case 0x63:
                        SwitchRf(true);
                        status = 0;
                        break;
                    default:
                        status = 0x80;
                        break;
                }
            }
            response[1] = status;
            return response.ToArray();
        }

        /// <summary>
        /// The tags a request reaches: the one with the UID, or every tag when not addressed. None
        /// while the field is off.
        /// </summary>
        private List<SimulatedTag> Targets(byte[] uidMsbFirst)
        {
            if (!RfOn)
            {
                return new List<SimulatedTag>();
            }
            return Tags.Where(t => uidMsbFirst == null || t.Uid.SequenceEqual(uidMsbFirst)).ToList();
        }

        /// <summary>
        /// [0xBF] MODE RSP-LENGTH(2) CMD-RSP-DELAY(2) then the ISO15693 request: flags, command,
        /// manufacturer code (custom commands), UID least significant byte first when addressed
        /// (flag 0x20), parameters. Answers the transponder response with its CRC; an error response
        /// gives status 0x95, no answer 0x01.
        /// </summary>
        private byte Transparent(byte[] request, List<byte> response)
        {
            byte[] iso = request.Skip(6).ToArray();
            if (iso.Length < 2)
            {
                return 0x81;
            }
            byte flags = iso[0];
            byte command = iso[1];
            int p = 2;
            byte manufacturer = 0;
            if (command >= 0xA0)
            {
                manufacturer = iso[p++];
            }
            byte[] uid = null;
            if ((flags & 0x20) != 0)
            {
                uid = iso.Skip(p).Take(8).Reverse().ToArray();
                p += 8;
            }
            byte[] answer = null;
            foreach (SimulatedTag tag in Targets(uid))
            {
                answer = Pick(answer, TagCommand(tag, flags, command, manufacturer, iso.Skip(p).ToArray()));
            }
            if (answer == null)
            {
                return 0x01;
            }
            response.AddRange(answer);
            ushort crc = IsoCrc(answer);
            response.Add((byte)(crc & 0xFF));
            response.Add((byte)(crc >> 8));
            return (byte)((answer[0] & 0x01) != 0 ? 0x95 : 0);
        }

        /// <summary>
        /// Of the answers of the tags a request reaches, the first one without error, else the first.
        /// </summary>
        private static byte[] Pick(byte[] kept, byte[] next)
        {
            return kept == null || ((kept[0] & 0x01) != 0 && (next[0] & 0x01) == 0) ? next : kept;
        }

        /// <summary>
        /// One tag's ISO15693 response (flags byte, then data or the error code). Block addresses
        /// are least significant byte first, two bytes for the extended commands (0x30-0x34) or with
        /// the protocol extension flag (0x08). The option flag (0x40) adds the security status to
        /// each block read.
        /// </summary>
        private static byte[] TagCommand(SimulatedTag tag, byte flags, byte command, byte manufacturer, byte[] args)
        {
            bool extended = (flags & 0x08) != 0 || (command >= 0x30 && command <= 0x34);
            bool withSecurity = (flags & 0x40) != 0;
            int p = 0;
            int Address()
            {
                int address = args[p++];
                if (extended)
                {
                    address |= args[p++] << 8;
                }
                return address;
            }
            List<byte> answer = new List<byte> { 0 };
            byte error = 0;
            try
            {
                switch ((manufacturer, command))
                {
                    case (0, 0x20):
                    case (0, 0x30):
                    case (0, 0x23):
                    case (0, 0x33):
                        {
                            int first = Address();
                            int count = 1;
                            if (command == 0x23)
                            {
                                count = args[p] + 1;
                            }
                            else if (command == 0x33)
                            {
                                count = (args[p] | (args[p + 1] << 8)) + 1;
                            }
                            for (int b = first; b < first + count && error == 0; b++)
                            {
                                error = tag.Check(b, false);
                                if (error == 0)
                                {
                                    if (withSecurity)
                                    {
                                        answer.Add(tag.Security[b]);
                                    }
                                    answer.AddRange(tag.Block(b));
                                }
                            }
                            break;
                        }
                    case (0, 0x21):
                    case (0, 0x31):
                    case (0, 0x24):
                    case (0, 0x34):
                        {
                            int first = Address();
                            int count = 1;
                            if (command == 0x24)
                            {
                                count = args[p++] + 1;
                            }
                            else if (command == 0x34)
                            {
                                count = (args[p] | (args[p + 1] << 8)) + 1;
                                p += 2;
                            }
                            error = WriteBlocks(tag, first, count, args.Skip(p).ToArray(), false);
                            break;
                        }
                    case (0x02, 0xA0):
                        answer.Add(tag.Config[args[p]]);
                        break;
                    case (0x02, 0xB3):
                        error = tag.PresentPassword(args[p], args.Skip(p + 1).ToArray());
                        break;
                    case (0x1D, 0xB0):
                        error = tag.Check(args[p], false);
                        if (error == 0)
                        {
                            answer.AddRange(tag.Block(args[p]));
                        }
                        break;
                    case (0x1D, 0xB1):
                        {
                            // A short last chunk is written short: the rest of the block stays.
                            int block = args[p];
                            byte[] data = args.Skip(p + 1).Take(tag.BlockSize).ToArray();
                            error = tag.Check(block, true);
                            if (error == 0)
                            {
                                Array.Copy(data, 0, tag.Memory, block * tag.BlockSize, data.Length);
                            }
                            break;
                        }
                    case (0x1D, 0xAE):
                        answer.AddRange(tag.Registers.Skip(args[p] * 4).Take(4));
                        break;
                    case (0x1D, 0xC6):
                        error = tag.PresentPassword(0, args);
                        break;
                    default:
                        error = 0x01;
                        break;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // A request too short for its command
                error = 0x0F;
            }
            catch (ArgumentOutOfRangeException)
            {
                error = 0x0F;
            }
            return error == 0 ? answer.ToArray() : new byte[] { 0x01, error };
        }

        /// <summary>
        /// Writes count blocks from data (count × block size bytes), each block's bytes reversed
        /// when reversed is set; stops at the first block that can't be written.
        /// </summary>
        private static byte WriteBlocks(SimulatedTag tag, int first, int count, byte[] data, bool reversed)
        {
            if (data.Length < count * tag.BlockSize)
            {
                return 0x0F;
            }
            for (int i = 0; i < count; i++)
            {
                byte error = tag.Check(first + i, true);
                if (error != 0)
                {
                    return error;
                }
                byte[] block = data.Skip(i * tag.BlockSize).Take(tag.BlockSize).ToArray();
                if (reversed)
                {
                    Array.Reverse(block);
                }
                block.CopyTo(tag.Memory, (first + i) * tag.BlockSize);
            }
            return 0;
        }

        /// <summary>
        /// [0xB0] command MODE UID(8, most significant byte first, when MODE is addressed) [BANK when
        /// MODE has EXT_ADR 0x20] DB-ADR(1, or 2 most significant byte first with EXT_ADR) DB-N, then
        /// for 0x24 DB-SIZE and the blocks. Block data travels with each block's bytes reversed.
        /// 0x23 answers DB-N DB-SIZE and SEC-STATUS + block for each block; an ISO15693 error gives
        /// status 0x95 with the error code.
        /// </summary>
        private byte HostCommand(byte[] request, List<byte> response)
        {
            if (request.Length < 3 || (request[1] != 0x23 && request[1] != 0x24))
            {
                return 0x80;
            }
            byte command = request[1];
            byte mode = request[2];
            int p = 3;
            byte[] uid = null;
            if ((mode & 0x07) == 0x01)
            {
                uid = request.Skip(p).Take(8).ToArray();
                p += 8;
            }
            if ((mode & 0x20) != 0)
            {
                p++;
            }
            if (request.Length < p + ((mode & 0x20) != 0 ? 3 : 2))
            {
                return 0x81;
            }
            int first = request[p++];
            if ((mode & 0x20) != 0)
            {
                first = (first << 8) | request[p++];
            }
            int count = request[p++];
            List<SimulatedTag> targets = Targets(uid);
            if (targets.Count == 0)
            {
                return 0x01;
            }
            byte error = 0;
            if (command == 0x23)
            {
                SimulatedTag tag = targets[0];
                List<byte> data = new List<byte> { (byte)count, (byte)tag.BlockSize };
                for (int b = first; b < first + count && error == 0; b++)
                {
                    error = tag.Check(b, false);
                    data.Add((mode & 0x08) != 0 && error == 0 ? tag.Security[b] : (byte)0);
                    data.AddRange(tag.Block(b).Reverse());
                }
                response.AddRange(error == 0 ? data : new List<byte> { error });
            }
            else
            {
                if (request.Length < p + 1 || request[p] != targets[0].BlockSize)
                {
                    return 0x81;
                }
                byte[] blocks = request.Skip(p + 1).ToArray();
                foreach (SimulatedTag tag in targets)
                {
                    byte tagError = WriteBlocks(tag, first, count, blocks, true);
                    error = error == 0 ? tagError : error;
                }
                if (error != 0)
                {
                    response.Add(error);
                }
            }
            return (byte)(error == 0 ? 0 : 0x95);
        }

        /// <summary>
        /// [0xB1] MANUFACTURER COMMAND MODE UID(8, most significant byte first, when addressed)
        /// parameters: the tag's custom command; an ISO15693 error gives status 0x95 and the code.
        /// </summary>
        private byte CustomCommand(byte[] request, List<byte> response)
        {
            if (request.Length < 4)
            {
                return 0x81;
            }
            byte[] uid = null;
            int p = 4;
            if ((request[3] & 0x07) == 0x01)
            {
                uid = request.Skip(p).Take(8).ToArray();
                p += 8;
            }
            byte[] answer = null;
            foreach (SimulatedTag tag in Targets(uid))
            {
                answer = Pick(answer, TagCommand(tag, 0x02, request[2], request[1], request.Skip(p).ToArray()));
            }
            if (answer == null)
            {
                return 0x01;
            }
            response.AddRange(answer.Skip(1));
            return (byte)(answer[0] != 0 ? 0x95 : 0);
        }

        /// <summary>
        /// ISO15693 CRC-16 (polynomial 0x8408 reflected, preset 0xFFFF, complemented), sent least
        /// significant byte first.
        /// </summary>
        private static ushort IsoCrc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
                }
            }
            return (ushort)~crc;
        }
    }
}
