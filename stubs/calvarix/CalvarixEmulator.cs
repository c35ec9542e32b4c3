// Stand-in for the Calvarix PRG-MUL2 programmer (serial binary frames spoken by 022_OneToTenHW,
// 003's CalvarixProgrammerDaliInterface and 001's DetectCalvarixProgrammer), with the drivers
// plugged into it. Not the real device: it keeps the drivers' memory and computes each answer.
// Frames both ways: 3A cmd offset length data[length] checksum 0D 0A, checksum = low byte of the
// sum of cmd..data. A frame with a wrong checksum or framing is ignored.
//   F0 00 01 F0       -> F0 00 01 version                 (any mode)
//   21 00 01 03|04    -> 21 00 01 55, mode 1-10V (03) or DALI (04)
// 1-10V mode (OneToTenDriver; the programmer echoes each frame, the driver answers after it):
//   55 addr 01 len    -> echo, 56 addr len data           (Dx2: read the selected bank)
//   57 addr len data  -> echo, 58 00 01 55                 (Dx2: write the selected bank)
//   51 00 01 bank     -> echo, 52 00 01 55                 (Dx2: select a bank)
//   35 / 37           -> as 55 / 57 with 36 / 38 answers    (Dx1: flat 256-byte memory)
//   39 00 01 00       -> nothing; the driver restarts (bank 0 selected)
// DALI mode (DaliBus): 37 00 02 addr cmd -> echo, then 38 00 01 answer if the gears answer alike.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SerialStubs;

namespace CalvarixStub
{
    public sealed class CalvarixEmulator : IDisposable
    {
        readonly PseudoTerminal pty;
        readonly Thread thread;
        volatile bool stopping;
        readonly List<byte> input = new List<byte>();

        public byte FirmwareVersion { get; set; } = 0x10;
        /// <summary>0 until a mode frame came, then 3 (1-10V) or 4 (DALI).</summary>
        public byte Mode { get; private set; }
        public OneToTenDriver OneToTen { get; } = new OneToTenDriver();
        public DaliBus Dali { get; } = new DaliBus();
        /// <summary>When set, the next frame sent carries a wrong checksum (then it clears).</summary>
        public bool CorruptNextFrame { get; set; }
        public string PortPath => pty.LinkPath;

        CalvarixEmulator(string portName, int daliGears, bool addressed)
        {
            for (int i = 0; i < daliGears; i++)
                Dali.Gears.Add(new DaliGear(serial: (ulong)(i + 1)) { ShortAddress = addressed ? (byte)i : (byte)0xFF });
            new DaliBus { Gears = { new DaliGear(0) } }.Process(0xFF, 0xA0);   // compiles the bus code before the first timed frame
            pty = new PseudoTerminal(portName);
            thread = new Thread(Serve) { IsBackground = true, Name = "Calvarix " + portName };
            thread.Start();
        }

        /// <summary>
        /// Creates ./portName (or the given path) and serves it on a background thread: one 1-10V
        /// Dx2 driver and daliGears DALI gears (short addresses 0, 1, … when addressed).
        /// </summary>
        public static CalvarixEmulator Start(string portName, int daliGears = 1, bool addressed = true)
            => new CalvarixEmulator(portName, daliGears, addressed);

        void Serve()
        {
            var buffer = new byte[256];
            while (!stopping)
            {
                int n = pty.Read(buffer, 50);
                if (n == 0)
                {
                    input.Clear();      // a pause ends any partial frame
                    continue;
                }
                input.AddRange(buffer.Take(n));
                while (TryTakeFrame(out byte[] frame))
                    Handle(frame);
            }
        }

        bool TryTakeFrame(out byte[] frame)
        {
            frame = null;
            while (input.Count > 0 && input[0] != 0x3A)
                input.RemoveAt(0);
            if (input.Count < 4 || input.Count < input[3] + 7)
                return false;
            frame = input.Take(input[3] + 7).ToArray();
            if (frame[^2] != 0x0D || frame[^1] != 0x0A)
            {
                input.RemoveAt(0);
                return TryTakeFrame(out frame);
            }
            input.RemoveRange(0, frame.Length);
            if (Checksum(frame, 1, frame.Length - 3) != frame[^3])
                return TryTakeFrame(out frame);
            return true;
        }

        static byte Checksum(byte[] data, int start, int end)
        {
            int sum = 0;
            for (int i = start; i < end; i++)
                sum += data[i];
            return (byte)sum;
        }

