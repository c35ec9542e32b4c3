using CalvarixStub;
using OneToTenHW;

namespace BackEnd.Tests.SerialHw;

// Each test starts its own PRG-MUL2 stand-in on its own ./COMn.
[Collection("SerialHw")]
public class OneToTenTests
{
    [Fact]
    public void Dx2WritesABlockToTheSelectedBankAndReadsItBack()
    {
        using var prg = CalvarixEmulator.Start("COM51");
        var pi = new OneToTenCalvarixHwDx2();
        pi.Open("COM51");
        try
        {
            // Bank 1 opens with 0x55 in its lock byte (2); the block spans two frames of 8.
            byte[] block = { 0x55, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
            Assert.True(pi.SelectBank(1));
            Assert.True(pi.Write(2, block));
            Assert.True(pi.Read(2, block.Length, out byte[] back));
            Assert.Equal(block, back);
            Assert.Equal(block, prg.OneToTen.Banks[1][2..14]);

            Assert.True(pi.SelectBank(0));
            Assert.True(pi.ReadByte(0, out byte last));
            Assert.Equal(0x1A, last);   // bank 0's last location
        }
        finally { pi.Close(); }
    }

    [Fact]
    public void Dx1DriverIsProgrammedThroughTheFirstAdapter()
    {
        // The engine's test: bank selection fails on a Dx1 driver, which then gets the flat memory commands.
        using var prg = CalvarixEmulator.Start("COM52");
        prg.OneToTen.Dx2 = false;
        var dx2 = new OneToTenCalvarixHwDx2();
        dx2.Open("COM52");
        try
        {
            Assert.False(dx2.SelectBank(0));
            var pi = new OneToTenCalvarixHw(dx2);
            byte[] block = Enumerable.Range(0x40, 10).Select(x => (byte)x).ToArray();
            Assert.True(pi.Write(0x30, block));
            Assert.True(pi.Read(0x30, block.Length, out byte[] back));
            Assert.Equal(block, back);
            Assert.True(pi.WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus.ConnectedOneEcg, CancellationToken.None, 2000));
        }
        finally { dx2.Close(); }
    }

    [Fact]
    public void NoProgrammerOrABadChecksumFails()
    {
        Assert.ThrowsAny<Exception>(() => new OneToTenCalvarixHwDx2().Open("COM59"));

        using var prg = CalvarixEmulator.Start("COM53");
        var pi = new OneToTenCalvarixHwDx2();
        pi.Open("COM53");
        try
        {
            prg.CorruptNextFrame = true;
            Assert.False(pi.ReadByte(0, out _));
            Thread.Sleep(50);       // the data frame that follows the bad echo is dropped with the next request
            Assert.True(pi.ReadByte(0, out _));
            prg.OneToTen.Connected = false;
            Assert.True(pi.WaitForEcgConnectionStatus(OneToTenEcgConnectionStatus.ConnectedNoEcgs, CancellationToken.None, 2000));
        }
        finally { pi.Close(); }
    }
}
