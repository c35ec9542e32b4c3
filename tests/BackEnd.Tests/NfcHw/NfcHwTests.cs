/*
 * Drives NFC2_HwInterface against readers described to NortavioReader: each test describes a
 * reader and its ISO 15693 tags, connects and configures it, then runs an inventory. Every later
 * read, write, unlock or identification takes a TagInfoData from that inventory, so the inventory
 * has to come first. NFC1_HwInterface and NFC3_HwInterface are built over an already connected
 * NFC2_HwInterface and use its reader.
 */
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;

namespace BackEnd.Tests.NfcHw;

/// <summary>
/// The xUnit collection runs these tests one after another, since each one sets up NortavioReader
/// through its static Use call.
/// </summary>
[Collection(NortavioReader.Name)]
public class NfcHwTests
{
    private const string Generic = "E004010000000001", St = "E002260000000002", FuDan = "E01D000000000003", M24 = "E002020000000004";
    private static readonly byte[] Password2 = { 0xCA, 0xFE, 0xBA, 0xBE };

    /// <summary>
    /// A CPR30 on USB (fast block modes) carrying the given tags, connected and configured.
    /// </summary>
    private static NFC2_HwInterface Connect(string test, params object[] tags)
    {
        // The device ID described here must match the one in ReaderConnection; the 0x9999
        // connection in ErrorPaths throws because no described reader has it.
        NortavioReader.Use(test, new { readerType = 86, readerTypeName = "CPR30", deviceId = 0x1234, firmware = "2.1.7", tags });
        var nfc = new NFC2_HwInterface();
        Assert.True(nfc.ConnectReader(new ReaderConnection { Type = ReaderPortType.Usb, DeviceId = 0x1234 }));
        nfc.ConfigureReader();
        return nfc;
    }

    /// <summary>
    /// An NFC2 tag: device ID (CRC good or not), a TOC of two banks, status and control registers,
    /// and blocks from 32 (byte 0x80) on guarded by password 2.
    /// </summary>
    private static object Nfc2Tag(string uid, bool goodCrc = true)
    {
        byte[] id = { 0x00, 0x03, 0xAF, 0x9E, 0x2C, 0x40, 3, 1, 2, 0, 2, 0, 0x00, 0x80, 0x00, 0x40, 0x00, 0x48 };
        byte[] memory = NortavioReader.Nfc2Layout(new byte[2048], id, new byte[] { 0, 0x00, 1, 32, 0x00, 0x80, 0, 0x1D, 1, 16, 0x00, 0xA0 }, status: 0x01);
        // XOR with 0 keeps the layout as built; XOR with 1 flips one bit of byte 19, just past the
        // 18 identification bytes, and that is what turns the CRC read of this tag into an error
        // in ErrorPaths.
        memory[19] ^= goodCrc ? (byte)0 : (byte)1;
        // One security byte per 4-byte block of the 2048-byte memory gives 512 entries: zero below
        // block 32 and 0x11 from block 32, which is byte 0x80, the ProtectedMemoryAddress asserted
        // later.
        byte[] security = Enumerable.Range(0, 512).Select(b => (byte)(b >= 32 ? 0x11 : 0)).ToArray();
        return NortavioReader.Tag(uid, "ISO 15693", memory, security, new[] { "", "", "CAFEBABE" });
    }

    [Fact]
    public void InventoryFindsTheTagsAndTheirChips()
    {
        // Register 0xE5 with bit 1 set tells a FuDan x83V0 to be a P04V.
        string registers = new string('0', 0xE5 * 8) + "02000000";
        // Each register takes eight hex characters, so 0xE5 (229) zero registers fill 1832
        // characters ahead of register 0xE5, whose first byte 0x02 has bit 1 set.
        var nfc = Connect("inventory", NortavioReader.Tag(Generic, "ISO 15693"), NortavioReader.Tag(St, "ST ST25DV64KC"),
            NortavioReader.Tag(FuDan, "FuDan FM13NTx83V0", registers: registers), NortavioReader.Tag(M24, "ST M24LR64-R"));
        Assert.True(nfc.IsConnected());

        // The engines' inventory: repeated until the expected count is seen often enough in a row.
        var tags = nfc.WaitForDetectedEcgs(4, CancellationToken.None, null, null);

        Assert.Equal(new[] { Generic, St, FuDan, M24 }, tags.Select(t => t.UUID));
        // Only the ST25DV and the FuDan chip get a type; the generic tag and the M24LR stay
        // Unknown, the M24LR being marked through needsExtendedAddress instead.
        Assert.Equal(new[] { NfcTagType.Unknown, NfcTagType.ST_ST25DVC, NfcTagType.FuDan_P04V, NfcTagType.Unknown }, tags.Select(t => t.Type));
        Assert.Equal(NfcExtendedAddressType.M24, tags[3].needsExtendedAddress);
        nfc.Disconnect();
        Assert.False(nfc.IsConnected());
    }

