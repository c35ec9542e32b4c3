/*
 * Runs the general programming engine against an emulated DALI programmer on serial ports, and
 * against a simulation interface. The luminaire sets power-on level 200 and writes 700 to byte 4
 * of bank 1. Each run calls ProgrammingStrategyFactory before StartProgramming or ScanForECGs.
 * Programmed serials are collected through OnProgrammedSerialsUpdate. The tests then inspect the
 * emulated gears' banks and levels, the reported serials, the scan result, and the simulated
 * command text.
 */
using CalvarixStub;
using RentaVik.ProgrammingCommon;
using RentaVik.ProgrammingEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ProgrammingEngines;

/// <summary>
/// Tests in one xUnit collection never run in parallel, so runs that share this collection do not
/// overlap on the serial hardware.
/// </summary>
[Collection("SerialHw")]
public class DaliProgrammingEngineTests
{
    // The stand-in's DALI-2 gear (GTIN 4000000000024, firmware 1, serial 1): its power-on level and a 16-bit value at byte 4 of bank 1.
    private const string Luminaire = """
        <LuminaireDescription Version="4">
          <MetaData><LuminaireName>DALI</LuminaireName><OEM code="0" toBeProgrammed="false" LockPartial="false" Type="0" /></MetaData>
          <ECGDescriptions>
            <ECGDescription Programming="true">
              <MetaData><FW_Major>1</FW_Major><GTIN>4000000000024</GTIN><HW_Major>1</HW_Major><InterfaceType BoxQty="0">DALI</InterfaceType></MetaData>
              <DALIProperties Programming="true">
                <DALIdevicetype>6</DALIdevicetype>
                <Property AccessType="RW" PgmName="PowerOnLevel" DeviceType="0"><Format><Scale Instance="0" Default="254" SetValue="200" Type="xsd:unsignedByte" /></Format></Property>
              </DALIProperties>
              <SubDevices>
                <SubDevice PgmName="CFG-0" Programming="true">
                  <Property AccessType="RW" PgmName="CFG-0:Current">
                    <Allocation Interface="DALI" Instance="0" NetworkByteOrder="true"><MemAddress Bank="1" Bit="0" Byte="4" /><Size BitCount="0" ByteCount="2" /></Allocation>
                    <Format><Scale Instance="0" SetValue="700" Type="xsd:unsignedShort" /></Format>
                  </Property>
                </SubDevice>
              </SubDevices>
            </ECGDescription>
          </ECGDescriptions>
        </LuminaireDescription>
        """;

    [Fact]
    public void ProgramsAndVerifiesTheCalvarixDaliGear()
    {
        // The emulator is disposed when the test ends.
        using var prg = CalvarixEmulator.Start("COM73");
        var engine = new GeneralProgrammingEngine();
        var programmed = new List<ProgrammedEcgData>();
        // Passing AddRange as the handler gathers every batch of records the engine reports into
        // one list.
        engine.OnProgrammedSerialsUpdate += programmed.AddRange;
        var options = new ProgrammingTaskOption { SelectedPI = new CalvarixProgrammerDali("COM73", "", ""), VerifyProgramming = true, SingleProgramming = true, MaxEcgWaitTime_ms = 5000 };

        var luminaire = LuminaireDescriptionData.Decode(Luminaire);
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        // StartProgramming needs the strategy chosen by the preceding factory call.
        Assert.Equal(ProgrammingErrorsEnum.OK, engine.StartProgramming(luminaire, options));

        // 700 is 0x02BC. NetworkByteOrder puts the high byte first, so bytes 4 and 5 of bank 1
        // hold 0x02 then 0xBC.
        Assert.Equal(new byte[] { 0x02, 0xBC }, prg.Dali.Gears[0].Banks[1][4..6]);
        Assert.Equal(200, prg.Dali.Gears[0].PowerOnLevel);
        // Assert.Single fails unless exactly one record was reported. That record carries serial 1
        // and pass-fail code 0.
        Assert.Equal(("1", 0), (Assert.Single(programmed).SN, programmed[0].PassFailCode));
    }

    // Two gears answer a broadcast read with differing serials: the answers collide, so the engine addresses and programs each one.
    [Fact]
    public void ProgramsEachOfTwoGearsOnTheBus()
    {
        // The emulator answers with two gears, which report serials 1 and 2.
        using var prg = CalvarixEmulator.Start("COM76", daliGears: 2);
        var engine = new GeneralProgrammingEngine();
        var programmed = new List<ProgrammedEcgData>();
        engine.OnProgrammedSerialsUpdate += programmed.AddRange;
        var options = new ProgrammingTaskOption { SelectedPI = new CalvarixProgrammerDali("COM76", "", ""), SingleProgramming = true, MaxEcgWaitTime_ms = 5000 };

        // Adds a Multiplicity of 2 to the ECG metadata, in front of FW_Major, matching the two
        // gears on the bus.
        var luminaire = LuminaireDescriptionData.Decode(Luminaire.Replace("<FW_Major>", "<Multiplicity>2</Multiplicity><FW_Major>"));
        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        Assert.Equal(ProgrammingErrorsEnum.OK, engine.StartProgramming(luminaire, options));

        // Both gears must end up with the same two bytes in bank 1.
        Assert.All(prg.Dali.Gears, g => Assert.Equal(new byte[] { 0x02, 0xBC }, g.Banks[1][4..6]));
        // The serials are sorted first, so the test does not depend on the order in which the
        // gears were handled.
        Assert.Equal(new[] { "1", "2" }, programmed.Select(p => p.SN).Order());
    }

    [Fact]
    public void ScanFindsTheGearsOnTheBus()
    {
        using var prg = CalvarixEmulator.Start("COM74", daliGears: 2);
        var engine = new GeneralProgrammingEngine();
        var pi = new CalvarixProgrammerDali("COM74", "", "");
        Assert.True(engine.ProgrammingStrategyFactory(LuminaireDescriptionData.Decode(Luminaire), new ProgrammingTaskOption { SelectedPI = pi }));

        var found = engine.ScanForECGs(pi);

        // Both gears share GTIN 4000000000024 and differ only in serial. Sorting by serial makes
        // the comparison independent of scan order.
        Assert.Equal(new[] { (4000000000024ul, 1ul), (4000000000024ul, 2ul) }, found.Select(e => (e.GTIN, e.SerialNumber)).OrderBy(e => e.Item2));
    }

    // No hardware: the engine records the commands it would send as a CSV list.
    [Fact]
    public void SimulationWritesTheCommandList()
    {
        var engine = new GeneralProgrammingEngine();
        // The simulation interface collects the commands as text in OutputData instead of sending
        // them.
        var pi = new DaliSimulationInterface();
        var options = new ProgrammingTaskOption { SelectedPI = pi, SingleProgramming = true };
        var luminaire = LuminaireDescriptionData.Decode(Luminaire);

        Assert.True(engine.ProgrammingStrategyFactory(luminaire, options));
        Assert.Equal(ProgrammingErrorsEnum.OK, engine.StartProgramming(luminaire, options));

        // 700 goes out as two Write Memory commands, one per byte: d:2 for 0x02 and d:188 for
        // 0xBC.
        Assert.Contains("Write Memory (d:2),Programming MB 1", pi.OutputData);
        Assert.Contains("Write Memory (d:188),Programming MB 1", pi.OutputData);
        // Power-on level 200 appears in a row labelled Set DTR 0, under the DALI properties step.
        Assert.Contains("163,200,2,,,,,,,,,,,10,Set DTR 0,Programming DALI Properties", pi.OutputData);
    }
}