        void Send(params byte[] payload)
        {
            var frame = new byte[payload.Length + 4];
            frame[0] = 0x3A;
            payload.CopyTo(frame, 1);
            frame[^3] = Checksum(payload, 0, payload.Length);
            if (CorruptNextFrame)
            {
                frame[^3] ^= 0xFF;
                CorruptNextFrame = false;
            }
            frame[^2] = 0x0D;
            frame[^1] = 0x0A;
            pty.Write(frame);
        }

        /// <summary>
        /// Waits until the request would have been sent at 9600 baud (10 bits a byte) before the
        /// first reply: the DALI client discards its input right after writing.
        /// </summary>
        static void WaitTransmitted(byte[] request, Stopwatch received)
            => Thread.Sleep(Math.Max(0, request.Length * 10000 / 9600 + 1 - (int)received.ElapsedMilliseconds));

        void Echo(byte[] frame, Stopwatch received)
        {
            WaitTransmitted(frame, received);
            Send(frame.Skip(1).Take(frame.Length - 4).ToArray());
        }

        void Handle(byte[] f)
        {
            var received = Stopwatch.StartNew();
            byte cmd = f[1], offset = f[2];
            byte[] data = f.Skip(4).Take(f[3]).ToArray();
            if (cmd == 0xF0)
            {
                WaitTransmitted(f, received);
                Send(0xF0, 0x00, 0x01, FirmwareVersion);
                return;
            }
            if (cmd == 0x21 && data.Length == 1 && (data[0] == 3 || data[0] == 4))
            {
                Mode = data[0];
                WaitTransmitted(f, received);
                Send(0x21, 0x00, 0x01, 0x55);
                return;
            }
            if (Mode == 4 && cmd == 0x37 && data.Length == 2)
            {
                byte? answer = Dali.Process(data[0], data[1]);
                // The answer follows the echo at once: the clients wait 70-100 ms for both, and an
                // answer sent after that window would be read as the next exchange's echo.
                Echo(f, received);
                if (answer.HasValue)
                    Send(0x38, 0x00, 0x01, answer.Value);
                return;
            }
            if (Mode != 3)
                return;
            if (cmd == 0x39)
            {
                OneToTen.Restart();
                return;
            }
            if (cmd != 0x35 && cmd != 0x37 && cmd != 0x51 && cmd != 0x55 && cmd != 0x57)
                return;
            // The driver answers only the commands of its kind (Dx2: 51/55/57, Dx1: 35/37).
            bool legacy = cmd == 0x35 || cmd == 0x37;
            byte[] read = null;
            bool ok = OneToTen.Connected && legacy != OneToTen.Dx2 && data.Length > 0 && (
                cmd == 0x51 ? OneToTen.SelectBank(data[0])
                : cmd == 0x35 || cmd == 0x55 ? OneToTen.TryRead(offset, data[0], out read)
                : OneToTen.TryWrite(offset, data));
            Echo(f, received);
            if (!ok)
                return;
            if (read != null)
                Send(new byte[] { (byte)(cmd + 1), offset, (byte)read.Length }.Concat(read).ToArray());
            else
                Send((byte)(cmd + 1), 0x00, 0x01, 0x55);
        }

        public void Dispose()
        {
            stopping = true;
            thread.Join();
            pty.Dispose();
        }

