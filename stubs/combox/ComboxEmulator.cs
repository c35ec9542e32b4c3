// Stand-in for the OT ComBox programmer (serial text protocol spoken by 025_RentaVikOTProgrammerHw
// and probed by 001's InterfacesScan), with one emulated OT driver plugged in. Not the real box:
// it keeps the driver's 256-byte memory and answers every command from that state.
//   ?            -> "Combox\r\n"
//   VERSION      -> one raw byte (the firmware version); verbose: "ComBox firmware version: N"
//   verbose0/1, verbose (toggle), "VERBOSE 0" -> "Verbose OFF."/"Verbose ON.\r\n" when verbose
//                   before or after the command, nothing otherwise (the box starts non-verbose)
//   OUT 0/1      -> 'o'; switches the driver's supply (on at start)
//   GETB a       -> the raw byte at a            SETB a v -> 'o' ('?' when no driver answers)
//   GETW a       -> decimal text of the word at a (low byte at a, high at a+1)
//   SETW a v     -> "oo" ("??" when no driver answers)
// Without a powered driver GETB and GETW send nothing. Word 2 holds the driver's model id.
// Commands end with CR (LF is ignored) and are not case sensitive; anything else gets '?'.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SerialStubs;

namespace ComboxStub
{
    public sealed class ComboxEmulator : IDisposable
    {
        readonly PseudoTerminal pty;
        readonly Thread thread;
        volatile bool stopping;
        readonly StringBuilder line = new StringBuilder();
        bool verbose;

        /// <summary>The emulated driver's memory (model id at word 2).</summary>
        public byte[] Memory { get; } = new byte[256];
        /// <summary>Whether a driver is plugged in; without it reads get no answer.</summary>
        public bool DriverPresent { get; set; } = true;
        /// <summary>State of the output that supplies the driver (OUT 0/1).</summary>
        public bool PowerOn { get; private set; } = true;
        public byte FirmwareVersion { get; set; } = 12;
        public string PortPath => pty.LinkPath;

        ComboxEmulator(string portName, ushort modelId)
        {
            Memory[2] = (byte)modelId;
            Memory[3] = (byte)(modelId >> 8);
            pty = new PseudoTerminal(portName);
            thread = new Thread(Serve) { IsBackground = true, Name = "ComBox " + portName };
            thread.Start();
        }

        /// <summary>Creates ./portName (or the given path) and serves it on a background thread.</summary>
        public static ComboxEmulator Start(string portName, ushort modelId = 1234) => new ComboxEmulator(portName, modelId);

        void Serve()
        {
            var buffer = new byte[256];
            while (!stopping)
            {
                int n = pty.Read(buffer, 50);
                for (int i = 0; i < n; i++)
                {
                    char c = (char)buffer[i];
                    if (c == '\r')
                    {
                        Execute(line.ToString().Trim());
                        line.Clear();
                    }
                    else if (c != '\n')
                        line.Append(c);
                }
            }
        }

        bool DriverAnswers => DriverPresent && PowerOn;

        void Send(string text) => pty.Write(Encoding.ASCII.GetBytes(text));

        static bool TryByte(string s, out byte v) => byte.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);

        void Execute(string command)
        {
            if (command.Length == 0)
                return;
            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = parts[0].ToUpperInvariant();
            if (verb == "VERBOSE" && parts.Length == 2)
                verb += parts[1];

            switch (verb)
            {
                case "?":
                    Send("Combox\r\n");
                    return;
                case "VERSION":
                    if (verbose)
                        Send("ComBox firmware version: " + FirmwareVersion.ToString(CultureInfo.InvariantCulture));
                    else
                        pty.Write(new[] { FirmwareVersion });
                    return;
                case "VERBOSE0":
                case "VERBOSE1":
                case "VERBOSE":
                    bool was = verbose;
                    verbose = verb == "VERBOSE" ? !verbose : verb == "VERBOSE1";
                    if (was || verbose)
                        Send(verbose ? "Verbose ON.\r\n" : "Verbose OFF.\r\n");
                    return;
                case "OUT" when parts.Length == 2 && (parts[1] == "0" || parts[1] == "1"):
                    PowerOn = parts[1] == "1";
                    Send("o");
                    return;
                case "GETB" when parts.Length == 2 && TryByte(parts[1], out byte a):
                    if (DriverAnswers)
                        pty.Write(new[] { Memory[a] });
                    return;
                case "GETW" when parts.Length == 2 && TryByte(parts[1], out byte a):
                    if (DriverAnswers)
                        Send((Memory[a] + (Memory[(byte)(a + 1)] << 8)).ToString(CultureInfo.InvariantCulture));
                    return;
                case "SETB" when parts.Length == 3 && TryByte(parts[1], out byte a) && TryByte(parts[2], out byte v):
                    if (DriverAnswers)
                        Memory[a] = v;
                    Send(DriverAnswers ? "o" : "?");
                    return;
                case "SETW" when parts.Length == 3 && TryByte(parts[1], out byte a)
                                 && ushort.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out ushort w):
                    if (DriverAnswers)
                    {
                        Memory[a] = (byte)w;
                        Memory[(byte)(a + 1)] = (byte)(w >> 8);
                    }
                    Send(DriverAnswers ? "oo" : "??");
                    return;
                default:
                    Send("?");
                    return;
            }
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
            pty.Dispose();
        }

        /// <summary>dotnet run --project stubs/combox -- COM7 [modelId] [--no-driver]</summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Combox <port, e.g. COM7> [modelId] [--no-driver]");
                Environment.Exit(2);
            }
            ushort model = args.Length > 1 && ushort.TryParse(args[1], out var m) ? m : (ushort)1234;
            using var emu = Start(args[0], model);
            emu.DriverPresent = Array.IndexOf(args, "--no-driver") < 0;
            Console.WriteLine($"ComBox stand-in on {emu.PortPath}, driver model id {model}" + (emu.DriverPresent ? "" : ", no driver") + "; Ctrl+C or SIGTERM stops it.");
            var done = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
        }
    }
}
