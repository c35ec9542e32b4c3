using CalvarixStub;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingEngines;

/// <summary>
/// Runs in the serial collection, one test at a time and after the warm-up fixture.
/// </summary>
[Collection("SerialHw")]
public class OneToTenProgrammingEngineTests
{
    // The stand-in's Dx2 driver (GTIN 4000000000017, firmware 1, serial 1001): a 16-bit value at byte 4 of bank 2,
    // which the engine opens by writing 0x55 to its lock byte first.
    internal const string Luminaire = """
        <LuminaireDescription Version="4">
          <MetaData><LuminaireName>1-10V</LuminaireName></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><FW_Major>1</FW_Major><GTIN>4000000000017</GTIN><HW_Major>1</HW_Major><InterfaceType BoxQty="0">INV2</InterfaceType></MetaData>
              <SubDevices>
                <SubDevice PgmName="CFG-0" Programming="true">
                  <Property AccessType="RW" PgmName="CFG-0:Current">
                    <Allocation Interface="INV2" Instance="0" NetworkByteOrder="true"><MemAddress Bank="2" Bit="0" Byte="4" /><Size BitCount="0" ByteCount="2" /></Allocation>
                    <Format><Scale Instance="0" SetValue="700" Type="xsd:unsignedShort" /></Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    [Fact]
    public void ProgramsAndVerifiesThePrgMul2Driver()
    {
        using var prg = CalvarixEmulator.Start("COM72");
        prg.OneToTen.Banks[2] = MemoryBankImages.Blank(0x1F);
        var engine = new GeneralProgrammingEngine();
        var programmed = new List<ProgrammedEcgData>();
        // Each update's serials are appended, so repeated reports would show up as extra entries.
        engine.OnProgrammedSerialsUpdate += programmed.AddRange;
        var options = new ProgrammingTaskOption { SelectedPI = new CalvarixProgrammer110V("COM72", "", ""), VerifyProgramming = true, SingleProgramming = true };

        var luminaire = LuminaireDescriptionData.Decode(Luminaire);
        // A strategy must be chosen before StartProgramming.
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        Assert.Equal(ProgrammingErrorsEnum.PGM_SUCCESSFUL, engine.StartProgramming(luminaire, options));

        // 0x55 is the lock byte at 2, and SetValue 700 = 0x02BC lands at bytes 4-5, most
        // significant byte first.
        Assert.Equal(new byte[] { 0x55, 0xFF, 0x02, 0xBC }, prg.OneToTen.Banks[2][2..6]);
        Assert.Equal(("1001", 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
    }
}
