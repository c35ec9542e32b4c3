using CalvarixStub;
using ComboxStub;
using RentaVik.DaliHw;
using RentaVik.OTProgrammerHw;

namespace BackEnd.Tests.SerialHw;

// The programmers' answer windows are 90-100 ms and the DALI client busy-waits: the serial tests
// run one at a time, after the parallel ones, and once the warm-up below has compiled both ends of
// each exchange (the first one in a process can take longer than the window).
[CollectionDefinition("SerialHw", DisableParallelization = true)]
public class SerialHwCollection : ICollectionFixture<SerialHwWarmUp> { }

public class SerialHwWarmUp
{
    public SerialHwWarmUp()
    {
        using (var prg = CalvarixEmulator.Start("COM79"))
        {
            try { new OneToTenHW.OneToTenCalvarixHwDx2().Open("COM79"); } catch (Exception) { }
            var dali = new CalvarixProgrammerDaliInterface(CancellationToken.None);
            try { dali.Open("COM79"); dali.SendCommand(new DaliActionQueryActualLevel(0)); } catch (Exception) { }
            dali.Close();
        }
        using var box = ComboxEmulator.Start("COM78");
        using var ot = new OTProgrammerHwInterface("COM78", CancellationToken.None);
        ot.InitSerialPortSettings();
        ot.Connect();
    }
}
