using CalvarixStub;
using ComboxStub;
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.ReadbackEngines;
using RentaVik.XmlData;

namespace BackEnd.Tests.ReadbackEngines;

// The readback jobs as the programs run them: the general engine picks the strategy for the
// interface, reads on the caller's thread and hands on the result. Each test starts its stand-in
// on its own ./COMn.
[Collection("SerialHw")]
public class SerialReadbackTests
{
    internal static (GeneralReadbackEngine engine, List<string> errors) Engine(ProgrammingInterfaceBase pi)
    {
        var engine = new GeneralReadbackEngine();
        var errors = new List<string>();
        engine.OnReadingCriticalError += (e, key) => errors.Add($"{e} {key}");
        Assert.True(engine.ReadingStrategyFactory(pi));
        return (engine, errors);
    }

    internal static ReadbackFormat Read(ProgrammingInterfaceBase pi, bool skipMonitoring = false)
    {
        var (engine, errors) = Engine(pi);
        bool ok = false;
        engine.OnReadingSuccessful += () => ok = true;
        engine.StartReading(255, skipMonitoring, true);
        Assert.Empty(errors);
        Assert.True(ok);
        return engine.GetRawReadbackValues();
    }

    [Fact]
    public void OtReadbackDumpsTheDriverMemory()
    {
        using var box = ComboxEmulator.Start("COM81", modelId: 4321);
        box.Memory[10] = 0x5A;      // the model ID is word 2
        box.Memory[254] = 0xA5;

        var rb = Read(new OtProgrammerInterface("COM81", "12"));

        Assert.Equal(("OSRSER", "4321"), (rb.Interface.Type, rb.Interface.Header.Gtin));
        Assert.Equal(Utils.ByteArrayToString(box.Memory[..255]), Assert.Single(rb.Interface.Mem).Data);
        Assert.Equal(4321u, Engine(new OtProgrammerInterface("COM81", "12")).engine.ReadDriverInfo().ModelID);
    }

    [Fact]
    public void OneToTenReadbackReadsTheBanksOfTheDriver()
    {
        using var prg = CalvarixEmulator.Start("COM82");
        prg.OneToTen.Banks[1][5] = 0x42;
        var pi = new CalvarixProgrammer110V("COM82", "16", "1");

        var rb = Read(pi);

        Assert.Equal(("INV2", "4000000000017"), (rb.Interface.Type, rb.Interface.Header.Gtin));
        Assert.Equal(prg.OneToTen.Banks.Select(b => (b.Key, Utils.ByteArrayToString(b.Value))),
                     rb.Interface.Data.Select(d => (d.Bank ?? -1, d.Data)));
        var info = Engine(pi).engine.ReadDriverInfo();
        Assert.Equal((4000000000017UL, "1001"), (info.GTIN, info.SerialNumber));
        Assert.Null(Engine(new CalvarixProgrammer110V("COM89", "16", "1")).engine.ReadDriverInfo());   // no programmer on COM89

        // Above bank 200 the monitoring banks run from 200 up to the last bank; a readback
        // without monitoring leaves them out.
        prg.OneToTen.Banks[0] = MemoryBankImages.Bank0(gtin: 4000000000017, serial: 1001, lastBank: 201);
        prg.OneToTen.Banks[200] = MemoryBankImages.Blank(0x0F);
        prg.OneToTen.Banks[201] = MemoryBankImages.Blank(0x0F);
        Assert.Equal(new[] { 0, 1, 200, 201 }, Read(pi).Interface.Data.Select(d => d.Bank ?? -1));
        Assert.Equal(new[] { 0, 1 }, Read(pi, skipMonitoring: true).Interface.Data.Select(d => d.Bank ?? -1));

        // A flat-memory driver whose memory holds neither serial layout cannot be identified.
        prg.OneToTen.Dx2 = false;
        Assert.Null(Engine(pi).engine.ReadDriverInfo());
    }

    [Fact]
    public void DaliReadbackReadsTheBanksPropertiesAndAddressOfTheGear()
    {
        using var prg = CalvarixEmulator.Start("COM83");
        var gear = prg.Dali.Gears[0];
        gear.Banks[1][5] = 0x42;
        gear.MaxLevel = 200;

        byte[] luminaireGtin = { 0x03, 0xA3, 0x52, 0x94, 0x40, 0x05 };
        luminaireGtin.CopyTo(gear.Banks[1], 3);
        var pi = new CalvarixProgrammerDali("COM83", "16", "1");

        var rb = Read(pi);

        Assert.Equal(("DALI", "4000000000024"), (rb.Interface.Type, rb.Interface.Header.Gtin));
        Assert.Equal(gear.Banks.Select(b => (b.Key, Utils.ByteArrayToString(b.Value))),
                     rb.Interface.Data.Where(d => d.Bank != null).Select(d => (d.Bank!.Value, d.Data)));
        var props = rb.Interface.Data.Where(d => d.Property != null).ToDictionary(d => d.Property, d => d.Data);
        Assert.Equal(("C8", "00"), (props["MaxLevel"], props["Address"]));
        Assert.Equal("4000000000005", Engine(pi).engine.ReadLuminaireGtin());

        // A bank reset where no gear answers gives up after 10 s with an error; a stop ends an
        // edit of monitor data at once.
        var (reset, resetErrors) = Engine(pi);
        reset.PrepareCancelToken();
        Assert.True(Task.Run(() => reset.ResetMonitoringDataBank(5, 200)).Wait(30_000));
        Assert.Equal(new[] { "ReaderError dErrorWhileResetting" }, resetErrors);
        var (edit, editErrors) = Engine(pi);
        var editing = Task.Run(() => edit.EditMonitoringData(5, 200, 0, 1, 1));
        Thread.Sleep(1000);
        edit.StopReading();
        Assert.True(editing.Wait(5000));
        Assert.Empty(editErrors);
    }
}