    [Fact]
    public void BlocksWrittenAreReadBackSingleMultipleAndBroadcast()
    {
        var nfc = Connect("blocks", NortavioReader.Tag(Generic, "ISO 15693"), NortavioReader.Tag(St, "ST ST25DV64KC"),
            NortavioReader.Tag(FuDan, "FuDan FM13NTP04V"), NortavioReader.Tag(M24, "ST M24LR64-R"));
        var tags = nfc.PerformInventory();
        // FuDan blocks above 199 take the custom commands, ST and M24 blocks above 255 two address bytes.
        int Block(TagInfoData t) => t.Type == NfcTagType.FuDan_P04V ? 250 : t.UUID == Generic ? 8 : 300;

        // The first pass uses the fast multiple-block modes, the second forces single-block reads
        // and writes; the last byte changes from 8 to 9 so the second pass cannot succeed on data
        // left by the first.
        foreach (bool single in new[] { false, true })
        {
            nfc.OverrideSlowRead(single);
            nfc.OverrideSlowWrite(single);
            foreach (var tag in tags)
            {
                byte[] data = { 1, 2, 3, 4, 5, 6, 7, (byte)(single ? 9 : 8) };
                Assert.Equal(0, nfc.WriteAddressed(tag, Block(tag), data));
                Assert.Equal(data, nfc.ReadBlocks(tag, Block(tag), 2));
            }
        }

        // Unaligned bytes keep their neighbours in the blocks they share.
        Assert.Equal(0, nfc.WriteBytesAddressed(tags[0], 34, new byte[] { 0xAA, 0xBB, 0xCC }));
        // Byte 34 is block 8 (34 / 4) at offset 2, so over the 1..7, 9 left by the second pass
        // only bytes 2 to 4 of the two blocks change.
        Assert.Equal(new byte[] { 1, 2, 0xAA, 0xBB, 0xCC, 6, 7, 9 }, nfc.ReadBlocks(tags[0], 8, 2));
        Assert.Equal(0, nfc.WriteBytesAddressed(tags[0], 32, new byte[] { 0x11, 0x22 }));
        // Bytes 32 and 33 open block 8, and the 0xAA 0xBB written before stay after them.
        Assert.Equal(new byte[] { 0x11, 0x22, 0xAA, 0xBB }, nfc.ReadBlocks(tags[0], 8, 1));

        // A broadcast reaches every tag in the field.
        nfc.OverrideSlowRead(false);
        byte[] broadcast = { 0x10, 0x20, 0x30, 0x40, 0x50 };
        Assert.Equal(0, nfc.WriteBroadcast(tags[0], 12, broadcast));
        // Five bytes fill block 12 and the first byte of block 13; the remaining three bytes are
        // expected as zero on every tag, including tags never written directly.
        Assert.All(tags, t => Assert.Equal(new byte[] { 0x10, 0x20, 0x30, 0x40, 0x50, 0, 0, 0 }, nfc.ReadBlocks(t, 12, 2)));
    }

    [Fact]
    public void Nfc2IdentificationTocRegistersAndPassword()
    {
        var nfc = Connect("nfc2", Nfc2Tag(Generic));
        var tag = nfc.PerformInventory().Single();

        // Identification fills this TagInfoData in place, and MpcCount and the register addresses
        // used below come from it, so it must run before ReadTOC and the register calls.
        nfc.ReadTagDeviceIdentification(tag);
        Assert.Equal((15831280704UL, (byte)3, (byte)2, 2u, 0x80u), (tag.GTIN, tag.Fw_high, tag.Hw_high, tag.MpcCount, tag.ProtectedMemoryAddress));
        var toc = nfc.ReadTOC(tag, 20, (int)tag.MpcCount);
        Assert.Equal((2, 0x1D, 0xA0, 16), (toc.EntriesCount(), toc.GetID(1), toc.GetBaseAddress(1), toc.GetLength(1)));
        Assert.Equal(0x01, nfc.ReadStatusRegister(tag, (int)tag.StatusRegisterAddress));
        nfc.SetPrrBits(tag, (int)tag.ControlRegisterAddress, 0x04);
        // The expected 0x80000005 holds more bits than the 0x04 set here, so SetPrrBits adds to
        // the register instead of replacing it.
        Assert.Equal(0x80000005u, new ControlRegistersNfc2(nfc.ReadControlRegisters(tag, (int)tag.ControlRegisterAddress)).PRR);

        // The protected area takes writes once password 2 (from the block security status) is presented.
        byte[] data = { 9, 8, 7, 6 };
        // Block 40 is byte 160, above the protected start 0x80, so the write is refused while no
        // password has been presented.
        Assert.NotEqual(0, nfc.WriteAddressed(tag, 40, data));
        tag.Rf_pwd = Password2;
        nfc.UnlockPassword2(new List<TagInfoData> { tag }, 40);
        Assert.Equal(0, nfc.WriteAddressed(tag, 40, data));
        Assert.Equal(data, nfc.ReadBlocks(tag, 40, 1));
    }

