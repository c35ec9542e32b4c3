using System.Text.Json;
using RentaVik.NfcHw;

namespace BackEnd.Tests.NfcHw;

/// <summary>
/// The simulated NFC reader is chosen by a process-wide environment variable, so every test that
/// uses it runs in this collection, one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class NortavioReader
{
    public const string Name = "NORTAVIO reader";

    /// <summary>
    /// Writes a reader setting of its own for this test (the stand-in reads each file once a
    /// process) and points NORTAVIO_READER at it.
    /// </summary>
    public static void Use(string test, object reader)
    {
        string path = Path.Combine(Path.GetTempPath(), $"nortavio-{test}-{Environment.ProcessId}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(reader));
        Environment.SetEnvironmentVariable("NORTAVIO_READER", path);
    }

    /// <summary>
    /// An NFC2 tag's device ID, TOC, status and control registers, each with its CRC, written at 0,
    /// 20, 0x40 and 0x48 of the tag's memory.
    /// </summary>
    public static byte[] Nfc2Layout(byte[] memory, byte[] id, byte[] toc, byte status = 0x00)
    {
        byte[] control = { 0x80, 0, 0, 0x01, 0, 0, 0, 0, 0x00 };
        foreach (var (data, at) in new[] { (id, 0), (toc, 20), (new byte[] { status, 0x00 }, 0x40), (control, 0x48) })
        {
            byte[] withCrc = data;
            NFC2_HwInterface.AppendCrc(ref withCrc);
            withCrc.CopyTo(memory, at);
        }
        return memory;
    }

    public static object Tag(string uid, string name, byte[]? data = null, byte[]? security = null, string[]? passwords = null, string registers = "") =>
        new { uid, name, handlerType = 3, blockSize = 4, blockCount = 512, data = Convert.ToHexString(data ?? []),
              blockSecurity = Convert.ToHexString(security ?? []), passwords = passwords ?? [], registers };
}
