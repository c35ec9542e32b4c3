/*
 * Runs GeneralProgrammingEngine end to end against a ComboxEmulator on a named port. The luminaire
 * XML is decoded, and ProgrammingStrategyFactory must accept it for the OT interface before
 * StartProgramming runs. StartProgramming checks the driver's model ID against the XML, writes the
 * programmed properties and reports the programmed ECGs through OnProgrammedSerialsUpdate.
 */
using ComboxStub;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingEngines;

/// <summary>
/// Sharing the "SerialHw" collection with the readback tests keeps every test that opens a port
/// running one at a time.
/// </summary>
[Collection("SerialHw")]
public class OTProgrammingEngineTests
{
    // One OT driver (model 1234): its serial number at bytes 4-7 (little-endian), a 16-bit current at byte 16 (network order).
    internal const string Luminaire = """
        <LuminaireDescription Version="4">
          <MetaData><LuminaireName>OT</LuminaireName></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><ModelID>1234</ModelID><GTIN>4052899000001</GTIN><InterfaceType BoxQty="0">OSRSER</InterfaceType></MetaData>
              <SubDevices>
                <SubDevice PgmName="MODELINFO-0" Programming="false">
                  <Property AccessType="R" PgmName="MODELINFO-0:SerialNumber">
                    <Allocation Interface="OSRSER" Instance="0" NetworkByteOrder="false"><MemAddress Bank="0" Bit="0" Byte="4" /><Size BitCount="0" ByteCount="4" /></Allocation>
                    <Format><Scale Instance="0" SetValue="0" Type="xsd:unsignedInt" /></Format>
                  </Property>
                </SubDevice>
                <SubDevice PgmName="CFG-0" Programming="true">
                  <Property AccessType="RW" PgmName="CFG-0:Current">
                    <Allocation Interface="OSRSER" Instance="0" NetworkByteOrder="true"><MemAddress Bank="0" Bit="0" Byte="16" /><Size BitCount="0" ByteCount="2" /></Allocation>
                    <Format><Scale Instance="0" SetValue="700" Type="xsd:unsignedShort" /></Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    [Fact]
    public void ProgramsAndVerifiesTheComBoxDriver()
    {
        using var box = ComboxEmulator.Start("COM71", modelId: 1234);
        // Read little-endian from bytes 4 to 7 these give 0x12345678, reported later as the
        // decimal SN 305419896.
        new byte[] { 0x78, 0x56, 0x34, 0x12 }.CopyTo(box.Memory, 4);
        var engine = new GeneralProgrammingEngine();
        var programmed = new List<ProgrammedEcgData>();
        // The event hands over batches of ProgrammedEcgData, and AddRange collects every batch.
        engine.OnProgrammedSerialsUpdate += programmed.AddRange;
        var options = new ProgrammingTaskOption { SelectedPI = new OtProgrammerInterface("COM71", ""), VerifyProgramming = true, SingleProgramming = true, MaxEcgWaitTime_ms = 5000 };

        var luminaire = LuminaireDescriptionData.Decode(Luminaire);
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        Assert.Equal(ProgrammingErrorsEnum.OK, engine.StartProgramming(luminaire, options));

        // CFG-0:Current is 700, which is 0x02BC, so network order puts 0x02 at byte 16 and 0xBC at
        // byte 17.
        Assert.Equal(new byte[] { 0x02, 0xBC }, box.Memory[16..18]);
        Assert.Equal(("305419896", 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
    }

    [Fact]
    public void ADriverOfAnotherModelIsNotWritten()
    {
        using var box = ComboxEmulator.Start("COM75", modelId: 999);
        var engine = new GeneralProgrammingEngine();
        var options = new ProgrammingTaskOption { SelectedPI = new OtProgrammerInterface("COM75", ""), SingleProgramming = true, MaxEcgWaitTime_ms = 5000 };
        var luminaire = LuminaireDescriptionData.Decode(Luminaire);

        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        // The box reports model 999 against 1234 in the XML, so the run stops with a mismatch and
        // bytes 16 and 17 stay zero.
        Assert.Equal(ProgrammingErrorsEnum.ERR_EcgModelIdMismatch, engine.StartProgramming(luminaire, options));
        Assert.Equal(new byte[2], box.Memory[16..18]);

        // The right driver next: the same engine reports this run's success, not the earlier error.
        box.Memory[2] = 1234 & 0xFF;
        // With the line above this stores 1234 (0x04D2) low byte first in bytes 2 and 3: 0xD2,
        // then 0x04.
        box.Memory[3] = 1234 >> 8;
        // The strategy chosen at the earlier factory call is reused; no new factory call is needed
        // for the second run.
        Assert.Equal(ProgrammingErrorsEnum.OK, engine.StartProgramming(luminaire, options));
    }
}
