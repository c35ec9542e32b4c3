/*
 * Decodes hand-built memory bank images into MemoryBank0, the password banks and the PWM
 * configuration, and checks how OptimizeMemoryBank trims the bytes marked for writing. Each array
 * is laid out so that the expected field values can be read off its bytes.
 */
using RentaVik.MemoryBanks;
using RentaVik.ProgrammingCommon;
using Xunit;

namespace BackEnd.Tests.MemoryBanks;

public class MemoryBankTests
{
    // DALI bank 0 as read from address 0: last address, checksum, last bank, then the content.
    static readonly byte[] DaliMb0 =
    {
        0x1A, 0x00, 0xCD,
        0x00, 0x00, 0x00, 0x00, 0x01, 0x02,             // GTIN 258
        0x03, 0x04,                                     // FW 3.4
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x30, 0x39, // serial 12345
        0x05, 0x06,                                     // HW 5.6
        0x00, 0x00, 0x00, 0x00, 0x02, 0x01              // 2 logical units, this is index 1
    };

    [Fact]
    public void Bank0DecodesIdentity()
    {
        var mb = new MemoryBank0(MemoryBankRawSource.DaliAnswer, DaliMb0);
        // The values come straight from the table: GTIN bytes 01 02 give 258, serial bytes 30 39
        // give 12345, and the third header byte 0xCD is the last bank.
        Assert.Equal((258UL, 12345UL, 0xCD), (mb.GTIN, mb.SerialNumber, (int)mb.LastMemoryBank));
        Assert.Equal((3, 4, 5, 6, 2, 1), (mb.Fw_high, mb.Fw_low, mb.Hw_high, mb.Hw_low, mb.LogicalUnitCount, mb.LogicalUnitIndex));
        // The expected hash is the six GTIN bytes in hex, followed by 03 and 05, the firmware and
        // hardware majors of the table.
        Assert.Equal("0000000001020305", mb.GetEcgHash());
        Assert.Equal(mb.GetEcgHash(), mb.GetEcgID().GetHash());

        // On an NFC tag the content starts after one leading byte.
        var nfc = new MemoryBank0(MemoryBankRawSource.NFC2, DaliMb0.Skip(2).ToArray());
        Assert.Equal((258UL, 12345UL, (byte)5), (nfc.GTIN, nfc.SerialNumber, nfc.Hw_high));
    }

    [Fact]
    public void PasswordBanksDecode()
    {
        byte[] bio = { 0x12, 0x34, 0x56, 0x78, 0xAB, 0xCD, 0xEF, 0x01, 0, 0, 0, 0x0F, 0, 0, 0x01, 0x00, 0, 0, 0, 9 };
        var b = new MemoryBankBIO(MemoryBankRawSource.ReadFromTag, bio);
        // Read from a tag, the bank starts at offset 0: two 4-byte passwords become hex strings,
        // followed by three big-endian 32-bit values 0x0F, 0x100 and 9.
        Assert.Equal(("12345678", "ABCDEF01", 0x0Fu, 0x100u, 9u), (b.MasterPasswordString, b.ServicePasswordString, b.UserPermissions, b.ServicePermissions, b.ucID));
        // The same 20 bytes marked as a Dali source are rejected with Exception.
        Assert.Throws<Exception>(() => new MemoryBankBIO(MemoryBankRawSource.Dali, bio.Take(20).ToArray()));

        byte[] msk = new byte[5 + 28];
        // The content starts after five bytes. Each 32-bit value is big-endian with its last byte
        // at content offsets 3, 7, 15, 23 and 27, and the status byte is at 9.
        msk[5 + 3] = 0x11; msk[5 + 7] = 0x22; msk[5 + 9] = 1; msk[5 + 15] = 0x33; msk[5 + 23] = 0x44; msk[5 + 27] = 0x55;
        var m = new MemoryBankMSK(MemoryBankRawSource.Dali, msk);
        Assert.Equal((0x11u, 0x22u, (byte)1, 0x33u, 0x44u, 0x55u), (m.MasterPassword, m.MasterPasswordNew, m.MasterPasswordStatus, m.ServicePassword, m.UserPermissions, m.ServicePermissions));
        // One byte short, the array yields a master password of 0 instead of an exception.
        Assert.Equal(0u, new MemoryBankMSK(MemoryBankRawSource.Dali, msk.Take(32).ToArray()).MasterPassword);

        var pwm = new MemoryBankPwmConfig();
        // The first 16 bio bytes supply the password fields. Then 01 F4 gives a default current of
        // 500, and 10, 90 and 50 give the tuning factor minimum, maximum and value.
        pwm.DecodeNfcRawData(bio.Take(16).Concat(new byte[] { 0x01, 0xF4, 10, 90, 50, 1 }).ToArray());
        Assert.Equal((0x12345678u, (ushort)500, (byte)10, (byte)90, (byte)50), (pwm.MasterPassword, pwm.DefaultCurrent, pwm.TuningFactorMin, pwm.TuningFactorMax, pwm.TuningFactor));
    }

    [Fact]
    public void OptimizeDropsBytesThatFlagsLeaveUnused()
    {
        var dg = new MemoryBankDataBlock(200) { Name = " DG-0 " };
        dg.InsertRaw(6, new byte[] { 0x02, 1, 2, 3, 4 });
        MemoryBanksCustomBehaviour.OptimizeMemoryBank(dg, new List<int>());
        // Of the five bytes inserted at addresses 6 to 10, only 6, 9 and 10 stay marked once the
        // flag byte 0x02 is applied.
        Assert.Equal(new[] { 6, 9, 10 }, Enumerable.Range(0, dg.ToWrite.Length).Where(a => dg.ToWrite[a]));

        var d2w = new MemoryBankDataBlock(201) { Name = "d2w-0" };
        d2w.InsertRaw(4, new byte[] { 7, 0, 1, 2 });
        MemoryBanksCustomBehaviour.OptimizeMemoryBank(d2w, new List<int>());
        // For d2w the write range shrinks to addresses 4 and 5 of the four bytes inserted.
        Assert.Equal((4, 5), (d2w.LowestAddressToWrite, d2w.HighestAddressToWrite));
    }
}