        /// <summary>dotnet run --project stubs/calvarix -- COM8 [--dali N] [--gear GTIN:FW:HW] [--unaddressed] [--dx1] [--no-1to10]</summary>
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Calvarix <port, e.g. COM8> [--dali N] [--gear GTIN:FW:HW] [--unaddressed] [--dx1] [--no-1to10]");
                Environment.Exit(2);
            }
            int i = Array.IndexOf(args, "--dali");
            int gears = i > 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int g) ? g : 1;
            using var emu = Start(args[0], gears, !args.Contains("--unaddressed"));
            emu.OneToTen.Dx2 = !args.Contains("--dx1");
            emu.OneToTen.Connected = !args.Contains("--no-1to10");
            // --gear gives the DALI gears another identity in bank 0 (e.g. a sample driver of the DD store).
            int id = Array.IndexOf(args, "--gear");
            if (id > 0 && id + 1 < args.Length && args[id + 1].Split(':') is [var gtin, var fw, var hw])
                for (int n = 0; n < gears; n++)
                    emu.Dali.Gears[n].Banks[0] = MemoryBankImages.Bank0(ulong.Parse(gtin), (ulong)n + 1, 1, byte.Parse(fw), hwMajor: byte.Parse(hw));
            Console.WriteLine($"Calvarix stand-in on {emu.PortPath}: 1-10V {(emu.OneToTen.Connected ? (emu.OneToTen.Dx2 ? "Dx2" : "Dx1") : "none")} driver, "
                + $"{gears} DALI gear(s) at " + string.Join(",", emu.Dali.Gears.Select(x => x.ShortAddress == 0xFF ? "-" : x.ShortAddress.ToString()))
                + "; Ctrl+C or SIGTERM stops it.");
            var done = new ManualResetEventSlim();
            using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
        }
    }

    /// <summary>
    /// Memory bank images as DALI-2 lays them out: location 0 holds the last location, location 2
    /// of banks 1 and up is the lock byte (0x55 unlocks locations 3 and up).
    /// </summary>
    public static class MemoryBankImages
    {
        /// <summary>Bank 0: GTIN (3..8), firmware (9, 10), serial (11..18), hardware (19, 20), part versions, one logical unit.</summary>
        public static byte[] Bank0(ulong gtin, ulong serial, byte lastBank, byte fwMajor = 1, byte fwMinor = 0, byte hwMajor = 1, byte hwMinor = 0)
        {
            var b = new byte[0x1B];
            b[0x00] = 0x1A;
            b[0x01] = 0xFF;
            b[0x02] = lastBank;
            for (int i = 0; i < 6; i++)
                b[0x03 + i] = (byte)(gtin >> (8 * (5 - i)));
            b[0x09] = fwMajor;
            b[0x0A] = fwMinor;
            for (int i = 0; i < 8; i++)
                b[0x0B + i] = (byte)(serial >> (8 * (7 - i)));
            b[0x13] = hwMajor;
            b[0x14] = hwMinor;
            b[0x15] = 0xFF;     // no part 101 control device
            b[0x16] = 0x08;     // part 102 version 2.0
            b[0x17] = 0xFF;     // no part 103
            b[0x18] = 0x00;     // logical control device units
            b[0x19] = 0x01;     // logical control gear units
            b[0x1A] = 0x00;     // index of this unit
            return b;
        }

        /// <summary>A bank of lastLocation+1 bytes, locked, all data 0xFF.</summary>
        public static byte[] Blank(byte lastLocation)
        {
            var b = Enumerable.Repeat((byte)0xFF, lastLocation + 1).ToArray();
            b[0] = lastLocation;
            return b;
        }

        internal static bool Writable(int bank, byte[] image, int location)
            => bank > 0 && location >= 2 && location < image.Length && (location == 2 || image[2] == 0x55);
    }

    /// <summary>The 1-10V driver on the programmer: Dx2 (banked memory) or Dx1 (flat memory).</summary>
    public sealed class OneToTenDriver
    {
        public bool Connected { get; set; } = true;
        /// <summary>Dx2 answers 51/55/57 from Banks; Dx1 answers 35/37 from Memory.</summary>
        public bool Dx2 { get; set; } = true;
        public byte[] Memory { get; } = new byte[256];
        public Dictionary<int, byte[]> Banks { get; } = new Dictionary<int, byte[]>
        {
            [0] = MemoryBankImages.Bank0(gtin: 4000000000017, serial: 1001, lastBank: 1),
            [1] = MemoryBankImages.Blank(0x1F),
        };
        public int SelectedBank { get; private set; }

        internal void Restart() => SelectedBank = 0;

        internal bool SelectBank(int bank)
        {
            if (!Banks.ContainsKey(bank))
                return false;
            SelectedBank = bank;
            return true;
        }

        internal bool TryRead(int address, int length, out byte[] data)
        {
            byte[] image = Dx2 ? Banks[SelectedBank] : Memory;
            data = address + length <= image.Length ? image.Skip(address).Take(length).ToArray() : null;
            return data != null;
        }

        internal bool TryWrite(int address, byte[] data)
        {
            byte[] image = Dx2 ? Banks[SelectedBank] : Memory;
            // Byte by byte, so a frame that writes 0x55 to the lock byte opens the rest of it.
            for (int i = 0; i < data.Length; i++)
            {
                int location = address + i;
                if (Dx2 ? !MemoryBankImages.Writable(SelectedBank, image, location) : location >= image.Length)
                    return false;
                image[location] = data[i];
            }
            return true;
        }
    }
}
