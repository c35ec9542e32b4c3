using CalvarixStub;
using RentaVik.DaliHw;

namespace BackEnd.Tests.SerialHw;

// Each test starts its own PRG-MUL2 stand-in (DALI mode) on its own ./COMn.
[Collection("SerialHw")]
public class CalvarixDaliTests
{
    static CalvarixProgrammerDaliInterface Open(string port)
    {
        var dali = new CalvarixProgrammerDaliInterface(CancellationToken.None);
        dali.Open(port);
        return dali;
    }

    [Fact]
    public void QueriesADriver()
    {
        using var prg = CalvarixEmulator.Start("COM61");
        var dali = Open("COM61");
        try
        {
            Assert.Equal(new byte[] { 6 }, dali.GetDeviceTypesList(0));
            var level = dali.SendCommand(new DaliActionQueryActualLevel(0));
            Assert.Equal((DaliAnswerType.Valid, (byte)254), (level.Type, level.Answer));
            Assert.Equal(DaliAnswerType.Timeout, dali.SendCommand(new DaliActionQueryActualLevel(1)).Type);
        }
        finally { dali.Close(); }
    }

    [Fact]
    public void ReadsMemoryBank0()
    {
        using var prg = CalvarixEmulator.Start("COM62");
        var dali = Open("COM62");
        try
        {
            var answers = dali.ReadAddressedMB0(0);
            Assert.Equal(EcgDetectionStatus.Single, DaliHwInterface.AnalizyMemoryBank0(answers));
            Assert.Equal(prg.Dali.Gears[0].Banks[0], DaliHwInterface.ExtractDataFromAnswerList(answers));
        }
        finally { dali.Close(); }
    }

    [Fact]
    public void WritesABankAndReadsItBack()
    {
        using var prg = CalvarixEmulator.Start("COM63");
        var dali = Open("COM63");
        try
        {
            byte[] data = { 0x11, 0x22, 0x33, 0x44 };
            dali.ClearBuffer();
            dali.EnqueueUnlockMemoryBank(0, 1);
            dali.Enqueue(new DaliActionSetDTR(5));
            foreach (var b in data)
                dali.Enqueue(new DaliActionWriteMemoryLocation(b));
            dali.ExecuteSequence();
            // The gear answers each written byte (the unlock byte first).
            Assert.Equal(new byte[] { 0x55 }.Concat(data), dali.GetKeptAnswerList().Select(a => a.Answer));

            var bank = dali.ReadCompleteMemoryBank(0, 1);
            Assert.Equal(0x20, bank.Length);
            Assert.Equal(data, bank[5..9]);
            Assert.Equal(prg.Dali.Gears[0].Banks[1], bank);
        }
        finally { dali.Close(); }
    }

    [Fact]
    public void ProgramsDaliVariablesThroughTheMicrocodeAndReadsThemBack()
    {
        using var prg = CalvarixEmulator.Start("COM66");
        var dali = Open("COM66");
        try
        {
            var vars = new List<DaliVariable> { new("MaxLevel", 200), new("DimmingCurve", 1), new("LowGroup", 0x05) };
            dali.ClearBuffer();
            dali.EnqueueSetDaliVariables(0, vars);
            dali.ExecuteSequence();
            dali.ClearBuffer();
            dali.EnqueueGetDaliVariables(0, vars);
            dali.ExecuteSequence();
            Assert.Equal(new byte[] { 200, 1, 0x05 }, dali.GetKeptAnswerList().Select(a => a.Answer));
            var gear = prg.Dali.Gears[0];
            Assert.Equal((200, 1, 0x0005), (gear.MaxLevel, gear.DimmingCurve, gear.Groups));
        }
        finally { dali.Close(); }
    }

    [Fact]
    public void AddressingFindsTheDrivers()
    {
        using var prg = CalvarixEmulator.Start("COM64", daliGears: 2, addressed: false);
        var dali = Open("COM64");
        try
        {
            var addresses = dali.PerformAddressing(false);
            Assert.Equal(new byte[] { 0, 1 }, addresses.OrderBy(a => a));
            Assert.Equal(new byte[] { 0, 1 }, prg.Dali.Gears.Select(g => g.ShortAddress).OrderBy(a => a));
        }
        finally { dali.Close(); }
    }

    [Fact]
    public void NoProgrammerOrABadChecksumFails()
    {
        Assert.ThrowsAny<Exception>(() => Open("COM69"));

        using var prg = CalvarixEmulator.Start("COM65");
        var dali = Open("COM65");
        try
        {
            prg.CorruptNextFrame = true;
            Assert.Throws<MagicDaliMagicFailure>(() => dali.SendCommand(new DaliActionQueryActualLevel(0)));
        }
        finally { dali.Close(); }
    }
}
