using BackEnd.Tests.NfcHw;
using CalvarixStub;
using ComboxStub;
using RentaVik.CommonHw;
using RentaVik.ProgrammingCommon;

namespace BackEnd.Tests.CommonHw;

[Collection(NortavioReader.Name)]
public class InterfacesScanTests
{
    private static void UseReader(string test) =>
        NortavioReader.Use(test, new { readerType = 86, readerTypeName = "CPR30", deviceId = 0xC0FFEE, firmware = "2.1.7",
                                       readerRevision = 1, com = new[] { "7" }, tcp = new[] { "127.0.0.1:10001" } });

    [Fact]
    public void ScanFindsTheUsbNfcReaderAndNoDaliMagic()
    {
        UseReader("scan");

        var found = InterfacesScan.scanEverything(InterfaceScanType.ScanTypeScanRealInterfaces);

        // A CPR30 of a later revision is the CPR30+ with bit 16 in its type code.
        var reader = Assert.IsType<NfcSelretecInterface>(Assert.Single(found));
        Assert.Equal(("CPR30+", 86u | 0x10000, ReaderPortType.Usb), (reader.Name, reader.ReaderType, reader.ConnectionDetails.Type));
        Assert.Empty(InterfacesScan.ScanDaliMagic());
    }

    [Fact]
    public void ComAndTcpReadersAreProbed()
    {
        UseReader("probe");

        Assert.True(InterfacesScan.DetectComSelretecReader(7, out string sn, out uint type, out string version));
        Assert.Equal(("00C0FFEE", 86u, "2.1.7"), (sn, type, version));
        // COM 8 has no reader; the serial number is then "", not left unset.
        Assert.False(InterfacesScan.DetectComSelretecReader(8, out sn, out _, out _));
        Assert.Equal("", sn);
        Assert.True(InterfacesScan.CheckTpcNfcReader("127.0.0.1:10001", out sn, out _, out _));
        Assert.Equal("00C0FFEE", sn);
        Assert.False(InterfacesScan.CheckTpcNfcReader("127.0.0.1:10002", out _, out _, out _));
        // An address without a port is refused, as is any port other than the reader's.
        Assert.False(InterfacesScan.CheckTpcNfcReader("127.0.0.1", out _, out _, out _));
    }

    [Fact]
    public void SerialProgrammersAreFoundOnTheirPorts()
    {
        // Each emulator links its port as ./COMn, which the probes open by number.
        using var combox = ComboxEmulator.Start("COM61");
        using var calvarix = CalvarixEmulator.Start("COM62");

        Assert.True(InterfacesScan.DetectOtProgrammer(61, out int version));
        Assert.Equal(combox.FirmwareVersion, version);
        // Each probe recognises only its own device, so the ComBox on 61 is not taken for a
        // Calvarix or the reverse.
        Assert.False(InterfacesScan.DetectOtProgrammer(62, out _));
        Assert.True(InterfacesScan.DetectCalvarixProgrammer(62, out version));
        Assert.Equal(calvarix.FirmwareVersion, version);
        Assert.False(InterfacesScan.DetectCalvarixProgrammer(61, out _));
    }

    [Fact]
    public void ReaderNameFromTypeCode()
    {
        Assert.Equal("CPR30", InterfaceUtil.GetReaderNameFromType(86));
        Assert.Equal("EccoSmart HF-BLE", InterfaceUtil.GetReaderNameFromType(398));
        // A type code with no name gives "Unknown, type: " followed by the code.
        Assert.Equal("Unknown, type: 5", InterfaceUtil.GetReaderNameFromType(5));
    }

    [Fact]
    public void RenamingAnAbsentOrOverlongDaliMagicFails()
    {
        var magic = new DaliMagicInterface("0001", "Magic", "1.259", "");
        Assert.False(InterfaceUtil.RenameDaliMagic(magic, "Bench"));
        // A 51-character name is refused as well.
        Assert.False(InterfaceUtil.RenameDaliMagic(magic, new string('x', 51)));
    }
}
