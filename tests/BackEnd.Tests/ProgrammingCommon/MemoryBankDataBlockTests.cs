/*
 * Checks how a memory-bank block tracks which addresses to write. Inserting bytes or bitfields
 * marks addresses, and removing clears the mark but keeps the content. When nothing is marked, the
 * lowest and highest write addresses are -1. The second test also merges bitfields into prefilled
 * bytes and shows that a clone changes independently.
 */
using RentaVik.ProgrammingCommon;
using Xunit;

namespace BackEnd.Tests.ProgrammingCommon;

public class MemoryBankDataBlockTests
{
    [Fact]
    public void WriteMaskFollowsInsertsAndRemoves()
    {
        var mb = new MemoryBankDataBlock(5);
        mb.InsertRaw(3, new byte[] { 0x11, 0x22, 0x33, 0x44 });
        mb.InsertBitfield(9, 0x05, 0x0F);
        mb.InsertByte(12, 0xAA);

        // Content grows to the highest inserted address plus one, so byte 12 gives length 13.
        Assert.Equal(13, mb.Content.Length);
        Assert.Equal(3, mb.LowestAddressToWrite);
        Assert.Equal(12, mb.HighestAddressToWrite);

        mb.RemoveByte(3);
        mb.RemoveRange(11, 5);   // past the end: only 12 is in the block
        Assert.Equal(4, mb.LowestAddressToWrite);
        Assert.Equal(9, mb.HighestAddressToWrite);
        // The mask is left with 4–6 from the raw insert and 9 from the bitfield, after 3 and 12
        // are cleared.
        Assert.Equal(new[] { 4, 5, 6, 9 },
            Enumerable.Range(0, mb.ToWrite.Length).Where(a => mb.ToWrite[a]));
        Assert.Equal(0xAA, mb.Content[12]);  // removing keeps the byte and the length
        Assert.Equal(13, mb.Content.Length);

        mb.RemoveRange(0, 13);
        Assert.Equal(-1, mb.LowestAddressToWrite);
        Assert.Equal(-1, mb.HighestAddressToWrite);
    }

    [Fact]
    public void PrefilledBankMergesBitsAndClonesIndependently()
    {
        var mb = new MemoryBankDataBlock(2, new byte[] { 0xF0, 0xF0, 0xF0 }) { Name = "dg-0" };
        Assert.Equal(-1, mb.HighestAddressToWrite);

        mb.InsertBitfield(1, 0xFF, 0x0C);
        // Only the mask bits change: 0xF0 with 0x0C set gives 0xFC. Clearing 0x30 in the next call
        // turns 0xFC into 0xCC.
        Assert.Equal(0xFC, mb.Content[1]);
        mb.InsertBitfield(1, 0x00, 0x30);
        Assert.Equal(0xCC, mb.Content[1]);
        Assert.Equal(1, mb.LowestAddressToWrite);
        Assert.Equal(1, mb.HighestAddressToWrite);

        var copy = mb.Clone();
        copy.RemoveByte(1);
        copy.InsertByte(0, 0x01);
        // The clone keeps MB and Name. Its mask now holds only address 0, while the source still
        // reports address 1 and its byte 0 stays 0xF0.
        Assert.Equal((2, "dg-0", 0), (copy.MB, copy.Name, copy.HighestAddressToWrite));
        Assert.Equal(1, mb.LowestAddressToWrite);
        Assert.Equal(0xF0, mb.Content[0]);
    }
}
