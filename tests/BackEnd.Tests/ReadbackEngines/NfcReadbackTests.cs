using BackEnd.Tests.NfcHw;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;

namespace BackEnd.Tests.ReadbackEngines;

[Collection(NortavioReader.Name)]
public class NfcReadbackTests
{
    static NfcSelretecInterface Reader(string test, byte[] memory, string chip = "ISO 15693")
    {
        NortavioReader.Use(test, new { readerType = 86, readerTypeName = "CPR30", deviceId = 0x4321, firmware = "2.1.7",
                                       tags = new[] { NortavioReader.Tag("E004010000000011", chip, memory) } });
        return new NfcSelretecInterface(ReaderPortType.Usb, 0x4321, "CPR30", 86, "2.1.7");
    }

    /// <summary>
    /// An NFC2 ECG, switched off: device ID (GTIN, firmware 3, hardware 2, two TOC entries,
    /// protected memory from 0x80, status register at 0x40, control registers at 0x48), then a TOC
    /// of bank 0 (32 bytes at 0x80) and monitoring bank 28 (16 bytes at 0xA0).
    /// </summary>
    static byte[] Nfc2Memory()
    {
        byte[] memory = Enumerable.Range(0, 2048).Select(i => (byte)(i >= 0x80 && i < 0xB0 ? i * 3 : 0)).ToArray();
        byte[] id = { 0x00, 0x03, 0xAF, 0x9E, 0x2C, 0x40, 3, 1, 2, 0, 2, 0, 0x00, 0x80, 0x00, 0x40, 0x00, 0x48 };
        return NortavioReader.Nfc2Layout(memory, id, new byte[] { 0, 0x00, 1, 32, 0x00, 0x80, 0, 28, 1, 16, 0x00, 0xA0 });
    }

    [Fact]
    public void Nfc2ReadbackReadsTheBanksOfTheToc()
    {
        byte[] memory = Nfc2Memory();
        var (engine, errors) = SerialReadbackTests.Engine(Reader("readback-nfc2", memory));
        engine.StartReading(255, false, true);

        var rb = engine.GetRawReadbackValues();
        Assert.Empty(errors);
        Assert.Equal(("NFC2", "15831280704", "3", "2"), (rb.Interface.Type, rb.Interface.Header.Gtin, rb.Interface.Header.Fw, rb.Interface.Header.Hw));
        Assert.Equal(new[] { (0, memory[0x80..0xA0]), (1, memory[0xA0..0xB0]) }, rb.Interface.Toc.Select(t => (t.Index, t.DataBinary)));
    }

    [Fact]
    public void Nfc2MonitoringBanksAreReadAndEdited()
    {
        byte[] memory = Nfc2Memory();
        var (engine, errors) = SerialReadbackTests.Engine(Reader("monitoring-nfc2", memory));
        List<EcgMonitoringReadbackBlock> result = null!;
        using var finished = new AutoResetEvent(false);
        engine.OnMonitoringDataUpdate += r => result = r;
        engine.OnMonitoringThreadFinished += () => finished.Set();
        List<EcgMonitoringReadbackBlock> Monitor()
        {
            engine.StartMonitoring(0, -1);
            Assert.True(finished.WaitOne(30000));
            return result;
        }

        // Each bank is shifted by its data offset: 2 for bank 0, 5 for bank 28.
        var banks = Assert.Single(Monitor()).MonitoringRawData;
        Assert.Equal(new[] { (0, new byte[2].Concat(memory[0x80..0xA0])), (28, new byte[5].Concat(memory[0xA0..0xB0])) },
                     banks.Select(b => ((int)b.BankID, b.Data.AsEnumerable())));

        // Offset 3 is the first byte of the bank; the value goes in most significant byte first.
        engine.EditMonitoringData(0, 1, 3, 2, 0x1234);
        Assert.Empty(errors);
        Assert.Equal(new byte[] { 0x12, 0x34 }.Concat(memory[0xA2..0xB0]), Monitor()[0].MonitoringRawData[1].Data[5..]);
    }

    [Fact]
    public void Nfc1ReadbackReadsTheWholeTag()
    {
        // An NFC1 ECG (status byte 2) with the DALI bank 0 layout at 0x100; its device ID fails
        // the NFC2 CRC.
        byte[] memory = Enumerable.Range(0, 2048).Select(i => (byte)(i < 384 ? i * 5 + 1 : 0)).ToArray();
        memory[2] = 1;
        new byte[] { 0, 0, 0, 0, 0, 0x12, 0x34, 0x56, 0x78, 4, 2, 0, 0, 0, 0, 0, 0, 0x01, 0x02, 5, 0 }.CopyTo(memory, 0x100);

        var (engine, errors) = SerialReadbackTests.Engine(Reader("readback-nfc1", memory));
        engine.StartReading(255, false, true);

        var rb = engine.GetRawReadbackValues();
        Assert.Empty(errors);
        Assert.Equal(("NFC1", "305419896", "4"), (rb.Interface.Type, rb.Interface.Header.Gtin, rb.Interface.Header.Fw));
        Assert.Equal(memory[..384], Assert.Single(rb.Interface.Toc).DataBinary);
        Assert.Equal("258", engine.ReadDriverInfo().SerialNumber);
    }

    [Fact]
    public void Nfc3ReadbackReadsTheBlocksAfterUnlocking()
    {
        // An NFC3 ECG on a 2-kbit chip: identification in blocks 7-8; block 4 takes the unlock check pattern.
        byte[] memory = Enumerable.Range(0, 256).Select(i => (byte)(i * 7 + 1)).ToArray();
        new byte[] { 0x03, 0xA3, 0x52, 0x94, 0x40, 0x1F, 2, 3 }.CopyTo(memory, 28);

        var (engine, errors) = SerialReadbackTests.Engine(Reader("readback-nfc3", memory, "ST LRI2K"));
        engine.StartReading(255, false, true);

        var rb = engine.GetRawReadbackValues();
        Assert.Empty(errors);
        Assert.Equal(("NFC3", "4000000000031", "2", "3"), (rb.Interface.Type, rb.Interface.Header.Gtin, rb.Interface.Header.Fw, rb.Interface.Header.Hw));
        byte[] blocks = Assert.Single(rb.Interface.Toc).DataBinary;
        Assert.Equal(memory[..16].Concat(memory[20..48]), blocks[..16].Concat(blocks[20..]));
    }
}
