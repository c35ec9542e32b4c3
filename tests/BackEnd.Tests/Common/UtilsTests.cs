/*
 * Tests for the RentaVik.Common checksum, hex, byte, array, string and ECG hash helpers. Each test
 * feeds fixed inputs and checks exact outputs, edge cases included, so a change to a helper's byte
 * order, parsing or null handling fails here. Only the CRC tests share state: the nine-byte ASCII
 * input.
 */
using System.Text;
using RentaVik.Common;
using Xunit;

namespace BackEnd.Tests.Common;

public class UtilsTests
{
    /// <summary>
    /// The ASCII digits "123456789", the usual input for CRC check values.
    /// </summary>
    private static readonly byte[] CheckInput = Encoding.ASCII.GetBytes("123456789");

    [Fact]
    public void Crc16Ccitt_GivesTheCheckValue_AndZeroOverDataWithItsCrc()
    {
        var crc = new Crc16Ccitt(InitialCrcValue.NonZero1);

        Assert.Equal(0x29B1, crc.ComputeChecksum(CheckInput));
        // The bytes come low byte first: 0x29B1 gives { 0xB1, 0x29 }.
        byte[] bytes = crc.ComputeChecksumBytes(CheckInput);
        Assert.Equal(new byte[] { 0xB1, 0x29 }, bytes);
        // The NFC code stores the CRC high byte first and checks the whole range for 0.
        Assert.Equal(0, crc.ComputeChecksum(CheckInput.Concat(new[] { bytes[1], bytes[0] }).ToArray()));
    }

    [Fact]
    public void CrcNfc32_GivesTheCrc32CheckValue_AndStartsAgainAfterReset()
    {
        var crc = new CrcNfc32();
        crc.AddByte(0x55);
        // Reset must drop the 0x55 fed before it, or the result would not match the check value
        // for the nine digits alone.
        crc.Reset();
        foreach (byte b in CheckInput)
            crc.AddByte(b);

        // The CRC bytes come most significant first: 0xCBF43926.
        Assert.Equal(new byte[] { 0xCB, 0xF4, 0x39, 0x26 }, crc.GetCrcBytes());
    }

    [Fact]
    public void HexAndByteHelpers_ConvertBothWays()
    {
        // A "0x" prefix is accepted and hex digits are read in either case; passing true reverses
        // the byte order, and a string of odd length throws.
        Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, Utils.HexStringToByteArray("0x0a1bFF"));
        Assert.Equal(new byte[] { 0xFF, 0x1B, 0x0A }, Utils.HexStringToByteArray("0A1BFF", true));
        Assert.Equal("0A1BFF", Utils.ByteArrayToString(new byte[] { 0x0A, 0x1B, 0xFF }));
        Assert.Throws<FormatException>(() => Utils.HexStringToByteArray("ABC"));

        // With true the first byte is the most significant; with false it is the least.
        Assert.Equal(0x01020304u, Utils.JoinBytesToUint(new byte[] { 1, 2, 3, 4 }, true));
        Assert.Equal(0x04030201u, Utils.JoinBytesToUint(new byte[] { 1, 2, 3, 4 }, false));
        // Only a "0x" prefix makes the text hex: "1F" without it gives 0, as null does, while " 12
        // " is trimmed to 12.
        Assert.Equal((31, 12, 0, 0), (Utils.ParseIntOrZero("0x1F"), Utils.ParseIntOrZero(" 12 "), Utils.ParseIntOrZero("1F"), Utils.ParseIntOrZero(null)));
        Assert.Equal(0xFFFFFFFFu, Utils.ParseUintOrZero("0xFFFFFFFF"));
    }

    [Fact]
    public void ArrayHelpers_CompareAndShift()
    {
        // CompareArrayData checks only the first array's length, so a longer second array with the
        // same start matches; CompareArrayStrict also needs equal lengths.
        Assert.True(Utils.CompareArrayData(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
        Assert.False(Utils.CompareArrayStrict(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
        Assert.True(Utils.CompareArrayStrict(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
        Assert.False(Utils.CompareArrayData(new byte[] { 1, 2 }, new byte[] { 1 }));
        Assert.False(Utils.CompareArrayData(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
        Assert.False(Utils.CompareArrayData(new byte[] { 1 }, null));

        byte[] data = { 1, 2, 3 };
        // A positive count inserts that many zeros in front and grows the array; a negative one
        // drops bytes from the front: { 0, 0, 1, 2, 3 } with -3 leaves { 2, 3 }.
        Utils.ShiftRightArray(ref data, 2);
        Assert.Equal(new byte[] { 0, 0, 1, 2, 3 }, data);
        Utils.ShiftRightArray(ref data, -3);
        Assert.Equal(new byte[] { 2, 3 }, data);
    }

    [Fact]
    public void StringCompares_IgnoreCase_AndStrCmpTTrims()
    {
        // StrCmpT trims before comparing without case; StrCmp does not trim, and null never equals
        // "".
        Assert.True(" Pwd1-1 ".StrCmpT("pwd1-1"));
        Assert.False(" Pwd1-1 ".StrCmp("pwd1-1"));
        Assert.False(Utils.StrCmp(null, ""));
        Assert.True(Utils.StrContains("MSK-0:MasterPwd", "masterpwd"));
        Assert.False(Utils.StrContains(null, "a"));
    }

    [Fact]
    public void EcgHash_DecodesBackToTheIdentificationItWasMadeFrom()
    {
        string hash = Utils.GenerateEcgHash(4052899123456, 2, 255);
        EcgIdentification id = Utils.DecodeEcgHash(hash);

        Assert.Equal((4052899123456ul, 2, 255), (id.GTIN, id.FwMajor, id.HwMajor));
        Assert.Equal(hash, id.GetHash());
        // Swapping the firmware and hardware majors changes the hash, so the two fields cannot be
        // mixed up.
        Assert.NotEqual(hash, Utils.GenerateEcgHash(4052899123456, 255, 2));
    }
}
