// Part of the Calvarix stand-in (stubs/calvarix): the DALI bus behind the programmer, with
// emulated DALI-2 control gear (IEC 62386-102 commands, memory banks, random-address search,
// device types 6 and 8). Not real gear: each answer is computed from the gear's state.
// Configuration commands (0x20..0x81, INITIALISE, RANDOMISE, device type 6's 0xE0..0xE4) act on
// the second of two identical frames in a row. Gears that answer alike send one valid backward
// frame; differing answers collide and leave no valid frame, so the programmer sends no answer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvarixStub
{
    public sealed class DaliBus
    {
        public List<DaliGear> Gears { get; } = new List<DaliGear>();
        ushort lastFrame;
        bool firstOfPair;
        internal static readonly Random Rng = new Random();

        /// <summary>Delivers one forward frame to every gear; returns the backward frame, if any.</summary>
        public byte? Process(byte address, byte command)
        {
            ushort frame = (ushort)(address << 8 | command);
            bool configuration = IsConfiguration(address, command);
            bool repeated = firstOfPair && frame == lastFrame;
            firstOfPair = configuration && !repeated;
            lastFrame = frame;
            byte? answer = null;
            bool collision = false;
            foreach (var gear in Gears)
            {
                byte? a = gear.Process(address, command, configuration, configuration && !repeated);
                collision |= a.HasValue && answer.HasValue && a != answer;
                answer ??= a;
            }
            return collision ? null : answer;
        }

        static bool IsConfiguration(byte address, byte command)
        {
            if (address == 0xA5 || address == 0xA7)
                return true;
            bool addressedCommand = (address & 1) == 1 && (address < 0xA0 || address >= 0xFC);
            return addressedCommand && ((command >= 0x20 && command <= 0x81) || (command >= 0xE0 && command <= 0xE4));
        }
    }

    public sealed class DaliGear
    {
        const byte Mask = 0xFF, Yes = 0xFF;

        // Identity and memory
        public byte ShortAddress { get; set; } = 0xFF;
        public uint RandomAddress { get; set; } = 0xFFFFFF;
        public List<byte> DeviceTypes { get; } = new List<byte> { 6 };
        public Dictionary<int, byte[]> Banks { get; } = new Dictionary<int, byte[]>();
        /// <summary>Device type 8 QUERY COLOUR STATUS answer (0x20: colour temperature active).</summary>
        public byte ColourStatus { get; set; } = 0x20;

        // Variables (IEC 62386-102)
        public byte ActualLevel { get; set; } = 254;
        public byte PowerOnLevel { get; set; } = 254;
        public byte SystemFailureLevel { get; set; } = 254;
        public byte PhysicalMinLevel { get; set; } = 1;
        public byte MinLevel { get; set; } = 1;
        public byte MaxLevel { get; set; } = 254;
        public byte FadeRate { get; set; } = 7;
        public byte FadeTime { get; set; }
        public byte ExtendedFadeTime { get; set; }
        public byte OperatingMode { get; set; }
        public ushort Groups { get; set; }
        public byte[] Scenes { get; } = Enumerable.Repeat(Mask, 16).ToArray();
        public byte Dtr0 { get; private set; }
        public byte Dtr1 { get; private set; }
        public byte Dtr2 { get; private set; }
        // Device type 6
        public byte DimmingCurve { get; set; }
        public byte FastFadeTime { get; set; }

        uint searchAddress = 0xFFFFFF;
        bool initialising, withdrawn, writeEnabled;
        int enabledDeviceType = -1, nextDeviceType = -1;

        public DaliGear(ulong serial, ulong gtin = 4000000000024)
        {
            Banks[0] = MemoryBankImages.Bank0(gtin, serial, lastBank: 1);
            Banks[1] = MemoryBankImages.Blank(0x1F);
        }

        bool Addressed(byte address)
        {
            if ((address & 0x80) == 0)
                return address >> 1 == ShortAddress;
            if ((address & 0xE0) == 0x80)
                return (Groups >> ((address >> 1) & 0x0F) & 1) == 1;
            if (address >> 1 == 0x7F)
                return true;
            return address >> 1 == 0x7E && ShortAddress == 0xFF;
        }

        internal byte? Process(byte address, byte command, bool configuration, bool firstOfPair)
        {
            bool special = address >= 0xA0 && address < 0xFC;
            if (!special && !Addressed(address))
            {
                // Not for this gear; a pending ENABLE DEVICE TYPE only lives for the next command.
                if (!firstOfPair)
                    enabledDeviceType = -1;
                return null;
            }
            bool keepsWriteEnable = special ? address is 0xA3 or 0xC3 or 0xC5 or 0xC7 or 0xC9
                                            : (address & 1) == 1 && command is 0x81 or 0x98 or 0x9C or 0x9D;
            if (!keepsWriteEnable)
                writeEnabled = false;
            if (special)
            {
                if (address != 0xC1)
                    enabledDeviceType = -1;
                return Special(address, command, firstOfPair);
            }
            int deviceType = enabledDeviceType;
            if (!firstOfPair)
                enabledDeviceType = -1;
            if (command != 0xA7)
                nextDeviceType = -1;
            if ((address & 1) == 0)
            {
                DirectArcPower(command);
                return null;
            }
            if (configuration && firstOfPair)
                return null;
            if (command >= 0xE0)
                return DeviceTypeCommand(deviceType, command);
            return Command(command);
        }

        byte? Special(byte address, byte data, bool firstOfPair)
        {
            switch (address)
            {
                case 0xA1: initialising = withdrawn = false; return null;
                case 0xA3: Dtr0 = data; return null;
                case 0xA5:
                    if (!firstOfPair && (data == 0x00 || (data == 0xFF && ShortAddress == 0xFF) || ((data & 0x81) == 0x01 && data >> 1 == ShortAddress)))
                    {
                        initialising = true;
                        withdrawn = false;
                    }
                    return null;
                case 0xA7:
                    if (!firstOfPair && initialising)
                        RandomAddress = (uint)DaliBus.Rng.Next(0, 0xFFFFFF);
                    return null;
                case 0xA9: return initialising && !withdrawn && RandomAddress <= searchAddress ? Yes : null;
                case 0xAB:
                    if (initialising && RandomAddress == searchAddress)
                        withdrawn = true;
                    return null;
                case 0xB1: case 0xB3: case 0xB5:
                    if (initialising)
                    {
                        int shift = address == 0xB1 ? 16 : address == 0xB3 ? 8 : 0;
                        searchAddress = (searchAddress & ~(0xFFu << shift)) | (uint)data << shift;
                    }
                    return null;
                case 0xB7:
                    if (initialising && RandomAddress == searchAddress && (data == 0xFF || (data & 0x81) == 0x01))
                        ShortAddress = data == 0xFF ? (byte)0xFF : (byte)(data >> 1);
                    return null;
                case 0xB9: return initialising && ShortAddress != 0xFF && data == (ShortAddress << 1 | 1) ? Yes : null;
                case 0xBB:
                    if (!initialising || RandomAddress != searchAddress)
                        return null;
                    return ShortAddress == 0xFF ? Mask : (byte)(ShortAddress << 1 | 1);
                case 0xC1: enabledDeviceType = data; return null;
                case 0xC3: Dtr1 = data; return null;
                case 0xC5: Dtr2 = data; return null;
                case 0xC7:
                case 0xC9:
                    if (!writeEnabled || !Banks.TryGetValue(Dtr1, out byte[] image))
                        return null;
                    bool written = MemoryBankImages.Writable(Dtr1, image, Dtr0);
                    if (written)
                        image[Dtr0] = data;
                    if (Dtr0 < 0xFF)
                        Dtr0++;
                    return written && address == 0xC7 ? data : null;
                default: return null;
            }
        }

        void DirectArcPower(byte level)
        {
            if (level == 0xFF)
                return;
            // Direct arc power and scene recalls set ActualLevel at once in this stub, whereas IEC
            // 62386-102 gear fades to the new level over the stored fade time; FadeTime and
            // ExtendedFadeTime are stored and queried but never slow a change here.
            ActualLevel = level == 0 ? (byte)0 : Math.Clamp(level, MinLevel, MaxLevel);
        }

        byte? Command(byte command)
        {
            if (command <= 0x1F)
            {
                Immediate(command);
                return null;
            }
            if (command >= 0x40 && command <= 0x4F) { Scenes[command & 0x0F] = Dtr0; return null; }
            if (command >= 0x50 && command <= 0x5F) { Scenes[command & 0x0F] = Mask; return null; }
            if (command >= 0x60 && command <= 0x6F) { Groups |= (ushort)(1 << (command & 0x0F)); return null; }
            if (command >= 0x70 && command <= 0x7F) { Groups &= (ushort)~(1 << (command & 0x0F)); return null; }
            if (command >= 0xB0 && command <= 0xBF) return Scenes[command & 0x0F];
            switch (command)
            {
                case 0x20: Reset(); return null;
                case 0x21: Dtr0 = ActualLevel; return null;
                // SAVE PERSISTENT VARIABLES and IDENTIFY DEVICE have no effect in this stub,
                // whereas real DALI-2 gear saves its variables or starts its identification
                // procedure.
                case 0x22: case 0x25: return null;
                case 0x23: OperatingMode = Dtr0; return null;
                case 0x24: ResetMemoryBanks(); return null;
                case 0x2A: MaxLevel = Math.Clamp(Dtr0, MinLevel, (byte)254); return null;
                case 0x2B: MinLevel = Math.Clamp(Dtr0, PhysicalMinLevel, MaxLevel); return null;
                case 0x2C: SystemFailureLevel = Dtr0; return null;
                case 0x2D: PowerOnLevel = Dtr0; return null;
                case 0x2E: FadeTime = Math.Min(Dtr0, (byte)15); return null;
                case 0x2F: FadeRate = Math.Clamp(Dtr0, (byte)1, (byte)15); return null;
                case 0x30: ExtendedFadeTime = Dtr0 > 0x4F ? (byte)0 : Dtr0; return null;
                case 0x80:
                    if (Dtr0 == 0xFF || (Dtr0 & 0x81) == 0x01)
                        ShortAddress = Dtr0 == 0xFF ? (byte)0xFF : (byte)(Dtr0 >> 1);
                    return null;
                case 0x81: writeEnabled = true; return null;
                case 0x90:
                    // Only the lamp-on bit (0x04) and the missing-short-address bit (0x40) can be
                    // set in this stub; real gear also reports bits such as fade running, reset
                    // state and power cycle seen, which are always 0 here.
                    return (byte)((ActualLevel > 0 ? 0x04 : 0) | (ShortAddress == 0xFF ? 0x40 : 0));
                case 0x91: return Yes;
                case 0x93: return ActualLevel > 0 ? Yes : null;
                case 0x96: return ShortAddress == 0xFF ? Yes : null;
                case 0x97: return 0x08;
                case 0x98: return Dtr0;
                case 0x99:
                    if (DeviceTypes.Count == 0) return 0xFE;
                    if (DeviceTypes.Count == 1) return DeviceTypes[0];
                    nextDeviceType = 0;
                    return Mask;
                case 0xA7:
                    if (nextDeviceType < 0) return null;
                    if (nextDeviceType < DeviceTypes.Count) return DeviceTypes[nextDeviceType++];
                    nextDeviceType = -1;
                    return 0xFE;
                case 0x9A: return PhysicalMinLevel;
                case 0x9C: return Dtr1;
                case 0x9D: return Dtr2;
                case 0x9E: return OperatingMode;
                case 0xA0: return ActualLevel;
                case 0xA1: return MaxLevel;
                case 0xA2: return MinLevel;
                case 0xA3: return PowerOnLevel;
                case 0xA4: return SystemFailureLevel;
                case 0xA5: return (byte)(FadeTime << 4 | FadeRate);
                case 0xA8: return ExtendedFadeTime;
                case 0xC0: return (byte)Groups;
                case 0xC1: return (byte)(Groups >> 8);
                case 0xC2: return (byte)(RandomAddress >> 16);
                case 0xC3: return (byte)(RandomAddress >> 8);
                case 0xC4: return (byte)RandomAddress;
                case 0xC5:
                    if (!Banks.TryGetValue(Dtr1, out byte[] image))
                        return null;
                    byte? value = Dtr0 < image.Length ? image[Dtr0] : null;
                    if (Dtr0 < 0xFF)
                        Dtr0++;
                    return value;
                default: return null;
            }
        }

        void Immediate(byte command)
        {
            switch (command)
            {
                case 0x00: ActualLevel = 0; break;
                case 0x01: case 0x03: case 0x08:
                    // UP moves only one level step in this stub, whereas real gear dims up for 200
                    // ms at its fade rate.
                    ActualLevel = ActualLevel == 0 ? (command == 0x08 ? MinLevel : (byte)0) : (byte)Math.Min(ActualLevel + 1, MaxLevel);
                    break;
                case 0x02: case 0x04: if (ActualLevel > MinLevel) ActualLevel--; break;
                case 0x05: ActualLevel = MaxLevel; break;
                case 0x06: ActualLevel = MinLevel; break;
                case 0x07: ActualLevel = ActualLevel <= MinLevel ? (byte)0 : (byte)(ActualLevel - 1); break;
                default:
                    if (command >= 0x10 && Scenes[command & 0x0F] != Mask)
                        DirectArcPower(Scenes[command & 0x0F]);
                    break;
            }
        }

        byte? DeviceTypeCommand(int deviceType, byte command)
        {
            if (deviceType < 0 || !DeviceTypes.Contains((byte)deviceType))
                return null;
            if (deviceType == 6)
                switch (command)
                {
                    case 0xE3: if (Dtr0 <= 1) DimmingCurve = Dtr0; return null;
                    case 0xE4: if (Dtr0 <= 27) FastFadeTime = Dtr0; return null;
                    case 0xEE: return DimmingCurve;
                    case 0xF0: return 0x00;
                    case 0xFC: return 0x01;
                    case 0xFD: return FastFadeTime;
                    case 0xFF: return 0x01;
                }
            if (deviceType == 8)
                switch (command)
                {
                    case 0xF8: return ColourStatus;
                    case 0xF9: return 0x02;
                    case 0xFF: return 0x02;
                }
            return null;
        }

        void Reset()
        {
            ActualLevel = PowerOnLevel = SystemFailureLevel = MaxLevel = 254;
            MinLevel = PhysicalMinLevel;
            FadeRate = 7;
            FadeTime = ExtendedFadeTime = OperatingMode = 0;
            Groups = 0;
            Array.Fill(Scenes, Mask);
            searchAddress = RandomAddress = 0xFFFFFF;
        }

        /// <summary>RESET MEMORY BANK: DTR0 = 0 resets every unlocked bank above 0, else bank DTR0 if unlocked.</summary>
        void ResetMemoryBanks()
        {
            foreach (var bank in Banks.Where(b => b.Key > 0 && (Dtr0 == 0 || b.Key == Dtr0) && b.Value.Length > 2 && b.Value[2] == 0x55))
                Array.Fill(bank.Value, (byte)0xFF, 2, bank.Value.Length - 2);
        }
    }
}
