/*
 * Exercises the OT programmer over a ComBox emulator: connect, identify the driver's model, write
 * and read bytes and words, and report a missing box or driver.
 */
using ComboxStub;
using RentaVik.OTProgrammerHw;

namespace BackEnd.Tests.SerialHw;

// Each test starts its own ComBox stand-in on its own ./COMn.
[Collection("SerialHw")]
public class OTProgrammerTests
{
    static OTProgrammerHwInterface Programmer(string port)
    {
        var ot = new OTProgrammerHwInterface(port, CancellationToken.None);
        ot.InitSerialPortSettings();
        return ot;
    }

    [Fact]
    public void ConnectsReadsModelIdAndWritesBytesAndWords()
    {
        using var box = ComboxEmulator.Start("COM41", modelId: 4321);
        using var ot = Programmer("COM41");

        Assert.True(ot.Connect());
        Assert.True(ot.CheckOTDriver(out ushort model));
        Assert.Equal(4321, model);

        Assert.True(ot.WriteByte(10, 0x5A));
        Assert.True(ot.ReadByte(10, out byte b));
        Assert.Equal(0x5A, b);
        // Words are stored low byte first: 0x1234 at address 20 leaves 0x34 at 20 and 0x12 at 21.
        Assert.True(ot.WriteWord(20, 0x1234));
        Assert.True(ot.ReadWord(20, out ushort w));
        Assert.Equal(0x1234, w);
        Assert.Equal(new byte[] { 0x34, 0x12 }, box.Memory[20..22]);
    }

    [Fact]
    public void NoBoxOrNoDriverIsReported()
    {
        using (var none = Programmer("COM49"))
            Assert.False(none.Connect());

        using var box = ComboxEmulator.Start("COM42");
        // With the box present but no driver, Connect still succeeds, while the driver ID reads as
        // empty and the model check fails with model 0.
        box.DriverPresent = false;
        using var ot = Programmer("COM42");
        Assert.True(ot.Connect());
        Assert.Equal("", ot.ReadOTDriverID());
        Assert.False(ot.CheckOTDriver(out ushort model));
        Assert.Equal(0, model);
    }
}
