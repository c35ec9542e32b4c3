using BackEnd.Tests.NfcHw;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingEngines;

[Collection(NortavioReader.Name)]
public class NfcProgrammingEngineTests
{
    // An NFC2 driver (GTIN 4000000000031, firmware 1, hardware 1): a 16-bit value at byte 4 of bank 1.
    private const string Luminaire = """
        <LuminaireDescription Version="4">
          <MetaData><LuminaireName>NFC</LuminaireName><OEM code="0" toBeProgrammed="false" LockPartial="false" Type="0" /></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><FW_Major>1</FW_Major><GTIN>4000000000031</GTIN><HW_Major>1</HW_Major><InterfaceType BoxQty="0">NFC</InterfaceType></MetaData>
              <SubDevices>
                <SubDevice PgmName="CFG-0" Programming="true">
                  <Property AccessType="RW" PgmName="CFG-0:Current">
                    <Allocation Interface="NFC" Instance="0" NetworkByteOrder="true"><MemAddress Bank="1" Bit="0" Byte="4" /><Size BitCount="0" ByteCount="2" /></Allocation>
                    <Format><Scale Instance="0" SetValue="700" Type="xsd:unsignedShort" /></Format>
                  </Property>
                </SubDevice>
                <SubDevice PgmName="MSK-0" Programming="false">
                  <Property AccessType="RW" PgmName="MSK-0:MasterPwd"><Format><Scale Instance="0" SetValue="0" Type="xsd:MSKPassword" /></Format></Property>
                  <Property AccessType="RW" PgmName="MSK-0:ServicePwd"><Format><Scale Instance="0" SetValue="0" Type="xsd:MSKPassword" /></Format></Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    private static readonly NfcSelretecInterface Reader = new(ReaderPortType.USB, 0x1234, "CPR30", 86, "");

    /// <summary>
    /// One programming run of the engine, as the program starts it, on a reader carrying one tag.
    /// </summary>
    private static (ProgrammingErrorsEnum, List<ProgrammedEcgData>) Program(string luminaireXml, string uid, string chip, byte[] memory)
    {
        NortavioReader.Use("engine-" + uid, new { readerType = 86, readerTypeName = "CPR30", deviceId = 0x1234, firmware = "2.1.7",
            tags = new[] { NortavioReader.Tag(uid, chip, memory) } });
        var engine = new GeneralProgrammingEngine();
        var programmed = new List<ProgrammedEcgData>();
        engine.OnProgrammedSerialsUpdate += programmed.AddRange;
        var options = new ProgrammingTaskOption { SelectedPI = Reader, VerifyProgramming = true, SingleProgramming = true, MaxEcgWaitTime_ms = 5000 };
        var luminaire = LuminaireDescriptionData.Decode(luminaireXml);
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        return (engine.StartProgramming(luminaire, options), programmed);
    }

    /// <summary>
    /// Reads the tag back through a reader of its own.
    /// </summary>
    private static byte[] ReadBack(int address, int length)
    {
        var nfc = new NFC2_HwInterface();
        Assert.True(nfc.ConnectReader(Reader.ConnectionDetails));
        nfc.ConfigureReader();
        var tag = Assert.Single(nfc.WaitForDetectedEcgs(1, CancellationToken.None, null, null));
        return nfc.ReadByteAddress(tag, address, length)[..length];
    }

    /// <summary>
    /// NFC2 layout: device ID (TOC of banks 0, 1 and 27 (MSK, no passwords), status and control registers, nothing
    /// password-protected below 0x400), bank 0 at 0x80 with GTIN, firmware, serial 4242 and hardware.
    /// </summary>
    private static byte[] Nfc2Memory()
    {
        byte[] id = { 0x03, 0xA3, 0x52, 0x94, 0x40, 0x1F, 1, 0, 1, 0, 3, 0, 0x04, 0x00, 0x00, 0x40, 0x00, 0x48 };
        byte[] memory = NortavioReader.Nfc2Layout(new byte[2048], id, new byte[] { 0, 0, 1, 32, 0x00, 0x80, 0, 1, 1, 16, 0x00, 0xA0, 0, 27, 1, 32, 0x00, 0xC0 });
        byte[] bank0 = { 0, 0x03, 0xA3, 0x52, 0x94, 0x40, 0x1F, 1, 0, 0, 0, 0, 0, 0, 0, 0x10, 0x92, 1, 0 };
        bank0.CopyTo(memory, 0x80);
        return memory;
    }

    // A plain ISO15693 tag takes the M24 write path; a tag the inventory names by its chip (ST25DV) the multi-section one.
    [Theory]
    [InlineData("E004010000000031", "ISO 15693")]
    [InlineData("E002260000000032", "ST ST25DV64KC")]
    public void ProgramsAndVerifiesAVirtualNfc2Tag(string uid, string chip)
    {
        var (result, programmed) = Program(Luminaire, uid, chip, Nfc2Memory());

        Assert.Equal(ProgrammingErrorsEnum.OK, result);
        Assert.Equal(("4242", 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
        Assert.Equal(new byte[] { 0x02, 0xBC }, ReadBack(0xA4, 2));   // bank 1, network byte order
    }

    [Fact]
    public void ProgramsAVirtualNfc1Tag()
    {
        // NFC1: status bytes 0-3 (driver off, first generation), identification at 0x100 (GTIN 3-8, serial 11-18).
        byte[] memory = new byte[512];
        new byte[] { 0, 0, 0, 0x03, 0xA3, 0x52, 0x94, 0x40, 0x1F, 1, 0, 0, 0, 0, 0, 0, 0, 0x10, 0x92, 1, 0 }.CopyTo(memory, 0x100);
        memory.AsSpan(0x1C0, 0x20).Fill(0xFF);
        // The OEM password banks an NFC1 file carries, at 0x1C0 and 0x1D0; blank (0xFF) on the tag, so unlocked.
        string pwd(int n, int at) => $"""
            <SubDevice PgmName="Pwd{n}-1" Programming="false">
              <Property AccessType="RW" PgmName="Pwd{n}-1:EncryptedPassword"><Allocation Interface="NFC" Instance="0" NetworkByteOrder="true"><MemAddress Bank="0" Bit="0" Byte="{at}" /><Size BitCount="0" ByteCount="2" /></Allocation><Format><Scale Instance="0" SetValue="0" Type="xsd:unsignedShort" /></Format></Property>
              <Property AccessType="R" PgmName="Pwd{n}-1:PwdStatusInfoCopy-PwdSet"><Allocation Interface="NFC" Instance="0" NetworkByteOrder="true"><MemAddress Bank="0" Bit="0" Byte="{at + 2}" /><Size BitCount="0" ByteCount="1" /></Allocation><Format><Scale Instance="0" SetValue="0" Type="xsd:unsignedByte" /></Format></Property>
            </SubDevice>
            """;
        string luminaire = Luminaire.Replace("Bank=\"1\" Bit=\"0\" Byte=\"4\"", "Bank=\"0\" Bit=\"0\" Byte=\"64\"")
            .Replace("</SubDevices>", pwd(1, 0x1C0) + pwd(2, 0x1D0) + "</SubDevices>");

        var (result, programmed) = Program(luminaire, "E004010000000041", "ISO 15693", memory);

        Assert.Equal(ProgrammingErrorsEnum.OK, result);
        Assert.Equal(("4242", 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
        Assert.Equal(new byte[] { 0x02, 0xBC }, ReadBack(64, 2));   // a flat address on NFC1
    }

    // At byte 21 the value does not start its 4-byte block.
    [Theory]
    [InlineData(20)]
    [InlineData(21)]
    public void ProgramsAVirtualNfc3Tag(int at)
    {
        // NFC3 on a 2-kbit chip: identification in blocks 7-8 (GTIN 0-5, firmware 6, hardware 7); the serial is the UID.
        byte[] memory = new byte[256];
        new byte[] { 0x03, 0xA3, 0x52, 0x94, 0x40, 0x1F, 1, 1 }.CopyTo(memory, 28);
        string luminaire = Luminaire.Replace("Bank=\"1\" Bit=\"0\" Byte=\"4\"", $"Bank=\"0\" Bit=\"0\" Byte=\"{at}\"");

        var (result, programmed) = Program(luminaire, "E007000000000051", "ST LRI2K", memory);

        Assert.Equal(ProgrammingErrorsEnum.OK, result);
        Assert.Equal((0xE007000000000051.ToString(), 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
        Assert.Equal(new byte[] { 0x02, 0xBC }, ReadBack(at, 2));
    }
}