    [Fact]
    public void StAreaTakesThePasswordItsConfigurationNames()
    {
        // Configuration bytes 5 and 6: area 2 starts at block 32, write-protected by password 2.
        byte[] security = Enumerable.Range(0, 512).Select(b => (byte)(b >= 32 ? 0x11 : 0)).ToArray();
        var nfc = Connect("st-areas", new { uid = St, name = "ST ST25DV64KC", handlerType = 3, blockSize = 4, blockCount = 512,
            blockSecurity = Convert.ToHexString(security), passwords = new[] { "", "", "CAFEBABECAFEBABE" }, config = "00000000000306FF00FF00" });
        var tag = nfc.PerformInventory().Single();

        nfc.UpdateTagVariablePasswordAreas(tag);
        tag.Rf_pwd = Password2;
        nfc.UnlockPassword2(new List<TagInfoData> { tag }, 40);
        Assert.Equal(0, nfc.WriteAddressed(tag, 40, new byte[] { 9, 8, 7, 6 }));

        // With RF off the tag cannot answer, and the area update reports this by throwing
        // NfcExceptionReadingFailure.
        nfc.SwitchRf(false);
        Assert.Throws<NfcExceptionReadingFailure>(() => nfc.UpdateTagVariablePasswordAreas(tag));
    }

    [Fact]
    public void Nfc1AndNfc3IdentificationAndNfc3Writes()
    {
        byte[] nfc1 = new byte[2048];
        nfc1[2] = 1;   // status byte of an NFC1 ECG
        new byte[] { 0, 0, 0, 0, 0, 0x12, 0x34, 0x56, 0x78, 4, 2, 0, 0, 0, 0, 0, 0, 0x01, 0x02, 5, 0 }.CopyTo(nfc1, 0x100);
        byte[] nfc3 = new byte[2048];
        new byte[] { 0, 0, 0x9A, 0xBC, 0xDE, 0xF0, 7, 3 }.CopyTo(nfc3, 28);
        var nfc = Connect("nfc13", NortavioReader.Tag(Generic, "ISO 15693", nfc1), NortavioReader.Tag(St, "ISO 15693", nfc3));
        var tags = nfc.PerformInventory();

        // Both wrappers work through the connected nfc and the tags from its inventory, with no
        // connect of their own.
        var reader1 = new NFC1_HwInterface(nfc);
        Assert.True(reader1.IsNfc1(tags[0]));
        reader1.ReadTagDeviceIdentification(tags[0]);
        Assert.Equal((0x12345678UL, (byte)4, (byte)5, "258"), (tags[0].GTIN, tags[0].Fw_high, tags[0].Hw_high, tags[0].SerialNumber));

        var reader3 = new NFC3_HwInterface(nfc);
        reader3.ReadTagDeviceIdentification(tags[1]);
        Assert.Equal((0x9ABCDEF0UL, (byte)7, (byte)3), (tags[1].GTIN, tags[1].Fw_high, tags[1].Hw_high));
        byte[] data = { 1, 2, 3, 4, 5, 6, 7, 8 };
        reader3.WriteAddressed(tags[1], 4, data);
        Assert.Equal(data, reader3.ReadBlocks(tags[1], 4, 2));
        reader3.WriteBroadcast(tags[1], 9, data);
        Assert.All(tags, t => Assert.Equal(data, reader3.ReadBlocks(t, 9, 2)));
    }

    [Fact]
    public void ErrorPaths()
    {
        var nfc = Connect("errors", Nfc2Tag(Generic), Nfc2Tag(St, goodCrc: false),
            NortavioReader.Tag(M24, "ST ST25DV64KC", security: Enumerable.Repeat((byte)0x01, 512).ToArray()));
        var tags = nfc.PerformInventory();

        // A bad CRC comes back here as a result code, whereas ReadTagDeviceIdentification on the
        // same tag throws NfcExceptionCrcError.
        Assert.Equal(NfcReadResult.Success, nfc.ReadByteAddressedWithCrc(tags[0], 0, 18, out byte[] id));
        Assert.Equal(0x03, id[1]);
        Assert.Equal(NfcReadResult.CrcError, nfc.ReadByteAddressedWithCrc(tags[1], 0, 18, out _));
        Assert.Throws<NfcExceptionCrcError>(() => nfc.ReadTagDeviceIdentification(tags[1]));

        // A locked block: ISO15693 error 0x12 under reader status 0x95, in both multiple writes.
        Assert.Equal(0x1295, nfc.WriteAddressed(tags[0], 40, new byte[] { 1, 2, 3, 4 }));
        // tags[2] has every block's security byte set to 0x01 and gives the same code as the
        // password-guarded block of tags[0].
        Assert.Equal(0x1295, nfc.WriteAddressed(tags[2], 40, new byte[] { 1, 2, 3, 4 }));
        // Neither the tag's password nor the default one opens it.
        Assert.Throws<Exception>(() => nfc.UnlockPassword2(new List<TagInfoData> { tags[0] }, 40));

        var other = new NFC2_HwInterface();
        // An unknown device ID throws rather than returning false.
        Assert.Throws<Exception>(() => other.ConnectReader(new ReaderConnection { Type = ReaderPortType.Usb, DeviceId = 0x9999 }));
    }
}
